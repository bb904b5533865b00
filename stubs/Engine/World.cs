// Stand-in for the engine's player loop: the one world every peer's objects live in, game time,
// the frame (continuations, FixedUpdate, Start, Update, LateUpdate, OnGUI, destroys), the current
// peer, and the engine statics that follow it (Time, Application, Cursor, Screen, Debug).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Netcode;

namespace UnityEngine
{
    public static class World
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<Component> Components = new();
        internal static readonly List<Object> PendingDestroy = new();
        internal static readonly List<GameObject> PlayObjects = new();
        public static string SceneName = "PrototypeScene";
        public static double GameTime { get; private set; }
        public static int FrameCount { get; private set; }
        static double fixedTime;
        public static ulong CurrentPeer { get; set; }
        public static readonly MainThreadContext Context = new();

        /// <summary>The peer a message to this component runs on: the owner of its spawned object,
        /// the owner of a canvas's camera, else the host.</summary>
        public static ulong PeerOf(Component component)
        {
            for (var t = component.transform; t != null; t = t.parent)
            {
                var networkObject = t.gameObject.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned) return networkObject.OwnerClientId;
                var canvas = t.gameObject.GetComponent<UI.Canvas>();
                if (canvas != null && canvas.worldCamera != null) return PeerOf(canvas.worldCamera);
            }
            return NetworkManager.ServerClientId;
        }

        internal static void CreatedWhilePlaying(GameObject gameObject) { if (Application.isPlaying) PlayObjects.Add(gameObject); }

        static IEnumerable<MonoBehaviour> Live(Func<MonoBehaviour, bool> extra = null) =>
            Components.ToArray().OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled && (extra == null || extra(b)));

        public static void Frame()
        {
            FrameCount++;
            GameTime += FrameSeconds;
            Context.RunPending();
            while (fixedTime + Time.fixedDeltaTime <= GameTime + 1e-9)
            {
                fixedTime += Time.fixedDeltaTime;
                foreach (var b in Live()) Lifecycle.Send(b, "FixedUpdate");
            }
            foreach (var b in Live(b => !b.started)) { b.started = true; Lifecycle.Send(b, "Start"); }
            foreach (var b in Live(b => b.started)) Lifecycle.Send(b, "Update");
            foreach (var b in Live(b => b.started)) Lifecycle.Send(b, "LateUpdate");
            Display.BeginFrame();
            foreach (var b in Live(b => b.started && Lifecycle.Has(b, "OnGUI"))) Lifecycle.Send(b, "OnGUI");
            Display.EndFrame();
            DestroyPending();
        }

        public static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                var networkObject = gameObject.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(false);
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) DestroyNow(component);
                gameObject.transform.SetParent(null, false);
                gameObject.destroyed = true;
                PlayObjects.Remove(gameObject);
                return;
            }
            if (obj is Component c)
            {
                if (c.gameObject.activeInHierarchy) Lifecycle.Sleep(c);
                if (c.awake) Lifecycle.Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                Components.Remove(c);
                return;
            }
            obj.destroyed = true;
        }

        /// <summary>Leaves Play Mode: everything made while playing is destroyed.</summary>
        public static void DestroyPlayObjects()
        {
            foreach (var gameObject in PlayObjects.ToArray()) Object.Destroy(gameObject);
            DestroyPending();
        }
    }

    /// <summary>The main thread's SynchronizationContext: posted continuations run at the start of a frame.</summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
        public override void Post(SendOrPostCallback callback, object state) => queue.Enqueue((callback, state));
        public override void Send(SendOrPostCallback callback, object state) => callback(state);

        internal void RunPending()
        {
            for (var count = queue.Count; count > 0 && queue.TryDequeue(out var item); count--)
            {
                try { item.Item1(item.Item2); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)World.GameTime;
        public static float unscaledDeltaTime => World.FrameSeconds;
        public static float realtimeSinceStartup => (float)World.GameTime;
        public static float fixedDeltaTime => .02f;
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, WebGLPlayer }

    public static class Application
    {
        public static bool isPlaying { get; set; }
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>The cloud project id comes from the environment variable CLOUD_PROJECT_ID.</summary>
        public static string cloudProjectId => Environment.GetEnvironmentVariable("CLOUD_PROJECT_ID") ?? string.Empty;
        public static bool runInBackground { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        internal static readonly Dictionary<ulong, (CursorLockMode mode, bool visible)> Peers = new();
        static (CursorLockMode mode, bool visible) Current => Peers.TryGetValue(World.CurrentPeer, out var value) ? value : (CursorLockMode.None, true);
        public static CursorLockMode lockState { get => Current.mode; set => Peers[World.CurrentPeer] = (value, Current.visible); }
        public static bool visible { get => Current.visible; set => Peers[World.CurrentPeer] = (Current.mode, value); }
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("[log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[exception] " + exception);
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}
