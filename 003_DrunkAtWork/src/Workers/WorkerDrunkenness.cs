/*
 * Keeps each worker's drunkenness on the server, lowers it every frame by the session's depletion
 * rate, and copies it to an owner-only network variable at most every 0.2 unscaled seconds. A
 * drink pushes the new value at once. The value -1 means the player is not a worker. The owning
 * client reads the variable to draw a HUD bar.
 */
using DrunkAtWork.Networking;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Workers;

[RequireComponent(typeof(NetworkPlayer))]
public sealed class WorkerDrunkenness : NetworkBehaviour
{
    /// <summary>
    /// -1 marks "no value". Only the owner can read it and only the server can write it.
    /// </summary>
    private readonly NetworkVariable<float> exact = new(-1f, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
    private NetworkPlayer player;
    private NetworkSession session;
    private float serverValue;
    private float nextPublication;

    public bool ShowsWorkerHud =>
        IsSpawned && IsOwner && player != null && player.Role.Value == PlayerRole.Worker && !PlayerRestrictions.GameplayBlocked(this);
    public bool ServerTryGetExact(out float value)
    {
        value = serverValue;
        // Fails while the value is the -1 of a non-worker.
        return IsSpawned && IsServer && player.Role.Value == PlayerRole.Worker && value >= 0f;
    }
    public bool TryGetExact(out float value)
    {
        value = -1f;
        // Non-owners fail at CanClientRead, so only the owning client sees the number.
        if (!IsSpawned || player.Role.Value != PlayerRole.Worker || !exact.CanClientRead(NetworkManager.LocalClientId) || exact.Value < 0f) return false;
        value = exact.Value;
        return true;
    }
    public override void OnNetworkSpawn()
    {
        player = GetComponent<NetworkPlayer>();
        session = FindFirstObjectByType<NetworkSession>();
        player.Role.OnValueChanged += RoleChanged;
        // The server resets the value on spawn and again on every role change.
        if (IsServer) ResetForRole();
    }
    private void RoleChanged(PlayerRole previous, PlayerRole current) { if (IsServer) ResetForRole(); }
    public bool ServerApplyAlcohol(float gain)
    {
        if (!IsSpawned || !IsServer || player.Role.Value != PlayerRole.Worker || PlayerRestrictions.GameplayBlocked(this)) return false;
        serverValue = Items.DrinkAction.ApplyGain(serverValue, gain);
        // Written at once rather than waiting for the throttled publication.
        exact.Value = serverValue;
        return true;
    }
    private void ResetForRole()
    {
        // A new worker starts at the session's StartingDrunkenness; any other role gets -1.
        serverValue = player.Role.Value == PlayerRole.Worker ? session.Rules.StartingDrunkenness : -1f;
        exact.Value = serverValue;
        nextPublication = Time.unscaledTime;
    }
    private void Update()
    {
        if (!IsSpawned || !IsServer || player.Role.Value != PlayerRole.Worker || PlayerRestrictions.GameplayBlocked(this)) return;
        // Depletes every frame on unscaled time, so time scaling does not slow it; only the
        // network copy is throttled below.
        serverValue = DrunkennessRules.Deplete(serverValue, session.Rules.DrunkennessDepletionPerSecond, Time.unscaledDeltaTime);
        if (Time.unscaledTime < nextPublication) return;
        nextPublication = Time.unscaledTime + .2f;
        exact.Value = serverValue;
    }
    private void OnGUI()
    {
        if (Application.isBatchMode || !ShowsWorkerHud || !TryGetExact(out var value)) return;
        var panel = new Rect(Screen.width - 300f, 24f, 280f, 100f);
        GUI.Box(panel, string.Empty);
        GUI.Label(new Rect(panel.x + 12f, panel.y + 10f, 256f, 25f), $"Drunkenness: {value:0.0}% — {DrunkennessRules.Band(value)}");
        GUI.Box(new Rect(panel.x + 12f, panel.y + 43f, 256f, 20f), string.Empty);
        var old = GUI.color;
        // Green inside the Functional band (25 to under 50), orange otherwise.
        GUI.color = value >= 25f && value < 50f ? new Color(.30f, .80f, .50f) : new Color(1f, .65f, .20f);
        // The bar width scales with the value: 40% draws 252 × 0.4 = 100.8 pixels.
        GUI.DrawTexture(new Rect(panel.x + 14f, panel.y + 45f, 252f * value / 100f, 16f), Texture2D.whiteTexture);
        GUI.color = old;
        GUI.Label(new Rect(panel.x + 12f, panel.y + 70f, 256f, 24f), "Functional range: 25–49%");
    }
    public override void OnNetworkDespawn()
    {
        if (player != null) player.Role.OnValueChanged -= RoleChanged;
    }
}
