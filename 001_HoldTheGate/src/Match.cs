/*
 * Runs one best-of match as a phase machine: Start leaves Waiting, then each round goes Countdown,
 * Playing, and then Intermission or Over, all advanced by Step. Each round gets a fresh Arena,
 * plus a TrojanHorse in Troy mode, built from the shared config, roster and random source. While
 * playing, Step advances wrath strikes, auto-spawns, the arena and the horse, then checks
 * citadels, the horse and the clock to end the round. Arena events and the match's own events are
 * merged into one list that callers collect with Drain.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit.Core;

namespace HoldTheGate
{
    public sealed class Match
    {
        /// <summary>
        /// Used both for choosing the densest cluster to hit and as the strike's area.
        /// </summary>
        public const double WrathRadius = 6.0;
        /// <summary>
        /// Folded into both sides' damage while wrath is active, and reported as the amount of the
        /// WrathStarted event.
        /// </summary>
        private const double WrathMul = 2.0;

        private readonly MatchConfig _c;
        private readonly Roster _roster;
        private readonly Rng _rng;

        /// <summary>
        /// Seconds left in the current Countdown or Intermission; the two share it because only one
        /// runs at a time.
        /// </summary>
        private double _phaseLeft;
        private double _strikeT;
        private double _spawnT;
        private bool _paused;

        private int _scoreO, _scoreH;
        private readonly List<ArenaEvent> _events = new List<ArenaEvent>();
        /// <summary>
        /// Per-side damage buffs set from outside; they survive rounds, and Reset returns them to
        /// 1.
        /// </summary>
        private double _buffO = 1, _buffH = 1;

        /// <summary>
        /// Largest gap between the citadels' Ratio values that a timeout still treats as a draw.
        /// </summary>
        public const double DrawEpsilon = 0.005;

        /// <summary>
        /// Null arguments fall back to defaults; Reset builds the first arena, so Arena is set
        /// before any other member runs.
        /// </summary>
        public Match(MatchConfig c, Roster r, Rng rng)
        {
            _c = c ?? new MatchConfig();
            _roster = r ?? Roster.Default();
            _rng = rng ?? new Rng(1);
            Reset();
        }

        public MatchPhase Phase { get; private set; }
        public int Round { get; private set; }
        public int Score(Side s) { return s == Side.Hades ? _scoreH : s == Side.Olympus ? _scoreO : 0; }
        public double TimeLeft { get; private set; }
        /// <summary>
        /// Reads 0 in phases without a timer, and is clamped at 0 because _phaseLeft overshoots
        /// below zero on the frame that ends a phase.
        /// </summary>
        public double PhaseLeft { get { return (Phase == MatchPhase.Countdown || Phase == MatchPhase.Intermission) ? Math.Max(0, _phaseLeft) : 0; } }
        public bool WrathActive { get; private set; }
        public Arena Arena { get; private set; }
        public TrojanHorse Horse { get; private set; }
        public Side RoundWinner { get; private set; }
        public Side Winner { get; private set; }
        public bool Paused { get { return _paused; } }
        public double WrathFactor { get { return WrathActive ? WrathMul : 1; } }

        public double DamageBuff(Side s) { return s == Side.Hades ? _buffH : _buffO; }
        /// <summary>
        /// Takes effect at once on the current arena; a None side changes no buff but still
        /// reapplies the multipliers.
        /// </summary>
        public void SetDamageBuff(Side s, double v) { if (s == Side.Hades) _buffH = v; else if (s == Side.Olympus) _buffO = v; ApplyMuls(); }
        /// <summary>
        /// The effective multiplier is buff times wrath factor, so a 1.5 buff during wrath gives
        /// 3.0; it is reapplied whenever either input changes or a new arena is built.
        /// </summary>
        private void ApplyMuls() { Arena.SetDamageMul(Side.Olympus, _buffO * WrathFactor); Arena.SetDamageMul(Side.Hades, _buffH * WrathFactor); }

        /// <summary>
        /// Pending events from the outgoing arena are flushed first, so replacing the arena does
        /// not lose them.
        /// </summary>
        private void NewRound()
        {
            Flush();
            Arena = new Arena(_c.Arena, _roster, _rng);
            Horse = _c.Mode == MatchMode.Troy ? new TrojanHorse() : null;
            WrathActive = false;
            _strikeT = 0;
            _spawnT = 0;
            TimeLeft = _c.RoundSeconds;
            ApplyMuls();
        }

        public void Start()
        {
            // Ignored unless still Waiting, so a repeated call cannot restart a running match.
            if (Phase != MatchPhase.Waiting) return;
            Round = 1;
            NewRound();
            BeginCountdown();
        }
        private void BeginCountdown()
        {
            Phase = MatchPhase.Countdown;
            _phaseLeft = _c.CountdownSeconds;
            // A zero countdown starts play at once, within the same call.
            if (_phaseLeft <= 0) BeginPlaying();
        }
        private void BeginPlaying()
        {
            Phase = MatchPhase.Playing;
            RoundWinner = Side.None;
            Emit(ArenaEventType.RoundStarted, Side.None, Round);
        }
        public void Pause(bool on) { _paused = on; }

        public void Reset()
        {
            _scoreO = _scoreH = 0;
            Round = 0;
            Winner = RoundWinner = Side.None;
            _buffO = _buffH = 1;
            _paused = false;
            Phase = MatchPhase.Waiting;
            NewRound();
            _events.Clear();
        }

        private void Flush() { if (Arena != null) _events.AddRange(Arena.Drain()); }
        private void Emit(ArenaEventType t, Side side, double amount)
        {
            // Flushing first keeps match events after the arena events that led to them.
            Flush();
            _events.Add(new ArenaEvent { Type = t, Side = side, Amount = amount });
        }
        /// <summary>
        /// Returns a copy and empties the buffer, so each event is handed out once.
        /// </summary>
        public List<ArenaEvent> Drain()
        {
            Flush();
            var l = new List<ArenaEvent>(_events);
            _events.Clear();
            return l;
        }

        /// <summary>
        /// Returns false only once the match is Over; paused, waiting or non-positive dt frames
        /// change nothing and report true.
        /// </summary>
        public bool Step(double dt)
        {
            if (Phase == MatchPhase.Over) return false;
            if (_paused || dt <= 0 || Phase == MatchPhase.Waiting) return true;

            switch (Phase)
            {
                case MatchPhase.Countdown:
                    _phaseLeft -= dt;
                    if (_phaseLeft <= 0) BeginPlaying();
                    break;
                case MatchPhase.Intermission:
                    _phaseLeft -= dt;
                    if (_phaseLeft <= 0)
                    {
                        Round++;
                        NewRound();
                        BeginCountdown();
                    }
                    break;
                case MatchPhase.Playing:
                    StepPlaying(dt);
                    break;
            }
            Flush();
            return Phase != MatchPhase.Over;
        }

        private void StepPlaying(double dt)
        {
            TimeLeft = Math.Max(0, TimeLeft - dt);

            // Wrath switches on once per round, on the first frame the clock is at or below
            // WrathSeconds, and the strike timer restarts so the first strike lands a full
            // interval later.
            if (_c.ZeusWrath && !WrathActive && TimeLeft <= _c.WrathSeconds)
            {
                WrathActive = true;
                _strikeT = 0;
                ApplyMuls();
                Emit(ArenaEventType.WrathStarted, Side.None, WrathMul);
            }
            if (WrathActive)
            {
                _strikeT += dt;
                // Catches up on long frames: with a 2.5 s interval and 5.1 s accumulated, two
                // strikes fire and 0.1 s carries over.
                while (_strikeT >= _c.WrathStrikeEvery)
                {
                    _strikeT -= _c.WrathStrikeEvery;
                    WrathStrike();
                }
            }
            if (_c.AutoSpawn)
            {
                _spawnT += dt;
                // Each interval adds one fighter per side at the same level, so neither side gains
                // an edge from it.
                while (_spawnT >= _c.AutoSpawnSeconds)
                {
                    _spawnT -= _c.AutoSpawnSeconds;
                    Arena.Spawn(Side.Olympus, _c.AutoSpawnLevel, "auto");
                    Arena.Spawn(Side.Hades, _c.AutoSpawnLevel, "auto");
                }
            }

            // The horse moves after the arena, so it counts fighters at their updated positions.
            Arena.Step(dt);
            if (Horse != null) Horse.Step(dt, Arena);

            var go = Arena.CitadelOf(Side.Olympus);
            var gh = Arena.CitadelOf(Side.Hades);
            if (go.Hp <= 0 || gh.Hp <= 0)
            {
                // If both citadels fall on the same frame, the round is a draw; otherwise the side
                // whose citadel survived wins.
                EndRound(go.Hp <= 0 && gh.Hp <= 0 ? Side.None : (go.Hp <= 0 ? Side.Hades : Side.Olympus));
            }
            else if (Horse != null && Horse.ReachedGate != Side.None)
            {
                // The side whose gate the horse reached loses the round.
                EndRound(Horse.ReachedGate.Other());
            }
            else if (TimeLeft <= 0)
            {
                // Checked last, so a citadel falling or the horse arriving on the final frame
                // takes precedence over the timeout.
                EndRound(TimeoutWinner(go, gh));
            }
        }

        private Side TimeoutWinner(Citadel o, Citadel h)
        {
            // Any horse displacement decides a timeout: a negative position awards Hades and a
            // positive one Olympus; citadels are compared only when the horse is exactly centred.
            if (Horse != null && Horse.Pos != 0)
                return Horse.Pos < 0 ? Side.Hades : Side.Olympus;
            double d = o.Ratio - h.Ratio;
            // For example, Ratios 0.503 and 0.500 differ by 0.003, within DrawEpsilon, so nobody
            // scores.
            if (Math.Abs(d) <= DrawEpsilon) return Side.None;
            return d > 0 ? Side.Olympus : Side.Hades;
        }

        private void WrathStrike()
        {
            // The thrower is chosen at random; if no cluster is found for it the other side is
            // tried, and with neither the strike is skipped.
            var thrower = _rng.Range(0, 2) == 0 ? Side.Olympus : Side.Hades;
            var victim = Arena.DensestCluster(thrower, WrathRadius) ?? Arena.DensestCluster(thrower.Other(), WrathRadius);
            if (victim == null) return;
            Arena.Strike(victim.Side, victim.X, victim.Z, WrathRadius, _c.WrathStrikeDamage, "zeus", "wrath");
        }

        private void EndRound(Side winner)
        {
            RoundWinner = winner;
            if (winner == Side.Olympus) _scoreO++;
            else if (winner == Side.Hades) _scoreH++;
            WrathActive = false;
            ApplyMuls();
            Emit(ArenaEventType.RoundEnded, winner, Round);

            // Majority threshold: BestOf 3 needs 2 wins and BestOf 4 needs 3. The match also ends
            // after BestOf rounds even when drawn rounds left nobody at the threshold.
            int need = _c.BestOf / 2 + 1;
            if (_scoreO >= need || _scoreH >= need || Round >= _c.BestOf)
            {
                // Decided on total wins, so equal scores after the last round give no winner.
                Winner = _scoreO > _scoreH ? Side.Olympus : _scoreH > _scoreO ? Side.Hades : Side.None;
                Phase = MatchPhase.Over;
                Emit(ArenaEventType.MatchEnded, Winner, Round);
            }
            else
            {
                Phase = MatchPhase.Intermission;
                _phaseLeft = _c.IntermissionSeconds;
            }
        }
    }
}
