/*
 * Turns gifts, host commands and free viewer events into unit spawns, boosts and citadel heals for
 * one Match. Events that arrive outside Playing are queued and replayed on the tick Step sees the
 * switch into Playing, and their gift outcomes are kept for DrainApplied. Place enforces a
 * per-user cap on live units and falls back to replacing a weaker unit, empowering a unit or
 * blessing the citadel. Viewers without a side go to the weaker side, measured by citadel health
 * plus unit count.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit.Core;

namespace HoldTheGate
{
    public sealed class ArenaGame
    {
        public const int PerUserCap = 6;
        public const int MaxCombo = 100;
        public const double EmpowerStep = 0.25;
        public const double EmpowerMax = 3.0;

        readonly MatchConfig _mc;
        readonly GiftMap _gifts;
        readonly FreeActions _free;
        readonly SideBook _sides = new SideBook();
        readonly Rng _rng;

        enum QKind { Gift, Follow, Share }
        struct Queued { public QKind Kind; public string User; public Side Side; public int Level, Count; }
        readonly List<Queued> _queue = new List<Queued>();

        public Match Match { get; }
        public Side SideOf(string userId) => _sides.Of(userId);
        public List<ArenaEvent> Drain() => Match.Drain();
        public double FavorLeft(Side s) => _free.FavorLeft(s);
        public int FavorLikes(Side s) => _free.Likes(s);
        /// <summary>
        /// Counts only queued gifts. Follows and shares waiting in the same queue are not included.
        /// </summary>
        public int QueuedGifts { get { int n = 0; foreach (var q in _queue) if (q.Kind == QKind.Gift) n++; return n; } }

        /// <summary>
        /// Game clock in seconds, advanced only by unpaused Step calls. The bolt and heal cooldowns
        /// compare against it.
        /// </summary>
        double _now;

        public ArenaGame(MatchConfig mc, Roster r, GiftMap g, FreeConfig f, Rng rng)
        {
            _mc = mc ?? new MatchConfig();
            _gifts = g ?? GiftMap.Default();
            _rng = rng ?? new Rng(1);
            Match = new Match(_mc, r ?? Roster.Default(), _rng);
            _free = new FreeActions(Match, f);
        }

        /// <summary>
        /// Prefers UserId and falls back to UniqueId. It returns null when both are empty, which
        /// makes a gift anonymous and stops free events entirely.
        /// </summary>
        static string Key(LiveEvent e) => string.IsNullOrEmpty(e.UserId)
            ? (string.IsNullOrEmpty(e.UniqueId) ? null : e.UniqueId) : e.UserId;

        public GiftResult Gift(LiveEvent e)
        {
            if (e == null) return null;
            var user = Key(e);
            // Repeat counts below 1 become 1 and counts above MaxCombo become 100, so each gift
            // spawns between 1 and 100 units.
            var combo = Math.Max(1, Math.Min(MaxCombo, e.RepeatCount));
            var row = _gifts.Match(e.GiftName);
            var side = row?.Side ?? Side.None;
            // A mapped gift row fixes both side and level. Otherwise the level comes from the
            // diamond tier, using the per-unit price when it is known and the total otherwise. In
            // that case the side stays None and is decided at spawn time.
            var dia = e.Diamonds > 0 ? e.Diamonds : e.TotalDiamonds;
            int level = row?.Level ?? TierTable.Default.TierOf(dia);
            level = Math.Max(1, Math.Min(Roster.Levels, level));
            // Only gifts whose row names a side register the sender on that side.
            if (user != null && side != Side.None) _sides.OnGift(user, side);

            var q = new Queued { Kind = QKind.Gift, User = user, Side = side, Level = level, Count = combo };
            var res = new GiftResult { Side = side, Level = level, Count = combo };
            // Outside Playing the gift is stored, and the returned result only echoes side, level
            // and count with Queued set. Its real outcome appears later through DrainApplied.
            if (Match.Phase != MatchPhase.Playing)
            {
                _queue.Add(q);
                res.Queued = true;
            }
            else
            {
                var applied = Apply(q);
                if (applied != null) res = applied;
            }
            return res;
        }

        /// <summary>
        /// Places units owned by StreamerOwner, which Place exempts from the per-user cap. Level is
        /// clamped to 1–7 and count to 1–100. Unlike Gift, a queued summon returns nothing to the
        /// caller.
        /// </summary>
        public void Summon(Side side, int level, int count = 1)
        {
            if (side == Side.None) return;
            var q = new Queued { Kind = QKind.Gift, User = StreamerOwner, Side = side,
                                 Level = Math.Max(1, Math.Min(Roster.Levels, level)),
                                 Count = Math.Max(1, Math.Min(MaxCombo, count)) };
            if (Match.Phase != MatchPhase.Playing) _queue.Add(q);
            else Apply(q);
        }

        /// <summary>
        /// Using StreamerOwner plus the side as the cooldown key gives the host a separate bolt
        /// cooldown for each side.
        /// </summary>
        public bool StreamerBolt(Side side)
            => Match.Phase == MatchPhase.Playing && _free.Bolt(StreamerOwner, side, _now, StreamerOwner + side);
        public bool StreamerFavor(Side side) => Match.Phase == MatchPhase.Playing && _free.Favor(side);
        public bool StreamerHeal(Side side) => Match.Phase == MatchPhase.Playing && _free.Heal(side, _now);

        readonly List<(string user, GiftResult res)> _applied = new List<(string, GiftResult)>();
        const int MaxApplied = 200;

        /// <summary>
        /// Returns a copy and empties the list, so each applied result is handed out once.
        /// </summary>
        public List<(string user, GiftResult res)> DrainApplied()
        {
            var r = new List<(string, GiftResult)>(_applied);
            _applied.Clear();
            return r;
        }

        GiftResult Apply(Queued q)
        {
            switch (q.Kind)
            {
                case QKind.Gift:   return SpawnGift(q.User, q.Side, q.Level, q.Count);
                // Follows and shares resolve their side when they are applied, so a queued follow
                // from a user who never joined lands on whichever side is weaker at round start.
                // Both return null, so they never reach _applied.
                case QKind.Follow: if (q.User != null) _free.Follow(q.User, ViewerSide(q.User)); break;
                case QKind.Share:  if (q.User != null) _free.Share(q.User, ViewerSide(q.User)); break;
            }
            return null;
        }

        Side ViewerSide(string user)
        {
            var s = _sides.Of(user);
            return s == Side.None ? WeakerSide() : s;
        }

        GiftResult SpawnGift(string user, Side side, int level, int count)
        {
            // An unmapped gift goes to the sender's joined side. A sender without one is sent to
            // the weaker side and registered there, so their later unmapped gifts follow. An
            // anonymous gift picks the weaker side each time.
            if (side == Side.None)
            {
                side = user != null ? _sides.Of(user) : Side.None;
                if (side == Side.None)
                {
                    side = WeakerSide();
                    if (user != null) _sides.OnGift(user, side);
                }
            }
            var a = Match.Arena;
            var r = new GiftResult { Side = side, Level = level, Count = count };
            for (int i = 0; i < count; i++)
            {
                var o = Place(a, user, side, level, out var boosted);
                r.Add(o);
                // When several units in one combo empower fighters, the level of the last fighter
                // empowered is kept.
                if (o == GiftOutcome.Empowered && boosted != null) r.EmpoweredLevel = boosted.Level;
            }
            return r;
        }

        const string AutoOwner = "auto";

        /// <summary>
        /// Used for follows. A null, host or under-cap user tries a plain spawn first, and a capped
        /// user or a failed spawn goes to Boost. Unlike Place, this never retires a unit.
        /// </summary>
        public static bool SpawnOrBoost(Arena a, string user, Side side, int level)
        {
            if (user == null || user == StreamerOwner || Live(a, user, side) < PerUserCap)
                if (a.Spawn(side, level, user) >= 0) return true;
            return Boost(a, user, side, level, out _) != GiftOutcome.None;
        }

        public static GiftOutcome Place(Arena a, string user, Side side, int level, out Fighter boosted)
        {
            boosted = null;
            if (side == Side.None) return GiftOutcome.None;

            // At the cap of six live units, the user's weakest unit below the gift's level is
            // retired and respawned at the new level. If every unit they own is at or above that
            // level, the gift boosts instead. Example: with units of levels 2, 2, 4, 5, 5 and 6, a
            // level-4 gift retires the level-2 unit with less hp.
            if (user != null && user != StreamerOwner && Live(a, user, side) >= PerUserCap)
            {
                var mine = Weakest(a, side, f => f.Owner == user, level);
                if (mine != null)
                {
                    a.Retire(mine);
                    return a.Spawn(side, level, user) < 0 ? GiftOutcome.None : GiftOutcome.Replaced;
                }
                return Boost(a, user, side, level, out boosted);
            }

            // A negative id from Spawn is treated as failure.
            if (a.Spawn(side, level, user) >= 0) return GiftOutcome.Summoned;

            // When spawning fails, a lower-level unit is replaced. The search looks first among
            // the sender's own units, then among AutoOwner units, then among any unit of the side.
            var victim = (user != null ? Weakest(a, side, f => f.Owner == user, level) : null)
                         ?? Weakest(a, side, f => f.Owner == AutoOwner, level)
                         ?? Weakest(a, side, f => true, level);
            if (victim != null)
            {
                a.Retire(victim);
                return a.Spawn(side, level, user) < 0 ? GiftOutcome.None : GiftOutcome.Replaced;
            }
            return Boost(a, user, side, level, out boosted);
        }

        static int Live(Arena a, string user, Side side)
        {
            int n = 0;
            foreach (var f in a.Fighters) if (f.Alive && f.Side == side && f.Owner == user) n++;
            return n;
        }

        public const string StreamerOwner = "<streamer>";

        /// <summary>
        /// Picks an alive unit on the side that passes match and whose level is strictly below the
        /// limit. It prefers the lowest level, then the lowest hp, then the lowest id, and returns
        /// null when nothing qualifies.
        /// </summary>
        static Fighter Weakest(Arena a, Side side, Func<Fighter, bool> match, int below)
        {
            Fighter pick = null;
            foreach (var f in a.Fighters)
            {
                if (!f.Alive || f.Side != side || f.Level >= below || !match(f)) continue;
                if (pick == null || f.Level < pick.Level || (f.Level == pick.Level && (f.Hp < pick.Hp || (f.Hp == pick.Hp && f.Id < pick.Id))))
                    pick = f;
            }
            return pick;
        }

        /// <summary>
        /// Picks an alive unit on the side that can still be empowered and is owned by user, unless
        /// user is null. It prefers the highest level, then the highest hp, then the lowest id.
        /// </summary>
        static Fighter Strongest(Arena a, string user, Side side)
        {
            Fighter pick = null;
            foreach (var f in a.Fighters)
            {
                if (!f.Alive || f.Side != side) continue;
                if (user != null && f.Owner != user) continue;
                if (f.DpsMul >= EmpowerMax - 1e-9) continue; // already at the empower cap
                if (pick == null || f.Level > pick.Level || (f.Level == pick.Level && (f.Hp > pick.Hp || (f.Hp == pick.Hp && f.Id < pick.Id))))
                    pick = f;
            }
            return pick;
        }

        public const double BlessScorePerLevel = 40;
        public const double BlessHealPerLevel = 0.002;

        static GiftOutcome Boost(Arena a, string user, Side side, int level, out Fighter best)
        {
            best = user != null ? Strongest(a, user, side) : null;
            // Falls back to any unit on the side only when the sender is anonymous or owns no live
            // unit there. A sender whose own units are all at EmpowerMax blesses the citadel
            // instead of boosting someone else's unit.
            if (best == null && (user == null || Live(a, user, side) == 0)) best = Strongest(a, null, side);
            // A level-L bless heals L × 0.2% of the citadel's maximum and passes L × 40 to Bless,
            // so level 7 gives 1.4% and 280.
            if (best == null)
            {
                // No fighter can be empowered: heal the own citadel instead.
                a.Bless(side, user, a.CitadelOf(side).MaxHp * BlessHealPerLevel * level, BlessScorePerLevel * level);
                return GiftOutcome.Blessed;
            }
            // Each boost adds 0.25 to the damage multiplier, up to 3.0, so a unit starting at 1
            // reaches the cap after eight boosts.
            best.DpsMul = Math.Min(EmpowerMax, best.DpsMul + EmpowerStep);
            a.Empowered(best, user);
            return GiftOutcome.Empowered;
        }

        Side WeakerSide()
        {
            var o = Strength(Side.Olympus);
            var h = Strength(Side.Hades);
            // Strengths equal within 1e-9 are broken at random. Otherwise the lower score is the
            // weaker side.
            if (Math.Abs(o - h) < 1e-9) return _rng.Range(0, 2) == 0 ? Side.Olympus : Side.Hades;
            return o <= h ? Side.Olympus : Side.Hades;
        }

        double Strength(Side s)
        {
            var a = Match.Arena;
            int n = 0;
            foreach (var f in a.Fighters) if (f.Alive && f.Side == s) n++;
            // Strength is the citadel's health ratio plus live units divided by the per-side cap.
            // At cap 20, a ratio of 0.8 with 5 units scores 1.05, and 0.9 with 2 units scores 1.0,
            // so the second side is weaker. Max keeps a zero cap from dividing by zero.
            return a.CitadelOf(s).Ratio + (double)n / Math.Max(1, _mc.Arena.UnitCapPerSide);
        }

        public void Free(LiveEvent e)
        {
            if (e == null) return;
            var user = Key(e);
            if (user == null) return;
            var playing = Match.Phase == MatchPhase.Playing;
            switch (e.Type)
            {
                case LiveEventType.Chat:
                    // A comment from a viewer without a side only tries to join a side and never
                    // fires a bolt. Joined viewers bolt only while Playing.
                    if (_sides.Of(user) == Side.None) _sides.TryJoinByComment(user, e.Comment);
                    else if (playing) _free.Bolt(user, _sides.Of(user), _now);
                    break;
                // Likes and comments outside Playing are dropped, not queued. A like event counts
                // as at least one like, and a viewer without a side gets nothing because OnLikes
                // ignores Side.None.
                case LiveEventType.Like: if (playing) _free.OnLikes(_sides.Of(user), Math.Max(1, e.LikeCount)); break;
                // Follows and shares outside Playing are queued and replayed at round start.
                case LiveEventType.Follow: if (playing) Apply(new Queued { Kind = QKind.Follow, User = user });
                                           else _queue.Add(new Queued { Kind = QKind.Follow, User = user }); break;
                case LiveEventType.Share:  if (playing) Apply(new Queued { Kind = QKind.Share, User = user });
                                           else _queue.Add(new Queued { Kind = QKind.Share, User = user }); break;
            }
        }

        public bool Step(double dt)
        {
            // The clock moves only on positive, unpaused steps, so cooldowns freeze during a
            // pause.
            if (dt > 0 && !Match.Paused) _now += dt;
            var changed = Match.Step(dt);
            var nowPlaying = Match.Phase == MatchPhase.Playing;
            // Phase edges are checked after Match.Step. The queue is flushed on the same tick the
            // match enters Playing, and the SideBook round is reset on the tick it leaves.
            if (nowPlaying && !_wasPlaying) OnRoundStart();
            if (!nowPlaying && _wasPlaying) _sides.ResetRound();
            if (nowPlaying && dt > 0 && !Match.Paused) _free.Step(dt);
            _wasPlaying = nowPlaying;
            return changed;
        }

        bool _wasPlaying;

        void OnRoundStart()
        {
            // The queue is copied and cleared before anything is applied, so it is empty once the
            // flush ends.
            var q = new List<Queued>(_queue);
            _queue.Clear();
            foreach (var x in q)
            {
                var r = Apply(x);
                if (r != null) _applied.Add((x.User, r));
            }
            // Keeps only the newest 200 results and drops the oldest.
            if (_applied.Count > MaxApplied) _applied.RemoveRange(0, _applied.Count - MaxApplied);
        }

        /// <summary>
        /// Setting _wasPlaying to false lets the next entry into Playing flush the queue again.
        /// </summary>
        public void Reset() { Match.Reset(); _sides.Clear(); _free.Reset(); _now = 0; _wasPlaying = false; }
    }
}
