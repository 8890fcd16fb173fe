/*
 * While the quality setting is auto, frame cost and the live fighter count are fed into a
 * QualitySteps counter. Whenever its step changes, the active URP asset is rewritten: SSAO goes
 * first, then cascades and shadow map size, then MSAA. A change of the quality key resets the step
 * and reapplies it. The first Apply records the asset's cascades, shadow map size and SSAO state,
 * and OnDestroy puts those three back. A fixed mode stops the per-frame stepping and applies step
 * 0 once.
 */
using System;
using BelreLio.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HoldTheGate
{
    /// <summary>
    /// Adaptive render quality: in auto mode, steps SSAO, shadow cascades, shadow map size and MSAA down under load.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class HtgQuality : MonoBehaviour
    {
        public static HtgQuality I { get; private set; }

        public QualitySteps Steps { get; } = new QualitySteps();
        public int Step => Steps.Step;
        public bool Auto { get; private set; }
        private KitHost _host;
        private UniversalRenderPipelineAsset _urp;
        private bool _saved;
        private bool _origSsao;
        private int _origCascades;
        private int _origShadowRes;
        /// <summary>
        /// -1 means nothing has been applied yet, so the first Sample always applies whatever step
        /// it gets.
        /// </summary>
        private int _applied = -1;
        private readonly FrameTiming[] _ft = new FrameTiming[1];
        private int _load = -1;
        private float _loadAt = -1f;

        public const float ShadowDistance = 100f;
        public const int HighLevel = 2;
        public static bool SsaoOn
        {
            get
            {
                ScriptableRendererFeature f = Ssao();
                return f == null || f.isActive;
            }
        }

        private void Awake() { I = this; }

        private void Start()
        {
            _host = KitHost.I;
            if (_host != null && _host.Settings != null) _host.Settings.Changed += OnSetting;
            ApplyMode();
        }

        private void OnDestroy()
        {
            if (_host != null && _host.Settings != null) _host.Settings.Changed -= OnSetting;
            Restore();
            if (I == this) I = null;
        }

        private void OnSetting(string key)
        {
            if (key == "quality") ApplyMode();
        }

        private void ApplyMode()
        {
            // Without a host or its settings the mode is auto, and an empty value counts as auto
            // too.
            string mode = _host != null && _host.Settings != null ? _host.Settings.Get<string>("quality") : "auto";
            Auto = mode == "auto" || string.IsNullOrEmpty(mode);
            QualityManager m = QualityManager.I;
            // Auto stepping starts from the HighLevel preset. If the manager is in its own auto
            // mode or on another level, it is first switched to level 2 by name.
            if (Auto && m != null && (m.Auto || m.Current != HighLevel)) m.SetMode(QualityManager.Levels[HighLevel].Name);
            Steps.Reset(0);
            // If Apply finds no URP asset, it returns before recording a step, so _applied stays
            // -1 and the next Sample tries again.
            _applied = -1;
            Apply(Auto ? Steps.Step : 0, mode);
        }

        private void Update()
        {
            if (!Auto) return;
            double budget = -1d;
            if (FrameTimingManager.IsFeatureEnabled())
            {
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, _ft) > 0)
                {
                    // The slower of CPU and GPU time is the frame's cost. FrameTiming reports
                    // milliseconds, so 16.7 ms becomes 0.0167 s. A zero or absent reading leaves
                    // -1.
                    double cost = Math.Max(_ft[0].cpuFrameTime, _ft[0].gpuFrameTime);
                    if (cost > 0) budget = cost / 1000d;
                }
            }
            //recount the live fighters four times a second
            if (Time.unscaledTime - _loadAt > 0.25f)
            {
                _loadAt = Time.unscaledTime;
                _load = CountFighters();
            }
            Sample(Time.unscaledDeltaTime, budget, _load);
        }

        private static int CountFighters()
        {
            Match m = HtgGame.I != null ? HtgGame.I.Match : null;
            if (m == null) return -1;
            int n = 0;
            foreach (Fighter u in m.Arena.Fighters) if (u.Alive) n++;
            return n;
        }

        /// <summary>
        /// Fold in one frame's cost without frame timings or load: tests drive the stepdown with this.
        /// </summary>
        public void Sample(float dt) => Sample(dt, -1d, -1);

        public void Sample(float dt, double work, int load)
        {
            if (!Auto) return;
            int step = Steps.Sample(dt, work, load);
            // Apply runs only when the step differs from the last one applied, so the asset is not
            // rewritten every frame.
            if (step != _applied) Apply(step, "auto");
        }

        private static ScriptableRendererFeature Ssao()
        {
            UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return null;
            // Returns the first SSAO feature across the asset's renderers, skipping empty entries.
            // The result is null without a URP asset or such a feature.
            foreach (ScriptableRendererData d in urp.rendererDataList)
            {
                if (d == null) continue;
                foreach (ScriptableRendererFeature f in d.rendererFeatures)
                    if (f is ScreenSpaceAmbientOcclusion) return f;
            }
            return null;
        }

        private void Apply(int step, string mode)
        {
            _urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (_urp == null) return;
            ScriptableRendererFeature ao = Ssao();
            // Originals are captured once, before anything is changed, so later steps and Restore
            // return to the asset's own values rather than to an earlier step's.
            if (!_saved)
            {
                _saved = true;
                _origCascades = _urp.shadowCascadeCount;
                _origShadowRes = _urp.mainLightShadowmapResolution;
                _origSsao = ao == null || ao.isActive;
            }
            _applied = step;
            // top is true in auto and in the high and ultra modes. Only these may keep SSAO and
            // have the shadow distance raised to at least 100 m; it is never lowered.
            bool top = Auto || mode == "high" || mode == "ultra";
            if (top && _urp.shadowDistance < ShadowDistance) _urp.shadowDistance = ShadowDistance;
            // SSAO stays on only at step 0, and only if it was on originally. From step 1 on, or
            // in other modes, it is switched off.
            if (ao != null) ao.SetActive(top ? step < 1 && _origSsao : false);
            bool cheap = step >= 2;
            // From step 2 the shadows are capped. An asset with 4 cascades and a 4096 map drops to
            // 2 and 2048, while one at 1 cascade keeps 1.
            _urp.shadowCascadeCount = cheap ? Mathf.Min(2, _origCascades) : _origCascades;
            _urp.mainLightShadowmapResolution = cheap ? Mathf.Min(2048, _origShadowRes) : _origShadowRes;
            //only when driven by the step: explicit modes keep their level and their cost
            if (Auto) _urp.msaaSampleCount = step >= 3 ? 2 : QualityManager.Levels[HighLevel].Msaa;
            Debug.Log(DiagnosticLine(mode, step));
            ReactionProbe.Report("quality", string.Format("{0} step {1}: ssao {2}, cascades {3}, shadow map {4}, msaa {5}, shadows {6:0} m",
                mode, step, ao != null && ao.isActive ? "on" : "off", _urp.shadowCascadeCount, _urp.mainLightShadowmapResolution, _urp.msaaSampleCount, _urp.shadowDistance));
        }

        /// <summary>
        /// One log line describing the graphics setup.
        /// </summary>
        public static string DiagnosticLine(string mode, int step)
        {
            UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            Camera cam = Camera.main != null ? Camera.main : (Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null);
            UniversalAdditionalCameraData ad = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
            int w = Screen.width, h = Screen.height;
            int msaaSupported = -1;
            try
            {
                // The query uses the screen size, at least 1 by 1, with a 24-bit depth buffer. If
                // it throws, msaaSupported stays -1 in the log line.
                msaaSupported = SystemInfo.GetRenderTextureSupportedMSAASampleCount(
                    new RenderTextureDescriptor(Mathf.Max(1, w), Mathf.Max(1, h), RenderTextureFormat.Default, 24));
            }
            catch (Exception) { }
            return "[HoldTheGate] graphics: api=" + SystemInfo.graphicsDeviceType + " gpu=" + SystemInfo.graphicsDeviceName
                + " res=" + w + "x" + h + (Screen.fullScreen ? " fullscreen" : " windowed")
                + " msaa=" + (urp != null ? urp.msaaSampleCount.ToString() : "none")
                + " msaaSupported=" + msaaSupported
                + " camAA=" + (ad != null ? ad.antialiasing.ToString() : "none")
                + " camMsaa=" + (cam != null ? (cam.allowMSAA ? "allowed" : "off") : "none")
                + " renderScale=" + (urp != null ? urp.renderScale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "none")
                + " quality=" + mode + " step=" + step + " ssao=" + (SsaoOn ? "on" : "off");
        }

        private void Restore()
        {
            // Clearing _saved after restoring makes a later Apply capture the originals afresh.
            if (!_saved || _urp == null) return;
            _urp.shadowCascadeCount = _origCascades;
            _urp.mainLightShadowmapResolution = _origShadowRes;
            ScriptableRendererFeature ao = Ssao();
            if (ao != null) ao.SetActive(_origSsao);
            _saved = false;
        }
    }
}
