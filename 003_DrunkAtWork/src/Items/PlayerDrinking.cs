/*
 * Handles the one alcohol item a worker holds in hand: picking it up from the world, moving it
 * between hand and pockets, drinking it and dropping it, with the server deciding every change.
 * The owner client reads keyboard and mouse in Update and sends server RPCs carrying the hand and
 * pocket revisions it last saw. The server checks them through Worker and the pocket calls,
 * changes the private held item and calls Publish, which raises the replicated revision so
 * requests built on older state are refused. Every request ends in ReplyRpc, and LateUpdate draws
 * the held item on every client from the replicated state.
 */
using System;
using DrunkAtWork.Interaction;
using DrunkAtWork.Networking;
using DrunkAtWork.Tasks;
using DrunkAtWork.Workers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Items
{
    [RequireComponent(typeof(PlayerPockets), typeof(WorkerDrunkenness))]
    public sealed partial class PlayerDrinking : NetworkBehaviour
    {
        /// <summary>
        /// The state every client reads; Revision goes up on each Publish and is the value clients
        /// send back with their requests.
        /// </summary>
        private readonly NetworkVariable<HeldDrinkState> state = new(default, NetworkVariableReadPermission.Everyone);
        private readonly DrinkAction action = new();
        [SerializeField, Min(.05f)] private float pocketHoldSeconds = InventoryControlRules.DefaultHoldSeconds;
        private NetworkPlayer player; private PlayerPockets pockets; private WorkerDrunkenness meter; private NetworkSession session;
        /// <summary>
        /// On clients held is never assigned, so anything outside the server reads the hand through
        /// state instead. A qPressedAt of -1 means no Q press is being timed.
        /// </summary>
        private PocketItem held; private float gain; private GameObject visual; private string feedback; private float feedbackUntil, qPressedAt = -1f;
        /// <summary>
        /// A snapshot of the hand taken when Q is pressed, so the gesture is dropped if the hand
        /// changes before Q is released.
        /// </summary>
        private ulong qItem; private uint qRevision;

        public HeldDrinkState State => state.Value;
        public bool HasHeld => state.Value.ItemId != 0;
        public bool IsDrinking => state.Value.Drinking;
        public string Feedback => Time.unscaledTime < feedbackUntil ? feedback : string.Empty;
        public float FeedbackExpiresAt => feedbackUntil;
        /// <summary>
        /// For example, with pocketHoldSeconds at 0.5 and Q held for 0.25 seconds, this gives 0.5;
        /// it gives -1 when no press is timed.
        /// </summary>
        public float QProgress => qPressedAt < 0f ? -1f : Mathf.Clamp01((Time.unscaledTime - qPressedAt) / pocketHoldSeconds);

        public override void OnNetworkSpawn()
        {
            player = GetComponent<NetworkPlayer>();
            pockets = GetComponent<PlayerPockets>();
            meter = GetComponent<WorkerDrunkenness>();
            session = FindFirstObjectByType<NetworkSession>();
            // Removed again in OnNetworkDespawn.
            player.Role.OnValueChanged += RoleChanged;
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void RetrieveRpc(ulong id, uint pocketRevision, uint handRevision)
        {
            // With a full hand the held item is exchanged with the pocket item instead of
            // retrieved, so the hand never ends up with two items. A stale revision or a drink in
            // progress refuses the request.
            PocketItem retrieved = default; bool ok = Worker(handRevision) && !IsDrinking && (HasHeld ? pockets.ServerExchange(id, held, pocketRevision, out retrieved) : pockets.ServerRetrieve(id, pocketRevision, out retrieved));
            if (ok) { held = retrieved; Publish(false); }
            ReplyRpc(ok, ok ? "Item in hand." : "Cannot retrieve: pocket space or inventory changed.");
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void PickupRpc(NetworkObjectReference reference, uint handRevision, Vector3 direction)
        {
            bool ok = false;
            // Refuses despawned objects, items without a valid definition and the instance already
            // in hand before any raycast is made.
            if (Worker(handRevision) && !IsDrinking && reference.TryGet(out NetworkObject found, NetworkManager) && found.IsSpawned && found.TryGetComponent(out WorldAlcohol item) && item.InstanceId != 0 && item.Definition != null && item.Definition.IsValid && item.InstanceId != held.InstanceId)
            {
                // The server casts its own ray from the player's eyes along the direction the
                // client sent. The pickup goes ahead only when the first collider hit within
                // interaction range belongs to this item.
                Ray ray = new(transform.position + Vector3.up * NetworkPlayer.EyeHeight, direction);
                Collider hit = PlayerInteraction.FindHit(ray, GetComponent<PlayerInteraction>().InteractionRange, transform);
                if (hit != null && hit.GetComponentInParent<WorldAlcohol>() == item)
                {
                    WorldAlcohol replacement = null;
                    try
                    {
                        PocketItem picked = new() { InstanceId = item.InstanceId, DefinitionId = item.Definition.Id, Units = item.Definition.InventoryUnits };
                        if (HasHeld)
                        {
                            // With a full hand the held item goes back into the world. If no exact
                            // drunkenness reading is available, the swap is refused before
                            // anything has changed.
                            if (!meter.TryGetExact(out float replacementReading)) { ReplyRpc(false, "Cannot swap right now."); return; }
                            // The reading decides where the swapped-out item lands: the player's
                            // ground drop position, or the spot the picked item came from.
                            Vector3 at = InventoryControlRules.DropsReplacement(replacementReading) ? pockets.ServerGroundDropPosition() : item.transform.position;
                            replacement = session.SpawnAlcohol(held.InstanceId, at);
                        }
                        // The replacement is spawned before the picked item is despawned. If
                        // either step throws, the catch despawns the replacement while held still
                        // has its old value, so the item is not both in the world and in hand.
                        item.NetworkObject.Despawn();
                        held = picked;
                        Publish(false);
                        ok = true;
                    }
                    catch (Exception exception) { if (replacement != null && replacement.IsSpawned) replacement.NetworkObject.Despawn(); Debug.LogException(exception); }
                }
            }
            ReplyRpc(ok, ok ? "Picked up. Tap Q: left pocket; hold Q: right pocket." : "Cannot pick up: move closer and keep it in sight.");
        }

        public void StoreAt(Pocket destination, int position, uint handRevision, uint pocketRevision) => StoreAtRpc(destination, position, handRevision, pocketRevision);
        public void RequestRetrieve(ulong id, uint pocketRevision, uint handRevision) => RetrieveRpc(id, pocketRevision, handRevision);
        public void Pickup(WorldAlcohol item, Vector3 direction) => PickupRpc(new NetworkObjectReference(item.NetworkObject), State.Revision, direction);

        /// <summary>
        /// Server-side gate for hand requests. For example, if a client sent revision 7 but a
        /// finished drink has already published revision 8, the request is refused.
        /// </summary>
        private bool Worker(uint expected) => IsSpawned && IsServer && player.Role.Value == PlayerRole.Worker && state.Value.Revision == expected && !PlayerRestrictions.InventoryLocked(this) && GetComponent<PlayerOfficeTask>()?.IsCarrying != true;

        public void ServerCancelForInspection()
        {
            // Only a drink in progress is stopped; the item stays in hand.
            if (!IsServer || !IsDrinking) return;
            action.Cancel();
            Publish(false);
        }

        private void Publish(bool drinking)
        {
            // The revision goes up even when item and drinking flag are unchanged, which
            // invalidates every request based on an older state. FinishAt is 0 when not drinking.
            state.Value = new(){ ItemId=held.InstanceId, Drinking=drinking, FinishAt=drinking?action.FinishAt:0, Revision=state.Value.Revision+1 };
        }

        private void ClearHand()
        {
            action.Cancel(); held = default; Publish(false);
        }

        public void ServerDropForTermination()
        {
            // Acts only on terminated players.
            if (!IsServer || !IsSpawned || !PlayerRestrictions.IsTerminated(this)) return;
            action.Cancel();
            if (HasHeld) { session.SpawnAlcohol(held.InstanceId, pockets.ServerGroundDropPosition()); ClearHand(); }
        }

        private void RoleChanged(PlayerRole before, PlayerRole after)
        {
            if (!IsServer || after != PlayerRole.Manager || !HasHeld) return;
            action.Cancel();
            // During shutdown no world item is spawned, but the hand is still cleared, so the item
            // is gone.
            if (NetworkManager.IsListening && !NetworkManager.ShutdownInProgress) session.SpawnAlcohol(held.InstanceId, pockets.ServerDropPosition());
            ClearHand();
        }

        private void Update()
        {
            if (!IsSpawned) return;
            // Drink completion is timed against server time and checked on the server each frame.
            if (IsServer && action.Active && action.TryComplete(NetworkManager.ServerTime.Time, out ulong drunk))
            {
                // Drunkenness is applied only if the player is still an unblocked, connected
                // worker holding the same item that started the drink. Otherwise the drink just
                // ends and the item stays in hand.
                if (player.Role.Value == PlayerRole.Worker && !PlayerRestrictions.GameplayBlocked(this) && NetworkManager.ConnectedClients.ContainsKey(OwnerClientId) && drunk == held.InstanceId)
                {
                    meter.ServerApplyAlcohol(gain);
                    ClearHand();
                }
                else Publish(false);
            }
            if (!IsOwner || Keyboard.current == null || player.Role.Value != PlayerRole.Worker) return;
            var keyboard = Keyboard.current;
            // A timed Q press is dropped as soon as the hand's item or revision changes.
            if (qPressedAt >= 0f && (State.ItemId != qItem || State.Revision != qRevision)) qPressedAt = -1f;
            // Escape is checked before the early return, so a drink can be cancelled even with the
            // cursor unlocked or the inventory open.
            if (keyboard.escapeKey.wasPressedThisFrame && IsDrinking) Send(HandCommand.Cancel);
            if (Cursor.lockState != CursorLockMode.Locked || pockets.InventoryOpen || PlayerRestrictions.InventoryLocked(this)) { qPressedAt = -1f; return; }
            if (keyboard.cKey.wasPressedThisFrame) Send(HandCommand.Cancel);
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && HasHeld) Send(HandCommand.Drink);
            if (keyboard.gKey.wasPressedThisFrame && HasHeld) Send(HandCommand.Drop);
            if (keyboard.digit1Key.wasPressedThisFrame) RetrieveTop(Pocket.Left);
            if (keyboard.digit2Key.wasPressedThisFrame) RetrieveTop(Pocket.Right);
            // A Q press is timed only with an item in hand and no drink in progress; the release
            // decides the pocket.
            if (keyboard.qKey.wasPressedThisFrame && HasHeld && !IsDrinking) { qPressedAt = Time.unscaledTime; qItem = State.ItemId; qRevision = State.Revision; }
            if (qPressedAt >= 0f && keyboard.qKey.wasReleasedThisFrame)
            {
                if (State.ItemId == qItem && State.Revision == qRevision) CompleteStoreGesture(Time.unscaledTime - qPressedAt, qItem, qRevision);
                qPressedAt = -1f;
            }
        }

        private void CompleteStoreGesture(float seconds, ulong expectedItem, uint expectedRevision)
        {
            if (State.ItemId != expectedItem || State.Revision != expectedRevision) return;
            // The hold time picks the pocket: a tap stores left and a long hold stores right, as
            // the pickup message tells the player.
            Send(InventoryControlRules.StorePocket(seconds, pocketHoldSeconds) == Pocket.Left ? HandCommand.StoreLeft : HandCommand.StoreRight);
        }

        /// <summary>
        /// An instance id of 0 means the pocket is empty.
        /// </summary>
        public void RetrieveTop(Pocket pocket) { var top = pockets.Top(pocket); if (top.InstanceId != 0) Retrieve(top.InstanceId); }

        private void LateUpdate()
        {
            if (!IsSpawned || player == null) return;
            // The visual is destroyed when the hand empties and rebuilt on the next frame an item
            // is held.
            if (!HasHeld) { if (visual != null) Destroy(visual); return; }
            if (visual == null)
            {
                var body = session.AlcoholVisual;
                visual = new GameObject("Visible held beer");
                visual.AddComponent<MeshFilter>().sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
                visual.AddComponent<MeshRenderer>().sharedMaterial = body.sharedMaterial;
            }
            // The owner sees the item in view-camera space and others see it relative to the body,
            // hence the two sets of offsets. Drinking raises the item and tilts it 55 degrees.
            Transform parent = IsOwner && player.ViewCamera != null ? player.ViewCamera.transform : transform;
            visual.transform.SetParent(parent, false);
            visual.transform.localScale = new Vector3(.18f, .15f, .18f);
            visual.transform.localPosition = IsOwner ? (IsDrinking ? new Vector3(.26f,-.17f,.55f) : new Vector3(.3f,-.3f,.55f)) : (IsDrinking ? new Vector3(.18f,1.5f,.35f) : new Vector3(.35f,1.05f,.3f));
            visual.transform.localRotation = Quaternion.Euler(0, 0, IsDrinking ? 55 : 0);
        }

        public void Retrieve(ulong id) => RetrieveRpc(id, pockets.Revision, State.Revision);
        /// <summary>
        /// Both revisions are the ones this client currently sees, so the server can refuse
        /// commands based on outdated state.
        /// </summary>
        public void Send(HandCommand command) => HandRpc(command, State.Revision, pockets.Revision);

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void HandRpc(HandCommand command, uint handRevision, uint pocketRevision)
        {
            bool ok = Worker(handRevision) && HasHeld;
            string message;
            switch (command)
            {
                case HandCommand.Drink:
                    // The gain is fixed when the drink starts; Update applies it on completion.
                    AlcoholDefinition definition = session.AlcoholDefinition;
                    // Duration and gain come from the session's alcohol definition.
                    ok = ok && action.TryStart(held.InstanceId, NetworkManager.ServerTime.Time, definition.DrinkDurationSeconds);
                    if (ok) { gain = definition.DrunkennessGain; Publish(true); }
                    message = ok ? "Drinking... C / Esc to cancel." : "Cannot drink right now.";
                    break;
                case HandCommand.Cancel:
                    // Cancel needs a drink in progress as well as a held item.
                    ok = ok && IsDrinking;
                    if (ok) { action.Cancel(); Publish(false); }
                    message = ok ? "Drink cancelled." : "Nothing to cancel.";
                    break;
                case HandCommand.Drop:
                    if (ok) { session.SpawnAlcohol(held.InstanceId, pockets.ServerGroundDropPosition()); ClearHand(); }
                    message = ok ? "Dropped." : "Cannot drop right now.";
                    break;
                default:
                    // Any other command stores the item: StoreLeft picks the left pocket and
                    // everything else the right. A position of -1 goes to ServerReturn.
                    Pocket pocket = command == HandCommand.StoreLeft ? Pocket.Left : Pocket.Right;
                    ok = ok && Store(pocket, -1, pocketRevision);
                    message = StoreMessage(ok, pocket);
                    break;
            }
            ReplyRpc(ok, message);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void StoreAtRpc(Pocket destination, int position, uint handRevision, uint pocketRevision)
        {
            bool ok = Worker(handRevision) && HasHeld && Store(destination, position, pocketRevision);
            ReplyRpc(ok, StoreMessage(ok, destination));
        }

        private static string StoreMessage(bool ok, Pocket pocket) =>
            ok ? $"Stored in the {pocket.ToString().ToLowerInvariant()} pocket." : "Cannot store: pocket space or inventory changed.";

        private bool Store(Pocket pocket, int position, uint pocketRevision)
        {
            // The hand is emptied only after the pocket has accepted the item.
            if (!pockets.ServerReturn(held, pocket, pocketRevision, position)) return false;
            held = default; Publish(false); return true;
        }
        /// <summary>
        /// The owner shows the reply for two seconds of unscaled time.
        /// </summary>
        [Rpc(SendTo.Owner)] private void ReplyRpc(bool accepted, string message) { feedback = message; feedbackUntil = Time.unscaledTime + 2; }
        /// <summary>
        /// Undoes the role subscription, stops any drink timer and removes the local visual.
        /// </summary>
        public override void OnNetworkDespawn() { if (player != null) player.Role.OnValueChanged -= RoleChanged; action.Cancel(); if (visual != null) Destroy(visual); }
    }
}
