/*
 * Drives the game's rule objects directly, with times, revisions and ids passed in as plain
 * numbers so that no frames or network are involved. Each test runs one object (a delivery, the
 * workday, an inspection attempt, a grant book, or a struct's byte layout) through a series of
 * calls and asserts which calls are accepted and what state follows.
 */
using System;
using System.IO;
using System.Linq;
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Inspections;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Tasks;
using DrunkAtWork.Workdays;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules under deliveries, the workday, inspections, breathalyzer grants and the wire.</summary>
    public class DayRulesTests
    {
        static WorkdayWorker Worker(ulong id, int seat) => new() { ClientId = id, Seat = seat };

        [Fact]
        public void DeliveriesMoveThroughTheirPhasesOnTheCurrentRevisionBeforeTheDeadline()
        {
            var task = new DeliveryTask();
            // The first argument must match the current revision, 0 on a new task; zero points and
            // a NaN duration are refused too.
            Assert.False(task.TryStart(1, 0, 60, 10));
            Assert.False(task.TryStart(0, 0, 60, 0));
            Assert.False(task.TryStart(0, 0, float.NaN, 10));
            Assert.True(task.TryStart(0, 0, 60, 10));
            // Each accepted step raises the revision by one, and refused steps leave it unchanged:
            // start 0 to 1, drop 1 to 2, collect 2 to 3. A second start while a delivery is active
            // is refused.
            Assert.False(task.TryStart(1, 1, 60, 10));
            Assert.False(task.TryCollect(1, 1));
            Assert.True(task.TryDrop(1, 1));
            Assert.False(task.TryDeliver(2, 2, out _));
            Assert.True(task.TryCollect(2, 2));
            // The deadline is start plus duration, 0 + 60 = 60, so delivering at 60 is too late;
            // expiring is refused at 59.9 and accepted at 60, counting one failure.
            Assert.False(task.TryDeliver(3, 60, out _));
            Assert.False(task.TryExpire(59.9));
            Assert.True(task.TryExpire(60));
            Assert.Equal((DeliveryPhase.Failed, 1, 0), (task.State.Phase, task.Failed, task.Completed));
            Assert.True(task.TryStart(task.State.Revision, 100, 60, 25));
            Assert.True(task.TryDeliver(task.State.Revision, 110, out var points));
            // A delivery adds its start points, 25, to Productivity, and the second task started
            // gets Id 2.
            Assert.Equal((25, 25, 1u + 1), (points, task.Productivity, task.State.Id));
            Assert.True(task.TryStart(task.State.Revision, 120, 60, 10));
            Assert.True(task.Cancel());
            Assert.False(task.Cancel());
            // Cancel is accepted once on an active task and does not add to Failed.
            Assert.Equal(1, task.Failed);
        }

        [Fact]
        public void WorkdayStartsOnlyFromAValidSandboxRequest()
        {
            var day = new Workday();
            var two = new[] { Worker(1, 0), Worker(2, 1) };
            // Refused in turn: a revision other than 0, a repeated client id, a repeated seat, a
            // negative seat, a fifth argument whose double overflows an int, a zero fourth
            // argument and no workers.
            Assert.False(day.TryStart(1, 0, 180, 30, 30, two));
            Assert.False(day.TryStart(0, 0, 180, 30, 30, new[] { Worker(1, 0), Worker(1, 1) }));
            Assert.False(day.TryStart(0, 0, 180, 30, 30, new[] { Worker(1, 0), Worker(2, 0) }));
            Assert.False(day.TryStart(0, 0, 180, 30, 30, new[] { Worker(1, -1) }));
            Assert.False(day.TryStart(0, 0, 180, 30, int.MaxValue / 2 + 1, two));
            Assert.False(day.TryStart(0, 0, 180, 0, 30, two));
            Assert.False(day.TryStart(0, 0, 180, 30, 30, Array.Empty<WorkdayWorker>()));
            Assert.True(day.TryStart(0, 10, 180, 30, 30, two));
            // Office quota is the fifth argument times the workers, 30 × 2 = 60, and EndsAt is 10
            // + 180 = 190; gameplay is allowed only before that time.
            Assert.Equal((1u, 1u, WorkdayPhase.Running, 60, 190d), (day.State.Revision, day.State.Day, day.State.Phase, day.State.OfficeQuota, day.State.EndsAt));
            Assert.False(day.TryStart(1, 10, 180, 30, 30, two));
            Assert.True(day.AllowsGameplay(189.9));
            Assert.False(day.AllowsGameplay(190));
        }

        [Fact]
        public void WorkdayCountsRisingTotalsWithinTheDayAndEndsInEachOutcome()
        {
            Workday Running(int workers)
            {
                var day = new Workday();
                day.TryStart(0, 0, 100, 30, 30, Enumerable.Range(1, workers).Select(i => Worker((ulong)i, i)).ToArray());
                return day;
            }
            var win = Running(2);
            // The arguments are client, running total and time: a worker's total must rise, an
            // unknown client is refused, and so is a record at 100, when the day ends.
            Assert.True(win.RecordProductivity(1, 30, 10));
            Assert.False(win.RecordProductivity(1, 30, 11));
            Assert.False(win.RecordProductivity(9, 40, 11));
            Assert.False(win.RecordProductivity(2, 30, 100));
            Assert.True(win.RecordProductivity(2, 30, 20));
            Assert.False(win.Tick(99));
            // Both workers reached 30, so the Tick at 100 ends the day in the workers' favour; a
            // later Tick reports nothing new.
            Assert.True(win.Tick(100));
            Assert.Equal(WorkdayOutcome.WorkersWin, win.State.Outcome);
            Assert.False(win.Tick(101));

            var left = Running(2);
            left.RecordProductivity(1, 40, 10);
            left.RecordProductivity(2, 30, 10);
            // A worker who left can no longer record, yet their 30 still counts toward the office
            // total, 40 + 30 = 70, while only worker 1 qualifies.
            left.WorkerLeft(2, 20);
            Assert.False(left.RecordProductivity(2, 50, 30));
            left.Tick(100);
            Assert.Equal((WorkdayOutcome.Draw, 1, 70), (left.State.Outcome, left.State.QualifiedWorkers, left.State.OfficeProductivity));

            var fired = Running(3);
            Assert.True(fired.RecordTermination(1, 10));
            // A worker can't be fired twice; of three workers, one firing doesn't end the day, but
            // a second firing at 13 lets that Tick end it for the manager.
            Assert.False(fired.RecordTermination(1, 11));
            Assert.False(fired.Tick(12));
            fired.RecordTermination(2, 13);
            Assert.True(fired.Tick(13));
            Assert.Equal(WorkdayOutcome.ManagerWins, fired.State.Outcome);

            var aborted = Running(1);
            // Aborting raises the revision to 2, so only a return with 2 is accepted; that return
            // moves the revision to 3, clears the workers and keeps the day number.
            aborted.ManagerLeft(5);
            Assert.Equal((WorkdayPhase.Results, WorkdayOutcome.Aborted), (aborted.State.Phase, aborted.State.Outcome));
            Assert.False(aborted.TryReturnToSandbox(1));
            Assert.True(aborted.TryReturnToSandbox(2));
            Assert.Equal((WorkdayPhase.Sandbox, 1u, 3u, 0), (aborted.State.Phase, aborted.State.Day, aborted.State.Revision, aborted.Workers.Length));
        }

        [Fact]
        public void InspectionsWaitForStillnessSearchThenChooseWithinTheirDeadlines()
        {
            // The second argument must come after the first, and the third must be above zero; a
            // new attempt's Deadline is the second argument.
            Assert.Throws<ArgumentOutOfRangeException>(() => new InspectionAttempt(10, 10, 1, 1, 1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new InspectionAttempt(10, 20, 0, 1, 1, 1));
            Assert.Equal(15, new InspectionAttempt(10, 15, .5f, 1, 10, 10).Deadline);
            var attempt = new InspectionAttempt(0, 100, .75f, 1, 10, 10);
            attempt.Tick(0, true);
            // A false tick restarts the stillness clock, so from 1 the attempt needs 0.75 still
            // seconds: at 1.7 it still waits, and at 1.75 it searches until 1.75 + 1 = 2.75.
            attempt.Tick(.5, false);
            attempt.Tick(1, true);
            attempt.Tick(1.7, true);
            Assert.Equal(InspectionPhase.WaitingStill, attempt.Phase);
            attempt.Tick(1.75, true);
            Assert.Equal((InspectionPhase.Searching, 2.75), (attempt.Phase, attempt.Deadline));
            Assert.False(attempt.TryComplete(2));
            attempt.Tick(2.75, false);
            // Choosing gets 10 seconds, to 12.75; completing is accepted only before that moment.
            Assert.Equal((InspectionPhase.Choosing, 12.75), (attempt.Phase, attempt.Deadline));
            Assert.False(attempt.TryComplete(12.75));
            Assert.True(attempt.TryComplete(12.7));
            Assert.True(attempt.Ended);

            var unanswered = new InspectionAttempt(0, 100, .75f, 1, 10, 10);
            // A first tick at 10 cancels an attempt whose deadline is 100, and reaching the given
            // deadline of 5 cancels one as well.
            unanswered.Tick(10, true);
            Assert.Equal(InspectionPhase.Cancelled, unanswered.Phase);
            var expired = new InspectionAttempt(0, 5, .75f, 1, 10, 10);
            expired.Tick(1, true);
            expired.Tick(5, true);
            Assert.Equal(InspectionPhase.Cancelled, expired.Phase);
        }

        [Fact]
        public void InspectionGrantsAreIssuedOnceMatchTheirWorkerAndExpire()
        {
            var book = new InspectionGrantBook();
            Assert.False(book.TryIssue(0, 5, 1, 0, 0, 90));
            Assert.False(book.TryIssue(1, 5, 1, -1, 0, 90));
            // 1e12 + 1e-9 rounds back to 1e12 as a double, so the expiry would not come after now;
            // this is refused just as incident 0 and a negative seat are.
            Assert.False(book.TryIssue(1, 5, 1, 0, 1e12, 1e-9f));
            Assert.True(book.TryIssue(2, 5, 1, 0, 0, 90));
            Assert.True(book.TryIssue(1, 6, 2, 1, 0, 90));
            Assert.False(book.TryIssue(2, 5, 1, 0, 0, 90));
            // An incident gets only one grant; TryGet needs the matching second argument and a
            // time before ExpiresAt, 0 + 90.
            Assert.False(book.TryGet(2, 6, 1, out _));
            Assert.True(book.TryGet(2, 5, 89.9, out var grant));
            Assert.Equal(90, grant.ExpiresAt);
            Assert.False(book.TryGet(2, 5, 90, out _));
            // Grants are listed 1, 2 even though they were issued 2 first; a consumed incident
            // can't be issued again, and a NaN time lists none.
            Assert.Equal(new ulong[] { 1, 2 }, book.Available(1).Select(g => g.IncidentId));
            Assert.True(book.TryConsume(2, 5, 1));
            Assert.False(book.TryConsume(2, 5, 1));
            Assert.False(book.TryIssue(2, 5, 1, 0, 2, 90));
            Assert.Equal(new ulong[] { 1 }, book.Available(1).Select(g => g.IncidentId));
            Assert.Empty(book.Available(double.NaN));
        }

        [Fact]
        public void BreathGrantsComeOncePerDrinkWithIdsWithoutGaps()
        {
            var book = new BreathGrantBook();
            Assert.False(book.TryWitness(5, 1, 0, 0, 0, 30));
            Assert.True(book.TryWitness(5, 1, 0, 3, 0, 30));
            // A drink revision of 0, the same drink twice and a negative seat are refused.
            Assert.False(book.TryWitness(5, 1, 0, 3, 1, 30));
            Assert.False(book.TryWitness(5, 1, -1, 4, 1, 30));
            Assert.True(book.TryWitness(5, 1, 0, 4, 1, 30));
            // Ids count up from 1 only on accepted witnesses, so drink 4's grant has id 2; TryGet
            // also needs the matching second argument.
            Assert.True(book.TryGet(2, 5, 2, out var grant));
            Assert.Equal(4u, grant.DrinkRevision);
            Assert.False(book.TryGet(2, 6, 2, out _));
            Assert.Equal(new uint[] { 3, 4 }, book.Available(2).Select(g => g.DrinkRevision));
            Assert.True(book.TryConsume(1, 5, 2));
            Assert.Equal(new ulong[] { 2 }, book.Available(2).Select(g => g.Id));
        }

        /// <summary>
        /// Disposing the writer flushes it, and ToArray still works on the closed MemoryStream.
        /// </summary>
        static byte[] Written(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) write(writer);
            return stream.ToArray();
        }

        [Fact]
        public void StructsGoOnTheWireInTheirSerializeOrder()
        {
            var receipt = new InspectionReceipt { Token = 1, IncidentId = 2, WorkerSeat = 3, Pocket = Pocket.Right, ItemCount = 4, UsedUnits = 5, ConfiscatedCount = 6, Strikes = 7, StrikeAdded = true, At = 8.5 };
            // BinaryWriter is little-endian; At goes between UsedUnits and ConfiscatedCount rather
            // than where the initializer lists it, and Pocket takes one byte.
            Assert.Equal(Written(w => { w.Write(1ul); w.Write(2ul); w.Write(3); w.Write((byte)1); w.Write(4); w.Write(5); w.Write(8.5); w.Write(6); w.Write(7); w.Write(true); }), Wire.Bytes(receipt));
            var grant = new BreathGrant { Authorization = new InspectionGrant { IncidentId = 1, WorkerObjectId = 2, WorkerClientId = 3, Seat = 4, ExpiresAt = 5 }, DrinkRevision = 6 };
            // A breath grant is written as its authorization's fields followed by the drink
            // revision.
            Assert.Equal(Written(w => { w.Write(1ul); w.Write(2ul); w.Write(3ul); w.Write(4); w.Write(5d); w.Write(6u); }), Wire.Bytes(grant));
            var notice = new TaskFailureNotice { IncidentId = 1, WorkerClientId = 2, TaskId = 3, Seat = 4, At = 5, Position = new Vector3(6, 7, 8) };
            Assert.Equal(Written(w => { w.Write(1ul); w.Write(2ul); w.Write(3u); w.Write(4); w.Write(5d); w.Write(6f); w.Write(7f); w.Write(8f); }), Wire.Bytes(notice));
            var snapshot = new WorkdaySnapshot { Revision = 1, Day = 2, Phase = WorkdayPhase.Results, Outcome = WorkdayOutcome.Draw, StartedAt = 3, EndsAt = 4, OriginalWorkers = 5, PersonalQuota = 6, OfficeQuota = 7, OfficeProductivity = 8, QualifiedWorkers = 9, FiredWorkers = 10 };
            // Phase and outcome take one byte each, 2 and 3 here, followed by the two times and
            // six ints.
            Assert.Equal(Written(w => { w.Write(1u); w.Write(2u); w.Write((byte)2); w.Write((byte)3); w.Write(3d); w.Write(4d); foreach (var n in new[] { 5, 6, 7, 8, 9, 10 }) w.Write(n); }), Wire.Bytes(snapshot));
            Assert.Equal(Written(w => { w.Write(9ul); w.Write(true); w.Write(2.5); w.Write(3u); }), Wire.Bytes(new HeldDrinkState { ItemId = 9, Drinking = true, FinishAt = 2.5, Revision = 3 }));
            Assert.Equal(Written(w => { w.Write(true); w.Write(4u); }), Wire.Bytes(new LampState(true, 4)));
            Assert.Equal(Written(w => { w.Write(7ul); w.Write(1); w.Write(2); w.Write((byte)1); }), Wire.Bytes(new PocketItem { InstanceId = 7, DefinitionId = 1, Units = 2, Pocket = Pocket.Right }));
        }
    }
}
