/*
 * Drives the running game through scripted commands to check direct hosting and joining by address
 * and port. Each test gives launch arguments and a command list, then checks the screen text the
 * run returns. Each test uses its own port so that runs cannot collide.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class HostingTests
    {
        [Fact]
        public void HostAsWorkerFromTheMenuThenDisconnect()
        {
            // Escape after hosting prints the pause screen with the role and status lines.
            // Disconnect then brings the menu back, which the check shows by the host button
            // following the message directly.
            var output = PlayerRun.Run("", "frames 2", "toggle Local / LAN options", "field 3 47011", "button Host as worker", "press escape", "screen",
                "button Disconnect", "frames 2", "screen");
            Assert.Contains("Hosting locally on this PC.", output);
            Assert.Contains("Your role: Worker", output);
            Assert.Contains("Solo sandbox — waiting for another player.", output);
            Assert.Contains("SANDBOX — practice freely; the workday has not started.", output);
            Assert.Contains("Disconnected. You can host or join again.\n[button] Host online as manager", output);
        }

        [Fact]
        public void HostOnTheLanAsManager()
        {
            var output = PlayerRun.Run("", "frames 2", "toggle Local / LAN options", "field 3 47012", "toggle Allow connections from other PCs on the LAN",
                "button Host as manager", "press escape", "screen");
            Assert.Contains("Hosting on LAN. Share this PC's LAN IPv4 address.", output);
            Assert.Contains("Your role: Manager", output);
        }

        [Fact]
        public void HostFromLaunchArguments()
        {
            var output = PlayerRun.Run("-daw-mode host -daw-role worker -daw-port 47013", "frames 2", "press escape", "screen");
            Assert.Contains("Hosting locally on this PC.", output);
            Assert.Contains("Your role: Worker", output);
            // Port 0 is outside the accepted 1 to 65535 range, so hosting from launch arguments is
            // refused with this message.
            Assert.Contains("Choose a port between 1 and 65535.", PlayerRun.Run("-daw-mode host -daw-port 0", "frames 2", "screen"));
        }

        [Fact]
        public void BusyPortRefusesTheHost()
        {
            // The UDP socket holds the loopback port for the whole test, so the host cannot bind
            // it. The menu's host button must still be offered afterwards.
            using var busy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47014));
            var output = PlayerRun.Run("-daw-mode host -daw-port 47014", "frames 2", "screen");
            Assert.Contains("Could not start host. The port may already be in use.", output);
            Assert.Contains("[button] Host online as manager", output);
        }

        [Fact]
        public void JoinByAddressAndPortWithNoHost()
        {
            // The first join is refused because 300 is not a valid IPv4 octet. The second join
            // targets a port where no host listens, and the eight-second wait lets that attempt
            // end in the disconnect message.
            var output = PlayerRun.Run("", "frames 2", "toggle Local / LAN options", "field 2 300.1.1.1", "button Join host", "screen",
                "field 2 127.0.0.1", "field 3 47015", "button Join host", "screen", "wait 8", "screen");
            Assert.Contains("Enter a valid IPv4 address and port (1-65535).", output);
            Assert.Contains("Connecting...\n", output);
            Assert.Contains("[button] Cancel connection", output);
            Assert.Contains("Host disconnected or could not be reached. You can host or join again.", output);
        }
    }
}
