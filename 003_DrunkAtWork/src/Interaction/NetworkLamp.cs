/*
 * Keeps one desk lamp's on/off state and revision on the server. Clients see it through a network
 * variable and repaint the bulb and shade when it changes. Toggle requests are checked by
 * LampRules against the caller's expected revision and a server-side cooldown.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Interaction
{
  /// <summary>One server-authored, client-forwarded lamp. The lamp itself owns validation.</summary>
  [RequireComponent(typeof(NetworkObject))]
  public sealed class NetworkLamp : NetworkBehaviour
  {
    /// <summary>
    /// Only the server writes; the revision lets a request be compared with the state its sender
    /// saw.
    /// </summary>
    private readonly NetworkVariable<LampState> state = new(new LampState(false, 0), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField] private Renderer shade;
    [SerializeField] private Light bulb;
    [SerializeField, Min(0f)] private float toggleCooldownSeconds = 0.25f;
    /// <summary>
    /// Server time before which another toggle falls under the cooldown.
    /// </summary>
    private double nextAllowedTime;

    public LampState State => state.Value;

    /// <summary>Round setup only. The authority advances the revision.</summary>
    public void ServerReset()
    {
      if (IsServer)
      {
        // Turns the lamp off and advances the revision, and clears the cooldown.
        state.Value = new(false, state.Value.Revision + 1);
        nextAllowedTime = 0;
      }
    }

    public Vector3 AimPoint => transform.position + Vector3.up * 0.45f;
    public string Prompt => state.Value.IsOn ? "E — Turn desk lamp off" : "E — Turn desk lamp on";

    public void Configure(Renderer shadeRenderer, Light lampLight) { shade = shadeRenderer; bulb = lampLight; }

    /// <summary>
    /// Applies visuals once at spawn so late joiners match the current state, then follows changes.
    /// </summary>
    public override void OnNetworkSpawn() { state.OnValueChanged += StateChanged; UpdateVisuals(); }

    public InteractionResult TryToggle(uint expectedRevision)
    {
      if (!IsSpawned || !IsServer) { return InteractionResult.InvalidTarget; }
      double now = NetworkManager.ServerTime.Time;
      // LampRules decides from the current state, the expected revision, the time and the cooldown
      // mark.
      InteractionResult result = LampRules.TryToggle(state.Value, expectedRevision, now, nextAllowedTime, out LampState updated);
      if (result == InteractionResult.Changed)
      {
        state.Value = updated;
        // Example: a change at server time 10.0 with the 0.25 s default allows the next change
        // from 10.25; a negative setting is clamped to 0.
        nextAllowedTime = now + Mathf.Max(0f, toggleCooldownSeconds);
      }
      return result;
    }

    private void StateChanged(LampState before, LampState after) => UpdateVisuals();

    private void UpdateVisuals()
    {
      if (bulb != null) { bulb.enabled = state.Value.IsOn; }
      if (shade == null) { return; }
      // A property block tints only this renderer, leaving the shared material unchanged.
      MaterialPropertyBlock block = new();
      block.SetColor("_BaseColor", state.Value.IsOn ? new Color(1f, .83f, .25f) : new Color(.28f, .32f, .36f));
      shade.SetPropertyBlock(block);
    }

    public override void OnNetworkDespawn() => state.OnValueChanged -= StateChanged;
  }
}
