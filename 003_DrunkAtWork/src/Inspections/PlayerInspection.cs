/*
 * Lets a manager aim at a worker and start a pocket inspection that the server authorizes and
 * drives. The owner's Update turns aim and key presses into server RPCs that hand off to
 * session.Inspections, and the results come back as short feedback messages. Through the Server*
 * methods, the server pushes state, grants, revealed items and the receipt into networked fields
 * that only the owner can read. Role changes and despawn withdraw the player from any inspection
 * in progress.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;
using Pocket = DrunkAtWork.Items.Pocket;
namespace DrunkAtWork.Inspections
{
    [RequireComponent(typeof(NetworkPlayer))]
    public sealed partial class PlayerInspection : NetworkBehaviour
    {
        /// <summary>
        /// Only the owner and the server receive these values, and only the server writes them.
        /// </summary>
        readonly NetworkVariable<InspectionState> state = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<InspectionReceipt> receipt = new(default, NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);
        NetworkList<InspectionGrant> grants;
        NetworkList<PocketItem> revealed;
        NetworkSession session;
        bool cursorOwned; bool resumeView; float feedbackUntil;
        public NetworkPlayer Player { get; private set; }
        /// <summary>
        /// Other clients get no copy of the value, so for them the property returns the default
        /// rather than stale data.
        /// </summary>
        public InspectionState State => IsSpawned && (IsOwner||IsServer) ? state.Value : default;
        public InspectionReceipt Receipt => IsSpawned && (IsOwner||IsServer) ? receipt.Value : default;
        public bool InventoryLocked => State.Active;
        public bool MovementLocked => State.MovementLocked;
        public bool HasChoiceModal => IsOwner && Player.Role.Value == PlayerRole.Manager && State.Phase == InspectionPhase.Choosing;
        public string Prompt {get;private set;} public string Feedback {get;private set;}
        /// <summary>
        /// The lists are built in Awake, with owner-only read and server-only write permissions, so
        /// they exist before the object spawns.
        /// </summary>
        void Awake(){grants=new NetworkList<InspectionGrant>(null,NetworkVariableReadPermission.Owner,NetworkVariableWritePermission.Server); revealed=new NetworkList<PocketItem>(null,NetworkVariableReadPermission.Owner,NetworkVariableWritePermission.Server);}
        public override void OnNetworkSpawn(){Player=GetComponent<NetworkPlayer>(); session=FindFirstObjectByType<NetworkSession>(); Player.Role.OnValueChanged+=RoleChanged;}
        public InspectionGrant[] ReadGrants()=>IsSpawned&&(IsOwner||IsServer)&&Player.Role.Value==PlayerRole.Manager?Enumerable.Range(0,grants.Count).Select(i=>grants[i]).ToArray():Array.Empty<InspectionGrant>();
        public PocketItem[] ReadRevealed()=>IsSpawned&&(IsOwner||IsServer)?Enumerable.Range(0,revealed.Count).Select(i=>revealed[i]).ToArray():Array.Empty<PocketItem>();
        void Update(){
            // Feedback stays visible until its timer runs out, while Prompt is rebuilt from
            // scratch every frame.
            if(!IsSpawned||!IsOwner)return; if(Time.unscaledTime>=feedbackUntil)Feedback=string.Empty; Prompt=string.Empty;
            if(InventoryLocked&&GetComponent<PlayerInventoryUI>().IsOpen)GetComponent<PlayerInventoryUI>().SetOpen(false);
            var k=Keyboard.current;
            // Entering the choice phase frees the cursor once, so the manager can press 1 or 2 for
            // the left or right pocket. Leaving the phase recaptures the view, unless Escape
            // cleared resumeView while cancelling.
            if(HasChoiceModal){if(!cursorOwned){cursorOwned=true;resumeView=true;session.ReleaseView();} if(k!=null&&k.digit1Key.wasPressedThisFrame)Choose(Pocket.Left);if(k!=null&&k.digit2Key.wasPressedThisFrame)Choose(Pocket.Right);} else if(cursorOwned){cursorOwned=false;if(resumeView)session.CaptureView();}
            if(Player.Role.Value!=PlayerRole.Manager)return;
            if(State.Active){if(k!=null&&k.escapeKey.wasPressedThisFrame){resumeView=false;CancelRpc(State.Token);session.ReleaseView();}return;}
            // Aiming needs a view camera and a locked cursor, so no target is sought while a menu
            // holds the mouse.
            if(PlayerRestrictions.InventoryLocked(this))return; if(Player.ViewCamera==null||Cursor.lockState!=CursorLockMode.Locked)return;
            var tr=Player.ViewCamera.transform; var target=FindAimedWorker(new Ray(tr.position,tr.forward)); if(target==null)return;
            // FirstOrDefault returns a default grant when none matches or all have expired by
            // server time. That grant's IncidentId of zero is what both the prompt and the E key
            // test for.
            var grant=ReadGrants().FirstOrDefault(g=>g.WorkerObjectId==target.NetworkObjectId&&session.Manager.ServerTime.Time<g.ExpiresAt);
            Prompt=grant.IncidentId==0?"No inspection authorization for this worker":"E — Inspect pockets (justified)";
            if(grant.IncidentId!=0&&k!=null&&k.eKey.wasPressedThisFrame)BeginRpc(grant.IncidentId,new NetworkObjectReference(target.NetworkObject),tr.forward);
        }
        /// <summary>
        /// Each candidate worker is treated as a 0.7 by 1.8 by 0.7 box centred 0.9 above its
        /// position, spanning feet to head. The ray must hit the box within ReachMeters, and the
        /// worker nearest the camera wins.
        /// </summary>
        PlayerInspection FindAimedWorker(Ray ray)=>FindObjectsByType<PlayerInspection>(FindObjectsSortMode.None).Where(p=>p.IsSpawned&&p!=this&&!p.Player.IsTerminated&&p.Player.Role.Value==PlayerRole.Worker).Select(p=>(p,bounds:new Bounds(p.transform.position+Vector3.up*.9f,new Vector3(.7f,1.8f,.7f)))).Where(p=>p.bounds.IntersectRay(ray,out var d)&&d<=session.InspectionSettings.ReachMeters).OrderBy(p=>Vector3.Distance(ray.origin,p.p.transform.position)).Select(p=>p.p).FirstOrDefault();
        public void Choose(Pocket pocket)=>ChooseRpc(State.Token,pocket);
        /// <summary>
        /// These RPCs are accepted only from the owner and run on the server, where
        /// session.Inspections decides the outcome. Every refusal returns the same general message.
        /// </summary>
        [Rpc(SendTo.Server,RequireOwnership=true)] void BeginRpc(ulong incident,NetworkObjectReference target,Vector3 direction)=>Respond(session.Inspections.Begin(this,incident,target,direction),"Inspection requested. Worker must stand still.");
        [Rpc(SendTo.Server,RequireOwnership=true)] void CancelRpc(ulong token)=>Respond(session.Inspections.Cancel(this,token),"Inspection cancelled.");
        [Rpc(SendTo.Server,RequireOwnership=true)] void ChooseRpc(ulong token,Pocket pocket)=>Respond(session.Inspections.Choose(this,token,pocket),"Pocket inspected.");
        void Respond(bool accepted,string success)=>ReplyRpc(accepted,accepted?success:"Inspection unavailable: check authorization, range and inspection stage.");
        /// <summary>
        /// Messages stay up for three seconds of unscaled time, so pausing or slowing the game does
        /// not stretch them.
        /// </summary>
        [Rpc(SendTo.Owner)] void ReplyRpc(bool accepted,string message){Feedback=message;feedbackUntil=Time.unscaledTime+3;}
        public void ServerSetState(InspectionState next){if(IsServer)state.Value=next;}
        public void ServerPrepare(){if(IsServer){revealed.Clear();receipt.Value=default;}}
        public void ServerReveal(InspectionReceipt value,PocketItem[] items){if(IsServer){revealed.Clear();foreach(var i in items)revealed.Add(i);receipt.Value=value;}}
        /// <summary>
        /// An identical grant set is skipped, which avoids a clear and refill that would resend the
        /// whole list to the owner.
        /// </summary>
        public void ServerSetGrants(InspectionGrant[] values){if(!IsServer||Enumerable.Range(0,grants.Count).Select(i=>grants[i]).SequenceEqual(values))return;grants.Clear();foreach(var g in values)grants.Add(g);}
        public void ServerFeedback(string message){ if(IsServer)NotifyRpc(message); }
        [Rpc(SendTo.Owner)] void NotifyRpc(string message){Feedback=message;feedbackUntil=Time.unscaledTime+3;}
        /// <summary>
        /// On the server, any role change ends this player's part in an inspection and wipes
        /// grants, revealed items and the receipt, so nothing carries over into the new role.
        /// </summary>
        void RoleChanged(PlayerRole before,PlayerRole after){if(IsServer){session.Inspections.ParticipantLeft(this);grants.Clear();revealed.Clear();receipt.Value=default;}}
        /// <summary>
        /// If the choice modal still holds the cursor at despawn, the view is released.
        /// </summary>
        public override void OnNetworkDespawn(){if(Player!=null)Player.Role.OnValueChanged-=RoleChanged;if(IsServer&&session!=null)session.Inspections.ParticipantLeft(this);if(cursorOwned)session.ReleaseView();}
    }
}
