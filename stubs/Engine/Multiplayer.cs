// Stand-in for the multiplayer sessions service (Unity.Services.Multiplayer and its components):
// sessions are kept in this process; a session connector creates or joins them a frame after it
// starts executing, and reports through its success and failure events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.Services.Multiplayer
{
    public enum SessionState { None, Connected, Disconnected, Deleted }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        string Name { get; }
        string Type { get; }
        SessionState State { get; }
        bool IsHost { get; }
        bool IsServer { get; }
        int PlayerCount { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool HasPassword { get; }
        bool IsPrivate { get; }
        bool IsLocked { get; }
    }

    public interface IMultiplayerService
    {
        IReadOnlyDictionary<string, ISession> Sessions { get; }
    }

    public static class MultiplayerService
    {
        static InProcess service = new();
        /// <summary>Null until the services are initialized.</summary>
        public static IMultiplayerService Instance => UnityServices.State == ServicesInitializationState.Initialized ? service : null;
        internal static InProcess Service => service;
        internal static void Reset() => service = new InProcess();

        internal sealed class Record
        {
            public string Id, Code, Name, Password;
            public int MaxPlayers, Players;
            public bool IsPrivate;
        }

        internal sealed class Joined : ISession
        {
            public Record Record;
            public string Type { get; set; }
            public bool IsHost { get; set; }
            public string Id => Record.Id;
            public string Code => Record.Code;
            public string Name => Record.Name;
            /// <summary>
            /// State is fixed at Connected and IsLocked at false in this stub, whereas a session
            /// from the real service reports its current connection state and lock.
            /// </summary>
            public SessionState State => SessionState.Connected;
            public bool IsServer => IsHost;
            public int PlayerCount => Record.Players;
            public int MaxPlayers => Record.MaxPlayers;
            public int AvailableSlots => MaxPlayers - PlayerCount;
            public bool HasPassword => !string.IsNullOrEmpty(Record.Password);
            public bool IsPrivate => Record.IsPrivate;
            public bool IsLocked => false;
        }

        internal sealed class InProcess : IMultiplayerService
        {
            readonly Dictionary<string, ISession> sessions = new();
            public readonly List<Record> Records = new();
            public IReadOnlyDictionary<string, ISession> Sessions => sessions;

            public ISession Create(string type, Components.MultiplayerSession settings, string id)
            {
                const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                var record = new Record
                {
                    Id = id ?? Guid.NewGuid().ToString(), Name = settings.SessionName, MaxPlayers = settings.MaxPlayers,
                    IsPrivate = settings.IsPrivate, Password = settings.Password, Players = 1,
                    Code = new string(Enumerable.Range(0, 6).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray())
                };
                Records.Add(record);
                return sessions[type] = new Joined { Record = record, Type = type, IsHost = true };
            }

            public ISession Join(string type, Record record, string password)
            {
                if (record.Players >= record.MaxPlayers) throw new InvalidOperationException($"Session '{record.Id}' is full.");
                if (!string.IsNullOrEmpty(record.Password) && record.Password != password) throw new InvalidOperationException("Wrong session password.");
                record.Players++;
                return sessions[type] = new Joined { Record = record, Type = type };
            }
        }
    }
}

namespace Unity.Services.Multiplayer.Components
{
    public enum SessionConnectorType { Create, Join, CreateOrJoin }

    /// <summary>A session asset: the settings a connector creates with, and the session it holds.</summary>
    public class MultiplayerSession : ScriptableObject
    {
        public string SessionName = "Session";
        public int MaxPlayers = 4;
        public bool IsPrivate;
        public string Password;
        public ISession Session { get; internal set; }
    }

    public class JoinSessionOptions
    {
        public string Password { get; set; }
    }

    public class SessionConnector
    {
        string joinCode, joinSessionId, sessionId;
        public SessionConnector(SessionConnectorType type, MultiplayerSession session) { ConnectorType = type; MultiplayerSession = session; }
        public SessionConnectorType ConnectorType { get; }
        public MultiplayerSession MultiplayerSession { get; }
        public JoinSessionOptions JoinSessionOptions { get; } = new();
        public bool IsExecuting { get; private set; }
        public UnityEvent<ISession> SuccessfulExecution { get; } = new();
        public UnityEvent<string> FailedExecution { get; } = new();

        public SessionConnector WithJoinByCode(string code, string password) { joinCode = code; joinSessionId = null; JoinSessionOptions.Password = password; return this; }
        public SessionConnector WithJoinById(string id, string password) { joinSessionId = id; joinCode = null; JoinSessionOptions.Password = password; return this; }
        public SessionConnector WithCreateOrJoin(string id) { sessionId = id; return this; }

        public async void Execute(IMultiplayerService services)
        {
            if (IsExecuting) return;
            IsExecuting = true;
            await Task.Yield();
            string failure = null;
            ISession session = null;
            try { session = Run(services as MultiplayerService.InProcess); }
            catch (InvalidOperationException exception) { failure = exception.Message; }
            IsExecuting = false;
            if (session != null) { MultiplayerSession.Session = session; SuccessfulExecution.Invoke(session); }
            else FailedExecution.Invoke(failure);
        }

        ISession Run(MultiplayerService.InProcess service)
        {
            if (MultiplayerSession == null) throw new InvalidOperationException("The connector has no MultiplayerSession asset to hold its session.");
            if (service == null) throw new InvalidOperationException("The multiplayer service is not initialized.");
            if (!AuthenticationService.Instance.IsSignedIn) throw new InvalidOperationException("No player is signed in.");
            var type = MultiplayerSession.name;
            switch (ConnectorType)
            {
                case SessionConnectorType.Create:
                    return service.Create(type, MultiplayerSession, null);
                case SessionConnectorType.Join:
                    if (joinCode == null && joinSessionId == null) throw new InvalidOperationException("The Join connector has no join code or session id.");
                    var record = service.Records.FirstOrDefault(r => joinCode != null ? r.Code == joinCode : r.Id == joinSessionId)
                        ?? throw new InvalidOperationException(joinCode != null ? $"No session has the code '{joinCode}'." : $"No session has the id '{joinSessionId}'.");
                    return service.Join(type, record, JoinSessionOptions.Password);
                default:
                    var existing = sessionId == null ? null : service.Records.FirstOrDefault(r => r.Id == sessionId);
                    return existing != null ? service.Join(type, existing, JoinSessionOptions.Password) : service.Create(type, MultiplayerSession, sessionId);
            }
        }
    }

    public class SessionConnectorBehaviour : MonoBehaviour
    {
        public SessionConnector SessionConnector;
        public IMultiplayerService Services => MultiplayerService.Instance;
    }
}
