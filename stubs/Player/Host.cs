// Stand-in for the engine's player and editor host: carries out one command a line against the
// stand-in world (see Program.cs and README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Pipeline.Commands;
using Unity.Services.Core;
using Unity.Services.Multiplayer.Components;
using Unity.Services.Relay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Player
{
    public sealed class Host
    {
        static readonly string[] Parts = { "001_UnityServicesAuthenticationCli", "002_UnityServicesMultiplayerCli", "003_DrunkAtWork", "004_UnityServicesCoreCli" };
        static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
        const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Type[] Types = Parts.Select(Assembly.Load).SelectMany(a => a.GetTypes()).ToArray();
        static readonly MethodInfo[] StaticMethods = Types.SelectMany(t => t.GetMethods(Statics)).ToArray();
        readonly Dictionary<string, MultiplayerSession> sessionAssets = new();
        ulong peer;

        public void EnterPlayMode()
        {
            Application.isPlaying = true;
            // Every [RuntimeInitializeOnLoadMethod] method in the parts runs here at once, in
            // reflection order, whatever load type its attribute names; Unity runs them at
            // separate points of startup, grouped by that load type, such as before and after the
            // first scene loads.
            foreach (var method in StaticMethods.Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
                method.Invoke(null, null);
        }

        /// <summary>Entering Play Mode again reloads the scripts' domain: the parts' static fields start from their initial values.</summary>
        void ReloadDomain()
        {
            // Unity's domain reload loads the assemblies anew, so every static starts over; here
            // statics of generic types are skipped, and readonly statics keep their values unless
            // the rerun type initializer assigns them again.
            foreach (var type in Types.Where(t => !t.ContainsGenericParameters))
            {
                foreach (var field in type.GetFields(Statics).Where(f => !f.IsLiteral && !f.IsInitOnly))
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                type.TypeInitializer?.Invoke(null, null);
            }
        }

        void ExitPlayMode()
        {
            Application.isPlaying = false;
            World.DestroyPlayObjects();
            UnityServices.Reset();
            foreach (var asset in sessionAssets.Values) asset.Session = null;
            Cursor.Peers.Clear();
            peer = 0;
        }

        public void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                World.CurrentPeer = NetworkManager.ServerClientId;
                World.Frame();
            }
            World.CurrentPeer = peer;
        }

        public string Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) return string.Empty;
            var rest = line.Trim().Substring(words[0].Length).Trim();
            World.CurrentPeer = peer;
            switch (words[0])
            {
                case "frames": Frames(int.Parse(words[1])); return string.Empty;
                case "wait": Frames((int)Math.Ceiling(double.Parse(words[1], CultureInfo.InvariantCulture) / World.FrameSeconds - 1e-6)); return string.Empty;
                case "press": Keyboard.current[words[1]].Set(true); Frames(1); Keyboard.current[words[1]].Set(false); Frames(1); return string.Empty;
                case "hold": Keyboard.current[words[1]].Set(true); Frames(1); return string.Empty;
                case "release": Keyboard.current[words[1]].Set(false); Frames(1); return string.Empty;
                case "click": Mouse.current.leftButton.Set(true); Frames(1); Mouse.current.leftButton.Set(false); Frames(1); return string.Empty;
                // The frame that moves the mouse, then frames until the body has sent its new heading.
                case "look": Mouse.current.Move(new Vector2(Number(words[1]), Number(words[2]))); Frames(4); return string.Empty;
                case "button": return Then(Display.Click(peer, rest), "no button: " + rest);
                case "toggle": return Then(Display.FlipToggle(peer, rest), "no toggle: " + rest);
                case "field": return Then(Display.Type(peer, int.Parse(words[1]), rest.Substring(words[1].Length).Trim()), "no field " + words[1]);
                case "drag": return Drag(rest);
                case "screen": return Display.Read(peer).TrimEnd();
                case "peer": peer = ulong.Parse(words[1]); return "peer " + peer;
                case "connect": return Connect(words.Skip(1).ToArray(), rest);
                case "disconnect": return Disconnect(ulong.Parse(words[1]));
                case "editor.playmode" when words.Length > 1 && words[1] == "start":
                    if (!Application.isPlaying) { ReloadDomain(); EnterPlayMode(); }
                    return "Play Mode";
                case "editor.playmode" when words.Length > 1 && words[1] == "stop":
                    if (Application.isPlaying) ExitPlayMode();
                    return "Edit Mode";
                case "scene" when words.Length > 3 && words[1] == "add-session-connector": return AddSessionConnector(words[2], words[3], words.Length > 4 ? words[4] : null);
                default: return words.Length > 1 ? Command(words[0], words[1], words.Skip(2).ToArray()) : "unknown command: " + line;
            }
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        string Then(bool found, string otherwise)
        {
            if (!found) return otherwise;
            // The frame that answers the call, then one that draws what it changed.
            Frames(2);
            return string.Empty;
        }

        /// <summary>FROM and TO are names the screen lists; the split between them is the one that names both.</summary>
        string Drag(string rest)
        {
            // Unity's EventSystem finds drag targets by raycasting the pointer over several frames
            // and sends OnDrag on each movement; here the handlers are called directly in one go,
            // with a single OnDrag and the pointer fixed at the centre of the screen.
            var sources = Display.UiObjects<IBeginDragHandler>(peer).Select(h => ((Component)h).gameObject).Distinct().ToArray();
            var targets = Display.UiObjects<IDropHandler>(peer).Select(h => ((Component)h).gameObject).Distinct().ToArray();
            for (var split = rest.IndexOf(' '); split > 0; split = rest.IndexOf(' ', split + 1))
            {
                var from = sources.FirstOrDefault(g => Display.UiName(g) == rest[..split].Trim());
                var to = targets.FirstOrDefault(g => Display.UiName(g) == rest[(split + 1)..].Trim());
                if (from == null || to == null) continue;
                World.CurrentPeer = peer;
                var data = new PointerEventData(null) { position = new Vector2(Screen.width / 2f, Screen.height / 2f) };
                foreach (var handler in from.GetComponents<IBeginDragHandler>()) handler.OnBeginDrag(data);
                foreach (var handler in from.GetComponents<IDragHandler>()) handler.OnDrag(data);
                foreach (var handler in to.GetComponents<IDropHandler>()) handler.OnDrop(data);
                foreach (var handler in from.GetComponents<IEndDragHandler>()) handler.OnEndDrag(data);
                Frames(1);
                return string.Empty;
            }
            return "nothing to drag: " + rest;
        }

        /// <summary>A simulated remote player joins the host directly, or by relay join code.</summary>
        string Connect(string[] words, string rest)
        {
            byte[] payload = null;
            var payloadAt = rest.IndexOf("--payload", StringComparison.Ordinal);
            if (payloadAt >= 0) payload = Encoding.UTF8.GetBytes(rest[(payloadAt + "--payload".Length)..].Trim());
            var code = words.Length > 0 && !words[0].StartsWith("--") ? words[0] : null;
            NetworkManager manager;
            if (code != null) RelayRegistry.Hosts.TryGetValue(code.ToUpperInvariant(), out manager);
            else manager = NetworkManager.Singleton != null && NetworkManager.Singleton.GetComponent<UnityTransport>().RelayData == null ? NetworkManager.Singleton : null;
            if (manager == null || !manager.IsServer || !manager.IsListening || manager.ShutdownInProgress) return code == null ? "no host is listening" : "no host has the code " + code;
            World.CurrentPeer = NetworkManager.ServerClientId;
            var id = manager.ConnectRemote(payload, out var reason);
            Frames(1);
            return id < 0 ? "rejected: " + reason : "client " + id;
        }

        string Disconnect(ulong client)
        {
            var manager = NetworkManager.Singleton;
            World.CurrentPeer = NetworkManager.ServerClientId;
            if (manager == null || !manager.DisconnectRemote(client)) return "no client " + client;
            // The frame whose end destroys what it owned, then one that draws the session without it.
            Frames(2);
            return "client " + client + " left";
        }

        string AddSessionConnector(string path, string type, string sessionPath)
        {
            if (!Enum.TryParse<SessionConnectorType>(type, true, out var connectorType)) return "unknown connector type: " + type;
            MultiplayerSession session = null;
            if (sessionPath != null)
            {
                var name = sessionPath.Replace('\\', '/').Split('/').Last();
                if (name.EndsWith(".asset")) name = name[..^".asset".Length];
                if (!sessionAssets.TryGetValue(name, out session))
                {
                    session = ScriptableObject.CreateInstance<MultiplayerSession>();
                    session.name = name;
                    sessionAssets[name] = session;
                }
            }
            Transform parent = null;
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var existing = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(t => t.parent == parent && t.name == name);
                if (existing == null) { existing = new GameObject(name).transform; existing.SetParent(parent, false); }
                parent = existing;
            }
            var behaviour = parent.gameObject.AddComponent<SessionConnectorBehaviour>();
            behaviour.SessionConnector = new SessionConnector(connectorType, session);
            return $"added a {connectorType} Session Connector Behaviour on '{path}'";
        }

        /// <summary>Runs a [CliGroupCommand] method: its snake_case name, args by [CliArg] name.</summary>
        string Command(string group, string name, string[] args)
        {
            var method = StaticMethods.FirstOrDefault(m => m.GetCustomAttribute<CliGroupCommandAttribute>()?.Group == group && Snake(m.Name) == name);
            if (method == null) return $"unknown command: {group} {name}";
            var values = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2) values[args[i].TrimStart('-')] = args[i + 1];
            var arguments = method.GetParameters().Select(p =>
                values.TryGetValue(p.GetCustomAttribute<CliArgAttribute>()?.Name ?? p.Name, out var value) ? value : p.DefaultValue).ToArray();
            try
            {
                var result = method.Invoke(null, arguments);
                if (result is Task task)
                {
                    for (var frame = 0; !task.IsCompleted && frame < 600; frame++) Frames(1);
                    if (!task.IsCompleted) return "error: the command did not finish";
                    if (task.IsFaulted) return "error: " + task.Exception.InnerException.Message;
                    result = task.GetType().GetProperty("Result")?.GetValue(task);
                }
                return JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object), Json);
            }
            catch (TargetInvocationException exception) { return "error: " + exception.InnerException.Message; }
        }

        static string Snake(string name) => string.Concat(name.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "_" : "") + char.ToLowerInvariant(c) : c.ToString()));
    }
}
