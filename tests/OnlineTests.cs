/*
 * Checks online play by code against the run's online services, and the messages shown when a run
 * has none. It also checks three console command sets, services.core, services.authentication and
 * services.multiplayer, which answer with JSON values or error lines. Tests that keep one
 * PlayerRun open send commands in stages, so later commands can reuse values parsed from earlier
 * output such as a join code, a player id or a session id.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Online play on the stand-in services, and the three command sets.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// Runs started without the online flag must show this text for every online action,
        /// whether from the menu or from launch arguments.
        /// </summary>
        const string NotConfigured = "Online play is not configured in this build. The developer must link a Unity cloud project.";

        [Fact]
        public void HostOnlineAndARemotePlayerJoinsByCode()
        {
            using var game = new PlayerRun("", online: true);
            var hosting = game.Send("frames 2", "button Host online as worker", "frames 3", "screen");
            Assert.Contains("Online session ready. Copy the code, then resume mouse look to play.", hosting);
            // The join code is six upper-case letters or digits read from the screen. Connecting
            // with it adds client 1, who becomes Manager because the host chose Worker.
            var code = Regex.Match(hosting, "JOIN CODE: ([A-Z0-9]{6})\n").Groups[1].Value;
            Assert.Equal(6, code.Length);
            Assert.Equal("client 1\n", game.Send("connect " + code));
            Assert.Contains("Players: 2\nYou — Worker\nPlayer 2 — Manager", game.Send("screen"));
            Assert.Contains("JOIN CODE: ", PlayerRun.RunOnline("-daw-mode online-host", "frames 5", "screen"));
        }

        [Fact]
        public void JoinOnlineRefusesMalformedAndUnknownCodes()
        {
            // "ab1" has three characters, so it is refused before any connection, from both the
            // menu and launch arguments. A well-formed code that matches no session fails only at
            // connection time.
            Assert.Contains("Enter the six-character join code from your host.", PlayerRun.RunOnline("", "frames 2", "field 1 ab1", "button Join online by code", "screen"));
            Assert.Contains("Enter the six-character join code from your host.", PlayerRun.RunOnline("-daw-mode online-client -daw-code ab1", "frames 2", "screen"));
            Assert.Contains("Online connection failed. Check your internet, join code and Unity service availability, then retry.",
                PlayerRun.RunOnline("-daw-mode online-client -daw-code ab12cd", "frames 5", "screen"));
            Assert.Contains(NotConfigured, PlayerRun.Run("", "frames 2", "field 1 ab12cd", "button Join online by code", "screen"));
            Assert.Contains(NotConfigured, PlayerRun.Run("-daw-mode online-host", "frames 2", "screen"));
        }

        [Fact]
        public void CoreReportsTheInitializationState()
        {
            var output = PlayerRun.RunOnline("", "services.core get_initialization_state", "services.core get_initialized", "frames 2",
                "button Host online as manager", "frames 3", "services.core get_initialization_state", "services.core get_initialized");
            // The state is a JSON string and the flag a JSON boolean. Both change only after the
            // online host has had frames to start.
            Assert.Equal("\"Uninitialized\"\nfalse\n\"Initialized\"\ntrue\n", output);
        }

        [Fact]
        public void AuthenticationGettersOutsidePlayModeBeforeInitializationAndSignedIn()
        {
            using var game = new PlayerRun("", online: true);
            Assert.StartsWith("error: Unity Services are Uninitialized, so the authentication service is not available yet.", game.Send("services.authentication get_state"));
            var signedIn = game.Send("frames 2", "button Host online as manager", "frames 3", "services.authentication get_profile", "services.authentication get_state",
                "services.authentication get_authorized", "services.authentication get_signed_in", "services.authentication get_player_id",
                "services.authentication get_access_token", "services.authentication get_player_name", "services.authentication get_player_info").Split('\n');
            // The profile is a quoted 30-character lower-case hex string. The next three lines are
            // the state, authorized and signed-in answers.
            Assert.Matches("^\"[0-9a-f]{30}\"$", signedIn[0]);
            Assert.Equal(new[] { "\"Authorized\"", "true", "true" }, signedIn[1..4]);
            var id = signedIn[4].Trim('"');
            // The access token must have three dot-separated parts. The middle part is base64url,
            // so '-' and '_' are mapped back and '=' padding restores a multiple of four before
            // decoding; a 10-character part, for example, pads to 12. The decoded payload must
            // name the same player id as sub and carry a numeric exp.
            var token = signedIn[5].Trim('"').Split('.');
            Assert.Equal(3, token.Length);
            var payload = Encoding.UTF8.GetString(System.Convert.FromBase64String(token[1].Replace('-', '+').Replace('_', '/').PadRight((token[1].Length + 3) / 4 * 4, '=')));
            Assert.Matches($"\"sub\":\"{id}\".*\"exp\":[0-9]+", payload);
            // The player name is an empty JSON string, and the player info object starts with the
            // same id.
            Assert.Equal("\"\"", signedIn[6]);
            Assert.StartsWith($"{{\"Id\":\"{id}\",\"CreatedAt\":\"", signedIn[7]);
            // The first reply line belongs to the playmode stop, so the getter's error is the
            // second line.
            Assert.StartsWith("error: The authentication service only exists at runtime, and the Editor is not in Play Mode.",
                game.Send("editor.playmode stop", "services.authentication get_player_id").Split('\n')[1]);
        }

        [Fact]
        public void RunSessionConnectorsAndListSessions()
        {
            using var game = new PlayerRun("-daw-mode online-host", online: true);
            // No connector exists yet, and before frames run list_sessions gives an empty JSON
            // array.
            Assert.Equal("error: No Session Connector Behaviour is in the loaded scenes. Add one in Edit Mode with add_session_connector_behaviour, then enter Play Mode.\n",
                game.Send("services.multiplayer run_session_connector"));
            Assert.Equal("[]\n", game.Send("frames 5", "services.multiplayer list_sessions"));
            // Each command places a connector on a named object with a mode (Create, Join or
            // CreateOrJoin) and a session asset. The fourth gives a bare name instead of an asset.
            // With several connectors loaded, a run without --game-object is ambiguous and the
            // error names them.
            game.Send("scene add-session-connector Lobby/Host Create Assets/Sessions/Lobby.asset", "scene add-session-connector Lobby/Guest Join Assets/Sessions/Guest.asset",
                "scene add-session-connector Lobby/Either CreateOrJoin Assets/Sessions/Either.asset", "scene add-session-connector Lobby/Other Join Other");
            Assert.StartsWith("error: More than one Session Connector Behaviour is in the loaded scenes: 'PrototypeScene:Lobby/Host', 'PrototypeScene:Lobby/Guest'",
                game.Send("services.multiplayer run_session_connector"));
            // The host connector creates a session with a 36-character id, a six-character code,
            // the host flag and one player. The id and code are parsed for the joins below.
            var created = game.Send("services.multiplayer run_session_connector --game-object Lobby/Host");
            Assert.Matches("^\\{\"SessionType\":\"Lobby\",\"Id\":\"[-0-9a-f]{36}\",\"Code\":\"[A-Z0-9]{6}\",.*\"State\":\"Connected\",\"IsHost\":true,.*\"PlayerCount\":1,", created);
            var id = Regex.Match(created, "\"Id\":\"([^\"]+)\"").Groups[1].Value;
            var code = Regex.Match(created, "\"Code\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal($"error: The connector on 'Lobby/Host' already holds session '{id}'. Leave that session before running it again.\n",
                game.Send("services.multiplayer run_session_connector --game-object Lobby/Host"));
            Assert.Equal("error: Pass join-code or join-session-id, not both.\n",
                game.Send($"services.multiplayer run_session_connector --game-object Lobby/Guest --join-code {code} --join-session-id {id}"));
            // The Guest joins by code and Other by session id, and both report the host session's
            // id. Either, run with --session-id, takes that id as its own. SessionType follows the
            // asset's file name, or the bare name for Other.
            Assert.Contains($"\"SessionType\":\"Guest\",\"Id\":\"{id}\",\"Code\":\"{code}\"", game.Send($"services.multiplayer run_session_connector --game-object Lobby/Guest --join-code {code}"));
            Assert.Contains($"\"SessionType\":\"Other\",\"Id\":\"{id}\"", game.Send($"services.multiplayer run_session_connector --game-object Lobby/Other --join-session-id {id}"));
            Assert.Contains("\"SessionType\":\"Either\",\"Id\":\"team-room\"", game.Send("services.multiplayer run_session_connector --game-object Lobby/Either --session-id team-room"));
            var sessions = game.Send("services.multiplayer list_sessions");
            // Both lists are sorted before comparing, so the order list_sessions returns does not
            // matter.
            Assert.Equal(new[] { "Lobby", "Guest", "Either", "Other" }.OrderBy(s => s), Regex.Matches(sessions, "\"SessionType\":\"([^\"]+)\"").Select(m => m.Groups[1].Value).OrderBy(s => s));
            // The host session now counts 3 players, after Guest and Other joined it.
            Assert.Contains("\"SessionType\":\"Lobby\",\"Id\":\"" + id + "\",\"Code\":\"" + code + "\",\"Name\":\"Session\",\"Type\":\"Lobby\",\"State\":\"Connected\",\"IsHost\":true,\"IsServer\":true,\"PlayerCount\":3", sessions);
            // Play Mode again starts the parts afresh and leaves only what Edit Mode made.
            game.Send("editor.playmode stop", "scene add-session-connector Desk/Edit Create Assets/Sessions/Desk.asset", "editor.playmode start", "frames 2",
                "scene add-session-connector Desk/PlayTime Create Assets/Sessions/Desk.asset", "editor.playmode stop", "editor.playmode start", "frames 5");
            Assert.Equal("\"Initialized\"\ntrue\n", game.Send("services.core get_initialization_state", "services.authentication get_signed_in"));
            // Only one connector is loaded now, so run_session_connector needs no --game-object.
            Assert.Contains("\"SessionType\":\"Desk\",", game.Send("services.multiplayer run_session_connector"));
        }
    }
}
