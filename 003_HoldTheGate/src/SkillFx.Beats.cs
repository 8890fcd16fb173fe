/*
 * Runs every effect built by the builders: each effect is a set of Parts, mesh pieces with a time
 * window, fade, growth, flight and spin, plus Cues, timed particle bursts or streams. Builders
 * make a piece with Piece, reshape it with Window, Grow, Fly and the like, and register it with
 * Add; cues are built by Burst or Stream and refined with With. Each frame Update handles the
 * slow-motion restore, ages every effect, ends the expired ones and calls Tick, which poses parts,
 * drives the effect's light and sends due cues to Run for emission. End releases what an effect
 * holds: its budget slot, its light count, its wind-up entry and its cloned meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using BelreLio.Kit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HoldTheGate
{
  // Pieces, timed cues and the per-frame tick behind every effect.
  sealed partial class SkillFx
  {
    /// <summary>
    /// One mesh piece. T0 and T1 bound when it shows; In and Out are fade seconds at each end; Peak
    /// scales boost or alpha; S0 to S1 is growth, P0 to P1 flight; LastAlpha lets Tick skip
    /// unchanged colour writes and On mirrors the renderer's enabled state.
    /// </summary>
    private struct Part
    {
      public Transform T;
      public Renderer R;
      public Mesh Own; // alpha meshes clone one so colour can be their only fade
      public Color32[] Base;
      public float T0, T1;
      public float In, Out, Peak;
      public float Grow;
      public Vector3 S0, S1, P0, P1;
      public Quaternion Q;
      public float Arc, Spin, Flicker, Seed, LastAlpha;
      public bool Move, Aim, Alpha, On;
    }

    private enum Pat
    {
      /// <summary>
      /// Shapes a cue can spread its particles over; Run gives each one its position and velocity
      /// rule.
      /// </summary>
      Burst,
      Disc,
      Edge,
      Line,
      Sector,
      Rain,
      Vortex,
      Trail
    }

    // A timed emission: a burst at one moment, or a stream between two.
    private struct Cue
    {
      /// <summary>
      /// At and Until bound the cue; a burst has them equal. N is a count for a burst and a rate
      /// per second for a stream; Carry holds the fraction of a particle owed from earlier frames.
      /// </summary>
      public float At, Until, Carry;
      public Pat Pat;
      public Em Em;
      public Vector3 P;
      public float R, Len, N, Size, Speed, Life;
      public Vector3 Axis, V;
      public Color C1, C2;
      /// <summary>
      /// Index of the part a Trail cue follows, as returned by Add.
      /// </summary>
      public int Part;
      public bool Done;
    }

    /// <summary>
    /// PlaySkill sets these around the skill builders and resets them, so effects started elsewhere
    /// build at full quality; Begin copies _q into each Fx.
    /// </summary>
    private float _q = 1f; // per-cast quality while a skill is built
    private bool _lite;

    /// <summary>
    /// Brightness of the white bolt cores, far above the other boosts so the cores read as the
    /// hottest layer.
    /// </summary>
    public const float BoltCoreBoost = 9f;
    private static Material _boltCore;
    private const float GlowBoost = 1.8f;
    private const float SparkBoost = 1.6f;
    /// <summary>
    /// Converts the builders' intensity to real light intensity: 4 becomes 0.56.
    /// </summary>
    private const float LightScale = 0.14f;
    /// <summary>
    /// Default boost for non-additive, non-glow pieces.
    /// </summary>
    private const float VividBoost = 1.45f;
    private const KitMaterials.Tex Dot = KitMaterials.Tex.Dot;
    private const KitMaterials.Tex Streak = KitMaterials.Tex.Streak;
    /// <summary>
    /// Tinted materials keyed by texture and boost, shared across all effects.
    /// </summary>
    private static readonly Dictionary<int, Material> _tinted = new();

    /// <summary>
    /// How long a wind-up telegraph stays visible.
    /// </summary>
    public const float TelegraphSeconds = 0.5f;
    /// <summary>
    /// End time used for scorch decals and similar marks that outlast the main hit.
    /// </summary>
    public const float DecalSeconds = 2.8f;

    // A piece is built whole with the effect's full lifetime; the helpers
    // below reshape its window, growth and flight before it is added.
    private Part Piece(Fx fx, string name, Mesh mesh, KitMaterials.Tex tex, Vector3 pos, Quaternion rot, Vector3 scale,
      bool additive = true, bool glow = false, Material mat = null)
    {
      // A glow piece is never additive: it uses the glow tint. The material comes from mat if
      // given, else an additive particle material, else the glow tint, else the vivid tint.
      // Non-additive pieces get their own copy of the mesh so their vertex alpha can fade without
      // touching the shared mesh; additive ones fade through boost.
      if (glow) additive = false;
      var piece = MeshGen.Shape(name, mesh, mat != null ? mat
        : additive ? KitMaterials.Particle(tex, true) : glow ? Tinted(tex, GlowBoost) : Vivid(tex),
        fx.Tr, Vector3.zero, scale);
      piece.transform.SetPositionAndRotation(pos, rot);
      var r = piece.GetComponent<MeshRenderer>();
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      var part = new Part
      {
        T = piece.transform, R = r, T0 = 0f, T1 = fx.Life, In = 0.08f, Out = 0.4f,
        Peak = additive ? 2.2f : 1f, S0 = scale, S1 = scale, Q = rot, On = true,
        Seed = Random.value * 10f, LastAlpha = -1f
      };
      if (!additive)
      {
        part.Alpha = true;
        part.Own = Object.Instantiate(mesh);
        part.Base = part.Own.colors32;
        piece.GetComponent<MeshFilter>().sharedMesh = part.Own;
      }
      return part;
    }

    /// <summary>
    /// Limits the piece to [t0, t1] of the effect's age, with its own fade-in and fade-out lengths.
    /// </summary>
    private static Part Window(Part p, float t0, float t1, float fadeIn = 0.08f, float fadeOut = 0.4f)
    {
      p.T0 = t0;
      p.T1 = t1;
      p.In = fadeIn;
      p.Out = fadeOut;
      return p;
    }

    /// <summary>
    /// The piece grows from this scale to the scale it was built with, over the given seconds,
    /// easing out.
    /// </summary>
    private static Part Grow(Part p, Vector3 from, float seconds)
    {
      p.S0 = from;
      p.Grow = seconds;
      return p;
    }

    /// <summary>
    /// Flies the piece from one point to another across its window, lifted by arc at the midpoint;
    /// with aim it faces its direction of travel.
    /// </summary>
    private static Part Fly(Part p, Vector3 from, Vector3 to, float arc, bool aim = true)
    {
      p.Move = true;
      p.P0 = from;
      p.P1 = to;
      p.Arc = arc;
      p.Aim = aim;
      return p;
    }

    /// <summary>
    /// The returned index is what Trail cues name in their part field.
    /// </summary>
    private int Add(Fx fx, Part p)
    {
      fx.Parts.Add(p);
      return fx.Parts.Count - 1;
    }

    private static Material Vivid(KitMaterials.Tex tex)
    {
      return Tinted(tex, VividBoost);
    }

    /// <summary>
    /// Key example: Dot at boost 1.45 gives (int)Dot * 1000 + 145. A destroyed cached material is
    /// rebuilt.
    /// </summary>
    private static Material Tinted(KitMaterials.Tex tex, float boost)
    {
      int key = (int)tex * 1000 + Mathf.RoundToInt(boost * 100f);
      if (_tinted.TryGetValue(key, out var m) && m != null) return m;
      m = new Material(KitMaterials.Particle(tex, false))
      { name = $"Htg Tinted {tex} x{boost}" };
      m.SetFloat(BoostId, boost);
      return _tinted[key] = m;
    }

    /// <summary>
    /// Render queue 3200 draws the core after the default transparent queue of 3000, so it lies
    /// over the halo and sleeve around it.
    /// </summary>
    public static Material BoltCoreMat()
    {
      if (_boltCore != null) return _boltCore;
      _boltCore = new Material(KitMaterials.Particle(Streak, true))
      { name = "Htg Bolt Core", renderQueue = 3200 };
      _boltCore.SetFloat(BoostId, BoltCoreBoost);
      return _boltCore;
    }

    /// <summary>
    /// Refused at six live lights or below full quality. The light is raised 3 + 0.2 × range above
    /// the effect and reaches 4 beyond the range: range 8 puts it 4.6 up with a range of 12. It
    /// starts dark; Tick sets its intensity.
    /// </summary>
    private void LightUp(Fx fx, Color c, float intensity, float range, float t0, float t1, float flicker = 0f)
    {
      if (LightCount >= MaxLights || fx.Q < FullQuality) return;
      var go = new GameObject("Light");
      go.transform.SetParent(fx.Tr, false);
      go.transform.position = fx.At + Vector3.up * (3f + 0.2f * range);
      var l = go.AddComponent<Light>();
      l.type = LightType.Point;
      l.color = c;
      l.range = range + 4f;
      l.intensity = 0f;
      l.shadows = LightShadows.None;
      fx.Light = l;
      fx.LightPeak = intensity * LightScale;
      fx.LightT0 = t0;
      fx.LightT1 = t1;
      fx.LightFlicker = flicker;
      LightCount++;
    }

    // ---- cues ---------------------------------------------------------------

    private static Cue Burst(float at, Em em, Pat pat, Vector3 p, int n, Color c1, Color c2, float size, float speed, float life)
    {
      // N is a count; Until equal to At makes Tick emit it all in one frame.
      return new Cue { At = at, Until = at, Em = em, Pat = pat, P = p, N = n, C1 = c1, C2 = c2,
        Size = size, Speed = speed, Life = life, V = Vector3.up, Axis = Vector3.forward };
    }

    /// <summary>
    /// N is a rate per second; Tick accumulates it between from and until.
    /// </summary>
    private static Cue Stream(float from, float until, Em em, Pat pat, Vector3 p, float perSecond, Color c1, Color c2,
      float size, float speed, float life)
    {
      return new Cue { At = from, Until = until, Em = em, Pat = pat, P = p, N = perSecond, C1 = c1, C2 = c2,
        Size = size, Speed = speed, Life = life, V = Vector3.up, Axis = Vector3.forward };
    }

    /// <summary>
    /// Negative or null arguments leave a field unchanged, so only the named settings override the
    /// cue's defaults.
    /// </summary>
    private static Cue With(Cue c, float r = -1f, Vector3? v = null, Vector3? axis = null, float len = -1f, int part = -1)
    {
      if (r >= 0f) c.R = r;
      if (v.HasValue) c.V = v.Value;
      if (axis.HasValue) c.Axis = axis.Value;
      if (len >= 0f) c.Len = len;
      if (part >= 0) c.Part = part;
      return c;
    }

    /// <summary>
    /// Effect ages use scaled time, so effects slow with slow motion; HUD fade, dim and callouts
    /// use unscaled time.
    /// </summary>
    void Update()
    {
      using var _ = MkUpdate.Auto();
      float dt = Time.deltaTime;
      float udt = Time.unscaledDeltaTime;
      float now = Time.unscaledTime;
      // A pause ends slow motion so the restore logic takes over.
      if (SlowMoActive && HtgGame.I != null && HtgGame.I.Paused) StopSlowMo();
      // A slow motion whose time is up is stopped; otherwise a pending restore is retried each
      // frame.
      if (_slowUntil > 0f && now >= _slowUntil) StopSlowMo();
      else if (_restorePending) TryRestore();
      for (int i = _fx.Count - 1; i >= 0; i--)
      {
        var fx = _fx[i];
        fx.Age += dt;
        // An effect ends when its root was destroyed, its age reached its life, or it is older
        // than MaxSeconds in real time.
        if (fx.Go == null || fx.Age >= fx.Life || now - fx.Born >= MaxSeconds) { End(i); continue; }
        using (MkTick.Auto()) Tick(fx, dt);
      }
      TickCallouts(udt);
      using (MkDomes.Auto()) TickDomes(dt);
      TickDim(udt);
      TickFade(udt);
      // Fires the queued second flash of a level 7 release once.
      if (_flash2At > 0f && now >= _flash2At) { _flash2At = -1f; GameFeel.Flash(_flash2, BeatFadeSeconds); }
    }

    /// <summary>
    /// Called each frame from Update and once with zero delta from Ready.
    /// </summary>
    private void Tick(Fx fx, float dt)
    {
      float t = fx.Age;
      for (int i = 0; i < fx.Parts.Count; i++)
      {
        var p = fx.Parts[i];
        bool on = t >= p.T0 && t <= p.T1;
        // The renderer is toggled only when the window state changes, and the change is written
        // back since Part is a struct.
        if (on != p.On) { p.R.enabled = on; p.On = on; fx.Parts[i] = p; }
        if (!on) continue;
        float e = t - p.T0;
        float span = Mathf.Max(0.001f, p.T1 - p.T0);
        // With T0 0, T1 1, In 0.08 and Out 0.4, fade is 0.5 at t = 0.04, 1 in between, and 0.5
        // again at t = 0.8.
        float fade = (p.In > 0f ? Mathf.Clamp01(e / p.In) : 1f) * (p.Out > 0f ? Mathf.Clamp01((p.T1 - t) / p.Out) : 1f);
        // Flicker dims the fade by noise down to 30%, seeded per piece so pieces do not flicker
        // together.
        if (p.Flicker > 0f) fade *= 0.3f + 0.7f * Mathf.PerlinNoise(t * p.Flicker, p.Seed);
        // Ease-out growth: halfway through the grow time k = 1 - 0.5² = 0.75.
        float k = p.Grow > 0f ? 1f - (1f - Mathf.Clamp01(e / p.Grow)) * (1f - Mathf.Clamp01(e / p.Grow)) : 1f;
        p.T.localScale = Vector3.LerpUnclamped(p.S0, p.S1, k);
        if (p.Move)
        {
          // A lifted hop: linear travel plus a parabolic swell.
          float m = Mathf.Clamp01(e / span);
          // The lift is Arc × 4m(1 - m), exactly Arc at the midpoint: an arc of 1.2 lifts the
          // piece 1.2 at half its flight.
          var pos = Vector3.LerpUnclamped(p.P0, p.P1, m) + Vector3.up * (p.Arc * 4f * m * (1f - m));
          if (p.Aim)
          {
            // The derivative of the flight path, so an aimed piece pitches up as it rises and down
            // as it falls.
            var tangent = (p.P1 - p.P0) + Vector3.up * (p.Arc * 4f * (1f - 2f * m));
            if (tangent.sqrMagnitude > 1e-6f) p.T.rotation = Quaternion.LookRotation(tangent);
          }
          p.T.position = pos;
        }
        // Spin is applied about the built rotation and replaces any aim set above.
        if (p.Spin != 0f) p.T.rotation = p.Q * Quaternion.Euler(0f, p.Spin * e, 0f);
        if (p.Alpha)
        {
          // Alpha planes dissolve by dimming the baked colours rather than
          // the material; a change too small to show is skipped.
          float pa = Mathf.Clamp01(fade * p.Peak);
          // The last alpha is stored in the part before the colours are rewritten.
          if (Mathf.Abs(pa - p.LastAlpha) < 1f / 255f) continue;
          p.LastAlpha = pa;
          fx.Parts[i] = p;
          _cols.Clear();
          for (int c = 0; c < p.Base.Length; c++)
          {
            var co = p.Base[c];
            co.a = (byte)(co.a * pa);
            _cols.Add(co);
          }
          p.Own.SetColors(_cols);
        }
        else SetBoost(p.R, p.Peak * fade);
      }

      // The light rises over 0.05 s and falls over the last 60% of its window: with a window of
      // 0.2 to 0.6 the fall spans 0.24 s, so at 0.5 it is 0.1 / 0.24 ≈ 0.42 of peak.
      if (fx.Light != null)
      {
        float ft = t - fx.LightT0;
        float a = 0f;
        if (t >= fx.LightT0 && t <= fx.LightT1)
          a = Mathf.Clamp01(ft / 0.05f) * Mathf.Clamp01((fx.LightT1 - t) / Mathf.Max(0.05f, (fx.LightT1 - fx.LightT0) * 0.6f));
        if (fx.LightFlicker > 0f) a *= 0.35f + 0.65f * Mathf.PerlinNoise(t * fx.LightFlicker, 3.1f);
        fx.Light.intensity = fx.LightPeak * a;
      }

      for (int i = 0; i < fx.Cues.Count; i++)
      {
        var c = fx.Cues[i];
        if (c.Done || t < c.At) continue;
        int n;
        // A burst emits its whole count once. A stream of 160 per second at a 0.016 s frame owes
        // 2.56, emits 2 and carries 0.56; a frame is capped at 60 and any excess owed is dropped.
        if (c.Until <= c.At) { n = (int)c.N; c.Done = true; }
        else
        {
          c.Carry += c.N * dt;
          n = Mathf.Min(60, (int)c.Carry);
          c.Carry -= (int)c.Carry;
          if (t >= c.Until) c.Done = true;
        }
        if (n > 0) using (MkRun.Auto()) Run(fx, ref c, n);
        // The cue is a struct, so its Carry and Done are written back.
        fx.Cues[i] = c;
      }
    }

    /// <summary>
    /// The shared property block is overwritten before each use, so it carries only the boost.
    /// </summary>
    private void SetBoost(Renderer r, float v)
    {
      _mpb.SetFloat(BoostId, v);
      r.SetPropertyBlock(_mpb);
    }

    /// <summary>
    /// Lifts a 2D draw onto the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector2 d) { return new Vector3(d.x, 0f, d.y); }

    // One cue, one moment: n particles are born at once, built from the cue's
    // own shape.
    private void Run(Fx fx, ref Cue c, int n)
    {
      // Particle size shrinks with quality from 55% at 0 to full at 1: quality 0.35 gives 0.7725.
      float scale = fx.Q;
      float live = Mathf.Lerp(0.55f, 1f, scale);
      if (scale < 1f)
      {
        // A reduced-quality cast thins its particles, rounding at random.
        float raw = n * scale; n = (int)raw;
        // Rounds at random: 30 particles at quality 0.35 gives 10.5, so 10 or 11 with even odds.
        if (Random.value < raw - n) n++;
      }
      for (int i = 0; i < n; i++)
      {
        Vector3 p, v;
        // Each particle's speed is the cue's speed times 0.55 to 1.
        float spin = c.Speed * Random.Range(0.55f, 1f);
        Vector3 jitter = Random.insideUnitSphere * (spin * 0.25f);
        float life;
        switch (c.Pat)
        {
          case Pat.Burst:
            p = c.P + Random.insideUnitSphere * c.R;
            // Directions are random but pulled towards the cue's V.
            v = (Random.onUnitSphere + c.V).normalized * spin;
            break;
          case Pat.Disc:
            p = c.P + Flat(Random.insideUnitCircle * c.R);
            v = c.V * spin + jitter;
            break;
          case Pat.Edge:
            {
              float a = Random.value * Mathf.PI * 2f;
              var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
              p = c.P + dir * c.R;
              // Born on a ring of radius R and pushed outward by Len times speed as well as along
              // V.
              v = c.V * spin + dir * (spin * c.Len) + jitter * 0.5f;
              break;
            }
          case Pat.Line:
            {
              var lat = Vector3.Cross(Vector3.up, c.Axis);
              p = c.P + c.Axis * (c.Len * Random.value) + lat * Random.Range(-c.R, c.R);
              v = c.V * spin + jitter;
              break;
            }
          case Pat.Sector:
            {
              var fwd = Quaternion.Euler(0f, Random.Range(-42f, 42f), 0f) * c.Axis;
              // sqrt: a plain area draw crowds the middle of a circle.
              p = c.P + fwd * (Mathf.Sqrt(Random.value) * c.Len);
              // Points spread through a 84 degree wedge around Axis out to Len.
              v = c.V * spin + fwd * (spin * 0.35f) + jitter;
              break;
            }
          case Pat.Rain:
            {
              var top = c.P + Flat(Random.insideUnitCircle * c.R);
              p = top + Vector3.up * c.Len + (-c.Axis * c.Len * 0.45f);
              // Each drop lands on its own spot as its life ends.
              v = (top - p) / (c.Life * 0.92f);
              // Each drop starts Len above and 0.45 × Len back along -Axis; with Axis zero it
              // falls straight down. Its speed makes it land at 92% of its life.
              break;
            }
          case Pat.Vortex:
            {
              var inward = Flat(Random.insideUnitCircle * c.R);
              var tangent = Vector3.Cross(Vector3.up, inward);
              var spiral = tangent.normalized;
              p = c.P + inward;
              // Swirl, climb and draw in all at once.
              v = spiral * spin + Vector3.up * (spin * 0.6f) - inward.normalized * (spin * 0.25f);
              // Born on a disc and moved along the tangent, up at 0.6 of speed and in towards the
              // centre at 0.25 of speed.
              break;
            }
          // Born across the part's right axis within ±R and up to Len above it.
          default: // Trail: behind a part, on that part's own axes
            {
              var t = fx.Parts[c.Part].T;
              p = t.position + t.right * Random.Range(-c.R, c.R) + Vector3.up * (c.Len * Random.value);
              v = c.V * spin + jitter;
              break;
            }
        }
        // Lifetimes vary from 75% to 105%, except for rain, which keeps the exact life its landing
        // speed was worked out for.
        life = c.Life * Random.Range(0.75f, 1.05f);
        Emit(c.Em, p, v, c.Size * live * Random.Range(0.7f, 1.25f),
          c.Pat == Pat.Rain ? c.Life : life, Color.Lerp(c.C1, c.C2, Random.value));
      }
    }

    /// <summary>
    /// The entry leaves _fx first, then its holdings are released. The wind-up map is cleared only
    /// if it still points to this effect, so a newer telegraph under the same id is kept.
    /// </summary>
    private void End(int i)
    {
      var fx = _fx[i];
      _fx.RemoveAt(i);
      if (fx.Budgeted) Budget.End();
      if (fx.WindupId != 0 && _windups.TryGetValue(fx.WindupId, out var w) && w == fx) _windups.Remove(fx.WindupId);
      if (!ReferenceEquals(fx.Light, null)) LightCount--;   // counted even when destroyed with its root
      for (int p = 0; p < fx.Parts.Count; p++)
        if (fx.Parts[p].Own != null) UnityEngine.Object.Destroy(fx.Parts[p].Own);
      // Deactivated first so it disappears this frame, since Destroy only takes effect at the end
      // of the frame.
      if (fx.Go != null) { fx.Go.SetActive(false); Destroy(fx.Go); }
    }

    // Applies the first frame at once, so a new effect never shows unposed.
    private GameObject Ready(Fx fx)
    {
      // A zero-delta tick sets each part's scale, position, renderer state and fade before the
      // object is first drawn.
      Tick(fx, 0f);
      return fx.Go;
    }

    /// <summary>
    /// Level 7 uses 3 × r capped at 36, level 6 2.6 × r and lower levels 2.2 × r, both capped at
    /// 28; the floor is always 4. Radius 5 at level 5 gives 11, radius 0 gives 4, radius 15 at
    /// level 7 gives 36.
    /// </summary>
    public static float BeatSize(int level, float r)
    {
      return Mathf.Clamp((level >= 7 ? 3f : level >= 6 ? 2.6f : 2.2f) * r, 4f, level >= 7 ? 36f : 28f);
    }

    /// <summary>
    /// Ground shade laid under an epic hit, with a purple default for kinds not listed.
    /// </summary>
    private static Color Dark(string kind, float a)
    {
      switch (kind)
      {
        case "quake": return new Color(0.2f, 0.1f, 0.04f, a);
        case "tsunami": return new Color(0.02f, 0.08f, 0.25f, a);
        case "storm": return new Color(0.04f, 0.05f, 0.22f, a);
        case "gore": return new Color(0.28f, 0f, 0.02f, a);
        case "venom": return new Color(0.04f, 0.16f, 0.03f, a);
        default: return new Color(0.09f, 0f, 0.16f, a);
      }
    }
  }
}
