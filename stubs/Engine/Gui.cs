// Stand-in for the engine's immediate-mode GUI (UnityEngine.GUI, GUILayout): nothing is drawn;
// each call is recorded as a line of text on the current peer's screen, and the player's
// button, toggle and field commands answer the matching call on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle box { get; } = new();
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        /// <summary>
        /// Only a plain string here; in Unity this property reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        /// <summary>
        /// The colour is only stored here; Unity tints the controls drawn after it is set.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) => Display.Line(text);
        public static void Box(Rect position, string text) => Display.Line(string.IsNullOrEmpty(text) ? null : "[box] " + text);
        /// <summary>
        /// The style is ignored here, while Unity draws the box with that style's font, alignment
        /// and wrapping.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static bool Button(Rect position, string text) => Display.Button(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The returned option holds no height, so it changes nothing, whereas in Unity it fixes
        /// the control's height.
        /// </summary>
        public static GUILayoutOption Height(float height) => new();
        /// <summary>
        /// BeginArea and EndArea do nothing in this stub; in Unity the layout calls between them
        /// are confined to the given screen rectangle.
        /// </summary>
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => Display.Line(text);
        /// <summary>
        /// The style is dropped here; Unity would lay the label out with it.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Display.Line(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Display.Button(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Display.TextField(text, maxLength);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Display.Toggle(value, text);
    }

    /// <summary>Each peer's screen: what its OnGUI calls recorded last frame, its canvases' text and
    /// buttons, and a crosshair line naming what its view camera looks at.</summary>
    public static class Display
    {
        static Dictionary<ulong, List<string>> building = new(), last = new();
        static readonly Dictionary<ulong, int> fields = new();
        static readonly Dictionary<ulong, string> clicks = new(), toggles = new();
        static readonly Dictionary<ulong, (int index, string text)> edits = new();

        static List<string> Lines => building.TryGetValue(World.CurrentPeer, out var lines) ? lines : building[World.CurrentPeer] = new List<string>();

        internal static void BeginFrame() { building = new(); fields.Clear(); }
        internal static void EndFrame() { last = building; clicks.Clear(); toggles.Clear(); edits.Clear(); }

        internal static void Line(string text) { if (!string.IsNullOrEmpty(text)) Lines.Add(text); }

        internal static bool Button(string text)
        {
            Lines.Add("[button] " + text);
            if (!clicks.TryGetValue(World.CurrentPeer, out var click) || click != text) return false;
            clicks.Remove(World.CurrentPeer);
            return true;
        }

        internal static bool Toggle(bool value, string text)
        {
            if (toggles.TryGetValue(World.CurrentPeer, out var toggle) && toggle == text) { toggles.Remove(World.CurrentPeer); value = !value; }
            Lines.Add($"[{(value ? "x" : " ")}] {text}");
            return value;
        }

        internal static string TextField(string text, int maxLength)
        {
            var index = fields[World.CurrentPeer] = (fields.TryGetValue(World.CurrentPeer, out var count) ? count : 0) + 1;
            if (edits.TryGetValue(World.CurrentPeer, out var edit) && edit.index == index) { edits.Remove(World.CurrentPeer); text = edit.text; }
            if (text.Length > maxLength) text = text[..maxLength];
            Lines.Add($"[field {index}] {text}");
            return text;
        }

        /// <summary>Answers the peer's next OnGUI call of that kind; false when the screen shows none.</summary>
        public static bool Click(ulong peer, string text)
        {
            var button = UiObjects<Button>(peer).FirstOrDefault(b => Label(b.gameObject) == text);
            if (button != null) { World.CurrentPeer = peer; button.onClick.Invoke(); return true; }
            if (!Shown(peer).Contains("[button] " + text)) return false;
            clicks[peer] = text;
            return true;
        }

        public static bool FlipToggle(ulong peer, string text)
        {
            if (!Shown(peer).Any(line => line == "[x] " + text || line == "[ ] " + text)) return false;
            toggles[peer] = text;
            return true;
        }

        public static bool Type(ulong peer, int index, string text)
        {
            if (!Shown(peer).Any(line => line.StartsWith($"[field {index}]"))) return false;
            edits[peer] = (index, text);
            return true;
        }

        static IReadOnlyList<string> Shown(ulong peer) => last.TryGetValue(peer, out var lines) ? lines : new List<string>();

        static IEnumerable<Canvas> Canvases(ulong peer) => Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .Where(c => c.enabled && World.PeerOf(c) == peer).OrderBy(c => c.sortingOrder);

        /// <summary>Active objects under the peer's canvases, depth first.</summary>
        static IEnumerable<GameObject> UiTree(ulong peer) => Canvases(peer).SelectMany(c => c.gameObject.Subtree()).Where(g => g.activeInHierarchy);

        public static IEnumerable<T> UiObjects<T>(ulong peer) => UiTree(peer).Select(g => g.GetComponent<T>()).Where(c => c != null);

        public static string UiName(GameObject gameObject) => gameObject.transform.parent == null ? gameObject.name : gameObject.transform.parent.name + "/" + gameObject.name;

        static string Label(GameObject gameObject) => string.Join(" ", gameObject.transform.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => t.Length > 0));

        public static string Read(ulong peer)
        {
            var text = new StringBuilder();
            foreach (var line in Shown(peer)) text.AppendLine(line);
            var inButton = new HashSet<GameObject>();
            foreach (var gameObject in UiTree(peer))
            {
                if (gameObject.transform.parent != null && inButton.Contains(gameObject.transform.parent.gameObject)) { inButton.Add(gameObject); continue; }
                if (gameObject.GetComponent<Button>() != null) { inButton.Add(gameObject); text.AppendLine("[button] " + Label(gameObject)); continue; }
                var label = gameObject.GetComponent<Text>();
                if (label != null && label.enabled && label.text.Length > 0) text.AppendLine(label.text);
                if (gameObject.GetComponent<IBeginDragHandler>() != null) text.AppendLine("[drag] " + UiName(gameObject));
                else if (gameObject.GetComponent<IDropHandler>() != null) text.AppendLine("[drop] " + UiName(gameObject));
            }
            text.AppendLine(Crosshair(peer));
            return text.ToString();
        }

        /// <summary>The peer's view: an enabled camera on an object it owns, else the host's lobby camera.</summary>
        static Camera View(ulong peer)
        {
            var cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled && World.PeerOf(c) == peer).ToArray();
            return cameras.FirstOrDefault(c => c.GetComponentInParent<NetworkObject>() != null) ?? cameras.FirstOrDefault();
        }

        static string Crosshair(ulong peer)
        {
            var view = View(peer);
            if (view == null) return "crosshair: no camera";
            var hit = Physics.RaycastAll(view.transform.position, view.transform.forward, 100f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !h.collider.transform.IsChildOf(view.transform.root)).OrderBy(h => h.distance).ToArray();
            var forward = view.transform.forward;
            var yaw = MathF.Atan2(forward.x, forward.z) / Mathf.Deg2Rad;
            var pitch = -MathF.Asin(Mathf.Clamp(forward.y, -1, 1)) / Mathf.Deg2Rad;
            return (hit.Length == 0 ? "crosshair: nothing" : $"crosshair: {hit[0].collider.gameObject.name} at {hit[0].distance:0.00} m") +
                $", seen from {view.transform.position} facing {(yaw + 360) % 360:0.0} yaw {pitch:0.0} pitch";
        }
    }
}
