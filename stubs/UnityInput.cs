// Stand-in for the Unity input system: Keyboard.current with its keys; the example host presses keys
// for one frame each.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftArrow, RightArrow, UpArrow, DownArrow, Escape,
        NumpadPlus, NumpadMinus,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null in this stub, unlike Unity's Keyboard.current, which is null while no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = ((Key[])Enum.GetValues(typeof(Key))).Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl(k));
        public KeyControl this[Key key] => _keys[key];
        public IEnumerable<KeyControl> allKeys => _keys.Values;
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl fKey => this[Key.F];
        public KeyControl mKey => this[Key.M];
        public KeyControl rKey => this[Key.R];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];

        /// <summary>Marks a key pressed for the next frame (called by the example host).</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;
        public KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>
        /// True only on the one frame a key was marked by Press. In Unity, isPressed stays true for
        /// as long as the key is held down.
        /// </summary>
        public bool isPressed => wasPressedThisFrame;
    }
}
