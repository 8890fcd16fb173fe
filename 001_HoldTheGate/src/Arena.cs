/*
 * Runs a fixed-step, two-sided fight in which fighters spawn near their own Citadel, chase the
 * nearest enemy or march on the enemy Citadel, and fire area skills on a cooldown. Spawn places a
 * fighter and fires its entry skill at once. Each Step advances the shared clock _now, lands or
 * cancels wound-up skills, runs every fighter's regen, damage over time, stun, movement and
 * attack, removes the dead, separates same-side fighters and lets a capped number of ready
 * fighters cast. Every visible change is appended to one event list, which the caller empties with
 * Drain.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit.Core;
namespace HoldTheGate
{
    /// <summary>The battlefield, every fighter and the two Citadels: ONE definition of
    /// a tick. Deterministic: same config + same spawn order + same Rng ⇒ same fight.
    /// Events are collected in one list (Drain it each frame).</summary>
    public sealed class Arena
    {
        public const double CitadelX = 34;         // each Citadel stands at ±CitadelX
        public const double CitadelReach = 3;      // added to a fighter's range when it attacks a Citadel
        /// <summary>
        /// Spawn offsets X inward from the own Citadel by 4 to 9 and picks Z in ±12; for Olympus at
        /// −34 that gives X in [−30, −25).
        /// </summary>
        public const double SpawnNear = 4, SpawnFar = 9, SpawnHalfZ = 12;
        /// <summary>
        /// Step searches within max(Range, 12), so a fighter with range 2 still chases an enemy 11
        /// away.
        /// </summary>
        const double MinTargetRange = 12;          // a fighter looks for enemies at least this far
        const double ShieldDelay = 3;              // seconds without a hit before the shield regenerates

        /// <summary>
        /// _rng is only drawn from in Spawn, so the same spawn calls in the same order reproduce
        /// the same positions and attack offsets.
        /// </summary>
        readonly ArenaConfig _c; readonly Roster _roster; readonly Rng _rng;
        readonly List<Fighter> _fighters = new List<Fighter>();
        readonly Citadel _olympus, _hades;
        readonly List<ArenaEvent> _events = new List<ArenaEvent>();
        /// <summary>
        /// Reused snapshot for RecastSkills, because Resolve removes the dead from _fighters while
        /// the cast loop is still running.
        /// </summary>
        readonly List<Fighter> _castBuf = new List<Fighter>();
        /// <summary>
        /// Wound-up skills waiting for their landing time; ResolvePending handles them at the start
        /// of every Step.
        /// </summary>
        readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// Read by DamageMul and applied to attacks, skill damage and the skill hit on a Citadel,
        /// but not to Strike damage.
        /// </summary>
        double _dmgMulO = 1, _dmgMulH = 1;      // live-event DAMAGE multiplier (never HP)
        /// <summary>
        /// Ids only grow and fighters are appended in spawn order, so ids rise along _fighters;
        /// RecastSkills depends on this to resume its round-robin.
        /// </summary>
        int _nextId = 1;

        // Skill geometry: a disc, a line along the cast direction, a quarter cone,
        // half the field or the whole field. Damage falls off to 50% at the edge.
        const double SkillCitadelFraction = 0.1;    // of the caster's own skill power
        /// <summary>
        /// At the edge (fraction 1) a skill deals dmg × (1 − 0.5), which is half its centre damage.
        /// </summary>
        const double SkillEdgeFalloff     = 0.5;    // of the blast, at its edge
        /// <summary>
        /// With an effective radius of 2, a line reaches 8 ahead of the caster and 0.5 to either
        /// side of its axis.
        /// </summary>
        const double LineLengthK          = 4, LineHalfWidthK = 0.25;
        /// <summary>
        /// A cosine of at least 0.7071 keeps targets within 45° of the aim direction, 90° in all,
        /// out to 3 × radius from the caster.
        /// </summary>
        const double ConeLengthK          = 3, ConeMinCos     = 0.7071;     // quarter cone

        /// <summary>How far a non-wide skill may be aimed from its caster.</summary>
        public const double SkillReach = 16;

        /// <summary>Value of a cast at the enemy Citadel per caster level, used when no
        /// fighter is in reach.</summary>
        public const double CitadelCastValue = 0.5;
        /// <summary>
        /// Used when BestCastPoint finds nothing or only zero value, so the fighter is looked at
        /// again soon without using its cooldown.
        /// </summary>
        const double RecastRetry = 0.25;     // when no candidate is worth a cast, retry after this many seconds

        /// <summary>Hard cap on cast-point evaluations per tick.</summary>
        public const int MaxCastEvalsPerTick = 8;
        /// <summary>Per-cast jitter (±) on the resolved skill cooldown.</summary>
        public const double CooldownJitter = 0.15;

        /// <summary>
        /// Id of the last fighter RecastSkills evaluated; the next tick starts with the first
        /// fighter whose id is higher.
        /// </summary>
        int _lastEvalId;
        /// <summary>
        /// Simulation clock, summed from Step's dt; SkillReadyAt and Pending.At are absolute times
        /// on this clock.
        /// </summary>
        double _now;

        /// <summary>A roster skill cooldown is clamped to [MinSkillCooldown, MaxSkillCooldown].</summary>
        public const double MinSkillCooldown = 1;
        public const double MaxSkillCooldown = 120;

        /// <summary>Delay between a skill's wind-up and its landing. A caster that dies
        /// or is stunned in between loses the skill.</summary>
        public const double SkillWindupSeconds = 0.5;
        /// <summary>Levels at or above this wind the skill up; below it resolution is
        /// immediate.</summary>
        public const int WindupFromLevel = 5;

        public IReadOnlyList<Fighter> Fighters => _fighters;
        public Citadel CitadelOf(Side s) => s == Side.Hades ? _hades : _olympus;
        public double DamageMul(Side s) => s == Side.Hades ? _dmgMulH : _dmgMulO;
        public void SetDamageMul(Side s, double v) { if (s == Side.Hades) _dmgMulH = v; else _dmgMulO = v; }
        /// <summary>
        /// Returns a copy and clears the list, so events pile up across ticks until Drain is
        /// called.
        /// </summary>
        public List<ArenaEvent> Drain() { var e = new List<ArenaEvent>(_events); _events.Clear(); return e; }

        public Arena(ArenaConfig c, Roster r, Rng rng)
        {
            // A null config, roster or generator falls back to a default, and the default
            // generator is seeded with 1.
            _c = c ?? new ArenaConfig(); _roster = r ?? Roster.Default(); _rng = rng ?? new Rng(1u);
            _olympus = new Citadel { Side = Side.Olympus, X = -CitadelX, Hp = _c.CitadelHp, MaxHp = _c.CitadelHp };
            _hades   = new Citadel { Side = Side.Hades,   X = +CitadelX, Hp = _c.CitadelHp, MaxHp = _c.CitadelHp };
        }

        /// <summary>
        /// Counts only living fighters, which keeps the per-side cap from counting someone who died
        /// this tick before removal.
        /// </summary>
        int Count(Side s) { int n = 0; foreach (var f in _fighters) if (f.Alive && f.Side == s) n++; return n; }

        /// <summary>
        /// With no fighter, Id and Level are 0 and Side is the explicit side or None.
        /// </summary>
        void Emit(ArenaEventType t, Fighter f, double x, double z, double amount = 0, double radius = 0, string kind = null, Side? side = null)
            => _events.Add(new ArenaEvent { Type = t, Id = f?.Id ?? 0, Side = side ?? f?.Side ?? Side.None, Level = f?.Level ?? 0,
                                            X = x, Z = z, Amount = amount, Radius = radius, Owner = f?.Owner, Kind = kind });

        /// <summary>Adds a fighter of the given level near its own Citadel and fires its
        /// entry skill. Returns its id, or −1 when the side is full.</summary>
        public int Spawn(Side s, int level, string owner)
        {
            // Side.None and a full side both return −1 without consuming any random numbers.
            if (s == Side.None || Count(s) >= _c.UnitCapPerSide) return -1;
            // Out-of-range levels are clamped, so 0 becomes 1 and 9 becomes 7.
            level = Math.Max(1, Math.Min(Roster.Levels, level));
            var stats = _roster.Get(s, level).Clone();
            var cit = CitadelOf(s);
            // Olympus sits at −34 and steps in the + direction, Hades at +34 steps in −, so both
            // spawn on the field side of their Citadel.
            double side = s == Side.Olympus ? +1 : -1;
            // The first attack waits a random fraction of one interval, which spreads out fighters
            // bought together.
            var f = new Fighter { Id = _nextId++, Side = s, Level = level, Owner = owner,
                Stats = stats, Hp = stats.Hp, Shield = stats.Shield,
                X = cit.X + side * (SpawnNear + _rng.NextDouble() * (SpawnFar - SpawnNear)),           // near YOUR citadel — a unit ARRIVES
                Z = (_rng.NextDouble() * 2 - 1) * SpawnHalfZ,
                Cooldown = _rng.NextDouble() * stats.AttackInterval };    // one synchronized wave is mechanical, not terrifying
            // The random spawn point can fall outside the field ellipse, so it is pulled back
            // before the fighter is placed.
            Clamp(f);
            _fighters.Add(f);
            Emit(ArenaEventType.Spawned, f, f.X, f.Z);
            // Comes after the Add, so the fighter exists in _fighters when its entry skill is
            // aimed and resolved.
            FireEntrySkill(f);           // the skill is part of arriving
            return f.Id;
        }

        /// <summary>How many cast-point evaluations the last tick did.</summary>
        public int LastTickCastEvals { get; private set; }
        /// <summary>
        /// Wide skills skip the SkillReach limit when BestCastPoint picks aim points.
        /// </summary>
        static bool Wide(SkillDef d) => d.Shape == SkillShape.HalfField || d.Shape == SkillShape.Global;
        /// <summary>
        /// A negative roster radius counts as 0, which leaves disc skills hitting only a target
        /// exactly on the aim point.
        /// </summary>
        static double EffRadius(Fighter c, SkillDef def) => Math.Max(0, c.Stats.SkillRadius) * def.RadiusMul;

        /// <summary>The unjittered skill cooldown: the roster's value clamped to
        /// [MinSkillCooldown, MaxSkillCooldown], or the skill's own when the roster has none.</summary>
        double BaseCooldown(Fighter c, SkillDef def)
            => c.Stats.SkillCooldown > 0 ? Math.Max(MinSkillCooldown, Math.Min(MaxSkillCooldown, c.Stats.SkillCooldown)) : def.Cooldown;

        /// <summary>±CooldownJitter around the base cooldown, hashed from the caster's id
        /// and its cast count, so the n-th cast of a fighter is timed the same everywhere.</summary>
        double CooldownOf(Fighter c, SkillDef def)
        {
            // SkillCasts++ advances the caster's cast ordinal on every call, so CooldownOf must
            // run exactly once per cast or later jitters shift.
            int h = c.Id * unchecked((int)0x9E3779B1) + c.SkillCasts++ * 40503 + 12345;   // caster × its cast ORDINAL
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
            // The remainder lies in [0, 10006]; dividing by 10006 and mapping gives sens in [−1,
            // 1], so a base of 10 becomes 8.5 to 11.5 seconds.
            double sens = (double)((uint)(h ^ (int)((uint)h >> 13)) % 10007) / 10006 * 2 - 1;
            return BaseCooldown(c, def) * (1 + CooldownJitter * sens);
        }

        /// <summary>The shared skill geometry. Returns the fraction of the way to the
        /// blast's edge at which |e| stands (0 = the spot itself, 1 = the edge), or −1
        /// for a miss. Lines and cones start at the caster |c| and point along (ldx, ldz).</summary>
        double Frac(Fighter c, SkillDef def, double r, double cx, double cz, double ldx, double ldz, Fighter anchor, Fighter e)
        {
            // Distance from the aim point; only the disc and half-field tests use it, because
            // lines and cones measure from the caster.
            double dx = e.X - cx, dz = e.Z - cz, d = Math.Sqrt(dx * dx + dz * dz);
            switch (def.Shape)
            {
                // Hits only the anchor, so a Single skill cast with a null anchor hits no one.
                case SkillShape.Single: return e == anchor ? 0 : -1;
                case SkillShape.Line:
                {
                    // along is the distance ahead on the aim axis, cross the distance off it; with
                    // r = 2, a target 4 ahead and 0.5 off is hit at fraction 0.5.
                    double px = e.X - c.X, pz = e.Z - c.Z, along = px * ldx + pz * ldz, cross = Math.Abs(px * -ldz + pz * ldx);
                    return (along >= 0 && along <= LineLengthK * r && cross <= LineHalfWidthK * r) ? along / (LineLengthK * r) : -1;
                }
                case SkillShape.Cone:
                {
                    double px = e.X - c.X, pz = e.Z - c.Z, d2 = Math.Sqrt(px * px + pz * pz);
                    // A quarter cone; a target on the caster's own spot is always inside.
                    return (d2 <= ConeLengthK * r && (d2 < 1e-9 || (px * ldx + pz * ldz) / d2 >= ConeMinCos)) ? d2 / (ConeLengthK * r) : -1;
                }
                case SkillShape.HalfField:
                    // An Olympus caster reaches only targets with X ≥ 0 and a Hades caster only X
                    // ≤ 0, which is the enemy Citadel's half, and the target must also be within r
                    // of the aim point.
                    return ((c.Side == Side.Olympus ? e.X >= 0 : e.X <= 0) && d <= r) ? d / r : -1;
                // Every other shape, Global included, uses this disc test; with r = 0 only a
                // target exactly on the point counts, at fraction 0.
                default: return r > 0 && d <= r ? d / r : (d <= 1e-9 ? 0 : -1);
            }
        }

        /// <summary>Unit direction from the caster to (cx, cz); straight toward the enemy
        /// side when the point is the caster's own spot.</summary>
        void Direction(Fighter c, double cx, double cz, out double ldx, out double ldz)
        {
            double side = c.Side == Side.Olympus ? +1 : -1;
            ldx = cx - c.X; ldz = cz - c.Z;
            double d = Math.Sqrt(ldx * ldx + ldz * ldz);
            // A zero-length direction becomes (±1, 0) toward the enemy side instead of dividing by
            // zero.
            if (d < 1e-9) { ldx = side; ldz = 0; d = 1; }
            ldx /= d; ldz /= d;
        }

        /// <summary>A target's worth: its remaining health fraction times its level.</summary>
        static double ValueOf(Fighter e)
        {
            double full = e.Stats.Hp + e.Stats.Shield;
            // Level 4 with 50 of 100 health plus shield left gives 0.5 × 4 = 2; a fighter whose
            // full health is 0 is worth 0.
            double health = full <= 0 ? 0 : Math.Max(0, Math.Min(1, (e.Hp + e.Shield) / full));
            return health * e.Level;
        }

        /// <summary>The enemy position where this skill catches the most value, with that
        /// value; for Level 6+ the open enemy Citadel when no enemy is in reach; null
        /// when there is nothing to cast at.</summary>
        public (double, double, double)? BestCastPoint(Fighter caster, SkillDef def)
        {
            // A null caster or skill returns nothing to cast at.
            if (caster == null || def == null) return null;
            double r = EffRadius(caster, def);
            bool wide = Wide(def);
            Fighter best = null; double bestValue = 0;
            // Only enemy positions are tried as aim points, and each one scores the value of every
            // enemy the skill would catch there, so the cost is quadratic in fighter count.
            foreach (var h in _fighters)
            {
                if (!h.Alive || h.Side == caster.Side) continue;
                // The reach limit applies to the aim point only, so a line or disc from an
                // in-reach point can still catch enemies beyond 16.
                if (!wide && Dist(caster.X, caster.Z, h.X, h.Z) > SkillReach) continue;
                double ldx, ldz; Direction(caster, h.X, h.Z, out ldx, out ldz);
                double value = 0;
                foreach (var e in _fighters)
                    if (e.Alive && e.Side != caster.Side && Frac(caster, def, r, h.X, h.Z, ldx, ldz, h, e) >= 0) value += ValueOf(e);
                // The comparison is strict, so the first candidate in list order wins a tie and a
                // candidate worth 0 is never chosen.
                if (value > bestValue) { bestValue = value; best = h; }
            }
            if (best != null) return (best.X, best.Z, bestValue);
            // Only level 6+ skills hurt a Citadel in Resolve, so only they fall back to a living,
            // unshielded enemy Citadel; a level 7 caster scores it 0.5 × 7 = 3.5.
            if (def.Level >= 6)
            {
                var cit = CitadelOf(caster.Side.Other());
                if (cit.Hp > 0 && cit.ShieldLeft <= 0) return (cit.X, cit.Z, CitadelCastValue * caster.Level);
            }
            return null;
        }

        /// <summary>The skill a fighter fires on arrival: at the best enemy in reach, or
        /// straight ahead of it when there is none.</summary>
        void FireEntrySkill(Fighter c)
        {
            var def = Skills.Of(c.Side, c.Level);
            double r = EffRadius(c, def);
            double side = c.Side == Side.Olympus ? +1 : -1;
            Fighter anchor = null;
            // Default aim is max(r, 1) straight ahead toward the enemy side, used when nothing is
            // worth targeting.
            double cx = c.X + side * Math.Max(r, 1), cz = c.Z;
            var point = BestCastPoint(c, def);
            // The fighter is found again from its coordinates; a Citadel point usually matches no
            // fighter, and then the entry skill keeps the straight-ahead default.
            var target = point.HasValue ? EnemyAt(c, point.Value.Item1, point.Value.Item2) : null;
            if (target != null)
            {
                cx = target.X; cz = target.Z;
                if (def.Shape == SkillShape.Single) anchor = target;
            }
            // The entry skill is always cast, even with no target, and from level 5 on it is wound
            // up like any other cast.
            Cast(c, def, cx, cz, anchor);
            // The cooldown counts from casting, not from landing, so a wind-up does not delay the
            // next cast.
            c.SkillReadyAt = _now + CooldownOf(c, def);
        }

        /// <summary>
        /// Matches coordinates within 1e-9 and returns the first living enemy in list order at that
        /// spot.
        /// </summary>
        Fighter EnemyAt(Fighter c, double x, double z)
        {
            foreach (var f in _fighters)
                if (f.Alive && f.Side != c.Side && Math.Abs(f.X - x) < 1e-9 && Math.Abs(f.Z - z) < 1e-9) return f;
            return null;
        }

        /// <summary>Casts every ready skill, at most MaxCastEvalsPerTick evaluations per
        /// tick, continuing round-robin after the last fighter evaluated.</summary>
        void RecastSkills()
        {
            LastTickCastEvals = 0;
            int n = _fighters.Count;
            if (n == 0) return;
            // Casting can kill fighters and shrink _fighters, so the loop walks this snapshot with
            // the count taken before it.
            _castBuf.Clear(); _castBuf.AddRange(_fighters);     // casting may remove the dead from _fighters
            int start = 0;
            while (start < n && _castBuf[start].Id <= _lastEvalId) start++;
            for (int i = 0; i < n; i++)
            {
                var c = _castBuf[(start + i) % n];
                // Dead, stunned or cooling fighters are skipped before the cap check, so only real
                // evaluations count toward the eight.
                if (!c.Alive || c.Stun > 0 || c.SkillReadyAt > _now) continue;
                if (LastTickCastEvals >= MaxCastEvalsPerTick) break;
                LastTickCastEvals++;
                // Updated only for evaluated fighters, so the ones cut off by the cap are first in
                // line next tick.
                _lastEvalId = c.Id;
                var def = Skills.Of(c.Side, c.Level);
                var point = BestCastPoint(c, def);
                if (!point.HasValue || point.Value.Item3 <= 0) { c.SkillReadyAt = _now + RecastRetry; continue; }
                // Only Single skills need an anchor; a Citadel point matches no fighter and leaves
                // it null.
                Fighter anchor = def.Shape == SkillShape.Single ? EnemyAt(c, point.Value.Item1, point.Value.Item2) : null;
                Cast(c, def, point.Value.Item1, point.Value.Item2, anchor, true);
                c.SkillReadyAt = _now + CooldownOf(c, def);
            }
            _castBuf.Clear();
        }

        /// <summary>Resolves a skill now, or from WindupFromLevel on winds it up and lands
        /// it SkillWindupSeconds later.</summary>
        void Cast(Fighter c, SkillDef def, double cx, double cz, Fighter anchor, bool recast = false)
        {
            // Levels 1 to 4 resolve at once; from level 5 the skill is announced now and lands
            // later.
            if (def.Level < WindupFromLevel) { Resolve(c, def, cx, cz, anchor, recast); return; }
            Emit(ArenaEventType.SkillWindup, c, cx, cz, 0, EffRadius(c, def), def.Kind);
            // Marks the event just emitted, so the renderer can tell recast-pass casts from entry
            // skills.
            if (recast) _events[_events.Count - 1].IsRecast = true;
            // Holds the caster by reference, so a caster retired or removed before landing is
            // still seen as dead and cancels.
            _pending.Add(new Pending { Caster = c, Def = def, X = cx, Z = cz, At = _now + SkillWindupSeconds, Anchor = anchor, Recast = recast });
        }

        /// <summary>Lands wound-up skills that are due; a dead or stunned caster loses its
        /// skill, and a living one gets it back after at most half its base cooldown.</summary>
        void ResolvePending()
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                var p = _pending[i];
                // Cancellation is checked before the due time, so a stun at any point during the
                // wind-up cancels on the next Step.
                bool cancelled = !p.Caster.Alive || p.Caster.Stun > 0;
                // The 1e-9 tolerance lets a skill land on the tick whose summed dt reaches its due
                // time despite rounding.
                if (!cancelled && _now < p.At - 1e-9) continue;
                // i-- after RemoveAt keeps the next pending entry from being skipped.
                _pending.RemoveAt(i--);
                if (cancelled)
                {
                    // Min keeps an earlier ready time; with a base cooldown of 20, a stunned
                    // caster can cast again within 10 seconds.
                    if (p.Caster.Alive) p.Caster.SkillReadyAt = Math.Min(p.Caster.SkillReadyAt, _now + BaseCooldown(p.Caster, p.Def) * 0.5);
                    Emit(ArenaEventType.SkillCancelled, p.Caster, p.X, p.Z, kind: p.Def.Kind);
                    if (p.Recast) _events[_events.Count - 1].IsRecast = true;
                }
                else Resolve(p.Caster, p.Def, p.X, p.Z, p.Anchor, p.Recast);
            }
        }

        Fighter Nearest(Fighter c)
        {
            Fighter best = null; double bd = double.MaxValue;
            foreach (var f in _fighters)
            {
                if (!f.Alive || f.Side == c.Side) continue;
                double d = Dist(c.X, c.Z, f.X, f.Z);
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        /// <summary>The fighter of |side| with the most same-side fighters within r.
        /// Deterministic: the first unit in list order wins ties.</summary>
        Fighter Densest(Side side, double r)
        {
            // bestN starts at −1 and each fighter counts itself, so any living fighter of the side
            // is returned; null only when the side has none.
            Fighter best = null; int bestN = -1;
            foreach (var f in _fighters)
            {
                if (!f.Alive || f.Side != side) continue;
                int n = 0;
                foreach (var g in _fighters) if (g.Alive && g.Side == side && Dist(f.X, f.Z, g.X, g.Z) <= r) n++;
                if (n > bestN) { bestN = n; best = f; }
            }
            return best;
        }

        public Fighter DensestCluster(Side side, double r) => Densest(side, r);

        void Clamp(Fighter f)
        {
            // Fighters stay inside the ellipse inscribed in the field.
            double nx = f.X / _c.HalfX, nz = f.Z / _c.HalfZ;
            // k > 1 means outside the ellipse; the point is scaled toward the centre onto its
            // edge, so k = 4 halves both coordinates.
            double k = nx * nx + nz * nz;
            if (k > 1) { double s = 1 / Math.Sqrt(k); f.X *= s; f.Z *= s; }
        }

        /// <summary>Deal |dmg| to a fighter. Armor reduces it (at most 80%), the shield
        /// absorbs before HP, and any hit restarts the shield-regen delay. Returns the
        /// damage that actually landed.</summary>
        double Hurt(Fighter f, double dmg)
        {
            // Armor is clamped to [0, 0.8]: 0.3 turns 100 into 70, 1.5 still lets 20 through, and
            // negative armor adds nothing.
            double dealt = dmg * (1 - Math.Max(0, Math.Min(0.8, f.Stats.Armor)));
            // A dead target or zero damage changes nothing, so the shield-regen delay is not
            // restarted either.
            if (dealt <= 0 || !f.Alive) return 0;
            f.SinceHit = 0;
            double fromShield = Math.Min(f.Shield, dealt);
            f.Shield -= fromShield;
            // Shield 30 against 70 dealt leaves shield 0 and takes 40 from HP.
            f.Hp -= dealt - fromShield;
            // The Alive check above makes Died fire once per fighter.
            if (f.Hp <= 0) { f.Hp = 0; f.Alive = false; Emit(ArenaEventType.Died, f, f.X, f.Z); }
            // The returned amount includes what the shield absorbed and any overkill.
            return dealt;
        }

        /// <summary>Every |victims| fighter within |radius| of (x, z) takes |damage|
        /// through the same path melee uses.</summary>
        public void Strike(Side victims, double x, double z, double radius, double damage, string by, string kind)
        {
            // Kind falls back to the sender's name; the event is emitted even when nobody is in
            // the radius.
            _events.Add(new ArenaEvent { Type = ArenaEventType.Strike, Side = victims, X = x, Z = z, Amount = damage, Radius = radius, Owner = by, Kind = kind ?? by });
            foreach (var f in _fighters)
            {
                if (!f.Alive || f.Side != victims) continue;
                double dx = f.X - x, dz = f.Z - z;
                if (dx * dx + dz * dz > radius * radius) continue;
                // Strike damage is not scaled by DamageMul, unlike attacks and skills.
                double got = Hurt(f, damage);
                if (got > 0) Emit(ArenaEventType.Hit, f, f.X, f.Z, got, 0, kind);
            }
            // The dead are removed at once, since Strike can be called between Steps.
            _fighters.RemoveAll(f => !f.Alive);
        }

        /// <summary>Immediate retirement used by a bought replacement. It is not a
        /// normal kill: no Died event, only the Replaced one.</summary>
        public void Retire(Fighter f)
        {
            if (f == null || !f.Alive) return;
            f.Alive = false;
            // Removed immediately with no Died event; a pending wind-up of this fighter sees Alive
            // false and is cancelled.
            _fighters.Remove(f);
            Emit(ArenaEventType.Replaced, f, f.X, f.Z, kind: "replaced");
        }

        /// <summary>Reports that a fighter was empowered; Owner = who sent it,
        /// Amount = its damage multiplier.</summary>
        public void Empowered(Fighter f, string by)
        {
            if (f == null) return;
            // Only reports the fighter's current DpsMul; it changes no state.
            _events.Add(new ArenaEvent { Type = ArenaEventType.Empowered, Id = f.Id, Side = f.Side,
                Level = f.Level, X = f.X, Z = f.Z, Amount = f.DpsMul, Owner = by, Kind = "empower" });
        }

        /// <summary>Heals the side's Citadel and reports it; Owner = who sent it,
        /// Amount = |score|.</summary>
        public void Bless(Side s, string by, double heal, double score)
        {
            if (s == Side.None) return;
            var cit = CitadelOf(s);
            // Passing 0 shield seconds never lowers the Citadel's current shield.
            HealCitadel(s, heal, 0);
            // Reuses the Empowered event type, told apart by Id 0 and Kind "bless".
            _events.Add(new ArenaEvent { Type = ArenaEventType.Empowered, Id = 0, Side = s,
                Level = 0, X = cit.X, Z = cit.Z, Amount = score, Owner = by, Kind = "bless" });
        }

        /// <summary>Heal a Citadel for |amount| and raise its shield to at least
        /// |shieldSeconds|.</summary>
        public void HealCitadel(Side s, double amount, double shieldSeconds)
        {
            var cit = CitadelOf(s);
            double before = cit.Hp;
            // Amount in the Healed event is the real gain: Hp 90 of 100 healed by 25 reports 10.
            cit.Hp = Math.Min(cit.MaxHp, cit.Hp + amount);
            cit.ShieldLeft = Math.Max(cit.ShieldLeft, shieldSeconds);   // raise, never shrink
            Emit(ArenaEventType.Healed, null, cit.X, cit.Z, cit.Hp - before, side: s);
        }

        /// <summary>One tick: due wind-ups land, Citadel shields run down, fighters regen,
        /// take damage over time, move and attack, the dead are removed, same-side
        /// fighters are separated and ready skills are cast.</summary>
        public void Step(double dt)
        {
            // The clock moves first, so wind-ups due at the new time land this tick.
            _now += dt;
            ResolvePending();
            foreach (var cit in new[] { _olympus, _hades })
                if (cit.ShieldLeft > 0) cit.ShieldLeft = Math.Max(0, cit.ShieldLeft - dt);
            for (int i = 0; i < _fighters.Count; i++)
            {
                // A fighter killed earlier in this loop stays in the list until the RemoveAll
                // below, so it is skipped here.
                var f = _fighters[i]; if (!f.Alive) continue;
                // Shield regenerates only after a while without a hit.
                f.SinceHit += dt;
                // Regen starts once 3 seconds pass with no hit: ShieldRegen 10 and dt 0.1 add 1
                // per tick up to the roster shield.
                if (f.SinceHit >= ShieldDelay && f.Shield < f.Stats.Shield) f.Shield = Math.Min(f.Stats.Shield, f.Shield + f.Stats.ShieldRegen * dt);

                // Damage over time goes through the normal damage path (armor + shield first).
                if (f.DotLeft > 0) {
                    // Only the remaining DoT time is charged, so a last partial tick deals
                    // DotPerSec × what is left.
                    double seg = Math.Min(dt, f.DotLeft); f.DotLeft -= seg;
                    double got = Hurt(f, f.DotPerSec * seg);
                    if (got > 0) Emit(ArenaEventType.Hit, f, f.X, f.Z, got, kind: "dot");
                    if (!f.Alive) continue;
                }
                // A stunned fighter does nothing else, and its attack cooldown does not count down
                // while stunned.
                if (f.Stun > 0) { f.Stun = Math.Max(0, f.Stun - dt); continue; }

                f.Cooldown -= dt;
                var s = f.Stats;
                // Target = the nearest enemy within reach.
                Fighter target = null; double tdist = Math.Max(s.Range, MinTargetRange);
                foreach (var g in _fighters) if (g.Alive && g.Side != f.Side)
                { double d = Dist(f.X, f.Z, g.X, g.Z); if (d <= tdist) { tdist = d; target = g; } }

                // With no enemy in reach, walk toward the enemy Citadel.
                if (target != null)
                {
                    f.TargetId = target.Id;
                    // The goal, stop range and contact distance are read back by Separate to keep
                    // the fighter at a valid distance after pushes.
                    f.HasGoal = true; f.GoalX = target.X; f.GoalZ = target.Z;
                    f.GoalRange = s.Range; f.GoalContact = f.Radius + target.Radius;
                    f.Engaged = tdist <= s.Range;
                    // Movement stops at 90% of range; range 5, distance 12, speed 3 and dt 0.1
                    // give a step of 0.3, capped by 12 − 4.5 = 7.5.
                    if (tdist > s.Range) MoveToward(f, target.X, target.Z, s.Speed * dt, tdist - s.Range * 0.9);
                    else TryAttack(f, target, null);
                }
                    else
                    {
                        f.TargetId = -1;
                        var cit = CitadelOf(f.Side.Other());
                        // A destroyed enemy Citadel leaves the fighter idle without a goal, so
                        // Separate only pushes and clamps it.
                        if (cit.Hp <= 0) { f.HasGoal = false; continue; }
                        // A Citadel is attacked from 3 farther than a fighter's own range.
                        var reach = s.Range + CitadelReach;
                        double cd = Dist(f.X, f.Z, cit.X, cit.Z);
                        f.HasGoal = true; f.GoalX = cit.X; f.GoalZ = cit.Z;
                        f.GoalRange = reach; f.GoalContact = 0;
                        f.Engaged = cd <= reach;
                        if (cd > reach) MoveToward(f, cit.X, cit.Z, s.Speed * dt, cd - reach * 0.9);
                        else TryAttack(f, null, cit);
                    }
            }
            // Removes fighters killed by attacks and DoT before separation and casting use the
            // list.
            _fighters.RemoveAll(f => !f.Alive);
            // Same-SIDE personal space only; enemies may overlap.
            Separate();
            // Skills are cast after the unit tick, on the settled positions.
            RecastSkills();
        }

        const int SeparationPasses = 3;
        /// <summary>
        /// A cheap per-axis test that skips far pairs before any squared distance is computed.
        /// </summary>
        const double MaxPersonal = 3.3;   // pairs farther apart than this on either axis are skipped
        /// <summary>Pushes overlapping same-side fighters apart (up to SeparationPasses
        /// passes), then keeps each fighter with a goal between contact distance and its
        /// stop range, and clamps everyone to the field.</summary>
        void Separate()
        {
            // The count is fixed for both phases; nothing removes fighters inside Separate.
            int w = _fighters.Count;
            for (int pass = 0; pass < SeparationPasses; pass++)
            {
                bool moved = false;
                for (int i = 0; i < w; i++)
                {
                    var a = _fighters[i];
                    for (int k = i + 1; k < w; k++)
                    {
                        var b = _fighters[k];
                        if (b.Side != a.Side) continue;
                        double pdx = b.X - a.X;
                        double pdz = b.Z - a.Z;
                        if (pdx > MaxPersonal || pdx < -MaxPersonal || pdz > MaxPersonal || pdz < -MaxPersonal) continue;
                        double need = a.Radius + b.Radius;
                        double d2 = pdx * pdx + pdz * pdz;
                        // Pairs already at least the sum of their radii apart are left alone.
                        if (d2 >= need * need) continue;
                        double dist = Math.Sqrt(d2);
                        double nx, nz;
                        // Coincident fighters get an angle derived from both ids, so the push
                        // direction is the same on every run.
                        if (dist < 1e-6)                      // exactly together: a deterministic nudge
                        {
                            double ang = (a.Id * 31 + b.Id) * 2.399963;
                            nx = Math.Cos(ang); nz = Math.Sin(ang); dist = 0;
                        }
                        else { nx = pdx / dist; nz = pdz / dist; }
                        // Each fighter moves half the overlap: need 1 at distance 0.6 moves each
                        // by 0.2.
                        double push = (need - dist) * 0.5;
                        a.X -= nx * push; a.Z -= nz * push;
                        b.X += nx * push; b.Z += nz * push;
                        moved = true;
                    }
                }
                // Stops early once a pass moves nobody; otherwise at most 3 passes.
                if (!moved) break;
            }
            for (int i = 0; i < w; i++)
            {
                var a = _fighters[i];
                if (a.HasGoal)
                {
                    // Land only between geometric contact and the stop range.
                    double dx = a.X - a.GoalX, dz = a.Z - a.GoalZ;
                    double goalDist = Math.Sqrt(dx * dx + dz * dz);
                    double minReach = a.GoalContact;
                    // Only engaged fighters are capped at 95% of their stop range; marching
                    // fighters only keep contact distance.
                    double maxReach = a.Engaged ? a.GoalRange * 0.95 : double.MaxValue;
                    // Goal range 5 while engaged and distance 6 puts the fighter back at 4.75; a
                    // distance below contact is pushed out to contact.
                    double finalDist = goalDist < minReach ? minReach
                        : goalDist > maxReach ? maxReach : goalDist;
                    // A fighter exactly on its goal point has no direction and is left in place.
                    if (finalDist != goalDist && goalDist > 1e-9)
                    { a.X = a.GoalX + dx / goalDist * finalDist; a.Z = a.GoalZ + dz / goalDist * finalDist; }
                }
                // Every fighter is clamped to the field last, after all pushes.
                Clamp(a);
            }
        }

        static double Dist(double ax, double az, double bx, double bz) { double dx = ax - bx, dz = az - bz; return Math.Sqrt(dx * dx + dz * dz); }

        void MoveToward(Fighter f, double tx, double tz, double step, double maxStep)
        {
            double dx = tx - f.X, dz = tz - f.Z; double d = Math.Sqrt(dx * dx + dz * dz);
            if (d < 1e-9) return;
            // A negative maxStep becomes 0, so a fighter already inside its stop distance does not
            // move.
            double move = Math.Min(step, Math.Max(0, maxStep));
            f.X += dx / d * move;
            f.Z += dz / d * move;
            Clamp(f);
        }

        void TryAttack(Fighter f, Fighter tgt, Citadel cit)
        {
            if (f.Cooldown > 0) return;
            // A cooldown of −0.05 with interval 1 becomes 0.95, so attack rate does not drift with
            // the tick length.
            f.Cooldown += f.Stats.AttackInterval;                  // a negative overflow is kept, never reset to 0
            double dmg = f.Stats.Attack * f.DpsMul * DamageMul(f.Side);
            double ex = tgt != null ? tgt.X : cit.X, ez = tgt != null ? tgt.Z : cit.Z;
            // The Attack event is emitted even when a shielded Citadel takes nothing.
            Emit(ArenaEventType.Attack, f, ex, ez, dmg);           // the one beat the renderer draws
            if (tgt != null)
            {
                var dealt = Hurt(tgt, dmg);                        // armor/shield + death — ONE path with every skill
                // Hit is emitted even when 0 lands, such as on an already dead target.
                Emit(ArenaEventType.Hit, tgt, tgt.X, tgt.Z, dealt);
            }
            else if (cit.ShieldLeft <= 0)                          // a shielded Citadel takes nothing
            {
                bool was = cit.Hp > 0;
                // Citadel damage skips armor and cannot push Hp below 0.
                cit.Hp = Math.Max(0, cit.Hp - dmg);                // Citadel takes NO armor
                Emit(ArenaEventType.CitadelHit, f, cit.X, cit.Z, dmg, side: cit.Side);
                // was ensures CitadelDown fires only on the hit that takes Hp from above 0 to 0.
                if (was && cit.Hp <= 0) Emit(ArenaEventType.CitadelDown, null, cit.X, cit.Z, side: cit.Side);
            }
        }

        void Resolve(Fighter c, SkillDef def, double cx, double cz, Fighter anchor, bool recast)
        {
            double r = EffRadius(c, def);
            // Damage at the centre before falloff; a DoT skill spreads this over DotSeconds
            // instead of dealing it at once.
            double dmg = c.Stats.SkillPower * DamageMul(c.Side) * def.DamageFactor;   // each skill carries its own damage factor
            double side = c.Side == Side.Olympus ? +1 : -1;              // never the 0/0 a cast on your own spot gives
            Emit(ArenaEventType.Skill, c, cx, cz, dmg, r, def.Kind);       // the skill beat the renderer draws
            if (recast) _events[_events.Count - 1].IsRecast = true;
            // The direction is computed once per cast and shared by the line and cone tests for
            // every target.
            double ldx, ldz; Direction(c, cx, cz, out ldx, out ldz);
            foreach (var e in _fighters)
            {
                if (!e.Alive || e.Side == c.Side) continue;            // never hit your own
                double dx = e.X - cx, dz = e.Z - cz;
                double wt = Frac(c, def, r, cx, cz, ldx, ldz, anchor, e);
                if (wt < 0) continue;
                // With dmg 40, a target halfway out (wt 0.5) takes 30 and one on the edge takes
                // 20.
                double power = dmg * (1 - SkillEdgeFalloff * Math.Min(1, wt));   // graduated blast (above)
                // The longer stun wins; a shorter new stun does not cut an existing one.
                if (def.StunSeconds > 0) e.Stun = Math.Max(e.Stun, def.StunSeconds);
                // A new DoT replaces any running one instead of adding to it, and the 0 Hit marks
                // who was struck.
                if (def.DotSeconds > 0) { e.DotLeft = def.DotSeconds; e.DotPerSec = power / def.DotSeconds; Emit(ArenaEventType.Hit, e, e.X, e.Z, 0, kind: def.Kind); }
                else if (power > 0) { double got = Hurt(e, power); Emit(ArenaEventType.Hit, e, e.X, e.Z, got, kind: def.Kind); }
                else Emit(ArenaEventType.Hit, e, e.X, e.Z, 0, kind: def.Kind);
                if (def.Knockback > 0 && e.Alive)
                {
                    // Other shapes push outward from the aim point.
                    double ox = def.Shape == SkillShape.Cone ? e.X - c.X : dx;   // a cone throws you away from the caster, not from the aim point
                    double oz = def.Shape == SkillShape.Cone ? e.Z - c.Z : dz;
                    double dist = Math.Sqrt(ox * ox + oz * oz);
                    // A target exactly on the origin point is pushed along the caster's forward X
                    // direction.
                    if (dist < 1e-9) { ox = side; oz = 0; dist = 1; }
                    e.X += ox / dist * def.Knockback;
                    e.Z += oz / dist * def.Knockback;
                    Clamp(e);
                }
            }
            // The Citadel hit ignores shape and reach: SkillPower 200 deals 20 × the damage
            // multiplier while its shield is down.
            if (def.Level >= 6)
            {
                var cit = CitadelOf(c.Side.Other());         // Level 6+ also hits the enemy Citadel when its shield is down
                if (cit.Hp > 0 && cit.ShieldLeft <= 0)
                {
                    double hp = c.Stats.SkillPower * SkillCitadelFraction * DamageMul(c.Side);
                    cit.Hp = Math.Max(0, cit.Hp - hp);
                    Emit(ArenaEventType.CitadelHit, c, cit.X, cit.Z, hp, kind: def.Kind, side: cit.Side);
                    // Hp > 0 is checked before the hit, so CitadelDown fires once per Citadel.
                    if (cit.Hp <= 0) Emit(ArenaEventType.CitadelDown, null, cit.X, cit.Z, side: cit.Side);
                }
            }
            // Removes targets killed by this skill, which is why RecastSkills iterates a snapshot.
            _fighters.RemoveAll(f => !f.Alive);
        }

        /// <summary>A wound-up skill waiting to land.</summary>
        sealed class Pending
        {
            public Fighter Caster;
            public SkillDef Def;
            /// <summary>
            /// X and Z are the aim point fixed at wind-up; At is the absolute _now at which the
            /// skill lands.
            /// </summary>
            public double X, Z, At;
            public Fighter Anchor;
            /// <summary>
            /// Carried through the wind-up so the later Skill or SkillCancelled event is flagged as
            /// a recast.
            /// </summary>
            public bool Recast;
        }
    }
    /// <summary>Something that HAPPENED — the renderer paints these.</summary>
    public sealed class ArenaEvent
    {
        /// <summary>
        /// Id and Level are 0 for events with no fighter; Side is the affected side for Citadel and
        /// Strike events.
        /// </summary>
        public ArenaEventType Type; public int Id; public Side Side; public int Level;
        public double X, Z, Amount, Radius;
        /// <summary>Owner: the fighter's owner or who sent the event; Kind: the skill or
        /// event kind.</summary>
        public string Owner, Kind;
        /// <summary>Set when the event belongs to a skill cast by the recast pass.</summary>
        public bool IsRecast;
    }
}
