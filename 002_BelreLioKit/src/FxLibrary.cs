/*
 * Builds and spawns seven tiers of one-shot particle effects. Spawn clamps the tier, then clones
 * either a registered override prefab or a template built on first use. It scales and activates
 * the clone, starts every active particle system in it, and reports a lifetime taken from the
 * Lifetime table or measured from the prefab. Build assembles each template from a few layer
 * builders, each adding one child particle system through PS. Templates are cached per tier under
 * a single hidden, inactive root shared by all calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelreLio.Kit
{
    /// <summary>
    /// A layered, particle-based attack vocabulary: 7 escalating display tiers an LLM can dial in —
    /// it picks how big an effect is, it does not type `Instantiate`. Every tier is a Sparks + Glow
    /// (+ ring/shockwave/vortex) stack built once under a hidden, inactive root and cloned on Spawn.
    ///
    ///      var fx = FxLibrary.Spawn(7, pos, 1f, out var life);   // the expensive end
    ///      // or override a tier with your own hand-made prefab:
    ///      FxLibrary.Override(7, myRitualPrefab);
    /// </summary>
    public static class FxLibrary
    {
        public const int Tiers = 7;

        static readonly Color Gold = new Color(1f, 0.78f, 0.25f);
        static readonly Color Cyan = new Color(0.3f, 0.9f, 1f);
        static readonly Color Ice = new Color(0.75f, 0.9f, 1f);
        static readonly Color Orange = new Color(1f, 0.5f, 0.15f);
        static readonly Color Violet = new Color(0.7f, 0.4f, 1f);
        static readonly Color Pink = new Color(1f, 0.35f, 0.65f);

        /// <summary>How long a spawned effect of each tier keeps playing (s).</summary>
        public static readonly float[] Lifetime = { 0f, 1.6f, 1.6f, 2.2f, 2.6f, 3.2f, 3.6f, 5.0f };

        /// <summary>
        /// Maps tier to replacement prefab. Spawn prefers an entry here over the built template,
        /// and Override with a null prefab deletes the entry.
        /// </summary>
        static readonly Dictionary<int, GameObject> _overrides = new Dictionary<int, GameObject>();
        /// <summary>
        /// Built templates are indexed directly by tier, so the array has Tiers + 1 slots and slot
        /// 0 is never filled. Template is only reached with a tier already clamped to 1..7.
        /// </summary>
        static readonly GameObject[] _built = new GameObject[Tiers + 1];
        /// <summary>
        /// Shared parent of every built template. Being inactive keeps the templates, whose systems
        /// are set to play on awake, from running.
        /// </summary>
        static GameObject _root;

        /// <summary>Use your own prefab for a tier (tier 1..7); Spawn clones it and uses ITS lifetime.</summary>
        public static void Override(int tier, GameObject prefab)
        {
            // Out-of-range tiers throw here instead of being clamped as in Spawn, so a wrong
            // registration fails at once.
            if (tier < 1 || tier > Tiers) throw new ArgumentOutOfRangeException("tier");
            // A null prefab clears the tier's override, so later Spawns fall back to the built
            // template.
            if (prefab == null) _overrides.Remove(tier); else _overrides[tier] = prefab;
        }

        public static void ClearOverrides() => _overrides.Clear();

        /// <summary>
        /// Spawn a tier at a world position, fire-and-forget. `scale` multiplies the whole effect;
        /// the out `lifetime` is how long it keeps playing — cosmetic, does not block gameplay.
        /// </summary>
        public static GameObject Spawn(int tier, Vector3 pos, float scale, out float lifetime)
        {
            // Example: tier 0 becomes 1 and tier 9 becomes 7, so any integer spawns something.
            tier = Mathf.Clamp(tier, 1, Tiers);
            GameObject template;
            // An override whose object has been destroyed compares equal to null under Unity's
            // check and is skipped. A live override's lifetime is measured from its own particle
            // systems rather than read from the table.
            if (_overrides.TryGetValue(tier, out var o) && o != null) { template = o; lifetime = LifetimeOf(o); }
            else { template = Template(tier); lifetime = Lifetime[tier]; }
            // The clone has no parent, so it is outside the inactive root and its systems can run.
            var go = UnityEngine.Object.Instantiate(template, pos, Quaternion.identity);
            go.name = "Fx T" + tier;
            // Every built layer uses hierarchy scaling, set in PS, so this one transform scale
            // sizes particles and emitter shapes together; scale 2 doubles the whole effect.
            go.transform.localScale = Vector3.one * scale;
            // Activates clones of override prefabs that were saved inactive. A built template's
            // host is already active; only its root was not.
            go.SetActive(true);
            // Play(false) starts one system without recursing, since the loop already visits every
            // system. Inactive children are not returned here and stay silent.
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>())
                p.Play(false);
            return go;
        }

        /// <summary>
        /// Estimates playing time as the largest duration + maximum start lifetime + maximum start
        /// delay over all particle systems, inactive ones included. Example: systems with (1, 2,
        /// 0.5) and (0.3, 0.6, 0) give 3.5. With no systems, or only zero values, it returns 4, and
        /// anything above 7.5 is cut to 7.5.
        /// </summary>
        public static float LifetimeOf(GameObject prefab)
        {
            float life = 0f;
            foreach (var p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = p.main;
                life = Mathf.Max(life, m.duration + m.startLifetime.constantMax + m.startDelay.constantMax);
            }
            return life <= 0f ? 4f : Mathf.Min(life, 7.5f);
        }

        static GameObject Template(int tier)
        {
            // The != null test uses Unity's destroyed-object check, so a cached template that has
            // since been destroyed is built again.
            if (_built[tier] != null) return _built[tier];
            if (_root == null)
            {
                _root = new GameObject("BelreLioKit FxLibrary");
                // Hidden and deactivated before any child is added, so no template ever wakes.
                // DontDestroyOnLoad is only called in play mode, where it is allowed.
                _root.hideFlags = HideFlags.HideInHierarchy;
                _root.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            var host = new GameObject("T" + tier);
            // Passing false keeps the host at the root's origin with an identity transform, so
            // offsets the builders set stay relative to the spawn point.
            host.transform.SetParent(_root.transform, false);
            Build(tier, host.transform);
            return _built[tier] = host;
        }

        // ----- tiers: an LLM picks the number, the kit owns the look

        static void Build(int tier, Transform t)
        {
            switch (tier)
            {
                case 1: // spark
                    Sparks(t, Gold, 30, 5f);
                    Glow(t, Gold, 1.6f, 0.2f);
                    break;

                case 2: // ping
                    Ring(t, Cyan, 56, 7f);
                    Glow(t, Cyan, 3f, 0.3f);
                    Sparks(t, Color.white, 16, 4f);
                    break;

                case 3: // impact
                    Beam(t, Ice, 7f, 0.5f);
                    Glow(t, Ice, 4f, 0.45f);
                    Ring(t, Ice, 32, 5f);
                    Sparks(t, Ice, 24, 6f);
                    break;

                case 4: // strike
                    Shock(t, Orange, 9f, 0.55f);
                    Sparks(t, Orange, 40, 8f);
                    Glow(t, Orange, 4f, 0.3f);
                    break;

                case 5: // strong
                    SkyBeam(t, Violet);
                    Shock(t, Violet, 12f, 0.7f);
                    Sparks(t, Color.white, 50, 9f);
                    break;

                case 6: // arcane
                    Vortex(t, Pink, 260, 6f);
                    Shock(t, Pink, 14f, 0.8f);
                    Glow(t, Pink, 7f, 0.6f);
                    break;

                case 7: // finisher
                    SkyBeam(t, Gold);
                    Vortex(t, Gold, 360, 8f);
                    Shock(t, Gold, 18f, 0.9f);
                    // Tier 7 groups its delayed layers under a child. Each layer gets a 0.9 s
                    // delay, so it bursts as the first shockwave, whose life is 0.9 s, ends.
                    var f = new GameObject("Second wave").transform;
                    f.SetParent(t, false);
                    Shock(f, Pink, 22f, 1.1f, 0.9f);
                    Sparks(f, Gold, 120, 14f, 0.9f);
                    Glow(f, Color.white, 10f, 0.5f, 0.9f);
                    break;
            }
        }

        // ----- primitives

        /// <summary>Shared builder: every layer goes through this so nothing casts shadows
        /// and everything simulates in world space.</summary>
        static ParticleSystem PS(Transform parent, string name, KitMaterials.Tex tex, float duration, int max, out ParticleSystemRenderer r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // start silent
            var m = p.main;
            m.duration = duration;
            m.loop = false;
            m.playOnAwake = true;
            m.maxParticles = max;
            // World simulation leaves emitted particles where they were born even if the spawned
            // object moves. Vortex switches back to Local.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Finished systems are neither disabled nor destroyed here. Spawn's out lifetime tells
            // the caller how long the effect plays.
            m.stopAction = ParticleSystemStopAction.None;
            var e = p.emission;
            // With no rate over time, layers emit only through Burst unless they set their own
            // rate, as Beam, SkyBeam and Vortex do.
            e.rateOverTime = 0f;
            var sh = p.shape;
            sh.enabled = false;
            r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = KitMaterials.Particle(tex, true);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return p;
        }

        static void Burst(ParticleSystem ps, int n, float delay = 0f)
        {
            // Replaces all bursts with one burst of n particles, delay seconds into the run. The
            // delayed layers set duration to a base plus delay so this burst falls inside the run.
            // The count is cast to short for the Burst constructor; counts here run from 1 to 120.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(delay, (short)n) });
        }

        static void Fade(ParticleSystem ps, Color c, Color end)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Colour shifts from c at birth to end at death. Alpha holds 1, eases to 0.8 at
            // mid-life and reaches 0 at death, so layers fade out instead of popping.
            g.SetKeys(
                new[] { new GradientColorKey(c, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        static void Shrink(ParticleSystem ps)
        {
            var s = ps.sizeOverLifetime;
            s.enabled = true;
            // The size multiplier falls linearly from 1 at birth to 0 at death; a 0.3 particle is
            // 0.15 at mid-life.
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        }

        static void Sparks(Transform t, Color c, int n, float speed, float delay = 0f)
        {
            // Example: tier 7's second wave passes delay 0.9, giving duration 1.1 with the burst
            // at 0.9.
            var p = PS(t, "Sparks", KitMaterials.Tex.Dot, 0.2f + delay, n, out var r);
            var m = p.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1f);
            // Speeds are drawn between half and full speed; speed 8 in tier 4 gives 4 to 8 units
            // per second.
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
            m.gravityModifier = 0.6f;
            m.startColor = c;
            var sh = p.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.15f;
            Burst(p, n, delay);
            Fade(p, c, Orange);
            Shrink(p);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 1.5f;
        }

        static void Glow(Transform t, Color c, float size, float life, float delay = 0f)
        {
            var p = PS(t, "Glow", KitMaterials.Tex.Dot, 0.05f + delay, 1, out _);
            var m = p.main;
            m.startLifetime = life;
            m.startSpeed = 0f;
            m.startSize = size;
            m.startColor = c;
            Burst(p, 1, delay);
            Fade(p, c, c);
            var s = p.sizeOverLifetime;
            s.enabled = true;
            // Size eases from 0.6 to 1.2 times start size, so a size 4 glow swells from 2.4 to 4.8
            // over its life.
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.2f));
        }

        static void Ring(Transform t, Color c, int n, float speed)
        {
            var p = PS(t, "Ring", KitMaterials.Tex.Dot, 0.1f, n, out var r);
            var m = p.main;
            m.startLifetime = 0.6f;
            m.startSpeed = speed;
            m.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            m.startColor = c;
            var sh = p.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 0.2f;
            // Zero thickness emits only from the circle's edge, so particles start on a ring of
            // radius 0.2 and fly outward. The 90° X rotation lays that circle flat.
            sh.radiusThickness = 0f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            Burst(p, n);
            Fade(p, c, Color.white);
            Shrink(p);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale = 2f;
        }

        static void Beam(Transform t, Color c, float height, float life)
        {
            var p = PS(t, "Beam", KitMaterials.Tex.Streak, 0.35f, 40, out var r);
            var m = p.main;
            m.startLifetime = life;
            // Travel is about height × 2.4 × life. Tier 3's 7 and 0.5 give 16.8 units per second
            // and about 8.4 units of rise.
            m.startSpeed = height * 2.4f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.startColor = c;
            var e = p.emission;
            // Emits steadily instead of bursting: 110 per second over the 0.35 s duration is about
            // 38 particles, under the cap of 40.
            e.rateOverTime = new ParticleSystem.MinMaxCurve(110f);
            var sh = p.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 0f;
            sh.radius = 0.25f;
            // A zero-angle cone fires every particle parallel. Rotating it -90° about X turns its
            // axis from +Z to +Y, so the column rises.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            Fade(p, Color.white, c);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.12f;
            r.lengthScale = 2f;
        }

        static void Shock(Transform t, Color c, float size, float life, float delay = 0f)
        {
            var p = PS(t, "Shockwave", KitMaterials.Tex.Ring, 0.05f + delay, 1, out var r);
            var m = p.main;
            m.startLifetime = life;
            m.startSpeed = 0f;
            m.startSize = size;
            m.startColor = c;
            Burst(p, 1, delay);
            Fade(p, Color.white, c);
            var s = p.sizeOverLifetime;
            s.enabled = true;
            // Size starts at 0.05 times start size with a steep out-tangent of 4, then flattens at
            // 1, so the ring snaps outward and slows; size 18 in tier 7 goes from 0.9 to 18.
            s.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.05f, 0f, 4f), new Keyframe(1f, 1f, 0f, 0f)));
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            p.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        }

        static void SkyBeam(Transform t, Color c)
        {
            var p = PS(t, "Sky beam", KitMaterials.Tex.Streak, 0.6f, 80, out var r);
            var m = p.main;
            m.startLifetime = 0.35f;
            m.startSpeed = 70f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            m.startColor = c;
            var e = p.emission;
            // 120 per second for 0.6 s is about 72 particles, under the cap of 80.
            e.rateOverTime = new ParticleSystem.MinMaxCurve(120f);
            var sh = p.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 0f;
            sh.radius = 0.5f;
            // +90° about X points the cone down (-Y) from an emitter 22 units up, so particles
            // fall onto the spawn point. At 70 units per second for 0.35 s, each travels 24.5
            // units.
            sh.rotation = new Vector3(90f, 0f, 0f);
            p.transform.localPosition = new Vector3(0f, 22f, 0f);
            Fade(p, Color.white, c);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.08f;
            r.lengthScale = 3f;
            // The glow bursts 0.3 s in, about when the first beam particles arrive (22 / 70 ≈ 0.31
            // s).
            Glow(t, c, 6f, 0.5f, 0.3f);
        }

        static void Vortex(Transform t, Color c, int n, float radius)
        {
            var p = PS(t, "Vortex", KitMaterials.Tex.Dot, 1.2f, n, out _);
            var m = p.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            m.startColor = c;
            var e = p.emission;
            // A rate of n / 1.2 over the 1.2 s duration emits about n particles in total, matching
            // the cap of n; tier 7's 360 gives 300 per second.
            e.rateOverTime = new ParticleSystem.MinMaxCurve(n / 1.2f);
            var sh = p.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius;
            sh.radiusThickness = 0.3f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            var v = p.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            v.x = 0f; v.y = 1.6f; v.z = 0f;
            // In local space each particle rises at 1.6 and circles the vertical axis at orbital
            // speed 3.5. A radial speed of -0.45 × radius pulls it inward; radius 8 in tier 7
            // gives -3.6.
            v.orbitalX = 0f; v.orbitalY = 3.5f; v.orbitalZ = 0f;
            v.radial = -radius * 0.45f;
            m.simulationSpace = ParticleSystemSimulationSpace.Local; // particles spiral around the caster
            Fade(p, c, Violet);
            Shrink(p);
        }
    }
}
