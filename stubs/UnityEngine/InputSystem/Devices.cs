// Plain stand-in for the Input System package's devices (not the real package): controls the host presses for a frame or holds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds fewer keys than the Input System's Key enum, with no function or numpad keys, so those
    /// keys cannot be looked up.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    }

    public class ButtonControl
    {
        internal bool down;
        internal int pressedFrame = -1, releasedFrame = -1;
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        internal void Set(bool value)
        {
            if (down == value) return;
            down = value;
            if (value) pressedFrame = Time.frameCount; else releasedFrame = Time.frameCount;
        }
    }
    public class KeyControl : ButtonControl { }

    sealed class AnyKeyControl : ButtonControl
    {
        readonly Keyboard keyboard;
        internal AnyKeyControl(Keyboard keyboard) { this.keyboard = keyboard; }
        public override bool isPressed => keyboard.keys.Values.Any(k => k.isPressed);
        public override bool wasPressedThisFrame => keyboard.keys.Values.Any(k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => keyboard.keys.Values.Any(k => k.wasReleasedThisFrame);
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        internal readonly Dictionary<Key, KeyControl> keys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl());
        /// <summary>
        /// There is always a device here, like the other current properties below, while the
        /// package's current is null when no such device is connected.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        public Keyboard() { anyKey = new AnyKeyControl(this); }
        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; }
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl eKey => keys[Key.E];
        public KeyControl wKey => keys[Key.W];
        public KeyControl aKey => keys[Key.A];
        public KeyControl sKey => keys[Key.S];
        public KeyControl dKey => keys[Key.D];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; } = new Gamepad();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
    }

    public class TouchControl { public ButtonControl press { get; } = new ButtonControl(); }
    public class Touchscreen : InputDevice
    {
        public static Touchscreen current { get; internal set; } = new Touchscreen();
        public TouchControl primaryTouch { get; } = new TouchControl();
    }

    // Frames of input the host asked for: a press lasts one frame, a hold its seconds.
    internal static class InputState
    {
        static readonly List<(ButtonControl control, float seconds)> queued = new List<(ButtonControl, float)>();
        static readonly List<(ButtonControl control, float releaseAt)> held = new List<(ButtonControl, float)>();

        internal static void Queue(ButtonControl control, float seconds) => queued.Add((control, seconds));

        internal static void BeginFrame()
        {
            foreach (var h in held.ToList())
                if (Time.unscaledTime >= h.releaseAt - 1e-5f) { h.control.Set(false); held.Remove(h); }
            foreach (var q in queued)
            {
                q.control.Set(true);
                held.RemoveAll(h => h.control == q.control);
                held.Add((q.control, Time.unscaledTime + Math.Max(q.seconds, 1e-4f)));
            }
            queued.Clear();
        }
        internal static void EndFrame() { }

        internal static void Reset()
        {
            queued.Clear(); held.Clear();
            Keyboard.current = new Keyboard(); Mouse.current = new Mouse(); Gamepad.current = new Gamepad(); Touchscreen.current = new Touchscreen();
        }
    }

    public class PlayerInput : MonoBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine
{
    /// <summary>
    /// Only these four keys are read: any other KeyCode passed to GetKeyDown gives false, unlike
    /// Unity's Input, which tracks every key.
    /// </summary>
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, E = 101 }

    // The legacy Input class reads the same devices as the Input System.
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            var kb = InputSystem.Keyboard.current;
            switch (key)
            {
                case KeyCode.Return: return kb.enterKey.wasPressedThisFrame;
                case KeyCode.Escape: return kb.escapeKey.wasPressedThisFrame;
                case KeyCode.Space: return kb.spaceKey.wasPressedThisFrame;
                case KeyCode.E: return kb.eKey.wasPressedThisFrame;
                default: return false;
            }
        }
        public static bool GetMouseButtonDown(int button)
        {
            var m = InputSystem.Mouse.current;
            return (button == 0 ? m.leftButton : button == 1 ? m.rightButton : m.middleButton).wasPressedThisFrame;
        }
    }
}
