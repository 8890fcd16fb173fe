/*
 * Turns key presses into action ids. Each frame it walks the host's key bindings and raises Fired
 * for every action whose bound key went down this frame with exactly its modifiers held, so "1"
 * and "shift+1" never both fire. Keys are ignored while a text field has focus or the keys page
 * is capturing a binding (including the press that ended the capture). When the window is not
 * focused, KeyBindings.AcceptBackground decides by the background mode; presses read through the
 * Input System are never injected.
 */
using System;
using BelreLio.Kit.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    public sealed class Hotkeys : MonoBehaviour
    {
        /// <summary>Raised once per pressed binding with its action id.</summary>
        public event Action<string> Fired;

        KitHost _host;

        void Awake() => _host = GetComponent<KitHost>();

        /// <summary>True while a text field of any document holds keyboard focus.</summary>
        public static bool TextFieldFocused()
        {
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                for (var e = doc.rootVisualElement?.panel?.focusController?.focusedElement as VisualElement; e != null; e = e.parent)
                    if (e is TextField) return true;
            return false;
        }

        void Update()
        {
            var kb = Keyboard.current;
            var b = _host != null ? _host.Bindings : null;
            if (kb == null || b == null || KeysPage.Capturing || KeysPage.LastCaptureFrame == Time.frameCount || TextFieldFocused()) return;
            if (!Application.isFocused && !KeyBindings.AcceptBackground(_host.Settings.Get<string>(KeyBindings.BackgroundKey), false)) return;
            int held = (kb.shiftKey.isPressed ? KeyBindings.Shift : 0) | (kb.ctrlKey.isPressed ? KeyBindings.Ctrl : 0) | (kb.altKey.isPressed ? KeyBindings.Alt : 0);
            foreach (var a in b.Actions)
            {
                if (!KeyBindings.TryParse(b.KeyOf(a.Id), out int mods, out string name) || name.Length == 0 || mods != held) continue;
                var c = kb.TryGetChildControl<KeyControl>(name);
                if (c != null && c.wasPressedThisFrame) Fired?.Invoke(a.Id);
            }
        }
    }
}
