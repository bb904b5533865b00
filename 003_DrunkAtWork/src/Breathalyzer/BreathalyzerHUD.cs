/*
 * Draws the owning player's breathalyzer overlay on the client. On the first frame with a spawned,
 * owned player and a view camera it builds a canvas in camera space. On each later frame it reads
 * the replicated InspectionState, BreathReceipt and grant list from PlayerBreathalyzer. It then
 * shows the live test window, a six-second result card, the manager's authorization list or the
 * worker's strike counter. The canvas and every label are made in code, and the canvas is
 * destroyed together with this component.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DrunkAtWork.Discipline;
using DrunkAtWork.Inspections;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;

namespace DrunkAtWork.Breathalyzer
{
    [RequireComponent(typeof(PlayerBreathalyzer))]
    public sealed class BreathalyzerHUD : MonoBehaviour
    {
        private PlayerBreathalyzer breath;
        private NetworkPlayer player;
        private NetworkSession session;
        private Canvas canvas;
        /// <summary>
        /// window serves both the live test and the result card; authorizationPanel sits at the
        /// top-right corner.
        /// </summary>
        private RectTransform window, authorizationPanel;

        private Text title, detail, footer, authorizations, strikes, prompt, feedback;
        private Font font;
        /// <summary>
        /// Text colour for every label.
        /// </summary>
        private static readonly Color Gold = new Color(.96f, .72f, .28f);
        private void Awake() { breath = GetComponent<PlayerBreathalyzer>(); player = GetComponent<NetworkPlayer>(); }

        private void Update()
        {
            // Only the owner draws a HUD, and only once a camera exists, because Build attaches
            // the canvas to it.
            if (!player.IsSpawned || !player.IsOwner || player.ViewCamera == null) return;
            // Build also finds the NetworkSession, so session is set here before it is used below.
            if (canvas == null) Build();
            // The whole canvas hides while the player is terminated or blocked, and the return
            // below also skips text updates.
            canvas.gameObject.SetActive(!player.IsTerminated && !player.WorkdayGameplayBlocked);
            if (player.IsTerminated || player.WorkdayGameplayBlocked) return;
            double now = session.Manager.ServerTime.Time;
            InspectionState state = breath.State;
            BreathReceipt receipt = breath.Receipt;
            bool active = state.Active;
            // A receipt shows for six seconds of server time after it was issued; GrantId 0 marks
            // the default empty receipt, since grant ids start at 1.
            bool result = receipt.GrantId != 0UL && now < receipt.At + 6.0;
            bool manager = player.Role.Value == PlayerRole.Manager;
            // A locked cursor counts as normal play; batch mode always counts.
            bool ordinaryWork = Application.isBatchMode || Cursor.lockState == CursorLockMode.Locked;
            window.gameObject.SetActive(active || result);
            // The manager's list appears only in normal play with no breathalyzer test, result
            // card or other inspection on screen.
            authorizationPanel.gameObject.SetActive(manager && ordinaryWork && !active && !result
                && !GetComponent<PlayerInspection>().State.Active);
            // Workers see strikes under the same conditions, but the counter also hides while the
            // inventory is open.
            strikes.gameObject.SetActive(!manager && ordinaryWork && !active && !result
                && !GetComponent<PlayerInventoryUI>().IsOpen);
            strikes.text = $"Strikes: {GetComponent<WorkerDiscipline>().Strikes} / {session.Rules.StrikesToTerminate}";
            var grants = breath.ReadGrants();
            // Lists at most four grants, with seats shown one-based and remaining seconds clamped
            // at 0 and rounded; seat 2 expiring in 12.6 s shows "Worker 3 — 13s remaining".
            authorizations.text = "BREATHALYZER AUTHORIZATIONS\n" + string.Join("\n", grants.Take(4)
                .Select(g => $"Worker {g.Authorization.Seat + 1} — {Math.Max(0, g.Authorization.ExpiresAt - now):0}s remaining"));
            // With no grants the join is empty, so the hint follows directly under the header.
            if (grants.Length == 0) authorizations.text += "Witness an active drink with F.";
            // The prompt is hidden while a test runs.
            prompt.text = ordinaryWork && !active ? breath.Prompt : string.Empty;
            feedback.text = ordinaryWork ? breath.Feedback : string.Empty;
            // An active test takes priority over a result; when neither applies, the window is
            // hidden and its texts keep their old values.
            if (active)
            {
                title.text = manager ? $"BREATHALYZER — WORKER {state.CounterpartSeat + 1}" : "BREATHALYZER CHECK";
                // Every phase other than WaitingStill reads as testing.
                detail.text = state.Phase == InspectionPhase.WaitingStill
                    ? manager ? "Waiting for the worker to stand still." : "Release movement keys and stand still."
                    : "Testing... Stay still.";
                // Counts down to the attempt deadline with one decimal, never below zero.
                footer.text = $"{Math.Max(0, state.Deadline - now):0.0}s   •   " + (manager ? "Esc cancels" : "Pockets and held items are locked");
            }
            else if (result)
            {
                title.text = receipt.Failed ? "BREATHALYZER — FAIL" : "BREATHALYZER — PASS";
                detail.text = receipt.Failed ? $"Strikes: {receipt.Strikes} / {session.Rules.StrikesToTerminate}" : "Test passed. No strike added.";
                footer.text = "Test finished. This authorization has been used.";
            }
        }

        /// <summary>
        /// Places the canvas in camera space .13 units in front of the player's camera at sorting
        /// order 140, scaled against 1280x720 with width and height weighted equally. Positions are
        /// offsets from the centre unless the anchors are moved to the top-right corner.
        /// </summary>
        private void Build()
        {
            session = UnityEngine.Object.FindFirstObjectByType<NetworkSession>();
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            GameObject document = new GameObject("Breathalyzer HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvas = document.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = player.ViewCamera;
            canvas.planeDistance = .13f;
            canvas.sortingOrder = 140;
            CanvasScaler scaler = document.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = .5f;
            window = Panel(document.transform, "Breathalyzer", new Vector2(720, 260), new Vector2(0, 20));
            title = Label(window, new Vector2(680, 42), new Vector2(0, 86), 25, TextAnchor.MiddleCenter);
            detail = Label(window, new Vector2(680, 75), new Vector2(0, 12), 21, TextAnchor.MiddleCenter);
            footer = Label(window, new Vector2(680, 38), new Vector2(0, -88), 16, TextAnchor.MiddleCenter);
            authorizationPanel = Panel(document.transform, "Breath grants", new Vector2(410, 145), new Vector2(-20, -20));
            // With anchor and pivot at the top-right, the (-20,-20) offset becomes an inset from
            // that corner.
            authorizationPanel.anchorMax = authorizationPanel.anchorMin = new Vector2(1, 1);
            authorizationPanel.pivot = new Vector2(1, 1);
            authorizations = Label(authorizationPanel, new Vector2(380, 125), Vector2.zero, 16, TextAnchor.UpperLeft);
            strikes = Label(document.transform, new Vector2(280, 30), new Vector2(-160, -142), 17, TextAnchor.MiddleCenter);
            strikes.rectTransform.anchorMin = strikes.rectTransform.anchorMax = new Vector2(1, 1);
            prompt = Label(document.transform, new Vector2(950, 35), new Vector2(0, -91), 18, TextAnchor.MiddleCenter);
            feedback = Label(document.transform, new Vector2(1050, 35), new Vector2(0, -234), 17, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Creates a dark, nearly opaque panel centred on its parent, at the given size and offset.
        /// </summary>
        private static RectTransform Panel(Transform parent, string name, Vector2 size, Vector2 position)
        {
            RectTransform panelRect = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            panelRect.SetParent(parent, false);
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(.5f, .5f);
            panelRect.sizeDelta = size;
            panelRect.anchoredPosition = position;
            panelRect.GetComponent<Image>().color = new Color(.08f, .1f, .14f, .97f);
            return panelRect;
        }

        /// <summary>
        /// Needs font, which Build sets before the first call. raycastTarget is false so labels do
        /// not catch pointer input.
        /// </summary>
        private Text Label(Transform parent, Vector2 size, Vector2 position, int fontSize, TextAnchor alignment)
        {
            RectTransform rect = new GameObject("Breathalyzer text", typeof(RectTransform), typeof(Text)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            Text value = rect.GetComponent<Text>();
            value.font = font;
            value.fontSize = fontSize;
            value.alignment = alignment;
            value.color = Gold;
            value.raycastTarget = false;
            return value;
        }
        /// <summary>
        /// The canvas is a separate root object, so it is destroyed here explicitly.
        /// </summary>
        private void OnDestroy() { if (canvas != null) Destroy(canvas.gameObject); }
    }
}
