/*
 * Runs one multiplayer session on Netcode for GameObjects. It checks the scene configuration, then
 * starts a direct host or client or a relay-backed one. It admits clients only if their payload
 * matches Protocol and the roster has a seat, and it spawns players, trays, lamp and drinks on the
 * host. State goes from Offline through PreparingOnline or Connecting to Hosting or Connected,
 * then to Stopping. Update enforces deadlines and returns to Offline once shutdown finishes. Relay
 * attempts carry an OnlineAttempt generation, so a late result after Stop or a newer attempt is
 * dropped.
 */
using System;
using System.Linq;
using System.Text;
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Configuration;
using DrunkAtWork.Discipline;
using DrunkAtWork.Inspections;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Tasks;
using DrunkAtWork.Workdays;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace DrunkAtWork.Networking
{
    /// <summary>
    /// Both components are required so that the GetComponent calls in Awake always find the manager
    /// and the transport.
    /// </summary>
    [RequireComponent(typeof(NetworkManager), typeof(UnityTransport))]
    public sealed class NetworkSession : MonoBehaviour
    {
        /// <summary>
        /// ApproveConnection compares the decoded payload with this exact string, so a client built
        /// with any other value is rejected.
        /// </summary>
        public const string Protocol = "DrunkAtWork-Foundation-13";

        [SerializeField] private InspectionRulesAsset inspectionSettings;
        [SerializeField] private TaskStation inTrayPrefab;
        [SerializeField] private TaskStation outTrayPrefab;
        [SerializeField] private WorldTaskDocument documentPrefab;
        [SerializeField] private WorldAlcohol alcoholPrefab;
        /// <summary>
        /// Used only when no valid MapLayout was found in Awake.
        /// </summary>
        [SerializeField] private Vector3 lampPosition = new Vector3(-2f, 0.9f, 4f);
        [SerializeField] private MatchRulesAsset matchRules;
        [SerializeField] private NetworkPlayer playerPrefab;
        [SerializeField] private Camera lobbyCamera;
        [SerializeField] private NetworkLamp lampPrefab;
        /// <summary>
        /// Null when the scene has no MapLayout or its layout reports itself invalid. Every
        /// position lookup then falls back to fixed coordinates.
        /// </summary>
        private MapLayout layout;
        /// <summary>
        /// SpawnTestAlcohol resets this to 1 on each call, so drink ids start again at 1 after
        /// every sandbox reset.
        /// </summary>
        private ulong nextItemId;
        private NetworkManager manager;
        private UnityTransport transport;
        private SessionRoster roster;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup in Update while in PreparingOnline or
        /// Connecting.
        /// </summary>
        private float connectionDeadline;
        /// <summary>
        /// Set after a successful online host start. Update then releases the cursor again once the
        /// local player exists and clears the flag.
        /// </summary>
        private bool showOnlineHostCode;
        private readonly OnlineAttempt onlineAttempt = new OnlineAttempt();

        public WorkdayCoordinator Workdays { get; private set; }
        public BreathalyzerCoordinator Breathalyzers { get; private set; }
        public InspectionRulesAsset InspectionSettings => inspectionSettings;
        /// <summary>
        /// Looked up on every access. CanStart refuses to start when this component is missing.
        /// </summary>
        public InspectionCoordinator Inspections => GetComponent<InspectionCoordinator>();
        public void ConfigureInspections(InspectionRulesAsset settings) => inspectionSettings = settings;
        public TaskStation InTray { get; private set; }
        public TaskStation OutTray { get; private set; }
        /// <summary>
        /// Reads the first child of the document prefab, so a prefab without children makes this
        /// throw.
        /// </summary>
        public GameObject DocumentVisual => documentPrefab.transform.GetChild(0).gameObject;
        public MeshRenderer AlcoholVisual => alcoholPrefab.GetComponentInChildren<MeshRenderer>();
        public AlcoholDefinition AlcoholDefinition => alcoholPrefab.Definition;
        public MatchRules Rules => matchRules.Rules;
        public bool IsOnline { get; private set; }
        public ConnectionState State { get; private set; }
        public string Message { get; private set; } = "Host online and share a code, or join a friend's code.";
        public string JoinCode { get; private set; } = string.Empty;
        public NetworkManager Manager => manager;
        /// <summary>
        /// Null until the local client's player object is spawned. Update uses this to switch the
        /// lobby camera.
        /// </summary>
        public NetworkPlayer LocalPlayer =>
            manager != null && manager.LocalClient?.PlayerObject != null
                ? manager.LocalClient.PlayerObject.GetComponent<NetworkPlayer>()
                : null;

        public void Configure(MatchRulesAsset rules, NetworkPlayer prefab, Camera overview)
        {
            matchRules = rules;
            playerPrefab = prefab;
            lobbyCamera = overview;
        }

        public void ConfigureLamp(NetworkLamp prefab) => lampPrefab = prefab;

        public void ConfigureAlcohol(WorldAlcohol prefab) => alcoholPrefab = prefab;

        public void ConfigureTasks(TaskStation source, TaskStation destination, WorldTaskDocument document)
        {
            inTrayPrefab = source; outTrayPrefab = destination; documentPrefab = document;
        }

        /// <summary>
        /// The discard is only there to allow the conditional assignment. A station of kind InTray
        /// sets InTray, every other kind sets OutTray, and a later station of the same kind
        /// replaces the earlier one.
        /// </summary>
        public void RegisterStation(TaskStation station) => _ = station.Kind == TaskStationKind.InTray ? InTray = station : OutTray = station;

        public WorldTaskDocument SpawnTaskDocument(PlayerOfficeTask worker, uint taskId, Vector3 position)
        {
            // Only the server can spawn network objects, so a client call fails fast instead of
            // leaving an unspawned instance behind.
            if (!manager.IsServer) throw new InvalidOperationException("Only the host spawns delivery folders.");
            var document = Instantiate(documentPrefab, position, Quaternion.identity);
            document.Initialize(worker, taskId);
            // If Spawn throws, a spawned instance is despawned and an unspawned one is destroyed.
            // The exception is then rethrown, so no orphan GameObject stays in the scene.
            try { document.NetworkObject.Spawn(); } catch { if (document.IsSpawned) document.NetworkObject.Despawn(); else Destroy(document.gameObject); throw; }
            return document;
        }

        public WorldAlcohol SpawnAlcohol(ulong id, Vector3 position)
        {
            if (!manager.IsServer) throw new InvalidOperationException("Only the host spawns alcohol.");
            var alcohol = Instantiate(alcoholPrefab, position, Quaternion.identity);
            alcohol.Initialize(id);
            try { alcohol.NetworkObject.Spawn(); } catch { if (alcohol.IsSpawned) alcohol.NetworkObject.Despawn(); else Destroy(alcohol.gameObject); throw; }
            return alcohol;
        }

        private void Awake()
        {
            // Keeps the frame loop, and with it the network tick, running while the window is
            // unfocused, so a host in the background does not stall its clients.
            Application.runInBackground = true;
            manager = GetComponent<NetworkManager>();
            transport = GetComponent<UnityTransport>();
            layout = FindFirstObjectByType<MapLayout>();
            // An invalid layout is logged and discarded, so the fallback positions are used for
            // the lamp, trays, drinks and spawns.
            if (layout != null && !layout.IsValid) { Debug.LogError("MapLayout " + layout.Problem + "; using the default prototype positions instead."); layout = null; }
            Workdays = GetComponent<WorkdayCoordinator>();
            // Existing coordinators are reused and missing ones are added. WorkdayHUD is added
            // every time without such a check.
            if (Workdays == null) Workdays = gameObject.AddComponent<WorkdayCoordinator>();
            gameObject.AddComponent<WorkdayHUD>();
            Breathalyzers = GetComponent<BreathalyzerCoordinator>();
            if (Breathalyzers == null) Breathalyzers = gameObject.AddComponent<BreathalyzerCoordinator>();
            // Prefabs must be registered before a session starts so that spawned instances can be
            // resolved. Null prefabs are skipped here, but CanStart later refuses to start without
            // them.
            if (lampPrefab != null) manager.AddNetworkPrefab(lampPrefab.gameObject);
            if (alcoholPrefab != null) manager.AddNetworkPrefab(alcoholPrefab.gameObject);
            if (inTrayPrefab != null) manager.AddNetworkPrefab(inTrayPrefab.gameObject);
            if (outTrayPrefab != null) manager.AddNetworkPrefab(outTrayPrefab.gameObject);
            if (documentPrefab != null) manager.AddNetworkPrefab(documentPrefab.gameObject);
            // Netcode calls this only when NetworkConfig.ConnectionApproval is true, which
            // PrepareProtocol sets before each start.
            manager.ConnectionApprovalCallback = ApproveConnection;
            manager.OnClientConnectedCallback += ClientConnected;
            manager.OnClientDisconnectCallback += ClientDisconnected;
            manager.OnClientStopped += ClientStopped;
            manager.OnTransportFailure += TransportFailed;
            // These are the direct-connection limits (6 attempts at 500 ms each).
            // PrepareConnection restores the same values because an online attempt raises them.
            transport.MaxConnectAttempts = 6;
            transport.ConnectTimeoutMS = 500;
            transport.DisconnectTimeoutMS = 3000;
        }

        public bool Host(PlayerRole role, ushort port, bool allowLan = false)
        {
            if (!CanStart()) return false;
            // ushort already caps the port at 65535, so only 0 needs rejecting here.
            if (port == 0) { Message = "Choose a port between 1 and 65535."; return false; }
            // The roster must exist before StartHost, because ApproveConnection rejects every
            // request while roster is null.
            roster = new SessionRoster(matchRules.Rules.MaximumPlayers, role);
            PrepareConnection(port, "127.0.0.1", allowLan ? "0.0.0.0" : "127.0.0.1");
            State = ConnectionState.Connecting;
            Message = "Starting host...";
            return StartHostSession(allowLan ? "Hosting on LAN. Share this PC's LAN IPv4 address." : "Hosting locally on this PC.");
        }

        private bool StartHostSession(string readyMessage)
        {
            try
            {
                // Coordinator state is cleared before the manager starts, so nothing from an
                // earlier session carries into this one.
                Inspections.ResetSession();
                Breathalyzers.ResetSession();
                Workdays.ResetSession();
                if (manager.StartHost())
                {
                    // World objects are spawned only after StartHost returns true, since
                    // NetworkObject.Spawn needs a running server. Each position comes from the
                    // layout when one is present, otherwise from fixed coordinates.
                    Instantiate(lampPrefab,
                        layout != null ? layout.Lamp : lampPosition,
                        Quaternion.identity).NetworkObject.Spawn();
                    SpawnTestAlcohol();
                    Instantiate(inTrayPrefab,
                        layout != null ? layout.InTray
                            : new Vector3(0f, 0.9f, -5f),
                        Quaternion.identity).NetworkObject.Spawn();
                    Instantiate(outTrayPrefab,
                        layout != null ? layout.OutTray
                            : new Vector3(7f, 0.9f, 0f),
                        Quaternion.identity).NetworkObject.Spawn();
                    State = ConnectionState.Hosting;
                    Message = readyMessage;
                    return true;
                }
                // A false return from StartHost goes through Stop, which moves to Stopping and
                // shuts down whatever did start.
                Stop("Could not start host. The port may already be in use.");
            }
            catch (Exception exception) { Stop("Host failed: " + exception.Message); }
            return false;
        }

        public System.Threading.Tasks.Task<bool> HostOnlineAsync(PlayerRole role) => ConnectOnlineAsync(true, role, string.Empty);
        public System.Threading.Tasks.Task<bool> JoinOnlineAsync(string code) => ConnectOnlineAsync(false, PlayerRole.Worker, code);

        /// <summary>
        /// The shared path for relay hosting and relay joining. It returns false for a bad join
        /// code, a missing cloud project, a superseded attempt or any failure.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ConnectOnlineAsync(bool host, PlayerRole role, string input)
        {
            if (!CanStart()) return false;
            string code = string.Empty;
            if (!host && !OnlineAttempt.TryJoinCode(input, out code)) { Message = "Enter the six-character join code from your host."; return false; }
            // Without a linked cloud project id the relay calls cannot work, so the method returns
            // before any state changes.
            if (string.IsNullOrWhiteSpace(Application.cloudProjectId)) { Message = "Online play is not configured in this build. The developer must link a Unity cloud project."; return false; }
            // Begin issues a new generation. A Stop or another Begin during the await makes
            // IsCurrent false for this one.
            var attempt = onlineAttempt.Begin();
            State = ConnectionState.PreparingOnline;
            // Allows 45 s for relay setup. Update calls Stop if the state is still PreparingOnline
            // after that.
            connectionDeadline = Time.realtimeSinceStartup + 45f;
            Message = host ? "Creating online session..." : "Finding online session...";
            try
            {
                var connection = host
                    ? await RelayGateway.Host(matchRules.Rules.MaximumPlayers - 1)
                    : await RelayGateway.Join(code);
                // `this == null` uses Unity's destroyed-object check. A destroyed component or a
                // cancelled attempt drops the result without touching state.
                if (this == null || !onlineAttempt.IsCurrent(attempt)) return false;
                IsOnline = true;
                JoinCode = host ? connection.Code : string.Empty;
                PrepareProtocol();
                // WebGL players can only reach the relay over WebSockets.
                transport.UseWebSockets = Application.platform == RuntimePlatform.WebGLPlayer;
                transport.SetRelayServerData(connection.Server);
                // Relay gets looser limits than a direct connection: 10 attempts at 1000 ms, and a
                // 10 s disconnect timeout.
                transport.MaxConnectAttempts = 10;
                transport.ConnectTimeoutMS = 1000;
                transport.DisconnectTimeoutMS = 10000;
                State = ConnectionState.Connecting;
                // A fresh 20 s deadline covers the transport connect. Update applies it only when
                // not the server, so a host is never timed out here.
                connectionDeadline = Time.realtimeSinceStartup + 20f;
                if (host)
                {
                    roster = new SessionRoster(matchRules.Rules.MaximumPlayers, role);
                    var hosting = StartHostSession("Online session ready. Copy the code, then resume mouse look to play.");
                    // The cursor is freed so the host can copy the join code.
                    if (hosting) { showOnlineHostCode = true; ReleaseView(); }
                    return hosting;
                }
                Message = "Connecting to online host...";
                if (manager.StartClient()) return true;
                Stop("Could not connect. Check the code and retry.");
            }
            catch (Exception exception)
            {
                // Only the current attempt reports. A failure from a cancelled or superseded
                // attempt is ignored so it cannot overwrite newer state.
                if (this != null && onlineAttempt.IsCurrent(attempt))
                {
                    // The log carries only the exception type and, for service failures, the
                    // service error code.
                    Debug.LogWarning("Online setup failed: " + exception.GetType().Name + (exception is Unity.Services.Core.RequestFailedException service ? " (service code " + service.ErrorCode + ")" : string.Empty));
                    Stop("Online connection failed. Check your internet, join code and Unity service availability, then retry.");
                }
            }
            return false;
        }

        public bool Join(string address, string portText)
        {
            if (!CanStart()) return false;
            // Parsing is left to ConnectionInput. On failure only Message changes, and the state
            // stays Offline.
            if (!ConnectionInput.TryParse(address, portText, out var host, out var port))
            {
                Message = "Enter a valid IPv4 address and port (1-65535).";
                return false;
            }
            // The listen address matters only for a host, so loopback is passed here.
            PrepareConnection(port, host, "127.0.0.1");
            State = ConnectionState.Connecting;
            Message = "Connecting...";
            // A direct client gets 8 s to connect before Update calls Stop.
            connectionDeadline = Time.realtimeSinceStartup + 8f;
            try
            {
                if (manager.StartClient()) return true;
                Stop("Could not start client. You can retry.");
            }
            catch (Exception exception) { Stop("Connection failed: " + exception.Message); }
            return false;
        }

        private bool CanStart()
        {
            // A session still in Stopping must first reach Offline in Update, so a new start right
            // after Stop returns false.
            if (State != ConnectionState.Offline || manager.IsListening || manager.ShutdownInProgress) return false;
            if (matchRules == null || matchRules.Rules == null || playerPrefab == null || lampPrefab == null)
            {
                Message = "Scene configuration is missing. Recreate the connection prototype scene.";
                return false;
            }
            // The validation error text is shown to the user as the message.
            if (!matchRules.Rules.TryValidate(out var error)) { Message = error; return false; }
            if (alcoholPrefab == null || alcoholPrefab.Definition == null ||
                !alcoholPrefab.Definition.IsValid)
            {
                Message = "Alcohol definition is missing or invalid.";
                return false;
            }
            if (inTrayPrefab == null || outTrayPrefab == null || documentPrefab == null ||
                inTrayPrefab.Definition == null ||
                !inTrayPrefab.Definition.IsValid)
            {
                Message = "Document delivery configuration is missing or invalid.";
                return false;
            }
            if (inspectionSettings == null || !inspectionSettings.IsValid || Inspections == null)
            {
                Message = "Pocket inspection configuration is missing or invalid.";
                return false;
            }
            return true;
        }

        private void PrepareConnection(ushort port, string address, string listenAddress)
        {
            // A direct start clears the online flags and restores the default limits that
            // ConnectOnlineAsync may have raised.
            IsOnline = false; JoinCode = string.Empty;
            transport.MaxConnectAttempts = 6; transport.ConnectTimeoutMS = 500; transport.DisconnectTimeoutMS = 3000;
            PrepareProtocol();
            transport.SetConnectionData(address, port, listenAddress);
        }

        private void PrepareProtocol()
        {
            // This is the payload that clients send with their approval request, and the host
            // checks it in ApproveConnection.
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(Protocol);
            manager.NetworkConfig.ConnectionApproval = true;
        }

        private void ApproveConnection(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            // Player objects are not created automatically. ClientConnected spawns each one at the
            // position of its seat.
            response.CreatePlayerObject = false;
            // The decision is made synchronously within this callback.
            response.Pending = false;
            // A null payload is treated as empty, which never matches Protocol.
            if (Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>()) != Protocol)
            {
                response.Approved = false;
                response.Reason = "Different prototype version. Use matching builds.";
                return;
            }
            // New joiners are refused while the workday holds the session lock.
            if (Workdays.SessionLocked)
            {
                response.Approved = false;
                response.Reason = "Workday already started. Join when the host returns to the sandbox.";
                return;
            }
            // Approval depends on TryAdd seating the client. With a null roster every request is
            // refused.
            response.Approved = roster != null && roster.TryAdd(request.ClientNetworkId, out _, out _);
            if (!response.Approved) response.Reason = "This session is full or the connection already has a seat.";
        }

        private void ClientConnected(ulong clientId)
        {
            // Only the server spawns players, and only for clients that got a seat during
            // approval.
            if (manager.IsServer && roster != null && roster.Seats.TryGetValue(clientId, out var seat))
            {
                var player = Instantiate(playerPrefab, SpawnFor(seat.Slot), Quaternion.identity);
                player.NetworkObject.SpawnAsPlayerObject(clientId);
                player.SetSeat(seat);
            }
            // The host reaches Hosting in StartHostSession, so only a pure client switches to
            // Connected here. That switch also ends Update's connect timeout.
            if (clientId == manager.LocalClientId && !manager.IsHost)
            {
                State = ConnectionState.Connected;
                Message = "Connected to host.";
            }
        }

        /// <summary>
        /// Lays out three slots per row, 5 units apart. For example, slot 4 gives x = -5 + 1·5 = 0
        /// and z = -3 + 1·5 = 2.
        /// </summary>
        public static Vector3 SpawnPosition(int slot) =>
            new Vector3(-5f + slot % 3 * 5f, 0.1f, -3f + (slot / 3) * 5f);

        private Vector3 SpawnFor(int slot) =>
            layout == null ? SpawnPosition(slot) : layout.Spawn(slot);

        /// <summary>
        /// Spawns MapLayout.RequiredDrinkPoints drinks with ids counting up from 1. In the fallback
        /// layout, drinks sit in groups of four 0.4 apart, and each group is shifted 4 units; index
        /// 5 lands at x = -6.6 + 0.4 + 4 = -2.2.
        /// </summary>
        private void SpawnTestAlcohol()
        {
            nextItemId = 1;
            for (var index = 0; index < MapLayout.RequiredDrinkPoints; index++)
            {
                SpawnAlcohol(nextItemId++,
                    layout != null ? layout.Drink(index) : new Vector3(
                        -6.6f + index % 4 * .4f + index / 4 * 4f, .92f, 3.7f));
            }
        }

        /// <summary>
        /// A server-only rebuild of the sandbox. It resets inspections and breathalyzers, can
        /// reseat players, despawns players, drinks and documents, resets the trays and lamp, then
        /// respawns drinks and players from the roster.
        /// </summary>
        public void ServerResetSandbox(bool rebuildRoles)
        {
            if (!manager.IsServer || !manager.IsListening || manager.ShutdownInProgress) return;
            Inspections.ResetSession();
            Breathalyzers.ResetSession();
            var players = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).Where(p => p.IsSpawned).ToArray();
            if (rebuildRoles)
            {
                // The host keeps its current role, or Worker if it has no seat.
                var localRole = roster.Seats.TryGetValue(manager.LocalClientId, out var localSeat)
                    ? localSeat.Role : PlayerRole.Worker;
                var replacement = new SessionRoster(Rules.MaximumPlayers, localRole);
                replacement.TryAdd(manager.LocalClientId, out _, out _);
                // Other clients are re-added in the order of their previous seat index. A client
                // whose TryAdd fails gets no seat and so no respawned player below.
                foreach (var player in players.Where(p => p.OwnerClientId != manager.LocalClientId).OrderBy(p => p.SeatIndex.Value))
                {
                    replacement.TryAdd(player.OwnerClientId, out _, out _);
                }
                roster = replacement;
            }
            // Every player is despawned even when roles are kept, and is then recreated from the
            // roster.
            foreach (var player in players) player.NetworkObject.Despawn();
            foreach (var alcohol in FindObjectsByType<WorldAlcohol>(FindObjectsSortMode.None).Where(p => p.IsSpawned)) alcohol.NetworkObject.Despawn();
            foreach (var document in FindObjectsByType<WorldTaskDocument>(FindObjectsSortMode.None).Where(p => p.IsSpawned)) document.NetworkObject.Despawn();
            InTray.ServerResetTotals(); OutTray.ServerResetTotals();
            FindFirstObjectByType<NetworkLamp>()?.ServerReset();
            SpawnTestAlcohol();
            foreach (var pair in roster.Seats)
            {
                var player = Instantiate(playerPrefab, SpawnFor(pair.Value.Slot), Quaternion.identity);
                player.NetworkObject.SpawnAsPlayerObject(pair.Key);
                player.SetSeat(pair.Value);
            }
        }

        /// <summary>
        /// On the server, this informs Workdays, removes the client from the roster and reapplies
        /// seats. On a client, it stops only when the local connection is the one that ended.
        /// </summary>
        private void ClientDisconnected(ulong clientId)
        {
            if (manager.IsServer)
            {
                // Captured before ParticipantLeft runs, so the predicate sees the lock state at
                // the moment of departure.
                var locked = Workdays.SessionLocked;
                if (roster != null && roster.Seats.TryGetValue(clientId, out var departed))
                    Workdays.ParticipantLeft(clientId, departed.Role);
                // The predicate is true for an id only if the workday was unlocked and that client
                // still has a live player that is not terminated.
                roster?.Remove(clientId, id => !locked &&
                    manager.ConnectedClients.TryGetValue(id, out var client) &&
                    client.PlayerObject != null &&
                    !client.PlayerObject.GetComponent<NetworkPlayer>().IsTerminated);
                // Each player whose owner still holds a seat gets it reapplied, taking whatever
                // the roster holds after Remove.
                foreach (var player in FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None))
                    if (roster != null && roster.Seats.TryGetValue(player.OwnerClientId, out var seat)) player.SetSeat(seat);
                return;
            }
            if (clientId == manager.LocalClientId)
            {
                var reason = manager.DisconnectReason;
                // Uses the host's disconnect reason, such as an approval rejection, when one was
                // given.
                Stop(string.IsNullOrEmpty(reason) ? "Host disconnected or could not be reached. You can host or join again." : reason);
            }
        }

        /// <summary>
        /// Cancels any pending online attempt and resets the coordinators on the server before
        /// Shutdown. Update later moves the state from Stopping to Offline.
        /// </summary>
        public void Stop(string message = "Disconnected. You can host or join again.")
        {
            showOnlineHostCode = false;
            onlineAttempt.Cancel();
            JoinCode = string.Empty;
            IsOnline = false; Message = message; State = ConnectionState.Stopping;
            if (manager != null && manager.IsServer) Inspections.ResetSession();
            if (manager != null && manager.IsServer) Breathalyzers.ResetSession();
            if (manager != null && (manager.IsListening || manager.ShutdownInProgress)) manager.Shutdown();
            ReleaseView();
        }

        /// <summary>
        /// Runs whenever the local client or host stops. If Stop already ran, the state is Stopping
        /// and its message is kept; otherwise a generic message is set.
        /// </summary>
        private void ClientStopped(bool wasHost)
        {
            onlineAttempt.Cancel();
            JoinCode = string.Empty;
            IsOnline = false;
            roster = null; ReleaseView();
            if (State != ConnectionState.Stopping) Message = "Connection ended. You can host or join again.";
            State = ConnectionState.Stopping;
        }

        private void TransportFailed()
        {
            Stop("Network transport failed. Check the host and your connection, then retry.");
        }

        private void Update()
        {
            if (showOnlineHostCode && State == ConnectionState.Hosting && LocalPlayer != null)
            {
                showOnlineHostCode = false;
                ReleaseView();
            }
            if (State == ConnectionState.PreparingOnline && Time.realtimeSinceStartup > connectionDeadline)
                Stop("Online setup timed out. Check your internet and retry.");
            // The server is exempt, so a running host cannot be stopped by this deadline.
            if (State == ConnectionState.Connecting && !manager.IsServer && Time.realtimeSinceStartup > connectionDeadline)
                Stop("Connection timed out. Check the host address/port and retry.");
            // This is the only place the state returns to Offline, which CanStart requires.
            if (State == ConnectionState.Stopping && !manager.IsListening && !manager.ShutdownInProgress)
            {
                State = ConnectionState.Offline; roster = null;
            }
            // The lobby camera renders only while there is no local player.
            if (lobbyCamera != null) lobbyCamera.enabled = LocalPlayer == null;
        }

        public void CaptureView()
        {
            // Batch-mode runs leave the cursor alone.
            if (!Application.isBatchMode) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }

        public void ReleaseView() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

        /// <summary>
        /// Unsubscribes so the manager does not call into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            onlineAttempt.Cancel();
            if (manager == null) return;
            manager.ConnectionApprovalCallback = null;
            manager.OnClientConnectedCallback -= ClientConnected;
            manager.OnClientDisconnectCallback -= ClientDisconnected;
            manager.OnClientStopped -= ClientStopped;
            manager.OnTransportFailure -= TransportFailed;
            ReleaseView();
        }
    }

    /// <summary>
    /// A cancellation token built on a generation counter. Begin and Cancel both advance it, so any
    /// number issued earlier goes stale. For example, Begin returns 1, Cancel moves the counter to
    /// 2 so IsCurrent(1) is false, and the next Begin returns 3.
    /// </summary>
    public sealed class OnlineAttempt
    {
        private uint generation;
        public bool Active { get; private set; }

        public uint Begin()
        {
            Active = true;
            return ++generation;
        }

        public bool IsCurrent(uint attempt) => Active && attempt == generation;

        public void Cancel()
        {
            Active = false;
            generation++;
        }

        /// <summary>
        /// The input is trimmed and upper-cased, then accepted only as exactly six ASCII letters or
        /// digits; " ab12cd " becomes "AB12CD". On rejection, code still holds the normalized text.
        /// </summary>
        public static bool TryJoinCode(string input, out string code)
        {
            code = (input ?? string.Empty).Trim().ToUpperInvariant();
            if (code.Length != 6) return false;
            foreach (var value in code)
            {
                if ((value < 'A' || value > 'Z') && (value < '0' || value > '9')) return false;
            }
            return true;
        }
    }
}
