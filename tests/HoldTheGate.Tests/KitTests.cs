/*
 * Tests the shared kit without the game: settings panel edits with export and import, keyboard
 * focus and saved settings, hotkey rebinding, HTTP and avatar caching against a local
 * HttpListener, the effects budget, the vote HUD, phone framing and toon materials, and automatic
 * quality. Kit builds a fresh scene holding KitHost, an optional game settings provider and KitUi
 * on one GameObject, activates it and runs two frames so the UI exists before a test touches it. A
 * change made through a control reaches host.Settings at once, but the settings file is written
 * only after a delay, which is why tests run 60 frames before reading it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using BelreLio.Kit.Gates;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace HoldTheGate.Tests
{
    [Collection("Unity")]
    public class KitTests
    {
        /// <summary>A host with the kit's UI beside it, as the start builds it but without the game.</summary>
        static KitUi Kit(bool tint = false)
        {
            UnityScene.Fresh();
            var go = new GameObject("kit");
            // Adding components to an inactive object defers their startup callbacks until
            // SetActive(true), so the host, the tint provider and the UI all start together.
            go.SetActive(false);
            go.AddComponent<KitHost>();
            if (tint) go.AddComponent<TintSetting>();
            go.AddComponent<KitUi>();
            go.SetActive(true);
            UnityScene.Frames(2);
            return KitUi.I;
        }

        /// <summary>A game's colour setting, registered as a game's settings provider does.</summary>
        sealed class TintSetting : MonoBehaviour, IGameSettingsProvider
        {
            /// <summary>
            /// Registers a Color setting in the display group, defaulting to red, so the test can
            /// check that a swatch follows the store.
            /// </summary>
            public void Register(SettingsSchema s) => s.Add(new SettingDef
            { Key = "tint", LabelKey = "tint", Group = "display", Kind = SettingKind.Color, Default = "#FF0000" });
        }

        [Fact]
        public void SettingsPanelChangesExportsAndImports()
        {
            var ui = Kit(tint: true);
            var host = KitHost.I;
            // Switching the screenShake toggle off must reach the store with no separate apply
            // step.
            ui.Settings.Open();
            ((Toggle)ui.Settings.Controls["screenShake"]).value = false;
            Assert.False(host.Settings.Get<bool>("screenShake"));
            host.Settings.Set("tint", "#00FF00");   // a change from the store repaints the swatch
            // #00FF00 is expected to parse to exactly Color.green, that is (0, 1, 0, 1).
            Assert.Equal(Color.green, ui.Settings.Controls["tint"].Q(null, "kit-swatch").style.backgroundColor.value);

            // Export writes the current settings, with screenShake false, to ExportPath; after
            // flipping the value to true, import must bring false back from that file.
            ui.Settings.Root.Q<Button>("settings-export").Click();
            Assert.True(File.Exists(SettingsPanel.ExportPath));
            host.Settings.Set("screenShake", true);
            ui.Settings.Root.Q<Button>("settings-import").Click();
            Assert.False(host.Settings.Get<bool>("screenShake"));

            UnityScene.Frames(60);   // the save waits half a second after the last change
            // Once the delayed save has run, the file at KitHost.SettingsFile must contain the
            // screenShake key.
            Assert.Contains("screenShake", FilePersistence.Read(KitHost.SettingsFile));
        }

        [Fact]
        public void KeyboardReachesTextFieldsAndTogglesAndTheirSettingsPersist()
        {
            var ui = Kit();
            var host = KitHost.I;
            var kb = Keyboard.current;
            var focus = ui.Document.rootVisualElement.panel.focusController;
            ui.Settings.Open();
            ui.Settings.ShowGroup("general");
            UnityScene.Frames(1);
            // Presses Tab, with LeftShift held when back is true, one frame at a time until the
            // target has focus; after 200 presses it stops and Assert.Same fails.
            void TabTo(VisualElement target, bool back)
            {
                for (int i = 0; i < 200 && focus.focusedElement != target; i++)
                {
                    if (back) kb.Press(Key.LeftShift);
                    kb.Tap(Key.Tab);
                    if (back) kb.Release(Key.LeftShift);
                    UnityScene.Frames(1);
                }
                Assert.Same(target, focus.focusedElement);
            }

            TabTo(ui.Settings.Controls["title"], back: true);
            // Typing Gatex and then Backspace leaves Gate in the field, while the stored title is
            // still the empty string.
            foreach (char c in "Gatex") kb.Type(c);
            UnityScene.Frames(1);
            kb.Tap(Key.Backspace);
            UnityScene.Frames(1);
            Assert.Equal("", host.Settings.Get<string>("title"));   // a delayed field waits for Enter
            kb.Tap(Key.Enter);
            UnityScene.Frames(1);
            Assert.Equal("Gate", host.Settings.Get<string>("title"));

            ui.Settings.ShowGroup("display");
            UnityScene.Frames(1);
            // Enter on the focused screenShake toggle flips it, and the store must then read
            // false.
            TabTo(ui.Settings.Controls["screenShake"], back: false);
            kb.Tap(Key.Enter);
            UnityScene.Frames(60);   // the save waits half a second after the last change
            Assert.False(host.Settings.Get<bool>("screenShake"));
            string saved = FilePersistence.Read(KitHost.SettingsFile);
            // The saved JSON must hold both values in compact form, with no space after the colon.
            Assert.Contains("\"title\":\"Gate\"", saved);
            Assert.Contains("\"screenShake\":false", saved);
        }

        [Fact]
        public void KeysPageRebindsAndHotkeysFireTheNewKey()
        {
            var ui = Kit();
            var host = KitHost.I;
            // Registers the action test.go with label key act.test.go and key g.
            host.Bindings.Register("test.go", "act.test.go", "g");
            string fired = null;
            // fired keeps the id of the most recent hotkey, so null means no action ran.
            host.Hotkeys.Fired += id => fired = id;
            ui.Settings.Open();
            ui.Settings.ShowGroup("keys");
            UnityScene.Frames(1);

            // Clicking the action's key button starts capture; the next chord, Ctrl+K, must end
            // capture and be stored in lowercase as ctrl+k.
            ui.Settings.Root.Q<Button>("key-test.go").Click();
            Assert.True(KeysPage.Capturing);
            Keyboard.current.Press(Key.LeftCtrl);
            Keyboard.current.Tap(Key.K);
            Keyboard.current.Release(Key.LeftCtrl);
            UnityScene.Frames(3);
            Assert.False(KeysPage.Capturing);
            Assert.Equal("ctrl+k", host.Bindings.KeyOf("test.go"));
            Assert.Null(fired);   // the capturing press is not an action

            // After rebinding, g no longer fires the action, while Ctrl+K fires test.go.
            Keyboard.current.Tap(Key.G);
            UnityScene.Frames(2);
            Assert.Null(fired);
            Keyboard.current.Press(Key.LeftCtrl);
            Keyboard.current.Tap(Key.K);
            Keyboard.current.Release(Key.LeftCtrl);
            UnityScene.Frames(2);
            Assert.Equal("test.go", fired);
        }

        [Fact]
        public void UnityHttpAndAvatarCacheFetchOverTheNetwork()
        {
            // Fresh returns a scratch directory, used below as the avatar cache's home.
            var dir = UnityScene.Fresh();
            var png = new Texture2D(4, 4);
            // Sixteen default Color32 values leave all four channels zero; the encoded PNG is what
            // the server returns for /a.png.
            png.SetPixels32(0, 0, 4, 4, new Color32[16]);
            byte[] image = png.EncodeToPNG();
            int port = UnityScene.FreePort();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://localhost:{port}/");
            server.Start();
            // The background loop answers /a.png with the image, /missing with a 404, and any
            // other path with JSON echoing the Authorization header, so the client's header can be
            // read from the body.
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var c = await server.GetContextAsync();
                    var auth = c.Request.Headers["Authorization"];
                    byte[] body = c.Request.Url.AbsolutePath == "/a.png" ? image : System.Text.Encoding.UTF8.GetBytes("{\"auth\":\"" + auth + "\"}");
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    await c.Response.OutputStream.WriteAsync(body);
                    c.Response.Close();
                }
            });

            var http = new UnityHttp();
            // The key k1 must travel as Bearer k1, and a 404 must come back as a status, not as a
            // network error.
            var get = http.Get($"http://localhost:{port}/x", "k1", 5000, CancellationToken.None);
            var missing = http.Post($"http://localhost:{port}/missing", null, "{}", 5000, CancellationToken.None);
            Assert.True(UnityScene.Until(() => get.IsCompleted && missing.IsCompleted));
            Assert.Equal(200, get.Result.Status);
            Assert.Contains("Bearer k1", get.Result.Body);
            Assert.Equal(404, missing.Result.Status);
            Assert.False(missing.Result.NetworkError);

            Texture2D got = null;
            // The first cache fetches over the network; a second cache on the same directory after
            // the server stops must call back before Get returns, since the NotNull check runs
            // right after with no waiting.
            var cache = new AvatarCache(Path.Combine(dir, "avatars"));
            cache.Get("u1", $"http://localhost:{port}/a.png", t => got = t);
            Assert.True(UnityScene.Until(() => got != null));
            Assert.False(cache.IsPlaceholder(got));
            server.Stop();
            Texture2D again = null;
            var fresh = new AvatarCache(Path.Combine(dir, "avatars"));
            fresh.Get("u1", $"http://localhost:{port}/a.png", t => again = t);
            Assert.NotNull(again);   // from the disk copy, with the server gone
            Assert.False(fresh.IsPlaceholder(again));

            var view = new AvatarView();
            view.Set(new Viewer { UserId = "u1", AvatarUrl = $"http://localhost:{port}/a.png" }, fresh);
            Assert.NotNull(view.Img.image);
            // b.png is neither cached nor reachable, so the view must drop the earlier viewer's
            // image and show its Initials element.
            view.Set(new Viewer { UserId = "u2", Display = "Bo", AvatarUrl = $"http://localhost:{port}/b.png" }, fresh);
            Assert.Null(view.Img.image);   // the earlier viewer's image is gone while this one loads
            Assert.True(view.Initials.Shown());
        }

        [Fact]
        public void FxDirectorKeepsToItsBudget()
        {
            UnityScene.Fresh();
            var go = new GameObject("fx");
            go.SetActive(false);
            var fx = go.AddComponent<FxDirector>();
            // maxActive caps concurrent effects at 3, and maxPerSecond of 100 is far above the six
            // plays made here.
            fx.maxActive = 3;
            fx.maxPerSecond = 100;
            go.SetActive(true);
            // Of five plays, only three stay active.
            for (int i = 0; i < 5; i++) fx.Play(1, Vector3.zero, "v" + i, "Rose");
            Assert.Equal(3, fx.ActiveCount);
            // A mark taken before Clear must still select only later reactions: the sixth play
            // adds exactly one.
            int mark = ReactionProbe.Count;
            ReactionProbe.Clear();
            fx.Play(1, Vector3.zero, "v5", "Rose");
            Assert.Single(ReactionProbe.Since(mark));   // a marker from before Clear
            // 600 frames are meant to outlast every effect's life, leaving none active.
            UnityScene.Frames(600);
            Assert.Equal(0, fx.ActiveCount);   // each effect ends after its life
        }

        [Fact]
        public void VoteShowsOneRowPerOptionOfTheOpenVote()
        {
            var ui = Kit();
            // A second vote replaces the first, so the HUD must rebuild its rows as two labels
            // numbered from 1, with nothing left from the three-option vote.
            KitHost.I.StartVote(new[] { "a", "b", "c" }, 30);
            ui.Hud.RefreshVote();
            KitHost.I.StartVote(new[] { "x", "y" }, 30);
            ui.Hud.RefreshVote();
            Assert.Equal(new[] { "1. x", "2. y" }, ui.Hud.Vote.Query<Label>(null, "kit-vote__label").ToList().Select(l => l.text));
        }

        [Fact]
        public void PhoneFrameFitsAPortraitSourceAndToonKeepsMaterialSlots()
        {
            UnityScene.Fresh();
            var src = new Texture2D(300, 400);   // 3:4, less tall than the 9:16 frame
            var red = new Color32[300 * 400];
            // Filling every pixel red means any non-red pixel in the frame comes from the framing.
            Array.Fill(red, new Color32(255, 0, 0, 255));
            src.SetPixels32(red);
            var frame = GateCapture.Phone(src);
            Assert.Equal(Color.black, frame.GetPixel(180, 10));   // bars above and below
            Assert.Equal(Color.red, frame.GetPixel(0, 320));       // the whole width shows

            var go = new GameObject("body");
            var r = go.AddComponent<MeshRenderer>();
            // A null first slot and a blue second slot: ApplyToon must grow the array to three,
            // keep the null in place and keep the blue _BaseColor in slot 1.
            var blue = new Material((Shader)null);
            blue.SetColor("_BaseColor", Color.blue);
            r.sharedMaterials = new[] { null, blue };
            KitMaterials.ApplyToon(go);
            Assert.Equal(3, r.sharedMaterials.Length);
            Assert.Null(r.sharedMaterials[0]);
            Assert.Equal(Color.blue, r.sharedMaterials[1].GetColor("_BaseColor"));
        }

        [Fact]
        public void QualityManagerFollowsFrameTimesInAutoMode()
        {
            UnityScene.Fresh();
            var q = new GameObject("q").AddComponent<QualityManager>();
            // In auto mode, 400 samples of 0.05 seconds (20 frames a second) must lower the level
            // from where it started.
            q.SetMode("auto");
            Assert.True(q.Auto);
            int start = q.Current;
            for (int i = 0; i < 400; i++) q.Sample(0.05f);   // 20 fps for longer than the window
            Assert.True(q.Current < start);
            // Naming the last entry of Levels switches to fixed mode at that level, and the same
            // slow frames must no longer move it.
            q.SetMode(QualityManager.Levels[QualityManager.Levels.Length - 1].Name);
            Assert.False(q.Auto);
            for (int i = 0; i < 400; i++) q.Sample(0.05f);
            Assert.Equal(QualityManager.Levels.Length - 1, q.Current);
        }
    }
}
