/*
 * Connects the networked session to the Workday phase machine. On the server it owns the Workday,
 * accepts start and return requests only from the host's own player, feeds it server time, and
 * publishes the snapshot and worker list through session.InTray after each change and about every
 * 0.2 unscaled seconds. Clients read only that published copy. When a day ends, each spawned
 * player's inspections, breathalyzer, drinking and office task are cancelled, and local views are
 * released while results show.
 */
using DrunkAtWork.Networking;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Workdays;

public sealed class WorkdayCoordinator : MonoBehaviour
{
    private NetworkSession session;
    private Workday day = new();
    /// <summary>
    /// uint.MaxValue marks that no revision has been seen yet; the state's revision starts at 0, so
    /// the first comparison differs.
    /// </summary>
    private uint presentedRevision = uint.MaxValue;
    private float nextPublish;
    /// <summary>
    /// Returns the default snapshot (revision 0, Phase at its default value) when no InTray exists.
    /// </summary>
    public WorkdaySnapshot State => session != null && session.InTray != null ? session.InTray.WorkdayState : default;
    public WorkdayWorker[] Workers => session.InTray != null ? session.InTray.DayWorkers : Array.Empty<WorkdayWorker>();
    private bool RunningServer => session.Manager != null && session.Manager.IsServer && session.Manager.IsListening && !session.Manager.ShutdownInProgress;
    /// <summary>
    /// The server decides from its own Workday; clients decide from the replicated copy.
    /// </summary>
    public bool SessionLocked => RunningServer ? day.State.Phase != WorkdayPhase.Sandbox : State.Phase != WorkdayPhase.Sandbox;
    /// <summary>
    /// Clients compare server time against the replicated EndsAt, since they have no Workday of
    /// their own.
    /// </summary>
    public bool GameplayAllowed => RunningServer ? day.AllowsGameplay(session.Manager.ServerTime.Time) : State.Phase == WorkdayPhase.Sandbox || (State.Phase == WorkdayPhase.Running && session.Manager.ServerTime.Time < State.EndsAt);

    private NetworkPlayer[] Players() => FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).Where(p => p.IsSpawned).ToArray();
    private void Awake() => session = GetComponent<NetworkSession>();
    public void ResetSession() { day = new Workday(); nextPublish = 0; presentedRevision = uint.MaxValue; }
    /// <summary>
    /// The actor must be the host's own spawned player, and expected must equal the current
    /// revision.
    /// </summary>
    private bool HostRequest(NetworkPlayer actor, uint expected) => RunningServer && actor != null && actor.IsSpawned && actor.OwnerClientId == session.Manager.LocalClientId && expected == day.State.Revision;

    public bool StartDay(NetworkPlayer actor, uint expected, bool quickTest)
    {
        if (!HostRequest(actor, expected) || day.State.Phase != WorkdayPhase.Sandbox || !session.Rules.TryValidate(out _)) return false;
        var players = Players(); var minimum = quickTest ? 2 : session.Rules.MinimumPlayers;
        // Requires exactly one manager, and a spawned player for every connected client.
        if (players.Length < minimum || players.Count(p => p.Role.Value == PlayerRole.Manager) != 1 || players.Length != session.Manager.ConnectedClients.Count) return false;
        // A quick test needs only 2 players and lasts a fixed 180 seconds.
        var duration = quickTest ? 180f : session.Rules.RoundDurationSeconds;
        var original = players.Where(p => p.Role.Value == PlayerRole.Worker).Select(p => new WorkdayWorker { ClientId = p.OwnerClientId, Seat = p.SeatIndex.Value }).ToArray();
        session.ServerResetSandbox(false);
        var started = day.TryStart(expected, session.Manager.ServerTime.Time, duration, session.Rules.PersonalProductivityQuota, session.Rules.OfficeQuotaPerWorker, original);
        // Publishes even when the start failed, so clients resync to the current state.
        Publish();
        return started;
    }
    public bool ReturnToSandbox(NetworkPlayer actor, uint expected)
    {
        if (!HostRequest(actor, expected) || !day.TryReturnToSandbox(expected)) return false;
        session.ServerResetSandbox(true); Publish(); return true;
    }
    /// <summary>
    /// Ignored off the server; the Workday rejects totals that do not increase and requests outside
    /// the running window.
    /// </summary>
    public void RecordProductivity(NetworkPlayer worker, int total) { if (RunningServer) day.RecordProductivity(worker.OwnerClientId, total, session.Manager.ServerTime.Time); }
    public void RecordTermination(Discipline.WorkerDiscipline worker) { if (RunningServer) day.RecordTermination(worker.OwnerClientId, session.Manager.ServerTime.Time); }
    public void ParticipantLeft(ulong clientId, PlayerRole role)
    {
        if (!RunningServer || day.State.Phase != WorkdayPhase.Running) return;
        if (role == PlayerRole.Manager) day.ManagerLeft(session.Manager.ServerTime.Time); else day.WorkerLeft(clientId, session.Manager.ServerTime.Time);
        // The leave may have ended the day, for example when the manager left, so per-player
        // activities are cancelled before publishing.
        if (day.State.Phase == WorkdayPhase.Results) EndDay();
        Publish();
    }
    private void Update()
    {
        if (RunningServer)
        {
            // Tick returns true only on the frame that ends the day, so EndDay runs once per day.
            if (day.Tick(session.Manager.ServerTime.Time)) EndDay();
            if (Time.unscaledTime >= nextPublish) { nextPublish = Time.unscaledTime + .2f; Publish(); }
        }
        var current = State;
        if (current.Phase == WorkdayPhase.Results && session.LocalPlayer != null) session.ReleaseView();
        // The revision marks each new phase, so this block runs once per change.
        if (session.LocalPlayer != null && current.Revision != presentedRevision)
        {
            presentedRevision = current.Revision;
            if (current.Phase == WorkdayPhase.Results) session.ReleaseView();
        }
    }
    private void EndDay()
    {
        // Cancels inspections, breathalyzer checks, drinking and office tasks for every spawned
        // player.
        foreach (var p in Players())
        {
            session.Inspections.ParticipantLeft(p.GetComponent<Inspections.PlayerInspection>());
            session.Breathalyzers.ParticipantLeft(p.GetComponent<Breathalyzer.PlayerBreathalyzer>());
            p.GetComponent<Items.PlayerDrinking>().ServerCancelForInspection();
            p.GetComponent<Tasks.PlayerOfficeTask>().ServerCancelForWorkdayEnd();
        }
    }
    private void Publish()
    { if (session.InTray != null) session.InTray.ServerPublishWorkday(day.State, day.Workers); }
}
