/*
 * Keeps a worker's pocket inventory with the server as the authority. Only the server holds a
 * PocketInventory; after each successful change, Publish copies its items and revision into
 * variables that only the owner can read. The owning client reads them through ReadItems and
 * Revision, picks up aimed alcohol with E through PlayerDrinking, and asks for moves by RPC with
 * the revision it saw. WorkerRequest on the server rejects stale or blocked requests. Becoming a
 * Manager or being terminated drops every item into the world.
 */
using System.Linq;
using DrunkAtWork.Interaction;
using DrunkAtWork.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Items
{
    [RequireComponent(typeof(NetworkPlayer))]
    public sealed partial class PlayerPockets : NetworkBehaviour
    {
        /// <summary>
        /// Mirrors inventory.Revision after each Publish. Clients send it back as the expected
        /// revision so the server can reject actions based on an outdated view.
        /// </summary>
        readonly NetworkVariable<uint> revision = new NetworkVariable<uint>(0,
            NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Built in Awake with owner-only read and server-only write, so other clients never
        /// receive these pocket contents.
        /// </summary>
        NetworkList<PocketItem> contents;
        NetworkPlayer player;
        NetworkSession session;
        /// <summary>
        /// Created only on the server, in OnNetworkSpawn; it stays null on clients, which is why
        /// only server paths use it.
        /// </summary>
        PocketInventory inventory;
        WorldAlcohol aimed;
        string feedback;
        float feedbackUntil;
        /// <summary>
        /// Non-owners and non-workers see an empty list and revision 0 rather than stale data.
        /// </summary>
        public bool CanRead => IsSpawned && (IsServer || IsOwner) && player.Role.Value == PlayerRole.Worker;
        public uint Revision => CanRead ? revision.Value : 0;
        /// <summary>
        /// Set by ResultRpc to last two seconds of unscaled time, so changes to time scale do not
        /// stretch it.
        /// </summary>
        public string Feedback => Time.unscaledTime < feedbackUntil ? feedback : string.Empty;
        public float FeedbackExpiresAt => feedbackUntil;
        public bool InventoryOpen => GetComponent<PlayerInventoryUI>() != null && GetComponent<PlayerInventoryUI>().IsOpen;
        public PocketItem[] ReadItems()
        {
            return CanRead ? Enumerable.Range(0, contents.Count).Select(index => contents[index]).ToArray() : System.Array.Empty<PocketItem>();
        }
        void Awake()
        {
            contents = new NetworkList<PocketItem>(null,
                NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        }
        public override void OnNetworkSpawn()
        {
            player = GetComponent<NetworkPlayer>();
            session = FindFirstObjectByType<NetworkSession>();
            // PocketInventory throws if the configured capacity is below 1.
            if (IsServer) inventory = new PocketInventory(session.Rules.PocketCapacityUnits);
            player.Role.OnValueChanged += RoleChanged;
        }
        void RoleChanged(PlayerRole before, PlayerRole after)
        {
            if (!IsServer || after != PlayerRole.Manager) return;
            // ToArray snapshots the items first, because Drop removes entries from the list being
            // enumerated, which would otherwise throw.
            foreach (PocketItem item in inventory.Items.ToArray()) Drop(item.InstanceId);
            // A single Publish after all drops sends one list rebuild and one revision bump to the
            // owner.
            Publish();
        }
        public void ServerDropForTermination()
        {
            if (!IsServer || !IsSpawned || !PlayerRestrictions.IsTerminated(this)) return;

            foreach (PocketItem item in inventory.Items.ToArray()) Drop(item.InstanceId);
            Publish();
        }
        void Update()
        {
            // Cleared every frame, so the pickup prompt in OnGUI disappears as soon as any check
            // below fails.
            aimed = null;
            if (!IsSpawned || !IsOwner || player.Role.Value != PlayerRole.Worker ||
                player.ViewCamera == null || Cursor.lockState != CursorLockMode.Locked ||
                PlayerRestrictions.InventoryLocked(this)) return;
            Transform view = player.ViewCamera.transform;
            PlayerDrinking drinking = GetComponent<PlayerDrinking>();
            Collider hit = PlayerInteraction.FindHit(new Ray(view.position, view.forward),
                GetComponent<PlayerInteraction>().InteractionRange, transform);
            aimed = hit == null ? null : hit.GetComponentInParent<WorldAlcohol>();
            if (aimed == null || !aimed.IsSpawned || Keyboard.current == null) return;
            if (Keyboard.current.eKey.wasPressedThisFrame) drinking.Pickup(aimed, view.forward);
        }
        /// <summary>
        /// Gate for every client-driven change. The expected revision must equal the server's
        /// current revision, and the request is refused while the inventory is locked or the player
        /// is drinking.
        /// </summary>
        bool WorkerRequest(uint expected)
        {
            return IsSpawned && IsServer && player.Role.Value == PlayerRole.Worker &&
                inventory != null && inventory.Revision == expected &&
                !PlayerRestrictions.InventoryLocked(this) &&
                (GetComponent<PlayerDrinking>() == null || !GetComponent<PlayerDrinking>().IsDrinking);
        }
        /// <summary>
        /// Allowed only while this player's inspection is in the Choosing phase; returns that
        /// pocket's items in their stored order.
        /// </summary>
        public bool ServerInspectionSnapshot(Pocket pocket, out PocketItem[] items)
        {
            items = System.Array.Empty<PocketItem>();
            if (!IsSpawned || !IsServer ||
                PlayerRestrictions.GameplayBlocked(this) ||
                player.Role.Value != PlayerRole.Worker ||
                !PocketInventory.ValidPocket(pocket) ||
                GetComponent<Inspections.PlayerInspection>()?.State.Phase != Inspections.InspectionPhase.Choosing)
                return false;

            items = inventory.Items.Where(item => item.Pocket == pocket).ToArray();
            return true;
        }

        /// <summary>
        /// Returns how many alcohol items were removed. It returns 0 on any rejection, including a
        /// token that does not match the current inspection, and also when the pocket holds no
        /// alcohol.
        /// </summary>
        public int ServerConfiscateInspection(Pocket pocket, ulong token)
        {
            Inspections.PlayerInspection inspection = GetComponent<Inspections.PlayerInspection>();
            if (!IsSpawned || !IsServer || PlayerRestrictions.GameplayBlocked(this) ||
                player.Role.Value != PlayerRole.Worker || inspection == null ||
                inspection.State.Phase != Inspections.InspectionPhase.Choosing ||
                inspection.State.Token != token ||
                !inventory.TryConfiscate(pocket, session.AlcoholDefinition.Id, out PocketItem[] removed))
                return 0;

            // TryConfiscate succeeds with an empty array when nothing matches, so Publish runs
            // only when the contents actually changed.
            if (removed.Length != 0) Publish();
            return removed.Length;
        }
        /// <summary>
        /// Runs on the owning client; the outcome comes back later through ResultRpc rather than as
        /// a return value.
        /// </summary>
        public void MoveItem(ulong id, Pocket destination, int position, uint expected)
        {
            MoveItemRpc(id, destination, position, expected);
        }
        /// <summary>
        /// Returns default (InstanceId 0) when the pocket is empty or the caller cannot read.
        /// </summary>
        public PocketItem Top(Pocket pocket) => ReadItems().FirstOrDefault(item => item.Pocket == pocket);
        public bool ServerExchange(ulong id, PocketItem incoming, uint expected, out PocketItem outgoing)
        {
            outgoing = default;
            if (!WorkerRequest(expected) || !inventory.TryExchange(id, incoming, out outgoing)) return false;
            Publish();
            return true;
        }

        public bool ServerRetrieve(ulong id, uint expected, out PocketItem item)
        {
            item = default;
            // Only items of the session's alcohol definition can be retrieved; others stay in the
            // pocket.
            if (!WorkerRequest(expected) || !inventory.TryFind(id, out item) ||
                item.DefinitionId != session.AlcoholDefinition.Id) return false;
            if (!inventory.TryRemove(id)) return false;
            Publish();
            return true;
        }

        public bool ServerReturn(PocketItem item, Pocket pocket, uint expected, int position = -1)
        {
            if (!WorkerRequest(expected)) return false;
            // Overwrites the pocket on the caller's copy; position -1 appends to the end of that
            // pocket.
            item.Pocket = pocket;
            if (!inventory.TryAdd(item, position)) return false;
            Publish();
            return true;
        }

        public Vector3 ServerDropPosition()
        {
            // Aims 0.9 units ahead at hip height. If a line from the player to that point hits any
            // non-trigger collider, the drop falls back to just above the player so nothing lands
            // inside a wall.
            Vector3 position = transform.position + transform.forward * 0.9f + Vector3.up * 0.2f;
            if (Physics.Linecast(transform.position + Vector3.up * 0.2f, position, out _, -1,
                QueryTriggerInteraction.Ignore))
                position = transform.position + Vector3.up * 0.2f;
            return position;
        }

        public Vector3 ServerGroundDropPosition()
        {
            // Casts 4 units downward from 0.4 above the drop point, ignores the player's own
            // colliders, and takes the nearest floor; 0.02 lifts the item off the surface.
            RaycastHit[] floors = Physics.RaycastAll(ServerDropPosition() + Vector3.up * 0.4f,
                Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore)
                .Where(hit => !hit.collider.transform.IsChildOf(transform))
                .OrderBy(hit => hit.distance).ToArray();
            return floors.Length == 0
                ? transform.position + Vector3.up * .02f
                : floors[0].point + Vector3.up * .02f;
        }

        bool Drop(ulong id)
        {
            if (!inventory.TryFind(id, out PocketItem item)) return false;
            // The world object is spawned before the entry is removed, and the return value
            // reports only the removal.
            session.SpawnAlcohol(item.InstanceId, ServerDropPosition());
            return inventory.TryRemove(id);
        }

        void Publish()
        {
            // Rebuilds the whole list on every change, then writes the revision.
            contents.Clear();
            foreach (PocketItem item in inventory.Items) contents.Add(item);
            revision.Value = inventory.Revision;
        }


        /// <summary>
        /// Only the owning client may call this, and the server replies whether or not the move
        /// succeeded.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = true)]
        void MoveItemRpc(ulong id, Pocket destination, int position, uint expected)
        {
            bool ok = WorkerRequest(expected) && inventory.TryMove(id, destination, position);
            if (ok) Publish();
            ResultRpc(ok, ok ? "Item moved." : "Cannot move: pocket space or inventory changed.");
        }

        [Rpc(SendTo.Owner)]
        void ResultRpc(bool accepted, string message)
        {
            feedback = message;
            feedbackUntil = Time.unscaledTime + 2;
        }

        void OnGUI()
        {
            if (Application.isBatchMode || !IsOwner || !CanRead || InventoryOpen || Cursor.lockState != CursorLockMode.Locked) return;
            if (aimed != null && aimed.IsSpawned)
            {
                GUI.Box(new Rect(Screen.width / 2f - 220, Screen.height / 2f + 30, 440, 34),
                    "E — Pick up " + aimed.Definition.DisplayName);
            }
        }

        /// <summary>
        /// Pairs with the subscription in OnNetworkSpawn.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (player != null) player.Role.OnValueChanged -= RoleChanged;
        }
    }
}
