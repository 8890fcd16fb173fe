/*
 * Builds the connection page of the settings panel on demand and keeps its labels in step with the
 * host's connection events. Install registers Build with the panel and subscribes to state,
 * preview and connect-result events before the page exists, so both handlers first check whether
 * Build has run. The buttons reconnect, forget the credential and reopen the connect screen, or
 * open the screen's advanced view, using the host, panel and screen given to Install.
 */
using BelreLio.Kit.Core;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    /// <summary>
    /// The connection page of the settings panel: current status, the
    /// connected room, Reconnect, Change and Advanced. Change forgets the
    /// credential and reopens the connect screen; Advanced opens the connect
    /// screen's advanced view.
    /// </summary>
    public sealed class ConnectionPage
    {
        /// <summary>
        /// The key under which the page is registered with the panel.
        /// </summary>
        public const string Group = "connection";
        readonly KitHost _h;
        readonly ConnectScreen _screen;
        readonly SettingsPanel _panel;
        /// <summary>
        /// Null until Build runs; RefreshStatus and ShowResult treat a null label as "not built
        /// yet".
        /// </summary>
        Label _status, _result, _room;

        ConnectionPage(KitHost h, SettingsPanel panel, ConnectScreen screen)
        { _h = h; _panel = panel; _screen = screen; }

        public static ConnectionPage Install(KitHost h, SettingsPanel panel, ConnectScreen screen)
        {
            var page = new ConnectionPage(h, panel, screen);
            panel.AddPage(Group, "group.connection", page.Build);
            // These lambdas capture page, so the host's events keep it referenced for as long as
            // they hold the handlers.
            h.OnStateChanged += _ => page.RefreshStatus();
            h.OnPreviewChanged += _ => page.RefreshStatus();
            h.OnConnectResult += r => page.ShowResult(r);
            return page;
        }

        VisualElement Build()
        {
            var root = KitText.E("kit-connection", "connection-page");

            root.Add(KitText.L(_h.T("ui.conn.page.status"), "kit-setting-row__label"));
            _status = KitText.L("", "kit-conn-status");
            _status.name = "conn-page-status";
            root.Add(_status);
            // WHOSE channel this session speaks as — hidden until connected.
            _room = KitText.L("", "kit-conn-status");
            _room.name = "conn-page-room";
            root.Add(_room);

            var actions = KitText.E("kit-field-row");
            // Reconnect with the stored credential.
            actions.Add(Btn("conn-page-reconnect", "ui.conn.page.reconnect",
                () => _h.Connect()));
            // Forget runs before the screen reopens, so the connect screen is reached without the
            // stored credential.
            actions.Add(Btn("conn-page-reactivate", "ui.conn.page.reactivate", () =>
            {
                _h.Forget();
                _panel.Close();
                _screen.Open();
            }));
            actions.Add(Btn("conn-page-advanced", "ui.conn.page.advanced", () =>
            {
                _panel.Close();
                _screen.OpenAdvanced();
            }));
            root.Add(actions);

            _result = KitText.L("", "kit-conn-status");
            _result.name = "conn-page-result";
            root.Add(_result);

            // Fills the labels at once, because state events may have fired before the page was
            // built and were dropped then.
            RefreshStatus();
            return root;
        }

        Button Btn(string name, string key, System.Action click)
        {
            var b = new Button(click) { name = name };
            b.AddToClassList("kit-btn"); b.AddToClassList("kit-btn--ghost"); b.AddToClassList("kit-btn--small");
            b.text = _h.T(key);
            return b;
        }

        void RefreshStatus()
        {
            // Events that arrive before Build are dropped here; Build's own call catches up.
            if (_status == null) return;
            var room = _h.ConnectedRoom;
            // An empty room clears and hides the room line.
            _room.text = room.Length > 0 ? KitText.NoUrl(_h.T("ui.connect.connectedAs", room)) : "";
            KitText.Show(_room, room.Length > 0);
            var s = _h.State;
            // In preview mode an Idle state reads as "conn.Preview"; otherwise the key is "conn."
            // plus the state's name, for example "conn.Connected".
            _status.text = KitText.NoUrl(_h.T(_h.PreviewMode && s == ConnState.Idle ? "conn.Preview" : "conn." + s))
;
            // Connected gets the ok class; Offline, BadKey and NotOwned get the bad class; any
            // other state gets neither.
            _status.EnableInClassList("kit-conn-status--ok", s == ConnState.Connected);
            _status.EnableInClassList("kit-conn-status--bad",
                s == ConnState.Offline || s == ConnState.BadKey || s == ConnState.NotOwned);
        }

        void ShowResult(ConnectResult r)
        {
            if (_result == null) return; // results can arrive before the page is built
            RefreshStatus();
            // A success clears the previous error text; a failure shows the message for its error.
            _result.text = r.Ok ? "" : KitText.NoUrl(_h.T(ActivationClient.MessageKey(r.Error)));
            _result.EnableInClassList("kit-conn-status--bad", !r.Ok);
        }
    }
}
