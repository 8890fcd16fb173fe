/*
 * Tests the engine-free rules code: the match simulator, the play gate's checks and tables, and
 * the router that turns live events into game actions. Short is passed as the settings of each run
 * to cut rounds to 60 seconds. These classes set up no Unity scene.
 */
using System.Collections.Generic;
using System.Linq;
using BelreLio.Kit.Core;
using Xunit;

namespace HoldTheGate.Tests
{
    public class SimulationTests
    {
        static readonly Dictionary<string, object> Short = new Dictionary<string, object> { ["roundSeconds"] = 60.0 };

        [Fact]
        public void MatchSimulator_runs_ArenaRules_with_virtual_viewers_to_an_end()
        {
            var rules = new List<ArenaRules>();
            var spawned = 0;
            // The factory keeps each ArenaRules it builds so their final state can be checked
            // after the runs.
            var runs = MatchSimulator.Run(() =>
            {
                var r = new ArenaRules();
                rules.Add(r);
                return r;
            }, PlayGate.DefaultConfig(), 2, 7, SpendProfile.Whale, 0.1, 600, 40, Short);
            // The 2 passed in comes back as two runs, each finishing in under 600 without timing
            // out.
            Assert.Equal(2, runs.Count);
            foreach (var s in runs)
            {
                Assert.False(s.TimedOut);
                Assert.True(s.Duration < 600);
                Assert.NotEmpty(s.HitsByTier);
                Assert.NotEmpty(s.ImpactByTier);
            }
            Assert.All(rules, r => Assert.Equal(MatchPhase.Over, r.Game.Match.Phase));
            // At least one match must have damaged a citadel, seen as a Ratio below 1 on either
            // side.
            Assert.Contains(rules, r => r.Game.Match.Arena.CitadelOf(Side.Olympus).Ratio < 1 || r.Game.Match.Arena.CitadelOf(Side.Hades).Ratio < 1);
        }

        [Fact]
        public void PlayGate_returns_its_checks_and_tables()
        {
            // Two matches must yield four checks and two tables.
            var res = PlayGate.Run(() => new ArenaRules(), new PlayGate.Options { Matches = 2, RoundSeconds = 60, Dt = 0.2, Settings = Short });
            Assert.Equal(4, res.Checks.Count);
            Assert.Equal(2, res.Tables.Count);
            Assert.Contains(res.Checks, c => c.Name == "Matches without gifts end" && c.Pass);
            // 50, 10, 40, 20 sort to 10, 20, 40, 50, and the even count averages the middle pair:
            // (20 + 40) / 2 = 30.
            Assert.Equal(30, PlayGate.Median(new double[] { 50, 10, 40, 20 }));
        }
    }

    public class RouterTests
    {
        [Fact]
        public void Route_reaches_ArenaGame_join_summon_and_free_actions()
        {
            var rng = new Rng(5);
            // With a zero countdown, one 0.1 second Step after Start puts the match in Playing.
            var mc = new MatchConfig { CountdownSeconds = 0 };
            var game = new ArenaGame(mc, Roster.Default(), GiftMap.Default(), new FreeConfig(), rng);
            var router = new KitRouter(new ViewerRegistry(), new TeamBook(2, null, rng), new Leaderboard(), TierTable.Default);
            var results = new List<GiftResult>();
            // The router's Gift and Free events feed the game, and gift results are kept for the
            // asserts.
            router.Gift += (e, v) => results.Add(game.Gift(e));
            router.Free += (e, v) => game.Free(e);
            game.Match.Start();
            game.Step(0.1);
            Assert.Equal(MatchPhase.Playing, game.Match.Phase);

            // Chat comment 2 puts u1 on Hades.
            router.Route(new LiveEvent { Type = LiveEventType.Chat, UserId = "u1", Nickname = "A", Comment = "2" });
            Assert.Equal(Side.Hades, game.SideOf("u1"));
            // u2 never chose a side, yet the Rose with RepeatCount 3 lands on Olympus; its three
            // units split between new and empowered fighters, giving three living Olympus fighters
            // and 3 round points.
            router.Route(new LiveEvent { Type = LiveEventType.Gift, UserId = "u2", GiftName = "Rose", Diamonds = 1, RepeatCount = 3 });
            Assert.Equal(Side.Olympus, results[0].Side);
            Assert.Equal(3, results[0].Fielded + results[0].Empowered);
            Assert.Equal(3, game.Match.Arena.Fighters.Count(f => f.Alive && f.Side == Side.Olympus));
            Assert.Equal(3, router.Board.PointsOf(BoardScope.Round, "u2"));

            // Likes from a Hades member count as Hades favor, and that viewer's go chat queues a
            // Strike that Drain returns.
            router.Route(new LiveEvent { Type = LiveEventType.Like, UserId = "u1", LikeCount = 50 });
            Assert.Equal(50, game.FavorLikes(Side.Hades));
            router.Route(new LiveEvent { Type = LiveEventType.Chat, UserId = "u1", Comment = "go" });
            Assert.Contains(game.Drain(), e => e.Type == ArenaEventType.Strike);
        }
    }
}
