/*
 * Exercises the game's presentation inside a Unity scene: synthesized audio, the gifts and
 * characters settings pages, the arena's fighter bodies, figure sway, strike lighting, citadel
 * damage on the environment, and the supporter summary. Most tests call UnityScene.StartGame,
 * press keys on the virtual Keyboard and advance time with UnityScene.Frames, so each assertion
 * holds only after the frames the game needs to react. Several tap Space and then run 480 frames
 * (60 * 8) before treating the match as under way, and gifts or spawns are checked only after
 * that.
 */
using System.Linq;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace HoldTheGate.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so these tests never overlap others
    /// that reset or reuse the shared static instances such as HtgGame.I, KitHost.I and KitUi.I.
    /// </summary>
    [Collection("Unity")]
    public class GameViewTests
    {
        [Fact]
        public void SynthRendersAudibleClips()
        {
            var clip = Synth.Summon(5);
            // GetData fills interleaved channel data, so the buffer needs samples times channels
            // floats; any value above 0.01 in magnitude proves the clip is not silent.
            var data = new float[clip.samples * clip.channels];
            Assert.True(clip.GetData(data, 0));
            Assert.Contains(data, v => Mathf.Abs(v) > 0.01f);
            // Clip length is in seconds, so Thunder must last longer than Arrow.
            Assert.True(Synth.Thunder().length > Synth.Arrow().length);
        }

        [Fact]
        public void GiftsPageListsAndEditsTheGiftMap()
        {
            UnityScene.StartGame();
            var page = HtgGame.I.GiftsPage;
            KitUi.I.Settings.Open();
            // One frame after choosing the gifts group lets the page build its labels, and the
            // default gift map is expected to show Rose.
            KitUi.I.Settings.ShowGroup("gifts");
            UnityScene.Frames(1);
            Assert.Contains(KitUi.I.Settings.Root.Query<Label>().ToList(), l => l.text == "Rose");

            // AddGift returns true for a new name and writes it both to the live gift map, where
            // Match finds level 6, and to the persisted gifts setting; Rose is already mapped, so
            // it is refused with false.
            Assert.True(page.AddGift("Universe", Side.Hades, 6));
            Assert.Equal(6, HtgGame.I.Gifts.Match("Universe").Level);
            Assert.Contains("Universe", KitHost.I.Settings.Get<string>(HtgSettings.GiftsKey));
            Assert.False(page.AddGift("Rose", Side.None, 1));

            // Before the match starts a test gift is only queued (queuedStart); after Space and
            // 480 frames the same call reports sent.
            page.TestGift("Universe");
            Assert.Equal("page.gifts.queuedStart", page.StatusKey);
            Keyboard.current.Tap(Key.Space);
            UnityScene.Frames(60 * 8);
            page.TestGift("Universe");
            Assert.Equal("page.gifts.sent", page.StatusKey);
            UnityScene.Frames(2);
            // Two frames after sending, a level 6 Hades fighter from the gift must stand in the
            // arena.
            Assert.Contains(HtgGame.I.Match.Arena.Fighters, f => f.Side == Side.Hades && f.Level == 6);
        }

        [Fact]
        public void CharactersPageEditsTheRosterForBothSides()
        {
            UnityScene.StartGame();
            var page = HtgGame.I.CharactersPage;
            // Level picks the roster row that Set and Get address.
            page.Level = 3;
            // While the page is linked, as it starts out, setting one side also writes the other
            // side at the same level.
            page.Set(Side.Olympus, CharStat.Hp, 1234);
            Assert.Equal(1234, HtgGame.I.Roster.Get(Side.Olympus, 3).Hp);
            Assert.Equal(1234, HtgGame.I.Roster.Get(Side.Hades, 3).Hp);   // linked
            // Once unlinked, Set changes only the named side, so Olympus keeps 1234 while Hades
            // takes 2000.
            page.Linked = false;
            page.Set(Side.Hades, CharStat.Hp, 2000);
            Assert.Equal(1234, page.Get(Side.Olympus, CharStat.Hp));
            Assert.Equal(2000, HtgGame.I.Roster.Get(Side.Hades, 3).Hp);
        }

        [Fact]
        public void ArenaShowsABodyForEachSpawnedFighter()
        {
            UnityScene.StartGame();
            // With automatic spawning off, the fighters asserted below come from the two key
            // presses.
            KitHost.I.Settings.Set("autoSpawn", false);
            Keyboard.current.Tap(Key.Space);
            UnityScene.Frames(60 * 8);
            var view = Object.FindAnyObjectByType<ArenaView>();
            int before = view.ActiveCount;
            // Digit2 alone spawns an Olympus fighter of level 2; Digit4 with LeftShift held spawns
            // a Hades fighter of level 4, as the asserts check.
            Keyboard.current.Tap(Key.Digit2);
            UnityScene.Frames(2);
            Keyboard.current.Press(Key.LeftShift); Keyboard.current.Tap(Key.Digit4); Keyboard.current.Release(Key.LeftShift);
            UnityScene.Frames(3);
            var arena = HtgGame.I.Match.Arena;
            Assert.Contains(arena.Fighters, f => f.Side == Side.Olympus && f.Level == 2);
            Assert.Contains(arena.Fighters, f => f.Side == Side.Hades && f.Level == 4);
            // ActiveCount must equal the living fighters exactly, so dead fighters keep no active
            // body.
            Assert.Equal(arena.Fighters.Count(f => f.Alive), view.ActiveCount);
            Assert.True(view.ActiveCount >= before + 2);
        }

        [Fact]
        public void SwayLiftsAYawedFigureAsItDoesAStraightOne()
        {
            UnityScene.Fresh();
            // Builds a root with yaw, a body child and two feet, each with a MeshRenderer, at x =
            // -1 and x = 1 in the body's space.
            HtgSway Figure(float yaw)
            {
                var root = new GameObject("figure");
                // Unity defers a component's startup callbacks on an inactive object, so HtgSway
                // starts only after the body, feet and reseeded Random exist.
                root.SetActive(false);
                root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                var body = new GameObject("body").transform;
                body.SetParent(root.transform, false);
                foreach (float x in new[] { -1f, 1f })
                {
                    var foot = new GameObject("foot");
                    foot.AddComponent<MeshRenderer>();
                    foot.transform.SetParent(body, false);
                    foot.transform.localPosition = new Vector3(x, 0f, 0f);
                }
                var sway = root.AddComponent<HtgSway>();
                Random.InitState(7);   // the same start phase for both
                root.SetActive(true);
                return sway;
            }
            var straight = Figure(0f);
            var yawed = Figure(45f);
            // After 30 frames the straight body must have risen above 0.001, and the 45-degree
            // body must match that height to four decimal places, so lift does not depend on world
            // yaw.
            UnityScene.Frames(30);
            Assert.True(straight.Body.localPosition.y > 0.001f);
            Assert.Equal(straight.Body.localPosition.y, yawed.Body.localPosition.y, 4);
        }

        [Fact]
        public void StrikeLightIsFreedWhenItsEffectIsDestroyed()
        {
            UnityScene.StartGame();
            var view = Object.FindAnyObjectByType<ArenaView>();
            // Playing a wrath Strike of radius 6 takes one light from the view's Fx.
            var root = SkillFx.Play(new ArenaEvent { Type = ArenaEventType.Strike, Kind = "wrath", Radius = 6 }, view);
            Assert.Equal(1, view.Fx.LightCount);
            // Object.Destroy acts at the end of the frame, so the frames below are needed before
            // the freed light can show in LightCount.
            Object.Destroy(root);
            UnityScene.Frames(2);
            Assert.Equal(0, view.Fx.LightCount);
        }

        [Fact]
        public void EnvironmentShowsCitadelDamageAndTheCameraKeepsOutOfIt()
        {
            UnityScene.StartGame();
            Keyboard.current.Tap(Key.Space);
            UnityScene.Frames(60 * 8);
            var env = Object.FindAnyObjectByType<HtgEnvironment>();
            var hades = env.CitadelAnchor(Side.Hades);
            int Standing() => hades.GetComponentsInChildren<Renderer>().Length;
            // whole is the renderer count of the undamaged Hades citadel, which the untouched
            // Olympus citadel must still match afterwards.
            int whole = Standing();
            var cit = HtgGame.I.Match.Arena.CitadelOf(Side.Hades);
            // At 30% of its maximum hit points the Hades citadel must lose some renderers within
            // two frames.
            cit.Hp = cit.MaxHp * 0.3;
            UnityScene.Frames(2);
            Assert.True(Standing() < whole);
            Assert.True(env.CitadelAnchor(Side.Olympus).GetComponentsInChildren<Renderer>().Length == whole);
            Assert.True(hades.position.x > 0);   // Hades holds the east end, where the camera's fallback box is
        }

        [Fact]
        public void SummaryNamesChatJoinedSupportersPerSideAtRoundAndMatchEnd()
        {
            UnityScene.StartGame();
            var host = KitHost.I;
            // Virtual viewers are paused and auto spawning is off, leaving the points added in the
            // loop for the summary to rank.
            host.VirtualPaused = true;
            host.Settings.Set("autoSpawn", false);
            Keyboard.current.Tap(Key.Space);
            // Reads the first name label in the summary column whose class ends in the side's
            // name, olympus or hades.
            string Top(string side) => KitUi.I.Hud.Summary.Q(null, "htg-sum__col--" + side).Q<Label>(null, "htg-sum__name").text;
            // Plays rounds until the match is Over, waiting each time for Playing; the Until call
            // fails the test if that never comes.
            for (int round = 0; HtgGame.I.Match.Phase != MatchPhase.Over; round++)
            {
                Assert.True(UnityScene.Until(() => HtgGame.I.Match.Phase == MatchPhase.Playing, 60));
                // Chat comments 1 and 2 join the two viewers to Olympus and Hades, and each gets
                // 10 + round board points.
                foreach (var (id, team) in new[] { ("ann", "1"), ("bob", "2") })
                {
                    host.Route(new LiveEvent { Type = LiveEventType.Chat, UserId = id, UniqueId = id, Nickname = id, Comment = team });
                    host.Board.Add(host.Viewers.Get(id), 10 + round);
                }
                // Zeroing the Hades citadel ends the round, so the summary is checked at each
                // round end and, on the last pass, at match end.
                HtgGame.I.Match.Arena.CitadelOf(Side.Hades).Hp = 0;
                UnityScene.Frames(3);
                Assert.Equal("ann", Top("olympus"));
                Assert.Equal("bob", Top("hades"));
            }
        }
    }
}
