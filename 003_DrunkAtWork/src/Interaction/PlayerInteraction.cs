/*
 * Lets the owning player aim at desk lamps and toggle them through the server. Each frame the
 * owner raycasts from its camera, shows a prompt for a lamp it hits and, on E, sends the lamp, the
 * revision it saw and its look direction. The server repeats the raycast from its own eye position
 * and toggles only if the same lamp is hit, then sends the result back for a two-second message.
 * FindHit is also the raycast used for inspection sight checks.
 */
using DrunkAtWork.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Interaction
{
  /// <summary>First-person aim and command request. There are no client ownership grants.</summary>
  [RequireComponent(typeof(NetworkPlayer))]
  public sealed partial class PlayerInteraction : NetworkBehaviour
  {
    [SerializeField, Min(.1f)] private float interactionRange = 2.5f;
    private NetworkPlayer player;
    private NetworkLamp aimedLamp;
    private string feedback;
    private float feedbackUntil;
    public float InteractionRange => interactionRange;

    public override void OnNetworkSpawn() => player = GetComponent<NetworkPlayer>();

    private void Update()
    {
      // Cleared every frame so the prompt vanishes as soon as aiming stops or gameplay is blocked.
      aimedLamp = null;
      if (!IsSpawned || !IsOwner || PlayerRestrictions.GameplayBlocked(this) || player.ViewCamera == null || Cursor.lockState != CursorLockMode.Locked) { return; }
      Transform eye = player.ViewCamera.transform;
      if (!TryFindLamp(new(eye.position, eye.forward), interactionRange, transform, out NetworkLamp lamp) || !lamp.IsSpawned) { return; }
      aimedLamp = lamp;
      if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
      {
        // The revision sent is the one this client saw, so a change made meanwhile can be detected
        // on the server.
        RequestToggleRpc(lamp.NetworkObject, lamp.State.Revision, eye.forward);
      }
    }

    /// <summary>Client only aims. The server repeats this test before it changes state.</summary>
    public static bool TryFindLamp(Ray ray, float range, Transform actor, out NetworkLamp lamp)
    {
      Collider collider = FindHit(ray, range, actor);
      lamp = collider == null ? null : collider.GetComponentInParent<NetworkLamp>();
      return lamp != null;
    }

    /// <summary>Shares the exact sender/range/layer/own-body rules used by the later inspection raycast.</summary>
    public static Collider FindHit(Ray ray, float range, Transform actor)
    {
      Vector3 direction = ray.direction;
      // Rejects non-finite input, a range of zero or less, and a direction that is not unit
      // length; for example (0,0,2) has squared length 4 and fails.
      if (!IsFinite(ray.origin) || !IsFinite(direction) || !IsFinite(range) || range <= 0f || direction.sqrMagnitude < .99f || direction.sqrMagnitude > 1.01f) { return null; }
      // Hits every layer but ignores trigger colliders.
      RaycastHit[] hits = Physics.RaycastAll(ray, range, ~0, QueryTriggerInteraction.Ignore);
      RaycastHit? hit = null;
      foreach (RaycastHit candidate in hits)
      {
        // Skips the actor's own colliders and keeps the closest remaining hit, since the loop
        // compares each hit's distance itself.
        if (actor != null && candidate.collider.transform.IsChildOf(actor)) { continue; }
        if (!hit.HasValue || candidate.distance < hit.Value.distance) { hit = candidate; }
      }
      return hit?.collider;
    }

    private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    [Rpc(SendTo.Server, RequireOwnership = true)]
    private void RequestToggleRpc(NetworkObjectReference target, uint expectedRevision, Vector3 lookDirection)
    {
      InteractionResult result = InteractionResult.InvalidTarget;
      // Only the owning client can call this; the result stays InvalidTarget unless the sent
      // object is a spawned lamp and gameplay is not blocked.
      if (IsSpawned && player != null && !PlayerRestrictions.GameplayBlocked(this) && target.TryGet(out NetworkObject sentObject, NetworkManager) && sentObject.IsSpawned &&
          sentObject.TryGetComponent(out NetworkLamp sentLamp))
      {
        // The ray starts at the server's view of this player's eye, not the client camera, and
        // must hit the very lamp the client named.
        if (!TryFindLamp(new(transform.position + Vector3.up * NetworkPlayer.EyeHeight, lookDirection), interactionRange, transform, out NetworkLamp hitLamp) || hitLamp != sentLamp) { result = InteractionResult.OutOfReach; }
        else { result = sentLamp.TryToggle(expectedRevision); }
      }
      // A result is sent back even when the request was rejected.
      ReceiveResultRpc(result);
    }

    [Rpc(SendTo.Owner)]
    private void ReceiveResultRpc(InteractionResult result)
    {
      // Each result gets a short message, shown for 2 seconds of unscaled time.
      feedback = result switch
      {
        InteractionResult.Changed => "Done.",
        InteractionResult.OutOfReach => "Out of reach: move closer and keep it in sight.",
        InteractionResult.StaleState => "It changed before your request arrived. Try again.",
        InteractionResult.CoolingDown => "Too fast. Wait a moment.",
        _ => "Nothing to use there.",
      };
      feedbackUntil = Time.unscaledTime + 2;
    }

    private void OnGUI()
    {
      if (!IsSpawned || !IsOwner || PlayerRestrictions.GameplayBlocked(this) || Application.isBatchMode || Cursor.lockState != CursorLockMode.Locked) { return; }
      // A 440 by 34 box just below screen center, with feedback placed 40 pixels under it.
      Rect prompt = new(Screen.width / 2f - 220, Screen.height / 2f + 30, 440, 34);
      GUIStyle style = new(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
      if (aimedLamp != null) { GUI.Box(prompt, aimedLamp.Prompt, style); }
      if (Time.unscaledTime < feedbackUntil) { GUI.Box(new(prompt.x, prompt.y + 40, prompt.width, 34), feedback, style); }
    }
  }
}
