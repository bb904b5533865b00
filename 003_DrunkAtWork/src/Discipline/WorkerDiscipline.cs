/*
 * Tracks disciplinary strikes against a worker on the server and ends their employment once the
 * session's strike limit is reached. StrikeLedger counts each piece of evidence at most once.
 * WorkerDiscipline mirrors that count into a networked variable and raises the termination flag.
 * In LateUpdate, every peer then applies the termination, and the server cleans up the worker's
 * inspection, breathalyzer, task, drink and pocket state a single time.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using DrunkAtWork.Networking;
namespace DrunkAtWork.Discipline
{
    public sealed class StrikeLedger
    {
        readonly HashSet<(StrikeEvidenceKind kind,ulong id)> seen = new();
        public int Count {get;private set;}
        public bool TryRecord(StrikeEvidenceKind kind,ulong evidenceId,int limit)
        {
            if(limit<1)throw new System.ArgumentOutOfRangeException(nameof(limit));
            // Checks run in order: unknown kinds and a zero id are rejected first, then the pair
            // is added to the seen set, then the limit is tested. A new pair arriving at the limit
            // is therefore remembered but not counted. With limit 3 and Count 3, any further call
            // returns false.
            if(!System.Enum.IsDefined(typeof(StrikeEvidenceKind),kind)||evidenceId==0||!seen.Add((kind,evidenceId))||Count>=limit)return false;
            Count++;return true;
        }
    }
    [RequireComponent(typeof(NetworkPlayer))]
    public sealed class WorkerDiscipline : NetworkBehaviour
    {
        readonly NetworkVariable<int>strikes=new();
        readonly NetworkVariable<bool>terminated=new();
        readonly StrikeLedger ledger=new();
        bool cleanedUp;
        public int Strikes=>strikes.Value;
        public bool IsTerminated=>terminated.Value;
        public bool ServerRecordBreathalyzerFailure(ulong evidenceId)=>ServerRecord(StrikeEvidenceKind.Breathalyzer,evidenceId);
        public bool ServerRecordContraband(ulong incidentId)=>ServerRecord(StrikeEvidenceKind.Contraband,incidentId);
        bool ServerRecord(StrikeEvidenceKind kind,ulong evidenceId)
        {
            if(!IsServer||!IsSpawned||PlayerRestrictions.GameplayBlocked(this)||GetComponent<NetworkPlayer>().Role.Value!=PlayerRole.Worker)return false;
            var session=FindFirstObjectByType<NetworkSession>();
            var accepted=ledger.TryRecord(kind,evidenceId,session.Rules.StrikesToTerminate);
            // The count is written back even when the evidence is rejected, so clients always see
            // the ledger's current value.
            strikes.Value=ledger.Count;
            // Termination fires only on the accepted strike that brings Count up to the limit.
            // With StrikesToTerminate 3, that is the third distinct piece of evidence, and the
            // ledger refuses later calls.
            if(accepted&&ledger.Count>=session.Rules.StrikesToTerminate){terminated.Value=true;session.Workdays.RecordTermination(this);}
            return accepted;
        }
        void LateUpdate()
        {
            if(!IsSpawned||!IsTerminated)return;
            GetComponent<NetworkPlayer>().ApplyTermination();
            // Peers other than the server only apply the termination. LateUpdate repeats every
            // frame, so the cleanedUp flag keeps the server's cleanup to one run.
            if(!IsServer||cleanedUp)return;
            cleanedUp=true;
            var session=FindFirstObjectByType<NetworkSession>();
            session.Inspections.ParticipantLeft(GetComponent<Inspections.PlayerInspection>());
            session.Breathalyzers.ParticipantLeft(GetComponent<Breathalyzer.PlayerBreathalyzer>());
            GetComponent<Tasks.PlayerOfficeTask>().ServerCancelForTermination();
            GetComponent<Items.PlayerDrinking>().ServerDropForTermination();
            GetComponent<Items.PlayerPockets>().ServerDropForTermination();
        }
    }
}
