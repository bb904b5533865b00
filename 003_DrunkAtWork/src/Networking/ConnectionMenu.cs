/*
 * Draws the connection panel, and can also start a session from launch arguments. Start reads
 * -daw-port and -daw-address over the text defaults, then -daw-mode picks a direct host, direct
 * join, online host or online join on the NetworkSession on the same object. OnGUI shows host and
 * join controls while the session is offline; in any other state it lists the players by seat and
 * shows the join code, the roles and a disconnect button. The panel is hidden during batch runs,
 * the Results phase, captured mouse look, an open inventory and pending inspection choices.
 */
using System.Linq;
using DrunkAtWork.Inspections;
using DrunkAtWork.Items;
using DrunkAtWork.Workdays;
using UnityEngine;

namespace DrunkAtWork.Networking;

/// <summary>Debug UI only; this script never owns simulation state.</summary>
[RequireComponent(typeof(NetworkSession))]
public sealed class ConnectionMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Start; OnGUI draws nothing until then.
    /// </summary>
    NetworkSession session;
    string address = "127.0.0.1";
    string port = "7777";
    string joinCode = string.Empty;
    bool allowLan;
    bool showDirect;
    bool screenshotMode;
    /// <summary>
    /// Built on first use inside OnGUI, because GUI.skin may only be read during OnGUI.
    /// </summary>
    GUIStyle title;

    void Start()
    {
        session = GetComponent<NetworkSession>();
        // An absent key, or one with no following argument, yields an empty string, so the default
        // stays.
        var commandPort = CommandLine.Value("-daw-port");
        if (!string.IsNullOrEmpty(commandPort)) port = commandPort;
        var commandAddress = CommandLine.Value("-daw-address");
        if (!string.IsNullOrEmpty(commandAddress)) address = commandAddress;
        // An unknown or missing mode matches no case and leaves the menu waiting for input. For
        // example, "-daw-mode host -daw-port 7778 -daw-role worker" hosts as a worker on 7778 with
        // LAN off.
        switch (CommandLine.Value("-daw-mode"))
        {
            // If the port text does not parse, this guarded case does not match and nothing is
            // hosted.
            case "host" when ushort.TryParse(port, out var parsed):
                // Any role value other than "worker", including none, hosts as manager.
                var devRole = CommandLine.Value("-daw-role") == "worker"
                    ? PlayerRole.Worker : PlayerRole.Manager;
                session.Host(devRole, parsed, false);
                break;
            case "client":
                session.Join(address, port);
                break;
            case "online-host":
                // The returned work is not awaited, so Start finishes at once.
                session.HostOnlineAsync(CommandLine.Value("-daw-role") == "worker" ? PlayerRole.Worker : PlayerRole.Manager);
                break;
            case "online-client":
                session.JoinOnlineAsync(CommandLine.Value("-daw-code"));
                break;
        }
    }

    void OnGUI()
    {
        if (session == null || (Application.isBatchMode && !screenshotMode)) return;
        // Once a local player exists, the menu stays out of the Results phase entirely.
        if (session.LocalPlayer != null && session.Workdays.State.Phase == WorkdayPhase.Results) return;
        // The panel appears only while the cursor is free and no inventory or inspection choice is
        // holding input.
        if (session.LocalPlayer != null
            && (Cursor.lockState == CursorLockMode.Locked
                || session.LocalPlayer.GetComponent<PlayerPockets>().InventoryOpen
                || session.LocalPlayer.GetComponent<PlayerInspection>().HasChoiceModal)) return;
        title ??= new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold };
        // This changes the shared skin, so it also affects every other label drawn with it; the
        // title was copied earlier.
        GUI.skin.label.wordWrap = true;
        // Capped at 620 px, and otherwise 60 px shorter than the screen; a 600 px screen gives
        // 540.
        var panelHeight = Mathf.Min(620f, Screen.height - 60f);
        GUILayout.BeginArea(new Rect(20, 20, 400, panelHeight), GUI.skin.box);
        GUILayout.Label("DRUNK AT WORK", title);
        GUILayout.Label("First office playtest · Windows");
        GUILayout.Space(10);
        GUILayout.Label(session.Message);

        if (session.State == ConnectionState.Offline)
        {
            GUILayout.Space(10);
            if (GUILayout.Button("Host online as manager", GUILayout.Height(32))) session.HostOnlineAsync(PlayerRole.Manager);
            if (GUILayout.Button("Host online as worker", GUILayout.Height(32))) session.HostOnlineAsync(PlayerRole.Worker);
            GUILayout.Label("Friend's join code");
            // Limited to 12 characters of input.
            joinCode = GUILayout.TextField(joinCode, 12);
            if (GUILayout.Button("Join online by code", GUILayout.Height(32))) session.JoinOnlineAsync(joinCode);
            GUILayout.Label("Share codes privately. Host must keep the game open. No player account needed.");
            showDirect = GUILayout.Toggle(showDirect, "Local / LAN options");
            if (showDirect)
            {
                GUILayout.Label("Host IPv4 address (same PC: 127.0.0.1)"); address = GUILayout.TextField(address, 45);
                // Five characters are enough for the largest port, 65535.
                GUILayout.Label("Port"); port = GUILayout.TextField(port, 5);
                allowLan = GUILayout.Toggle(allowLan, "Allow connections from other PCs on the LAN");
                GUILayout.Space(8);
                if (GUILayout.Button("Host as manager", GUILayout.Height(32))) BeginHost(PlayerRole.Manager);
                if (GUILayout.Button("Host as worker", GUILayout.Height(32))) BeginHost(PlayerRole.Worker);
                if (GUILayout.Button("Join host", GUILayout.Height(32))) session.Join(address, port);
            }
            GUILayout.Label("Hosting alone is a development sandbox. Join with a friend to start a test workday.");
        }
        else
        {
            // Searched again on every OnGUI call and sorted by seat, so the list order stays
            // stable between frames.
            var players = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None)
                .OrderBy(player => player.SeatIndex.Value).ToArray();
            GUILayout.Space(8);
            if (!string.IsNullOrEmpty(session.JoinCode))
            {
                GUILayout.Label("JOIN CODE: " + session.JoinCode);
                if (GUILayout.Button("Copy join code")) GUIUtility.systemCopyBuffer = session.JoinCode;
                GUILayout.Label("Share with friends. Esc opens this menu again.");
            }
            if (session.LocalPlayer != null)
                GUILayout.Label("Your role: " + (session.LocalPlayer.IsTerminated ? "Fired — spectating" : session.LocalPlayer.Role.Value.ToString()));
            GUILayout.Label("Players: " + players.Length);
            foreach (var player in players)
                GUILayout.Label((player.IsOwner ? "You" : "Player " + (player.SeatIndex.Value + 1)) + " — " + (player.IsTerminated ? "Fired (spectating)" : player.Role.Value.ToString()));
            if (players.Length == 1 && session.State == ConnectionState.Hosting)
                GUILayout.Label("Solo sandbox — waiting for another player.");
            GUILayout.Label("E: pick up / interact. Tab: inventory. Left-click: use. Q tap/hold: store left/right. 1/2: pocket item. G: drop.");
            if (Cursor.lockState != CursorLockMode.Locked && session.LocalPlayer != null && GUILayout.Button("Resume mouse look"))
                session.CaptureView();
            // Both labels call Stop; only the text differs while a connection is still being made.
            if (GUILayout.Button(session.State == ConnectionState.Connecting || session.State == ConnectionState.PreparingOnline ? "Cancel connection" : "Disconnect", GUILayout.Height(30)))
                session.Stop("Disconnected. You can host or join again.");
        }
        GUILayout.EndArea();
        // The crosshair and key hints are drawn outside the panel area, and only while a local
        // player exists.
        if (session.LocalPlayer != null)
        {
            GUI.Label(new Rect(Screen.width / 2f - 5, Screen.height / 2f - 12, 20, 24), "+");
            GUI.Label(new Rect(20, Screen.height - 36, 900, 30), "WASD: move   |   Tab: inventory   |   E: interact   |   Esc: menu");
        }
    }

    /// <summary>
    /// Unlike the launch-argument host, this passes the LAN toggle through.
    /// </summary>
    void BeginHost(PlayerRole role)
    {
        // A port that does not parse reads as zero, which Host refuses.
        ushort.TryParse(port, out var parsed);
        session.Host(role, parsed, allowLan);
    }
}
