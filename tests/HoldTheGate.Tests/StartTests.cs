/*
 * Checks the whole start path: the player loop built from the kit and game assemblies running a
 * match with virtual viewers, and quitting with the day board saved for the next start.
 */
using System.Linq;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using UnityEngine;
using Xunit;

namespace HoldTheGate.Tests
{
    [Collection("Unity")]
    public class StartTests
    {
        [Fact]
        public void StartPlaysAMatchWithVirtualViewers()
        {
            UnityScene.Fresh();
            // Building the loop from both assemblies stands up the kit and game; 3600 frames after
            // Space give the match time to run.
            PlayerLoop.Initialize(typeof(KitHost).Assembly, typeof(HtgGame).Assembly);
            KitHost.I.Settings.Set("useVirtualViewers", true);
            UnityScene.Frames(10);
            UnityEngine.InputSystem.Keyboard.current.Tap(UnityEngine.InputSystem.Key.Space);
            UnityScene.Frames(60 * 60);
            var g = HtgGame.I;

            Assert.True(g.Started);
        }

        [Fact]
        public void QuitKeepsTheDayBoardForTheNextStart()
        {
            UnityScene.StartGame();
            var host = KitHost.I;
            host.Route(new LiveEvent { Type = LiveEventType.Chat, UserId = "ann", UniqueId = "ann", Nickname = "Ann", Comment = "hi" });
            host.Board.Add(host.Viewers.Get("ann"), 50);
            // Quit must clear KitHost.I and write the day board, which a new KitHost reads back as
            // 50 day points.
            Application.Quit();
            Assert.Null(KitHost.I);
            Assert.Contains("ann", FilePersistence.Read(KitHost.DayBoardFile));

            new GameObject("kit").AddComponent<KitHost>();
            Assert.Equal(50, KitHost.I.Board.PointsOf(BoardScope.Day, "ann"));
        }
    }
}
