/*
 * Holds the server's record of one workday as a phase machine that moves Sandbox → Running →
 * Results → Sandbox, and raises a revision counter on each phase change so that callers holding an
 * old revision are refused. TryStart fills a per-client worker table. RecordProductivity,
 * RecordTermination and WorkerLeft change single rows and then call Refresh, which recomputes the
 * totals stored in the snapshot. Tick decides when and how the day ends. The two structs carry the
 * snapshot and the worker rows over Netcode.
 */
using System;
using Unity.Netcode;

using System.Collections.Generic;
using System.Linq;

namespace DrunkAtWork.Workdays;

public struct WorkdaySnapshot : INetworkSerializable, IEquatable<WorkdaySnapshot>
{
    /// <summary>
    /// Revision moves only on start, finish and return to sandbox, never on productivity or firing
    /// updates; Day counts started days and survives the return to sandbox.
    /// </summary>
    public uint Revision, Day; public WorkdayPhase Phase; public WorkdayOutcome Outcome;
    public double StartedAt, EndsAt;
    public int OriginalWorkers, PersonalQuota, OfficeQuota, OfficeProductivity, QualifiedWorkers, FiredWorkers;
    /// <summary>
    /// The same method both reads and writes, so the field order here is the wire format for both
    /// directions.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
    { s.SerializeValue(ref Revision); s.SerializeValue(ref Day); s.SerializeValue(ref Phase); s.SerializeValue(ref Outcome); s.SerializeValue(ref StartedAt); s.SerializeValue(ref EndsAt); s.SerializeValue(ref OriginalWorkers); s.SerializeValue(ref PersonalQuota); s.SerializeValue(ref OfficeQuota); s.SerializeValue(ref OfficeProductivity); s.SerializeValue(ref QualifiedWorkers); s.SerializeValue(ref FiredWorkers); }
    /// <summary>
    /// Value equality over all twelve fields.
    /// </summary>
    public bool Equals(WorkdaySnapshot o) => Revision==o.Revision && Day==o.Day && Phase==o.Phase && Outcome==o.Outcome && StartedAt==o.StartedAt && EndsAt==o.EndsAt && OriginalWorkers==o.OriginalWorkers && PersonalQuota==o.PersonalQuota && OfficeQuota==o.OfficeQuota && OfficeProductivity==o.OfficeProductivity && QualifiedWorkers==o.QualifiedWorkers && FiredWorkers==o.FiredWorkers;
}

public struct WorkdayWorker : INetworkSerializable, IEquatable<WorkdayWorker>
{
    /// <summary>
    /// Productivity is a cumulative total that RecordProductivity only ever raises.
    /// </summary>
    public ulong ClientId; public int Seat, Productivity; public bool Connected, Fired;
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
    { s.SerializeValue(ref ClientId); s.SerializeValue(ref Seat); s.SerializeValue(ref Productivity); s.SerializeValue(ref Connected); s.SerializeValue(ref Fired); }
    public bool Equals(WorkdayWorker o) => ClientId==o.ClientId && Seat==o.Seat && Productivity==o.Productivity && Connected==o.Connected && Fired==o.Fired;
}

public sealed class Workday
{
    /// <summary>
    /// Keyed by ClientId; emptied on every successful start and on return to sandbox.
    /// </summary>
    private readonly Dictionary<ulong, WorkdayWorker> workers = new();
    public WorkdaySnapshot State { get; private set; }
    /// <summary>
    /// Sorted by seat; TryStart guarantees that seats are unique.
    /// </summary>
    public WorkdayWorker[] Workers => workers.Values.OrderBy(w => w.Seat).ToArray();
    /// <summary>
    /// Gameplay stops at EndsAt even if Tick has not yet moved the phase to Results.
    /// </summary>
    public bool AllowsGameplay(double now) => State.Phase == WorkdayPhase.Sandbox || (State.Phase == WorkdayPhase.Running && Finite(now) && now < State.EndsAt);
    public bool TryStart(uint expected, double now, float duration, int personalQuota, int officeQuotaPerWorker, WorkdayWorker[] original)
    {
        // The caller's revision must match the current one. The end time must be finite and
        // strictly later than now, which also rejects durations too small to change a large
        // double. officeQuotaPerWorker times the worker count must fit in an int: with 4 workers
        // the per-worker quota is capped at int.MaxValue / 4 = 536870911. Negative seats and
        // duplicate client ids or seats are rejected.
        if (State.Revision != expected || State.Phase != WorkdayPhase.Sandbox || !Finite(now) || now < 0 || float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0 || !Finite(now + duration) || now + duration <= now || personalQuota < 1 || officeQuotaPerWorker < 1 || original == null || original.Length < 1 || officeQuotaPerWorker > int.MaxValue / original.Length || original.Any(w => w.Seat < 0) || original.Select(w => w.ClientId).Distinct().Count() != original.Length || original.Select(w => w.Seat).Distinct().Count() != original.Length) return false;
        workers.Clear();
        // Only id and seat are copied; productivity and fired status start fresh, and everyone
        // starts connected.
        foreach (var w in original) workers.Add(w.ClientId, new WorkdayWorker { ClientId = w.ClientId, Seat = w.Seat, Connected = true });
        // A fresh snapshot zeroes the outcome and the totals; for example, 3 workers × 50 per
        // worker gives OfficeQuota 150.
        State = new WorkdaySnapshot { Revision = State.Revision + 1, Day = State.Day + 1, Phase = WorkdayPhase.Running, StartedAt = now, EndsAt = now + duration, OriginalWorkers = original.Length, PersonalQuota = personalQuota, OfficeQuota = officeQuotaPerWorker * original.Length };
        return true;
    }
    public bool RecordProductivity(ulong id, int total, double now)
    {
        // total is cumulative and must strictly increase. The last test keeps the new office sum
        // (the current sum minus this worker's old value plus total) within int range.
        // Disconnected or fired workers cannot report.
        if (!CanRecord(now) || !workers.TryGetValue(id, out var w) || !w.Connected || w.Fired || total <= w.Productivity || total > int.MaxValue - (State.OfficeProductivity - w.Productivity)) return false;
        // WorkdayWorker is a struct, so the changed copy must be written back to the dictionary.
        w.Productivity = total; workers[id] = w; Refresh(); return true;
    }
    public bool RecordTermination(ulong id, double now)
    {
        if (!CanRecord(now) || !workers.TryGetValue(id, out var w) || !w.Connected || w.Fired) return false;
        w.Fired = true; workers[id] = w; Refresh(); return true;
    }
    public void WorkerLeft(ulong id, double now)
    { Tick(now); if (State.Phase != WorkdayPhase.Running || !workers.TryGetValue(id, out var w)) return; w.Connected = false; workers[id] = w; Refresh(); }
    /// <summary>
    /// The manager leaving a running day aborts it.
    /// </summary>
    public void ManagerLeft(double now) { Tick(now); if (State.Phase == WorkdayPhase.Running) Finish(WorkdayOutcome.Aborted); }
    public bool Tick(double now)
    {
        if (State.Phase != WorkdayPhase.Running || !Finite(now) || now < State.StartedAt) return false;
        // A fired majority wins for the manager before time is checked: with 5 workers, 5 / 2 = 2,
        // so the third firing ends the day. At time-out the workers need more than half qualified
        // and the office quota met; otherwise the result is a draw. Returns true only on the call
        // that ends the day.
        if (State.FiredWorkers > State.OriginalWorkers / 2) Finish(WorkdayOutcome.ManagerWins);
        else if (now >= State.EndsAt) Finish(State.QualifiedWorkers > State.OriginalWorkers / 2 && State.OfficeProductivity >= State.OfficeQuota ? WorkdayOutcome.WorkersWin : WorkdayOutcome.Draw);
        else return false;
        return true;
    }
    public bool TryReturnToSandbox(uint expected)
    {
        if (State.Revision != expected || State.Phase != WorkdayPhase.Results) return false;
        // Keeps Day and clears everything else, including the outcome.
        State = new WorkdaySnapshot { Revision = State.Revision + 1, Day = State.Day, Phase = WorkdayPhase.Sandbox }; workers.Clear(); return true;
    }
    /// <summary>
    /// Recording is open only in the window [StartedAt, EndsAt).
    /// </summary>
    private bool CanRecord(double now) => State.Phase == WorkdayPhase.Running && Finite(now) && now >= State.StartedAt && now < State.EndsAt;
    private void Refresh()
    {
        var s = State;
        // The sum includes disconnected and fired workers.
        s.OfficeProductivity = workers.Values.Sum(w => w.Productivity);
        s.QualifiedWorkers = workers.Values.Count(w => w.Connected && !w.Fired && w.Productivity >= s.PersonalQuota);
        s.FiredWorkers = workers.Values.Count(w => w.Fired);
        State = s;
    }
    private void Finish(WorkdayOutcome outcome)
    { var s = State; s.Phase = WorkdayPhase.Results; s.Outcome = outcome; s.Revision++; State = s; }
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
}
