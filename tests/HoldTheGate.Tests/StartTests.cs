using System.Linq;
using BelreLio.Kit;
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
            PlayerLoop.Initialize(typeof(KitHost).Assembly, typeof(HtgGame).Assembly);
            KitHost.I.Settings.Set("useVirtualViewers", true);
            UnityScene.Frames(10);
            UnityEngine.InputSystem.Keyboard.current.Tap(UnityEngine.InputSystem.Key.Space);
            UnityScene.Frames(60 * 60);
            var g = HtgGame.I;

            Assert.True(g.Started);
        }
    }
}
