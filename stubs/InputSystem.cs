// Stand-in for Unity's Input System: a keyboard and a mouse whose keys and buttons the host
// presses (for one frame, or held) and whose typed text reaches onTextInput.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class ButtonControl
    {
        internal bool Held, Down, Up;
        public bool isPressed => Held;
        public bool wasPressedThisFrame => Down;
        public bool wasReleasedThisFrame => Up;
        public float ReadValue() => Held ? 1f : 0f;
        public void Tap() { Down = true; Held = true; releaseNext = true; }
        internal bool releaseNext;
        internal void EndFrame()
        {
            Down = false; Up = false;
            if (releaseNext) { releaseNext = false; Held = false; Up = true; }
        }
    }
    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        /// <summary>
        /// Unity takes a key's display name from the current keyboard layout, but this stub uses
        /// the Key name and drops the Digit prefix for digit keys, so Digit1 shows as 1.
        /// </summary>
        public string displayName => keyCode >= Key.Digit1 && keyCode <= Key.Digit0 ? keyCode.ToString().Substring(5) : keyCode.ToString();
    }

    public sealed class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// This starts with a keyboard and any code can replace it, while Unity's is null until a
        /// keyboard device exists and changes only through MakeCurrent.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public event Action<char> onTextInput;

        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl { keyCode = key }; return k; } }
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        /// <summary>
        /// Unity's ctrlKey counts as pressed when either Ctrl is held; this stub uses the left Ctrl
        /// key only.
        /// </summary>
        public ButtonControl ctrlKey => this[Key.LeftCtrl];

        /// <summary>Presses a key for one frame.</summary>
        public void Press(Key key) { this[key].Tap(); }
        /// <summary>Holds or lets go of a key until told otherwise.</summary>
        public void Hold(Key key, bool down) { var k = this[key]; if (down && !k.Held) k.Down = true; if (!down && k.Held) k.Up = true; k.Held = down; }
        /// <summary>Types text as the OS would deliver it.</summary>
        public void Type(string text) { foreach (char c in text) onTextInput?.Invoke(c); }

        internal static void EndFrame()
        {
            foreach (var k in current.keys.Values) k.EndFrame();
            Mouse.current?.EndFrame();
        }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public void MoveTo(Vector2 p) { position.Value = p; }
        public void Scroll(float y) { scroll.Value = new Vector2(0f, y); }
        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); scroll.Value = Vector2.zero; }
    }
}
