/*
 * Holds the tuning for viewer actions that cost nothing and applies those actions to a Match.
 * FreeConfig.From reads a settings dictionary, clamping each value and turning percent inputs into
 * fractions. FreeActions keeps per-user and per-side memory: bolt cooldowns, who already followed
 * or shared, pending likes, each side's remaining buff seconds and each side's last host heal.
 * Callers pass the current time into Bolt and Heal and call Step each tick so buffs run out. Reset
 * wipes that memory.
 */
using System;
using System.Collections.Generic;

namespace HoldTheGate
{
    public sealed class FreeConfig
    {
        /// <summary>One bolt → the enemy's densest cluster.</summary>
        public double CommentCooldown = 10;
        public double CommentDamage = 120;
        public double BoltRadius = 3;

        /// <summary>How many likes make one favor.</summary>
        public int LikesPerFavor = 300;
        /// <summary>One favor's worth.</summary>
        public double FavorBuff = 0.20;
        public double FavorSeconds = 15;

        public int FollowLevel = 2;
        public double ShareHeal = 0.05;
        public double ShareShieldSeconds = 10;

        /// <summary>
        /// Starts from the defaults and replaces only keys that are present, and a null dictionary
        /// returns the defaults. Percent settings are read against the default times 100 and then
        /// divided back, so favorBuffPercent 50 gives FavorBuff 0.5. Integer settings are rounded
        /// after clamping, so likesPerFavor 0 becomes 1.
        /// </summary>
        public static FreeConfig From(IReadOnlyDictionary<string, object> s)
        {
            var c = new FreeConfig();
            if (s == null) return c;
            c.CommentCooldown = Num(s, "commentCooldown", c.CommentCooldown, 0, 600);
            c.CommentDamage = Num(s, "commentDamage", c.CommentDamage, 0, 10000);
            c.BoltRadius = Num(s, "boltRadius", c.BoltRadius, 0.5, 20);
            c.LikesPerFavor = (int)Math.Round(Num(s, "likesPerFavor", c.LikesPerFavor, 1, 100000));
            c.FavorBuff = Num(s, "favorBuffPercent", c.FavorBuff * 100, 0, 500) / 100;
            c.FavorSeconds = Num(s, "favorSeconds", c.FavorSeconds, 0, 600);
            c.FollowLevel = (int)Math.Round(Num(s, "followLevel", c.FollowLevel, 1, Roster.Levels));
            c.ShareHeal = Num(s, "shareHealPercent", c.ShareHeal * 100, 0, 100) / 100;
            c.ShareShieldSeconds = Num(s, "shareShieldSeconds", c.ShareShieldSeconds, 0, 600);
            return c;
        }

        public void CopyFrom(FreeConfig o)
        {
            if (o == null) return;
            CommentCooldown = o.CommentCooldown;
            CommentDamage = o.CommentDamage;
            BoltRadius = o.BoltRadius;
            LikesPerFavor = o.LikesPerFavor;
            FavorBuff = o.FavorBuff;
            FavorSeconds = o.FavorSeconds;
            FollowLevel = o.FollowLevel;
            ShareHeal = o.ShareHeal;
            ShareShieldSeconds = o.ShareShieldSeconds;
        }

        /// <summary>
        /// Returns the default when the key is missing, its value is null or conversion throws.
        /// Otherwise it clamps into [min, max], so 900 in a 0–600 range yields 600. The invariant
        /// culture makes a string such as "2.5" parse the same on every machine.
        /// </summary>
        static double Num(IReadOnlyDictionary<string, object> s, string k, double d, double min, double max)
        {
            try
            {
                return s.TryGetValue(k, out var v) && v != null
                    ? Math.Max(min, Math.Min(max, Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)))
                    : d;
            }
            catch (Exception) { return d; }
        }
    }

    public sealed class FreeActions
    {
        readonly Match _m; readonly FreeConfig _c;
        /// <summary>
        /// Keyed by user id or by a caller-supplied key, and holds the time of the last bolt that
        /// actually fired.
        /// </summary>
        readonly Dictionary<string, double> _lastBolt = new Dictionary<string, double>();
        readonly HashSet<string> _followed = new HashSet<string>();
        readonly HashSet<string> _shared = new HashSet<string>();
        /// <summary>
        /// These three arrays are indexed by the side's integer value. Step only ticks slots 1 and
        /// 2.
        /// </summary>
        readonly int[] _likes = new int[3];
        readonly double[] _favorLeft = new double[3];
        /// <summary>
        /// Starts far in the past so the cooldown never blocks the first host heal on a side.
        /// </summary>
        readonly double[] _lastHeal = { -1e9, -1e9, -1e9 };

        public FreeActions(Match m, FreeConfig c) { _m = m; _c = c ?? new FreeConfig(); }

        public double FavorLeft(Side s) => _favorLeft[(int)s];
        public int Likes(Side s) => _likes[(int)s];

        public bool Bolt(string user, Side side, double now, string cooldownKey = null)
        {
            if (side == Side.None) return false;
            var key = cooldownKey ?? user;
            // A key with no recorded bolt always passes. Otherwise a bolt fires only after
            // CommentCooldown seconds: with a 10 s cooldown, a bolt at 3 s blocks further bolts
            // until 13 s.
            if (_lastBolt.TryGetValue(key, out var last) && now - last < _c.CommentCooldown) return false;
            var a = _m.Arena;
            var enemy = side.Other();
            var c = a.DensestCluster(enemy, _c.BoltRadius);
            if (c == null) return false;
            // The cooldown is recorded only after a target cluster is found, so a bolt with no
            // enemy to hit costs nothing.
            _lastBolt[key] = now;
            a.Strike(enemy, c.X, c.Z, _c.BoltRadius, _c.CommentDamage, user, "bolt");
            return true;
        }

        public void OnLikes(Side side, int count)
        {
            if (side == Side.None || count <= 0 || _c.LikesPerFavor <= 0) return;
            _likes[(int)side] += count;
            // Likes build up per side, and each full LikesPerFavor is spent as one batch. Every
            // batch restarts the timer at FavorSeconds rather than adding to it, and sets the same
            // multiplier (1.0 with FavorSeconds 0, which Step would never reset), so buffs never
            // stack. With 300 per favor, 250 stored plus 400 new gives two batches, 50 carried over
            // and still 15 s of buff.
            while (_likes[(int)side] >= _c.LikesPerFavor)
            {
                _likes[(int)side] -= _c.LikesPerFavor;
                _favorLeft[(int)side] = _c.FavorSeconds;
                _m.SetDamageBuff(side, _c.FavorSeconds > 0 ? 1 + _c.FavorBuff : 1.0);
            }
        }

        public bool Follow(string user, Side side)
        {
            // Each user can trigger this only once until Reset.
            if (side == Side.None || _followed.Contains(user)) return false;
            // Not recorded when nothing could be fielded, so the next chance remains.
            if (!ArenaGame.SpawnOrBoost(_m.Arena, user, side, _c.FollowLevel)) return false;
            _followed.Add(user);
            return true;
        }

        public bool Share(string user, Side side)
        {
            // The user is marked before the heal is applied, so a share is spent on the first
            // call.
            if (side == Side.None || _shared.Contains(user)) return false;
            _shared.Add(user);
            var a = _m.Arena;
            // Heals a ShareHeal fraction of the citadel's maximum, so 5% of 2000 is 100 hp, and
            // passes ShareShieldSeconds to the citadel.
            a.HealCitadel(side, a.CitadelOf(side).MaxHp * _c.ShareHeal, _c.ShareShieldSeconds);
            return true;
        }

        /// <summary>The streamer's gamepad.<br/>Grants one favor's worth of likes directly.</summary>
        public bool Favor(Side side)
        {
            // Grants one favor batch directly and leaves the stored like count unchanged. The
            // timer restart and multiplier are the same as in OnLikes.
            if (side == Side.None || _c.LikesPerFavor <= 0) return false;
            _favorLeft[(int)side] = _c.FavorSeconds;
            _m.SetDamageBuff(side, _c.FavorSeconds > 0 ? 1 + _c.FavorBuff : 1.0);
            return true;
        }

        /// <summary>The streamer's gamepad.<br/>The same heal as a share.</summary>
        public bool Heal(Side side, double now)
        {
            if (side == Side.None) return false;
            // Host heals on one side are spaced at least ShareShieldSeconds apart, and never less
            // than 1 s. With 10 s, a heal at 4 s blocks the next one until 14 s. There is no
            // per-user limit here.
            if (now - _lastHeal[(int)side] < Math.Max(1, _c.ShareShieldSeconds)) return false;
            _lastHeal[(int)side] = now;
            var a = _m.Arena;
            a.HealCitadel(side, a.CitadelOf(side).MaxHp * _c.ShareHeal, _c.ShareShieldSeconds);
            return true;
        }

        public void Step(double dt)
        {
            for (int i = 1; i <= 2; i++)
            {
                // Sides with no buff time left are skipped, so the multiplier is reset to 1.0 only
                // once, on the tick the timer crosses zero.
                if (_favorLeft[i] <= 0) continue;
                _favorLeft[i] -= dt;
                if (_favorLeft[i] <= 0) { _favorLeft[i] = 0; _m.SetDamageBuff((Side)i, 1.0); }
            }
        }

        public void Reset()
        {
            // Clears per-user memory so every viewer can bolt, follow and share again.
            _lastBolt.Clear(); _followed.Clear(); _shared.Clear();
            Array.Clear(_likes, 0, 3); Array.Clear(_favorLeft, 0, 3);
            for (int i = 0; i < 3; i++) _lastHeal[i] = -1e9;
        }
    }
}
