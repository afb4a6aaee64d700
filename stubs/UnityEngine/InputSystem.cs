// Stand-in for UnityEngine.InputSystem (Keyboard.current[Key]); driven by Engine.Press/Release through the legacy KeyCode state.
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Key states come from the legacy KeyCode sets, matched by key name; a key with no same-named
    /// KeyCode never reads as pressed, unlike Unity.
    /// </summary>
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public Controls.KeyControl this[Key key] => new(key);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly KeyCode _code;
        internal KeyControl(Key key)
        {
            var n = key.ToString().Replace("Ctrl", "Control").Replace("Digit", "Alpha");
            if (key == Key.Enter) n = nameof(KeyCode.Return);
            _code = Enum.TryParse<KeyCode>(n, out var c) ? c : KeyCode.None;
        }
        public bool isPressed => _code != KeyCode.None && Input._held.Contains(_code);
        public bool wasPressedThisFrame => _code != KeyCode.None && Input._down.Contains(_code);
    }
}
