/*
 * A networked workstation of a given kind that registers itself with the scene's NetworkSession on
 * spawn. Only the IN tray kind holds server-written state that replicates to clients: productivity
 * totals, the current workday snapshot and the day's worker list. A failure on it builds a notice,
 * passes it to the inspection system and forwards it to every spawned manager. On each client,
 * LateUpdate turns the station's label toward the local player's camera.
 */
using System;
using System.Linq;
using DrunkAtWork.Inspections;
using DrunkAtWork.Networking;
using DrunkAtWork.Workdays;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Tasks;

public sealed class TaskStation : NetworkBehaviour
{
    [SerializeField] TaskStationKind kind;
    [SerializeField] DeliveryTaskDefinition definition;
    readonly NetworkVariable<DeliveryTotals> totals = new();
    readonly NetworkVariable<WorkdaySnapshot> workday = new();
    /// <summary>
    /// Created in Awake so the list exists before Netcode spawns the object.
    /// </summary>
    NetworkList<WorkdayWorker> dayWorkers;
    NetworkSession session;
    TextMesh label;

    public TaskStationKind Kind => kind;
    public DeliveryTaskDefinition Definition => definition;
    public DeliveryTotals Totals => totals.Value;
    public WorkdaySnapshot WorkdayState => workday.Value;
    /// <summary>
    /// Builds a fresh array on each read.
    /// </summary>
    public WorkdayWorker[] DayWorkers =>
        Enumerable.Range(0, dayWorkers.Count).Select(i => dayWorkers[i]).ToArray();
    /// <summary>
    /// An ordinary property, not replicated, so it is set only on the server.
    /// </summary>
    public TaskFailureNotice LastFailure { get; private set; }
    public Vector3 AimPoint => transform.position + Vector3.up * 0.05f;

    void Awake() => dayWorkers = new NetworkList<WorkdayWorker>();

    public void Configure(TaskStationKind value, DeliveryTaskDefinition data)
    {
        kind = value;
        definition = data;
    }

    public override void OnNetworkSpawn()
    {
        // Takes the first session in the scene; spawning with none there fails on the next line.
        session = FindFirstObjectByType<NetworkSession>();
        session.RegisterStation(this);
        label = GetComponentInChildren<TextMesh>();
    }

    public void ServerPublishWorkday(WorkdaySnapshot value, WorkdayWorker[] workers)
    {
        if (!IsServer || kind != TaskStationKind.InTray) return;
        workday.Value = value;
        // An identical worker list is left alone, so clients are not sent a clear followed by
        // re-adds.
        if (DayWorkers.SequenceEqual(workers)) return;
        dayWorkers.Clear();
        foreach (var worker in workers) dayWorkers.Add(worker);
    }

    public void ServerResetTotals()
    {
        if (!IsServer) return;
        totals.Value = default;
        LastFailure = default;
    }

    void LateUpdate()
    {
        // There is no camera before the local player exists, and the label is then left as it is.
        var cam = session != null && session.LocalPlayer != null ? session.LocalPlayer.ViewCamera : null;
        if (cam != null && label != null)
            label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position);
    }

    public void RecordCompletion(int reward)
    {
        if (!IsServer || kind != TaskStationKind.InTray)
            throw new InvalidOperationException("Only the host IN tray records productivity.");
        // Copies, changes and reassigns the struct, because the variable notices a change only on
        // assignment.
        var updated = totals.Value;
        updated.Productivity += reward;
        updated.Completed++;
        totals.Value = updated;
    }

    public void RecordFailure(PlayerOfficeTask worker)
    {
        if (!IsServer || kind != TaskStationKind.InTray)
            throw new InvalidOperationException("Only the host IN tray records task failures.");
        var updated = totals.Value;
        updated.Failed++;
        totals.Value = updated;
        // The incident id is the new failure count, so ids run 1, 2, 3 and restart after
        // ServerResetTotals.
        LastFailure = new TaskFailureNotice
        {
            IncidentId = (ulong)updated.Failed,
            WorkerClientId = worker.OwnerClientId,
            TaskId = worker.Assignment.Id,
            Seat = worker.GetComponent<NetworkPlayer>().SeatIndex.Value,
            At = NetworkManager.ServerTime.Time,
            Position = worker.transform.position,
        };
        session.Inspections.IssueTaskFailure(worker, LastFailure);
        // Each spawned manager receives the same notice.
        foreach (var manager in FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None))
            if (manager.IsSpawned && manager.Role.Value == PlayerRole.Manager)
                manager.GetComponent<PlayerOfficeTask>().ServerReceiveFailure(LastFailure);
    }
}
