/*
 * Runs a server-authoritative delivery job for one player. The owning worker's client finds what
 * the camera is aimed at, shows a prompt, and sends interact or drop requests that carry the
 * revision it last saw. The server checks role, revision, held items and a sight ray of its own.
 * It then moves the DeliveryTask forward, spawns or despawns the dropped folder, and copies the
 * result into network variables. Expiry is checked each server frame and at the start of each
 * request. Replies go back to the owner as short-lived feedback text, and every peer draws the
 * carried folder from the shared carrying flag.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;

namespace DrunkAtWork.Tasks
{
    [RequireComponent(typeof(NetworkPlayer), typeof(PlayerDrinking))]
    public sealed class PlayerOfficeTask : NetworkBehaviour
    {
        /// <summary>
        /// Only the owner and the server can read this, so Assignment returns default on other
        /// peers.
        /// </summary>
        private readonly NetworkVariable<DeliverySnapshot> assignment = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<DeliveryTotals> results = new();
        /// <summary>
        /// Uses default read permission so every peer sees it, which LateUpdate needs to show the
        /// folder in other players' hands.
        /// </summary>
        private readonly NetworkVariable<bool> carrying = new();
        private readonly NetworkVariable<TaskFailureNotice> managerNotice = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        private NetworkPlayer player;
        private NetworkSession session;
        private PlayerDrinking drinking;
        private DeliveryTask task;
        /// <summary>
        /// Server-only handle to the folder spawned by a drop; RemoveDropped despawns it and clears
        /// it.
        /// </summary>
        private WorldTaskDocument dropped;
        private GameObject visual;
        /// <summary>
        /// Measured in unscaled time, so pausing or slowing time scale does not stretch how long
        /// feedback stays visible.
        /// </summary>
        private float feedbackUntil;
        public DeliverySnapshot Assignment => IsSpawned && (IsOwner || IsServer) ? assignment.Value : default;
        public DeliveryTotals Results => results.Value;
        /// <summary>
        /// Returns default while the player is not a Manager, even if an old notice is still
        /// stored.
        /// </summary>
        public TaskFailureNotice ManagerNotice => IsSpawned && (IsOwner || IsServer) && player.Role.Value == PlayerRole.Manager ? managerNotice.Value : default;
        public bool IsCarrying => IsSpawned && carrying.Value;
        public string Prompt { get; private set; }
        public string Feedback { get; private set; }
        public override void OnNetworkSpawn()
        {
            player = GetComponent<NetworkPlayer>();
            drinking = GetComponent<PlayerDrinking>();
            session = FindFirstObjectByType<NetworkSession>();
            // Only the server creates a DeliveryTask, so task stays null on clients and every
            // method that touches it first checks IsServer.
            if (IsServer) task = new DeliveryTask();
            // Every peer subscribes, but RoleChanged returns at once unless it runs on the server.
            player.Role.OnValueChanged += RoleChanged;
        }

        private void Update()
        {
            if (!IsSpawned) return;
            // Lets a delivery time out even when the worker sends nothing.
            if (IsServer) Expire();
            if (Time.unscaledTime >= feedbackUntil) Feedback = string.Empty;
            // Cleared every frame so a prompt shows only while every condition below holds this
            // frame.
            Prompt = string.Empty;
            if (!IsOwner || player.Role.Value != PlayerRole.Worker || !player.ViewCamera ||
                Cursor.lockState != CursorLockMode.Locked ||
                GetComponent<PlayerPockets>().InventoryOpen || PlayerRestrictions.InventoryLocked(this)) return;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Sends the revision the client knows about so the server can reject a drop based on
            // stale state.
            if (keyboard != null && keyboard.gKey.wasPressedThisFrame && IsCarrying) DropRpc(Assignment.Revision);
            var camera = player.ViewCamera.transform;
            Collider hit = PlayerInteraction.FindHit(new Ray(camera.position, camera.forward), GetComponent<PlayerInteraction>().InteractionRange, transform);
            if (hit == null) return;
            TaskStation station = hit.GetComponentInParent<TaskStation>();
            WorldTaskDocument document = hit.GetComponentInParent<WorldTaskDocument>();
            // For the IN tray the prompt is, in order, "already active", "store the held item", or
            // an offer built from the station definition; a 90 second deadline with reward 5 reads
            // "(90s / +5)". Any other station gets the OUT text, which depends on whether a folder
            // is carried.
            if (station != null && station.IsSpawned)
                Prompt = station.Kind == TaskStationKind.InTray ? Assignment.Active ? "Delivery already active — take your folder to OUT" : drinking.HasHeld ? "Store the held item before taking a folder" : $"E — Take delivery ({station.Definition.DeadlineSeconds:0}s / +{station.Definition.ProductivityReward})" : IsCarrying ? "E — Deliver folder" : "OUT tray — bring your delivery folder here";
            else if (document != null && document.IsSpawned) Prompt = "E — Pick up delivery folder";
            else return;
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
            {
                // If the ray hits both a station and a document, the station wins.
                var target = station != null ? station.NetworkObject : document.NetworkObject;
                // Only the look direction is sent. The server casts its own ray from the player's
                // position, so a client cannot name an object it is not facing.
                InteractRpc(target, Assignment.Revision, camera.forward);
            }
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void InteractRpc(NetworkObjectReference target, uint expected, Vector3 direction)
        {
            // Runs expiry before anything else so a delivery that is already past its deadline
            // cannot be handed in or picked up.
            Expire();
            bool ok = false; string message = "Move closer, keep the target in sight and check your delivery.";
            if (IsServer && IsSpawned && player.Role.Value == PlayerRole.Worker && task.State.Revision == expected && !PlayerRestrictions.InventoryLocked(this) && !drinking.HasHeld && !drinking.IsDrinking && target.TryGet(out NetworkObject networkObject, NetworkManager) && networkObject.IsSpawned)
            {
                // Starts the ray at the server-side eye height, not the client camera, and uses
                // the same interaction range as the client check.
                Collider hit = PlayerInteraction.FindHit(new Ray(transform.position + Vector3.up * NetworkPlayer.EyeHeight, direction), GetComponent<PlayerInteraction>().InteractionRange, transform);
                // The hit collider must belong to the exact object the client named.
                if (hit != null && hit.GetComponentInParent<NetworkObject>() == networkObject)
                {
                    double now = NetworkManager.ServerTime.Time;
                    if (networkObject.TryGetComponent(out TaskStation station))
                    {
                        // The IN tray starts a task from its definition. The OUT tray completes it
                        // and records the points on the IN tray, not the OUT tray. A folder is
                        // picked up only if it is this player's own dropped folder and matches the
                        // current task id.
                        if (station == session.InTray && station.Definition.IsValid) { ok = task.TryStart(expected, now, station.Definition.DeadlineSeconds, station.Definition.ProductivityReward); message = ok ? "Delivery accepted. Bring the folder to OUT." : "Finish the current delivery first."; }
                        else if (station == session.OutTray && task.TryDeliver(expected, now, out int points)) { session.InTray.RecordCompletion(points); ok = true; message = $"Delivered! +{points} productivity."; }
                    }
                    else if (networkObject.TryGetComponent(out WorldTaskDocument worldDocument) && worldDocument == dropped && worldDocument.AssignedWorker == this && worldDocument.TaskId == task.State.Id && task.TryCollect(expected, now)) { RemoveDropped(); ok = true; message = "Folder recovered. The delivery deadline is unchanged."; }
                }
            }
            // State is published only on success, but the owner always gets a reply, including the
            // default failure message.
            if (ok) Publish();
            ReplyRpc(ok, message);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void DropRpc(uint expected)
        {
            Expire();
            bool ok = false;
            if (IsServer && IsSpawned && player.Role.Value == PlayerRole.Worker && task.State.Revision == expected && task.State.Phase == DeliveryPhase.Carrying && !PlayerRestrictions.InventoryLocked(this))
            {
                // The folder is spawned before TryDrop. If the drop is refused, RemoveDropped
                // despawns it again, so no orphan folder is left behind.
                dropped = session.SpawnTaskDocument(this, task.State.Id, GetComponent<PlayerPockets>().ServerGroundDropPosition());
                ok = task.TryDrop(expected, NetworkManager.ServerTime.Time);
                if (ok) Publish(); else RemoveDropped();
            }
            ReplyRpc(ok, ok ? "Folder dropped. Pick it up with E; the timer is still running." : "Cannot drop that folder now.");
        }

        private void Expire()
        {
            // No expiry is applied while gameplay is blocked; a later call with the current server
            // time can still expire the task.
            if (!IsServer || task == null || PlayerRestrictions.GameplayBlocked(this) || !task.TryExpire(NetworkManager.ServerTime.Time)) return;
            // Removes the dropped folder, publishes the failed state, tells the IN tray, and then
            // informs the worker.
            RemoveDropped(); Publish(); session.InTray.RecordFailure(this); ReplyRpc(false, "Delivery missed. The manager has been notified.");
        }

        private void Publish()
        {
            // The carrying flag comes straight from the phase, so a dropped folder counts as not
            // carried.
            assignment.Value = task.State; carrying.Value = task.State.Phase == DeliveryPhase.Carrying;
            results.Value = new DeliveryTotals { Completed = task.Completed, Failed = task.Failed, Productivity = task.Productivity };
            // Sends the running productivity total to the workday record on every publish, not
            // only when the total changes.
            session.Workdays.RecordProductivity(player, task.Productivity);
        }

        private void RemoveDropped()
        {
            // Despawns only while the network is running and not shutting down; the handle is
            // cleared in every case.
            if (dropped && dropped.IsSpawned && NetworkManager.IsListening && !NetworkManager.ShutdownInProgress) dropped.NetworkObject.Despawn();
            dropped = null;
        }

        public void ServerCancelForTermination()
        {
            // Does nothing unless the player has actually been terminated.
            if (!IsServer || !IsSpawned || !PlayerRestrictions.IsTerminated(this)) return;
            if (task.Cancel()) { RemoveDropped(); Publish(); }
        }
        public void ServerCancelForWorkdayEnd() { if (IsServer && IsSpawned && task.Cancel()) { RemoveDropped(); Publish(); } }

        private void RoleChanged(PlayerRole before, PlayerRole after)
        {
            if (!IsServer) return;
            // Becoming a Manager cancels any running delivery and loads the IN tray's most recent
            // failure. Any other role clears the notice.
            if (after == PlayerRole.Manager)
            {
                if (task.Cancel()) { RemoveDropped(); Publish(); }
                if (session.InTray != null) ServerReceiveFailure(session.InTray.LastFailure);
            }
            else managerNotice.Value = default;
        }
        public void ServerReceiveFailure(TaskFailureNotice notice) { if (IsServer && player.Role.Value == PlayerRole.Manager) managerNotice.Value = notice; }

        [Rpc(SendTo.Owner)]
        private void ReplyRpc(bool accepted, string message)
        {
            // Shows the reply text for 3 seconds, after which Update clears it.
            Feedback = message; feedbackUntil = Time.unscaledTime + 3f;
        }

        private void LateUpdate()
        {
            // Runs on every peer and destroys the carried visual as soon as the shared flag turns
            // false.
            if (!IsCarrying) { if (visual != null) Destroy(visual); return; }
            if (visual == null) { visual = Instantiate(session.DocumentVisual); visual.name = "Carried delivery folder"; }
            // The owner sees the folder attached to the camera at a smaller scale, angled in view.
            // Other peers see it on the body at chest height.
            Transform parent = IsOwner && player.ViewCamera ? player.ViewCamera.transform : transform;
            visual.transform.SetParent(parent, false);
            visual.transform.localScale = Vector3.one * (IsOwner ? .8f : 1f);
            visual.transform.localPosition = IsOwner ? new Vector3(.25f, -.24f, .65f) : new Vector3(.25f, 1.05f, .35f);
            visual.transform.localRotation = Quaternion.Euler(IsOwner ? -15f : 0f, 0, 0);
        }

        public override void OnNetworkDespawn()
        {
            if (player != null) player.Role.OnValueChanged -= RoleChanged;
            // Cancels the task on the server so the player's despawn does not leave it active; the
            // dropped folder and the visual are cleaned up after.
            if (IsServer && task != null) task.Cancel();
            RemoveDropped(); if (visual != null) Destroy(visual);
        }
    }

    /// <summary>
    /// The IEquatable implementation compares all three counters, so NetworkVariable can tell
    /// whether the value really changed.
    /// </summary>
    public struct DeliveryTotals : INetworkSerializable, IEquatable<DeliveryTotals>
    {
        public int Productivity, Completed, Failed;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter { serializer.SerializeValue(ref Productivity); serializer.SerializeValue(ref Completed); serializer.SerializeValue(ref Failed); }
        public bool Equals(DeliveryTotals other) => Productivity == other.Productivity && Completed == other.Completed && Failed == other.Failed;
    }
    /// <summary>
    /// Sent to managers about a missed delivery: who missed it, which task, seat, server time and
    /// position. Equality compares every field.
    /// </summary>
    public struct TaskFailureNotice : INetworkSerializable, IEquatable<TaskFailureNotice>
    {
        public ulong IncidentId, WorkerClientId;
        public uint TaskId;
        public int Seat;
        public double At;
        public Vector3 Position;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        { serializer.SerializeValue(ref IncidentId); serializer.SerializeValue(ref WorkerClientId); serializer.SerializeValue(ref TaskId); serializer.SerializeValue(ref Seat); serializer.SerializeValue(ref At); serializer.SerializeValue(ref Position); }
        public bool Equals(TaskFailureNotice other) => IncidentId == other.IncidentId && WorkerClientId == other.WorkerClientId && TaskId == other.TaskId && Seat == other.Seat && At == other.At && Position == other.Position;
    }
}
