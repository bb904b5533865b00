/*
 * Draws the workday overlay with immediate-mode GUI: a centered results sheet after a day ends, a
 * top bar with the clock and quotas while a day runs, and a sandbox panel otherwise. All figures
 * come from the session's workday snapshot and rules. Host-only buttons send the snapshot's
 * revision with the local player's RPCs, and anyone can disconnect from the results sheet.
 */
using System;
using System.Linq;
using UnityEngine;
using DrunkAtWork.Networking;

namespace DrunkAtWork.Workdays
{
    /// <summary>Compact on-screen workday board, result and sandbox controls.</summary>
    public sealed class WorkdayHUD : MonoBehaviour
    {
        NetworkSession session;

        void Awake() { session = GetComponent<NetworkSession>(); }

        /// <summary>
        /// Any outcome not named here falls through to the draw title.
        /// </summary>
        public static string OutcomeTitle(WorkdayOutcome outcome) =>
            outcome switch
            {
                WorkdayOutcome.WorkersWin => "WORKERS WIN",
                WorkdayOutcome.ManagerWins => "MANAGER WINS",
                WorkdayOutcome.Aborted => "DAY ABORTED — MANAGER LEFT",
                _ => "DRAW — QUOTAS NOT MET",
            };

        /// <summary>
        /// Status checks fired first, then disconnected, then quota; a connected, unfired worker
        /// with 12 points against a quota of 10 reads QUOTA MET.
        /// </summary>
        public static string WorkerLine(WorkdayWorker worker, int quota) =>
            $"Worker {worker.Seat + 1}   {worker.Productivity} / {quota} pts   " +
            (worker.Fired ? "FIRED" : !worker.Connected ? "LEFT" :
            worker.Productivity >= quota ? "QUOTA MET" : "BELOW QUOTA");

        void OnGUI()
        {
            // Nothing is drawn in batch mode, or until both a local player and the in-tray exist.
            if (Application.isBatchMode || session.LocalPlayer == null || session.InTray == null) return;
            var snap = session.Workdays.State;
            var player = session.LocalPlayer;

            if (snap.Phase == WorkdayPhase.Results)
            {
                // The sheet is at most 620 wide, keeps 12 pixels of margin on each side on narrow
                // screens, and is centered vertically but never starts above 24 pixels; on a 1280
                // by 720 screen it sits at x 330, y 155.
                float width = Mathf.Min(620f, Screen.width - 24f);
                GUILayout.BeginArea(new Rect((Screen.width - width) / 2f,
                    Mathf.Max(24f, (Screen.height - 410f) / 2f), width, 410f), GUI.skin.box);
                GUILayout.Label($"DAY {snap.Day} — {OutcomeTitle(snap.Outcome)}");
                GUILayout.Space(10f);
                GUILayout.Label($"Office: {snap.OfficeProductivity} / {snap.OfficeQuota} productivity");
                GUILayout.Label($"Workers at quota and still present: {snap.QualifiedWorkers} / {snap.OriginalWorkers} original workers");
                GUILayout.Label($"Legitimately fired: {snap.FiredWorkers} / {snap.OriginalWorkers} original workers");
                GUILayout.Space(12f);
                foreach (var worker in session.Workdays.Workers)
                    GUILayout.Label(WorkerLine(worker, snap.PersonalQuota));
                GUILayout.Space(12f);
                GUILayout.Label("Workers need a strict majority surviving at personal quota AND the office quota. Manager needs a strict majority fired.");
                // Only the host can reset, and its RPC carries the revision of the results being
                // shown.
                if (session.Manager.IsHost && GUILayout.Button("Return everyone to a fresh sandbox", GUILayout.Height(36f)))
                    player.ReturnToSandboxRpc(snap.Revision);
                else if (!session.Manager.IsHost)
                    GUILayout.Label("Waiting for the host to reset the office.");
                if (GUILayout.Button("Disconnect")) session.Stop("Disconnected. You can host or join again.");
                GUILayout.EndArea();
                return;
            }

            GUILayout.BeginArea(new Rect((Screen.width - 420f) / 2f, 20f, 420f,
                snap.Phase == WorkdayPhase.Running ? 105f : 150f), GUI.skin.box);
            if (snap.Phase == WorkdayPhase.Running)
            {
                double now = session.Manager.ServerTime.Time;
                // Remaining time rounds up to whole seconds, so 61.2 seconds shows as 01:02.
                int remaining = (int)Math.Ceiling(Math.Max(0d, snap.EndsAt - now));
                double progress = (now - snap.StartedAt) / (snap.EndsAt - snap.StartedAt);
                // Progress through the real round maps onto an eight-hour office day starting at
                // 09:00; halfway through gives minute 780, printed as 13:00.
                int minute = 9 * 60 + (int)(Math.Clamp(progress, 0d, 1d) * 8 * 60);
                GUILayout.Label($"DAY {snap.Day}   {minute / 60:00}:{minute % 60:00}   |   {remaining / 60:00}:{remaining % 60:00} left");
                GUILayout.Label($"Office {snap.OfficeProductivity} / {snap.OfficeQuota} pts   |   Personal quota {snap.PersonalQuota}");
                GUILayout.Label($"At quota: {snap.QualifiedWorkers}/{snap.OriginalWorkers}   Fired: {snap.FiredWorkers}/{snap.OriginalWorkers} (original workers)");
            }
            else
            {
                GUILayout.Label("SANDBOX — practice freely; the workday has not started.");
                if (session.Manager.IsHost)
                {
                    // Duration is shown in minutes with at most one decimal, so 450 seconds reads
                    // 7.5; the flag passed with the revision is false here and true for the
                    // test-day button.
                    if (GUILayout.Button($"Start full workday ({session.Rules.RoundDurationSeconds / 60f:0.#} min; {session.Rules.MinimumPlayers}+ players)"))
                        player.StartWorkdayRpc(snap.Revision, false);
                    if (GUILayout.Button("Start 3-minute test day (2+ players)"))
                        player.StartWorkdayRpc(snap.Revision, true);
                }
                else
                {
                    GUILayout.Label("The host starts the workday from this panel.");
                }
                GUILayout.Label($"Provisional quotas: {session.Rules.PersonalProductivityQuota} personal; {session.Rules.OfficeQuotaPerWorker} office points per starting worker.");
            }

            GUILayout.EndArea();
        }
    }
}
