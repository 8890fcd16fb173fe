/*
 * Sets up broadcast grading and chroma-key output for one camera. Awake builds a new profile with
 * bloom, saturation, vignette and ACES tonemapping and puts it on a global child volume. Start
 * turns on camera post-processing and applies the host's chromaKey setting, and OnSetting follows
 * that setting while the component is enabled. A green or transparent mode saves the camera's
 * clear flags, background, HDR and post-processing once, switches to a solid background, disables
 * the grading volume and hides every ChromaHide renderer. "none" restores the saved state.
 * GiftCatalogBoot fills the default gift catalog from a bundled text resource before the first
 * scene loads.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BelreLio.Kit {
    /// <summary>
    /// Broadcast grading, built in Awake as a fresh profile on a global volume.
    /// Also owns the green/transparent chroma modes: it saves the camera's clear flags,
    /// background colour, HDR and post-processing before a mode and restores them after.
    /// </summary>
    [DefaultExecutionOrder(-700)]
    public sealed class PostFx : MonoBehaviour {
        /// <summary>
        /// Set by the most recent Awake and cleared on destroy only if it still refers to this
        /// instance.
        /// </summary>
        public static PostFx I { get; private set; }

        [Tooltip("Camera to set up; null = Camera.main.")]
        public Camera targetCamera;
        /// <summary>
        /// Resolved on every use, so a new Camera.main is picked up on the next ApplyChroma.
        /// </summary>
        Camera Cam => targetCamera != null ? targetCamera : Camera.main;
        /// <summary>
        /// The camera whose state is saved. It can differ from Cam until ApplyChroma switches over.
        /// </summary>
        Camera _cam;
        public Volume Volume { get; private set; }
        public VolumeProfile Profile { get; private set; }
        public Bloom Bloom { get; private set; }

        // Camera state saved before a chroma mode and restored after.
        CameraClearFlags _flags;
        Color _bg;
        bool _hdr;
        bool _post;
        /// <summary>
        /// Marks that a snapshot is held. A later mode change, such as green to transparent, then
        /// keeps the original values instead of capturing already-changed ones.
        /// </summary>
        bool _saved;
        KitHost _host;

        /// <summary>
        /// The wish is stored so a value set before Awake is applied once Bloom exists.
        /// </summary>
        public bool BloomOn { get => _bloomWanted; set {
            _bloomWanted = value;
            if (Bloom != null) Bloom.active = value;
        } }
        bool _bloomWanted = true;
        /// <summary>
        /// Always one of "none", "green" or "transparent" after ApplyChroma normalises it.
        /// </summary>
        public string ChromaMode { get; private set; } = "none";
        // The green-screen background.
        public static readonly Color KeyGreen = new Color(0f, 1f, 0f, 1f);

        /// <summary>Builds a fresh grading profile.</summary>
        public static VolumeProfile BuildProfile() {
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = "BelreLioKit PostFx";
            // Add(true) marks every parameter of the component as overridden before the explicit
            // values are set.
            var bloom = p.Add<Bloom>(true);
            bloom.threshold.Override(1.1f);
            bloom.intensity.Override(0.8f);
            bloom.scatter.Override(0.7f);
            var ca = p.Add<ColorAdjustments>(true);
            ca.saturation.Override(15f);
            var vig = p.Add<Vignette>(true);
            vig.intensity.Override(0.2f);
            vig.smoothness.Override(0.4f);
            var toneMap = p.Add<Tonemapping>(true);
            toneMap.mode.Override(TonemappingMode.ACES);
            return p;
        }

        void Awake() {
            I = this;
            Profile = BuildProfile();
            Profile.TryGet(out Bloom bloom);
            Bloom = bloom;
            var vgo = new GameObject("BelreLioKit PostFx Volume");
            vgo.transform.SetParent(transform, false);
            Volume = vgo.AddComponent<Volume>();
            Volume.isGlobal = true;
            // Priority 10 outranks lower-priority volumes when the pipeline blends them.
            Volume.priority = 10f;
            Volume.sharedProfile = Profile;
            BloomOn = _bloomWanted; // the toggle set before this component woke
        }

        void OnEnable() {
            // Falls back to a KitHost on this object when no global instance is set yet.
            _host = KitHost.I != null ? KitHost.I : GetComponent<KitHost>();
            if (_host != null && _host.Settings != null) _host.Settings.Changed += OnSetting;
        }

        void Start() {
            SetupCamera();
            // Runs after SetupCamera, so a chroma mode captures the post-processing flag as
            // already forced on.
            ApplyChroma(_host != null && _host.Settings != null ? _host.Settings.Get<string>("chromaKey") : "none");
        }

        void OnDisable() {
            if (_host != null && _host.Settings != null) _host.Settings.Changed -= OnSetting;
        }

        void OnDestroy() {
            // Also shows every ChromaHide renderer again and re-enables the volume.
            ApplyChroma("none"); // hand the camera back
            if (Profile != null) Destroy(Profile);
            if (I == this) I = null;
        }

        /// <summary>
        /// _host is non-null here because the subscription in OnEnable required it.
        /// </summary>
        void OnSetting(string key) { if (key == "chromaKey") ApplyChroma(_host.Settings.Get<string>("chromaKey")); }

        void SetupCamera() {
            var cam = Cam;
            if (cam == null) return;
            var cad = cam.GetUniversalAdditionalCameraData();
            cad.renderPostProcessing = true;
        }

        public void ApplyChroma(string mode) {
            // Any other string, including null, becomes "none".
            mode = mode == "green" || mode == "transparent" ? mode : "none";
            var cam = Cam;
            // The old camera gets its saved state back before the new one is tracked, so its state
            // is captured fresh.
            if (cam != null && cam != _cam) { Restore(); _cam = cam; } // camera changed: hand the old one back first
            // The snapshot is taken only on the first non-"none" mode.
            if (_cam != null && !_saved && mode != "none") {
                var cad = _cam.GetUniversalAdditionalCameraData();
                _flags = _cam.clearFlags; _bg = _cam.backgroundColor; _hdr = _cam.allowHDR; _post = cad.renderPostProcessing;
                _saved = true;
            }
            ChromaMode = mode;
            // Hiding and the volume toggle happen even when no camera is found.
            ChromaHide.SetAll(mode != "none");
            if (Volume != null) Volume.enabled = mode == "none"; // no grading on an alpha/green stream
            if (_cam == null) return;
            if (mode == "none") { Restore(); return; }
            _cam.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Transparent clears to black with zero alpha.
            _cam.backgroundColor = mode == "green" ? KeyGreen : new Color(0, 0, 0, 0);
            // HDR stays off in transparent mode. In green mode it stays on only if the saved state
            // had it.
            _cam.allowHDR = mode == "green" && _hdr; // HDR only for green, and only if the camera had it
        }

        void Restore() {
            // With nothing saved, or the camera gone, only the flag is cleared.
            if (!_saved || _cam == null) { _saved = false; return; }
            _cam.clearFlags = _flags;
            _cam.backgroundColor = _bg;
            _cam.allowHDR = _hdr;
            _cam.GetUniversalAdditionalCameraData().renderPostProcessing = _post;
            _saved = false;
        }
    }

    /// <summary>
    /// Marks objects whose renderers the chroma modes hide.
    /// </summary>
    public sealed class ChromaHide : MonoBehaviour {
        /// <summary>
        /// Registry of enabled markers that SetAll walks.
        /// </summary>
        static readonly System.Collections.Generic.List<ChromaHide> All = new System.Collections.Generic.List<ChromaHide>();
        static bool _hidden;
        /// <summary>
        /// A newly enabled marker adopts the current hidden state at once.
        /// </summary>
        void OnEnable() { All.Add(this); Apply(_hidden); }
        /// <summary>
        /// A disabled marker always shows its renderers again, whatever the mode.
        /// </summary>
        void OnDisable() { All.Remove(this); Apply(false); }
        internal static void SetAll(bool hide) {
            _hidden = hide;
            foreach (var c in All) c.Apply(hide);
        }
        /// <summary>
        /// Sets enabled on every renderer below the marker, inactive ones included.
        /// </summary>
        void Apply(bool hide) { foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = !hide; }
    }

    /// <summary>
    /// Loads the bundled gift catalog snapshot into GiftCatalog.Default before the first scene loads.
    /// </summary>
    public static class GiftCatalogBoot {
        static bool _loaded;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void EnsureLoaded() {
            // Returns early only when a load succeeded and the catalog is non-empty. Otherwise it
            // reloads.
            if (_loaded && Core.GiftCatalog.Default.Count > 0) return;
            var snap = Resources.Load<TextAsset>("BelreLioKit/tiktok-gifts");
            // With no asset, the catalog is left unchanged and _loaded stays false, so a later
            // call tries again.
            if (snap == null) { UnityEngine.Debug.LogWarning("[BelreLioKit] tiktok-gifts snapshot missing from Resources"); return; }
            Core.GiftCatalog.Default = Core.GiftCatalog.Load(snap.text);
            _loaded = true;
        }
    }
}
