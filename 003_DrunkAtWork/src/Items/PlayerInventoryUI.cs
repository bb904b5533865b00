/*
 * Draws and drives the owning player's pocket inventory HUD. Update builds a camera-space canvas
 * on the first frame the owner has a view camera, then redraws the pocket grids and the hand slot
 * whenever the pockets revision, the held-item revision or the folder-carrying flag differs from
 * what was last drawn. Dragging a card records both revisions and shows a ghost card. Dropping on
 * a slot sends a retrieve, store or move request to PlayerDrinking or PlayerPockets with those
 * recorded revisions. SetOpen links the window to the session's view capture and release.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using DrunkAtWork.Networking;
using DrunkAtWork.Tasks;

namespace DrunkAtWork.Items
{
    [RequireComponent(typeof(PlayerPockets), typeof(PlayerDrinking))]
    public sealed class PlayerInventoryUI : MonoBehaviour
    {
        /// <summary>
        /// Accent colours titles, first-slot captions and can icons; Ink is the background of the
        /// window and both action bars.
        /// </summary>
        static readonly Color Accent = new(.96f, .72f, .28f), Ink = new(.08f, .10f, .14f);
        NetworkPlayer player;
        PlayerPockets pockets;
        PlayerDrinking drinking;
        NetworkSession session;
        Canvas canvas;
        GameObject ownEventSystem;
        RectTransform window, shade, hand;
        /// <summary>
        /// Each two-element array is indexed by side, where 0 and 1 are cast to Pocket.
        /// </summary>
        readonly RectTransform[] grids = new RectTransform[2];
        readonly Text[] pocketTitles = new Text[2];
        readonly Text[] quickLabels = new Text[2];
        Text handLabel, handHelp, notice, hint;
        RectTransform ghost;
        InventoryDragItem dragged;
        /// <summary>
        /// The rendered revisions start at uint.MaxValue so a real revision compares as changed;
        /// the drag revisions are snapshots taken when a drag begins.
        /// </summary>
        uint renderedPocket = uint.MaxValue, renderedHand = uint.MaxValue, dragPocketRevision, dragHandRevision;
        bool renderedFolder;
        Font font;
        public bool IsOpen { get; private set; }
        void Awake() { player = GetComponent<NetworkPlayer>(); pockets = GetComponent<PlayerPockets>(); drinking = GetComponent<PlayerDrinking>(); }
        void Update()
        {
            // Build needs player.ViewCamera for the canvas, so nothing runs until the spawned
            // owner has one.
            if (!player.IsSpawned || !player.IsOwner || player.ViewCamera == null) return;
            if (canvas == null) Build();
            // The HUD is shown only to an active Worker; whenever it is hidden, an open window is
            // closed as well.
            EnsureEventSystem(); bool visible = player.Role.Value is PlayerRole.Worker && !player.IsTerminated && !player.WorkdayGameplayBlocked; canvas.gameObject.SetActive(visible);
            if (!visible) { if (IsOpen) SetOpen(false); return; }
            Keyboard keyboard = Keyboard.current;
            bool locked = PlayerRestrictions.InventoryLocked(this);
            if (locked && IsOpen) SetOpen(false);
            if (!locked && keyboard is not null && keyboard.tabKey.wasPressedThisFrame) SetOpen(!IsOpen);
            // SetOpen(false) captures the view unless the player is terminated or blocked, and
            // this call releases it again, so Esc leaves the view released while Tab re-captures
            // it.
            if (keyboard is not null && keyboard.escapeKey.wasPressedThisFrame && IsOpen) { SetOpen(false); session.ReleaseView(); }
            bool carryingFolder = GetComponent<PlayerOfficeTask>()?.IsCarrying == true;
            // The drag ends before Refresh because Refresh destroys every card, including the one
            // being dragged.
            if (renderedPocket != pockets.Revision || renderedHand != drinking.State.Revision || renderedFolder != carryingFolder) { if (dragged != null) EndDrag(); Refresh(); }
            // The notice shows the feedback that expires later; on a tie the drinking feedback
            // wins.
            notice.text = drinking.FeedbackExpiresAt >= pockets.FeedbackExpiresAt ? drinking.Feedback : pockets.Feedback;
            handLabel.text = carryingFolder ? "IN HAND  /  DELIVERY FOLDER" : drinking.HasHeld ? drinking.IsDrinking ? "IN HAND  /  DRINKING" : "IN HAND  /  BEER" : "IN HAND  /  EMPTY";
            handHelp.text = carryingFolder ? "The delivery folder needs your hand. Close inventory and press G to drop it." : "Drag a pocket item here to retrieve it. Drag the held item into a pocket to store it.";
            // Hint priority is lock, folder, drinking, then a held Q: QProgress 0.4 shows the
            // left-pocket prompt and 1 or more the right; a negative value falls through to the
            // default controls.
            hint.text = locked ? "Check in progress — pockets and held items are locked" : carryingFolder ? "E at OUT tray  deliver    •    G  drop folder    •    Tab  inventory" : drinking.IsDrinking ? "Drinking... C / Esc to cancel" : drinking.QProgress >= 0 ? drinking.QProgress >= 1 ? "Release Q → RIGHT POCKET" : "Release Q → LEFT POCKET   /   Keep holding for right" : "E  pick up    •    Left-click  use    •    Q tap / hold  store left / right    •    Tab  inventory    •    G  drop";
        }
        public void SetOpen(bool value)
        {
            // Opening is refused while the inventory is locked; closing always goes through.
            if (value && PlayerRestrictions.InventoryLocked(this)) return;
            IsOpen = value;
            if (value && drinking.IsDrinking) drinking.Send(HandCommand.Cancel);
            if (window != null) window.gameObject.SetActive(value); if (shade != null) shade.gameObject.SetActive(value); EndDrag();
            // The session is looked up here too, in case SetOpen runs before Build; an open window
            // releases the view, and closing captures it only for a player still in play.
            if (session == null) session = FindFirstObjectByType<NetworkSession>(); if (value || player.IsTerminated || player.WorkdayGameplayBlocked) session.ReleaseView(); else session.CaptureView();
        }
        void Build()
        {
            session = FindFirstObjectByType<NetworkSession>(); font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            GameObject hud = new("Pocket inventory HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The canvas sits 0.15 units in front of the view camera, sorted above other canvases
            // of lower order, and scales from a 1280x720 reference weighing width and height
            // equally.
            canvas = hud.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceCamera; canvas.worldCamera = player.ViewCamera; canvas.planeDistance = .15f; canvas.sortingOrder = 100;
            CanvasScaler scaler = hud.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1280, 720); scaler.matchWidthOrHeight = .5f;
            EnsureEventSystem();
            // The 3000x2000 dim panel is larger than the reference screen so it covers it fully
            // behind the window.
            shade = Panel(hud.transform, "Dim", new(3000, 2000), Vector2.zero, new(0, 0, 0, .58f));
            window = Panel(hud.transform, "Inventory", new(820, 430), new(0, 28), Ink);
            # region Header
            Label(window, "POCKET INVENTORY", new(760, 38), new(0, 174), 27, TextAnchor.MiddleLeft, Accent);
            Label(window, "Drag items to move them. The first item in each pocket is its action-bar item.", new(760, 28), new(0, 136), 15, TextAnchor.MiddleLeft);
            Label(window, "TAB  CLOSE", new(150, 30), new(300, 177), 16, TextAnchor.MiddleRight);
            # endregion
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? -197 : 197;
                pocketTitles[side] = Label(window, "", new(350, 30), new(x, 88), 19, TextAnchor.MiddleLeft, Accent);
                grids[side] = Rect(window, ((Pocket)side).ToString(), new(350, 104), new(x, 16));
                Label(window, $"FIRST SLOT → KEY {side + 1}", new(350, 24), new(x, -55), 14, TextAnchor.MiddleLeft, Accent);
                // Action bars are parented to the HUD rather than the window, so they stay visible
                // with the window closed; they sit 63 units either side of the bottom centre.
                RectTransform bar = Panel(hud.transform, "Action bar " + side, new(116, 74), new(side == 0 ? -63 : 63, 62), Ink, new(.5f, 0));
                bar.GetComponent<Image>().raycastTarget = false;
                quickLabels[side] = Label(bar, "", new(108, 68), Vector2.zero, 16, TextAnchor.MiddleCenter, Accent);
            }
            hand = Panel(window, "Held item", new(110, 76), new(-310, -135), new(.13f, .17f, .22f));
            // The hand panel is a drop target so pocket items can be dragged onto it.
            InventoryDropSlot handSlot = hand.gameObject.AddComponent<InventoryDropSlot>(); handSlot.Owner = this; handSlot.IsHand = true;
            handLabel = Label(window, "", new(560, 30), new(40, -112), 16, TextAnchor.MiddleLeft, Accent);
            handHelp = Label(window, "", new(560, 62), new(40, -154), 15, TextAnchor.MiddleLeft);
            notice = Label(hud.transform, "", new(950, 38), new(0, 118), 17, TextAnchor.MiddleCenter, Accent, new(.5f, 0));
            hint = Label(hud.transform, "", new(1160, 32), new(0, 15), 16, TextAnchor.MiddleCenter, Color.white, new(.5f, 0));
            // Build leaves the window and shade hidden, then fills the grids and hand slot once.
            window.gameObject.SetActive(false); shade.gameObject.SetActive(false); Refresh();
        }
        /// <summary>
        /// An event system is created only when the scene has none; the one made here is remembered
        /// so OnDestroy can remove it.
        /// </summary>
        void EnsureEventSystem() { if (FindFirstObjectByType<EventSystem>()) return; ownEventSystem = new("Inventory input", typeof(EventSystem), typeof(InputSystemUIInputModule)); ownEventSystem.GetComponent<InputSystemUIInputModule>().AssignDefaultActions(); }
        void Refresh()
        {
            // Revisions are recorded before drawing so Update's comparison matches the state this
            // pass draws.
            renderedPocket = pockets.Revision; renderedHand = drinking.State.Revision; PocketItem[] items = pockets.ReadItems(); int capacity = session.Rules.PocketCapacityUnits;
            for (int side = 0; side < 2; side++)
            {
                // Destroy is deferred to the end of the frame, so children are deactivated first
                // to vanish and stop taking pointer hits at once.
                foreach (Transform child in grids[side]) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
                PocketItem[] here = items.Where(item => item.Pocket == (Pocket)side).ToArray();
                pocketTitles[side].text = $"{((Pocket)side).ToString().ToUpperInvariant()} POCKET    {here.Sum(item => item.Units)} / {capacity} units";
                quickLabels[side].text = $"[{side + 1}]  {((Pocket)side).ToString().ToUpperInvariant()}\n" + (here.Length == 0 ? "Empty" : session.AlcoholDefinition.DisplayName);
                // Each cell is 350/capacity wide, capped at 98: a capacity of 4 gives 87.5, and a
                // capacity of 3 gives 98 instead of 116.7.
                float cell = Mathf.Min(98, 350f / capacity); int unit = 0;
                # region Slot grid
                // One empty cell is drawn per capacity unit, with the first cell tinted as the
                // action-bar slot.
                for (int cellIndex = 0; cellIndex < capacity; cellIndex++)
                {
                    // index counts the items lying wholly before this cell, so dropping on a cell
                    // inserts there; for items of 2 and 1 units, cells 0 and 1 give 0, cell 2
                    // gives 1 and cell 3 gives 2.
                    int index = 0, start = 0;
                    while (index < here.Length && start + here[index].Units <= cellIndex) start += here[index++].Units;
                    // Cells are centred along the grid starting at its left edge, -175.
                    RectTransform empty = Panel(grids[side], "Unit " + (cellIndex + 1), new(cell - 5, 96), new(-175 + cell * (cellIndex + .5f), 0), cellIndex == 0 ? new(.35f, .28f, .16f) : new(.16f, .20f, .26f));
                    InventoryDropSlot slot = empty.gameObject.AddComponent<InventoryDropSlot>(); slot.Owner = this; slot.Pocket = (Pocket)side; slot.Position = index;
                    Label(empty, (cellIndex + 1).ToString(), new(cell - 12, 18), new(0, -34), 12, TextAnchor.MiddleRight, new(.5f, .56f, .65f));
                }
                for (int itemIndex = 0; itemIndex < here.Length; itemIndex++)
                {
                    // A card spans its item's units and is centred over them using the running
                    // unit offset; with 87.5-wide cells a first 2-unit card is 166 wide at x
                    // -87.5.
                    PocketItem item = here[itemIndex]; RectTransform card = ItemCard(grids[side], item.InstanceId, false, new(cell * item.Units - 9, 78), new(-175 + cell * (unit + item.Units * .5f), 6), item.Units);
                    // Cards are drop slots too, whose Position is the item's index within this
                    // pocket.
                    InventoryDropSlot slot = card.gameObject.AddComponent<InventoryDropSlot>(); slot.Owner = this; slot.Pocket = (Pocket)side; slot.Position = itemIndex; unit += item.Units;
                }
                # endregion
            }
            // The hand slot is cleared and redrawn; the folder label and a held item card are
            // drawn independently, so both can appear.
            foreach (Transform child in hand) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            renderedFolder = GetComponent<PlayerOfficeTask>()?.IsCarrying == true;
            if (renderedFolder) Label(hand, "FOLDER", new(98, 64), Vector2.zero, 17, TextAnchor.MiddleCenter, Accent);
            if (drinking.HasHeld) ItemCard(hand, drinking.State.ItemId, true, new(98, 64), Vector2.zero, session.AlcoholDefinition.InventoryUnits);
        }
        /// <summary>
        /// Each card shows the session's alcohol display name and the given unit count, and carries
        /// an InventoryDragItem recording its id and whether it came from the hand.
        /// </summary>
        RectTransform ItemCard(Transform parent, ulong id, bool fromHand, Vector2 size, Vector2 position, int units)
        {
            RectTransform item = Panel(parent, "Item " + id, size, position, new(.23f, .28f, .34f));
            Panel(item, "Can icon", new(20, 26), new(0, 10), Accent).GetComponent<Image>().raycastTarget = false;
            Label(item, session.AlcoholDefinition.DisplayName + " · " + units + "u", new(size.x - 4, 20), new(0, -21), 13, TextAnchor.MiddleCenter);
            InventoryDragItem drag = item.gameObject.AddComponent<InventoryDragItem>(); drag.Owner = this; drag.ItemId = id; drag.FromHand = fromHand; return item;
        }
        public void BeginDrag(InventoryDragItem item, PointerEventData data)
        {
            // Drags start only with the window open, no drink in progress and ownership held.
            if (!IsOpen || drinking.IsDrinking || !player.IsOwner) return;
            dragged = item; dragPocketRevision = pockets.Revision; dragHandRevision = drinking.State.Revision;
            // The ghost is parented to the canvas root so it can move anywhere on screen; it
            // always reads 1 unit.
            ghost = ItemCard(canvas.transform, item.ItemId, item.FromHand, new(90, 70), Vector2.zero, 1);
            // Turning off raycast blocking on the ghost lets the pointer reach the slot beneath it
            // on drop.
            ghost.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            Drag(data);
        }
        /// <summary>
        /// The canvas is in camera space, so the screen point is converted through its world
        /// camera.
        /// </summary>
        public void Drag(PointerEventData data) { if (ghost != null && RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, data.position, canvas.worldCamera, out Vector2 point)) ghost.anchoredPosition = point; }
        public void DropOn(InventoryDropSlot destination)
        {
            // Hand to hand is ignored; pocket to hand retrieves, hand to pocket stores, and pocket
            // to pocket moves, each passing the revisions recorded at drag start.
            if (dragged == null || !IsOpen) return;
            if (destination.IsHand) { if (!dragged.FromHand) drinking.RequestRetrieve(dragged.ItemId, dragPocketRevision, dragHandRevision); }
            else if (dragged.FromHand) drinking.StoreAt(destination.Pocket, destination.Position, dragHandRevision, dragPocketRevision);
            else pockets.MoveItem(dragged.ItemId, destination.Pocket, destination.Position, dragPocketRevision);
        }
        /// <summary>
        /// Calling this with no drag in progress does nothing harmful, so SetOpen and Update can
        /// call it freely.
        /// </summary>
        public void EndDrag() { dragged = null; if (ghost != null) Destroy(ghost.gameObject); ghost = null; }
        static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position, Vector2? anchor = null)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false);
            // Both anchors are set to one point, centre by default, so sizeDelta is the full size
            // and the position is an offset from that point.
            rect.anchorMin = rect.anchorMax = anchor ?? new(.5f, .5f); rect.sizeDelta = size; rect.anchoredPosition = position; return rect;
        }
        static RectTransform Panel(Transform parent, string name, Vector2 size, Vector2 position, Color color, Vector2? anchor = null)
        { RectTransform rect = Rect(parent, name, size, position, anchor); rect.gameObject.AddComponent<Image>().color = color; return rect; }
        Text Label(Transform parent, string text, Vector2 size, Vector2 position, int fontSize, TextAnchor alignment, Color? color = null, Vector2? anchor = null)
        {
            // The object is named after the initial text; labels never take pointer hits, so they
            // don't block drags or drops onto the panels beneath.
            Text label = Rect(parent, text, size, position, anchor).gameObject.AddComponent<Text>(); label.font = font; label.text = text; label.fontSize = fontSize; label.alignment = alignment;
            label.color = color ?? Color.white; label.raycastTarget = false; return label;
        }
        /// <summary>
        /// The HUD canvas is a root object, not a child of the player, so it is destroyed
        /// explicitly, as is the event system only if this component made it.
        /// </summary>
        void OnDestroy() { if (canvas) Destroy(canvas.gameObject); if (ownEventSystem) Destroy(ownEventSystem); }
    }
}
