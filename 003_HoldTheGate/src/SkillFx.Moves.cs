/*
 * Builds the arena's visuals one event at a time: telegraphs for level 5+ wind-ups, the fourteen
 * skill kinds, bolts, the wrath strike and heals. PlaySkill chooses a kind, admits the cast
 * through the budget (recasts more strictly), ends the matching telegraph, runs the kind's builder
 * with the current quality and lite flags, lays the epic layer over level 5+ hits, then calls Feel
 * and raises the title and callout. Telegraphs live in _windups under their event id, and _titled
 * records which ids already showed a title so the resolving skill does not show it twice. The
 * palette uses plain colours mostly for particles and lights, V colours for alpha pieces and G
 * colours for glow pieces.
 */
using System.Collections.Generic;
using BelreLio.Kit;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HoldTheGate
{
  // Wind-ups, the skill builds, bolts, the wrath strike and heals.
  sealed partial class SkillFx
  {
    /// <summary>
    /// Live telegraphs by event id; PlaySkill and CancelWindup end them.
    /// </summary>
    private readonly Dictionary<int, Fx> _windups = new();
    /// <summary>
    /// Event ids whose wind-up already showed the title and callout.
    /// </summary>
    private readonly HashSet<int> _titled = new();
    /// <summary>
    /// Recasts admitted at reduced quality.
    /// </summary>
    public int Degraded { get; private set; }

    private static readonly Color Gold = new Color(1f, 0.78f, 0.28f);
    private static readonly Color Sun = new Color(1f, 0.93f, 0.62f);
    private static readonly Color Sky = new Color(0.35f, 0.72f, 1f);
    private static readonly Color Ice = new Color(0.78f, 0.92f, 1f);
    private static readonly Color Flame = new Color(1f, 0.42f, 0.1f);
    private static readonly Color Ember = new Color(1f, 0.72f, 0.22f);
    private static readonly Color Earth = new Color(0.6f, 0.4f, 0.22f);
    private static readonly Color Lava = new Color(1f, 0.55f, 0.15f, 0.95f);
    private static readonly Color Sea = new Color(0.1f, 0.42f, 1f, 0.8f);
    private static readonly Color Foam = new Color(0.88f, 0.97f, 1f, 0.95f);
    private static readonly Color StormBlue = new Color(0.55f, 0.66f, 1f);
    private static readonly Color Cloud = new Color(0.1f, 0.11f, 0.2f, 0.88f);
    private static readonly Color Crimson = new Color(1f, 0.16f, 0.32f);
    private static readonly Color Violet = new Color(0.68f, 0.3f, 1f);
    private static readonly Color Ghost = new Color(0.35f, 1f, 0.55f);
    private static readonly Color Hex = new Color(0.3f, 1f, 0.32f);
    private static readonly Color Stone = new Color(0.56f, 0.62f, 0.56f, 0.85f);
    private static readonly Color Blood = new Color(0.95f, 0.08f, 0.14f);
    private static readonly Color Toxic = new Color(0.55f, 1f, 0.15f, 0.9f);
    private static readonly Color Abyss = new Color(0.1f, 0.02f, 0.16f, 0.95f);
    private static readonly Color Soul = new Color(0.65f, 1f, 0.85f, 0.9f);
    private static readonly Color White = Color.white;
    private static readonly Color Shade = new Color(0.12f, 0.03f, 0.2f, 0.75f);
    private static readonly Color GoldV = new Color(1f, 0.62f, 0.05f, 0.9f);
    private static readonly Color SkyV = new Color(0.12f, 0.5f, 1f, 0.85f);
    private static readonly Color FlameV = new Color(1f, 0.3f, 0.02f, 0.9f);
    private static readonly Color EarthV = new Color(0.45f, 0.2f, 0.06f, 0.8f);
    private static readonly Color SeaV = new Color(0.02f, 0.3f, 0.9f, 0.65f);
    private static readonly Color StormV = new Color(0.2f, 0.28f, 0.95f, 0.85f);
    private static readonly Color CrimsonV = new Color(0.95f, 0.05f, 0.25f, 0.9f);
    private static readonly Color VioletV = new Color(0.5f, 0.12f, 0.95f, 0.85f);
    private static readonly Color GhostV = new Color(0.1f, 0.9f, 0.4f, 0.85f);
    private static readonly Color HexV = new Color(0.15f, 0.85f, 0.1f, 0.9f);
    private static readonly Color BloodV = new Color(0.7f, 0f, 0.06f, 0.85f);
    private static readonly Color ToxicV = new Color(0.4f, 0.9f, 0f, 0.6f);
    private static readonly Color GoldG = new Color(1f, 0.55f, 0.02f);
    private static readonly Color SkyG = new Color(0.08f, 0.45f, 1f);
    private static readonly Color FlameG = new Color(1f, 0.25f, 0.02f);
    private static readonly Color LavaG = new Color(1f, 0.33f, 0f);
    private static readonly Color CrimsonG = new Color(1f, 0.02f, 0.22f);
    private static readonly Color VioletG = new Color(0.55f, 0.06f, 1f);
    private static readonly Color GhostG = new Color(0.05f, 1f, 0.35f);
    private static readonly Color ToxicG = new Color(0.42f, 1f, 0f);
    private static readonly Color StormG = new Color(0.2f, 0.3f, 1f);

    /// <summary>
    /// Number of kinked bolt shapes the storm draws from; seeds run from 0 to 31.
    /// </summary>
    private const int KinkPool = 32;
    /// <summary>
    /// Running counter for the seed hash; shared by all storms and free to wrap.
    /// </summary>
    private static uint _kinkCount;

    // ---- wind-ups -----------------------------------------------------------

    // A level 5+ skill announces itself: a shrinking telegraph on the target,
    // the title and callout, and the camera. The skill itself later ends it.
    private GameObject PlayWindup(ArenaEvent e, ArenaView view = null)
    {
      // Nothing is shown for Side.None or below level 5. A recast wind-up is dropped on a crowded
      // table, under full quality. An unknown kind falls back to the kind in the skill table for
      // that side and level.
      if (e.Side == Side.None) return null;
      int level = Mathf.Clamp(e.Level, 1, Roster.Levels);
      if (level < 5) return null;
      if (e.IsRecast && RecastQuality() < FullQuality) return null;
      string kind = IsKind(e.Kind) ? e.Kind : Skills.Of(e.Side, level).Kind;
      Vector3 centre = ArenaView.ToWorld(e.X, e.Z);
      float radius = Mathf.Max(0f, (float)e.Radius);
      float size = BeatSize(level, radius);
      bool olympus = e.Side == Side.Olympus;
      // A telegraph already running for this id is ended on the next Update by pushing its age to
      // its life.
      if (_windups.TryGetValue(e.Id, out var old) && old != null) old.Age = old.Life;
      // Telegraphs are not budgeted and live 0.55 s.
      var fx = Begin("Telegraph " + kind, "telegraph", level, e.Side, centre, Vector3.forward, radius, 0.55f, false);
      fx.WindupId = e.Id;
      var colour = olympus ? GoldG : CrimsonG;
      // Both pieces shrink from 1.8 × size to size over 0.5 s. The spinning quad's brightness
      // rises with level: GlowBoost at level 5, 2.6 at level 7.
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Telegraph", MeshGen.FlatQuad(colour), Dot, Ground(centre, 0.12f),
        Quaternion.identity, Disc(size), mat: FxMat("magic_03", true, SparkBoost)), 0f, TelegraphSeconds, 0.06f, 0.1f),
        Disc(size * 1.8f), 0.5f), 90f), GlowBoost + 0.4f * (level - 5)));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Telegraph Ring", MeshGen.FxRing(48, 0.9f, colour), Dot, Ground(centre, 0.1f),
        Quaternion.identity, Disc(size), additive: false, glow: true), 0f, TelegraphSeconds, 0.06f, 0.08f),
        Disc(size * 1.8f), 0.5f), 1.4f));
      _windups[e.Id] = fx;
      // A recast's telegraph gets no title, callout or camera. Otherwise a level 7 with a known
      // caster takes a hero shot on the caster, and any other goes to the target under Cinematic's
      // cooldown and level rules.
      if (!e.IsRecast)
      {
        _titled.Add(e.Id);
        ShowTitle(e);
        NameCallout(e);
        GameObject casterGo = null;
        bool caster = view != null && e.Id != 0 && view.TryGet(e.Id, out casterGo);
        if (level >= 7 && caster) Cinematic(casterGo.transform.position, 7, true);
        else Cinematic(centre, level);
      }
      return Ready(fx);
    }

    private void CancelWindup(ArenaEvent e)
    {
      // The telegraph ends on the next Update; End then finds it no longer in the map.
      if (_windups.TryGetValue(e.Id, out var fx) && fx != null) fx.Age = fx.Life;
      _windups.Remove(e.Id);
      // A cancelled level 7 gives the camera back, unless the strike shot already has it.
      if (e.Level >= 7 && Rig != null && !Rig.InStrikeShot) Rig.EndCinematic();
      // The title is hidden only if this id raised it.
      if (_titled.Remove(e.Id) && HtgHud.Current != null) HtgHud.Current.HideSkillTitle();
    }

    // The fuller the budget, the less detail a recast gets; a full kit budget
    // caps it lower still.
    private float RecastQuality()
    {
      // Quality falls with the game budget's fill: up to 25% of MaxActive gives 1, 50% gives
      // 0.625, 75% or more gives 0.25. A full kit budget caps it at 0.35.
      float q = Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(0.25f, 0.75f,
        Budget.Active / (float)Mathf.Max(1, Budget.MaxActive)));
      var fx = FxDirector.I;
      if (fx != null && fx.Budget != null && fx.Budget.Active >= fx.Budget.MaxActive)
        q = Mathf.Min(q, 0.35f);
      return q;
    }

    // Returns false when this recast is shed outright.
    private bool AdmitRecast(int level, out float q)
    {
      // Admitted at tier 4 whatever the level. Quality is read before the slot is taken, so this
      // recast does not count against itself.
      q = RecastQuality();
      if (!Budget.TryStart(4)) { Skipped++; return false; }
      if (q < 1f) Degraded++;
      return true;
    }

    /// <summary>
    /// Uses the same kind fallback as PlayWindup.
    /// </summary>
    private void ShowTitle(ArenaEvent e)
    {
      var hud = HtgHud.Current;
      if (hud != null) hud.ShowSkillTitle(e.Side, Mathf.Clamp(e.Level, 1, Roster.Levels),
        IsKind(e.Kind) ? e.Kind : Skills.Of(e.Side, e.Level).Kind);
    }

    // The extra impact layered on level 5+ skills: a dark ground, scorch and
    // cracks, a shockwave, debris, smoke, fire, sparks and, at 6+, bolts.
    private void Epic(Fx fx, Vector3 centre, float r, string kind, bool lite)
    {
      // Intensity is 1/3 at level 5, 2/3 at level 6 and 1 at level 7.
      int level = fx.Level;
      float intensity = (level - 4) / 3f;
      bool olympus = fx.Side == Side.Olympus;
      var ring = olympus ? Gold : Crimson;
      var sky = olympus ? Sun : Violet;
      var base0 = olympus ? Sky : Ghost;
      var oRing = olympus ? GoldG : CrimsonG;
      var stone = olympus ? new Color(0.9f, 0.82f, 0.62f) : new Color(0.32f, 0.18f, 0.42f);
      float stay = BeatSize(level, r);
      var up = Vector3.up;

      // The effect lives at least 3 s (1.6 s lite) so the epic layer can finish.
      fx.Life = Mathf.Max(fx.Life, lite ? 1.6f : 3f);
      // An existing light gets up to 50% brighter at level 7.
      if (fx.Light != null) fx.LightPeak *= 1f + 0.5f * intensity;

      Add(fx, Window(Piece(fx, "Epic Ground", MeshGen.FxDisc(Dark(kind, 0.62f), 0.8f), Dot, Ground(centre), Quaternion.identity, Disc(stay * 1.05f), additive: false), 0.04f, lite ? 1.2f : 2.2f, 0.05f, 0.9f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Epic Shockwave", MeshGen.FxRing(48, 0.7f, oRing), Dot, Ground(centre, 0.13f), Quaternion.identity, Disc(stay * 1.15f), additive: false, glow: true), 0.04f, 0.75f, 0.02f, 0.4f), Disc(0.25f * stay), 0.35f), 1.4f));
      // A lite table skips the scorch and crack decals.
      if (!lite)
      {
        Add(fx, Window(Piece(fx, "Epic Scorch", MeshGen.FlatQuad(new Color(0.05f, 0.03f, 0.02f, 0.85f)), Dot, Ground(centre, 0.06f), Quaternion.Euler(0f, Random.value * 360f, 0f), Disc(stay * 0.95f), additive: false, mat: FxMat("scorch_02", false, 1f)), 0.04f, DecalSeconds, 0.04f, 0.8f));
        Add(fx, Window(Piece(fx, "Epic Cracks", MeshGen.FlatQuad(new Color(0.02f, 0.01f, 0.01f, 0.9f)), Dot, Ground(centre, 0.07f), Quaternion.Euler(0f, Random.value * 360f, 0f), Disc(stay * 1.05f), additive: false, mat: FxMat("spark_01", false, 1f)), 0.06f, DecalSeconds, 0.05f, 0.8f));
      }
      fx.Cues.Add(Burst(0.04f, Em.Burst, Pat.Burst, centre + up * 1.2f, 1, ring, sky, stay * 0.85f, 0f, 0.5f));
      fx.Cues.Add(Burst(0.14f, Em.Burst, Pat.Burst, centre + up * 3.2f, 1, sky, ring, stay * 0.6f, 0f, 0.4f));
      fx.Cues.Add(Burst(0.04f, Em.Halo, Pat.Burst, centre + up * 0.8f, 1, sky, ring, stay * 1.3f, 0f, 0.7f));
      float rise = level >= 6 ? 1.9f : 1.4f;
      // Debris counts scale with intensity: at level 7 the inner burst has 14 + 26 = 40 pieces.
      fx.Cues.Add(With(Burst(0.04f, Em.Debris, Pat.Burst, Ground(centre, 0.3f), 14 + (int)(26f * intensity), Color.white, stone, rise, 13f, 1.5f), r * 0.3f));
      fx.Cues.Add(With(Burst(0.04f, Em.Debris, Pat.Edge, Ground(centre, 0.3f), 8 + (int)(14f * intensity), stone, Color.white, rise * 0.9f, 7f, 1.4f), r * 0.85f, up * 0.7f, len: 0.35f));
      fx.Cues.Add(With(Burst(0.04f, Em.Smoke, Pat.Edge, Ground(centre, 0.5f), 8 + (int)(10f * intensity), stone, stone, 5.6f, 2.6f, 2.2f), r * 0.8f, up * 0.5f, len: 0.3f));
      fx.Cues.Add(With(Stream(0.04f, 0.84f, Em.Fire, Pat.Disc, Ground(centre, 0.2f), 26f + 30f * intensity, ring, olympus ? Flame : sky, 1.8f, 2.8f, 1f), r * 0.7f, up));
      fx.Cues.Add(With(Burst(0.04f, Em.Spark, Pat.Burst, centre + up * 0.6f, 30 + (int)(40f * intensity), sky, ring, 0.32f, 15f, 0.8f), 0.4f));
      fx.Cues.Add(With(Burst(0.04f, Em.Trail, Pat.Burst, centre + up * 0.6f, 20 + (int)(30f * intensity), sky, ring, 0.75f, 20f, 0.8f), 0.3f, up * 0.6f));
      fx.Cues.Add(With(Stream(0.04f, 1.24f, Em.Glint, Pat.Disc, Ground(centre, 0.8f), 18f + 22f * intensity, Color.white, sky, 0.95f, 1.6f, 0.9f), r, up));
      // Level 7 adds seven bolt flares on the ground, level 6 three, level 5 none.
      if (level >= 7) fx.Cues.Add(With(Burst(0.09f, Em.Bolt, Pat.Disc, Ground(centre, 2.4f), 7, base0, Color.white, 5.5f, 0f, 0.3f), r * 0.9f));
      else if (level >= 6) fx.Cues.Add(With(Burst(0.09f, Em.Bolt, Pat.Disc, Ground(centre, 2.2f), 3, base0, Color.white, 4.5f, 0f, 0.26f), r * 0.8f));
    }

    /// <summary>
    /// Same x and z, with the height replaced by y.
    /// </summary>
    private static Vector3 Ground(Vector3 p, float y = 0.05f) { return new Vector3(p.x, y, p.z); }

    /// <summary>
    /// Scale for flat ground pieces: d across and 1 tall.
    /// </summary>
    private static Vector3 Disc(float d) { return new Vector3(d, 1f, d); }

    /// <summary>
    /// Sets the part's Peak, its brightness or alpha multiplier.
    /// </summary>
    private static Part Pulse(Part p, float peak) { p.Peak = peak; return p; }

    /// <summary>
    /// Sets the part's spin in degrees per second about the up axis.
    /// </summary>
    private static Part Spin(Part p, float degPerSecond) { p.Spin = degPerSecond; return p; }

    /// <summary>
    /// Sets the part's noise flicker rate; 0 leaves it steady.
    /// </summary>
    private static Part Flicker(Part p, float flicker) { p.Flicker = flicker; return p; }

    // ---- kind and callout ---------------------------------------------------

    private GameObject PlaySkill(ArenaEvent e, ArenaView view)
    {
      // Lite mode starts when the game budget is at least half full, 12 of 24 active. A level 5+
      // recast goes through AdmitRecast; anything else through Admit with its level as tier.
      if (e.Side == Side.None) return null;
      int level = Mathf.Clamp(e.Level, 1, Roster.Levels);
      var skill = Skills.Of(e.Side, level);
      string kind = e.Kind;
      if (!IsKind(kind)) kind = skill.Kind;
      float q = 1f;
      bool lite = Budget.Active >= MaxActive * 0.5f;
      if (e.IsRecast && level >= 5)
      {
        // A recast is drawn softened or dropped on a crowded table rather
        // than admitted as if it were the only thing on screen.
        if (!AdmitRecast(level, out q)) return null;
      }
      else if (!Admit(level)) return null;
      _q = q;
      _lite = lite;

      // The wind-up this resolves is finished before its replacement appears.
      _windups.TryGetValue(e.Id, out var wu);
      // The telegraph ends on the next Update, so it does not linger under the hit.
      if (wu != null) wu.Age = wu.Life;

      // A cast whose wind-up already announced it keeps that announcement.
      bool first = !_titled.Remove(e.Id);
      // Radius is never negative.
      float radius = Mathf.Max(0f, (float)e.Radius);
      Vector3 centre = ArenaView.ToWorld(e.X, e.Z);
      Vector3 castDir = e.Side == Side.Olympus ? Vector3.right : Vector3.left;
      GameObject casterGo = null;
      bool caster = view != null && e.Id != 0 && view.TryGet(e.Id, out casterGo);
      // The strike comes from the caster if the view knows it; otherwise it starts behind the
      // target along the side's direction by max(radius, 1), and point skills with no caster start
      // 6 units back.
      Vector3 from = caster ? Ground(casterGo.transform.position, 0f)
        : centre - castDir * Mathf.Max(radius, 1f);
      Vector3 dir = centre - from;
      dir.y = 0f;
      // A caster standing on the target falls back to the side's direction.
      if (dir.sqrMagnitude < 0.0001f) dir = castDir;
      dir.Normalize();
      if (!caster && skill.Shape == SkillShape.Single) from = centre - dir * 6f;
      Fx fx;
      Color colour;
      switch (kind)
      {
        case "spear": fx = Spear(e, from, centre, dir); colour = Gold; break;
        case "slash": fx = Slash(e, centre, dir); colour = Crimson; break;
        case "volley": fx = Volley(e, centre, dir, radius); colour = Sky; break;
        case "hexfire": fx = Hexfire(e, centre, radius); colour = Hex; break;
        case "charge": fx = Charge(e, from, centre, dir, radius); colour = Sky; break;
        case "swoop": fx = Swoop(e, from, centre, dir, radius); colour = Violet; break;
        case "firering": fx = FireRing(e, centre, radius); colour = Flame; break;
        case "petrify": fx = Petrify(e, centre, radius); colour = Ghost; break;
        case "quake": fx = Quake(e, from, centre, dir, radius); colour = Lava; break;
        case "gore": fx = Gore(e, from, centre, dir, radius); colour = Blood; break;
        case "tsunami": fx = Tsunami(e, centre, dir, radius); colour = Sky; break;
        case "venom": fx = Venom(e, centre, radius); colour = Toxic; break;
        case "storm": fx = Storm(e, centre, radius); colour = StormBlue; break;
        default: fx = Underworld(e, centre, radius); colour = Violet; break;
      }
      // Reset so effects built outside PlaySkill are not softened.
      _q = 1f;
      _lite = false;
      // The epic layer needs level 5+ and at least full quality.
      if (level >= 5 && q >= FullQuality) Epic(fx, centre, radius, kind, lite);
      // Line skills aim the camera 2r along the strike from its origin, cones 1.5r, everything
      // else the target.
      var focus = skill.Shape == SkillShape.Line ? from + dir * (2f * radius)
        : skill.Shape == SkillShape.Cone ? from + dir * (1.5f * radius) : centre;
      // first decides whether level 5 and 6 may take the camera; a wind-up that already did so
      // leaves it alone.
      Feel(level, focus, colour, caster ? casterGo.transform.position : null, e.IsRecast, first);
      // Only first-time, non-recast level 5+ casts raise the title here; the others were titled by
      // their wind-up.
      if (!e.IsRecast && level >= 5 && first) { ShowTitle(e); NameCallout(e); }
      return Ready(fx);
    }

    /// <summary>
    /// The fourteen kinds with a builder; anything else falls back to the skill table's kind in
    /// PlayWindup, PlaySkill and ShowTitle.
    /// </summary>
    private static bool IsKind(string k)
    {
      switch (k)
      {
        case "spear":
        case "slash":
        case "volley":
        case "hexfire":
        case "charge":
        case "swoop":
        case "firering":
        case "petrify":
        case "quake":
        case "gore":
        case "tsunami":
        case "venom":
        case "storm":
        case "underworld":
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// The effect joins _fx at once, so Update ends it even if a builder adds no parts. It takes
    /// its quality from _q and its birth from unscaled time.
    /// </summary>
    private Fx Begin(string name, string kind, int level, Side side, Vector3 at, Vector3 dir, float r, float life,
      bool budgeted = true)
    {
      var fx = new Fx
      {
        Kind = kind, Level = level, Side = side, At = at, Dir = dir, R = r, Life = life,
        Born = Time.unscaledTime, Budgeted = budgeted, Q = _q
      };
      fx.Go = new GameObject(name);
      fx.Tr = fx.Go.transform;
      fx.Tr.SetParent(EffectRoot, false);
      fx.Tr.position = at;
      _fx.Add(fx);
      return fx;
    }

    /// <summary>
    /// Skill effects always count against the budget and take the event's level and side.
    /// </summary>
    private Fx Begin(ArenaEvent e, string kind, Vector3 at, Vector3 dir, float r, float life)
    {
      return Begin("Skill " + kind, kind, e.Level, e.Side, at, dir, r, life);
    }

    // ---- the skills ---------------------------------------------------------

    private Fx Spear(ArenaEvent e, Vector3 caster, Vector3 centre, Vector3 dir)
    {
      // A glowing dart flies from 1.8 up at the caster to the target in 0.22 s with an arc of 1.2;
      // motes stream behind it. At 0.22 s it lands: footprint, flash, sparks, a flare and a light
      // from 0.2 to 0.6 s.
      var fx = Begin(e, "spear", centre, dir, 0f, 1.1f);
      var from = caster + Vector3.up * 1.8f;
      var to = centre + Vector3.up * 0.5f;
      int spear = Add(fx, Pulse(Fly(Window(Piece(fx, "Spear", MeshGen.FxDart(GoldG), Streak, from, Quaternion.LookRotation(dir),
        new Vector3(0.9f, 0.9f, 4.4f), additive: false, glow: true), 0f, 0.22f, 0.02f, 0.03f), from, to, 1.2f), 2.8f));
      Add(fx, Fly(Window(Piece(fx, "Spear Glow", MeshGen.FxDart(GoldV), Streak, from, Quaternion.LookRotation(dir),
        new Vector3(2.1f, 2.1f, 5.6f), additive: false), 0f, 0.22f, 0.02f, 0.03f), from, to, 1.2f));
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(28, 0.45f, GoldV), Dot, Ground(centre),
        Quaternion.identity, Disc(SingleFootprint), additive: false), 0.2f, 1.1f, 0.04f, 0.5f), Disc(0.8f), 0.18f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Spear Flash", MeshGen.FxDisc(GoldG, 0.3f), Dot, Ground(centre, 0.08f),
        Quaternion.identity, Disc(1.6f), additive: false, glow: true), 0.2f, 0.55f, 0.03f, 0.3f), Disc(0.6f), 0.12f), 1.6f));
      LightUp(fx, Gold, 4f, 8f, 0.2f, 0.6f);
      fx.Cues.Add(With(Stream(0f, 0.22f, Em.Mote, Pat.Trail, Vector3.zero, 160f, Sun, Gold, 0.35f, 0.6f, 0.3f), 0.1f, part: spear));
      fx.Cues.Add(Burst(0.22f, Em.Spark, Pat.Burst, to, 26, Gold, GoldV, 0.22f, 8f, 0.55f));
      fx.Cues.Add(Burst(0.22f, Em.Flare, Pat.Burst, to, 1, Gold, Gold, 2.6f, 0f, 0.3f));
      return fx;
    }

    /// <summary>
    /// Two crescents over the target spin in opposite directions while growing out of 45% scale in
    /// 0.1 s; sparks and motes follow at 0.05 s.
    /// </summary>
    private Fx Slash(ArenaEvent e, Vector3 centre, Vector3 dir)
    {
      var fx = Begin(e, "slash", centre, dir, 0f, 1f);
      var top = centre + Vector3.up * 1.2f;
      var l = Quaternion.Euler(0f, 0f, 35f) * Quaternion.Euler(-75f, 0f, 0f);
      var r = Quaternion.Euler(0f, 0f, -30f) * Quaternion.Euler(-75f, 0f, 0f);
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Slash Arc", MeshGen.FxCrescent(75f, CrimsonG), Dot,
        top, l, new Vector3(1.25f, 1f, 1.25f), additive: false, glow: true), 0f, 0.45f, 0.03f, 0.25f), new Vector3(0.45f, 1f, 0.45f), 0.1f), 330f), 1f));
      // The second crescent opens on the other hand just after the first.
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Slash Echo", MeshGen.FxCrescent(75f, VioletG), Dot,
        top + Vector3.up * 0.15f, r, new Vector3(1.2f, 1f, 1.2f), additive: false, glow: true), 0.07f, 0.5f, 0.03f, 0.25f), new Vector3(0.45f, 1f, 0.45f), 0.1f), -280f), 1f));
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(20, 0.5f, CrimsonV), Dot,
        Ground(centre), Quaternion.identity, Disc(SingleFootprint), additive: false), 0.05f, 1f, 0.04f, 0.45f), Disc(0.7f), 0.15f));
      Add(fx, Pulse(Window(Piece(fx, "Slash Glow", MeshGen.FxDisc(new Color(1f, 0.06f, 0.3f, 0.6f), 0.3f), Dot,
        Ground(centre, 0.08f), Quaternion.identity, Disc(1.5f), additive: false, glow: true), 0.05f, 0.5f, 0.03f, 0.3f), 1.4f));
      LightUp(fx, Crimson, 3.5f, 6f, 0.03f, 0.45f);
      fx.Cues.Add(Burst(0.05f, Em.Spark, Pat.Burst, top, 22, Crimson, Violet, 0.18f, 7f, 0.5f));
      fx.Cues.Add(With(Burst(0.05f, Em.Mote, Pat.Disc, Ground(centre, 0.4f), 14, Violet, Crimson, 0.38f, 2.5f, 0.6f), 0.8f));
      return fx;
    }

    /// <summary>
    /// Twenty-two gold streaks fall at once from 12 up and back along the strike; with a life of
    /// 0.34 they land after 0.34 × 0.92 ≈ 0.31 s, so the footprint at 0.28 s and the impact sparks
    /// at 0.33 s meet the drops.
    /// </summary>
    private Fx Volley(ArenaEvent e, Vector3 centre, Vector3 dir, float r)
    {
      var fx = Begin(e, "volley", centre, dir, r, 1.5f);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(40, 0.8f, GoldV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0.28f, 1.5f, 0.05f, 0.5f), Disc(1.2f * r), 0.2f));
      Add(fx, Window(Piece(fx, "Volley Glow", MeshGen.FxDisc(new Color(SkyV.r, SkyV.g, SkyV.b, 0.5f), 0.65f), Dot,
        Ground(centre, 0.07f), Quaternion.identity, Disc(1.9f * r), additive: false), 0.3f, 0.95f, 0.05f, 0.4f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Volley Ring", MeshGen.FxRing(40, 0.9f, SkyG), Dot,
        Ground(centre, 0.09f), Quaternion.identity, Disc(2.2f * r), additive: false, glow: true), 0.3f, 0.8f, 0.03f, 0.3f), Disc(0.6f * r), 0.3f), 1.5f));
      LightUp(fx, Sky, 4f, r + 6f, 0.3f, 0.85f);
      fx.Cues.Add(With(Burst(0f, Em.Rain, Pat.Rain, Ground(centre, 0.2f), 22, Gold, Sun, 0.4f, 0f, 0.34f), r * 0.85f, axis: dir, len: 12f));
      fx.Cues.Add(With(Burst(0.33f, Em.Spark, Pat.Disc, Ground(centre, 0.2f), 30, GoldV, Gold, 0.2f, 5f, 0.5f), r * 0.8f));
      fx.Cues.Add(With(Burst(0.33f, Em.Mote, Pat.Disc, Ground(centre, 0.3f), 24, SkyV, Sky, 0.45f, 2.5f, 0.7f), r * 0.9f));
      return fx;
    }

    /// <summary>
    /// Three hexagonal rings, the inner two counter-rotating, over a green glow, with a light
    /// flickering at rate 6 and a mote stream through most of the effect.
    /// </summary>
    private Fx Hexfire(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "hexfire", centre, Vector3.forward, r, 1.6f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(6, 0.8f, HexV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 1.6f, 0.05f, 0.5f), Disc(0.3f * r), 0.25f), 1f));
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Hex Sigil", MeshGen.FxRing(6, 0.9f, VioletV), Dot,
        Ground(centre, 0.07f), Quaternion.identity, Disc(1.45f * r), additive: false), 0.05f, 1.5f, 0.05f, 0.5f), Disc(0.3f * r), 0.25f), 60f), 1f));
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Hex Inner", MeshGen.FxRing(6, 0.7f, GhostG), Dot,
        Ground(centre, 0.08f), Quaternion.Euler(0f, 30f, 0f), Disc(1.15f * r), additive: false, glow: true), 0.05f, 1.5f, 0.05f, 0.5f), Disc(0.2f * r), 0.25f), -80f), 1.6f));
      Add(fx, Window(Piece(fx, "Hex Glow", MeshGen.FxDisc(new Color(0.1f, 0.6f, 0.15f, 0.45f), 0.65f), Dot,
        Ground(centre, 0.06f), Quaternion.identity, Disc(1.8f * r), additive: false), 0f, 1.2f, 0.05f, 0.5f));
      LightUp(fx, Hex, 4f, r + 6f, 0f, 0.9f, 6f);
      fx.Cues.Add(With(Stream(0.05f, 0.85f, Em.Mote, Pat.Disc, Ground(centre, 0.2f), 120f, HexV, Ghost, 0.6f, 4f, 0.7f), r * 0.9f));
      fx.Cues.Add(With(Burst(0.02f, Em.Spark, Pat.Edge, Ground(centre, 0.2f), 28, VioletV, GhostV, 0.22f, 5f, 0.6f), r, len: 0.5f));
      fx.Cues.Add(Burst(0f, Em.Flare, Pat.Burst, centre + Vector3.up, 1, Hex, Hex, r * 0.8f, 0f, 0.35f));
      return fx;
    }

    /// <summary>
    /// A strip 4r long and r/2 wide runs from the caster along the charge; the head flies to len ×
    /// 0.92 − width in 0.38 s. At r = 4 the strip is 16 long, 2 wide, and the head stops 12.72 out.
    /// </summary>
    private Fx Charge(ArenaEvent e, Vector3 caster, Vector3 centre, Vector3 dir, float r)
    {
      float len = 4f * r;
      float width = r / 2f;
      var fx = Begin(e, "charge", centre, dir, r, 1.7f);
      var ground = Quaternion.LookRotation(dir);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxStrip(SkyV), Dot,
        Ground(caster), ground, new Vector3(width, 1f, len), additive: false), 0f, 1.7f, 0.04f, 0.6f), new Vector3(width, 1f, 0.02f), 0.35f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Charge Core", MeshGen.FxStrip(SkyG), Dot,
        Ground(caster, 0.08f), ground, new Vector3(width * 0.4f, 1f, len), additive: false, glow: true), 0f, 1f, 0.04f, 0.5f), new Vector3(width * 0.4f, 1f, 0.02f), 0.35f), 1.8f));
      var from = Ground(caster, 0.3f);
      var to = Ground(caster + dir * (len * 0.92f - width), 0.3f);
      int head = Add(fx, Pulse(Fly(Window(Piece(fx, "Charge Head", MeshGen.FxChevron(GoldV), Dot,
        from, ground, new Vector3(width * 1.15f, 1f, width * 0.9f), additive: false), 0f, 0.38f, 0.02f, 0.08f), from, to, 0f), 1f));
      Add(fx, Pulse(Fly(Window(Piece(fx, "Charge Head Glow", MeshGen.FxChevron(GoldG), Dot,
        from + Vector3.up * 0.05f, ground, new Vector3(width * 0.7f, 1f, width * 0.6f), additive: false, glow: true), 0f, 0.38f, 0.02f, 0.08f),
        from + Vector3.up * 0.05f, to + Vector3.up * 0.05f, 0f), 1.8f));
      LightUp(fx, Sky, 4.5f, len * 0.6f, 0f, 0.8f);
      fx.Cues.Add(With(Stream(0f, 0.4f, Em.Puff, Pat.Line, Ground(caster, 0.3f), 110f, new Color(0.9f, 0.8f, 0.62f, 0.55f),
        new Color(0.75f, 0.65f, 0.5f, 0.5f), 1.4f, 1.2f, 1f), width * 0.5f, axis: dir, len: len));
      fx.Cues.Add(With(Stream(0f, 0.38f, Em.Mote, Pat.Trail, Vector3.zero, 170f, SkyV, GoldV, 0.5f, 1f, 0.35f), width * 0.5f, part: head));
      fx.Cues.Add(With(Burst(0.3f, Em.Spark, Pat.Line, Ground(caster, 0.2f), 34, GoldV, SkyV, 0.22f, 6f, 0.6f), width * 0.5f, axis: dir, len: len));
      return fx;
    }

    /// <summary>
    /// Wing chevrons dive from 3.2 above the caster to 1.2 above the far end of a 4r strip,
    /// trailing dark puffs and motes; sparks run the length of the strip at 0.35 s.
    /// </summary>
    private Fx Swoop(ArenaEvent e, Vector3 caster, Vector3 centre, Vector3 dir, float r)
    {
      float len = 4f * r;
      float width = r / 2f;
      var fx = Begin(e, "swoop", centre, dir, r, 1.7f);
      var ground = Quaternion.LookRotation(dir);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxStrip(Shade), Dot,
        Ground(caster), ground, new Vector3(width, 1f, len), additive: false), 0f, 1.7f, 0.05f, 0.6f), new Vector3(width, 1f, 0.02f), 0.4f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Swoop Edge", MeshGen.FxStrip(new Color(VioletV.r, VioletV.g, VioletV.b, 0.6f)), Dot,
        Ground(caster, 0.08f), ground, new Vector3(width * 0.85f, 1f, len), additive: false), 0f, 1.2f, 0.05f, 0.5f), new Vector3(width * 0.85f, 1f, 0.02f), 0.4f), 1f));
      var from = caster + Vector3.up * 3.2f;
      var to = Ground(caster + dir * (len * 0.92f - width), 1.2f);
      int wings = Add(fx, Pulse(Fly(Window(Piece(fx, "Swoop Wings", MeshGen.FxChevron(VioletG), Dot,
        from, ground, new Vector3(width * 1.2f, 1f, width * 1.1f), additive: false, glow: true), 0f, 0.42f, 0.03f, 0.1f), from, to, 0f), 1f));
      Add(fx, Pulse(Fly(Window(Piece(fx, "Swoop Wings Glow", MeshGen.FxChevron(CrimsonG), Dot,
        from, ground, new Vector3(width * 0.8f, 1f, width * 0.75f), additive: false, glow: true), 0.04f, 0.46f, 0.03f, 0.1f), from, to, 0f), 1f));
      LightUp(fx, Violet, 4.5f, len * 0.6f, 0f, 0.8f);
      fx.Cues.Add(With(Stream(0f, 0.42f, Em.Puff, Pat.Trail, Vector3.zero, 120f, new Color(0.18f, 0.05f, 0.28f, 0.85f),
        new Color(0.35f, 0.1f, 0.45f, 0.75f), 0.9f, 1.5f, 0.8f), width * 0.5f, part: wings));
      fx.Cues.Add(With(Stream(0f, 0.42f, Em.Mote, Pat.Trail, Vector3.zero, 140f, VioletV, CrimsonV, 0.45f, 1f, 0.4f), width * 0.55f, part: wings));
      fx.Cues.Add(With(Burst(0.35f, Em.Spark, Pat.Line, Ground(caster, 0.2f), 34, CrimsonV, VioletV, 0.22f, 6f, 0.6f), width * 0.5f, axis: dir, len: len));
      return fx;
    }

    /// <summary>
    /// Three rings shrink in from a fraction of their size, the shockwave fastest at 0.45 s; motes
    /// stream off the rim for most of the effect and the light flickers at rate 9.
    /// </summary>
    private Fx FireRing(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "firering", centre, Vector3.forward, r, 2.1f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(48, 0.7f, FlameV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 2.1f, 0.05f, 0.6f), Disc(0.5f * r), 0.3f), 1f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Fire Ring Core", MeshGen.FxRing(48, 0.88f, FlameG), Dot,
        Ground(centre, 0.08f), Quaternion.identity, Disc(1.85f * r), additive: false, glow: true), 0f, 1.7f, 0.05f, 0.5f), Disc(0.45f * r), 0.3f), 1.5f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Fire Shockwave", MeshGen.FxRing(48, 0.9f, GoldG), Dot,
        Ground(centre, 0.1f), Quaternion.identity, Disc(2.35f * r), additive: false, glow: true), 0f, 0.5f, 0.02f, 0.3f), Disc(0.3f * r), 0.45f), 1.6f));
      Add(fx, Window(Piece(fx, "Fire Glow", MeshGen.FxDisc(new Color(1f, 0.4f, 0.05f, 0.4f), 0.65f), Dot,
        Ground(centre, 0.06f), Quaternion.identity, Disc(1.6f * r), additive: false), 0f, 1.6f, 0.05f, 0.5f));
      LightUp(fx, Flame, 6f, r + 8f, 0f, 1.6f, 9f);
      fx.Cues.Add(With(Stream(0.05f, 1.4f, Em.Mote, Pat.Edge, Ground(centre, 0.2f), 260f, FlameV, Ember, 1f, 4.5f, 0.6f), r * 0.95f, len: 0f));
      fx.Cues.Add(With(Burst(0f, Em.Spark, Pat.Edge, Ground(centre, 0.3f), 44, FlameV, Ember, 0.24f, 7f, 0.6f), r * 0.3f, len: 1.2f));
      fx.Cues.Add(Burst(0f, Em.Flare, Pat.Burst, centre + Vector3.up, 1, Flame, Ember, r * 0.9f, 0f, 0.35f));
      return fx;
    }

    /// <summary>
    /// A glowing eye hangs 4.5 above the target for 0.95 s while the stone ground grows over 0.6 s,
    /// with cracks at a random turn; stone puffs and sparks follow at 0.25 to 0.3 s.
    /// </summary>
    private Fx Petrify(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "petrify", centre, Vector3.forward, r, 2.7f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(36, 0.75f, GhostV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 2.7f, 0.05f, 0.5f), Disc(0.4f * r), 0.25f), 1f));
      Add(fx, Grow(Window(Piece(fx, "Stone Ground", MeshGen.FxDisc(new Color(0.36f, 0.4f, 0.36f, 0.85f), 0.65f), Dot,
        Ground(centre, 0.07f), Quaternion.identity, Disc(1.95f * r), additive: false), 0.1f, 2.7f, 0.2f, 0.5f), Disc(0.1f * r), 0.6f));
      Add(fx, Pulse(Window(Piece(fx, "Stone Cracks", MeshGen.FxRing(7, 0.8f, new Color(0.18f, 0.24f, 0.2f, 0.9f)), Dot,
        Ground(centre, 0.09f), Quaternion.Euler(0f, Random.value * 360f, 0f), Disc(1.3f * r), additive: false), 0.25f, 2.6f, 0.1f, 0.5f), 1f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Medusa Eye", MeshGen.FxBall(GhostG), Dot,
        centre + Vector3.up * 4.5f, Quaternion.identity, Vector3.one * 1.8f, additive: false, glow: true), 0f, 0.95f, 0.05f, 0.35f), Vector3.one * 0.3f, 0.2f), 2.2f));
      Add(fx, Grow(Window(Piece(fx, "Medusa Iris", MeshGen.FxBall(GhostV), Dot,
        centre + Vector3.up * 4.5f, Quaternion.identity, Vector3.one * 2.6f, additive: false), 0f, 0.95f, 0.05f, 0.35f), Vector3.one * 0.3f, 0.2f));
      Add(fx, Pulse(Window(Piece(fx, "Medusa Gaze", MeshGen.FxCross(GhostG), Streak,
        Ground(centre, 0f), Quaternion.identity, new Vector3(1f, 4.5f, 1f), additive: false, glow: true), 0.05f, 0.6f, 0.03f, 0.3f), 1f));
      LightUp(fx, Ghost, 5f, r + 6f, 0f, 1f);
      fx.Cues.Add(With(Burst(0.25f, Em.Spark, Pat.Disc, Ground(centre, 0.3f), 40, new Color(0.7f, 0.75f, 0.7f), Ghost, 0.22f, 6f, 0.8f), r * 0.8f));
      fx.Cues.Add(With(Burst(0.3f, Em.Puff, Pat.Disc, Ground(centre, 0.5f), 26, new Color(0.6f, 0.65f, 0.6f, 0.6f), new Color(0.45f, 0.5f, 0.45f, 0.5f), 2.2f, 1f, 1.4f), r * 0.85f));
      fx.Cues.Add(With(Stream(0.3f, 2.3f, Em.Mote, Pat.Edge, Ground(centre, 0.2f), 50f, GhostV, Ghost, 0.45f, 1.8f, 0.8f), r, len: 0f));
      return fx;
    }

    /// <summary>
    /// A 45 degree cone 3r long from the caster, with four lava cracks at fixed angles and a gold
    /// front that lasts 0.45 s.
    /// </summary>
    private Fx Quake(ArenaEvent e, Vector3 caster, Vector3 centre, Vector3 dir, float r)
    {
      float len = 3f * r;
      var fx = Begin(e, "quake", centre, dir, r, 2.3f);
      var th = Quaternion.LookRotation(dir);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxSector(45f, EarthV), Dot,
        Ground(caster), th, Disc(len), additive: false), 0f, 2.3f, 0.04f, 0.7f), Disc(0.05f * len), 0.4f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Quake Magma", MeshGen.FxSector(40f, new Color(1f, 0.32f, 0.02f, 0.6f)), Dot,
        Ground(caster, 0.06f), th, Disc(len * 0.85f), additive: false), 0.05f, 1.9f, 0.1f, 0.6f), Disc(0.05f * len), 0.45f), 1f));
      float[] cracks = { -28f, -12f, 6f, 22f };
      for (int i = 0; i < cracks.Length; i++)
        Add(fx, Pulse(Grow(Window(Piece(fx, "Quake Crack", MeshGen.FxStrip(LavaG), Dot,
          Ground(caster, 0.08f), th * Quaternion.Euler(0f, cracks[i], 0f), new Vector3(0.6f, 1f, len * (0.72f + 0.06f * i)), additive: false, glow: true),
          0.05f, 2f, 0.05f, 0.6f), new Vector3(0.5f, 1f, 0.02f), 0.35f), 2.2f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Quake Front", MeshGen.FxSector(45f, GoldG), Dot,
        Ground(caster, 0.09f), th, Disc(len), additive: false, glow: true), 0f, 0.45f, 0.02f, 0.25f), Disc(0.05f * len), 0.3f), 1f));
      // Spires rise along the cone, every other one with a lava column.
      for (int i = 0; i < 7; i++)
      {
        // Seven spires rise 0.05 s apart along the cone, tallest in the middle: spire 3 sits at t
        // = 0.5 with height 6.5, spire 0 at t ≈ 0.07 with about 4.2.
        float t = (i + 0.5f) / 7f;
        // Multiplying by 0.618 and keeping the fraction scatters the yaws without repeats: spire 1
        // sits near +7 degrees, spire 2 near −16.
        float yaw = Mathf.Lerp(-30f, 30f, i * 0.618f % 1f);
        float at = 0.08f + 0.05f * i;
        float h = 3.5f + 3f * Mathf.Sin(Mathf.PI * t);
        var pos = Ground(caster + Quaternion.Euler(0f, yaw, 0f) * dir * (len * Mathf.Lerp(0.3f, 0.85f, t)), 0f);
        Add(fx, Grow(Window(Piece(fx, "Quake Spire", MeshGen.FxSpike(new Color(0.35f, 0.16f, 0.05f, 0.95f), new Color(1f, 0.5f, 0.05f, 1f)), Dot,
          pos, Quaternion.Euler(0f, i * 40f, 0f), new Vector3(1.3f, h, 1.3f), additive: false), at, 1.9f, 0.05f, 0.5f), new Vector3(1.3f, 0.05f, 1.3f), 0.2f));
        if (i % 2 == 0)
          Add(fx, Grow(Window(Piece(fx, "Quake Lava Column", MeshGen.FxCross(LavaG), Streak,
            pos, Quaternion.Euler(0f, 20f + i * 30f, 0f), new Vector3(1.6f, h * 1.8f, 1.6f), additive: false, glow: true), at, at + 0.9f, 0.05f, 0.4f),
            new Vector3(1.6f, 0.2f, 1.6f), 0.25f));
      }
      LightUp(fx, Lava, 7f, len, 0f, 1.4f);
      fx.Cues.Add(With(Burst(0.05f, Em.Spark, Pat.Sector, Ground(caster, 0.2f), 120, Earth, LavaG, 0.34f, 11f, 1f), axis: dir, len: len));
      fx.Cues.Add(With(Burst(0.1f, Em.Puff, Pat.Sector, Ground(caster, 0.4f), 40, new Color(0.8f, 0.65f, 0.45f, 0.65f),
        new Color(0.6f, 0.45f, 0.3f, 0.6f), 2.4f, 1.5f, 1.3f), axis: dir, len: len));
      fx.Cues.Add(With(Stream(0.05f, 1f, Em.Mote, Pat.Sector, Ground(caster, 0.2f), 160f, LavaG, GoldG, 0.6f, 4f, 0.7f), axis: dir, len: len));
      return fx;
    }

    /// <summary>
    /// Like the quake cone, but horns fly 72% of its length in 0.38 s trailing motes, and nine
    /// spikes with random tilts of up to 12 degrees rise 0.035 s apart.
    /// </summary>
    private Fx Gore(ArenaEvent e, Vector3 caster, Vector3 centre, Vector3 dir, float r)
    {
      float len = 3f * r;
      var fx = Begin(e, "gore", centre, dir, r, 2.2f);
      var th = Quaternion.LookRotation(dir);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxSector(45f, BloodV), Dot,
        Ground(caster), th, Disc(len), additive: false), 0f, 2.2f, 0.04f, 0.7f), Disc(0.05f * len), 0.35f));
      var from = Ground(caster, 0.5f);
      var to = Ground(caster + dir * (len * 0.72f), 0.5f);
      int horns = Add(fx, Pulse(Fly(Window(Piece(fx, "Gore Horns", MeshGen.FxCrescent(80f, CrimsonG), Dot,
        from, th, new Vector3(len * 0.3f, 1f, len * 0.3f), additive: false, glow: true), 0f, 0.38f, 0.02f, 0.08f), from, to, 0f), 1f));
      Add(fx, Pulse(Fly(Window(Piece(fx, "Gore Horn Glow", MeshGen.FxChevron(FlameG), Dot,
        from, th, new Vector3(len * 0.32f, 1f, len * 0.22f), additive: false, glow: true), 0.03f, 0.41f, 0.02f, 0.08f), from, to, 0f), 1.6f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Gore Front", MeshGen.FxSector(45f, CrimsonG), Dot,
        Ground(caster, 0.09f), th, Disc(len), additive: false, glow: true), 0f, 0.45f, 0.02f, 0.25f), Disc(0.05f * len), 0.3f), 1f));
      for (int i = 0; i < 9; i++)
      {
        float t = (i + 0.5f) / 9f;
        float yaw = Mathf.Lerp(-32f, 32f, i * 0.618f % 1f);
        float at = 0.06f + 0.035f * i;
        float h = 3f + 2.5f * (i * 0.37f % 1f) + 2f * t;
        var pos = Ground(caster + Quaternion.Euler(0f, yaw, 0f) * dir * (len * Mathf.Lerp(0.25f, 0.88f, t)), 0f);
        Add(fx, Grow(Window(Piece(fx, "Gore Spike", MeshGen.FxSpike(new Color(0.3f, 0f, 0.05f, 0.95f), new Color(1f, 0.1f, 0.3f, 1f)), Dot,
          pos, Quaternion.Euler(Random.Range(-12f, 12f), i * 40f, Random.Range(-12f, 12f)), new Vector3(1.1f, h, 1.1f), additive: false),
          at, 1.7f, 0.04f, 0.45f), new Vector3(1.1f, 0.05f, 1.1f), 0.15f));
      }
      LightUp(fx, Blood, 6.5f, len, 0f, 1.3f);
      fx.Cues.Add(With(Burst(0.1f, Em.Spark, Pat.Sector, Ground(caster, 0.3f), 120, CrimsonG, VioletG, 0.3f, 11f, 0.8f), axis: dir, len: len));
      fx.Cues.Add(With(Burst(0.12f, Em.Puff, Pat.Sector, Ground(caster, 0.5f), 34, new Color(0.35f, 0.02f, 0.06f, 0.75f),
        new Color(0.2f, 0.02f, 0.08f, 0.7f), 2.2f, 1.5f, 1.2f), axis: dir, len: len));
      fx.Cues.Add(With(Stream(0f, 0.38f, Em.Mote, Pat.Trail, Vector3.zero, 150f, CrimsonV, BloodV, 0.55f, 1f, 0.4f), len * 0.12f, part: horns));
      return fx;
    }

    /// <summary>
    /// Two wave walls slide across the circle without turning, from behind the centre to past it,
    /// growing from 0.3 to full height over 0.35 s; five spouts spaced 72 degrees apart rise 0.18 s
    /// apart, and sparks follow the main wave.
    /// </summary>
    private Fx Tsunami(ArenaEvent e, Vector3 centre, Vector3 dir, float r)
    {
      var fx = Begin(e, "tsunami", centre, dir, r, 3f);
      var th = Quaternion.LookRotation(dir);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxDisc(SeaV, 0.65f), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 3f, 0.1f, 0.7f), Disc(0.6f * r), 0.3f));
      Add(fx, Pulse(Window(Piece(fx, "Tsunami Rim", MeshGen.FxRing(48, 0.86f, SkyG), Dot,
        Ground(centre, 0.08f), Quaternion.identity, Disc(2f * r), additive: false, glow: true), 0.1f, DecalSeconds, 0.1f, 0.6f), 1.4f));
      var from = Ground(centre - dir * (r * 0.8f), 0f);
      var to = Ground(centre + dir * (r * 0.5f), 0f);
      int wave = Add(fx, Grow(Fly(Window(Piece(fx, "Tsunami Wave", MeshGen.FxWave(new Color(0f, 0.18f, 0.75f, 0.9f), new Color(0.3f, 0.8f, 1f, 0.95f)), Dot,
        from, th, new Vector3(1.9f * r, 8.5f, r * 0.45f), additive: false, glow: true), 0.05f, 1.7f, 0.2f, 0.35f), from, to, 0f, false),
        new Vector3(1.9f * r, 0.3f, r * 0.45f), 0.35f));
      var crestFrom = Ground(centre - dir * (r * 0.95f), 0f);
      var crestTo = Ground(centre + dir * (r * 0.35f), 0f);
      Add(fx, Grow(Fly(Window(Piece(fx, "Tsunami Crest", MeshGen.FxWave(new Color(0.05f, 0.35f, 1f, 0.6f), new Color(0.6f, 0.92f, 1f, 0.9f)), Dot,
        crestFrom, th, new Vector3(1.7f * r, 6.5f, r * 0.4f), additive: false), 0.15f, 1.8f, 0.2f, 0.35f), crestFrom, crestTo, 0f, false),
        new Vector3(1.7f * r, 0.3f, r * 0.4f), 0.35f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Tsunami Shockwave", MeshGen.FxRing(48, 0.9f, SkyG), Dot,
        Ground(centre, 0.1f), Quaternion.identity, Disc(2.3f * r), additive: false, glow: true), 0f, 0.55f, 0.02f, 0.3f), Disc(0.3f * r), 0.5f), 1f));
      for (int i = 0; i < 5; i++)
      {
        float a = (i * 72 + 20) * Mathf.Deg2Rad;
        float at = 0.45f + 0.18f * i;
        var pos = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.6f * r);
        Add(fx, Grow(Window(Piece(fx, "Tsunami Spout", MeshGen.FxCross(i % 2 == 0 ? SkyG : new Color(0.55f, 0.85f, 1f)), Streak,
          Ground(pos, 0f), Quaternion.Euler(0f, i * 33f, 0f), new Vector3(2.2f, 10f, 2.2f), additive: false, glow: true), at, at + 1.1f, 0.05f, 0.5f),
          new Vector3(2.2f, 0.3f, 2.2f), 0.3f));
      }
      LightUp(fx, Sky, 6f, 2f * r, 0.05f, 2f);
      fx.Cues.Add(With(Stream(0.1f, 1.6f, Em.Spark, Pat.Trail, Vector3.zero, 160f, SkyG, Foam, 0.26f, 7f, 0.8f), r * 0.9f,
        (dir * 0.8f + Vector3.up).normalized, len: 8f, part: wave));
      fx.Cues.Add(With(Burst(1.5f, Em.Puff, Pat.Disc, Ground(centre, 0.6f), 36, new Color(0.75f, 0.88f, 1f, 0.45f),
        new Color(0.5f, 0.7f, 1f, 0.4f), 2.6f, 1.2f, 1.3f), r * 0.9f));
      fx.Cues.Add(With(Stream(0.3f, 2.2f, Em.Mote, Pat.Disc, Ground(centre, 0.2f), 110f, SkyG, SkyV, 0.55f, 3f, 0.8f), r * 0.9f));
      return fx;
    }

    /// <summary>
    /// The longest skill at 4.3 s: a pool, haze and dark core under plumes rising 0.25 s apart,
    /// with puffs, motes, falling drops and smoke streamed for about three seconds.
    /// </summary>
    private Fx Venom(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "venom", centre, Vector3.forward, r, 4.3f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(48, 0.8f, HexV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 4.3f, 0.05f, 0.8f), Disc(0.4f * r), 0.3f), 1f));
      Add(fx, Window(Piece(fx, "Venom Pool", MeshGen.FxDisc(ToxicV, 0.65f), Dot,
        Ground(centre, 0.07f), Quaternion.identity, Disc(1.9f * r), additive: false), 0.1f, 4.2f, 0.2f, 0.8f));
      Add(fx, Window(Piece(fx, "Venom Haze", MeshGen.FxDisc(new Color(0.3f, 0.7f, 0.12f, 0.2f), 0.65f), Dot,
        Ground(centre, 1.2f), Quaternion.identity, Disc(1.8f * r), additive: false), 0.2f, 4.1f, 0.5f, 0.8f));
      Add(fx, Window(Piece(fx, "Epic Venom Core", MeshGen.FxDisc(new Color(0.03f, 0.15f, 0.03f, 0.96f), 0.88f), Dot,
        Ground(centre, 0.075f), Quaternion.identity, Disc(1.5f * r), additive: false), 0.04f, 3.6f, 0.15f, 0.8f));
      // A lite table skips the six surrounding puddles and their flickering rims.
      if (!_lite)
      {
        for (int i = 0; i < 6; i++)
        {
          float a = (i * 60 + 25) * Mathf.Deg2Rad;
          float d = (0.55f + 0.12f * (i % 2)) * r;
          var pos = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
          Add(fx, Window(Piece(fx, "Epic Venom Puddle", MeshGen.FxDisc(new Color(0.05f, 0.22f, 0.04f, 0.96f), 0.85f), Dot,
            Ground(pos, 0.08f), Quaternion.identity, Disc(3.4f), additive: false), 0.06f + 0.05f * i, 3.4f, 0.12f, 0.8f));
          Add(fx, Pulse(Flicker(Window(Piece(fx, "Epic Venom Rim", MeshGen.FxRing(24, 0.8f, ToxicG), Dot,
            Ground(pos, 0.09f), Quaternion.identity, Disc(3.5f), additive: false, glow: true), 0.1f + 0.05f * i, 3.2f, 0.12f, 0.7f), 3f), 1f));
        }
      }
      Add(fx, Pulse(Grow(Window(Piece(fx, "Venom Burst", MeshGen.FxRing(48, 0.9f, GhostG), Dot,
        Ground(centre, 0.1f), Quaternion.identity, Disc(2.3f * r), additive: false, glow: true), 0f, 0.55f, 0.02f, 0.3f), Disc(0.3f * r), 0.5f), 1f));
      Add(fx, Flicker(Window(Piece(fx, "Venom Glow", MeshGen.FxRing(48, 0.6f, ToxicG), Dot,
        Ground(centre, 0.09f), Quaternion.identity, Disc(1.6f * r), additive: false, glow: true), 0.1f, 4.1f, 0.3f, 0.8f), 2f));
      for (int i = 0; i < 6; i++)
      {
        float a = (i * 60 + 10) * Mathf.Deg2Rad;
        float at = 0.15f + 0.25f * i;
        var pos = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ((0.3f + 0.08f * i) * r);
        Add(fx, Grow(Window(Piece(fx, "Venom Plume", MeshGen.FxCross(i % 3 == 0 ? VioletG : ToxicG), Streak,
          Ground(pos, 0f), Quaternion.Euler(0f, i * 37f, 0f), new Vector3(2.4f, 9f, 2.4f), additive: false, glow: true), at, at + 2f, 0.2f, 0.8f),
          new Vector3(2.4f, 0.3f, 2.4f), 0.6f));
      }
      LightUp(fx, Toxic, 4.5f, 2f * r, 0f, 4f, 3f);
      fx.Cues.Add(With(Stream(0.05f, 3.2f, Em.Puff, Pat.Disc, Ground(centre, 0.8f), 60f, new Color(0.42f, 0.95f, 0.15f, 0.5f),
        new Color(0.25f, 0.6f, 0.1f, 0.45f), 3.2f, 0.7f, 1.6f), r * 0.85f));
      fx.Cues.Add(With(Stream(0f, 3.6f, Em.Mote, Pat.Disc, Ground(centre, 0.2f), 110f, ToxicG, VioletG, 0.45f, 2.6f, 0.9f), r * 0.9f));
      fx.Cues.Add(With(Burst(0f, Em.Spark, Pat.Edge, Ground(centre, 0.3f), 44, GhostV, HexV, 0.24f, 7f, 0.6f), r * 0.3f, len: 1.2f));
      // Drops start 7 up and are driven down by a V of Vector3.down.
      fx.Cues.Add(With(Stream(0.05f, 3f, Em.Debris, Pat.Disc, Ground(centre, 7f), 36f, new Color(0.45f, 0.95f, 0.1f),
        new Color(0.1f, 0.4f, 0.05f), 0.9f, 2.5f, 1.1f), r * 0.8f, Vector3.down));
      fx.Cues.Add(With(Stream(0.1f, 3f, Em.Smoke, Pat.Disc, Ground(centre, 0.4f), 8f, new Color(0.08f, 0.3f, 0.05f),
        new Color(0.02f, 0.12f, 0.02f), 3.4f, 0.8f, 1.8f), r * 0.7f, Vector3.up));
      fx.Cues.Add(With(Stream(0.1f, 3f, Em.Mote, Pat.Disc, Ground(centre, 0.25f), 45f, new Color(0.7f, 1f, 0.3f),
        new Color(0.3f, 0.9f, 0.15f), 0.65f, 1.4f, 0.55f), r * 0.8f, Vector3.up));
      return fx;
    }

    /// <summary>
    /// A dark cloud 17 up over a field of sparks, a column at the centre, bolts striking around it
    /// and rain falling straight down from 16 up at 340 drops a second.
    /// </summary>
    private Fx Storm(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "storm", centre, Vector3.forward, r, 3.4f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(64, 0.82f, StormV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 3.4f, 0.05f, 0.8f), Disc(0.5f * r), 0.4f), 1f));
      Add(fx, Window(Piece(fx, "Storm Field", MeshGen.FxDisc(new Color(0.05f, 0.08f, 0.35f, 0.55f), 0.65f), Dot,
        Ground(centre, 0.07f), Quaternion.identity, Disc(1.9f * r), additive: false), 0f, 3f, 0.2f, 0.7f));
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Storm Sparks Field", MeshGen.FxRing(64, 0.6f, SkyG), Dot,
        Ground(centre, 0.09f), Quaternion.identity, Disc(1.5f * r), additive: false, glow: true), 0f, 3f, 0.1f, 0.7f), 10f), 1.2f));
      Add(fx, Window(Piece(fx, "Storm Cloud", MeshGen.FxDisc(Cloud, 0.65f), Dot,
        centre + Vector3.up * 17f, Quaternion.identity, Disc(2.3f * r), additive: false), 0f, 3.4f, 0.35f, 0.8f));
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Storm Cloud Glow", MeshGen.FxDisc(new Color(StormG.r, StormG.g, StormG.b, 0.85f), 0.5f), Dot,
        centre + Vector3.up * 16.6f, Quaternion.identity, Disc(2.1f * r), additive: false, glow: true), 0.05f, DecalSeconds, 0.1f, 0.6f), 14f), 1.1f));
      // The first five strikes come on a steady beat, the rest a little later
      // and at random; a crowded table gets only three.
      int strikes = _lite ? 3 : 8;
      // Strike times: the first five land at 0.02, 0.115, 0.21, 0.305 and 0.4 s; any later ones at
      // 0.5, 0.62 and 0.74 s plus up to 0.05 s. The first strikes the centre and is 1.5 times
      // larger.
      for (int i = 0; i < strikes; i++)
      {
        var at = i == 0 ? centre : centre + Flat(Random.insideUnitCircle * (0.6f * r));
        float t0 = i < 5 ? 0.02f + 0.095f * i : 0.5f + (i - 5) * 0.12f + Random.value * 0.05f;
        float span = i < 5 ? 0.5f : 0.35f;
        int shape = i % 6;
        // Halo, sleeve and core share one seed and rotation so the three layers trace the same
        // kinked bolt.
        int seed = NextKinkSeed();
        float k = i == 0 ? 1.5f : 1f;
        var rot = Quaternion.Euler(0f, Random.value * 360f, 0f);
        var sleeve = new Color(0.16f, 0.5f, 1f);
        Add(fx, Flicker(Window(Piece(fx, "Storm Bolt Halo", MeshGen.FxBoltKinked(seed, new Color(0.08f, 0.1f, 0.5f, 0.95f), 0.3f * k), Streak,
          Ground(at, 0f), rot, new Vector3(17f, 17f, 17f), additive: false), t0, t0 + span, 0.01f, 0.14f), 30f));
        Add(fx, Pulse(Flicker(Window(Piece(fx, "Storm Bolt Sleeve", MeshGen.FxBoltKinked(seed, sleeve, 0.24f * k), Streak,
          Ground(at, 0f), rot, new Vector3(17f, 17f, 17f), additive: false, glow: true), t0, t0 + span, 0.01f, 0.14f), 30f), 1.6f));
        Add(fx, Pulse(Window(Piece(fx, "Storm Bolt", MeshGen.FxBoltKinked(seed, White, 0.14f * k), Streak,
          Ground(at, 0f), rot, new Vector3(17f, 17f, 17f), mat: BoltCoreMat()), t0, t0 + span, 0.01f, 0.14f), BoltCoreBoost));
        // Branches, craters and afterglows come only on the five early strikes, and never on a
        // lite table.
        if (!_lite && i < 5)
        {
          for (int b = 0; b < 2; b++)
            Add(fx, Pulse(Window(Piece(fx, "Epic Storm Branch", MeshGen.FxBolt((shape + 2 + b) % 6, new Color(0.85f, 0.93f, 1f)), Streak,
              Ground(at, 13f - 3.5f * b), Quaternion.Euler(0f, 120f * b + Random.value * 60f, 140f - 20f * b), new Vector3(3.2f * k, 7.5f, 3.2f * k),
              additive: false, glow: true), t0 + 0.02f, t0 + span * 0.8f, 0.01f, 0.1f), 1.6f));
        }
        Add(fx, Pulse(Grow(Window(Piece(fx, "Epic Storm Flash", MeshGen.FxDisc(White, 0.7f), Dot,
          Ground(at, 0.2f), Quaternion.identity, Disc(10f * k), additive: false, glow: true), t0, t0 + 0.35f, 0.01f, 0.25f), Disc(3f), 0.12f), 1.6f));
        Add(fx, Pulse(Grow(Window(Piece(fx, "Storm Strike", MeshGen.FxRing(24, 0.55f, SkyG), Dot,
          Ground(at, 0.1f), Quaternion.identity, Disc(5f * k), additive: false, glow: true), t0, t0 + 0.55f, 0.02f, 0.3f), Disc(0.8f), 0.2f), 1.8f));
        if (!_lite && i < 5)
        {
          Add(fx, Window(Piece(fx, "Epic Storm Crater", MeshGen.FlatQuad(new Color(0.03f, 0.03f, 0.05f, 0.85f)), Dot,
            Ground(at, 0.065f), Quaternion.Euler(0f, Random.value * 360f, 0f), Disc(3.8f * k), additive: false, mat: FxMat("scorch_02", false, 1f)),
            t0 + 0.05f, DecalSeconds, 0.04f, 0.8f));
          if (i < 3)
            Add(fx, Pulse(Window(Piece(fx, "Epic Storm Afterglow", MeshGen.FxBoltKinked(seed, SkyG, 0.2f * k), Streak,
              Ground(at, 0f), rot, new Vector3(17f, 17f, 17f), additive: false, glow: true), t0 + span, t0 + span + 0.8f, 0.05f, 0.6f), 0.7f));
        }
        fx.Cues.Add(Burst(t0, Em.Spark, Pat.Burst, Ground(at, 0.3f), 40, StormG, White, 0.34f, 12f, 0.7f));
        fx.Cues.Add(Burst(t0, Em.Flare, Pat.Burst, at + Vector3.up * 0.5f, 1, Ice, White, 4.5f * k, 0f, 0.3f));
      }
      Add(fx, Flicker(Grow(Window(Piece(fx, "Storm Column", MeshGen.FxCross(SkyG), Streak,
        Ground(centre, 0f), Quaternion.Euler(0f, 20f, 0f), new Vector3(4.5f, 17f, 4.5f), additive: false, glow: true), 0f, 1.2f, 0.02f, 0.5f),
        new Vector3(0.8f, 17f, 0.8f), 0.25f), 12f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Storm Shockwave", MeshGen.FxRing(64, 0.9f, StormG), Dot,
        Ground(centre, 0.12f), Quaternion.identity, Disc(2.3f * r), additive: false, glow: true), 0f, 0.6f, 0.02f, 0.3f), Disc(0.2f * r), 0.55f), 1f));
      // One light for the whole storm, flickering at rate 25 to follow the strikes.
      LightUp(fx, Ice, 9f, 2f * r + 6f, 0f, 2.3f, 25f);
      fx.Cues.Add(With(Stream(0f, 2.6f, Em.Rain, Pat.Rain, Ground(centre, 0f), 340f, new Color(0.6f, 0.7f, 1f, 0.8f), Ice, 0.12f, 0f, 0.6f),
        r * 0.95f, axis: Vector3.zero, len: 16f));
      return fx;
    }

    /// <summary>
    /// A spinning portal with six spirit pillars rising 0.1 s apart, nine spires on the outer ring
    /// 0.04 s apart, two vortex columns, and motes swirling up over 2.5 s.
    /// </summary>
    private Fx Underworld(ArenaEvent e, Vector3 centre, float r)
    {
      var fx = Begin(e, "underworld", centre, Vector3.forward, r, 3.4f);
      Add(fx, Pulse(Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(64, 0.85f, GhostV), Dot,
        Ground(centre), Quaternion.identity, Disc(2f * r), additive: false), 0f, 3.4f, 0.05f, 0.8f), Disc(0.2f * r), 0.5f), 1f));
      Add(fx, Grow(Window(Piece(fx, "Portal Abyss", MeshGen.FxDisc(Abyss, 0.65f), Dot,
        Ground(centre, 0.06f), Quaternion.identity, Disc(1.95f * r), additive: false), 0f, 3.4f, 0.15f, 0.6f), Disc(0.1f * r), 0.5f));
      Add(fx, Pulse(Spin(Grow(Window(Piece(fx, "Portal Spiral", MeshGen.FxSpiral(5, 0.9f, GhostG, VioletG), Dot,
        Ground(centre, 0.09f), Quaternion.identity, Disc(1.9f * r), additive: false, glow: true), 0f, 3.3f, 0.1f, 0.6f), Disc(0.1f * r), 0.5f), 110f), 1f));
      Add(fx, Pulse(Spin(Window(Piece(fx, "Portal Spiral Inner", MeshGen.FxSpiral(3, 0.8f, VioletG, GhostG), Dot,
        Ground(centre, 0.11f), Quaternion.identity, Disc(1.15f * r), additive: false, glow: true), 0.1f, 3.2f, 0.2f, 0.6f), -170f), 1.4f));
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Portal Rim", MeshGen.FxRing(64, 0.88f, VioletG), Dot,
        Ground(centre, 0.1f), Quaternion.identity, Disc(2.05f * r), additive: false, glow: true), 0f, 3.3f, 0.1f, 0.6f), 6f), 1f));
      for (int i = 0; i < 6; i++)
      {
        float a = (i * 60 + 15) * Mathf.Deg2Rad;
        float at = 0.3f + i * 0.1f;
        var pos = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.62f * r);
        Add(fx, Pulse(Grow(Window(Piece(fx, "Spirit Pillar", MeshGen.FxCross(i % 2 == 0 ? GhostG : VioletG), Streak,
          Ground(pos, 0f), Quaternion.Euler(0f, i * 25f, 0f), new Vector3(2f, 16f, 2f), additive: false, glow: true), at, 2.6f, 0.1f, 0.6f),
          new Vector3(2f, 0.2f, 2f), 0.35f), 1f));
      }
      for (int i = 0; i < 9; i++)
      {
        float a = (i * 40 + 5) * Mathf.Deg2Rad;
        float at = 0.12f + 0.04f * i;
        var pos = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.82f * r);
        Add(fx, Grow(Window(Piece(fx, "Portal Spire", MeshGen.FxSpike(new Color(0.12f, 0.02f, 0.2f, 0.98f), new Color(0.7f, 0.2f, 1f, 1f)), Dot,
          Ground(pos, 0f), Quaternion.Euler(Random.Range(-10f, 10f), i * 40f, Random.Range(-10f, 10f)),
          new Vector3(1.4f, 4.5f + 2.5f * (i * 0.618f % 1f), 1.4f), additive: false), at, 3.1f, 0.05f, 0.6f), new Vector3(1.4f, 0.05f, 1.4f), 0.3f));
      }
      Add(fx, Grow(Window(Piece(fx, "Vortex Column", MeshGen.FxCross(VioletG), Streak,
        Ground(centre, 0f), Quaternion.Euler(0f, 30f, 0f), new Vector3(4f, 20f, 4f), additive: false, glow: true), 0.05f, 2.4f, 0.1f, 0.7f),
        new Vector3(4f, 0.3f, 4f), 0.5f));
      Add(fx, Grow(Window(Piece(fx, "Vortex Core", MeshGen.FxCross(GhostG), Streak,
        Ground(centre, 0f), Quaternion.Euler(0f, 75f, 0f), new Vector3(1.6f, 22f, 1.6f), additive: false, glow: true), 0.15f, 2.3f, 0.1f, 0.7f),
        new Vector3(1.6f, 0.3f, 1.6f), 0.5f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Portal Shockwave", MeshGen.FxRing(64, 0.9f, GhostG), Dot,
        Ground(centre, 0.12f), Quaternion.identity, Disc(2.3f * r), additive: false, glow: true), 0f, 0.6f, 0.02f, 0.3f), Disc(0.2f * r), 0.55f), 1f));
      LightUp(fx, Violet, 8f, 2f * r + 6f, 0f, 2.6f, 5f);
      fx.Cues.Add(With(Stream(0.1f, 2.6f, Em.Mote, Pat.Vortex, Ground(centre, 0.3f), 260f, GhostG, VioletG, 0.6f, 7f, 0.9f), r * 0.9f));
      fx.Cues.Add(With(Stream(0.2f, 2.3f, Em.Puff, Pat.Disc, Ground(centre, 0.5f), 50f, new Color(0.28f, 0.06f, 0.4f, 0.7f),
        new Color(0.12f, 0.35f, 0.2f, 0.6f), 3.6f, 1.6f, 1.3f), r * 0.85f));
      fx.Cues.Add(With(Burst(0.4f, Em.Spark, Pat.Edge, Ground(centre, 0.3f), 60, GhostV, VioletV, 0.26f, 8f, 0.8f), r * 0.95f, len: 0.3f));
      return fx;
    }

    // Spreads the storm's kinked bolts over a small pool of shapes.
    private static int NextKinkSeed()
    {
      // Hashes a running counter by multiplication, so successive storms and strikes spread over
      // the 32 shapes instead of walking through them in order.
      uint h = _kinkCount++ * 2654435761u + 40503u;
      return (int)((h ^ (h >> 15)) % KinkPool);
    }

    // ---- bolts, wrath and heals ---------------------------------------------

    private GameObject PlayBolt(ArenaEvent e)
    {
      // Bolts need the "show.bolts" setting and enter at tier 3, giving way to a full kit budget.
      if (e.Side == Side.None || !HtgSettings.On("show.bolts") || !Admit(3)) return null;
      // A Hades event draws an arrow recorded on the Olympus side; any other side draws a fireball
      // recorded on the Hades side. The kinds "arrow" and "fireball" are what EndBolts looks for.
      bool arrow = e.Side == Side.Hades;
      float r = Mathf.Max(1f, (float)e.Radius);
      Vector3 at = ArenaView.ToWorld(e.X, e.Z);
      // Fired from x = −30 for arrows and +30 for fireballs, at half the event's z and 10 up.
      Vector3 from = ArenaView.ToWorld(arrow ? -30 : 30, e.Z * 0.5) + Vector3.up * 10f;
      Vector3 hit = Ground(at, 0.4f);
      Vector3 dir = at - from;
      dir.y = 0f;
      dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.right;
      var fx = Begin(arrow ? "Bolt arrow" : "Bolt fireball", arrow ? "arrow" : "fireball", 0,
        arrow ? Side.Olympus : Side.Hades, at, dir, r, 1.2f);
      int projectile;
      if (arrow)
      {
        projectile = Add(fx, Pulse(Fly(Window(Piece(fx, "Projectile", MeshGen.FxDart(SkyG), Streak,
          from, Quaternion.LookRotation(dir), new Vector3(0.7f, 0.7f, 3.6f), additive: false, glow: true), 0f, 0.4f, 0.02f, 0.03f), from, hit, 2.5f), 3f));
        Add(fx, Fly(Window(Piece(fx, "Arrow Glow", MeshGen.FxDart(SkyV), Streak,
          from, Quaternion.LookRotation(dir), new Vector3(1.8f, 1.8f, 4.8f), additive: false), 0f, 0.4f, 0.02f, 0.03f), from, hit, 2.5f));
        Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(32, 0.7f, SkyV), Dot,
          Ground(at), Quaternion.identity, Disc(2f * r), additive: false), 0.38f, 1.2f, 0.03f, 0.5f), Disc(0.5f * r), 0.15f));
        Add(fx, Pulse(Window(Piece(fx, "Arrow Spark", MeshGen.FxDisc(SkyG, 0.3f), Dot,
          Ground(at, 0.08f), Quaternion.identity, Disc(1.3f * r), additive: false, glow: true), 0.4f, 0.75f, 0.03f, 0.3f), 1.6f));
        LightUp(fx, Sky, 4f, 2f * r + 5f, 0.38f, 0.75f);
        fx.Cues.Add(With(Stream(0f, 0.4f, Em.Mote, Pat.Trail, Vector3.zero, 160f, SkyV, Sky, 0.4f, 0.5f, 0.3f), 0.05f, part: projectile));
        fx.Cues.Add(Burst(0.4f, Em.Spark, Pat.Burst, hit, 26, SkyV, Sky, 0.22f, 8f, 0.5f));
        fx.Cues.Add(Burst(0.4f, Em.Flare, Pat.Burst, hit + Vector3.up * 0.2f, 1, Ice, White, 3.5f, 0f, 0.3f));
      }
      else
      {
        // The fireball does not aim, so its ball mesh keeps its rotation in flight.
        projectile = Add(fx, Fly(Window(Piece(fx, "Projectile", MeshGen.FxBall(GhostV), Dot,
          from, Quaternion.identity, Vector3.one * 2.6f, additive: false), 0f, 0.45f, 0.02f, 0.03f), from, hit, 3f, false));
        Add(fx, Pulse(Fly(Window(Piece(fx, "Fireball Core", MeshGen.FxBall(GhostG), Dot,
          from, Quaternion.identity, Vector3.one * 1.3f, additive: false, glow: true), 0f, 0.45f, 0.02f, 0.03f), from, hit, 3f, false), 2f));
        Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(32, 0.7f, HexV), Dot,
          Ground(at), Quaternion.identity, Disc(2f * r), additive: false), 0.43f, 1.2f, 0.03f, 0.5f), Disc(0.5f * r), 0.15f));
        Add(fx, Window(Piece(fx, "Fireball Splash", MeshGen.FxDisc(ToxicV, 0.65f), Dot,
          Ground(at, 0.08f), Quaternion.identity, Disc(1.6f * r), additive: false), 0.45f, 0.8f, 0.03f, 0.3f));
        LightUp(fx, Ghost, 4f, 2f * r + 5f, 0.43f, 0.8f);
        fx.Cues.Add(With(Stream(0f, 0.45f, Em.Mote, Pat.Trail, Vector3.zero, 160f, GhostV, HexV, 0.6f, 0.6f, 0.35f), 0.3f, part: projectile));
        fx.Cues.Add(With(Stream(0f, 0.45f, Em.Puff, Pat.Trail, Vector3.zero, 70f, new Color(0.15f, 0.4f, 0.12f, 0.55f),
          new Color(0.1f, 0.25f, 0.1f, 0.5f), 0.9f, 0.6f, 0.6f), 0.2f, part: projectile));
        fx.Cues.Add(Burst(0.45f, Em.Spark, Pat.Burst, hit, 30, HexV, GhostV, 0.24f, 8f, 0.55f));
        fx.Cues.Add(Burst(0.45f, Em.Flare, Pat.Burst, hit + Vector3.up * 0.2f, 1, Ghost, Soul, 3.5f, 0f, 0.3f));
      }
      return Ready(fx);
    }

    // The wrath strike always plays; it only counts against the budget when
    // the budget admits it.
    private GameObject PlayWrath(ArenaEvent e)
    {
      // Whether it was admitted only decides whether End hands a budget slot back; the strike is
      // built either way.
      bool budgeted = Admit(5);
      float r = Mathf.Max(1f, (float)e.Radius);
      Vector3 at = ArenaView.ToWorld(e.X, e.Z);
      var fx = Begin("Wrath strike", "wrath", 0, Side.Olympus, at, Vector3.forward, r, 1.6f, budgeted);
      int shape = Random.Range(0, 6);
      var rot = Quaternion.Euler(0f, Random.value * 360f, 0f);
      // The core bolt is additive, so it fades through its boost with a peak of 2.8 while
      // flickering at rate 22.
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Bolt", MeshGen.FxBolt(shape, White), Streak,
        Ground(at, 0f), rot, new Vector3(1.6f, 34f, 1.6f)), 0f, 0.42f, 0.01f, 0.15f), 22f), 2.8f));
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Bolt Halo", MeshGen.FxBolt(shape, StormV), Streak,
        Ground(at, 0f), rot, new Vector3(4.5f, 34f, 4.5f), additive: false, glow: true), 0f, 0.42f, 0.01f, 0.15f), 22f), 1f));
      Add(fx, Pulse(Flicker(Window(Piece(fx, "Bolt Branch", MeshGen.FxBolt((shape + 3) % 6, SkyG), Streak,
        Ground(at + rot * Vector3.right * (0.3f * r), 0f), rot, new Vector3(1f, 20f, 1f), additive: false, glow: true), 0.03f, 0.3f, 0.01f, 0.1f), 26f), 3f));
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(48, 0.78f, StormV), Dot,
        Ground(at), Quaternion.identity, Disc(2f * r), additive: false), 0f, 1.6f, 0.03f, 0.6f), Disc(0.4f * r), 0.2f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Wrath Shockwave", MeshGen.FxRing(48, 0.9f, GoldG), Dot,
        Ground(at, 0.1f), Quaternion.identity, Disc(2.35f * r), additive: false, glow: true), 0f, 0.45f, 0.02f, 0.3f), Disc(0.3f * r), 0.4f), 1.6f));
      Add(fx, Window(Piece(fx, "Wrath Scorch", MeshGen.FxDisc(new Color(0.08f, 0.08f, 0.2f, 0.7f), 0.65f), Dot,
        Ground(at, 0.07f), Quaternion.identity, Disc(1.6f * r), additive: false), 0f, 1.3f, 0.03f, 0.6f));
      LightUp(fx, new Color(0.85f, 0.9f, 1f), 10f, 24f, 0f, 0.6f, 30f);
      fx.Cues.Add(Burst(0f, Em.Spark, Pat.Burst, Ground(at, 0.4f), 50, StormV, Sky, 0.26f, 11f, 0.7f));
      fx.Cues.Add(Burst(0f, Em.Flare, Pat.Burst, at + Vector3.up, 1, Sky, Ice, 6f, 0f, 0.35f));
      fx.Cues.Add(With(Burst(0.05f, Em.Puff, Pat.Disc, Ground(at, 0.5f), 20, new Color(0.3f, 0.32f, 0.4f, 0.6f),
        new Color(0.2f, 0.22f, 0.3f, 0.55f), 2.4f, 1.5f, 1.2f), r * 0.6f));
      // Flash and shake are sent directly instead of through Feel, so the strike gets no dim,
      // cinematic or slow motion.
      GameFeel.Flash(new Color(0.9f, 0.95f, 1f, 0.45f), 0.25f);
      GameFeel.Shake(0.4f, 0.35f);
      return Ready(fx);
    }

    /// <summary>
    /// Heals enter at tier 4 with a fixed 16-wide footprint shrinking in from 4; the colours follow
    /// the event's side.
    /// </summary>
    private GameObject PlayHeal(ArenaEvent e)
    {
      if (!Admit(4)) return null;
      bool hades = e.Side == Side.Hades;
      var main = hades ? GhostV : GoldV;
      var tint = hades ? VioletV : new Color(0.2f, 0.85f, 0.35f, 0.85f);
      Vector3 at = ArenaView.ToWorld(e.X, e.Z);
      var fx = Begin("Heal " + e.Side, "heal", 0, e.Side, at, Vector3.forward, 8f, 2.2f);
      Add(fx, Grow(Window(Piece(fx, "Footprint", MeshGen.FxRing(48, 0.8f, main), Dot,
        Ground(at), Quaternion.identity, Disc(16f), additive: false), 0f, 2.2f, 0.05f, 0.7f), Disc(4f), 0.35f));
      Add(fx, Grow(Window(Piece(fx, "Heal Column", MeshGen.FxCross(main), Streak,
        Ground(at, 0f), Quaternion.Euler(0f, 45f, 0f), new Vector3(5f, 18f, 5f), additive: false, glow: true), 0f, 1.4f, 0.1f, 0.6f),
        new Vector3(5f, 1f, 5f), 0.4f));
      Add(fx, Pulse(Grow(Window(Piece(fx, "Heal Light", MeshGen.FxCross(hades ? VioletG : GoldG), Streak,
        Ground(at, 0f), Quaternion.Euler(0f, 45f, 0f), new Vector3(2f, 18f, 2f), additive: false, glow: true), 0f, 1.2f, 0.1f, 0.6f),
        new Vector3(2f, 1f, 2f), 0.4f), 1f));
      Add(fx, Window(Piece(fx, "Heal Glow", MeshGen.FxDisc(new Color(tint.r, tint.g, tint.b, 0.45f), 0.65f), Dot,
        Ground(at, 0.08f), Quaternion.identity, Disc(13f), additive: false), 0f, 1.6f, 0.1f, 0.6f));
      LightUp(fx, tint, 6f, 18f, 0f, 1.4f);
      fx.Cues.Add(With(Stream(0f, 1.3f, Em.Mote, Pat.Disc, Ground(at, 0.5f), 170f, main, tint, 0.55f, 6f, 0.9f), 7f));
      fx.Cues.Add(With(Burst(0f, Em.Spark, Pat.Edge, Ground(at, 0.3f), 40, main, tint, 0.24f, 7f, 0.7f), 2f, len: 1f));
      fx.Cues.Add(Burst(0f, Em.Flare, Pat.Burst, at + Vector3.up * 4f, 1, hades ? Ghost : Gold, hades ? Ghost : Gold, 7f, 0f, 0.4f));
      return Ready(fx);
    }
  }
}
