/*
 * Binds the game's action ids to default keys on the shared host and turns each fired hotkey into
 * a call on the game, the camera or the settings dialog. Init runs from Start and again from Run;
 * it finds the host, registers the bindings and subscribes to hotkey events. OnFired drops ids
 * that the free camera owns and passes the rest to Run, which dispatches by id prefix. Match reset
 * needs two presses within ResetWindow, timed by Clock.
 */
using BelreLio.Kit;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// The game's actions, registered on the host's key bindings. They cover the spawn keys per side and level, the free-play streamer actions, the camera, match start, pause and reset, and the settings dialog.
    /// Every key can be rebound in the Settings dialog.
    /// </summary>
    public sealed class HtgActions : MonoBehaviour
    {
        /// <summary>
        /// For example, Spawn(Side.Hades, 3) gives "spawn.hades.3"; any side other than Olympus is
        /// written as hades.
        /// </summary>
        public static string Spawn(Side side, int level) => $"spawn.{(side == Side.Olympus ? "olympus" : "hades")}.{level}";
        /// <summary>Free-play streamer action: <c>free.&lt;kind&gt;.&lt;side&gt;</c>, <c>kind</c> is bolt / favor / heal.</summary>
        public static string FreeKey(string kind, Side side) => "free." + kind + "." + (side == Side.Olympus ? "olympus" : "hades");
        public static readonly string[] CamActions = CameraRig.ActionIds;
        /// <summary>Default keys for <see cref="CamActions"/>, in the same order.</summary>
        static readonly string[] CamDefaults = { "f5", "f6", "f7", "f8", "f9", "f10" };

        public const float ResetWindow = 1f;

        /// <summary>
        /// Unscaled time, so the reset window is timed the same whatever the time scale; it can be
        /// replaced with another clock.
        /// </summary>
        public System.Func<float> Clock = () => Time.unscaledTime;
        /// <summary>
        /// Far in the past, so the first press can never be taken for a second one.
        /// </summary>
        float _resetAt = -100f;
        KitHost _host;
        HtgGame _game;
        CameraRig _rig;

        void Start() => Init();

        void Init()
        {
            // Init can run many times; once a host is found it does nothing, and until then each
            // call looks again.
            if (_host != null) return;
            _host = KitHost.I;
            if (_host == null) return;
            _host.Init();
            Register(_host);
            if (_host.Hotkeys != null) _host.Hotkeys.Fired += OnFired;
        }

        void OnDestroy()
        {
            if (_host != null && _host.Hotkeys != null) _host.Hotkeys.Fired -= OnFired;
        }

        /// <summary>Registers every action with its default key.</summary>
        public static void Register(KitHost h)
        {
            var b = h.Bindings;
            // Levels 1 to 7: the digit alone for Olympus, shift and the digit for Hades.
            for (int i = 1; i <= Roster.Levels; i++)
            {
                b.Register(Spawn(Side.Olympus, i), $"act.spawn.olympus.{i}", i.ToString());
                b.Register(Spawn(Side.Hades, i), $"act.spawn.hades.{i}", "shift+" + i);
            }
            // Three streamer actions per side: z/c/b for Olympus, x/v/n for Hades.
            string[] kinds = { "bolt", "favor", "heal" };
            string[] olympus = { "z", "c", "b" }, hades = { "x", "v", "n" };
            for (int i = 0; i < kinds.Length; i++)
            {
                b.Register(FreeKey(kinds[i], Side.Olympus), "act.free." + kinds[i] + ".olympus", olympus[i]);
                b.Register(FreeKey(kinds[i], Side.Hades), "act.free." + kinds[i] + ".hades", hades[i]);
            }
            // Camera actions, rebindable like every other action.
            for (int i = 0; i < CamActions.Length; i++) b.Register(CamActions[i], "act." + CamActions[i], CamDefaults[i]);
            // Free-camera actions, default-bound so the dialog lists them and they can be rebound.
            for (int i = 0; i < CameraRig.FreeActionIds.Length; i++) b.Register(CameraRig.FreeActionIds[i], "act." + CameraRig.FreeActionIds[i], CameraRig.FreeDefaults[i]);
            b.Register("match.start", "act.match.start", "space");
            b.Register("match.pause", "act.match.pause", "p");
            b.Register("match.reset", "act.match.reset", "r");
            b.Register("ui.settings", "act.ui.settings", "f1");
        }

        void OnFired(string id)
        {
            if (FreeKeyOwnsIt(id)) return;
            Run(id);
        }

        /// <summary>While the free camera is on, an action whose key is also bound to a free-camera action belongs to the camera and does not fire here.</summary>
        bool FreeKeyOwnsIt(string id)
        {
            // Free-camera ids are never run from here.
            if (id.StartsWith("cam.free.", System.StringComparison.Ordinal)) return true;
            var rig = CameraRig.Active;
            // Outside the free camera, and for spawn keys at any time, nothing is held back.
            if (rig == null || !rig.InFree || id.StartsWith("spawn.", System.StringComparison.Ordinal) || _host == null) return false;
            // The bound key decides, whatever it is.
            var key = _host.Bindings.KeyOf(id);
            // An unbound action shares no key, so it runs.
            if (key.Length == 0) return false;
            foreach (var free in CameraRig.FreeActionIds) if (_host.Bindings.KeyOf(free) == key) return true;
            return false;
        }

        /// <summary>Runs an action by id, for a hotkey and for the tests. True when the game did something.</summary>
        public bool Run(string id)
        {
            // Calling Init here lets Run work even before Start has run.
            Init();
            if (_host == null || string.IsNullOrEmpty(id)) return false;
            _game = _game != null ? _game : HtgGame.I;
            if (id == "ui.settings")
            {
                // Settings do not toggle while the Connect dialog is open.
                if (KitUi.I == null || KitUi.I.Connect.IsOpen) return false;
                KitUi.I.Settings.Toggle();
                return true;
            }
            // The camera owns these; they need no match.
            if (id.StartsWith("cam.", System.StringComparison.Ordinal))
            {
                // The first rig found is kept for later calls.
                if (_rig == null) _rig = Object.FindFirstObjectByType<CameraRig>();
                return _rig != null && _rig.Do(id);
            }
            if (_game == null) return false;
            if (id == "match.start") return _game.PressSpace();
            if (id == "match.pause") return _game.TogglePause();
            if (id == "match.reset") return Reset();
            if (id.StartsWith("spawn.", System.StringComparison.Ordinal))
            {
                var p = id.Split('.');
                // "spawn.olympus.4" splits into three parts and summons level 4 for Olympus; a
                // non-numeric level returns false, and an unknown side string reaches Summon as
                // Side.None.
                return p.Length == 3 && int.TryParse(p[2], out var level) && _game.Summon(SideOf(p[1]), level);
            }
            // Free play: the streamer's hotkeys, one press is one order for that side.
            if (id.StartsWith("free.", System.StringComparison.Ordinal))
            {
                var p = id.Split('.');
                // An id with a wrong part count, or no inner game, does nothing; an unknown kind
                // falls through to the false at the end.
                if (p.Length != 3 || _game.Game == null) return false;
                var side = SideOf(p[2]);
                switch (p[1])
                {
                    case "bolt": return _game.Game.StreamerBolt(side);
                    case "favor": return _game.Game.StreamerFavor(side);
                    case "heal": return _game.Game.StreamerHeal(side);
                }
            }
            return false;
        }

        static Side SideOf(string s) => s == "olympus" ? Side.Olympus : s == "hades" ? Side.Hades : Side.None;

        /// <summary>Two presses within <see cref="ResetWindow"/> start a new match; the first press shows a confirmation toast.</summary>
        bool Reset()
        {
            // Before a match has started, reset does nothing and arms no second press.
            if (!_game.Started) return false;
            var now = Clock();
            // With presses at 10.0 and 10.8 s the gap is 0.8, within the 1 s window, so the match
            // resets and the timer is cleared; a second press at 11.5 s instead starts a new
            // window.
            if (now - _resetAt <= ResetWindow) { _resetAt = -100; return _game.ResetMatch(); }
            _resetAt = now;
            // The toast names the key currently bound to reset, so it matches after rebinding.
            if (KitUi.I != null)
                KitUi.I.Hud.Toast(_host.T("toast.resetConfirm", GuideOverlay.KeyName(_host.Bindings.KeyOf("match.reset"))), null);
            return false;
        }
    }
}
