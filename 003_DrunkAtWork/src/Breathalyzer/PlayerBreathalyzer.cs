/*
 * Runs breathalyzer checks for one player. On the owning client, while the role is manager, each
 * frame casts a ray from the view camera to find the nearest worker in reach, builds the F/B
 * prompt and sends witness, begin or cancel requests to the server. The server passes each request
 * to the session's breathalyzer service and replies to the owner with a timed feedback message.
 * The server alone writes inspection state, receipt and grants, which only the owner and server
 * can read. Player and session are set in OnNetworkSpawn, so Update and ReadGrants depend on it
 * having run.
 */
using DrunkAtWork.Discipline;
using DrunkAtWork.Inspections;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Breathalyzer
{
    [RequireComponent(typeof(NetworkPlayer), typeof(WorkerDiscipline))]
    public sealed class PlayerBreathalyzer : NetworkBehaviour
    {
        [SerializeField] private BreathalyzerRulesAsset rules;
        /// <summary>
        /// Owner-only read means other clients never receive these values, which is why State and
        /// Receipt return default unless this is the owner or the server.
        /// </summary>
        private readonly NetworkVariable<InspectionState> state = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<BreathReceipt> receipt = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Created in Awake rather than at spawn, so the list exists before the object spawns.
        /// </summary>
        private NetworkList<BreathGrant> grants;
        private NetworkSession session;
        /// <summary>
        /// Unscaled time after which Update clears Feedback; each reply or notice sets it three
        /// seconds ahead.
        /// </summary>
        private float feedbackUntil;

        public NetworkPlayer Player { get; private set; }
        public BreathalyzerRulesAsset Rules => rules;
        public InspectionState State => IsSpawned && (IsOwner || IsServer) ? state.Value : default;
        public BreathReceipt Receipt => IsSpawned && (IsOwner || IsServer) ? receipt.Value : default;
        public bool InventoryLocked => State.Active;
        public bool MovementLocked => State.MovementLocked;
        public string Prompt { get; private set; }
        public string Feedback { get; private set; }
        private void Awake() => grants = new NetworkList<BreathGrant>(readPerm: NetworkVariableReadPermission.Owner, writePerm: NetworkVariableWritePermission.Server);
        public void Configure(BreathalyzerRulesAsset value) => rules = value;

        public override void OnNetworkSpawn()
        {
            Player = GetComponent<NetworkPlayer>();
            session = FindFirstObjectByType<NetworkSession>();
            Player.Role.OnValueChanged += RoleChanged;
        }

        public BreathGrant[] ReadGrants() => IsSpawned && (IsOwner || IsServer) && Player.Role.Value == PlayerRole.Manager
            ? Enumerable.Range(0, grants.Count).Select(i => grants[i]).ToArray() : System.Array.Empty<BreathGrant>();

        private void Update()
        {
            if (!IsSpawned || !IsOwner) return;
            if (Time.unscaledTime >= feedbackUntil) Feedback = string.Empty;
            // Cleared every frame and rebuilt below, so a prompt lasts only while its target stays
            // valid.
            Prompt = string.Empty;
            // Forces the inventory closed for as long as an inspection is active.
            if (InventoryLocked && GetComponent<PlayerInventoryUI>().IsOpen) GetComponent<PlayerInventoryUI>().SetOpen(false);
            if (Player.Role.Value != PlayerRole.Manager || rules == null) return;
            var keyboard = Keyboard.current;
            // During an active inspection the only input handled is Escape, which cancels using
            // the current inspection's token.
            if (State.Active)
            {
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) CancelRpc(State.Token);
                return;
            }
            // No targeting while restrictions lock the inventory, with no view camera, or with the
            // cursor unlocked.
            if (PlayerRestrictions.InventoryLocked(this) || Player.ViewCamera == null || Cursor.lockState != CursorLockMode.Locked) return;
            var view = Player.ViewCamera.transform;
            var ray = new Ray(view.position, view.forward);
            // Each worker's box is 0.7 by 1.8 by 0.7, centred 0.9 above the transform, so it spans
            // from the feet to 1.8 up. A worker hit 2.5 away passes when WitnessReach is 3. Of the
            // hits, the closest transform wins.
            var target = FindObjectsByType<PlayerBreathalyzer>(FindObjectsSortMode.None)
                .Where(p => p.IsSpawned && p != this && !p.Player.IsTerminated && p.Player.Role.Value == PlayerRole.Worker)
                .Where(p => new Bounds(p.transform.position + Vector3.up * .9f, new Vector3(.7f, 1.8f, .7f)).IntersectRay(ray, out var distance) && distance <= rules.WitnessReach)
                .OrderBy(p => Vector3.Distance(view.position, p.transform.position)).FirstOrDefault();
            if (target == null) return;
            var drinking = target.GetComponent<PlayerDrinking>();
            // Takes the first grant for this worker that has not expired in server time; when none
            // matches, the default grant with Id 0 means no authorization.
            var grant = ReadGrants().FirstOrDefault(g => g.Authorization.WorkerObjectId == target.NetworkObjectId && session.Manager.ServerTime.Time < g.Authorization.ExpiresAt);
            if (drinking.IsDrinking) Prompt = "F — Witness drinking";
            // The separator is added only when the witness prompt is already present.
            if (grant.Id != 0) Prompt += (Prompt.Length == 0 ? "" : "    •    ") + "B — Breathalyzer (authorized)";
            if (keyboard != null && keyboard.fKey.wasPressedThisFrame && drinking.IsDrinking)
                WitnessRpc(new NetworkObjectReference(target.NetworkObject), drinking.State.Revision, view.forward);
            if (keyboard != null && keyboard.bKey.wasPressedThisFrame && grant.Id != 0)
                BeginRpc(grant.Id, new NetworkObjectReference(target.NetworkObject), view.forward);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void WitnessRpc(NetworkObjectReference target, uint drinkRevision, Vector3 direction)
            => Respond(session.Breathalyzers.Witness(this, target, drinkRevision, direction), "Drinking witnessed. Breathalyzer authorized.");
        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void BeginRpc(ulong grantId, NetworkObjectReference target, Vector3 direction)
            => Respond(session.Breathalyzers.Begin(this, grantId, target, direction), "Breathalyzer requested. Worker must stand still.");
        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void CancelRpc(ulong token) => Respond(session.Breathalyzers.Cancel(this, token), "Breathalyzer cancelled.");
        /// <summary>
        /// Every rejection gets the same generic message, whatever the reason.
        /// </summary>
        private void Respond(bool accepted, string success) => ReplyRpc(accepted, accepted ? success : "Unavailable: check active drinking, authorization, range and visibility.");
        [Rpc(SendTo.Owner)]
        private void ReplyRpc(bool accepted, string message) { Feedback = message; feedbackUntil = Time.unscaledTime + 3; }
        [Rpc(SendTo.Owner)]
        private void NotifyRpc(string message) { Feedback = message; feedbackUntil = Time.unscaledTime + 3; }
        public void ServerFeedback(string message) { if (IsServer) NotifyRpc(message); }

        public void ServerSetState(InspectionState value) { if (IsServer) state.Value = value; }
        public void ServerPrepare() { if (IsServer) receipt.Value = default; }
        public void ServerReceipt(BreathReceipt value) { if (IsServer) receipt.Value = value; }
        public void ServerSetGrants(BreathGrant[] values)
        {
            // Leaves the list untouched when the contents already match, so identical updates
            // produce no Clear and Add changes.
            if (!IsServer || Enumerable.Range(0, grants.Count).Select(i => grants[i]).SequenceEqual(values)) return;
            grants.Clear(); foreach (var value in values) grants.Add(value);
        }
        private void RoleChanged(PlayerRole previous, PlayerRole next)
        {
            // On the server, any role change ends this player's participation and wipes their
            // grants and receipt.
            if (IsServer) { session.Breathalyzers.ParticipantLeft(this); grants.Clear(); receipt.Value = default; }
        }
        public override void OnNetworkDespawn()
        {
            if (Player != null) Player.Role.OnValueChanged -= RoleChanged;
            // Only the server tells the service, and only if spawn found a session.
            if (IsServer && session != null) session.Breathalyzers.ParticipantLeft(this);
        }
    }
}
