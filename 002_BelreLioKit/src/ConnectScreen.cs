/*
 * Drives the first connection screen as a small state machine over three panels, picking one mode
 * from whether an advanced choice was made and whether the host holds a key. Enter recomputes that
 * mode and starts a code activation only when the activation panel is revealed and open and the
 * game is playing. Every path that changes state ends in Refresh, which rewrites all texts,
 * visibility and status styles from the current fields. Host events feed back in: connection state
 * changes close or reopen the screen, string and preview changes repaint it, and turning on the
 * preview setting closes it. Activation and connect results come back as callbacks and task
 * continuations, which go through MainThread.Run before touching the UI.
 */
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using BelreLio.Kit.Core;

namespace BelreLio.Kit
{
    /// <summary>
    /// The first screen in three states: activation by code, connecting with a stored key
    /// and an advanced key form; plus a button for the preview mode.
    /// </summary>
    public sealed class ConnectScreen
    {
        private readonly KitHost _h;
        public readonly VisualElement Root;
        public readonly TextField KeyField;
        public readonly Label Status;
        public readonly Label CodeLabel;

        private readonly Label _title;
        private readonly VisualElement _activate;
        private readonly VisualElement _connectBox;
        private readonly VisualElement _advancedBox;
        private readonly Label _aIntro, _aStep1, _aUrl, _aStep2, _aStep3, _aWaiting, _aHint, _aWarn;
        private readonly Label _cStep1, _cStep2, _cStep3;
        private readonly VisualElement _aCode;
        private readonly Button _show, _connectKey, _connectName, _preview;
        private readonly Button _toAdvanced1, _toAdvanced2, _back;
        private readonly Button _aStart;

        /// <summary>
        /// Cancellation source of the activation in progress, or null when none runs;
        /// StopActivation cancels and disposes it, and a finished run clears it only if it is still
        /// the current one.
        /// </summary>
        private CancellationTokenSource _act;

        /// <summary>True once the advanced key form was chosen or activation turned out to be unavailable.</summary>
        private bool _advancedChosen;
        /// <summary>
        /// Set while a Submit connect is pending; it blocks a second Submit and turns the connect
        /// button into its disabled connecting label.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Whether the activation panel shows the code steps instead of the intro and start button;
        /// Enter forces it false in every mode except Activate.
        /// </summary>
        private bool _revealed;
        private string _error; // message key of the error being shown, or null

        public ConnectMode Mode { get; private set; }
        /// <summary>
        /// Reads Root's display style, so Enter can avoid starting an activation while the screen
        /// is hidden.
        /// </summary>
        public bool IsOpen => Root.style.display != DisplayStyle.None;

        public ConnectScreen(KitHost host, VisualElement parent)
        {
            _h = host;
            Root = KitText.E("kit-modal", "kit-connect");
            var box = KitText.E("kit-card");

            _title = KitText.L("", "kit-h1");

            // Default state: activation by code.
            _activate = KitText.E("kit-connect__activate", "connect-activate");
            _aIntro = KitText.L("");         _aIntro.name = "activate-intro";
            _aStart = new Button(RevealActivation) { name = "activate-start" };
            _aStart.AddToClassList("kit-btn");
            _aStart.AddToClassList("kit-btn--primary");
            _aWarn = KitText.L("", "kit-conn-status--bad"); _aWarn.name = "activate-warning";
            _aCode = KitText.E("kit-connect__code", "activate-code-box");
            _aStep1 = KitText.L("");
            _aUrl = new Label { name = "activate-url" }; _aUrl.AddToClassList("kit-h1");
            _aStep2 = KitText.L("");
            CodeLabel = KitText.L("", "kit-h1"); CodeLabel.name = "activate-code";
            _aStep3 = KitText.L("");
            _aWaiting = KitText.L("", "kit-help"); _aWaiting.name = "activate-waiting";
            _aHint = KitText.L("", "kit-conn-status--bad"); _aHint.name = "activate-hint";
            _toAdvanced1 = Link("connect-to-advanced1");
            foreach (var e in new VisualElement[] { _aStep1, _aUrl, _aStep2, CodeLabel, _aStep3, _aWaiting })
                _aCode.Add(e);
            foreach (var e in new VisualElement[] { _aIntro, _aStart, _aCode, _aHint, _aWarn, _toAdvanced1 })
                _activate.Add(e);

            _connectBox = KitText.E("kit-connect__username", "connect-username-box");
            _cStep1 = KitText.L("");
            _cStep2 = KitText.L("");
            _cStep3 = KitText.L("");
            _connectName = new Button(Submit) { name = "connect-button" };
            _connectName.AddToClassList("kit-btn");
            _connectName.AddToClassList("kit-btn--primary");
            _toAdvanced2 = Link("connect-to-advanced2");
            foreach (var e in new VisualElement[] { _cStep1, _cStep2, _connectName, _cStep3, _toAdvanced2 })
                _connectBox.Add(e);

            _advancedBox = KitText.E("kit-connect__advanced", "connect-advanced-box");
            var row = KitText.E("kit-field-row");
            KeyField = new TextField { name = "connect-key", isPasswordField = true, maxLength = 200 };
            _show = new Button(ToggleShow) { name = "connect-show" };
            _show.AddToClassList("kit-btn");
            _show.AddToClassList("kit-btn--ghost");
            _show.AddToClassList("kit-btn--small");
            row.Add(KeyField);
            row.Add(_show);
            // Hands the typed key to the host without waiting for a result; clearing _error lets
            // Status fall back to the connection state, which OnState keeps current.
            _connectKey = new Button(() => { _error = null; _h.Connect(KeyField.value); Refresh(); })
            { name = "connect-key-button" };
            _connectKey.AddToClassList("kit-btn");
            _connectKey.AddToClassList("kit-btn--primary");
            // Dropping the advanced choice lets Enter fall back to Connect or Activate, depending
            // on whether the host holds a key.
            _back = new Button(() => { _advancedChosen = false; Enter(); }) { name = "connect-back" };
            _back.AddToClassList("kit-btn");
            _back.AddToClassList("kit-btn--ghost");
            _back.AddToClassList("kit-btn--small");
            foreach (var e in new VisualElement[] { row, _connectKey, _back })
                _advancedBox.Add(e);

            _preview = new Button(PlayPreview) { name = "connect-preview" };
            _preview.AddToClassList("kit-btn");
            _preview.AddToClassList("kit-btn--ghost");

            Status = KitText.L("", "kit-conn-status"); Status.name = "connect-status";

            box.Add(_title);
            box.Add(_activate);
            box.Add(_connectBox);
            box.Add(_advancedBox);
            box.Add(_preview);
            box.Add(Status);
            Root.Add(box);
            parent.Add(Root);

            // New strings and preview changes only repaint, while connection state changes may
            // also close or reopen the screen.
            _h.Strings.Changed += Refresh;
            _h.OnStateChanged += OnState;
            _h.OnPreviewChanged += _ => Refresh();
            _h.Settings.Changed += k =>
            {
                // Only switching the preview setting on closes the screen; switching it off leaves
                // the screen as it is.
                if (k == "useVirtualViewers" && _h.Settings.Get<bool>("useVirtualViewers")) Close();
            };

            // Starts hidden, so the following Enter picks the mode but cannot start an activation
            // because IsOpen is false.
            KitText.Show(Root, false);
            Enter();
        }

        private Button Link(string name)
        {
            var b = new Button(OpenAdvanced) { name = name };
            b.AddToClassList("kit-btn");
            b.AddToClassList("kit-btn--ghost");
            b.AddToClassList("kit-btn--small");
            return b;
        }

        /// <summary>Open the picker: activation unless an advanced choice already applies.</summary>
        public void Open()
        {
            // Reopening shows the intro and start button again rather than requesting a new code
            // right away.
            _revealed = false;
            KitText.Show(Root, true);
            Enter();
        }

        /// <summary>Reveals the activation code and starts the activation.</summary>
        public void RevealActivation()
        {
            // Ignored while a key or the advanced form is in use, since those modes have no code
            // to show.
            if (Mode != ConnectMode.Activate) return;
            _revealed = true;
            _error = null;
            KitText.Show(Root, true);
            Enter();
        }

        public void Close()
        {
            KitText.Show(Root, false);
            // Hiding also cancels any pending activation, so its callbacks stop updating the code
            // and error.
            StopActivation();
        }

        public void OpenAdvanced()
        {
            // The choice persists across Enter calls until the back button clears it.
            _advancedChosen = true;
            _revealed = false;
            _error = null;
            KitText.Show(Root, true);
            Enter();
        }

        private void Enter()
        {
            // Any earlier activation is cancelled first, so a mode change never leaves an older
            // run attached to the screen.
            StopActivation();
            // An advanced choice wins, then a stored key gives Connect, otherwise Activate; with
            // no key and no choice, for example, the activation panel shows.
            Mode = _advancedChosen ? ConnectMode.Advanced : (_h.HasKey ? ConnectMode.Connect : ConnectMode.Activate);
            if (Mode != ConnectMode.Activate) _revealed = false;
            // Application.isPlaying keeps the network activation from running outside play mode.
            if (Mode == ConnectMode.Activate && _revealed && IsOpen && Application.isPlaying) StartActivation();
            Refresh();
        }

        private void StartActivation()
        {
            CodeLabel.text = "";
            // The local copy lets each callback check its own run's token, so answers from a
            // cancelled earlier run cannot overwrite the code or error of a newer one.
            var cts = _act = new CancellationTokenSource();
            _h.NewActivationClient().Activate(
                code => MainThread.Run(() => { if (!cts.IsCancellationRequested) { CodeLabel.text = code.Code; Refresh(); } }),
                cts.Token,
                token => MainThread.Run(() => _h.Activate(token)),
                problem => MainThread.Run(() =>
                {
                    if (cts.IsCancellationRequested) return;
                    // A null problem means the link answered again, so only a shown network
                    // message is cleared; any other error stays on screen.
                    string key = ActivationClient.MessageKey("network");
                    if (problem != null)
                    {
                        string mapped = ActivationClient.MessageKey(problem);
                        if (mapped != _error) { _error = mapped; Refresh(); }
                    }
                    else if (_error == key) { _error = null; Refresh(); }
                })).ContinueWith(t => MainThread.Run(() =>
                {
                    // Skips faulted, cancelled or superseded runs; comparing _act with cts also
                    // drops a run that finished after a newer one started.
                    if (cts.IsCancellationRequested || t.IsFaulted || t.IsCanceled || _act != cts) return;
                    _act = null;
                    var r = t.Result;
                    // A returned key means activation succeeded: the code step is hidden and Enter
                    // re-picks the mode from the host's key state; any other result leaves the
                    // panel unchanged.
                    if (!string.IsNullOrEmpty(r.Key))
                    {
                        _error = null; _revealed = false; Enter();
                    }
                    else if (r.Error == "noGameApi")
                    {
                        // Without game API access activation cannot work, so the screen moves to
                        // the advanced key form and keeps this message in Status.
                        _error = ActivationClient.MessageKey("noGameApi");
                        _advancedChosen = true; Enter();
                    }
                }));
        }

        private void StopActivation()
        {
            if (_act != null) { _act.Cancel(); _act.Dispose(); _act = null; }
            // Clearing the code also switches the waiting line back to its connecting text on the
            // next Refresh.
            CodeLabel.text = "";
        }

        public void Submit()
        {
            if (_busy) return;
            _busy = true;
            _error = null;
            Refresh();
            // Connects with the host's stored key; the continuation always releases _busy before
            // it looks at the result.
            _h.Connect().ContinueWith(t => MainThread.Run(() =>
            {
                _busy = false;
                // A faulted or cancelled task is reported as a network error, so Status still
                // shows a message.
                var r = (t.IsFaulted || t.IsCanceled) ? new ConnectResult { Error = "network" } : t.Result;
                if (!r.Ok)
                {
                    _error = ActivationClient.MessageKey(r.Error);
                    // Enter repaints by itself, hence the early return skips the trailing Refresh.
                    if (r.Error == "noGameApi") { _advancedChosen = true; Enter(); return; }
                }
                Refresh();
            }));
        }

        private void ToggleShow()
        {
            // Only flips masking; Refresh then swaps the button between its show and hide labels.
            KeyField.isPasswordField = !KeyField.isPasswordField;
            Refresh();
        }

        private void PlayPreview()
        {
            // Close is called here directly, in addition to any close triggered by the
            // Settings.Changed handler.
            _h.Settings.Set("useVirtualViewers", true);
            Close();
        }

        private void OnState(ConnState s)
        {
            // A successful connection clears any error and hides the screen.
            if (s == ConnState.Connected) { _error = null; Close(); }
            Refresh();
            // Refresh runs before Open, and Open re-enters the mode logic with _revealed false, so
            // a lost connection brings back the intro rather than an automatic activation.
            if (s == ConnState.BadKey || s == ConnState.Offline) Open();
        }

        public void Refresh()
        {
            // Only the panel matching Mode shows, and inside the activation panel _revealed swaps
            // the intro and start button for the code steps.
            KitText.Show(_activate, Mode == ConnectMode.Activate);
            KitText.Show(_aIntro, !_revealed);
            KitText.Show(_aStart, !_revealed);
            KitText.Show(_aCode, _revealed);
            _aIntro.text = KitText.NoUrl(_h.T("ui.activate.intro"));
            _aStart.text = _h.T("ui.activate.start");
            _aWarn.text = KitText.NoUrl(_h.T("ui.activate.noStream"));
            KitText.Show(_connectBox, Mode == ConnectMode.Connect);
            KitText.Show(_advancedBox, Mode == ConnectMode.Advanced);

            _title.text = _h.T(Mode == ConnectMode.Activate ? "ui.activate.title" : "ui.connect.title");

            _aStep1.text = KitText.NoUrl(_h.T("ui.activate.step1"));
            _aUrl.text = _h.T("ui.activate.url");
            _aStep2.text = KitText.NoUrl(_h.T("ui.activate.step2"));
            _aStep3.text = KitText.NoUrl(_h.T("ui.activate.step3"));
            // With CodeLabel empty the line reads ui.connect.connecting; once a code has arrived
            // it reads ui.activate.waiting.
            _aWaiting.text = CodeLabel.text.Length == 0 ? KitText.NoUrl(_h.T("ui.connect.connecting")) : KitText.NoUrl(_h.T("ui.activate.waiting"));
            _aHint.text = KitText.NoUrl(_h.T("ui.activate.hint"));
            _toAdvanced1.text = _toAdvanced2.text = _h.T("ui.connect.advanced");

            _cStep1.text = _h.T("ui.connect.step1");
            _cStep2.text = _h.T("ui.connect.step2");
            _cStep3.text = _h.T("ui.connect.step3");
            // While busy the button shows the connecting text and is disabled, matching the _busy
            // guard in Submit.
            _connectName.text = _h.T(_busy ? "ui.connect.connecting" : "ui.connect.button");
            _connectName.SetEnabled(!_busy);

            KeyField.label = _h.T("ui.connect.key");
            _show.text = _h.T(KeyField.isPasswordField ? "ui.connect.show" : "ui.connect.hide");
            _connectKey.text = _h.T("ui.connect.button");
            _back.text = _h.T("ui.connect.back");
            _preview.text = _h.T("ui.connect.preview");

            // Status takes a pending error message first, then the room name unless the state is
            // Offline, BadKey or Hidden, then the plain state text; for example, Connected
            // with room abc shows ui.connect.connectedAs filled with abc.
            var st = _h.State;
            string who = _h.ConnectedRoom;
            Status.text = KitText.NoUrl(_error != null ? _h.T(_error)
                : (who.Length > 0 && st != ConnState.Offline && st != ConnState.BadKey && st != ConnState.Hidden) ? _h.T("ui.connect.connectedAs", who) : _h.T("conn." + st));
            // The bad style marks an error or a failing state, while the ok style needs Connected
            // with no error; other states get neither.
            Status.EnableInClassList("kit-conn-status--bad", _error != null || st == ConnState.BadKey || st == ConnState.Offline || st == ConnState.Hidden);
            Status.EnableInClassList("kit-conn-status--ok", _error == null && st == ConnState.Connected);
        }
    }
}
