/*
 * Draws the owning player's task card, plus prompt and feedback lines, on a screen-space canvas
 * bound to that player's view camera. The canvas is built on the first frame in which the player
 * is spawned, owned and has a camera. From then on each Update refreshes it from the player's
 * PlayerOfficeTask, the session's in-tray totals and, for non-workers, every spawned worker in the
 * scene. Workers see their own delivery status and countdown. Other roles see office totals,
 * per-worker scores and strikes, and the latest missed-delivery notice.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DrunkAtWork.Networking;

namespace DrunkAtWork.Tasks
{
    [RequireComponent(typeof(PlayerOfficeTask))]
    public sealed class OfficeTaskHUD : MonoBehaviour
    {
        static readonly Color Gold = new Color(.96f,.72f,.28f);
        NetworkPlayer player; PlayerOfficeTask task; NetworkSession session; Canvas canvas;
        Text card; RectTransform panel; Text prompt; Text feedback; Font font;

        void Awake() { player = GetComponent<NetworkPlayer>(); task = GetComponent<PlayerOfficeTask>(); }

        void Update()
        {
            // Remote copies of players, and players without a camera, never build or show a HUD.
            if (!player.IsSpawned || !player.IsOwner || player.ViewCamera == null) return;
            if (canvas == null) Build();
            // Hidden once fired, while workday gameplay is blocked, while the inventory is open or
            // locked, and whenever the cursor is unlocked; in batch mode the cursor state is
            // ignored.
            bool visible = !player.IsTerminated && !player.WorkdayGameplayBlocked &&
                !GetComponent<Items.PlayerPockets>().InventoryOpen && !PlayerRestrictions.InventoryLocked(this) &&
                (Application.isBatchMode || Cursor.lockState == CursorLockMode.Locked);
            canvas.gameObject.SetActive(visible);
            if (!visible) return;

            // Office totals read as a default DeliveryTotals until the session has an in-tray.
            var totals = session.InTray != null ? session.InTray.Totals : new DeliveryTotals();
            // Worker cards are shorter than the manager board, and the text box stays 20 units
            // smaller than the panel in height.
            float height = player.Role.Value == PlayerRole.Worker ? 172f : 242f;
            panel.sizeDelta = new Vector2(385f, height);
            card.rectTransform.sizeDelta = new Vector2(355f, height - 20f);
            if (player.Role.Value == PlayerRole.Worker)
            {
                var snap = task.Assignment;
                // Remaining seconds are clamped at zero and printed with no decimals; an active
                // delivery shows the carrying text when IsCarrying is true and the dropped-folder
                // text otherwise.
                string state = snap.Active
                    ? $"{Math.Max(0d, snap.Deadline - session.Manager.ServerTime.Time):0}s remaining\n" +
                      (task.IsCarrying ? "Bring the folder to the OUT tray.\nG drops it; pick it up again with E."
                      : "Recover your dropped folder with E.\nThe delivery timer is still running.")
                    : snap.Phase == DeliveryPhase.Succeeded ? "Delivery complete!\nReturn to IN for another folder."
                    : snap.Phase == DeliveryPhase.Failed ? "Delivery missed. Manager notified.\nReturn to IN to try again."
                    : "Take a folder at the IN tray to begin.\nStore any held beer first.";
                card.text = $"DOCUMENT DELIVERY\n{state}\n\nPersonal: {task.Results.Productivity}   |   Office: {totals.Productivity}";
            }
            else
            {
                // Workers are sorted by seat and shown one-based, so seat 0 prints as Worker 1; a
                // worker without WorkerDiscipline shows 0 strikes.
                string lines = string.Join("\n", FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None)
                    .Where(p => p.IsSpawned && p.Role.Value == PlayerRole.Worker).OrderBy(p => p.SeatIndex.Value)
                    .Select(p => $"Worker {p.SeatIndex.Value + 1}: " + (p.IsTerminated ? "FIRED (spectating)"
                    : $"{p.GetComponent<PlayerOfficeTask>().Results.Productivity} pts  |  Strikes {p.GetComponent<Discipline.WorkerDiscipline>()?.Strikes ?? 0}")));
                var notice = task.ManagerNotice;
                // An IncidentId of 0 means no incident has been reported yet.
                string alert = notice.IncidentId == 0 ? "No missed deliveries reported."
                    : $"Latest incident #{notice.IncidentId}: Worker {notice.Seat + 1}\nmissed a document deadline.";
                card.text = $"OFFICE PRODUCTIVITY  {totals.Productivity}\nDelivered: {totals.Completed}   Missed: {totals.Failed}\n" + lines + "\n\n" + alert;
            }
            prompt.text = task.Prompt; feedback.text = task.Feedback;
        }

        void Build()
        {
            session = FindFirstObjectByType<NetworkSession>();
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var go = new GameObject("Office task HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // Screen-space-camera mode draws the UI on a plane 0.16 units in front of the player's
            // camera, so only geometry closer than that can cover it.
            canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = player.ViewCamera; canvas.planeDistance = .16f; canvas.sortingOrder = 90;
            var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout is authored for 1280 by 720 and scales from an even blend of width and
            // height.
            scaler.referenceResolution = new Vector2(1280,720); scaler.matchWidthOrHeight = .5f;
            panel = new GameObject("Task card", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            // The panel is pinned by its top-left corner, 20 units right of and below the screen's
            // top-left corner.
            panel.SetParent(go.transform, false); panel.anchorMin = panel.anchorMax = new Vector2(0,1); panel.pivot = new Vector2(0,1);
            panel.anchoredPosition = new Vector2(20,-20); panel.sizeDelta = new Vector2(385,242);
            panel.GetComponent<Image>().color = new Color(.08f,.10f,.14f,.94f);
            card = Label(panel, new Vector2(355,222), new Vector2(0,0), 17, TextAnchor.UpperLeft);
            // Prompt and feedback are centered horizontally, 48 and 88 units below the screen
            // center.
            prompt = Label(go.transform, new Vector2(740,38), new Vector2(0,-48), 18, TextAnchor.MiddleCenter);
            feedback = Label(go.transform, new Vector2(900,38), new Vector2(0,-88), 18, TextAnchor.MiddleCenter);
        }

        Text Label(Transform parent, Vector2 size, Vector2 position, int fontSize, TextAnchor alignment)
        {
            var rect = new GameObject("Task text", typeof(RectTransform), typeof(Text)).GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = new Vector2(.5f,.5f);
            rect.sizeDelta = size; rect.anchoredPosition = position; var text = rect.GetComponent<Text>();
            // Labels ignore raycasts so they never block clicks meant for other UI.
            text.font = font; text.fontSize = fontSize; text.alignment = alignment; text.color = Gold; text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// The canvas was created without a parent, so it is destroyed here; otherwise it would
        /// outlive the player.
        /// </summary>
        void OnDestroy() { if (canvas != null) Destroy(canvas.gameObject); }
    }
}
