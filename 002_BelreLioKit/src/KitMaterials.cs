/*
 * Builds the kit's stylised materials in code. These are Toon materials that sample a generated
 * three-band ramp, an outline material placed after them, and particle materials cached per
 * texture and blend choice. ApplyToon converts every non-particle renderer under a root by reading
 * each source material's colour and texture from whichever known property name it carries. It then
 * replaces that renderer's materials with Toon copies plus one shared outline. Every texture is
 * generated on first use into a static field with DontSave flags, and the lazy getters rebuild any
 * texture Unity has destroyed. Shaders are looked up by name, and a missing one is logged rather
 * than thrown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelreLio.Kit {
    /// <summary>
    /// The Toon look: materials on the BelreLioKit/Toon shader plus a trailing
    /// BelreLioKit/Outline material, and shared particle materials on procedural textures.
    /// </summary>
    public static class KitMaterials {
        public const string ToonShader = "BelreLioKit/Toon";
        public const string OutlineShader = "BelreLioKit/Outline";
        public const string ParticleShader = "BelreLioKit/Particle";
        public static readonly Color DefaultOutlineColor = new Color32(0x2a, 0x1e, 0x14, 0xff);

        /// <summary>
        /// These defaults are passed unchanged into the outline material's _Width,
        /// _OutlineFadeStart and _OutlineFadeEnd.
        /// </summary>
        public const float DefaultOutlineWidth = 1.25f;
        public const float DefaultFadeStart = 25f;
        public const float DefaultFadeEnd = 70f;

        public static Shader Find(string name) {
            var shader = Shader.Find(name);
            // Logs and returns null instead of throwing, leaving the null to the caller.
            if (shader == null) Debug.LogError($"[BelreLioKit] shader '{name}' missing (Resources/BelreLioKit/Shaders)");
            return shader;
        }

        /// <summary>
        /// The Unity object truth test treats a destroyed texture as missing, so Ramp3 rebuilds the
        /// ramp after destruction.
        /// </summary>
        static Texture2D _ramp;
        /// <summary>Three-band ramp texture, bound as _Ramp on Toon materials.</summary>
        public static Texture2D Ramp3 => _ramp ? _ramp : (_ramp = MakeRamp());

        /// <summary>Returns a material that binds the Toon shader as its sole base shader.</summary>
        public static Material Toon(Color c, Texture tex = null) {
            // A new material on every call, owned by the caller. Only the ramp texture is shared
            // between Toon materials.
            var m = new Material(Find(ToonShader)) { name = "Kit Toon" };
            m.SetColor("_BaseColor", c);
            if (tex != null) m.SetTexture("_BaseMap", tex);
            m.SetTexture("_Ramp", Ramp3);
            return m;
        }

        /// <summary>Returns a new outline material.</summary>
        public static Material Outline(Color c, float widthPx = DefaultOutlineWidth, float fadeStart = DefaultFadeStart, float fadeEnd = DefaultFadeEnd) {
            // Also new on every call. ApplyToon makes one per root and shares it across that
            // root's renderers.
            var m = new Material(Find(OutlineShader)) { name = "Kit Outline" };
            m.SetColor("_OutlineColor", c);
            m.SetFloat("_Width", widthPx);
            m.SetFloat("_OutlineFadeStart", fadeStart);
            m.SetFloat("_OutlineFadeEnd", fadeEnd);
            return m;
        }

        /// <summary>Replace every renderer's materials under a character with Toon materials plus the outline.</summary>
        public static void ApplyToon(GameObject root) => ApplyToon(root, DefaultOutlineColor);

        /// <summary>Apply the Toon scheme with an explicit outline colour.</summary>
        public static void ApplyToon(GameObject root, Color outline, float widthPx = DefaultOutlineWidth) {
            var outlineMat = Outline(outline, widthPx);
            // The true argument includes inactive children, so hidden parts of a character are
            // converted too.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) {
                if (r is ParticleSystemRenderer) continue; // particles render with the Particle look
                // Reads and writes sharedMaterials, so Unity makes no per-renderer material
                // instances along the way.
                var mats = r.sharedMaterials;
                var outMats = new List<Material>();
                foreach (var src in mats) {
                    // Empty slots stay empty, so each material keeps its submesh.
                    if (src == null) { outMats.Add(null); continue; }
                    // Names are tried in order, and the first property present wins. White is used
                    // when none exists.
                    var color = Prop(src, Color.white, "_BaseColor", "baseColorFactor", "_Color");
                    var tex = TexProp(src, "_BaseMap", "baseColorTexture", "_MainTex");
                    outMats.Add(Toon(color, tex));
                }
                // Appended after every Toon material. Unity draws a material beyond the submesh
                // count over the last submesh again.
                outMats.Add(outlineMat); // outline last
                r.sharedMaterials = outMats.ToArray();
            }
        }

        static Color Prop(Material m, Color fallback, params string[] names) {
            foreach (var n in names) if (m.HasProperty(n)) return m.GetColor(n);
            return fallback;
        }
        static Texture TexProp(Material m, params string[] names) {
            // Unlike Prop, a property that exists but has no texture assigned falls through to the
            // next name.
            foreach (var n in names) if (m.HasProperty(n) && m.GetTexture(n) != null) return m.GetTexture(n);
            return null;
        }

        /// <summary>Write _Hue/_Sat/_Val on every Toon material under an object.</summary>
        public static void SetHsv(GameObject root, float hueDegrees, float saturation = 1f, float value = 1f) {
            // Only materials whose shader name equals ToonShader are touched. Because these are
            // shared materials, every renderer using them changes too.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.shader != null && m.shader.name == ToonShader) {
                        m.SetFloat("_Hue", hueDegrees);
                        m.SetFloat("_Sat", saturation);
                        m.SetFloat("_Val", value);
                    }
        }

        // Particle looks: one shared additive or alpha-blended material per texture.
        readonly static Dictionary<string, Material> _particles = new Dictionary<string, Material>();

        public enum Tex { Dot, Ring, Streak }

        /// <summary>Returns a shared particle material for the named look.</summary>
        public static Material Particle(Tex tex, bool additive = true) {
            // The key is the enum name plus "+" for additive or "a" for alpha-blended. Example:
            // Ring additive gives "Ring+".
            var key = tex + (additive ? "+" : "a");
            // A cached material that was destroyed fails the null test and is rebuilt under the
            // same key.
            if (_particles.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Find(ParticleShader)) { name = "Kit Particle " + key };
            m.SetTexture("_MainTex", tex == Tex.Streak ? Streak : tex == Tex.Ring ? Ring : (Texture)Dot);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            // Additive blends SrcAlpha with One, and alpha-blended blends SrcAlpha with
            // OneMinusSrcAlpha.
            m.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            m.SetFloat("_Boost", additive ? 2.2f : 1f);
            return _particles[key] = m;
        }

        // Procedural RGBA32 look textures (no assets).
        static Texture2D _dot;
        /// <summary>
        /// Alpha falls from 1 at the centre to 0 at radius 1 with exponent 2.2. RGB stays white so
        /// colour comes from the particle.
        /// </summary>
        static Texture2D Dot => _dot ? _dot : (_dot = Radial("Kit Dot", r => Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f)));

        static Texture2D _ring;
        /// <summary>
        /// Alpha peaks at radius 0.8 and falls linearly to zero at 0.64 and 0.96.
        /// </summary>
        static Texture2D Ring => _ring ? _ring : (_ring = Radial("Kit Ring", r => Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.16f)));

        static Texture2D _streak;
        static Texture2D Streak => _streak ? _streak : (_streak = MakeStreak());

        /// <summary>
        /// Evaluates f on the distance from the texture centre in [-1, 1] coordinates. Corners
        /// reach about 1.41, where both curves are zero.
        /// </summary>
        static Texture2D Radial(string name, System.Func<float, float> f) {
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color32[N * N];
            for (var y = 0; y < N; y++)
                for (var x = 0; x < N; x++) {
                    // Samples pixel centres. Example: x = 0 maps to about -0.984 and x = 63 to
                    // about 0.984.
                    var dx = (x + 0.5f) / N * 2f - 1f; var dy = (y + 0.5f) / N * 2f - 1f;
                    // Clamping before the byte cast keeps the value within 0–255.
                    var a = (byte)(255f * Mathf.Clamp01(f(Mathf.Sqrt(dx * dx + dy * dy))));
                    px[y * N + x] = new Color32(255, 255, 255, a);
                }
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the
            // pixels are no longer readable.
            t.SetPixels32(px); t.Apply(false, true); return t;
        }

        static Texture2D MakeStreak() {
            const int W = 32, H = 128;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Kit Streak", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color32[W * H];
            for (var y = 0; y < H; y++)
                for (var x = 0; x < W; x++) {
                    var across = Mathf.Abs((x + 0.5f) / W * 2f - 1f);              // 0 at core
                    var along = Mathf.Abs((y + 0.5f) / H * 2f - 1f);               // 0 at center
                    // Tight bright core across, swell along: a flying streak, not a bar.
                    var a = Mathf.Pow(Mathf.Clamp01(1f - across), 2f) * Mathf.Clamp01((1f - along) * 3f);
                    px[y * W + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            t.SetPixels32(px); t.Apply(false, true); return t;
        }

        static Texture2D MakeRamp() {
            const int W = 64;
            var t = new Texture2D(W, 1, TextureFormat.RGBA32, false) { name = "Kit Ramp3", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            var px = new Color32[W];
            // Three bands: dark / mid / lit.
            for (var i = 0; i < W; i++) {
                var v = i / (float)(W - 1);
                // Example: pixel 26 (v ≈ 0.413) is 0 and pixel 27 (≈ 0.429) is 150. Pixel 39 (≈
                // 0.619) is 150 and pixel 40 (≈ 0.635) is 255. Bilinear filtering softens each
                // step.
                var s = (byte)(v < 0.42f ? 0f : v < 0.62f ? 150f : 255f);
                px[i] = new Color32(s, s, s, 255);
            }
            t.SetPixels32(px); t.Apply(false, true); return t;
        }
    }
}
