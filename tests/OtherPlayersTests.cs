/*
 * Plays multi-player scenarios inside one scripted run. The host is peer 0, each "connect" adds a
 * client, and "peer N" chooses which player later input and screen commands act as. Helpers walk
 * to and aim at fixed scene spots, such as the drinks row, the IN tray and a worker's body, to
 * drive pick-ups, deliveries, witnessing and tests. Each test uses its own port and checks screen
 * text for approval, roles, workday outcomes, pocket inspections, breathalyzer results and firing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Simulated remote players joining one host: seats, the workday, inspections, the breathalyzer and firing.</summary>
    public class OtherPlayersTests
    {
        const string ManagerHost = "-daw-mode host -daw-role manager -daw-port ";
        const string WorkerHost = "-daw-mode host -daw-role worker -daw-port ";

        /// <summary>
        /// Beers stand four to a group 0.4 m apart, and each group is 4 m further along x. Integer
        /// division picks the group, so index 7 gives −6.6 + 3 × .4 + 1 × 4 = −1.4.
        /// </summary>
        static float BeerX(int index) => -6.6f + index % 4 * .4f + index / 4 * 4f;

        /// <summary>The current peer, a worker, walks to a beer of the drinks row and picks it up.</summary>
        static string PickUpBeer(PlayerRun game, int index)
        {
            game.WalkTo(BeerX(index), 3.7f, 1.5f);
            game.AimAt(BeerX(index), 1.02f, 3.7f);
            return game.Send("press e");
        }

        /// <summary>The current peer, a worker, takes a folder at the IN tray.</summary>
        static string TakeFolder(PlayerRun game)
        {
            game.WalkTo(0, -5, 1.4f);
            game.AimAt(0, 1f, -5);
            return game.Send("press e");
        }

        /// <summary>The host, a manager, walks up to client 1's worker and aims at its body.</summary>
        static void ApproachWorker(PlayerRun game, ulong worker = 1)
        {
            // The worker's position is read while acting as that worker, then control returns to
            // the host before it walks there.
            game.Send("peer " + worker);
            var view = game.View();
            game.Send("peer 0");
            game.WalkTo(view.x, view.z, 1.8f);
            game.AimAt(view.x, 1f, view.z);
        }

        /// <summary>Client 1 drinks a beer the manager host witnesses; once it is down, the manager tests.</summary>
        static string WitnessedDrinkThenTest(PlayerRun game, int beer)
        {
            game.Send("peer 1");
            PickUpBeer(game, beer);
            ApproachWorker(game);
            // The worker clicks to drink the held beer while the manager presses F to witness it.
            // The 2.2 s wait lets the drink finish before B starts the test, and the 3.5 s wait
            // lets the result appear before the screen is read.
            game.Send("peer 1", "click", "peer 0", "press f", "wait 2.2", "press b");
            return game.Send("wait 3.5", "screen");
        }

        [Fact]
        public void ApprovalRefusesOtherBuildsAndAFullSession()
        {
            // A connection payload from another build is refused. The five plain connects get
            // seats, and the last connect is refused because the session is full.
            var output = PlayerRun.Run(WorkerHost + 47031, "frames 2", "connect --payload DrunkAtWork-Foundation-12", "connect", "connect", "connect", "connect", "connect", "connect");
            Assert.Contains("rejected: Different prototype version. Use matching builds.", output);
            Assert.Equal(new[] { "client 2", "client 3", "client 4", "client 5", "client 6" }, Regex.Matches(output, "client [0-9]").Select(m => m.Value));
            Assert.EndsWith("rejected: This session is full or the connection already has a seat.\n", output);
        }

        [Fact]
        public void SeatsRolesAndPromotion()
        {
            // With a worker host, the first client becomes Manager and the second Worker. When
            // client 1 leaves, Player 3 is promoted to Manager.
            var output = PlayerRun.Run(WorkerHost + 47032, "frames 2", "connect", "connect", "press escape", "screen", "disconnect 1", "screen");
            Assert.Contains("Players: 3\nYou — Worker\nPlayer 2 — Manager\nPlayer 3 — Worker\n", output);
            Assert.Contains("client 1 left", output);
            Assert.Contains("Players: 2\nYou — Worker\nPlayer 3 — Manager\n", output);
        }

        [Fact]
        public void TestDayEndsInADrawThenBackToTheSandbox()
        {
            // The connect made after the start is refused. 90 s into the 3-minute day, the clock
            // moves from 09:00 to 13:00, which is 4 game hours. With no deliveries at the end, the
            // one worker is below quota and the day is a draw.
            var output = PlayerRun.Run(WorkerHost + 47033, "frames 2", "connect", "button Start 3-minute test day (2+ players)", "screen", "connect", "wait 90", "screen",
                "wait 91", "screen", "button Return everyone to a fresh sandbox", "screen");
            Assert.Contains("DAY 1   09:00   |   03:00 left\nOffice 0 / 30 pts   |   Personal quota 30\nAt quota: 0/1   Fired: 0/1 (original workers)", output);
            Assert.Contains("rejected: Workday already started. Join when the host returns to the sandbox.", output);
            Assert.Contains("DAY 1   13:00   |   01:30 left", output);
            Assert.Contains("DAY 1 — DRAW — QUOTAS NOT MET\nOffice: 0 / 30 productivity", output);
            Assert.Contains("Worker 1   0 / 30 pts   BELOW QUOTA", output);
            Assert.Matches("SANDBOX — practice freely; the workday has not started\\.[^$]*$", output.Split("[button] Return everyone").Last());
        }

        [Fact]
        public void FullDayNeedsTheMinimumAndAbortsWhenTheManagerLeaves()
        {
            // The first full-day start, with only two players, shows no day. Only the second,
            // after a third player joins, does, so "DAY 1   09:00" appears once. Client 1, the
            // manager, then leaves and the day aborts.
            var output = PlayerRun.Run(WorkerHost + 47034, "frames 2", "connect", "button Start full workday (15 min; 3+ players)", "screen", "connect",
                "button Start full workday (15 min; 3+ players)", "screen", "disconnect 1", "screen");
            Assert.Contains("DAY 1   09:00   |   15:00 left", output);
            Assert.Equal(1, Regex.Matches(output, "DAY 1   09:00").Count);
            Assert.Contains("DAY 1 — DAY ABORTED — MANAGER LEFT", output);
        }

        [Fact]
        public void WorkersWinAtTheirQuotas()
        {
            using var game = new PlayerRun(WorkerHost + 47035);
            game.Send("frames 2", "connect", "button Start 3-minute test day (2+ players)");
            // Three deliveries from the IN tray to x = 7 earn +10 each and reach the 30-point
            // quota. Waiting out the 180 s day then gives the workers the win.
            for (var delivery = 0; delivery < 3; delivery++)
            {
                TakeFolder(game);
                game.WalkTo(7, 0, 1.4f);
                game.AimAt(7, 1f, 0);
                Assert.Contains($"Delivered! +10 productivity.", game.Send("press e", "screen"));
            }
            Assert.Contains("Office 30 / 30 pts", game.Send("screen"));
            var output = game.Send("wait 180", "screen");
            Assert.Contains("DAY 1 — WORKERS WIN\nOffice: 30 / 30 productivity\nWorkers at quota and still present: 1 / 1 original workers", output);
            Assert.Contains("Worker 1   30 / 30 pts   QUOTA MET", output);
        }

        [Fact]
        public void ManagerWinsWhenTheWorkersAreFired()
        {
            using var game = new PlayerRun(ManagerHost + 47039);
            game.Send("frames 2", "connect", "button Start 3-minute test day (2+ players)");
            // Client 1 fails three witnessed tests with beers 7, 6 and 5. That gives three
            // strikes, fires the only original worker and hands the manager the win.
            foreach (var beer in new[] { 7, 6, 5 }) WitnessedDrinkThenTest(game, beer);
            var output = game.Send("screen");
            Assert.Contains("DAY 1 — MANAGER WINS", output);
            Assert.Contains("Legitimately fired: 1 / 1 original workers", output);
            Assert.Contains("Worker 2   0 / 30 pts   FIRED", output);
        }

        [Fact]
        public void PocketInspectionAfterAMissedDelivery()
        {
            using var game = new PlayerRun(ManagerHost + 47036);
            game.Send("frames 2", "connect", "peer 1");
            // Q stores the held beer in the left pocket. The folder taken next is left undelivered
            // for 61 s, which records a missed delivery and authorizes an inspection.
            Assert.Contains("Stored in the left pocket.", PickUpBeer(game, 7) + game.Send("press q", "screen"));
            TakeFolder(game);
            game.Send("wait 61", "peer 0");
            Assert.Contains("INSPECTION AUTHORIZATIONS\nWorker 2 — missed delivery #1 — 89s", game.Send("screen"));
            ApproachWorker(game);
            Assert.Contains("E — Inspect pockets (justified)", game.Send("screen"));
            // The search waits for the worker to stand still. Escape from the worker's side
            // cancels it, and nothing is revealed.
            Assert.Contains("INSPECTING WORKER 2\nWaiting for the worker to stand still.", game.Send("press e", "screen"));
            Assert.Contains("POCKET INSPECTION\nStand still to allow the search, or move away.", game.Send("peer 1", "screen"));
            Assert.Contains("Inspection cancelled. Nothing revealed.", game.Send("peer 0", "wait 2", "press escape", "peer 1", "screen"));
            var modal = game.Send("peer 0", "button Resume mouse look", "press e", "wait 2", "screen");
            Assert.Contains("Choose ONE pocket to inspect.\n[button] [1] LEFT POCKET\n[button] [2] RIGHT POCKET", modal);
            // Choosing the empty right pocket reveals nothing and adds no strike. A second missed
            // delivery authorizes another inspection, and key 1 then opens the left pocket,
            // confiscating the beer for one strike.
            Assert.Contains("RIGHT POCKET — EMPTY\nNothing found in this pocket.\nNo strike added.", game.Send("button [2] RIGHT POCKET", "screen"));
            Assert.Contains("Pocket empty. No strike.", game.Send("peer 1", "screen"));
            Assert.Contains("Delivery missed.", TakeFolder(game) + game.Send("wait 61", "screen"));
            ApproachWorker(game);
            var receipt = game.Send("press e", "wait 2", "press 1", "screen");
            Assert.Contains("LEFT POCKET — CONFISCATED\n1 × Beer\n1 contraband item(s) removed.\n+1 strike   •   1 / 3 strikes", receipt);
            Assert.Contains("Strikes: 1 / 3", game.Send("peer 1", "screen"));
        }

        [Fact]
        public void BreathalyzerPassesAndFailsAgainstTheThreshold()
        {
            using var game = new PlayerRun(ManagerHost + 47037);
            game.Send("frames 2", "connect", "peer 1");
            PickUpBeer(game, 7);
            ApproachWorker(game);
            var witnessed = game.Send("peer 1", "click", "peer 0", "screen", "press f", "screen");
            Assert.Contains("F — Witness drinking", witnessed);
            Assert.Contains("Drinking witnessed. Breathalyzer authorized.", witnessed);
            // After one witnessed beer the reading stays under the threshold, so the test passes.
            // A second witnessed beer, number 6, pushes it over, and that test fails with a
            // strike.
            Assert.Contains("BREATHALYZER — PASS\nTest passed. No strike added.", game.Send("press b", "wait 3.5", "screen"));
            var failed = WitnessedDrinkThenTest(game, 6);
            Assert.Contains("BREATHALYZER — FAIL\nStrikes: 1 / 3", failed);
            Assert.Contains("Strikes: 1 / 3", game.Send("peer 1", "wait 7", "screen"));
        }

        [Fact]
        public void StrikesFireTheWorkerWhoDropsItsItemsAndSpectates()
        {
            using var game = new PlayerRun(ManagerHost + 47038);
            game.Send("frames 2", "connect", "connect");
            Assert.Contains("BREATHALYZER — FAIL\nStrikes: 1 / 3", WitnessedDrinkThenTest(game, 7));
            Assert.Contains("BREATHALYZER — FAIL\nStrikes: 2 / 3", WitnessedDrinkThenTest(game, 6));
            game.Send("peer 1");
            // Beer 4 is stored with Q, beer 5 is drunk under witness, and beer 3 is left in hand.
            // The worker's view is recorded so the dropped items can be found after the firing.
            PickUpBeer(game, 4);
            game.Send("press q");
            PickUpBeer(game, 5);
            ApproachWorker(game);
            game.Send("peer 1", "click", "peer 0", "press f", "wait 2.2", "peer 1");
            PickUpBeer(game, 3);
            var worker = game.View();
            ApproachWorker(game);
            // The third failed test reaches 3 / 3 and fires the worker, who then spectates. Right
            // and left cycle through the players still in the game.
            Assert.Contains("BREATHALYZER — FAIL\nStrikes: 3 / 3", game.Send("press b", "wait 3.5", "screen"));
            var fired = game.Send("peer 1", "screen");
            Assert.Contains("YOU'RE FIRED — SPECTATING\nWatching Manager 1", fired);
            Assert.Contains("Watching Worker 3", game.Send("press right", "screen"));
            Assert.Contains("Watching Manager 1", game.Send("press left", "screen"));
            Assert.Contains("Player 2 — Fired (spectating)", game.Send("peer 0", "press escape", "screen"));
            // The held beer, dropped first, lies 0.9 m ahead of where the worker stood; it blocks the
            // pocketed one's way there, so that one lies just above where the worker stood.
            float ahead = worker.yaw * System.MathF.PI / 180;
            game.Send("button Resume mouse look");
            // Yaw is converted from degrees to radians, with sine along x and cosine along z. The
            // aim therefore lands 0.9 m ahead of the recorded view, near the floor.
            game.AimAt(worker.x + .9f * System.MathF.Sin(ahead), .1f, worker.z + .9f * System.MathF.Cos(ahead));
            Assert.Contains("crosshair: Beer(Clone)", game.Send("screen"));
        }
    }
}
