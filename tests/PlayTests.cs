/*
 * Drives the player program through whole sessions as a single worker host and checks the text it
 * prints. Each test starts a fresh run through PlayerRun.Run with its own port. It sends a script
 * of movement, aiming, key and wait commands, then splits the output on the crosshair label so the
 * screen dumps can be checked in order. The fixed scripts AtTheBeers and AtTheInTray bring a run
 * from the first spawn point to a target, and With appends a test's own commands after them.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>One host alone: moving, the lamp, drinks, pockets and deliveries.</summary>
    public class PlayTests
    {
        /// <summary>
        /// Launch arguments for a host in the worker role; every test appends a different port
        /// number.
        /// </summary>
        const string WorkerHost = "-daw-mode host -daw-role worker -daw-port ";
        /// <summary>From the first spawn point, walk 5 m north and aim at the fourth beer of the drinks row.</summary>
        static readonly string[] AtTheBeers = { "frames 2", "hold w", "wait 1.25", "release w", "frames 20", "look -110 -152" };
        /// <summary>From the first spawn point, turn towards the IN tray, walk 4 m and aim at it.</summary>
        static readonly string[] AtTheInTray = { "frames 2", "look 932 0", "hold w", "wait 1", "release w", "frames 10", "look 0 -201" };

        /// <summary>
        /// Joins a fixed opening script and extra commands into one array, keeping their order, so
        /// the whole session goes out in a single Send.
        /// </summary>
        static string[] With(string[] start, params string[] more) => start.Concat(more).ToArray();

        /// <summary>
        /// Reads the drunkenness percentage from a screen dump, parsing with the invariant culture
        /// so the decimal point is read the same on any machine locale; if the label is absent, the
        /// group is empty and float.Parse throws.
        /// </summary>
        static float Meter(string screen) => float.Parse(Regex.Match(screen, @"Drunkenness: ([0-9.]+)%").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void MoveAndLook()
        {
            // Splitting on "crosshair: " makes segment k the text between the k-th and the next
            // crosshair label, so segment 1 holds the part of the first screen that follows its
            // crosshair line.
            var screens = PlayerRun.Run(WorkerHost + 47021, "frames 10", "screen", "hold w", "wait 1", "release w", "hold d", "wait .5", "release d", "frames 10", "screen",
                "look 0 -500", "screen").Split("crosshair: ");
            // The first spawn point puts the eye at 1.60 m above the point (-5, -3).
            Assert.Contains("seen from (-5.00, 1.60, -3.00)", screens[1]);
            // At 4 m/s, one second of W and half a second of D should move from (-5, -3) to about
            // (-3, 1), so W moves along +z and D along +x from this spawn.
            var moved = Regex.Match(screens[2], @"seen from \(([-0-9.]+), 1.60, ([-0-9.]+)\)");
            Assert.InRange(float.Parse(moved.Groups[1].Value, CultureInfo.InvariantCulture), -3.5f, -2.5f);
            Assert.InRange(float.Parse(moved.Groups[2].Value, CultureInfo.InvariantCulture), .5f, 1.5f);
            // In PlayerRun's units of 0.12 degrees per count, look 0 -500 tips the view 60 degrees
            // downward, which puts the crosshair on the floor.
            Assert.StartsWith("Floor at 1.85 m", screens[3]);
        }

        [Fact]
        public void ToggleTheDeskLamp()
        {
            var output = PlayerRun.Run(WorkerHost + 47022, "frames 2", "look 196 0", "hold w", "wait 1.3", "release w", "frames 30", "screen", "press e", "screen");
            Assert.Contains("[box] E — Turn desk lamp on", output);
            // The same prompt flips from on to off after one press of E, so the lamp state changes
            // once per interaction.
            Assert.Contains("[box] E — Turn desk lamp off\n[box] Done.", output);
        }

        [Fact]
        public void PickUpAndDrinkABeerThenTheMeterFalls()
        {
            var screens = PlayerRun.Run(WorkerHost + 47023, With(AtTheBeers, "screen", "press e", "click", "screen", "wait 2.1", "screen", "wait 10", "screen")).Split("crosshair: ");
            Assert.Contains("[box] E — Pick up Beer", screens[0]);
            Assert.Contains("Drinking... C / Esc to cancel", screens[1]);
            // About 2.1 s after the click, the meter should be 15 points higher, within half a
            // point.
            Assert.Equal(Meter(screens[1]) + 15f, Meter(screens[2]), 0.5f);
            // Over the next 10 s the meter should fall by 2 points, which is a depletion of 0.2
            // per second.
            Assert.Equal(Meter(screens[2]) - 2f, Meter(screens[3]), 0.2f);
        }

        [Fact]
        public void StoreRetrieveDropAndCancel()
        {
            // A tap of Q stores the held item in the left pocket and half a second of held Q
            // stores it in the right. The keys 1 and 2 bring a pocket's item back to the hand, G
            // drops it, and C cancels a drink started by a click.
            var screens = PlayerRun.Run(WorkerHost + 47024, With(AtTheBeers, "press e", "press q", "screen", "look -96 12", "press e", "hold q", "wait .5", "release q", "screen",
                "press 1", "screen", "press g", "screen", "press 2", "click", "press c", "screen")).Split("crosshair: ");
            Assert.Contains("[1]  LEFT\nBeer\n[2]  RIGHT\nEmpty\nStored in the left pocket.", screens[0]);
            Assert.Contains("[1]  LEFT\nBeer\n[2]  RIGHT\nBeer\nStored in the right pocket.", screens[1]);
            Assert.Contains("[1]  LEFT\nEmpty\n[2]  RIGHT\nBeer\nItem in hand.", screens[2]);
            Assert.Contains("Dropped.", screens[3]);
            Assert.Contains("[2]  RIGHT\nEmpty\nDrink cancelled.", screens[4]);
        }

        [Fact]
        public void InventoryWindowDragAndDrop()
        {
            var screens = PlayerRun.Run(WorkerHost + 47025, With(AtTheBeers, "press e", "press tab", "screen", "drag Held item/Item 4 Left/Unit 2", "screen",
                "drag Left/Item 4 Right/Unit 1", "screen", "drag Right/Item 4 Inventory/Held item", "screen", "press tab", "screen")).Split("crosshair: ");
            // A drag command names its source and target as window path pairs. Here the held beer
            // moves to unit 2 of the left pocket, then to unit 1 of the right, then back to the
            // hand.
            Assert.Contains("[drag] Held item/Item 4\nBeer · 1u\nIN HAND  /  BEER", screens[0]);
            Assert.Contains("LEFT POCKET    1 / 3 units", screens[1]);
            Assert.Contains("Stored in the left pocket.", screens[1]);
            Assert.Contains("RIGHT POCKET    1 / 3 units", screens[2]);
            Assert.Contains("Item moved.", screens[2]);
            Assert.Contains("IN HAND  /  BEER", screens[3]);
            Assert.Contains("Item in hand.", screens[3]);
            // A second press of Tab closes the window, so its heading is gone from the last
            // screen.
            Assert.DoesNotContain("POCKET INVENTORY", screens[4]);
        }

        [Fact]
        public void TakeDropRecoverAndDeliverADocument()
        {
            var screens = PlayerRun.Run(WorkerHost + 47026, With(AtTheInTray, "screen", "press e", "press g", "look 0 -302", "screen", "press e", "screen",
                "look 0 302", "look -418 201", "hold w", "wait 2", "release w", "frames 10", "look 0 -197", "press e", "screen")).Split("crosshair: ");
            Assert.Contains("E — Take delivery (60s / +10)", screens[0]);
            // A dropped folder can be picked up again while its delivery timer keeps running.
            Assert.Contains("E — Pick up delivery folder\nFolder dropped. Pick it up with E; the timer is still running.", screens[1]);
            Assert.Contains("Folder recovered. The delivery deadline is unchanged.", screens[2]);
            Assert.Contains("Delivery complete!", screens[3]);
            // One delivery adds its +10 reward to both the personal and the office totals.
            Assert.Contains("Personal: 10   |   Office: 10", screens[3]);
            Assert.Contains("Delivered! +10 productivity.", screens[3]);
        }

        [Fact]
        public void ADocumentExpires()
        {
            // Waiting 61 s outlasts the 60 s deadline shown on the IN tray prompt.
            var output = PlayerRun.Run(WorkerHost + 47027, With(AtTheInTray, "press e", "wait 61", "screen"));
            Assert.Contains("Delivery missed. Manager notified.\nReturn to IN to try again.", output);
            Assert.Contains("Delivery missed. The manager has been notified.", output);
        }
    }
}
