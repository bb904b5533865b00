// Stand-in for the engine's input package (UnityEngine.InputSystem): a keyboard and a mouse for
// each peer, whose state the player sets frame by frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down;
        internal int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == World.FrameCount;
        public bool wasReleasedThisFrame => releasedFrame == World.FrameCount;

        /// <summary>Sets the button for the next frame.</summary>
        public void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedFrame = World.FrameCount + 1; else releasedFrame = World.FrameCount + 1;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        internal int frame = -1;
        public Vector2 ReadValue() => frame == World.FrameCount ? value : Vector2.zero;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        static readonly Dictionary<ulong, Keyboard> Peers = new();
        /// <summary>
        /// Unlike the Input System, where Keyboard.current is null until a keyboard is added, this
        /// stub never returns null: each peer gets its own keyboard, created on first read.
        /// </summary>
        public static Keyboard current => Peers.TryGetValue(World.CurrentPeer, out var keyboard) ? keyboard : Peers[World.CurrentPeer] = new Keyboard();
        readonly Dictionary<string, KeyControl> keys = new();

        /// <summary>A key by the player's name for it: a-z, 1, 2, tab, escape, left, right.</summary>
        public KeyControl this[string key] => keys.TryGetValue(key, out var control) ? control : keys[key] = new KeyControl();
        public KeyControl aKey => this["a"];
        public KeyControl bKey => this["b"];
        public KeyControl cKey => this["c"];
        public KeyControl dKey => this["d"];
        public KeyControl eKey => this["e"];
        public KeyControl fKey => this["f"];
        public KeyControl gKey => this["g"];
        public KeyControl qKey => this["q"];
        public KeyControl sKey => this["s"];
        public KeyControl wKey => this["w"];
        public KeyControl digit1Key => this["1"];
        public KeyControl digit2Key => this["2"];
        public KeyControl tabKey => this["tab"];
        public KeyControl escapeKey => this["escape"];
        public KeyControl leftArrowKey => this["left"];
        public KeyControl rightArrowKey => this["right"];
    }

    public sealed class Mouse
    {
        static readonly Dictionary<ulong, Mouse> Peers = new();
        /// <summary>
        /// Like the keyboard, this stub never gives a null mouse and keeps one for each peer.
        /// </summary>
        public static Mouse current => Peers.TryGetValue(World.CurrentPeer, out var mouse) ? mouse : Peers[World.CurrentPeer] = new Mouse();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control delta { get; } = new();

        /// <summary>Moves the mouse by this many pixels over the next frame.</summary>
        public void Move(Vector2 pixels) { delta.value = pixels; delta.frame = World.FrameCount + 1; }
    }
}
