/*
 * Runs one server-side inspection at a time, from grant to result. A worker's failed delivery task
 * becomes a grant in the grant book. A manager who can see that worker can use the grant to begin
 * an inspection. Each Update steps the attempt and ends it if either player despawns, is blocked,
 * changes role, loses sight or moves, or if the grant lapses. Choose consumes the grant,
 * confiscates from one pocket, may add a strike, shows the result to both players and stores
 * evidence by incident id. The grant lists that managers see are republished every 0.2 seconds of
 * unscaled time.
 */
using System.Collections.Generic;
using System.Linq;
using DrunkAtWork.Discipline;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;
using DrunkAtWork.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Inspections
{
  /// <summary>Session-owned inspection authority.</summary>
  [RequireComponent(typeof(NetworkSession))]
  public sealed class InspectionCoordinator : MonoBehaviour
  {
    /// <summary>
    /// Holds the state of the single running inspection, which is kept in active; the token tells
    /// one inspection apart from a later one.
    /// </summary>
    private sealed class ActiveInspection
    {
      public ulong Token;
      public InspectionGrant Grant;
      public PlayerInspection Manager;
      public PlayerInspection Worker;
      public InspectionAttempt Attempt;
      /// <summary>
      /// Worker position at the last Step, used to judge whether the worker stood still since then.
      /// </summary>
      public Vector3 PreviousPosition;
      /// <summary>
      /// Set when the attempt enters Searching; during Searching or Choosing, drifting more than
      /// 0.12 units from it ends the inspection.
      /// </summary>
      public Vector3 LockPosition;
    }

    private NetworkSession session;
    private InspectionGrantBook book = new();
    private readonly Dictionary<ulong, InspectionEvidence> evidence = new();
    private ActiveInspection active;
    /// <summary>
    /// Pre-incremented in Begin, so the first token is 1 and tokens from earlier inspections fail
    /// the token checks in Choose and Cancel.
    /// </summary>
    private ulong nextToken;
    /// <summary>
    /// Unscaled-time mark for the next grant publish; setting it to 0 forces a publish on the next
    /// Update.
    /// </summary>
    private float nextPublish;

    private void Awake() => session = GetComponent<NetworkSession>();

    /// <summary>
    /// Every public entry point returns early unless this instance is a listening server that is
    /// not shutting down.
    /// </summary>
    private bool ServerRunning => session != null && session.Manager != null && session.Manager.IsServer && session.Manager.IsListening && !session.Manager.ShutdownInProgress;
    /// <summary>
    /// Network server time in seconds, the clock for grant expiry and attempt deadlines.
    /// </summary>
    private double Now => session.Manager.ServerTime.Time;

    /// <summary>
    /// Ends any running inspection first so both players get a cleared state, then drops all grants
    /// and evidence and restarts tokens at 1.
    /// </summary>
    public void ResetSession()
    {
      if (active != null) { End("Inspection ended."); }
      book = new();
      evidence.Clear();
      nextToken = 0;
      nextPublish = 0f;
    }

    public void IssueTaskFailure(PlayerOfficeTask worker, TaskFailureNotice notice)
    {
      // Accepts the notice only if it matches this worker's owner client and current assignment id
      // while that assignment is in the Failed phase, and only for a spawned, non-terminated
      // Worker.
      if (!ServerRunning || !worker.IsSpawned || PlayerRestrictions.IsTerminated(worker) || worker.GetComponent<NetworkPlayer>().Role.Value != PlayerRole.Worker || notice.WorkerClientId != worker.OwnerClientId ||
          notice.TaskId != worker.Assignment.Id || worker.Assignment.Phase != DeliveryPhase.Failed) { return; }
      // Managers are refreshed only when the book reports a newly issued grant.
      if (book.TryIssue(notice.IncidentId, worker.NetworkObjectId, worker.OwnerClientId, notice.Seat, Now, session.InspectionSettings.GrantLifetimeSeconds)) { PublishGrants(); }
    }

    public bool Begin(PlayerInspection manager, ulong incident, NetworkObjectReference target, Vector3 direction)
    {
      // Refuses if an inspection is already running. The grant must exist for this worker object
      // and owner client, neither inventory may be locked, and the manager's ray along the
      // client-sent direction must hit the worker.
      if (!ServerRunning || active != null || !manager.IsSpawned || manager.Player.IsTerminated || manager.Player.Role.Value != PlayerRole.Manager || !target.TryGet(out NetworkObject sent, session.Manager) || !sent.IsSpawned ||
          !sent.TryGetComponent(out PlayerInspection worker) || worker.Player.IsTerminated || worker.Player.Role.Value != PlayerRole.Worker ||
          !book.TryGet(incident, worker.NetworkObjectId, Now, out InspectionGrant grant) || grant.WorkerClientId != worker.OwnerClientId ||
          PlayerRestrictions.InventoryLocked(manager) || PlayerRestrictions.InventoryLocked(worker) || !CanSee(manager, worker, direction)) { return false; }
      InspectionRulesAsset rules = session.InspectionSettings;
      // The attempt runs against the grant's expiry and the rule timings, and PreviousPosition
      // starts at the worker's current spot.
      active = new()
      {
        Token = ++nextToken, Grant = grant, Manager = manager, Worker = worker,
        Attempt = new(Now, grant.ExpiresAt, rules.StandStillSeconds, rules.SearchSeconds, rules.RequestTimeoutSeconds, rules.ChoiceTimeoutSeconds),
        PreviousPosition = worker.transform.position
      };
      manager.ServerPrepare();
      worker.ServerPrepare();
      // Any drinking in progress is cancelled so it cannot overlap the inspection.
      worker.GetComponent<PlayerDrinking>().ServerCancelForInspection();
      PublishState();
      return true;
    }

    public bool Choose(PlayerInspection manager, ulong token, Pocket pocket)
    {
      if (!ServerRunning) { return false; }
      // Stepping first ends an inspection that timed out or broke off since the last Update,
      // before any choice is accepted.
      Step();
      if (active == null || active.Manager != manager || active.Token != token || active.Attempt.Phase != InspectionPhase.Choosing || !PocketInventory.ValidPocket(pocket)) { return false; }
      ActiveInspection inspection = active;
      double now = Now;
      PlayerPockets pockets = inspection.Worker.GetComponent<PlayerPockets>();
      WorkerDiscipline discipline = inspection.Worker.GetComponent<WorkerDiscipline>();
      // Snapshot, grant consumption and attempt completion run in that order; if any fails,
      // nothing is confiscated and false is returned.
      if (discipline == null || !pockets.ServerInspectionSnapshot(pocket, out PocketItem[] snapshot) || !book.TryConsume(inspection.Grant.IncidentId, inspection.Worker.NetworkObjectId, now) ||
          !inspection.Attempt.TryComplete(now)) { return false; }
      int confiscated = pockets.ServerConfiscateInspection(pocket, token);
      // A strike is attempted only when something was confiscated, and it counts only if the
      // discipline component records it.
      bool strike = confiscated > 0 && discipline.ServerRecordContraband(inspection.Grant.IncidentId);
      InspectionReceipt receipt = new()
      {
        Token = token, IncidentId = inspection.Grant.IncidentId, WorkerSeat = inspection.Grant.Seat, Pocket = pocket,
        ItemCount = snapshot.Length, UsedUnits = snapshot.Sum(item => item.Units), At = now, ConfiscatedCount = confiscated,
        Strikes = discipline.Strikes, StrikeAdded = strike
      };
      evidence.Add(receipt.IncidentId, new(receipt, inspection.Worker.OwnerClientId, snapshot));
      inspection.Manager.ServerReveal(receipt, snapshot);
      inspection.Worker.ServerReveal(receipt, snapshot);
      // Example: 2 items confiscated and a strike recorded gives "2 contraband item(s)
      // confiscated. One strike added."
      End(confiscated > 0 ? $"{confiscated} contraband item(s) confiscated. " + (strike ? "One strike added." : "Strike limit already reached.") : snapshot.Length == 0 ? "Pocket empty. No strike." : "No contraband found. No strike.");
      // Republishing drops the consumed grant from every manager's list.
      PublishGrants();
      return true;
    }

    public bool Cancel(PlayerInspection manager, ulong token)
    {
      // Only the running inspection's manager, quoting its token, can cancel, and nothing is
      // revealed.
      if (!ServerRunning || active == null || active.Manager != manager || active.Token != token) { return false; }
      End("Inspection cancelled. Nothing revealed.");
      return true;
    }

    public void ParticipantLeft(PlayerInspection participant)
    {
      if (active != null && (active.Manager == participant || active.Worker == participant)) { End("Inspection ended because a participant left or changed role."); }
      // Forces a grant refresh on the next Update, since the player set or roles changed.
      nextPublish = 0f;
    }

    private void Update()
    {
      if (!ServerRunning) { return; }
      Step();
      if (Time.unscaledTime >= nextPublish)
      {
        nextPublish = Time.unscaledTime + .2f;
        PublishGrants();
      }
    }

    /// <summary>
    /// Checks, in order, presence, blocking, roles, grant validity and sight (aimed from the
    /// manager's eye at the worker's body point), then lock drift and steadiness, before ticking
    /// the attempt.
    /// </summary>
    private void Step()
    {
      if (active == null) { return; }
      ActiveInspection inspection = active;
      if (!inspection.Manager.IsSpawned || !inspection.Worker.IsSpawned || PlayerRestrictions.GameplayBlocked(inspection.Manager) || PlayerRestrictions.GameplayBlocked(inspection.Worker) ||
          inspection.Manager.Player.Role.Value != PlayerRole.Manager || inspection.Worker.Player.Role.Value != PlayerRole.Worker ||
          !book.TryGet(inspection.Grant.IncidentId, inspection.Worker.NetworkObjectId, Now, out _) || !CanSee(inspection.Manager, inspection.Worker, (BodyPoint(inspection.Worker) - Eye(inspection.Manager)).normalized))
      { End("Inspection interrupted or authorization expired. Nothing revealed."); return; }
      if ((inspection.Attempt.Phase == InspectionPhase.Searching || inspection.Attempt.Phase == InspectionPhase.Choosing) &&
          Vector3.Distance(inspection.Worker.transform.position, inspection.LockPosition) > .12f) { End("Inspection interrupted. Nothing revealed."); return; }
      // Steady means the worker is not requesting movement and moved under 0.025 units since the
      // last Step.
      bool steady = !inspection.Worker.Player.ServerWantsToMove && Vector3.Distance(inspection.PreviousPosition, inspection.Worker.transform.position) < .025f;
      inspection.PreviousPosition = inspection.Worker.transform.position;
      InspectionPhase before = inspection.Attempt.Phase;
      inspection.Attempt.Tick(Now, steady);
      if (inspection.Attempt.Ended) { End("Inspection timed out. Nothing revealed."); return; }
      // On a phase change, entering Searching fixes the lock position, and both players get the
      // new state.
      if (before != inspection.Attempt.Phase)
      {
        if (inspection.Attempt.Phase == InspectionPhase.Searching) { inspection.LockPosition = inspection.Worker.transform.position; }
        PublishState();
      }
    }

    private bool CanSee(PlayerInspection manager, PlayerInspection worker, Vector3 direction)
    {
      // Example: with ReachMeters 2 and an eye-to-body distance of 2.3 the check fails without a
      // raycast; self-inspection also fails.
      if (manager == worker || Vector3.Distance(Eye(manager), BodyPoint(worker)) > session.InspectionSettings.ReachMeters) { return false; }
      Collider hit = PlayerInteraction.FindHit(new(Eye(manager), direction), session.InspectionSettings.ReachMeters, manager.transform);
      // Uses the same nearest-hit raycast as lamp use, ignoring the manager's own colliders; the
      // closest hit must belong to the worker.
      return hit != null && hit.GetComponentInParent<NetworkPlayer>() == worker.Player;
    }

    private static Vector3 Eye(PlayerInspection player) => player.transform.position + Vector3.up * NetworkPlayer.EyeHeight;
    /// <summary>
    /// A point one unit above the player's feet, used as the sight target.
    /// </summary>
    public static Vector3 BodyPoint(PlayerInspection player) => player.transform.position + Vector3.up;

    private void PublishState()
    {
      if (active == null) { return; }
      // Each participant gets a state naming the other player as counterpart.
      active.Manager.ServerSetState(StateFor(active.Worker));
      active.Worker.ServerSetState(StateFor(active.Manager));
    }

    private InspectionState StateFor(PlayerInspection counterpart) =>
      new() { Token = active.Token, Phase = active.Attempt.Phase, Deadline = active.Attempt.Deadline, CounterpartClientId = counterpart.OwnerClientId, CounterpartSeat = counterpart.Player.SeatIndex.Value };

    private void End(string message)
    {
      // Clearing active before notifying means any code run from the notifications sees no
      // inspection; despawned players are skipped.
      ActiveInspection ended = active;
      active = null;
      if (ended == null) { return; }
      foreach (PlayerInspection player in new[] { ended.Manager, ended.Worker })
      {
        if (player != null && player.IsSpawned) { player.ServerSetState(default); player.ServerFeedback(message); }
      }
    }

    private void PublishGrants()
    {
      if (!ServerRunning) { return; }
      PlayerInspection[] players = Object.FindObjectsByType<PlayerInspection>(FindObjectsSortMode.None).Where(p => p.IsSpawned).ToArray();
      // Grants are kept only for spawned, non-terminated workers whose object id and owner client
      // id both still match.
      HashSet<(ulong, ulong)> workers = players.Where(p => p.Player.Role.Value == PlayerRole.Worker && !p.Player.IsTerminated).Select(p => (p.NetworkObjectId, p.OwnerClientId)).ToHashSet();
      InspectionGrant[] available = book.Available(Now).Where(g => workers.Contains((g.WorkerObjectId, g.WorkerClientId))).ToArray();
      // Only managers receive grants; everyone else gets an empty array, which clears any stale
      // list.
      foreach (PlayerInspection player in players) { player.ServerSetGrants(player.Player.Role.Value == PlayerRole.Manager ? available : System.Array.Empty<InspectionGrant>()); }
    }

    public bool TryReadEvidence(ulong incident, out InspectionEvidence value) => evidence.TryGetValue(incident, out value);
  }
}
