/*
 * Plays the visual side of arena events: each event enters through Play or Handle and is sent to a
 * builder for a wind-up telegraph, a skill strike, a projectile, the wrath strike or a shield dome
 * with a heal. Every effect is an Fx record in _fx; Update ages them, poses their mesh pieces and
 * fires their particle cues into thirteen pooled particle systems built in Awake. Effects are
 * admitted through the game's FxBudget, and low tiers also give way when the kit's budget is full.
 * Level 4 to 7 strikes add feel: shake, camera kick, flashes, a cinematic camera, a dimmed scene
 * and, at level 7, a faded HUD and a short slow motion whose time scale is handed back with care.
 * Viewer-name callouts and the skill title accompany level 5+ casts, and ClearAll or RoundEnded
 * reset all of this shared state.
 */
using System.Collections.Generic;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HoldTheGate
{
  // Skill effects, plus the bolts, the wrath strike, heals and the shield
  // domes. Every visual is budgeted and capped in count, lights and seconds.
  public sealed partial class SkillFx : MonoBehaviour
  {
    /// <summary>
    /// Slow motion multiplies the game's own time scale by this, so a base of 1 becomes 0.35 and a
    /// base of 0.5 becomes 0.175.
    /// </summary>
    public const float SlowScale = 0.35f;
    /// <summary>
    /// Measured in unscaled seconds, so slow motion cannot stretch its own length.
    /// </summary>
    public const float SlowSeconds = 0.6f;
    /// <summary>
    /// Hard cap in unscaled seconds since an effect's Born time; Update ends an effect here even if
    /// its scaled Age has not yet reached Life, so slow motion cannot hold an effect on screen
    /// longer than this.
    /// </summary>
    public const float MaxSeconds = 5.8f;
    /// <summary>
    /// Diameter used for the small footprint rings of single-target skills such as spear and slash.
    /// </summary>
    public const float SingleFootprint = 2.5f;
    /// <summary>
    /// How long a name callout stays up; level 7 casts use the longer BigCalloutSeconds instead.
    /// </summary>
    public const float CalloutSeconds = 2.2f;
    public const float BigCalloutSeconds = 3f;
    /// <summary>
    /// Camera hold time for cinematics below level 7; level 7 uses L7CinematicSeconds.
    /// </summary>
    public const float L5CinematicSeconds = 1.1f;
    public const float L7CinematicSeconds = 2.4f;
    /// <summary>
    /// Unscaled seconds that must pass between cinematics below level 7; a level 7 cinematic
    /// ignores it.
    /// </summary>
    public const float CinematicCooldown = 2.5f;
    /// <summary>
    /// LightUp refuses a new point light once this many are live; End gives the slot back.
    /// </summary>
    public const int MaxLights = 6;
    public const int MaxCallouts = 3;
    /// <summary>
    /// Both limits go to the FxBudget created in Awake.
    /// </summary>
    public const int MaxActive = 24;
    public const int MaxPerSecond = 20;
    /// <summary>
    /// After a level 7 slow motion starts, the next one waits this many unscaled seconds.
    /// </summary>
    public const float SlowMoGap = 8f;

    public FxBudget Budget { get; private set; }
    public Transform EffectRoot { get; private set; }
    /// <summary>
    /// Counts effects still in _fx, telegraphs included, whether or not they were budgeted.
    /// </summary>
    public int ActiveCount => _fx.Count;
    public int LightCount { get; private set; }
    public int CalloutCount => _callouts.Count;
    public int Emitted { get; private set; }
    public int Skipped { get; private set; }
    /// <summary>
    /// _slowUntil is zero when slow motion is off, so the first test keeps a zero deadline from
    /// reading as active.
    /// </summary>
    public bool SlowMoActive => _slowUntil > 0f && Time.unscaledTime < _slowUntil;

    /// <summary>
    /// Live particles summed over the pooled emitters; slots whose system was never built are
    /// skipped.
    /// </summary>
    public int ParticleCount
    {
      get
      {
        int n = 0;
        for (int i = 0; i < _em.Length; i++)
          if (_em[i] != null) n += _em[i].particleCount;
        return n;
      }
    }

    /// <summary>
    /// A cast below this quality gets no point light, no level 5+ epic layer, and a recast below it
    /// gets no wind-up.
    /// </summary>
    public const float FullQuality = 0.6f;
    /// <summary>
    /// Seconds for a dome to fade fully in or out; TickDomes moves Shown by unscaled delta divided
    /// by this.
    /// </summary>
    public const float ShieldFade = 0.35f;
    /// <summary>
    /// An owner with this value gets no name callout.
    /// </summary>
    private const string AutoOwner = "auto";
    /// <summary>
    /// Unscaled time of the last cinematic; negative infinity lets the first one through the
    /// cooldown.
    /// </summary>
    private float _cineAt = float.NegativeInfinity;
    /// <summary>
    /// _slowUntil is the unscaled end of the current slow motion; _restoreBy is the deadline after
    /// which a blocked restore is given up.
    /// </summary>
    private float _slowUntil, _restoreBy;
    /// <summary>
    /// Set while the time scale still has to be handed back to _slowBase.
    /// </summary>
    private bool _restorePending;
    /// <summary>
    /// Level of the cinematic now running, so a lower level cannot take the camera from it.
    /// </summary>
    private int _cineLevel;
    private CameraRig _rig;
    /// <summary>
    /// Earliest unscaled time the next level 7 slow motion may start.
    /// </summary>
    private float _slowOkAt = float.NegativeInfinity;
    /// <summary>
    /// _slowBase is the scale to restore; _slowSet is the scale this class wrote, or -1 before any
    /// slow motion.
    /// </summary>
    private float _slowBase = 1f, _slowSet = -1f;
    /// <summary>
    /// Unscaled time of the last recast nudge, for the 0.4 second limit in Feel.
    /// </summary>
    private float _recastFeelAt = float.NegativeInfinity;
    /// <summary>
    /// Second, tinted flash of a level 7 release, queued 0.07 seconds after the white one; Update
    /// fires it when _flash2At passes, and -1 means none is queued.
    /// </summary>
    private Color _flash2;
    private float _flash2At = -1f;
    public const float BeatFadeSeconds = 1.5f;
    /// <summary>
    /// HUD elements fade to 30% opacity at the height of a beat fade.
    /// </summary>
    public const float BeatFadeAlpha = 0.3f;
    /// <summary>
    /// The kit's banner card fades to 25% at the height of a beat fade.
    /// </summary>
    public const float BeatCardAlpha = 0.25f;
    /// <summary>
    /// Envelope of one dim beat: 0.1 s in, 0.6 s held, 0.3 s out, so a beat lasts 1 second;
    /// TickFade also reuses the in and out times.
    /// </summary>
    public const float DimIn = 0.1f, DimHold = 0.6f, DimOut = 0.3f;
    /// <summary>
    /// Elements whose inline opacity the beat fade overrides; RestoreFaded clears them.
    /// </summary>
    private readonly List<VisualElement> _faded = new();
    /// <summary>
    /// Age of the running beat fade, or -1 when none runs.
    /// </summary>
    private float _fadeAge = -1f;
    /// <summary>
    /// Overlapping dim beats; the deepest current one sets the dim.
    /// </summary>
    private readonly List<DimBeat> _beats = new(4);
    /// <summary>
    /// Full-screen vignette element, built on the first dim and reused.
    /// </summary>
    private VisualElement _dim;
    private static Texture2D _vignette;
    /// <summary>
    /// Most the vignette overlay ever shows; TickDim reaches it once the dim is 0.25 or deeper.
    /// </summary>
    private const float EdgeVignette = 0.1f;
    /// <summary>
    /// Window in unscaled seconds during which a blocked time-scale restore keeps trying.
    /// </summary>
    public const float RestoreWait = 3f;

    private VisualElement _calloutLayer;
    private readonly List<CalloutItem> _callouts = new();
    /// <summary>
    /// Slots are indexed by (int)Side; the loops over domes only touch slots 1 and 2.
    /// </summary>
    private readonly Dome[] _domes = new Dome[3];
    private readonly List<Fx> _fx = new();
    /// <summary>
    /// Scratch list reused for every vertex colour rewrite, so pulsing domes and fading pieces do
    /// not allocate each frame.
    /// </summary>
    private readonly List<Color32> _cols = new(64);
    /// <summary>
    /// One property block shared by every SetBoost call; each call sets the value and then applies
    /// it to one renderer.
    /// </summary>
    private MaterialPropertyBlock _mpb;

    /// <summary>
    /// Shader property that scales a material's brightness; also the per-renderer fade for additive
    /// pieces.
    /// </summary>
    private static readonly int BoostId = Shader.PropertyToID("_Boost");
    private static readonly ProfilerMarker MkUpdate = new ProfilerMarker("HtgSkillFx.Update");
    private static readonly ProfilerMarker MkTick = new ProfilerMarker("HtgSkillFx.TickFx");
    private static readonly ProfilerMarker MkRun = new ProfilerMarker("HtgSkillFx.Emit");
    private static readonly ProfilerMarker MkDomes = new ProfilerMarker("HtgSkillFx.Domes");

    /// <summary>
    /// Index 0 is the newest callout, since NameCallout inserts at the front; out of range gives
    /// null.
    /// </summary>
    public Label Callout(int i)
    {
      if (i < 0 || i >= _callouts.Count) return null;
      return _callouts[i].El;
    }

    public bool ShieldVisible(Side s)
    {
      // A dome that has faded out is kept but inactive, so it reads as not visible.
      return s != Side.None && _domes[(int)s] != null && _domes[(int)s].Go.activeSelf;
    }

    public GameObject Shield(Side s)
    {
      if (s != Side.None && _domes[(int)s] != null) return _domes[(int)s].Go;
      return null;
    }

    /// <summary>
    /// Static entry point; returns the effect's root object, or null when the event is ignored or
    /// refused by the budget.
    /// </summary>
    public static GameObject Play(ArenaEvent e, ArenaView view)
    {
      if (e == null || view == null || view.Fx == null) return null;
      return view.Fx.Handle(e, view);
    }

    public GameObject Handle(ArenaEvent e, ArenaView view)
    {
      // Each arena event type goes to its own builder; types not listed show nothing.
      switch (e.Type)
      {
        case ArenaEventType.SkillWindup:
          return PlayWindup(e, view);
        case ArenaEventType.SkillCancelled:
          CancelWindup(e);
          return null;
        case ArenaEventType.Skill:
          return PlaySkill(e, view);
        case ArenaEventType.Strike:
          // A bolt of kind "wrath" is the lightning strike; every other bolt is an arrow or
          // fireball.
          return e.Kind == "wrath" ? PlayWrath(e) : PlayBolt(e);
        // A shield event raises or refreshes its side's dome for the citadel's remaining shield
        // seconds, taken from a fresh FreeConfig's share time when no arena is current, and then
        // plays the heal burst at the same spot.
        case ArenaEventType.Healed:
        {
          // Side.None has no dome slot.
          if (e.Side == Side.None) return null;
          var arena = view != null ? view.CurrentArena : null;
          SetShield(e.Side, ArenaView.ToWorld(e.X, e.Z), arena != null
            ? (float)arena.CitadelOf(e.Side).ShieldLeft : (float)new FreeConfig().ShareShieldSeconds);
          return PlayHeal(e);
        }
        default:
          return null;
      }
    }

    public void RoundEnded()
    {
      // Only the round's moment-to-moment feel is cleared; running effects and domes are left to
      // finish.
      StopSlowMo();
      // The next round's first level 7 may slow time at once.
      _slowOkAt = float.NegativeInfinity;
      ReleaseBeat();
      if (HtgHud.Current != null) HtgHud.Current.HideSkillTitle();
    }

    // Hands the camera back and lifts the beat's fade.
    private void ReleaseBeat()
    {
      // The cached rig is used, so no camera lookup happens when no rig was ever found on the main
      // camera.
      var rig = Rig;
      if (rig != null) rig.EndCinematic();
      RestoreFaded();
    }

    // Ages the slow-motion throttle as if the given seconds had passed.
    public void AgeSlowMoLimit(float seconds)
    {
      // Moves the next allowed slow motion earlier: with an 8 second gap just started, aging by 8
      // allows a new one immediately.
      _slowOkAt -= seconds;
    }

    public void SyncShields(Arena a)
    {
      // For each of the two sides, a side with no shield and no dome yet is skipped; otherwise
      // SetShield moves the dome and sets its seconds, so a zero value lets an existing dome fade
      // out through TickDomes.
      if (a == null) return;
      for (int s = 1; s <= 2; s++)
      {
        var c = a.CitadelOf((Side)s);
        if (c.ShieldLeft <= 0 && _domes[s] == null) continue;
        SetShield((Side)s, ArenaView.ToWorld(c.X, c.Z), (float)c.ShieldLeft);
      }
    }

    // Cuts every projectile still in flight.
    public void EndBolts()
    {
      // Walks backwards because End removes the entry at i.
      for (int i = _fx.Count - 1; i >= 0; i--)
        if (_fx[i].Kind == "arrow" || _fx[i].Kind == "fireball") End(i);
    }

    // One switch off for every running effect, callout, wind-up, slow-motion,
    // dim and beat.
    public void ClearAll()
    {
      // Ends every effect first so budgets, lights and cloned meshes are released, then clears the
      // emitters, since particles already emitted outlive their effects.
      for (int i = _fx.Count - 1; i >= 0; i--) End(i);
      for (int e = 0; e < _em.Length; e++)
        if (_em[e] != null) _em[e].Clear();
      foreach (var c in _callouts) c.El.RemoveFromHierarchy();
      _callouts.Clear();
      StopSlowMo();
      // Both throttles are cleared so the next level 7 and the next recast feel are not held back.
      _slowOkAt = float.NegativeInfinity;
      _recastFeelAt = float.NegativeInfinity;
      // End already dropped wind-ups that matched their effect; clearing catches any stale ids
      // left behind.
      _windups.Clear();
      _titled.Clear();
      _flash2At = -1f;
      EndDim();
      ReleaseBeat();
      if (HtgHud.Current != null) HtgHud.Current.HideSkillTitle();
    }

    // Low tiers step aside while the kit's own effect budget is full; after
    // that the game's own budget decides.
    private bool Admit(int tier)
    {
      // Only tiers below 4 yield to a full kit budget, and only that refusal is counted in Skipped
      // here; tiers 4 and up go straight to the game's own Budget.TryStart.
      var fx = BelreLio.Kit.FxDirector.I;
      if (tier < 4 && fx != null && fx.Budget != null
          && fx.Budget.Active >= fx.Budget.MaxActive)
      { Skipped++; return false; }
      return Budget.TryStart(tier);
    }

    /// <summary>
    /// Looked up again on each use while no rig is cached, and again after a cached rig is
    /// destroyed, since Unity's null test reads a destroyed component as null.
    /// </summary>
    private CameraRig Rig => _rig != null ? _rig : _rig = Camera.main != null
      ? Camera.main.GetComponent<CameraRig>() : null;

    // Own the camera through the rig. Levels below 7 keep a cooldown and let
    // the highest running level win.
    private void Cinematic(Vector3 at, int level, bool hero = false)
    {
      // Level 7 always takes the camera. Below 7, a level 5 at t = 10 followed by a level 6 at t =
      // 11 is refused (1 < 2.5 s cooldown), and after the cooldown a level 5 is still refused
      // while a level 6 cinematic is running.
      var rig = Rig;
      if (rig == null) return;
      float now = Time.unscaledTime;
      if (level < 7 && (now - _cineAt < CinematicCooldown
          || (rig.InCinematic && _cineLevel > level))) return;
      rig.Cinematic(at, level >= 7 ? L7CinematicSeconds : L5CinematicSeconds, hero);
      _cineAt = now;
      _cineLevel = level;
    }

    // Shake, kick and flash by level; levels 5 to 7 also dim the scene, and
    // level 7 adds the beat fade, a rate-limited slow-motion and the strike
    // shot. A recast only gets a small, rate-limited nudge.
    private void Feel(int level, Vector3 at, Color c, Vector3? caster = null, bool recast = false,
      bool cine = true)
    {
      // A recast below level 4 gets nothing, and recasts share one 0.4 second gap, so a burst of
      // recasts shakes the camera at most about every 0.4 unscaled seconds.
      if (recast)
      {
        float now = Time.unscaledTime;
        if (level < 4 || now - _recastFeelAt < 0.4f) return;
        _recastFeelAt = now;
        switch (level)
        {
          case 4:
            GameFeel.Shake(0.09f, 0.06f);
            break;
          case 5:
            GameFeel.Kick(-2.8f, 0.14f);
            GameFeel.Shake(0.12f, 0.12f);
            break;
          case 6:
            GameFeel.Kick(-2f, 0.2f);
            GameFeel.Shake(0.15f, 0.18f);
            break;
          default:
            GameFeel.Kick(-4f, 0.35f);
            GameFeel.Shake(0.25f, 0.4f);
            break;
        }
        return;
      }
      // Levels below 4 get no feel. With cine false (the wind-up already took the camera) levels 5
      // and 6 skip the cinematic but still shake, flash and dim; level 7 never calls Cinematic
      // here and uses the strike shot instead.
      switch (level)
      {
        case 4:
          GameFeel.Shake(0.22f, 0.15f);
          break;
        case 5:
          GameFeel.Kick(-7f, 0.35f);
          GameFeel.Shake(0.3f, 0.3f);
          GameFeel.Flash(new Color(c.r, c.g, c.b, 0.28f), 0.22f);
          if (cine) Cinematic(at, 5);
          StartDim(at, BeatDim(5));
          break;
        case 6:
          GameFeel.Kick(-5f, 0.5f);
          GameFeel.Shake(0.38f, 0.45f);
          GameFeel.Flash(new Color(c.r, c.g, c.b, 0.4f), 0.3f);
          StartDim(at, BeatDim(6));
          if (cine) Cinematic(at, 6);
          break;
        case 7:
          // A short white flash first; the tinted second flash is queued and fired by Update 0.07
          // unscaled seconds later, held for BeatFadeSeconds.
          GameFeel.Flash(new Color(1f, 1f, 1f, 0.7f), 0.07f);
          GameFeel.Kick(-8f, 0.6f);
          GameFeel.Shake(0.5f, 0.7f);
          _flash2 = new Color(c.r, c.g, c.b, 0.35f);
          _flash2At = Time.unscaledTime + 0.07f;
          StartDim(at, BeatDim(7));
          StartBeatFade();
          // The gap is set only when slow motion actually starts, so a release while paused (time
          // scale 0) does not use up the next slot.
          if (Time.unscaledTime >= _slowOkAt && StartSlowMo())
            _slowOkAt = Time.unscaledTime + SlowMoGap;
          Strike(at);
          break;
      }
    }

    /// <summary>
    /// True from StartBeatFade until RestoreFaded sets the age back to -1.
    /// </summary>
    public bool BeatFading => _fadeAge >= 0f;

    // The toasts and the arena tags fade for the finale's beat.
    private void StartBeatFade()
    {
      // Any earlier fade is undone first, so a second level 7 restarts the fade from zero instead
      // of stacking element lists.
      RestoreFaded();
      var settings = KitUi.I;
      if (settings != null)
      {
        _faded.Add(settings.Hud.Toasts);
        var arenaTags = settings.Root.Q("htg-arena-tags");
        if (arenaTags != null) _faded.Add(arenaTags);
      }
      _fadeAge = 0f;
    }

    /// <summary>
    /// The banner card's opacity lives on the kit's effect director; nothing happens when none
    /// exists.
    /// </summary>
    private static void SetCardOpacity(float o)
    {
      var fx = BelreLio.Kit.FxDirector.I;
      if (fx != null) fx.BannerOpacity = o;
    }

    /// <summary>
    /// Fed unscaled time, so slow motion does not lengthen the fade. Envelope: age 0.05 gives 0.5
    /// and opacity 0.65; it holds at 1 from 0.1 to 1.2 s; age 1.35 gives (1.5 - 1.35) / 0.3 = 0.5
    /// again.
    /// </summary>
    private void TickFade(float udt)
    {
      if (_fadeAge < 0f) return;
      _fadeAge += udt;
      if (_fadeAge >= BeatFadeSeconds) { RestoreFaded(); return; }
      float env = _fadeAge < DimIn ? _fadeAge / DimIn
        : _fadeAge < BeatFadeSeconds - DimOut ? 1f
        : (BeatFadeSeconds - _fadeAge) / DimOut;
      float o = Mathf.Lerp(1f, BeatFadeAlpha, env);
      foreach (var el in _faded)
        if (el != null) el.style.opacity = o;
      SetCardOpacity(Mathf.Lerp(1f, BeatCardAlpha, env));
    }

    /// <summary>
    /// StyleKeyword.Null removes the inline opacity so the stylesheet's value applies again.
    /// </summary>
    private void RestoreFaded()
    {
      foreach (var el in _faded)
        if (el != null) el.style.opacity = StyleKeyword.Null;
      _faded.Clear();
      // The card is only reset when a fade was running, so an idle call never writes the kit's
      // banner opacity.
      if (_fadeAge >= 0f) SetCardOpacity(1f);
      _fadeAge = -1f;
    }

    // How deep a release of this level dims the scene.
    public static float BeatDim(int level)
    {
      // Level 7 dims by 0.45, level 6 by 0.35, and level 5 or anything lower by 0.25.
      return level >= 7 ? 0.45f : level == 6 ? 0.35f : 0.25f;
    }

    // Test seam: the world dim a release lays on the scene.
    public bool DimActive => _beats.Count > 0;
    /// <summary>
    /// The dim as it stands this frame, after each beat's envelope.
    /// </summary>
    public float DimOpacity => CurrentDim();
    public float DimPeak
    {
      get { float p = 0f; foreach (var b in _beats) p = Mathf.Max(p, b.Peak); return p; }
    }

    /// <summary>
    /// One beat's envelope by age: 0.05 s gives 0.5, 0.5 s gives 1, 0.85 s gives 0.5, and 1 s or
    /// more gives 0.
    /// </summary>
    private static float Env(float age)
    {
      if (age < DimIn) return age / DimIn;
      if (age < DimIn + DimHold) return 1f;
      return Mathf.Clamp01(1f - (age - DimIn - DimHold) / DimOut);
    }
    /// <summary>
    /// The maximum rather than the sum, so overlapping beats never dim deeper than the deepest one.
    /// </summary>
    private float CurrentDim()
    {
      float d = 0f;
      foreach (var b in _beats) d = Mathf.Max(d, b.Peak * Env(b.Age));
      return d;
    }

    // Built once: a dark edge that fades out towards the middle, stretched
    // over the screen.
    private static Texture2D Vignette()
    {
      // Built once and kept in a static field for the rest of the session.
      if (_vignette != null) return _vignette;
      var t = new Texture2D(96, 96, TextureFormat.RGBA32, false)
      { name = "Htg Vignette", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
      const int n = 96;
      const float mid = n / 2f;
      var px = new Color32[n * n];
      for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
          // 0 on the centre, 1 at the edge.
          float d = Mathf.Max(Mathf.Abs(x - mid), Mathf.Abs(y - mid)) / mid;
          // Nothing until 60% out.
          float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, d));
          // With a corner-to-centre measure taken on the larger axis, the falloff is square like
          // the screen; pixel (0, 48) has d = 1 and is fully dark, while pixels with d below 0.6
          // stay transparent.
          px[y * n + x] = new Color32(0, 0, 0, (byte)(255f * a));
        }
      t.SetPixels32(px);
      // No mipmaps, and the CPU copy of the pixels is released after upload.
      t.Apply(false, true);
      return _vignette = t;
    }

    // Dims the scene itself: the sun, ambient and reflections scale down and
    // are restored to the values saved before the first beat.
    private float _baseSun, _baseAmbientI, _baseReflect;
    /// <summary>
    /// Baseline ambient colour, saved with the other lighting values so beats scale from the
    /// untouched scene.
    /// </summary>
    private Color _baseAmbient;
    private Light _sun;
    /// <summary>
    /// True while saved values are held; set on the first beat and cleared by RestoreLighting.
    /// </summary>
    private bool _litSaved;

    /// <summary>
    /// Saves once per dim run, so a second overlapping beat does not save already dimmed values.
    /// Without a render-settings sun, the first directional light found stands in.
    /// </summary>
    private void SaveLighting()
    {
      if (_litSaved) return;
      _sun = RenderSettings.sun;
      if (_sun == null)
      {
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
          if (l.type == LightType.Directional) { _sun = l; break; }
      }
      _baseSun = _sun != null ? _sun.intensity : 0f;
      _baseAmbient = RenderSettings.ambientLight;
      _baseAmbientI = RenderSettings.ambientIntensity;
      _baseReflect = RenderSettings.reflectionIntensity;
      _litSaved = true;
    }

    /// <summary>
    /// Scales everything from the saved baseline: a dim of 0.45 leaves 55% of the sun, ambient and
    /// reflections, and a dim of 0 puts them back.
    /// </summary>
    private void ApplyLighting(float dim)
    {
      if (!_litSaved) return;
      float k = 1f - dim;
      if (_sun != null) _sun.intensity = _baseSun * k;
      RenderSettings.ambientLight = _baseAmbient * k;
      RenderSettings.ambientIntensity = _baseAmbientI * k;
      RenderSettings.reflectionIntensity = _baseReflect * k;
      // The look's own lights dim with the scene.
      StyleSet.ScaleLookLight(k);
    }

    // Test seam: applies a dim and leaves it, so a test can read the lighting.
    public void HoldDimForTest(float dim)
    {
      // The lighting stays held until EndDim runs RestoreLighting.
      SaveLighting();
      ApplyLighting(dim);
    }

    /// <summary>
    /// Clearing the flag makes the next beat save the scene afresh.
    /// </summary>
    private void RestoreLighting()
    {
      if (!_litSaved) return;
      ApplyLighting(0f);
      _litSaved = false;
      _sun = null;
    }

    // A beat no deeper than the current one, arriving soon after the last,
    // holds the current dim rather than stacking a new one.
    private void StartDim(Vector3 at, float peak)
    {
      // Merge rule: a beat no deeper than the deepest current one, arriving under 0.4 s after the
      // latest, adds no entry; instead every beat's age is pulled back to at most 0.1 s, which
      // restarts their full-strength hold. A level 5 (0.25) just after a level 6 (0.35) therefore
      // extends the level 6 dim.
      if (DimActive && peak <= DimPeak
          && _beats[_beats.Count - 1].Age < 0.4f)
      {
        for (int i = 0; i < _beats.Count; i++)
          _beats[i] = new DimBeat { Age = Mathf.Min(_beats[i].Age, DimIn), Peak = _beats[i].Peak };
        return;
      }
      // Lighting is saved before the first beat is added, so the baseline is undimmed.
      SaveLighting();
      _beats.Add(new DimBeat { Age = 0f, Peak = peak });
      var layer = FxOverlay.Layer;
      // Without an overlay layer the beat still dims the lighting; only the vignette is missing.
      if (layer == null) return;
      // A vignette that lost its panel is built again.
      if (_dim == null || _dim.panel == null)
      {
        _dim = KitText.E("htg-dim", "htg-dim");
        _dim.pickingMode = PickingMode.Ignore;
        _dim.style.position = Position.Absolute;
        _dim.style.left = 0f; _dim.style.top = 0f;
        _dim.style.width = Length.Percent(100f); _dim.style.height = Length.Percent(100f);
        _dim.style.backgroundImage = new StyleBackground(Vignette());
        // Inserted as the first child, so it draws beneath the layer's other overlay children.
        layer.Insert(0, _dim);
      }
      _dim.style.display = DisplayStyle.Flex;
      // Starts invisible; TickDim raises it with the dim.
      _dim.style.opacity = 0f;
    }

    /// <summary>
    /// Fed unscaled time. Each beat is a struct copy, so it is written back after ageing, and beats
    /// past their 1 second envelope are dropped.
    /// </summary>
    private void TickDim(float udt)
    {
      if (_beats.Count == 0) return;
      for (int i = _beats.Count - 1; i >= 0; i--)
      {
        var b = _beats[i]; b.Age += udt;
        if (b.Age >= DimIn + DimHold + DimOut) _beats.RemoveAt(i); else _beats[i] = b;
      }
      // When the last beat is gone the scene lighting goes back to its saved values.
      if (_beats.Count == 0) { EndDim(); return; }
      ApplyLighting(CurrentDim());
      if (_dim != null)
        _dim.style.opacity = EdgeVignette * Mathf.Clamp01(CurrentDim() / 0.25f);
    }

    private void EndDim()
    {
      _beats.Clear();
      RestoreLighting();
      if (_dim != null) { _dim.style.opacity = 0f; _dim.style.display = DisplayStyle.None; }
    }

    private void Strike(Vector3 at)
    {
      var rig = Rig;
      // Passes the beat fade length, so the strike shot lasts as long as the HUD fade.
      if (rig != null) rig.Strike(at, BeatFadeSeconds);
    }

    /// <summary>
    /// Refuses while time is stopped, and extends rather than restarts a running slow motion. If
    /// another system set a new scale between overlapping beats, that value becomes the base: base
    /// 1 gives 0.35, but a scale changed to 0.5 gives a base of 0.5 and 0.175.
    /// </summary>
    private bool StartSlowMo()
    {
      float now = Time.unscaledTime;
      float current = Time.timeScale;
      if (current <= 0f) return false;
      if (SlowMoActive) { _slowUntil = now + SlowSeconds; return true; }
      // If another system changed the scale between overlapping beats, treat
      // that later value as the real game speed and never restore to ours.
      if (_slowSet <= 0f || !Mathf.Approximately(current, _slowSet)) _slowBase = current;
      // The scale written is remembered so TryRestore can tell whether it is still this class's
      // value.
      _slowSet = _slowBase * SlowScale;
      Time.timeScale = _slowSet;
      _slowUntil = now + SlowSeconds;
      // A restore left pending from an earlier slow motion is dropped, since this class owns the
      // scale again.
      _restorePending = false;
      return true;
    }

    /// <summary>
    /// A no-op when neither a slow motion is running nor a restore pending; otherwise a 3 second
    /// restore window opens and the first try happens at once.
    /// </summary>
    public void StopSlowMo()
    {
      if (_slowUntil <= 0f && !_restorePending) return;
      _slowUntil = 0f;
      _restorePending = true;
      _restoreBy = Time.unscaledTime + RestoreWait;
      TryRestore();
    }

    /// <summary>
    /// Restores only a scale this class still owns; if the scale is already back at the base,
    /// nothing is written.
    /// </summary>
    private void TryRestore()
    {
      if (!_restorePending) return;
      float actual = Time.timeScale;
      // Still this class's slow value, so the saved base goes back.
      if (Mathf.Approximately(actual, _slowSet)) { Time.timeScale = _slowBase; _restorePending = false; return; }
      // Already at the base, so there is nothing to undo.
      if (Mathf.Approximately(actual, _slowBase)) { _restorePending = false; return; }
      // Never write time while paused or while another context owns the scale.
      if (actual <= 0f || (HtgGame.I != null && HtgGame.I.Paused)) { _restoreBy = Time.unscaledTime + RestoreWait; return; }
      // Someone else changed the scale and it stayed changed past the window, so the restore is
      // given up rather than overwriting their value.
      if (Time.unscaledTime > _restoreBy) _restorePending = false;
    }

    /// <summary>
    /// No callout for empty or "auto" owners, while the kit card for that owner is showing, or for
    /// an unknown viewer or a name that NoUrl leaves empty. The label's classes carry side and
    /// level, as in "htg-skill-callout htg-skill-callout--hades htg-skill-callout--l7". The newest
    /// goes to index 0 and the oldest beyond three is removed.
    /// </summary>
    private void NameCallout(ArenaEvent e)
    {
      if (string.IsNullOrEmpty(e.Owner) || e.Owner == AutoOwner) return;
      if (HtgGame.I != null && HtgGame.I.KitCardShowing(e.Owner)) return;
      var kit = KitHost.I;
      var viewer = kit != null && kit.Viewers != null ? kit.Viewers.Get(e.Owner) : null;
      if (viewer == null) return;
      string name = KitText.NoUrl(viewer.Display);
      if (string.IsNullOrEmpty(name)) return;
      var layer = CalloutLayer();
      if (layer == null) return;
      var label = KitText.L(name, "htg-skill-callout "
        + (e.Side == Side.Hades ? "htg-skill-callout--hades" : "htg-skill-callout--olympus")
        + " htg-skill-callout--l" + e.Level);
      label.pickingMode = PickingMode.Ignore;
      layer.Insert(0, label);
      _callouts.Insert(0, new CalloutItem { El = label, Life = e.Level >= 7 ? BigCalloutSeconds : CalloutSeconds });
      while (_callouts.Count > MaxCallouts)
      {
        _callouts[_callouts.Count - 1].El.RemoveFromHierarchy();
        _callouts.RemoveAt(_callouts.Count - 1);
      }
      ReactionProbe.Report("game", $"skill L{e.Level} {name}");
    }

    /// <summary>
    /// Built on first use and again whenever the old layer has lost its panel; the game stylesheet
    /// from Resources supplies the callout classes.
    /// </summary>
    private VisualElement CalloutLayer()
    {
      if (_calloutLayer != null && _calloutLayer.panel != null) return _calloutLayer;
      var fx = FxOverlay.Layer;
      if (fx == null) return null;
      _calloutLayer = KitText.E("htg-skill-callouts", "htg-skill-callouts");
      var sheet = Resources.Load<StyleSheet>("Game/UI/htg");
      if (sheet != null) _calloutLayer.styleSheets.Add(sheet);
      _calloutLayer.pickingMode = PickingMode.Ignore;
      fx.Add(_calloutLayer);
      return _calloutLayer;
    }

    /// <summary>
    /// Fed unscaled time. A callout pops from 0.55 to 1.12 scale in 0.12 s, settles to 1 by 0.25 s
    /// and fades over its last 0.45 s: with a 2.2 s life it shows 0.44 opacity at age 2.0.
    /// </summary>
    private void TickCallouts(float dt)
    {
      for (int i = _callouts.Count - 1; i >= 0; i--)
      {
        var item = _callouts[i];
        item.Age += dt;
        if (item.Age >= item.Life) { item.El.RemoveFromHierarchy(); _callouts.RemoveAt(i); continue; }
        float pop = item.Age < 0.12f ? Mathf.Lerp(0.55f, 1.12f, item.Age / 0.12f)
          : item.Age < 0.25f ? Mathf.Lerp(1.12f, 1f, (item.Age - 0.12f) / 0.13f) : 1f;
        item.El.style.scale = new Scale(new Vector3(pop, pop, 1f));
        item.El.style.opacity = item.Age > item.Life - 0.45f
          ? Mathf.Clamp01((item.Life - item.Age) / 0.45f) : 1f;
      }
    }

    // ---- the shield dome ----------------------------------------------------

    private void SetShield(Side s, Vector3 at, float seconds)
    {
      // A dome is created only for a positive time. Its mesh is instanced so its vertex alpha can
      // be rewritten per dome; Base keeps the original colours the pulse scales. An existing dome
      // given 0 seconds stays active and fades out in TickDomes.
      var d = _domes[(int)s];
      if (d == null)
      {
        // An announcement that has already lapsed raises no dome.
        if (seconds <= 0f) return;
        d = _domes[(int)s] = new Dome();
        d.Go = new GameObject("Shield " + s);
        d.Go.transform.SetParent(transform, false);
        var col = s == Side.Hades ? new Color(0.15f, 0.9f, 0.45f, 0.6f) : new Color(0.2f, 0.6f, 1f, 0.6f);
        d.Own = Object.Instantiate(MeshGen.FxDome(col));
        d.Base = d.Own.colors32;
        d.Body = MeshGen.Shape("Shield Dome", d.Own, Vivid(Dot), d.Go.transform,
          Vector3.zero, new Vector3(19f, 19f, 19f)).GetComponent<Renderer>();
        d.Ring = MeshGen.Shape("Shield Ring", MeshGen.FxRing(64, 0.86f, s == Side.Hades ? new Color(0.5f, 1f, 0.7f) : new Color(0.6f, 0.85f, 1f)),
          KitMaterials.Particle(Dot, true), d.Go.transform, new Vector3(0f, 0.08f, 0f), new Vector3(19.6f, 1f, 19.6f)).GetComponent<Renderer>();
        foreach (var r in new[] { d.Body, d.Ring }) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
      }
      d.Go.transform.position = at;
      d.Left = seconds;
      // Only a positive time reactivates a hidden dome.
      if (seconds > 0f && !d.Go.activeSelf) d.Go.SetActive(true);
    }

    /// <summary>
    /// Remaining time runs on scaled time, so slow motion slows it, while the fade runs on unscaled
    /// time. A dome is deactivated once both Shown and Left reach zero.
    /// </summary>
    private void TickDomes(float dt)
    {
      for (int s = 1; s <= 2; s++)
      {
        var d = _domes[s];
        if (d == null || !d.Go.activeSelf) continue;
        d.Left = Mathf.Max(0f, d.Left - dt);
        d.Shown = Mathf.MoveTowards(d.Shown, d.Left > 0f ? 1f : 0f, Time.unscaledDeltaTime / ShieldFade);
        if (d.Shown <= 0f && d.Left <= 0f) { d.Go.SetActive(false); continue; }
        // Only the baked alpha moves, so the dome pulses on its own mesh.
        float pulse = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 3.2f);
        // Alpha is scaled by Shown times a 0.6 to 1.0 pulse: a baked alpha of 153 at full show and
        // a pulse of 0.8 becomes 122.
        _cols.Clear();
        float k = d.Shown * pulse;
        for (int i = 0; i < d.Base.Length; i++)
        {
          var cc = d.Base[i];
          cc.a = (byte)(cc.a * k);
          _cols.Add(cc);
        }
        d.Own.SetColors(_cols);
        // The ring is a boosted material, so it pulses through its boost rather than its vertex
        // colours.
        SetBoost(d.Ring, SparkBoost * d.Shown * (0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 5f)));
      }
    }

    // ---- emitters -----------------------------------------------------------

    private enum Em
    {
      /// <summary>
      /// Each value is an index into _em; the array is sized 13 to match this list.
      /// </summary>
      Spark,
      Rain,
      Mote,
      Puff,
      Flare,
      Smoke,
      Fire,
      Bolt,
      Glint,
      Debris,
      Trail,
      Halo,
      Burst
    }

    /// <summary>
    /// One pooled system per emitter kind; particles are emitted into them by hand, never by the
    /// systems themselves.
    /// </summary>
    private readonly ParticleSystem[] _em = new ParticleSystem[13];

    /// <summary>
    /// Each emitter fixes gravity, drag, size curve and alpha curve for its kind; negative gravity
    /// makes smoke and flames rise and the debris falls. Sparks and motes have their material
    /// swapped afterwards for a boosted tint.
    /// </summary>
    private void BuildEmitters()
    {
      var root = new GameObject("Emitters").transform; root.SetParent(transform, false);
      _em[(int)Em.Spark] = Emitter(root, "Sparks", Dot, false,
        ParticleSystemRenderMode.Stretch, 0.9f, 1.2f, Curve(1f, 0.15f), Fade(0f, 1f, 0.6f, 0.9f), 0.04f, 1.3f);
      _em[(int)Em.Rain] = Emitter(root, "Rain", Streak, true,
        ParticleSystemRenderMode.Stretch, 0f, 0f, Curve(1f, 1f), Fade(0f, 1f, 0.85f, 1f), 0.07f, 2.4f);
      _em[(int)Em.Mote] = Emitter(root, "Motes", Dot, false,
        ParticleSystemRenderMode.Billboard, 0f, 0.9f, Curve(1f, 0f), Fade(0.12f, 1f, 0.55f, 0.9f));
      _em[(int)Em.Spark].GetComponent<ParticleSystemRenderer>().sharedMaterial = Tinted(Dot, SparkBoost);
      _em[(int)Em.Mote].GetComponent<ParticleSystemRenderer>().sharedMaterial = Tinted(Dot, SparkBoost);
      _em[(int)Em.Puff] = Emitter(root, "Puffs", Dot, false,
        ParticleSystemRenderMode.Billboard, 0f, 1.6f, Curve(0.5f, 1.6f), Fade(0.2f, 1f, 0.5f, 0.8f));
      _em[(int)Em.Flare] = Emitter(root, "Flares", Dot, true,
        ParticleSystemRenderMode.Billboard, 0f, 0f, Curve(0.35f, 1.25f), Fade(0f, 1f, 0.2f, 0.9f));
      _em[(int)Em.Smoke] = Emitter(root, "Smoke", Dot, false,
        ParticleSystemRenderMode.Billboard, -0.08f, 0.9f, Curve(0.55f, 1.7f), Fade(0.12f, 0.75f, 0.45f, 0.5f), 0f, 1f,
        FxMat("smoke_05", false, 1f));
      _em[(int)Em.Fire] = Emitter(root, "Flames", Dot, true,
        ParticleSystemRenderMode.Billboard, -0.45f, 0.6f, Curve(1f, 0.35f), Fade(0f, 1f, 0.4f, 0.8f), 0f, 1f,
        FxMat("fire_01", true, 1.6f));
      _em[(int)Em.Bolt] = Emitter(root, "Lightning", Dot, true,
        ParticleSystemRenderMode.Billboard, 0f, 0f, Curve(0.85f, 1.15f), Fade(0f, 1f, 0.5f, 0.85f), 0f, 1f,
        FxMat("spark_01", true, 1.6f));
      _em[(int)Em.Glint] = Emitter(root, "Glints", Dot, true,
        ParticleSystemRenderMode.Billboard, 0f, 1.2f, Curve(1f, 0.1f), Fade(0f, 1f, 0.5f, 0.8f), 0f, 1f,
        FxMat("star_04", true, 1.6f));
      _em[(int)Em.Debris] = Emitter(root, "Debris", Dot, false,
        ParticleSystemRenderMode.Billboard, 2.8f, 0.25f, Curve(1f, 0.8f), Fade(0f, 1f, 0.7f, 1f), 0f, 1f,
        FxMat("dirt_01", false, 1.1f));
      _em[(int)Em.Trail] = Emitter(root, "Trails", Dot, true,
        ParticleSystemRenderMode.Stretch, 0.3f, 0.9f, Curve(1f, 0.2f), Fade(0f, 1f, 0.5f, 0.9f), 0.05f, 2.4f,
        FxMat("trace_01", true, 1.6f));
      _em[(int)Em.Halo] = Emitter(root, "Halos", Dot, true,
        ParticleSystemRenderMode.Billboard, 0f, 0f, Curve(0.4f, 1.3f), Fade(0f, 1f, 0.2f, 0.9f), 0f, 1f,
        FxMat("light_01", true, 1.6f));
      _em[(int)Em.Burst] = Emitter(root, "Starbursts", Dot, true,
        ParticleSystemRenderMode.Billboard, 0f, 0f, Curve(0.3f, 1.2f), Fade(0f, 1f, 0.25f, 0.8f), 0f, 1f,
        FxMat("scorch_02", true, 1.6f));
    }

    // Materials for the textured sheets, shared by texture, blend and boost.
    public const string FxFolder = "Game/Fx/";
    /// <summary>
    /// Keyed by texture, blend and boost, so "fire_01+1.6" and "fire_01a1.6" are separate
    /// materials.
    /// </summary>
    private static readonly Dictionary<string, Material> _fxMats = new();
    /// <summary>
    /// A cached material that was destroyed is rebuilt; a missing texture still yields a material
    /// on the base particle texture.
    /// </summary>
    private static Material FxMat(string texture, bool additive, float boost)
    {
      string key = texture + (additive ? "+" : "a") + boost;
      if (_fxMats.TryGetValue(key, out var m) && m != null) return m;
      var tex = Resources.Load<Texture2D>(FxFolder + texture);
      m = new Material(KitMaterials.Particle(Dot, additive))
      { name = "Htg Fx " + key };
      if (tex != null) m.SetTexture("_MainTex", tex);
      m.SetFloat(BoostId, boost);
      return _fxMats[key] = m;
    }

    /// <summary>
    /// Size multiplier easing from a at birth to b at death.
    /// </summary>
    private static AnimationCurve Curve(float a, float b)
    {
      return AnimationCurve.EaseInOut(0f, a, 1f, b);
    }

    /// <summary>
    /// White colour keys leave each particle's start colour untouched; only alpha moves. Fade(0.12,
    /// 1, 0.55, 0.9) rises from 0 to 1 by 12% of life, is 0.9 at 55% and 0 at death; with inAt of 0
    /// it starts at the peak.
    /// </summary>
    private static Gradient Fade(float inAt, float peak, float holdAt, float hold)
    {
      var g = new Gradient();
      var alpha = inAt > 0f
        ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, inAt), new GradientAlphaKey(hold, holdAt), new GradientAlphaKey(0f, 1f) }
        : new[] { new GradientAlphaKey(peak, 0f), new GradientAlphaKey(hold, holdAt), new GradientAlphaKey(0f, 1f) };
      g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
      return g;
    }

    /// <summary>
    /// Loop, emission and shape are off, so particles only come from Emit; the system is started
    /// once here.
    /// </summary>
    private static ParticleSystem Emitter(Transform parent, string name, KitMaterials.Tex tex, bool additive,
      ParticleSystemRenderMode mode, float gravity, float drag, AnimationCurve size, Gradient alpha,
      float velScale = 0f, float lenScale = 1f, Material mat = null)
    {
      var go = new GameObject(name);
      go.transform.SetParent(parent, false);
      var ps = go.AddComponent<ParticleSystem>();
      ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = ps.main;
      main.loop = false;
      main.playOnAwake = false;
      // Pooled, never per shot: this is just what each system may grow to.
      main.maxParticles = 4000;
      main.duration = 1f;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
      main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
      main.startLifetime = new ParticleSystem.MinMaxCurve(1f);
      main.startSize = new ParticleSystem.MinMaxCurve(1f);
      var emission = ps.emission;
      emission.enabled = false;
      var shape = ps.shape;
      shape.enabled = false; // emission is always explicit
      // A very high limit leaves the velocity limit inactive, so only the drag slows particles.
      if (drag > 0f)
      {
        var lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.limit = new ParticleSystem.MinMaxCurve(1000f);
        lim.drag = new ParticleSystem.MinMaxCurve(drag);
        lim.multiplyDragByParticleSize = false;
        lim.multiplyDragByParticleVelocity = false;
      }
      var col = ps.colorOverLifetime;
      col.enabled = true;
      col.color = new ParticleSystem.MinMaxGradient(alpha);
      var sz = ps.sizeOverLifetime;
      sz.enabled = true;
      // The curve is multiplied by the start size each Emit passes.
      sz.size = new ParticleSystem.MinMaxCurve(1f, size);
      var r = go.GetComponent<ParticleSystemRenderer>();
      // A custom sheet ignores the additive flag: its material carries its blend.
      r.sharedMaterial = mat != null ? mat : KitMaterials.Particle(tex, additive);
      r.renderMode = mode;
      if (mode == ParticleSystemRenderMode.Stretch)
      {
        r.velocityScale = velScale;
        r.lengthScale = lenScale;
      }
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      ps.Play();
      return ps;
    }

    /// <summary>
    /// Reused for every emission so no parameter struct is built per particle.
    /// </summary>
    private ParticleSystem.EmitParams _ep;
    private void Emit(Em em, Vector3 p, Vector3 v, float size, float life, Color c)
    {
      var ps = _em[(int)em];
      if (ps == null) return;
      _ep.position = p;
      _ep.velocity = v;
      _ep.startSize = size;
      _ep.startLifetime = life;
      _ep.startColor = c;
      // The soft, shapeless sprites get a random spin.
      _ep.rotation = em == Em.Puff || em == Em.Smoke || em == Em.Debris || em == Em.Fire || em == Em.Bolt
        ? Random.value * 360f : 0f;
      // Counts every particle sent, including ones the system drops when full.
      ps.Emit(_ep, 1);
      Emitted++;
    }

    /// <summary>
    /// The budget and property block must exist before any event arrives, and emitters are built
    /// last under their own root.
    /// </summary>
    void Awake()
    {
      Budget = new FxBudget(MaxActive, MaxPerSecond);
      _mpb = new MaterialPropertyBlock();
      EffectRoot = new GameObject("Effects").transform;
      EffectRoot.SetParent(transform, false);
      BuildEmitters();
    }

    /// <summary>
    /// A disabled component no longer runs Update, so the time scale and lighting are put back
    /// here.
    /// </summary>
    void OnDisable() { StopSlowMo(); EndDim(); }

    /// <summary>
    /// Meshes made with Object.Instantiate are not destroyed with their objects, so the dome meshes
    /// are destroyed by hand; each effect's part meshes go through End.
    /// </summary>
    void OnDestroy()
    {
      StopSlowMo();
      for (int i = _fx.Count - 1; i >= 0; i--) End(i);
      foreach (var c in _callouts) c.El.RemoveFromHierarchy();
      _callouts.Clear();
      _calloutLayer?.RemoveFromHierarchy();
      _dim?.RemoveFromHierarchy();
      EndDim();
      RestoreFaded();
      for (int i = 1; i <= 2; i++) if (_domes[i] != null && _domes[i].Own != null) Object.Destroy(_domes[i].Own);
    }

    /// <summary>
    /// One name callout: its label, its age in unscaled seconds and its total life.
    /// </summary>
    private sealed class CalloutItem
    {
      public Label El;
      public float Age;
      public float Life;
    }

    /// <summary>
    /// A shield dome: Left is the shield time still to run, Shown the 0 to 1 fade, and Base the
    /// mesh's original vertex colours.
    /// </summary>
    private sealed class Dome
    {
      public GameObject Go;
      public Renderer Body;
      public Renderer Ring;
      public Mesh Own;
      public Color32[] Base;
      public float Left;
      public float Shown;
    }

    /// <summary>
    /// One running effect. Age runs on scaled time and Born on unscaled time; Budgeted says whether
    /// End returns a budget slot; WindupId links a telegraph to its event; Q is the quality it was
    /// built at; Parts and Cues drive its look.
    /// </summary>
    private sealed class Fx
    {
      public GameObject Go;
      public Transform Tr;
      public string Kind;
      public int Level;
      public Side Side;
      public float Age;
      public float Life;
      public float Born;
      public bool Budgeted;
      public int WindupId;
      public Vector3 At;
      public Vector3 Dir;
      public float R;
      public Light Light;
      public float LightPeak;
      public float LightT0;
      public float LightT1;
      public float LightFlicker;
      public float Q = 1f;
      public readonly List<Part> Parts = new(16);
      public readonly List<Cue> Cues = new(8);
    }

    /// <summary>
    /// A struct, so TickDim and StartDim must write each changed copy back into the list.
    /// </summary>
    private struct DimBeat
    {
      public float Age;
      public float Peak;
    }
  }
}
