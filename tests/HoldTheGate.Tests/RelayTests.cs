/*
 * Runs the kit's relay client against a local RelayServer on a free port: activation, connection
 * states for valid and invalid keys, and live events delivered by long poll into the game. Point
 * starts the game, sets Debug.isDebugBuild and aims the server setting at the relay's URL, so each
 * test talks only to its own relay. OwnerRelay's Owns accepts every key for every game, which lets
 * the second test reach Connected.
 */
using System.Linq;
using System.Threading;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using BelreLio.Relay;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace HoldTheGate.Tests
{
    /// <summary>A relay whose accounts own the game: set up by test code alone.</summary>
    sealed class OwnerRelay : RelayServer
    {
        public OwnerRelay(int port) : base(port) { }
        protected override bool Owns(string key, string gameId) => true;
    }

    [Collection("Unity")]
    public class RelayTests
    {
        static KitHost Point(RelayServer relay)
        {
            UnityScene.StartGame();
            Debug.isDebugBuild = true;
            KitHost.I.Settings.Set("server", relay.Url);
            return KitHost.I;
        }

        [Fact]
        public void ActivatedKeyIsRefusedAsNotOwnedAndAWrongKeyAsBad()
        {
            using var relay = new RelayServer(UnityScene.FreePort());
            relay.Start();
            var host = Point(relay);
            // The activation URL label must no longer read Address once the host points at the
            // relay.
            Assert.NotEqual("Address", KitUi.I.Root.Q<Label>("activate-url").text);
            // The callback confirms the shown code on the relay, so activation finishes without
            // any user, and the issued key starts with k_.
            var task = host.NewActivationClient().Activate(a => relay.Confirm(a.Code), CancellationToken.None);
            Assert.True(UnityScene.Until(() => task.IsCompleted));
            var key = task.Result.Key;
            Assert.StartsWith("k_", key);

            host.Activate(key);
            // A plain Connect after Activate fails with needAccess; connecting with the key
            // reaches NotOwned on this relay, and an unknown key reaches BadKey.
            var connect = host.Connect();
            Assert.True(UnityScene.Until(() => connect.IsCompleted));
            Assert.False(connect.Result.Ok);
            Assert.Equal("needAccess", connect.Result.Error);

            host.Connect(key);
            Assert.True(UnityScene.Until(() => host.State == ConnState.NotOwned));
            host.Connect("k_WRONG");
            Assert.True(UnityScene.Until(() => host.State == ConnState.BadKey));
        }

        [Fact]
        public void EventsFromTheLongPollSpawnFightersForAnOwner()
        {
            using var relay = new OwnerRelay(UnityScene.FreePort());
            relay.Start();
            var host = Point(relay);
            // Start returns the code without waiting for confirmation; confirming it on the relay
            // yields the key that Activate takes.
            var start = host.NewActivationClient().Start();
            Assert.True(UnityScene.Until(() => start.IsCompleted));
            host.Activate(relay.Confirm(start.Result.Code));
            var connect = host.Connect();
            Assert.True(UnityScene.Until(() => connect.IsCompleted && host.State == ConnState.Connected));
            Keyboard.current.Tap(Key.Space);
            UnityScene.Frames(2);

            int shown = ReactionProbe.Count;
            // A one-diamond Rose from u1 must field an Olympus fighter owned by u1 and show a
            // toast whose text contains ×1.
            relay.Push(new JObject { ["type"] = "gift", ["user"] = new JObject { ["id"] = "u1", ["uniqueId"] = "ann", ["nickname"] = "Ann" },
                ["gift"] = new JObject { ["name"] = "Rose", ["diamondCount"] = 1, ["repeatCount"] = 1 } });
            Assert.True(UnityScene.Until(() => HtgGame.I.Match.Arena.Fighters.Any(f => f.Owner == "u1" && f.Side == Side.Olympus)));
            Assert.True(UnityScene.Until(() => ReactionProbe.Since(shown).Any(r => r.Kind == "toast" && r.Text.Contains(" ×1: "))));
        }
    }
}
