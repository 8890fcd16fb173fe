/*
 * Builds the key-binding settings page, which holds a background-mode dropdown, one row per
 * bindable action with a button that captures the next keyboard press, and a reset button. Install
 * hands Build to the settings panel as a callback. Build keeps the pending capture handle and a
 * one-shot error message in locals shared by StopCapture, Arm and Render. Arm subscribes to the
 * next button press and re-arms on mouse, gamepad and lone-modifier presses. It binds the key name
 * with ctrl/alt/shift prefixes. Render rebuilds the whole page from Bindings, and it runs again on
 * binding or background-setting changes.
 */
using System;
using BelreLio.Kit.Core;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    public static class KeysPage
    {
        public const string Group = "keys";

        /// <summary>
        /// Static, so it is shared by every built page; it is set by Arm and cleared by StopCapture
        /// and by each press callback.
        /// </summary>
        public static bool Capturing { get; private set; }

        // Is the element actually visible (the host hides the settings panel
        // when it is closed)?
        private static bool Shown(UnityEngine.UIElements.VisualElement e)
        {
            // Walks from the element up through hierarchy.parent to the root; one ancestor with
            // resolved display None is enough to return false.
            while (e != null)
            {
                if (e.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None)
                    return false;
                e = e.hierarchy.parent;
            }
            return true;
        }

        public static void Install(KitHost h, SettingsPanel panel)
        {
            // Passes Build itself rather than its result, so no page content exists until the
            // panel invokes the callback.
            panel.AddPage(Group, "group.keys", () => Build(h));
        }

        private static UnityEngine.UIElements.VisualElement Build(KitHost h)
        {
            var root = KitText.E("kit-keys");
            // Each Build call gets its own capture and message, so two built pages do not share a
            // pending capture, though they share the static Capturing flag.
            System.IDisposable capture = null;
            string message = null;

            // Releases the pending key capture and clears the capturing flag.
            void StopCapture() { capture?.Dispose(); capture = null; Capturing = false; }

            UnityEngine.UIElements.VisualElement BackgroundRow()
            {
                var box = KitText.E("kit-keys__background", "keys-background-row");
                var modes = new System.Collections.Generic.List<string>
                    (KeyBindings.BackgroundModes);
                var cur = h.Settings.Get<string>("keys.background");
                // IndexOf gives -1 for a saved mode that is null or not in the list, and Max
                // clamps that to 0, so the dropdown then shows the first mode.
                var dd = new UnityEngine.UIElements.DropdownField(
                    h.T("set.keys.background"), modes, System.Math.Max(0, modes.IndexOf(cur)),
                    v => h.T("set.keys.background." + v),
                    v => h.T("set.keys.background." + v))
                { name = "keys-background" };
                dd.AddToClassList("kit-setting-row__control");
                // An ArgumentException from Set is swallowed here, so a rejected value does not
                // escape the UI callback.
                dd.RegisterValueChangedCallback(e =>
                { try { h.Settings.Set("keys.background", e.newValue); } catch (ArgumentException) { } });
                box.Add(dd);
                box.Add(KitText.L(h.T("set.keys.background.help"), "kit-help"));
                return box;
            }

            void Arm(string actionId)
            {
                // Disposing first means clicking a second key button replaces the earlier
                // subscription; only one capture is pending per page.
                StopCapture();
                Capturing = true;
                // CallOnce runs the callback for a single press, so every re-arm below needs a
                // fresh subscription.
                capture = UnityEngine.InputSystem.Utilities.Observable.CallOnce(
                    UnityEngine.InputSystem.InputSystem.onAnyButtonPress, ctrl =>
                    {
                        // Cleared before any branch, so a later StopCapture does not dispose a
                        // subscription that has already fired.
                        capture = null;
                        Capturing = false;
                        // Recorded for every press that reaches this callback, including the mouse
                        // and modifier presses that are then ignored.
                        LastCaptureFrame = UnityEngine.Time.frameCount;
                        if (!(ctrl is UnityEngine.InputSystem.Controls.KeyControl kc))
                        {    // mouse or gamepad pressed: keep waiting
                            Arm(actionId);
                            return;
                        }
                        var kb = kc.device as UnityEngine.InputSystem.Keyboard;
                        // A lone modifier re-arms, so holding Ctrl and Shift and then pressing K
                        // binds "ctrl+shift+" followed by the K control's name, because the prefix
                        // is read from live key state.
                        if (kc == kb?.shiftKey || kc == kb?.leftShiftKey ||
                            kc == kb?.rightShiftKey || kc == kb?.ctrlKey ||
                            kc == kb?.leftCtrlKey || kc == kb?.rightCtrlKey ||
                            kc == kb?.altKey || kc == kb?.leftAltKey ||
                            kc == kb?.rightAltKey)
                        { // held down a modifier by itself: keep waiting
                            Arm(actionId);    // for the actual key
                            return;
                        }
                        if (kc.keyCode == UnityEngine.InputSystem.Key.Escape)
                        {
                            // Render also stops the capture and restores the button's key text.
                            Render();        // ESC cancels without binding
                            return;
                        }
                        var name = kc.name;
                        var prefix = (kb.ctrlKey.isPressed ? "ctrl+" : "") +
                                     (kb.altKey.isPressed ? "alt+" : "") +
                                     (kb.shiftKey.isPressed ? "shift+" : "");
                        // On success nothing is redrawn here; redrawing is left to the
                        // Bindings.Changed handler registered below. A rejected key stores a
                        // message for the next Render.
                        try { h.Bindings.Bind(actionId, prefix + name); }
                        catch (ArgumentException)
                        {
                            message = "ui.keys.unsupported";
                            Render();
                        }
                    });
            }

            void Render()
            {
                // Every rebuild drops a pending capture, since the button it belonged to is
                // discarded.
                StopCapture();
                root.Clear();
                root.Add(KitText.L(h.T("ui.keys.hint"), "kit-help"));
                if (message != null)
                {
                    root.Add(KitText.L(h.T(message), "kit-conn-status--bad"));
                    // Cleared once shown, so the error appears on this render only.
                    message = null;
                }
                root.Add(BackgroundRow());
                var b = h.Bindings;
                // With no actions, the page shows the hint, the background row, this label and the
                // reset button.
                if (b.Actions.Count == 0)
                    root.Add(KitText.L(h.T("ui.keys.none")));
                foreach (var a in b.Actions)
                {
                    var id = a.Id;
                    var row = KitText.E("kit-field-row", "keyrow-" + id);
                    row.AddToClassList("kit-keyrow");
                    bool conflict = b.InConflict(id);
                    row.EnableInClassList("kit-keyrow--conflict", conflict);
                    if (conflict)
                    {
                        row.tooltip = h.T("ui.keys.conflict");
                        // The inline tint takes precedence over any stylesheet background on the
                        // row.
                        row.style.backgroundColor = new UnityEngine.Color(0.9f, 0.2f, 0.25f, 0.28f);
                    }
                    var label = KitText.L(h.T(a.LabelKey));
                    label.style.flexGrow = 1;
                    string key = b.KeyOf(id);
                    // Declared before assignment so the clicked lambda can refer to its own
                    // button.
                    UnityEngine.UIElements.Button btn = null;
                    btn = new UnityEngine.UIElements.Button()
                    { text = key.Length == 0 ? h.T("ui.keys.unbound") : key, name = "key-" + id };
                    btn.AddToClassList("kit-btn");
                    btn.AddToClassList("kit-btn--ghost");
                    btn.AddToClassList("kit-btn--small");
                    btn.clicked += () =>
                    {
                        // This prompt text stays until a Render rebuilds the row.
                        btn.text = h.T("ui.settings.pressKey");
                        Arm(id);
                    };
                    row.Add(label);
                    row.Add(btn);
                    root.Add(row);
                }
                // Reset does not call Render; the page refreshes through the Changed subscription.
                var reset = new UnityEngine.UIElements.Button(() => { b.ResetAll(); })
                { text = h.T("ui.keys.reset"), name = "keys-reset" };
                reset.AddToClassList("kit-btn");
                reset.AddToClassList("kit-btn--ghost");
                reset.AddToClassList("kit-btn--small");
                root.Add(reset);
            }

            void OnSetting(string k)
            { if (k == "keys.background") Render(); }

            h.Bindings.Changed += Render;
            h.Settings.Changed += OnSetting;
            // Detaching unsubscribes both handlers, so a removed page stops rebuilding, and it
            // cancels any pending capture.
            root.RegisterCallback<UnityEngine.UIElements.DetachFromPanelEvent>(_ =>
            { StopCapture(); h.Bindings.Changed -= Render; h.Settings.Changed -= OnSetting; });
            // The host closes the settings panel without module knowledge:
            // notice that and release the capture then, or the press awaits
            // forever.
            root.schedule.Execute(() =>
            {
                // Polled every 100 ms. It acts only while a capture is pending and some ancestor
                // has display None.
                if (capture != null && !Shown(root))
                {
                    StopCapture();
                    Render();
                }
            }).Every(100);
            Render();
            return root;
        }

        // frame of the last captured press
        public static int LastCaptureFrame { get; private set; } = -1;
    }
}
