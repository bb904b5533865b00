/*
 * Runs server-side breathalyzer tests, one manager and one worker at a time. A manager who sees a
 * worker mid-drink calls Witness, which asks BreathGrantBook for a grant tied to that drink. Begin
 * later spends such a grant to open an InspectionAttempt. Update then drives Step every frame
 * until the attempt times out, is interrupted or reaches the choosing phase. At that point
 * Complete reads the worker's blood value, consumes the grant, records a strike on failure and
 * sends a receipt to both players. Every exit goes through End, which clears the shared manager,
 * worker and attempt fields, and grant lists are pushed to managers every 0.2 seconds and after
 * each change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using DrunkAtWork.Discipline;
using DrunkAtWork.Inspections;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Networking;
using DrunkAtWork.Workers;

namespace DrunkAtWork.Breathalyzer
{
    public sealed class BreathalyzerCoordinator : MonoBehaviour
    {
        private NetworkSession session;
        /// <summary>
        /// Holds every grant issued this session; ResetSession replaces it, which also forgets
        /// every witnessed drink.
        /// </summary>
        private BreathGrantBook book = new BreathGrantBook();
        private PlayerBreathalyzer manager;
        private PlayerBreathalyzer worker;
        /// <summary>
        /// Grant being spent by the current attempt; Step and Complete look it up again by Id, so
        /// expiry or consumption between frames is caught.
        /// </summary>
        private BreathGrant grant;
        private InspectionAttempt attempt;
        /// <summary>
        /// Goes up by one per Begin and is placed in every published InspectionState, so a Cancel
        /// that carries an earlier attempt's number no longer matches.
        /// </summary>
        private ulong token;
        /// <summary>
        /// Worker position at the previous Step, used to measure movement per frame.
        /// </summary>
        private Vector3 previousPosition;

        /// <summary>
        /// Worker position captured whenever the attempt changes phase; during Searching the worker
        /// may drift at most .12 units from it.
        /// </summary>
        private Vector3 lockPosition;
        /// <summary>
        /// Unscaled time at which Update next pushes grants; setting it to 0 forces a push on the
        /// next frame.
        /// </summary>
        private float nextPublish;
        private void Awake() { session = GetComponent<NetworkSession>(); }
        /// <summary>
        /// Every public entry point and Update do nothing unless this host is a listening server
        /// that is not shutting down.
        /// </summary>
        private bool Running => session != null && session.Manager != null && session.Manager.IsServer && session.Manager.IsListening && !session.Manager.ShutdownInProgress;
        /// <summary>
        /// Server network time in seconds; grant expiry, drink finish times and attempt deadlines
        /// are all compared against it.
        /// </summary>
        private double Now => session.Manager.ServerTime.Time;

        public void ResetSession()
        {
            // Ends any attempt first so both players have their state cleared before the book is
            // discarded.
            if (attempt != null) End("Breathalyzer ended.");
            book = new BreathGrantBook();
            token = 0UL;
            nextPublish = 0f;
        }

        /// <summary>
        /// Issues a grant when a valid manager looks at a worker who is still drinking. The
        /// revision must equal the drink's current one and its finish time must not have passed, so
        /// a request about an earlier or finished drink fails. Returns true only when a new grant
        /// was created; witnessing the same drink twice returns false.
        /// </summary>
        public bool Witness(PlayerBreathalyzer actor, NetworkObjectReference target, uint revision, Vector3 direction)
        {
            if (!Running || !ValidManager(actor) || !ResolveWorker(target, out PlayerBreathalyzer observed)
                || PlayerRestrictions.InventoryLocked(actor) || PlayerRestrictions.InventoryLocked(observed))
                return false;
            if (!CanSee(actor, observed, direction, actor.Rules.WitnessReach)) return false;
            PlayerDrinking drinking = observed.GetComponent<PlayerDrinking>();
            if (!drinking.IsDrinking || drinking.State.Revision != revision || Now >= drinking.State.FinishAt) return false;
            bool created = book.TryWitness(observed.NetworkObjectId, observed.OwnerClientId, observed.Player.SeatIndex.Value,
                revision, Now, actor.Rules.GrantLifetime);
            if (created) PublishGrants();
            return created;
        }

        /// <summary>
        /// Starts a test only when no attempt is running, since the coordinator tracks a single
        /// pair. The grant must be live for this worker object and still belong to the same owner
        /// client, and the manager must see the worker within TestReach.
        /// </summary>
        public bool Begin(PlayerBreathalyzer actor, ulong id, NetworkObjectReference target, Vector3 direction)
        {
            if (!Running || attempt != null || !ValidManager(actor) || !ResolveWorker(target, out PlayerBreathalyzer observed)
                || PlayerRestrictions.InventoryLocked(actor) || PlayerRestrictions.InventoryLocked(observed)
                || !book.TryGet(id, observed.NetworkObjectId, Now, out BreathGrant selected)
                || selected.Authorization.WorkerClientId != observed.OwnerClientId
                || !CanSee(actor, observed, direction, actor.Rules.TestReach)) return false;
            manager = actor;
            worker = observed;
            grant = selected;
            token++;
            BreathalyzerRulesAsset rules = actor.Rules;
            attempt = new InspectionAttempt(Now, grant.Authorization.ExpiresAt, rules.StandStillSeconds, rules.TestSeconds, rules.RequestTimeout, 1f);
            previousPosition = worker.transform.position;
            manager.ServerPrepare();
            worker.ServerPrepare();
            // Any drink in progress is cancelled as the test starts.
            worker.GetComponent<PlayerDrinking>().ServerCancelForInspection();
            // Sends each participant a state that names the other one as counterpart.
            PublishState();
            return true;
        }

        /// <summary>
        /// Only the manager who started the attempt can cancel, and only with the current token.
        /// </summary>
        public bool Cancel(PlayerBreathalyzer actor, ulong expected)
        {
            if (!Running || attempt == null || manager != actor || token != expected) return false;
            End("Breathalyzer cancelled. No result recorded.");
            return true;
        }

        public void ParticipantLeft(PlayerBreathalyzer player)
        {
            if (attempt != null && (player == manager || player == worker))
                End("Breathalyzer ended because a participant left or changed role.");
            // Forces a grant push on the next frame so lists are rebuilt without the departed
            // player.
            nextPublish = 0f;
        }

        /// <summary>
        /// Succeeds only for a spawned network object that has a PlayerBreathalyzer, is not
        /// gameplay-blocked and holds the Worker role; value can be non-null even when it returns
        /// false.
        /// </summary>
        private bool ResolveWorker(NetworkObjectReference reference, out PlayerBreathalyzer value)
        {
            value = null;
            return reference.TryGet(out NetworkObject networkObject, session.Manager) && networkObject.IsSpawned
                && networkObject.TryGetComponent(out value)
                && !PlayerRestrictions.GameplayBlocked(value) && value.Player.Role.Value == PlayerRole.Worker;
        }

        /// <summary>
        /// Also requires a valid rules asset, so an out-of-range asset stops that manager from
        /// witnessing or testing.
        /// </summary>
        private static bool ValidManager(PlayerBreathalyzer player) =>
            player != null && player.IsSpawned && !PlayerRestrictions.GameplayBlocked(player)
            && player.Player.Role.Value == PlayerRole.Manager && player.Rules != null && player.Rules.IsValid;

        /// <summary>
        /// Two checks: the straight distance from the actor's eye to the target's body must be
        /// within reach, then a ray along the given direction must first hit a collider belonging
        /// to the target's NetworkPlayer. A direction that points elsewhere fails even at close
        /// range.
        /// </summary>
        private bool CanSee(PlayerBreathalyzer actor, PlayerBreathalyzer target, Vector3 direction, float reach)
        {
            if (actor == target || Vector3.Distance(Eye(actor), Body(target)) > reach) return false;
            Collider hit = PlayerInteraction.FindHit(new Ray(Eye(actor), direction), reach, actor.transform);
            return hit != null && hit.GetComponentInParent<NetworkPlayer>() == target.Player;
        }
        private static Vector3 Eye(PlayerBreathalyzer actor) => actor.transform.position + Vector3.up * NetworkPlayer.EyeHeight;
        /// <summary>
        /// Aims one unit above the transform origin.
        /// </summary>
        private static Vector3 Body(PlayerBreathalyzer actor) => actor.transform.position + Vector3.up;

        private void Update()
        {
            if (!Running) return;
            if (attempt != null) Step();
            // Besides the immediate pushes after Witness and Complete, grants are pushed at most
            // every 0.2 seconds of unscaled time.
            if (Time.unscaledTime >= nextPublish) { nextPublish = Time.unscaledTime + .2f; PublishGrants(); }
        }

        /// <summary>
        /// Checks everything again each frame: both roles, the grant, and sight along the direct
        /// line from the manager's eye to the worker's body, so the check does not depend on the
        /// client's aim.
        /// </summary>
        private void Step()
        {
            if (!ValidManager(manager) || worker == null || !worker.IsSpawned || PlayerRestrictions.GameplayBlocked(worker) || worker.Player.Role.Value != PlayerRole.Worker
                || !book.TryGet(grant.Id, worker.NetworkObjectId, Now, out _)
                || !CanSee(manager, worker, (Body(worker) - Eye(manager)).normalized, manager.Rules.TestReach))
            {
                End("Breathalyzer interrupted or authorization expired. No result recorded.");
                return;
            }
            if (attempt.Phase == InspectionPhase.Searching && Vector3.Distance(worker.transform.position, lockPosition) > .12f)
            {
                End("Breathalyzer interrupted. No result recorded.");
                return;
            }
            // A frame counts as standing still when the worker sends no movement input and moved
            // less than .025 units since the last frame; a shift of .03 counts as moving.
            bool stayed = !worker.Player.ServerWantsToMove && Vector3.Distance(previousPosition, worker.transform.position) < .025f;
            previousPosition = worker.transform.position;
            InspectionPhase before = attempt.Phase;
            attempt.Tick(Now, stayed);
            // Ending is checked before the phase, so a timeout wins over reaching Choosing on the
            // same tick.
            if (attempt.Ended) { End("Breathalyzer timed out. No result recorded."); return; }
            if (attempt.Phase == InspectionPhase.Choosing) { Complete(); return; }
            // Only a phase change moves lockPosition and republishes state.
            if (before != attempt.Phase) { lockPosition = worker.transform.position; PublishState(); }
        }

        /// <summary>
        /// If the blood reading fails, TryConsume is skipped by short-circuit evaluation and the
        /// grant is left unconsumed.
        /// </summary>
        private void Complete()
        {
            double completedAt = Now;
            if (!worker.GetComponent<WorkerDrunkenness>().ServerTryGetExact(out float blood)
                || !book.TryConsume(grant.Id, worker.NetworkObjectId, completedAt))
            {
                End("Breathalyzer unavailable. No result recorded.");
                return;
            }
            // Uses the match-wide threshold from session rules; a reading equal to the threshold
            // fails.
            bool failed = BreathalyzerRules.Fails(blood, session.Rules.BreathalyzerFailureThreshold);
            WorkerDiscipline discipline = worker.GetComponent<WorkerDiscipline>();
            if (failed) discipline.ServerRecordBreathalyzerFailure(grant.Id);
            // Strikes is read after any failure has been recorded.
            BreathReceipt receipt = new BreathReceipt
            {
                GrantId = grant.Id, WorkerSeat = grant.Authorization.Seat, Failed = failed,
                Strikes = discipline.Strikes, At = completedAt
            };
            manager.ServerReceipt(receipt);
            worker.ServerReceipt(receipt);
            End(failed ? "Breathalyzer: FAIL." : "Breathalyzer: PASS.");
            // Pushes grants right away so managers stop seeing the consumed grant.
            PublishGrants();
        }

        private void PublishState()
        {
            manager.ServerSetState(StateFor(worker));
            worker.ServerSetState(StateFor(manager));
        }

        /// <summary>
        /// The counterpart fields describe the other participant: the manager gets the worker's
        /// seat and the worker gets the manager's.
        /// </summary>
        private InspectionState StateFor(PlayerBreathalyzer other) => new InspectionState
        {
            Token = token, Phase = attempt.Phase, Deadline = attempt.Deadline,
            CounterpartClientId = other.OwnerClientId, CounterpartSeat = other.Player.SeatIndex.Value
        };

        /// <summary>
        /// Copies the participants before clearing the fields so both still get an empty state and
        /// the message; despawned players are skipped. grant and token are left unchanged.
        /// </summary>
        private void End(string message)
        {
            PlayerBreathalyzer[] parties = { manager, worker };
            attempt = null; manager = null; worker = null;
            foreach (PlayerBreathalyzer party in parties)
                if (party != null && party.IsSpawned)
                {
                    party.ServerSetState(default);
                    party.ServerFeedback(message);
                }
        }

        /// <summary>
        /// Sends only grants whose worker object and owner client still match a spawned,
        /// non-terminated worker. Managers receive that list and everyone else an empty array, so
        /// workers never see grants.
        /// </summary>
        private void PublishGrants()
        {
            if (!Running) return;
            PlayerBreathalyzer[] players = FindObjectsByType<PlayerBreathalyzer>(FindObjectsSortMode.None)
                .Where(p => p.IsSpawned).ToArray();
            HashSet<(ulong workerObject, ulong workerClient)> activeWorkers = players
                .Where(p => p.Player.Role.Value == PlayerRole.Worker && !p.Player.IsTerminated)
                .Select(p => (p.NetworkObjectId, p.OwnerClientId)).ToHashSet();
            BreathGrant[] available = book.Available(Now).Where(g =>
                activeWorkers.Contains((g.Authorization.WorkerObjectId, g.Authorization.WorkerClientId))).ToArray();
            foreach (PlayerBreathalyzer player in players)
                player.ServerSetGrants(player.Player.Role.Value == PlayerRole.Manager ? available : Array.Empty<BreathGrant>());
        }
    }
}
