/*
 * Turns per-slot Role recipes into hidden, inactive prototype objects that callers copy for live
 * fighters and citadels. Proto caches each prototype by slot key. It loads either a rigged model
 * through MakeAi, or a plain model that falls back to a placeholder folder. It then strips
 * colliders, toonizes and re-palettes the materials, and runs the role's Decorate hook. LookTune
 * registers toon and outline materials in static sets, so ScaleLookLight and SetPortraitOutline
 * can later retune every registered material. Fighter adds a side-coloured floor ring to the
 * prototype, and Citadel returns null when its prototype has no renderer.
 */
using System.Collections.Generic;
using BelreLio.Kit;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// Visual style: what every unit looks like. The game logic never builds
    /// meshes itself; it asks the style for a prototype per (side, level) and
    /// spawns copies. One built-in style today: the Greek set.
    /// </summary>
    public sealed class StyleSet
    {
        public string Id;
        /// <summary>
        /// Static, so one root is shared by every StyleSet; Proto creates it the first time it is
        /// needed.
        /// </summary>
        static GameObject _root; // hidden root holding the prototypes

        /// <summary>One slot's visual recipe: which model to load, in what
        /// scale, tinted how. Null = no visible model.
        /// Hue is a ±degrees shader tune; Decorate runs after the tint.</summary>
        public sealed class Role
        {
            /// <summary>
            /// Looked up under Game/&lt;Id&gt;/ and then Game/Placeholder/; this is only used when
            /// no rigged Ai model loads.
            /// </summary>
            public string File;
            /// <summary>Set when a style slot resolves to Game/&lt;Id&gt;/&lt;Ai&gt;:
            /// TargetHeight = target world height (meters), Yaw = root turn,
            /// Sway = idle flourish, Arms = optional hand attachments.</summary>
            public string Ai;
            public float TargetHeight;
            public float Yaw;
            public bool Sway;
            /// <summary>Hydra model: converted skin plus hydra rig.</summary>
            public bool Hydra;
            /// <summary>
            /// Filled by Arm in call order, and MakeAi attaches the entries in that same order.
            /// </summary>
            public readonly List<(string weapon, bool left, Color? field)> Arms = new List<(string, bool, Color?)>();
            /// <summary>
            /// Only the plain-model path in Proto applies Scale; MakeAi resets the scale to one and
            /// sizes the model by TargetHeight instead.
            /// </summary>
            public float Scale = 1f;
            public float Height = 2f; // expected height before scaling (planning only)
            public float Hue;         // ± degrees hue nudge on palette-shader materials
            public float Sat = 1f;    // saturation multiplier
            public float Val = 1f;    // value (brightness) multiplier
            public Color Tint = Color.white;
            public System.Action<GameObject, StyleSet> Decorate;

            public Role(string file, float scale = 1f, float height = 2f)
            { File = file; Scale = scale; Height = height; }

            /// <summary>Re-palette whatever the model came with, KEEPING its
            /// texture and shading: hue shift (±degrees), saturation/value
            /// multipliers, then a multiply tint.</summary>
            public Role Palette(float hue, float sat = 1f, float val = 1f,
                                Color? tint = null)
            { Hue = hue; Sat = sat; Val = val; Tint = tint ?? Color.white; return this; }
            public Role With(System.Action<GameObject, StyleSet> decorate)
            { Decorate = decorate; return this; }

            /// <summary>Rigged character model with its target height.</summary>
            public Role WithAi(string model, float height)
            { Ai = model; TargetHeight = height; Height = height; return this; }

            /// <summary>Hand attachment: weapon name; left = off hand;
            /// field = optional coloured glow.</summary>
            public Role Arm(string weapon, bool left = false, Color? field = null)
            { Arms.Add((weapon, left, field)); return this; }

            /// <summary>Turn the model around its vertical axis.</summary>
            public Role Turn(float yaw) { Yaw = yaw; return this; }
            /// <summary>Idle flourish (HtgSway).</summary>
            public Role Alive() { Sway = true; return this; }
            /// <summary>Hydra: converted skin + hydra rig.</summary>
            public Role Heads() { Hydra = true; return this; }
        }

        /// <summary>Fighter roles per level, 1..7 (slot 0 unused).</summary>
        public readonly Role[] OlympusFighters = new Role[8];

        /// <summary>
        /// Indexed like OlympusFighters; FighterRole clamps levels to 1..7, so slot 0 is never
        /// read.
        /// </summary>
        public readonly Role[] HadesFighters = new Role[8];

        /// <summary>Citadel model for Olympus.</summary>
        public Role OlympusCitadel;
        /// <summary>Citadel model for Hades.</summary>
        public Role HadesCitadel;

        /// <summary>Side colours: blue for Olympus, violet for Hades, plus
        /// their accent colours.</summary>
        public static readonly Color OlympusColor = new Color(0.25f, 0.62f, 1f);
        public static readonly Color OlympusGold = new Color(1f, 0.8f, 0.3f);
        public static readonly Color HadesColor = new Color(0.62f, 0.3f, 0.95f);
        public static readonly Color HadesGreen = new Color(0.35f, 1f, 0.55f);

        /// <summary>
        /// Passed to ApplyToon and Weapons.Attach for every prototype this style builds.
        /// </summary>
        public Color Outline = KitMaterials.DefaultOutlineColor;

        /// <summary>
        /// Per-style cache keyed by "o1".."o7", "h1".."h7" and "citadel-" plus the side name.
        /// </summary>
        readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();

        // Outline widths and the distance range of the outline fade; the
        // portrait width is used while portrait outlines are on.
        public const float OutlineWidthPx = 1.45f;
        public const float OutlineFadeStartM = 60f;
        public const float OutlineFadeEndM = 600f;
        public const float OutlineWidthPortraitPx = 1.5f;
        static bool _portraitOutline;
        static readonly System.Collections.Generic.HashSet<Material> _outlineMats
            = new System.Collections.Generic.HashSet<Material>();

        public static float OutlineWidthNow =>
            _portraitOutline ? OutlineWidthPortraitPx : OutlineWidthPx;

        /// <summary>
        /// The early return skips work when the state is unchanged; the null test skips materials
        /// that Unity has already destroyed.
        /// </summary>
        public static void SetPortraitOutline(bool portrait)
        {
            if (portrait == _portraitOutline) return;
            _portraitOutline = portrait;
            foreach (var m in _outlineMats)
                if (m != null) m.SetFloat("_Width", OutlineWidthNow);
        }
        /// <summary>Scales rim strength and black lift of every tracked toon
        /// material; 1.0 = default look.</summary>
        public static void ScaleLookLight(float k)
        {
            // Stored so that LookTune applies the same factor to materials registered later.
            _lightK = k;
            foreach (var m in _toonMats)
                if (m != null)
                {
                    // For example, k = 2 gives a lift of 0.1 and a rim strength of 0.9.
                    m.SetFloat("_Lift", BlackLift * k);
                    m.SetFloat("_RimStrength", RimStrength * k);
                }
        }

        /// <summary>Style look: rim light strength on toon materials.</summary>
        public const float RimStrength = 0.45f;

        public const float RimPower = 3f;
        public const float BlackLift = 0.05f;
        static float _lightK = 1f; // ScaleLookLight state: newly added materials start at the current rig
        static readonly System.Collections.Generic.HashSet<Material> _toonMats
            = new System.Collections.Generic.HashSet<Material>();

        public static readonly Color ShadowTint = new Color(0.5f, 0.46f, 0.6f);
        public static readonly Color RimColor = new Color(1f, 0.92f, 0.78f);

        /// <summary>Creates this style's prototypes under a hidden
        /// root and remembers them. Idempotent.</summary>
        GameObject Proto(string key, Role role)
        {
            // A null role yields a null prototype, which Fighter and Citadel pass on or reject.
            if (role == null) return null;
            // A destroyed prototype compares equal to null under Unity's operator, so it is
            // rebuilt instead of being returned.
            if (_protos.TryGetValue(key, out var cached) && cached != null)
                return cached;
            if (_root == null)
            {
                _root = new GameObject("HoldTheGate Styles");
                _root.hideFlags = HideFlags.HideInHierarchy; // runtime-built, hidden in the hierarchy
                _root.SetActive(false); // prototypes stay inactive; live models are copies
                // Shared prototypes survive scene loads.
                if (Application.isPlaying) Object.DontDestroyOnLoad(_root);
            }
            // Rigged model, if the role names one and it exists.
            var aiSrc = role.Ai == null
                ? null : Resources.Load<GameObject>("Game/" + Id + "/" + role.Ai);
            // The rigged path returns here, so Scale, palette, Tint and Decorate are not applied
            // to it; an Ai name that fails to load falls through to File.
            if (aiSrc != null) return _protos[key] = MakeAi(key, role, aiSrc);
            GameObject src = role.File == null ? null
                : Resources.Load<GameObject>("Game/" + Id + "/" + role.File)
                  ?? Resources.Load<GameObject>("Game/Placeholder/" + role.File); // placeholder models
            // When neither folder has the model, an empty GameObject becomes the prototype;
            // Citadel later rejects it because it has no renderer.
            var proto = src != null
                ? Object.Instantiate(src, _root.transform)
                : new GameObject();
            if (src == null)
            {
                // A new GameObject starts at the scene root, so it is parented explicitly, with
                // its local transform kept at identity.
                proto.transform.SetParent(_root.transform, false);
                if (role.File != null)
                    Debug.LogWarning("[HoldTheGate] model '" + role.File
                        + "' missing for style " + Id);
            }
            proto.name = key;
            proto.transform.localScale = Vector3.one * role.Scale;
            // Models may ship colliders on children; prototypes need none.
            foreach (var c in proto.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            // Models ship their own materials; toonize them to the kit's style.
            KitMaterials.ApplyToon(proto, Outline, 1.25f);
            // The HSV pass only runs when some value differs from neutral.
            if (role.Hue != 0 || role.Sat != 1f || role.Val != 1f)
                KitMaterials.SetHsv(proto, role.Hue, role.Sat, role.Val);
            // Only BelreLioKit/Toon materials are tinted, and sharedMaterials is edited, so any
            // other renderer using the same material sees the tint too.
            if (role.Tint != Color.white)
                foreach (var r in proto.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.shader.name == "BelreLioKit/Toon")
                            m.SetColor("_BaseColor", m.GetColor("_BaseColor") * role.Tint);
            // Decorate runs after the palette and tint, so its additions are not recoloured; it
            // runs before LookTune, so its toon and outline materials still get registered.
            role.Decorate?.Invoke(proto, this);
            LookTune(proto);
            _protos[key] = proto;
            return proto;
        }

        /// <summary>Rigged model: colliders and animators removed, hydra skin
        /// converted when asked, toon applied, turned by the role's Yaw inside
        /// a wrapper (which also carries the idle flourish and hydra rig),
        /// scaled to the role's height, soles on the floor, weapons attached.</summary>
        GameObject MakeAi(string key, Role role, GameObject src)
        {
            GameObject proto = Object.Instantiate(src, _root.transform);
            proto.name = key + "-" + role.Ai;
            foreach (var c in proto.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            // Never animate a prototype.
            foreach (var an in proto.GetComponentsInChildren<Animator>(true))
                Object.DestroyImmediate(an);
            // The hydra skin replaces the meshes, so it runs before ApplyToon.
            if (role.Hydra) HydraSkin.Convert(proto);
            KitMaterials.ApplyToon(proto, Outline, 1.25f);
            // Resetting the scale to one lets Height measure the model's native size before
            // rescaling.
            proto.transform.localScale = Vector3.one;
            // A wrapper is only built for a yaw or a sway, and HydraRig is only added inside this
            // branch; the Greek hydra role also calls Alive, so it takes this branch.
            if (role.Yaw != 0 || role.Sway)
            {
                var wrap = new GameObject(proto.name);
                wrap.transform.SetParent(_root.transform, false);
                proto.transform.SetParent(wrap.transform, false);
                proto.transform.localRotation = Quaternion.Euler(0, role.Yaw, 0);
                proto = wrap;
                if (role.Sway) proto.AddComponent<HtgSway>();
                if (role.Hydra) proto.AddComponent<HydraRig>();
            }
            // For example, a model measuring 1.3 m with a TargetHeight of 2.6 gets a uniform scale
            // of 2.
            float h = Height(proto); // after rotation (axis-aligned bounds)
            if (role.TargetHeight > 0 && h > 0.01f)
                proto.transform.localScale = Vector3.one * (role.TargetHeight / h);
            // Soles on the floor: adjusts by the bounds bottom, scaled or not.
            Ground(proto, role.TargetHeight);
            // Weapons are attached after the model is sized and grounded, and each one receives
            // the target height.
            foreach (var (weapon, left, field) in role.Arms)
                Weapons.Attach(proto, weapon, left, role.TargetHeight, Outline, field);
            // HtgAnim is only added when clips exist for this model name.
            if (HtgAnim.Clips(role.Ai).Count > 0)
                proto.AddComponent<HtgAnim>().Model = role.Ai;
            LookTune(proto);
            return proto;
        }

        /// <summary>Post-tune every renderer: toon materials get the shadow
        /// tint, rim colour, rim strength/power and black lift; outline
        /// materials get the current width and fade range. Registers them
        /// once for the look/outline knobs.</summary>
        public static void LookTune(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped entirely, so their materials are neither tuned
                // nor registered.
                if (r is ParticleSystemRenderer) continue; // particle shader has no toon props
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.shader.name == "BelreLioKit/Toon")
                    {
                        m.SetColor("_ShadowTint", ShadowTint);
                        m.SetColor("_RimColor", RimColor);
                        m.SetFloat("_RimStrength", RimStrength * _lightK);
                        m.SetFloat("_RimPower", 3f);
                        m.SetFloat("_Lift", BlackLift * _lightK);
                        // Destroyed materials are pruned before each add, and the HashSet makes
                        // repeated registration of the same material harmless.
                        _toonMats.RemoveWhere(x => x == null);
                        _toonMats.Add(m);
                    }
                    else if (m.shader.name == "BelreLioKit/Outline")
                    {
                        _outlineMats.RemoveWhere(x => x == null);
                        _outlineMats.Add(m);
                        m.SetFloat("_Width", OutlineWidthNow);
                        m.SetFloat("_OutlineFadeStart", OutlineFadeStartM);
                        m.SetFloat("_OutlineFadeEnd", OutlineFadeEndM);
                    }
                }
            }
        }
        /// <summary>Put a tree's feet on its local origin (the unit anchor): drops
        /// the children by the bounds' bottom offset, scaled or not.</summary>
        static void Ground(GameObject go, float height)
        {
            // Takes the union of all renderers' world-space bounds, including those on inactive
            // children.
            Bounds b = default;
            bool any = false;
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = rend.bounds; any = true; }
                else b.Encapsulate(rend.bounds);
            }
            // With no renderers the offset is 0, so the method returns without moving anything.
            float off = any ? b.min.y - go.transform.position.y : 0f;
            // Under 1% of the height (at least 0.1) is already on the floor.
            if (Mathf.Abs(off) < 0.01f * Mathf.Max(0.1f, height)) return;
            // Only the direct children move, in world space, so the root stays on the unit anchor;
            // a bottom 0.3 m above the root drops each child by 0.3 m.
            foreach (Transform c in go.transform) c.position -= Vector3.up * off;
        }

        /// <summary>
        /// Measures world-space bounds, so the result includes the current scale and rotation; it
        /// returns 0 when there are no renderers.
        /// </summary>
        static float Height(GameObject go)
        {
            Bounds b = default;
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any ? b.size.y : 0f;
        }

        /// <summary>Citadel model for a side (null = in-code fallback).</summary>
        public GameObject Citadel(Side side)
        {
            Role role = side == Side.Hades ? HadesCitadel : OlympusCitadel;
            GameObject proto = role == null ? null : Proto("citadel-" + side, role);
            // A prototype without any renderer, such as an empty object from a failed load, is
            // reported as null.
            return proto != null && proto.GetComponentInChildren<Renderer>(true) != null
                ? proto : null;
        }

        public Role FighterRole(Side side, int level)
        {
            // Clamping here also keeps the array index inside 1..7.
            level = Mathf.Clamp(level, 1, Roster.Levels);
            return (side == Side.Hades ? HadesFighters : OlympusFighters)[level];
        }

        public GameObject Fighter(Side side, int level)
        {
            level = Mathf.Clamp(level, 1, Roster.Levels);
            Role role = FighterRole(side, level);
            // Olympus fighters use the keys "o1".."o7" and Hades fighters use "h1".."h7".
            GameObject fighter = Proto((side == Side.Hades ? "h" : "o") + level, role);
            // The name check stops a cached prototype from getting a second ring; an empty
            // prototype still receives one.
            if (fighter != null && fighter.transform.Find("SideRing") == null)
                AddSideRing(fighter, side, role.TargetHeight); // prototype child: clones carry it
            return fighter;
        }

        /// <summary>Colour-coded halo on the floor under a fighter: blue Olympus /
        /// mint Hades, size from the role height.</summary>
        static void AddSideRing(GameObject go, Side side, float height)
        {
            // The Hades ring uses HadesGreen, not HadesColor.
            Color sc = side == Side.Hades ? HadesGreen : OlympusColor;
            // Child of the prototype: the root's scale is divided out so the
            // disc keeps its real size.
            float sx = Mathf.Max(1e-4f, go.transform.localScale.x);
            // For example, a height of 2.6 gives 1.95, clamped up to 2.2, and a height of 8 gives
            // 6.0.
            float ringR = Mathf.Clamp(height * 0.75f, 2.2f, 6.5f);
            var halo = MeshGen.Shape("SideRing", MeshGen.FlatQuad(new Color(sc.r, sc.g, sc.b, 0.9f)),
                KitMaterials.Particle(KitMaterials.Tex.Ring), go.transform,
                new Vector3(0f, 0.06f / sx, 0f), Vector3.one * (ringR / sx));
            halo.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Parented to the halo, so it inherits the halo's scale: 0.95 of the ring size, with a
            // world lift of 0.01 × ringR.
            var fill = MeshGen.Shape("SideGlow", MeshGen.FlatQuad(new Color(sc.r, sc.g, sc.b, 0.3f)),
                KitMaterials.Particle(KitMaterials.Tex.Dot), halo.transform,
                new Vector3(0f, 0.01f, 0f), Vector3.one * 0.95f);
            fill.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static StyleSet _greek;

        /// <summary>The built-in Greek style, built on first use.</summary>
        public static StyleSet Greek => _greek ?? (_greek = MakeGreek());

        /// <summary>
        /// The next Greek access builds a new StyleSet with an empty prototype cache, while the
        /// static root and the material sets persist.
        /// </summary>
        public static void ResetGreek() { _greek = null; }

        /// <summary>The Greek style: seven fighter levels per side plus the
        /// two citadels, all rigged models.</summary>
        static StyleSet MakeGreek()
        {
            var s = new StyleSet { Id = "Greek" };

            var os = s.OlympusFighters;
            var h = s.HadesFighters;
            // Each File name here is only used if its Ai model fails to load.
            os[1] = new Role("hero-kai", scale: 1f, height: 2f).WithAi("hoplite", 2.6f)
                .Arm("Spear").Arm("Shield", left: true);
            os[2] = new Role("hero-yuki", scale: 1f, height: 2f).WithAi("archer", 2.7f)
                .Arm("Bow", left: true);
            os[3] = new Role("hero-ren", scale: 1f, height: 2f).WithAi("chariot", 3.4f)
                .Turn(90f);
            os[4] = new Role("hero-mira", scale: 1f, height: 2f).WithAi("priestess", 3.8f)
                .Arm("Torch");
            os[5] = new Role("hero-kai", scale: 1f, height: 2f).WithAi("demigod", 5f)
                .Arm("Sword");
            os[6] = new Role("hero-bon", scale: 1f, height: 2f).WithAi("poseidon", 6.5f);
            os[7] = new Role("hero-kai", scale: 1f, height: 2f).WithAi("zeus", 8f);
            h[1] = new Role("minion", scale: 1f, height: 2f).WithAi("skeleton-hades", 2.6f).Arm("Sword");
            h[2] = new Role("hero-sk-mage", scale: 1f, height: 2f).WithAi("skeleton-sorcerer", 2.7f);
            h[3] = new Role("hero-sk-rogue", scale: 1f, height: 2f).WithAi("harpy", 3.4f);
            h[4] = new Role("hero-sk-mage", scale: 1f, height: 2f).WithAi("medusa", 3.8f);
            h[5] = new Role("boss", scale: 1f, height: 2f).WithAi("minotaur", 5f).Arm("Axe");
            // There is no File, so a missing hydra model leaves an empty prototype, which Fighter
            // still returns with a ring.
            h[6] = new Role(null, scale: 1f, height: 2f).WithAi("hydra", 6.5f)
                .Alive().Heads();
            h[7] = new Role("boss", scale: 1f, height: 2f).WithAi("hades", 8f);

            // The citadels have no File either, so if their model is missing, Citadel returns
            // null.
            s.OlympusCitadel = new Role(null).WithAi("citadel-olympus", 14f);
            s.HadesCitadel = new Role(null).WithAi("citadel-hades", 14f);
            return s;
        }
    }
}
