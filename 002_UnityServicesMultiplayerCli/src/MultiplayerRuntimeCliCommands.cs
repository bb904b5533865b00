/*
 * Runs Session Connector Behaviours in the loaded scenes from CLI commands and reports sessions as
 * flat SessionDto snapshots. RunSessionConnector checks Play Mode and picks one behaviour with
 * FindConnectorBehaviour. It rejects overrides that do not suit the connector type with
 * ValidateOverrides and refuses a busy or connected connector with EnsureCanRun; only then does it
 * write any overrides onto the in-memory connector. ExecuteAsync turns the connector's success and
 * failure events into one awaited task, and the session that task yields becomes the returned DTO.
 * ListSessions reads the multiplayer service's session dictionary and maps every entry to a DTO
 * without touching any connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Pipeline.Commands;
using Unity.Services.Multiplayer.Components;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.Services.Multiplayer.Cli
{
    static class MultiplayerRuntimeCliCommands
    {
        /// <summary>
        /// Holds values read from an ISession once, at construction, so later changes to the
        /// session do not show in it; State keeps the enum's name as a string.
        /// </summary>
        public class SessionDto
        {
            /// <summary>
            /// Filled from the dictionary key in ListSessions but from session.Type in
            /// RunSessionConnector, so after a run it repeats Type.
            /// </summary>
            public string SessionType { get; }

            public string Id { get; }
            public string Code { get; }
            public string Name { get; }
            public string Type { get; }
            public string State { get; }
            public bool IsHost { get; }
            public bool IsServer { get; }
            public int PlayerCount { get; }
            public int MaxPlayers { get; }
            public int AvailableSlots { get; }
            public bool HasPassword { get; }
            public bool IsPrivate { get; }
            public bool IsLocked { get; }

            public SessionDto(string sessionType, ISession session)
            {
                SessionType = sessionType;
                Id = session.Id;
                Code = session.Code;
                Name = session.Name;
                Type = session.Type;
                State = session.State.ToString();
                IsHost = session.IsHost;
                IsServer = session.IsServer;
                PlayerCount = session.PlayerCount;
                MaxPlayers = session.MaxPlayers;
                AvailableSlots = session.AvailableSlots;
                HasPassword = session.HasPassword;
                IsPrivate = session.IsPrivate;
                IsLocked = session.IsLocked;
            }
        }

        [CliGroupCommand(MultiplayerCliConstants.Group,
            "Run the connector of a Session Connector Behaviour in the loaded scenes now, and return the session it created or joined. "
            + "join-code, join-session-id or session-id are set on the connector in memory before it runs, as a game does before calling Execute: "
            + "they last until changed, and this command does not save them to the asset. "
            + "Runtime: requires Play Mode with the player signed in",
            Tags = new[] { MultiplayerCliConstants.Runtime })]
        public static async Task<SessionDto> RunSessionConnector(
            [CliArg("game-object", "Name or hierarchy path (Parent/Child) of the GameObject holding the Session Connector Behaviour. Optional when the loaded scenes hold exactly one")]
            string gameObject = null,
            [CliArg("join-code", "Join by this code instead of the Join connector's own. Not with join-session-id")]
            string joinCode = null,
            [CliArg("join-session-id", "Join this session id instead of the Join connector's own. Not with join-code")]
            string joinSessionId = null,
            [CliArg("session-id", "Create or join this session id instead of the CreateOrJoin connector's own")]
            string sessionId = null)
        {
            // Checked before the scene search, so outside Play Mode the command fails without
            // looking for a behaviour.
            if (!Application.isPlaying)
            {
                throw new InvalidOperationException("run_session_connector needs Play Mode. Enter Play Mode, then run this command again.");
            }

            // Throws unless exactly one behaviour matches; the path found here names the behaviour
            // in every later error message.
            var connectorBehaviour = FindConnectorBehaviour(gameObject);
            var behaviourPath = CliSceneObjects.GetHierarchyPath(connectorBehaviour.gameObject);
            var connector = connectorBehaviour.SessionConnector;
            if (connector == null)
            {
                throw new InvalidOperationException(
                    $"The Session Connector Behaviour on '{behaviourPath}' has no connector assigned.");
            }

            // Both checks run before any override is written, so a rejected argument or a busy or
            // connected connector leaves the connector as it was.
            ValidateOverrides(connector.ConnectorType, joinCode, joinSessionId, sessionId);
            EnsureCanRun(connector, behaviourPath);

            // Overrides on the in-memory connector only: they shape this run and are
            // not saved (the asset's serialized state is untouched).
            if (!string.IsNullOrWhiteSpace(joinCode))
            {
                // The connector's current join password is passed back in, so only the code
                // changes; ValidateOverrides lets at most one of this and the id override through.
                connector.WithJoinByCode(joinCode.Trim(), connector.JoinSessionOptions.Password);
            }

            if (!string.IsNullOrWhiteSpace(joinSessionId))
            {
                connector.WithJoinById(joinSessionId.Trim(), connector.JoinSessionOptions.Password);
            }

            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                connector.WithCreateOrJoin(sessionId.Trim());
            }

            // Completes when the connector raises its success event; a failure event surfaces here
            // as an InvalidOperationException carrying the failure message.
            var session = await ExecuteAsync(connector, connectorBehaviour);

            return new SessionDto(session.Type, session);
        }

        [CliGroupCommand(MultiplayerCliConstants.Group,
            "Get the list of multiplayer sessions currently joined on this machine. Runtime: requires Play Mode with Unity Services initialized",
            Tags = new[] { MultiplayerCliConstants.Runtime })]
        public static List<SessionDto> ListSessions()
        {
            var service = MultiplayerService.Instance;
            if (service == null)
            {
                throw new InvalidOperationException(
                    "The multiplayer service is not available. Initialize Unity Services (UnityServices.InitializeAsync) and enter play mode first.");
            }

            // One DTO per dictionary entry, with the key as SessionType; with no joined sessions
            // the list is empty.
            return service.Sessions.Select(kvp => new SessionDto(kvp.Key, kvp.Value)).ToList();
        }

        internal static SessionConnectorBehaviour FindConnectorBehaviour(string gameObject)
        {
            // Inactive objects are searched too, and since no sort order is asked for, the listing
            // in error messages follows no fixed order.
            var behaviours = UnityEngine.Object.FindObjectsByType<SessionConnectorBehaviour>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            var path = CliSceneObjects.NormalizePath(gameObject);
            // A null, blank or slash-only argument normalizes to empty and means any behaviour.
            // Otherwise a GameObject matches by bare name or full path, so 'Child/Connector' is
            // not a match for a Connector under Root/Child.
            var matches = path.Length == 0
                ? behaviours.ToList()
                : behaviours.Where(b => CliSceneObjects.Matches(b.gameObject, path)).ToList();

            if (matches.Count == 1)
            {
                return matches[0];
            }

            var where = path.Length == 0
                ? "in the loaded scenes"
                : $"on a GameObject named or at '{path}'";

            // With no behaviours at all the message points to adding one; otherwise it lists every
            // behaviour found so the caller can pick a path.
            if (matches.Count == 0)
            {
                throw new InvalidOperationException(behaviours.Length == 0
                    ? "No Session Connector Behaviour is in the loaded scenes. Add one in Edit Mode with add_session_connector_behaviour, then enter Play Mode."
                    : $"No Session Connector Behaviour is {where}. Found: {CliSceneObjects.Describe(behaviours.Select(b => b.gameObject))}.");
            }

            throw new InvalidOperationException(
                $"More than one Session Connector Behaviour is {where}: {CliSceneObjects.Describe(matches.Select(b => b.gameObject))}. " +
                "Pass the hierarchy path of one as game-object.");
        }

        internal static void EnsureCanRun(SessionConnector source, string behaviourPath)
        {
            if (source.IsExecuting)
            {
                throw new InvalidOperationException(
                    $"The connector on '{behaviourPath}' is already running. Wait for it to finish, then check the session with list_sessions.");
            }

            // A connector with no MultiplayerSession asset counts as holding no session.
            var session = source.MultiplayerSession != null ? source.MultiplayerSession.Session : null;
            // Only a Connected session blocks a run; a session in any other state lets the
            // connector run again.
            if (session != null && session.State == SessionState.Connected)
            {
                throw new InvalidOperationException(
                    $"The connector on '{behaviourPath}' already holds session '{session.Id}'. Leave that session before running it again.");
            }
        }

        internal static void ValidateOverrides(SessionConnectorType type, string joinCode, string joinSessionId, string sessionId)
        {
            // Blank or whitespace values count as absent, the same test RunSessionConnector uses
            // before applying them, so they are neither rejected nor applied.
            var hasCode = !string.IsNullOrWhiteSpace(joinCode);
            var hasId = !string.IsNullOrWhiteSpace(joinSessionId);

            if (hasCode && hasId)
            {
                throw new ArgumentException("Pass join-code or join-session-id, not both.");
            }

            if ((hasCode || hasId) && type != SessionConnectorType.Join)
            {
                throw new ArgumentException(
                    $"join-code and join-session-id apply to a Join connector, not a {type} one.");
            }

            if (!string.IsNullOrWhiteSpace(sessionId) && type != SessionConnectorType.CreateOrJoin)
            {
                throw new ArgumentException(
                    $"session-id applies to a CreateOrJoin connector, not a {type} one.");
            }
        }

        static async Task<ISession> ExecuteAsync(SessionConnector connector, SessionConnectorBehaviour behaviour)
        {
            var outcome = new TaskCompletionSource<ISession>();

            // TrySet calls let only the first event settle the task; a later success or failure is
            // ignored instead of throwing.
            UnityAction<ISession> onSucceeded = session => outcome.TrySetResult(session);
            UnityAction<string> onFailed = message => outcome.TrySetException(new InvalidOperationException(message));

            // Listeners are added before Execute so an event raised during the Execute call itself
            // is still caught.
            connector.SuccessfulExecution.AddListener(onSucceeded);
            connector.FailedExecution.AddListener(onFailed);
            try
            {
                connector.Execute(behaviour.Services);
                return await outcome.Task;
            }
            finally
            {
                // Removed in finally whether Execute throws or the await ends, so listeners do not
                // pile up on the connector across runs.
                connector.SuccessfulExecution.RemoveListener(onSucceeded);
                connector.FailedExecution.RemoveListener(onFailed);
            }
        }
    }
}
