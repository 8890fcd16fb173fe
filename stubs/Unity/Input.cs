// Stand-in for the Unity engine: the Input System's keyboard and mouse. A host presses keys with
// Keyboard.Press/Release/Tap and types text with Keyboard.Type; both take effect at the start of the
// next frame.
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
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public override string ToString() => "/" + device?.GetType().Name + "/" + name;
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> Controls = new List<InputControl>();
        /// <summary>
        /// Matches only the name of one of the device's own controls, ignoring case; Unity's method
        /// also resolves nested control paths.
        /// </summary>
        public T TryGetChildControl<T>(string path) where T : InputControl =>
            Controls.OfType<T>().FirstOrDefault(c => string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase));
        internal T Add<T>(T c, string name) where T : InputControl { c.name = name; c.device = this; Controls.Add(c); return c; }
    }

    public static class InputSystem
    {
        internal static readonly Observers<InputControl> AnyPress = new Observers<InputControl>();
        public static IObservable<InputControl> onAnyButtonPress => AnyPress;
    }

    internal sealed class Observers<T> : IObservable<T>
    {
        readonly List<IObserver<T>> _list = new List<IObserver<T>>();
        public IDisposable Subscribe(IObserver<T> o) { _list.Add(o); return new Unsub(() => _list.Remove(o)); }
        public void Raise(T v) { foreach (var o in _list.ToArray()) o.OnNext(v); }
        sealed class Unsub : IDisposable { readonly Action _a; public Unsub(Action a) { _a = a; } public void Dispose() => _a(); }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        readonly List<(Key key, bool down)> _queue = new List<(Key, bool)>();
        static Keyboard _current;
        /// <summary>
        /// Never null here: the first read builds a keyboard and hooks Apply to
        /// PlayerLoop.BeforeUpdate, whereas Unity gives null while no keyboard is present.
        /// </summary>
        public static Keyboard current
        {
            get
            {
                if (_current != null) return _current;
                _current = new Keyboard();
                PlayerLoop.BeforeUpdate += _current.Apply;
                return _current;
            }
        }

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = Add(new KeyControl { keyCode = k }, ControlName(k));
            shiftKey = Add(new KeyControl { Any = new[] { leftShiftKey, rightShiftKey } }, "shift");
            ctrlKey = Add(new KeyControl { Any = new[] { leftCtrlKey, rightCtrlKey } }, "ctrl");
            altKey = Add(new KeyControl { Any = new[] { leftAltKey, rightAltKey } }, "alt");
        }
        static string ControlName(Key k)
        {
            string s = k.ToString();
            if (k >= Key.Digit1 && k <= Key.Digit0) return s.Substring(5);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var c) ? c : null;
        public KeyControl shiftKey { get; }
        public KeyControl ctrlKey { get; }
        public KeyControl altKey { get; }
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];

        /// <summary>Holds a key down from the next frame.</summary>
        public void Press(Key k) { lock (_queue) _queue.Add((k, true)); }
        /// <summary>Lets a key go from the next frame.</summary>
        public void Release(Key k) { lock (_queue) _queue.Add((k, false)); }
        /// <summary>Presses a key for one frame.</summary>
        public void Tap(Key k) { Press(k); Release(k); }
        /// <summary>Types a character, as text input, in the next frame.</summary>
        public void Type(char c) { lock (_queue) _text.Append(c); }
        /// <summary>The characters typed this frame.</summary>
        internal string Typed { get; private set; } = "";
        /// <summary>
        /// Unity delivers typed characters through the Keyboard.onTextInput event; here they only
        /// land in the internal Typed string, for one frame.
        /// </summary>
        readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();

        void Apply()
        {
            List<(Key key, bool down)> q;
            lock (_queue) { q = _queue.ToList(); _queue.Clear(); Typed = _text.ToString(); _text.Clear(); }
            var released = new List<KeyControl>();
            foreach (var (key, down) in q)
            {
                var c = this[key];
                if (c == null) continue;
                // A release queued with its press lands one frame later, so the press is seen.
                if (!down) { if (c.PressFrame == Time.frameCount) released.Add(c); else c.Set(false); continue; }
                c.Set(true);
                // Only keyboard keys queued here raise onAnyButtonPress; in Unity, button presses
                // on other devices such as the mouse raise it too.
                InputSystem.AnyPress.Raise(c);
            }
            foreach (var c in released) Release(c.keyCode);
        }
    }

    public class Mouse : InputDevice
    {
        static Mouse _current;
        /// <summary>
        /// Never null, unlike Unity when no mouse is present; delta and scroll keep the last value
        /// passed to their public Set, which Unity's Vector2Control lacks, rather than resetting
        /// each frame.
        /// </summary>
        public static Mouse current => _current ??= new Mouse();
        Mouse()
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            scroll = Add(new Vector2Control(), "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
        }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        bool _pressed;
        internal int PressFrame = -1, ReleaseFrame = -1;
        internal KeyControl[] Any;
        public bool isPressed => Any != null ? Any.Any(k => k.isPressed) : _pressed;
        public bool wasPressedThisFrame => Any != null ? Any.Any(k => k.wasPressedThisFrame) : PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => Any != null ? Any.Any(k => k.wasReleasedThisFrame) : ReleaseFrame == Time.frameCount;
        public float ReadValue() => isPressed ? 1f : 0f;
        internal void Set(bool down)
        {
            if (down == _pressed) return;
            _pressed = down;
            if (down) PressFrame = Time.frameCount; else ReleaseFrame = Time.frameCount;
        }
    }
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
    public class Vector2Control : InputControl
    {
        Vector2 _v;
        public Vector2 ReadValue() => _v;
        public void Set(Vector2 v) => _v = v;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public static class Observable
    {
        /// <summary>Calls the action for the first value only, then unsubscribes.</summary>
        public static IDisposable CallOnce<T>(this IObservable<T> source, Action<T> action)
        {
            var o = new Once<T> { Action = action };
            o.Sub = source.Subscribe(o);
            return o.Sub;
        }
        sealed class Once<T> : IObserver<T>
        {
            public Action<T> Action; public IDisposable Sub; bool _done;
            public void OnNext(T v) { if (_done) return; _done = true; Sub?.Dispose(); Action(v); }
            public void OnError(Exception e) { }
            public void OnCompleted() { }
        }
    }
}
