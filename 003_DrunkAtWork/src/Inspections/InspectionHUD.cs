/*
 * Draws the owning player's inspection UI from the state and receipt that PlayerInspection
 * exposes. A window shows during an active inspection and for six seconds after a result. A
 * dimming shade and left/right pocket buttons appear while a choice modal is open. Managers also
 * get a list of usable authorizations. The canvas is built on the first Update where the player is
 * spawned, owned and has a view camera, and every text is rewritten each frame after that.
 */
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DrunkAtWork.Inspections {
	[RequireComponent(typeof(PlayerInspection))]
	public sealed class InspectionHUD : MonoBehaviour {
		private static readonly Color Gold = new(.96f, .72f, .28f);
		private PlayerInspection inspection;
		private NetworkPlayer player;
		private NetworkSession session;
		private Canvas canvas;
		private RectTransform window, shade, authorizations;
		private Text title, detail, footer, grants, prompt, feedback;
		private Button left, right;
		private Font font;

		void Awake() { inspection = GetComponent<PlayerInspection>(); player = GetComponent<NetworkPlayer>(); }
		void Update() {
			// Only the local owner gets this HUD. Building waits for a camera because the canvas
			// renders in camera space.
			if (!player.IsSpawned || !player.IsOwner || player.ViewCamera == null) return;
			if (canvas == null) Build();
			// The whole canvas hides when the player is terminated or gameplay is blocked, and the
			// early return stops the text updates.
			canvas.gameObject.SetActive(!player.IsTerminated && !player.WorkdayGameplayBlocked);
			if (player.IsTerminated || player.WorkdayGameplayBlocked) return;
			bool manager=player.Role.Value==PlayerRole.Manager;
			double now=session.Manager.ServerTime.Time; var s=inspection.State; var r=inspection.Receipt;
			// A receipt counts as fresh for six seconds of server time after its At stamp, and
			// Token 0 means there is no receipt. With At=100 the result shows until server time
			// 106.
			bool fresh=r.Token!=0 && now < r.At+6;
			bool active=s.Active;
			var local=GetComponent<PlayerBreathalyzer>();
			// The inspection window hides while a breathalyzer test is active or its result is
			// still fresh (the same six seconds), so the two windows never overlap.
			bool breath = local != null && (local.State.Active || local.Receipt.GrantId != 0 && now < local.Receipt.At + 6);
			window.gameObject.SetActive((active || fresh) && !breath); shade.gameObject.SetActive(inspection.HasChoiceModal);
			left.gameObject.SetActive(inspection.HasChoiceModal); right.gameObject.SetActive(inspection.HasChoiceModal);
			// interaction is true in batch mode, when the cursor is locked, or during an
			// inspection. The prompt and the authorizations panel show only then.
			bool interaction=Application.isBatchMode || Cursor.lockState==CursorLockMode.Locked || active;
			authorizations.gameObject.SetActive(manager && !active && !fresh && !breath && interaction);
			var grantArray=inspection.ReadGrants();
			// At most five grants are listed, with the seat shown one-based and the time clamped
			// at zero. Seat 2 expiring at 130 with now at 100 reads "Worker 3 … 30s".
			grants.text="INSPECTION AUTHORIZATIONS\n"+string.Join("\n", grantArray.Take(5).Select(g=>$"Worker {g.Seat+1} — missed delivery #{g.IncidentId} — {Math.Max(0,g.ExpiresAt-now):0}s"));
			if(grantArray.Length==0) grants.text+="None available."; if(grantArray.Length>5) grants.text+=$"\n+{grantArray.Length-5} more authorizations";
			prompt.text = interaction && !active ? inspection.Prompt : string.Empty; feedback.text = interaction ? inspection.Feedback : string.Empty;
			if(active) {
				title.text=manager ? $"INSPECTING WORKER {s.CounterpartSeat+1}" : "POCKET INSPECTION";
				// The text depends on phase and role. During WaitingStill the worker is told that
				// moving away is allowed, which matches MovementLocked excluding that phase.
				detail.text=s.Phase==InspectionPhase.WaitingStill
					? manager ? "Waiting for the worker to stand still.\nThey can still move away before the pat-down." : "Stand still to allow the search, or move away.\nMovement alone does not add a strike."
					: s.Phase==InspectionPhase.Searching ? "Pat-down started. Movement is locked."
					: manager ? "Choose ONE pocket to inspect." : "Stay still. The manager is choosing one pocket.";
				// During Choosing the footer explains the stakes; in the earlier phases it counts
				// down to the phase deadline.
				footer.text=s.Phase==InspectionPhase.Choosing ? "Contraband in this pocket: confiscation + one strike.\nThe other pocket stays private." : $"{Math.Max(0,s.Deadline-now):0.0}s   •   Pockets and held items are locked";
			} else if(fresh) {
				// The title says EMPTY when the pocket held no items, otherwise CONFISCATED if
				// anything was removed, else NO CONTRABAND.
				title.text=r.Pocket.ToString().ToUpperInvariant()+" POCKET — "+(r.ItemCount==0?"EMPTY":r.ConfiscatedCount>0?"CONFISCATED":"NO CONTRABAND");
				var revealed=inspection.ReadRevealed();
				// The revealed items can arrive after the receipt, so a waiting line shows until
				// their count matches ItemCount. Items are grouped by definition id: the alcohol
				// definition is shown by name and any other by its id.
				detail.text=revealed.Length!=r.ItemCount ? "Receiving pocket result..." : r.ItemCount==0 ? "Nothing found in this pocket." : string.Join("\n",
					revealed.GroupBy(item=>item.DefinitionId).Select(group=>$"{group.Count()} × {(group.Key==session.AlcoholDefinition.Id?session.AlcoholDefinition.DisplayName:"Item #"+group.Key)}"))
					+(r.ConfiscatedCount>0?$"\n{r.ConfiscatedCount} contraband item(s) removed.":"\nNothing confiscated.");
				// If something was confiscated but no strike was added, the footer reports the
				// strike limit as reached.
				footer.text=(r.StrikeAdded?$"+1 strike   •   {r.Strikes} / {session.Rules.StrikesToTerminate} strikes":(r.ConfiscatedCount>0?$"Strike limit reached   •   {r.Strikes} / {session.Rules.StrikesToTerminate}":"No strike added."))+"\nOnly this pocket was inspected. Authorization used.";
			}
		}
		private void Build() {
			session=FindFirstObjectByType<NetworkSession>(); font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
			var root=new GameObject("Pocket inspection HUD",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster)); canvas=root.GetComponent<Canvas>();
			// The small plane distance keeps the canvas just in front of the player's camera, and
			// sorting order 120 draws it above lower-ordered canvases.
			canvas.renderMode=RenderMode.ScreenSpaceCamera; canvas.worldCamera=player.ViewCamera; canvas.planeDistance=.14f; canvas.sortingOrder=120;
			var scaler=root.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new(1280,720); scaler.matchWidthOrHeight=.5f;
			// The 3000x2000 shade is far larger than the 1280x720 reference layout, so it dims the
			// whole screen.
			shade=Panel(root.transform,"Dim",new(3000,2000),Vector2.zero,new(0,0,0,.6f)); window=Panel(root.transform,"Inspection",new(760,310),new(0,20),new(.08f,.1f,.14f));
			title=Label(window,new(700,38),new(0,111),25,TextAnchor.MiddleCenter); detail=Label(window,new(700,65),new(0,45),20,TextAnchor.MiddleCenter);
			left=ChoiceButton(window,"[1] LEFT POCKET",-175,Pocket.Left); right=ChoiceButton(window,"[2] RIGHT POCKET",175,Pocket.Right); footer=Label(window,new(710,58),new(0,-110),16,TextAnchor.MiddleCenter);
			// The authorizations panel is anchored and pivoted at the top-left corner, so its
			// position is an offset from that corner.
			authorizations=Panel(root.transform,"Authorizations",new(445,175),new(20,-285),new(.08f,.1f,.14f,.94f)); authorizations.anchorMin=authorizations.anchorMax=new(0,1); authorizations.pivot=new(0,1); grants=Label(authorizations,new(415,155),Vector2.zero,16,TextAnchor.UpperLeft);
			prompt=Label(root.transform,new(800,35),new(0,-49),18,TextAnchor.MiddleCenter); feedback=Label(root.transform,new(1000,35),new(0,-192),17,TextAnchor.MiddleCenter);
		}
		private Button ChoiceButton(Transform parent,string text,float x,Pocket pocket) {
			var panel=Panel(parent,text,new(315,54),new(x,-26),new(.23f,.28f,.34f)); var button=panel.gameObject.AddComponent<Button>(); button.targetGraphic=panel.GetComponent<Image>();
			// Each button sends its own pocket to inspection.Choose. The [1]/[2] in the labels are
			// only text.
			button.onClick.AddListener(()=>inspection.Choose(pocket)); Label(panel,new(305,50),Vector2.zero,20,TextAnchor.MiddleCenter).text=text; return button;
		}
		private static RectTransform Panel(Transform parent,string name,Vector2 size,Vector2 position,Color color) {
			var rect=new GameObject(name,typeof(RectTransform),typeof(Image)).GetComponent<RectTransform>(); rect.SetParent(parent,false); rect.anchorMin=rect.anchorMax=new(.5f,.5f); rect.sizeDelta=size; rect.anchoredPosition=position; rect.GetComponent<Image>().color=color; return rect;
		}
		private Text Label(Transform parent,Vector2 size,Vector2 position,int fontSize,TextAnchor alignment) {
			var rect=new GameObject("Inspection text",typeof(RectTransform),typeof(Text)).GetComponent<RectTransform>(); rect.SetParent(parent,false); rect.anchorMin=rect.anchorMax=new(.5f,.5f); rect.sizeDelta=size; rect.anchoredPosition=position;
			// Labels are not raycast targets, so they don't block clicks on the buttons beneath
			// them.
			var text=rect.GetComponent<Text>(); text.font=font; text.fontSize=fontSize; text.alignment=alignment; text.color=Gold; text.raycastTarget=false; return text;
		}
		/// <summary>
		/// The canvas is its own root object, not a child of this one, so it has to be destroyed
		/// explicitly.
		/// </summary>
		private void OnDestroy() { if(canvas!=null) Destroy(canvas.gameObject); }
	}
}
