/*
 * Connects the host's match-rules interface to ArenaGame and gathers statistics. Reset builds a
 * fresh single-round game with no countdown and starts it. OnHit turns paid hits into synthetic
 * gifts whose names route to a fixed side and level, and OnFree forwards free events after first
 * joining viewers who already carry a team. Step advances the game, counts play time, feeds
 * drained arena events into per-level spawn and damage tallies, and watches the citadel lead for a
 * comeback. Summary reads those tallies.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit.Core;

namespace HoldTheGate
{
    public sealed class ArenaRules : IMatchRules
    {
        public const double ComebackAfter = 30;
        const string AutoOwner = "auto";

        ArenaGame _game;
        GiftMap _routes;
        double _t;
        double _maxO, _maxH;
        Side _leader;
        bool _comeback;

        readonly Dictionary<int, int> _hits = new Dictionary<int, int>();
        readonly Dictionary<int, int> _spawns = new Dictionary<int, int>();
        readonly Dictionary<int, double> _damage = new Dictionary<int, double>();
        int _ctxLevel;

        public ArenaGame Game => _game;
        public double PlayTime => _t;

        public static string RouteName(Side s, int level) => "arena:" + (s == Side.Hades ? "hades" : "olympus") + ":" + level;

        public void Reset(Rng rng, IReadOnlyDictionary<string, object> settings)
        {
            var mc = MatchConfig.From(settings);
            mc.BestOf = 1;
            mc.CountdownSeconds = 0;
            // The route map is built once, with fourteen rows for two sides times seven levels,
            // and later resets reuse it.
            if (_routes == null)
            {
                _routes = new GiftMap();
                foreach (Side s in new[] { Side.Olympus, Side.Hades })
                    for (int l = 1; l <= Roster.Levels; l++)
                        _routes.Rows.Add(new GiftMap.Row { Gift = RouteName(s, l), Side = s, Level = l });
            }
            // The free-action config is the default here, since settings only reach MatchConfig.
            _game = new ArenaGame(mc, Roster.Default(), _routes, new FreeConfig(), rng ?? new Rng(1));
            _game.Match.Start();
            _t = _maxO = _maxH = 0; _leader = Side.None; _comeback = false; _ctxLevel = 0;
            _hits.Clear(); _spawns.Clear(); _damage.Clear();
        }

        /// <summary>
        /// Runs FNV-1a over the id's characters, and the lowest bit picks the side, so one id
        /// always lands on the same side.
        /// </summary>
        public static Side HashSide(string userId)
        {
            uint h = 2166136261u; var u = userId ?? ""; unchecked { for (int i = 0; i < u.Length; i++) { h ^= u[i]; h *= 16777619u; } }
            return (h & 1u) == 0 ? Side.Olympus : Side.Hades;
        }

        /// <summary>
        /// Team 1 or 2 decides the side. Otherwise the side is hashed from the first non-null id.
        /// </summary>
        static Side SideOf(Viewer v, LiveEvent src)
            => v != null && v.Team == 1 ? Side.Olympus : v != null && v.Team == 2 ? Side.Hades
               : HashSide(v?.UserId ?? src?.UserId ?? v?.UniqueId ?? src?.UniqueId);

        /// <summary>
        /// Builds a bare event that carries ids, sequence and nickname. With no source it is marked
        /// as a test event with sequence -1.
        /// </summary>
        static LiveEvent As(LiveEventType t, Viewer v, LiveEvent src) => new LiveEvent
        {
            Type = t, Seq = src?.Seq ?? -1, IsTest = src?.IsTest ?? true,
            UserId = v?.UserId ?? src?.UserId, UniqueId = v?.UniqueId ?? src?.UniqueId, Nickname = src?.Nickname
        };

        public void OnHit(ActionHit h, Viewer v)
        {
            var src = h.Source;
            // The level comes from the diamond tier, preferring the per-unit price over the hit
            // total, and the repeat count is at least 1. Hits are tallied per level and weighted
            // by repeats.
            int dia = src != null && src.Diamonds > 0 ? src.Diamonds : h.TotalDiamonds;
            int n = src != null ? Math.Max(1, src.RepeatCount) : 1;
            var level = Math.Max(1, Math.Min(Roster.Levels, TierTable.Default.TierOf(dia)));
            var side = SideOf(v, src);
            _hits[level] = (_hits.TryGetValue(level, out var c) ? c : 0) + n;
            var pseudo = As(LiveEventType.Gift, v, src);
            // The route name makes ArenaGame.Gift take this exact side and level from the map
            // rather than from the diamond tier.
            pseudo.GiftName = RouteName(side, level);
            pseudo.Diamonds = dia;
            pseudo.RepeatCount = n;
            _game.Gift(pseudo);
        }

        public void OnFree(LiveEvent e, Viewer v)
        {
            if (e == null) return;
            var u = v?.UserId ?? e.UserId ?? v?.UniqueId ?? e.UniqueId;
            // A viewer with team 1 or 2 whom the game has not placed first gets a synthetic
            // comment holding the team number, sent through the same comment join path. It is
            // skipped when the real event is already that comment, so the join is not attempted
            // twice.
            if (u != null && (v?.Team == 1 || v?.Team == 2) && _game.SideOf(u) == Side.None
                && !(e.Type == LiveEventType.Chat && (e.Comment ?? "").Trim() == v.Team.ToString()))
            {
                var pseudo = As(LiveEventType.Chat, v, e);
                pseudo.Comment = v.Team.ToString();
                _game.Free(pseudo);
            }
            _game.Free(e);
        }

        public bool Step(double dt)
        {
            // The phase is sampled before stepping, so the step that ends play still counts toward
            // PlayTime.
            bool wasPlaying = _game.Match.Phase == MatchPhase.Playing;
            bool ch = _game.Step(dt);
            if (wasPlaying && dt > 0 && !_game.Match.Paused) _t += dt;
            foreach (var e in _game.Drain()) Track(e);

            var a = _game.Match.Arena;
            // The lead is Olympus's health ratio minus Hades's, and the largest lead each way is
            // kept. For example, 0.3 for Olympus and 0.2 for Hades give a MaxLeadSwing of 0.5.
            double lead = a.CitadelOf(Side.Olympus).Ratio - a.CitadelOf(Side.Hades).Ratio;
            _maxO = Math.Max(_maxO, lead);
            _maxH = Math.Max(_maxH, -lead);
            // Leads within 0.005 leave the leader unchanged. A comeback is flagged when the leader
            // flips after 30 s of play, for example when Olympus was ahead and Hades takes the
            // lead at t = 45.
            var leading = lead > Match.DrawEpsilon ? Side.Olympus : lead < -Match.DrawEpsilon ? Side.Hades : Side.None;
            if (leading != Side.None) { if (_leader != Side.None && leading != _leader && _t >= ComebackAfter) _comeback = true; _leader = leading; }
            return ch;
        }

        void Track(ArenaEvent e)
        {
            switch (e.Type)
            {
                case ArenaEventType.Spawned: if (e.Owner != AutoOwner) _spawns[e.Level] = (_spawns.TryGetValue(e.Level, out var c) ? c : 0) + 1; break;
                case ArenaEventType.Attack:
                // Attack and skill set the level that the following Hit events are credited to.
                // AutoOwner actions set 0, which keeps their hits from being counted.
                case ArenaEventType.Skill:   _ctxLevel = e.Owner == AutoOwner ? 0 : e.Level; break;
                case ArenaEventType.Strike:  _ctxLevel = 0; break; // a strike is a viewer's doing, not fighter damage
                case ArenaEventType.Hit:
                    // Damage-over-time hits always go to level 6, whatever the context.
                    if (e.Kind == "dot") Add(6, e.Amount);
                    else if (_ctxLevel > 0) Add(_ctxLevel, e.Amount);
                    break;
                case ArenaEventType.CitadelHit: if (e.Owner != AutoOwner && e.Level > 0) Add(e.Level, e.Amount); break;
            }
        }

        void Add(int level, double amount)
        {
            if (amount > 0) _damage[level] = (_damage.TryGetValue(level, out var c) ? c : 0) + amount;
        }

        public MatchSummary Summary()
        {
            var m = _game.Match;
            // Winner stays 0 until the match is over.
            var winner = m.Phase == MatchPhase.Over ? (int)m.RoundWinner : 0;
            var s = new MatchSummary { Winner = winner, HadComeback = _comeback, MaxLeadSwing = _maxO + _maxH,
                                       HitsByTier = new Dictionary<int, int>(_hits) };
            // Divided by the number spawned, `auto` excluded.
            foreach (var k in _spawns) s.ImpactByTier[k.Key] = (_damage.TryGetValue(k.Key, out var d) ? d : 0) / k.Value;
            return s;
        }
    }
}
