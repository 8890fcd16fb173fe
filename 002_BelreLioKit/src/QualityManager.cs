/*
 * Maps one of four quality levels onto URP shadow distance and MSAA, LOD bias, bloom and effect
 * caps, and applies the frame cap and window size from settings. Start applies all three settings
 * once. After that, the Settings Changed subscription made in OnEnable reapplies only the key that
 * changed. In automatic mode, Update feeds each unscaled frame time to AutoRule, and Apply runs
 * whenever the rule's level differs from Current. The first Apply that finds a URP asset saves its
 * shadow, MSAA and LOD values, and OnDestroy restores them in the editor.
 */
using System;
using BelreLio.Kit.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BelreLio.Kit
{
    /// <summary>
    /// One switch moves every piece that spends frame time: URP shadow
    /// distance / MSAA, LOD bias, FxDirector concurrency, bloom, and
    /// targetFrameRate. "auto" feeds frame times to AutoRule and follows the
    /// level it picks; a manual pick switches auto off. Reads quality / fpsCap /
    /// resolution from Settings and applies changes at runtime without a restart.
    /// </summary>
    [DefaultExecutionOrder(-600)]
    public sealed class QualityManager : MonoBehaviour
    {
        /// The one manager's handle for other code. Last awakened instance wins.
        public static QualityManager I { get; private set; }

        /// <summary>The per-level table. Index order = low→ultra = auto-rule
        /// index; "auto" has no row, it means "follow the rule".</summary>
        public static readonly Level[] Levels = new[]
        {
            new Level("low",     20f, 1, false,  40, 0.7f),
            new Level("med",     40f, 2, true,   80, 1f),
            new Level("high",    70f, 4, true,  160, 1.5f),
            new Level("ultra",  120f, 8, true,  300, 2f),
        };

        /// <summary>
        /// One row of the level table, holding the values Apply pushes to each setting.
        /// </summary>
        public readonly struct Level
        {
            public readonly string Name; public readonly float ShadowDistance;
            public readonly int Msaa; public readonly bool Bloom;
            public readonly int FxCap; public readonly float LodBias;
            public Level(string n, float sd, int msaa, bool bloom, int fx, float lod)
            { Name = n; ShadowDistance = sd; Msaa = msaa; Bloom = bloom; FxCap = fx; LodBias = lod; }
        }

        /// <summary>Current level index (0..3), or -1 before the first apply.</summary>
        public int Current { get; private set; } = -1;
        /// <summary>True while the level follows the automatic rule.</summary>
        public bool Auto { get; private set; }
        /// The automatic-level rule; autoStart is the level it starts from.
        public AutoQuality AutoRule { get; } = new AutoQuality(2);
        /// <summary>
        /// The level index AutoRule is reset to each time SetMode enters automatic mode; the rule's
        /// constructor receives its own starting value separately.
        /// </summary>
        public int autoStart = 2;

        /// <summary>
        /// Resolved in OnEnable; when it is null, ApplyAll falls back to automatic mode.
        /// </summary>
        private KitHost _host;
        /// <summary>
        /// Reread from the active pipeline on every Apply; it is null when that pipeline isn't URP,
        /// and then shadow and MSAA are left alone and OnDestroy restores nothing.
        /// </summary>
        private UniversalRenderPipelineAsset _urp;

        /// In the editor the first Apply records what we touched and OnDestroy
        /// restores it, so stopping Play mode doesn't leave Low applied to
        /// the project's URP asset on disk.
        private float _origShadow, _origLod;
        private int _origMsaa;
        /// <summary>
        /// Set once the originals are captured, so later Applies don't overwrite them with the
        /// kit's own values.
        /// </summary>
        private bool _saved;

        void Awake()
        {
            I = this;
        }

        void OnEnable()
        {
            // Prefers the shared KitHost handle and falls back to a KitHost on this GameObject.
            _host = KitHost.I != null ? KitHost.I : GetComponent<KitHost>();
            // OnDisable removes this same handler, so a disabled manager ignores setting changes.
            if (_host != null && _host.Settings != null) _host.Settings.Changed += OnSetting;
        }

        void Start()
        {
            // Applies quality, fpsCap and resolution once; later changes arrive through OnSetting
            // one key at a time.
            ApplyAll();
        }

        void OnDisable()
        {
            if (_host != null && _host.Settings != null) _host.Settings.Changed -= OnSetting;
        }

        void OnDestroy()
        {
            // Runs only in the editor and only if originals were captured; in a built player the
            // changed values stay.
            if (Application.isEditor && _saved && _urp != null)
            {
                _urp.shadowDistance = _origShadow;
                _urp.msaaSampleCount = _origMsaa;
                QualitySettings.lodBias = _origLod;
                // fpsCap stays: it's the kit's own Settings policy.
            }
            // The static handle must not outlive this exact instance.
            if (I == this) I = null;
        }

        /// <summary>
        /// When automatic, every frame's unscaledDeltaTime feeds the automatic rule.
        /// </summary>
        void Update()
        {
            // Unscaled time, so a paused or slowed timeScale doesn't read as a fast frame.
            if (Auto) Sample(Time.unscaledDeltaTime);
        }

        /// <summary>One automatic-level sample; no-op in manual mode.</summary>
        public void Sample(float dt)
        { if (!Auto) return; var l = AutoRule.Sample(dt); if (l != Current) Apply(l); }

        void OnSetting(string key)
        {
            // Other keys are ignored, and a change reapplies only its own key.
            if (key == "quality" || key == "fpsCap" || key == "resolution") ApplyAll(key);
        }

        // -- apply ------------------------------------------------------------

        /// <summary>
        /// Applies one (or all) of the three settings the manager owns: `quality`
        /// picks the level, `fpsCap` sets the frame cap, `resolution` asks for a
        /// window size. Without settings the manager runs in automatic mode.
        /// </summary>
        private void ApplyAll(string only = null)
        {
            var s = _host?.Settings;
            // With no host or no settings, the manager follows the automatic rule and leaves the
            // frame cap and window untouched.
            if (s == null) { SetMode("auto"); return; }
            if (only == null || only == "quality") SetMode(s.Get<string>("quality"));
            // Turning vSync off lets Unity honour targetFrameRate, which it otherwise ignores on
            // most platforms.
            if (only == null || only == "fpsCap") { QualitySettings.vSyncCount = 0; Application.targetFrameRate = s.Get<int>("fpsCap"); }
            // Skipped in the editor, so only a built player's window is resized.
            if (only == null || only == "resolution") { if (!Application.isEditor) ApplyResolution(s.Get<string>("resolution")); }
        }

        /// <summary>Picks automatic or a named level (the Settings dropdown).</summary>
        public void SetMode(string mode)
        {
            // Any name not in the table, including "auto", null or a misspelling, gives -1 and so
            // selects automatic mode.
            int idx = Array.FindIndex(Levels, l => l.Name == mode);
            Auto = idx < 0; // "auto" isn't in the table
            // Entering auto resets the rule to autoStart and applies whatever level the rule then
            // reports, without waiting for a sample.
            if (Auto) { AutoRule.Set(autoStart); Apply(AutoRule.Level); }
            else Apply(idx);
        }

        /// <summary>Applies level 0..3 to every knob.</summary>
        public void Apply(int level)
        {
            // Out-of-range input is clamped to the four rows: -1 applies low, and 7 applies ultra.
            level = Mathf.Clamp(level, 0, Levels.Length - 1);
            var L = Levels[level];
            Current = level;

            _urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (_urp != null)
            {
                if (!_saved)
                {
                    _origShadow = _urp.shadowDistance;
                    _origMsaa = _urp.msaaSampleCount;
                    _origLod = QualitySettings.lodBias;
                    _saved = true;
                }
                _urp.shadowDistance = L.ShadowDistance;
                _urp.msaaSampleCount = L.Msaa;
            }
            // LOD bias is set even when the pipeline isn't URP.
            QualitySettings.lodBias = L.LodBias;

            // PostFx and FxDirector are skipped when no instance exists, so they keep their own
            // values until an Apply runs while they exist.
            if (PostFx.I != null) PostFx.I.BloomOn = L.Bloom;
            if (FxDirector.I != null)
            {
                FxDirector.I.maxActive = L.FxCap;       // the policy's mid-show tier
                FxDirector.I.Budget.MaxActive = L.FxCap; // and the hard guard
            }
        }

        // -- resolution (Settings: applied at start, live on change) --

        /// A portrait size — "1080x1920" — taller than 92% of the screen is
        /// scaled down to fit, keeping its aspect; landscape sizes stay;
        /// unknown displays (0) don't clamp.
        public static Vector2Int FitWindow(int w, int h, int screenW, int screenH)
        {
            // Landscape or square sizes, and a screen height of zero or less, come back unchanged.
            if (h <= w || screenH <= 0) return new Vector2Int(w, h);
            var cap = screenH * 0.92f;
            if (h <= cap) return new Vector2Int(w, h);
            // For example, 1080x1920 on a 1080-high screen gives a cap of 993.6 and s ≈ 0.5175,
            // and flooring yields 558x993.
            var s = cap / h;
            return new Vector2Int(Mathf.FloorToInt(w * s), Mathf.FloorToInt(h * s));
        }

        static void ApplyResolution(string r)
        {
            // Expects "WxH"; null, any other shape or a non-numeric part returns without touching
            // the window.
            var p = (r ?? "").Split('x');
            if (p.Length != 2 || !int.TryParse(p[0], out var w) || !int.TryParse(p[1], out var h)) return;
            var mode = h > w ? FullScreenMode.Windowed : Screen.fullScreenMode; // exclusive + portrait spills
            // Clamped against the monitor's current resolution, not the window's.
            var fit = FitWindow(w, h, Screen.currentResolution.width, Screen.currentResolution.height);
            Screen.SetResolution(fit.x, fit.y, mode);
        }
    }
}
