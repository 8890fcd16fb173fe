/*
 * Unit tests that drive the kit's core types against fakes instead of a network, a real clock or
 * real hooks. A queue-backed IHttp plays the server: each test enqueues replies, runs the code
 * under test, then checks the URLs it requested and the states, events, keys or error codes it
 * reported. Settings, key bindings, leaderboards, game rules and timing helpers are exercised with
 * in-memory stores and injected clocks, so results are deterministic. No state is shared between
 * tests, since each builds its own fakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreLio.Kit.Core;
using Xunit;

namespace HoldTheGate.Tests
{
    /// <summary>An IHttp that answers from a queue of (status, body) and records the URLs asked.</summary>
    sealed class QueueHttp : IHttp
    {
        /// <summary>
        /// Replies are dequeued in order, one per request of either verb, so the enqueue order must
        /// match the order in which the code under test calls Get and Post.
        /// </summary>
        public readonly Queue<HttpResult> Answers = new Queue<HttpResult>();
        /// <summary>
        /// The URL is recorded before a reply is chosen, including for the request that finds the
        /// queue empty, so Urls can hold one entry more than the replies enqueued.
        /// </summary>
        public readonly List<string> Urls = new List<string>();
        /// <summary>
        /// Cancelled when a request finds the queue empty; tests hand its token to Run so the
        /// polling loop ends after the last scripted reply.
        /// </summary>
        public readonly CancellationTokenSource Done = new CancellationTokenSource();
        /// <summary>
        /// Returns this so replies chain; the third flag is false, so a scripted 404 or 500 arrives
        /// as a server answer with that status.
        /// </summary>
        public QueueHttp Then(int status, string body = "") { Answers.Enqueue(new HttpResult(status, body, false)); return this; }
        Task<HttpResult> Next(string url)
        {
            Urls.Add(url);
            // An empty queue yields status 0, a null body and the flag set, which the Disconnect
            // test below treats as a transport error.
            if (Answers.Count == 0) { Done.Cancel(); return Task.FromResult(new HttpResult(0, null, true)); }
            return Task.FromResult(Answers.Dequeue());
        }
        /// <summary>
        /// Bearer, timeout, body and token are ignored, so these tests can only check which URLs
        /// were hit and in what order.
        /// </summary>
        public Task<HttpResult> Get(string url, string bearer, int timeoutMs, CancellationToken ct) => Next(url);
        public Task<HttpResult> Post(string url, string bearer, string json, int timeoutMs, CancellationToken ct) => Next(url);
    }

    public class ClientTests
    {
        /// <summary>
        /// The key is padded with spaces, and the last two constructor arguments are stubs
        /// returning 1 and a completed task; every StateChanged value is kept in order.
        /// </summary>
        static (BelreLioClient, QueueHttp, List<ConnState>) Client(QueueHttp http)
        {
            var c = new BelreLioClient(http, "http://localhost:1/", "htg", () => 1, _ => Task.CompletedTask) { Key = " k123456 " };
            var states = new List<ConnState>();
            c.StateChanged += states.Add;
            return (c, http, states);
        }

        [Fact]
        public async Task Run_fires_config_then_each_event_once()
        {
            // Three replies: config with no events; seq 2 with a long-form chat event and a
            // short-form like (t, ui, lc); then seq 2 again, which the assertions expect not to be
            // delivered twice.
            var http = new QueueHttp().Then(200, "{\"configVersion\":1,\"events\":[]}")
                .Then(200, "{\"seq\":2,\"configVersion\":1,\"events\":[{\"seq\":1,\"type\":\"chat\",\"user\":{\"id\":\"7\"},\"chat\":{\"comment\":\"1\"}},{\"seq\":2,\"t\":\"like\",\"ui\":\"8\",\"lc\":3}]}")
                .Then(200, "{\"seq\":2,\"configVersion\":1,\"events\":[{\"seq\":2,\"t\":\"like\",\"ui\":\"8\"}]}");
            var (c, _, states) = Client(http);
            int configs = 0; var events = new List<LiveEvent>();
            c.Config += _ => configs++;
            c.Event += events.Add;
            // Returns once Done is cancelled, on the fourth request, which finds the queue empty.
            await c.Run(http.Done.Token);
            Assert.Equal(1, configs);
            // Both event forms yield a UserId: "7" from user.id and "8" from the short ui key.
            Assert.Equal(new[] { "7", "8" }, events.Select(e => e.UserId));
            Assert.Equal(3, events[1].LikeCount);
            // Base URL and path are joined without a doubled slash.
            Assert.StartsWith("http://localhost:1/config?game=htg", http.Urls[0]);
            // The third request resumes with since=2, the highest seq received so far.
            Assert.Contains("since=2", http.Urls[2]);
            Assert.Contains(ConnState.Connected, states);
        }

        [Theory]
        [InlineData(401, ConnState.BadKey)]
        [InlineData(403, ConnState.NotOwned)]
        [InlineData(404, ConnState.Hidden)]
        public async Task Run_stops_on_terminal_status(int status, ConnState expected)
        {
            // The queued 200 is never requested: a terminal status ends Run after a single
            // request, even with no cancellation.
            var (c, http, _) = Client(new QueueHttp().Then(status).Then(200, "{}"));
            await c.Run(CancellationToken.None);
            Assert.Equal(expected, c.State);
            Assert.Single(http.Urls);
        }

        [Fact]
        public async Task Run_waits_on_429_and_backs_off_on_5xx_then_recovers()
        {
            var (c, http, states) = Client(new QueueHttp().Then(429).Then(503).Then(200, "{\"configVersion\":1}"));
            await c.Run(http.Done.Token);
            // Only the first four states are pinned: 429 gives RateLimited, 503 gives Offline, and
            // the following 200 gives Connected.
            Assert.Equal(new[] { ConnState.Connecting, ConnState.RateLimited, ConnState.Offline, ConnState.Connected }, states.Take(4));
        }

        [Fact]
        public async Task Run_without_key_is_idle()
        {
            var http = new QueueHttp();
            // With no key set, Run is expected to stay Idle and send nothing.
            var c = new BelreLioClient(http, "x", "g", null, null);
            await c.Run(CancellationToken.None);
            Assert.Equal(ConnState.Idle, c.State);
            Assert.Empty(http.Urls);
        }
    }

    public class ActivationTests
    {
        [Fact]
        public async Task Activate_polls_to_key_and_takes_new_code_after_expiry()
        {
            // Start gives AAA for device d1, poll says expired, start again gives BBB for d2, then
            // pending, then ok with a space-padded key: five requests.
            var http = new QueueHttp()
                .Then(200, "{\"code\":\"AAA\",\"device\":\"d1\",\"interval\":1}").Then(200, "{\"status\":\"expired\"}")
                .Then(200, "{\"code\":\"BBB\",\"device\":\"d2\"}").Then(200, "{\"status\":\"pending\"}").Then(200, "{\"status\":\"ok\",\"key\":\" K1 \"}");
            var a = new ActivationClient(http, "http://h", "htg", _ => Task.CompletedTask);
            var codes = new List<string>();
            var outcome = await a.Activate(x => codes.Add(x.Code), CancellationToken.None);
            // The key is returned trimmed.
            Assert.Equal("K1", outcome.Key);
            Assert.Equal(new[] { "AAA", "BBB" }, codes);
            // The fifth request polls d2, so a restart after expiry replaces the device, not only
            // the shown code.
            Assert.Equal("http://h/api/game/activate/poll?device=d2", http.Urls[4]);
        }

        [Fact]
        public async Task Start_and_poll_map_statuses()
        {
            // Replies are consumed in order: the three Start calls see 404, 500 and an empty 200
            // object; the two Poll calls see 410 and 404.
            var a = new ActivationClient(new QueueHttp().Then(404).Then(500).Then(200, "{}").Then(410).Then(404), "h", "g", null);
            // A 404 on start means "noGameApi"; both a 500 and a 200 whose body lacks a code map
            // to "network".
            Assert.Equal("noGameApi", (await a.Start()).Error);
            Assert.Equal("network", (await a.Start()).Error);
            Assert.Equal("network", (await a.Start()).Error);
            Assert.Equal(ActivationStatus.Expired, (await a.Poll(new Activation { Device = "d" })).Status);
            Assert.Equal(ActivationStatus.Unavailable, (await a.Poll(new Activation { Device = "d" })).Status);
        }

        [Fact]
        public async Task Connect_maps_errors_to_codes()
        {
            // One success carrying room r, then 401, 403 with an error body, 429, 502 and 404,
            // read by the loop below.
            var http = new QueueHttp().Then(200, "{\"ok\":true,\"room\":\"r\"}").Then(401).Then(403, "{\"error\":\"needAccess\"}")
                .Then(429).Then(502).Then(404);
            var a = new ActivationClient(http, "h", "g", null);
            Assert.Equal("r", (await a.Connect("k")).Room);
            var errors = new List<string>();
            for (int i = 0; i < 5; i++) errors.Add((await a.Connect("k")).Error);
            // The 403 takes its code from the body's error field; 502 maps to "network" and 404 to
            // "noGameApi".
            Assert.Equal(new[] { "badKey", "needAccess", "rateLimited", "network", "noGameApi" }, errors);
            // Known codes get the "conn.err." prefix; unknown ones fall back to
            // "conn.err.unknown".
            Assert.Equal("conn.err.needAccess", ActivationClient.MessageKey("needAccess"));
            Assert.Equal("conn.err.unknown", ActivationClient.MessageKey("zzz"));
            await a.Disconnect("k");   // the queue is empty: a transport error is swallowed
            Assert.Equal("h/api/game/disconnect", http.Urls.Last());
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// A fresh schema per store, with the kit's settings registered, keeps tests from sharing
        /// values.
        /// </summary>
        static SettingsStore Store() { var s = new SettingsSchema(); KitSettings.Register(s); return new SettingsStore(s); }

        [Fact]
        public void Set_clamps_validates_and_resets()
        {
            var st = Store();
            var changed = new List<string>();
            st.Changed += changed.Add;
            // Changed is expected once across both Sets with 9 stored, so it fires only when the
            // stored value actually changes.
            st.Set("rounds", 42);
            st.Set("rounds", 9);
            Assert.Equal(9, st.Get<int>("rounds"));
            Assert.Single(changed);
            // Both an invalid choice value and an unknown key throw.
            Assert.Throws<ArgumentException>(() => st.Set("quality", "potato"));
            Assert.Throws<ArgumentException>(() => st.Set("nope", 1));
            st.Set("lang", "vi");
            // The visible reset restores rounds to 3 but keeps lang; the full reset below also
            // returns lang to "en".
            st.ResetVisibleToDefaults();
            Assert.Equal(3, st.Get<int>("rounds"));
            Assert.Equal("vi", st.Get<string>("lang"));
            st.ResetToDefaults();
            Assert.Equal("en", st.Get<string>("lang"));
        }

        [Fact]
        public void Presets_and_export_leave_device_local_settings_alone()
        {
            var st = Store();
            // server is treated as device-local: presets, export and import must not touch it.
            st.Set("server", "http://localhost:5000");
            st.Set("giftPower", 2.0);
            // The preset name is trimmed on save and found again as "loud".
            st.SavePreset(" loud ");
            st.Set("giftPower", 1.0);
            st.Set("server", "http://localhost:6000");
            Assert.True(st.LoadPreset("loud"));
            Assert.Equal(2.0, st.Get<double>("giftPower"));
            Assert.Equal("http://localhost:6000", st.Get<string>("server"));

            string export = st.ExportJson();
            Assert.DoesNotContain("server", export);
            var other = Store();
            // ImportJson returns the number of values it applied.
            Assert.True(other.ImportJson(export) > 10);
            Assert.Equal(2.0, other.Get<double>("giftPower"));
            // Bad entries are skipped one by one: a non-number giftPower and an unknown quality
            // are rejected, rounds 4 applies, so the count is 1; text that is not JSON gives 0.
            Assert.Equal(1, other.ImportJson("{\"giftPower\":\"x\",\"rounds\":4,\"quality\":\"potato\"}"));
            Assert.Equal(0, other.ImportJson("not json"));

            var copy = Store();
            // Unlike export, ToJson and LoadJson carry the preset list and the device-local
            // server.
            copy.LoadJson(st.ToJson());
            Assert.Equal(new[] { "loud" }, copy.Presets);
            Assert.Equal("http://localhost:6000", copy.Get<string>("server"));
        }

        [Fact]
        public void LoadJson_of_bad_json_falls_back_to_defaults()
        {
            var st = Store();
            st.Set("rounds", 5);
            // An out-of-range rounds of 99 falls back to the default 3 rather than being clamped,
            // while a valid volMusic of 10 is kept.
            st.LoadJson("{\"values\":{\"rounds\":99,\"volMusic\":10}}");
            Assert.Equal(3, st.Get<int>("rounds"));
            Assert.Equal(10, st.Get<int>("volMusic"));
            // Unparseable JSON resets every value, bringing volMusic back to 50.
            st.LoadJson("{oops");
            Assert.Equal(50, st.Get<int>("volMusic"));

            var free = new SettingsSchema();   // equal bounds: no limit, on load as in Set
            free.Add(new SettingDef { Key = "n", Kind = SettingKind.Int, Default = 0 });
            free.Add(new SettingDef { Key = "f", Kind = SettingKind.Float, Default = 0.0 });
            var a = new SettingsStore(free);
            a.Set("n", 7); a.Set("f", 2.5);
            var b = new SettingsStore(free);
            // With both bounds at their default, 7 and 2.5 must survive the round trip unclamped.
            b.LoadJson(a.ToJson());
            Assert.Equal(7, b.Get<int>("n"));
            Assert.Equal(2.5, b.Get<double>("f"));
        }

        [Fact]
        public void Server_is_official_https_or_local_in_dev()
        {
            // Outside dev, localhost is replaced by DefaultServer; in dev the host is lowercased
            // and the path dropped.
            Assert.Equal(KitSettings.DefaultServer, KitSettings.SafeServer("http://localhost:8080", false));
            Assert.Equal("http://localhost:8080", KitSettings.SafeServer("http://LOCALHOST:8080/x", true));
            // The default https port 443 is removed from the result.
            Assert.Equal("https://a.belrelio.example", KitSettings.SafeServer("https://a.belrelio.example:443", false));
            // A host that only begins with the official name is rejected even in dev.
            Assert.False(KitSettings.IsAllowedServer("https://belrelio.example.evil.com", true, out _));
        }
    }

    public class KeyBindingTests
    {
        [Fact]
        public void Bind_conflict_and_persist_through_the_store()
        {
            var schema = new SettingsSchema(); KitSettings.Register(schema);
            var store = new SettingsStore(schema);
            var kb = new KeyBindings(store);
            // Arguments are action, label key and default key.
            kb.Register("spawn1", "k.s1", "1");
            kb.Register("settings", "k.set", "F1");
            // Binding normalizes the key: spaces removed, lowercased.
            kb.Bind("settings", "Shift + 1");
            Assert.Equal("shift+1", kb.KeyOf("settings"));
            // Two actions may share a key; both are then flagged, and ActionsFor matches
            // case-insensitively in registration order.
            kb.Bind("spawn1", "shift+1");
            Assert.True(kb.InConflict("settings"));
            Assert.Equal(new[] { "spawn1", "settings" }, kb.ActionsFor("SHIFT+1"));
            // An unknown modifier throws.
            Assert.Throws<ArgumentException>(() => kb.Bind("settings", "hyper+1"));

            // A second KeyBindings on the same store sees bindings saved by the first.
            var again = new KeyBindings(store);
            again.Register("spawn1", "k.s1", "1");
            Assert.Equal("shift+1", again.KeyOf("spawn1"));
            kb.Bind("spawn1", "1");
            // Only bindings that differ from their defaults are stored: with spawn1 back on "1",
            // only settings remains.
            Assert.Equal("{\"settings\":\"shift+1\"}", store.Get<string>(KeyBindings.SettingKey));
            Assert.Equal("1", again.KeyOf("spawn1"));   // reloaded from the store's change
            // Modifiers are reordered to ctrl, alt, shift.
            Assert.Equal("ctrl+alt+shift+f5", KeyBindings.Normalize("shift+alt+ctrl+F5"));
        }

        [Fact]
        public void Background_mode_accepts_injected_keys_only_for_tools()
        {
            // In "tools" mode only calls with the second argument true pass; "all" accepts both,
            // "off" neither.
            Assert.True(KeyBindings.AcceptBackground("tools", true));
            Assert.False(KeyBindings.AcceptBackground("tools", false));
            Assert.True(KeyBindings.AcceptBackground("all", false));
            Assert.False(KeyBindings.AcceptBackground("off", true));
        }
    }

    public class BoardTests
    {
        [Fact]
        public void Boards_by_scope_summary_and_day_log()
        {
            var b = new Leaderboard();
            var a = new Viewer { UserId = "a", Display = "A", Team = 1 };
            var c = new Viewer { UserId = "c", Display = "C", Team = 2 };
            var bot = new Viewer { UserId = "bot_1", IsBot = true, Team = 2 };
            b.Add(a, 10); b.Add(c, 30); b.Add(bot, 5);
            // TeamPoints is indexed by team with slot 0 unused; team 2 has 30 + 5 = 35 against 10,
            // and the MVP is C with 30.
            var s = RoundSummary.Build(b, 2);
            Assert.Equal(2, s.WinnerTeam);
            Assert.Equal(new long[] { 0, 10, 35 }, s.TeamPoints);
            Assert.Same(c, s.Mvp);
            // Ending a round clears the round scope but the match keeps adding: a reaches 10 + 40
            // = 50.
            b.EndRound();
            b.Add(a, 40);
            Assert.Same(a, b.Leader(BoardScope.Round));
            Assert.Equal(50, b.PointsOf(BoardScope.Match, "a"));
            // The bot scores nothing on the day board.
            Assert.Equal(0, b.PointsOf(BoardScope.Day, "bot_1"));

            var today = new DateTime(2026, 12, 24);
            // The day board is saved with its date; loading it on the same date restores A 50 and
            // C 30, and on any other date loads nothing.
            string day = b.DayToJson(today);
            b.EndMatch();
            Assert.Empty(b.Top(BoardScope.Match, 5));
            var fresh = new Leaderboard();
            fresh.LoadDay(day, today);
            Assert.Equal(new[] { ("A", 50L), ("C", 30L) }, fresh.Top(BoardScope.Day, 5).Select(r => (r.V.Display, r.Pts)));
            fresh.LoadDay(day, today.AddDays(1));
            Assert.Empty(fresh.Top(BoardScope.Day, 5));
        }

        [Fact]
        public void Summary_draws_on_a_tie_or_takes_the_override()
        {
            var b = new Leaderboard();
            b.Add(new Viewer { UserId = "a", Team = 1 }, 5); b.Add(new Viewer { UserId = "b", Team = 2 }, 5);
            // Equal team points make a draw; an override of 1 picks team 1, while 7, beyond two
            // teams, is ignored.
            Assert.True(RoundSummary.Build(b, 2).IsDraw);
            Assert.Equal(1, RoundSummary.Build(b, 2, 1).WinnerTeam);
            Assert.True(RoundSummary.Build(b, 2, 7).IsDraw);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void GiftCatalog_dedups_ranks_global_first_and_finds_by_name()
        {
            // Ninety region entries, 0 to 89, make the second Rose global.
            var regions = "[" + string.Join(",", Enumerable.Range(0, 90)) + "]";
            // Five entries give 3: the two Roses differing only by case merge, and the blank name
            // is dropped.
            var cat = GiftCatalog.Load("[{\"name\":\"Rose\",\"coins\":1,\"r\":[1]},{\"name\":\"rose\",\"coins\":1,\"r\":" + regions + "},"
                + "{\"name\":\"Galaxy\",\"coins\":1000,\"img\":\"x~tplv-obj.webp\"},{\"name\":\" \"},{\"name\":\"Big Rose\",\"r\":[]}]");
            Assert.Equal(3, cat.Count);
            Assert.True(cat.Find(" ROSE ").Global);
            // Find trims and ignores case; Search ranks the global gift before "Big Rose".
            Assert.Equal(new[] { "rose", "Big Rose" }, cat.Search("rose").Select(g => g.Name));
            // The webp suffix is swapped for png.
            Assert.Equal("x~tplv-obj.png", GiftCatalog.DecodableUrl(cat.Find("galaxy").Img));
            Assert.Equal(0, GiftCatalog.Load("{bad").Count);
        }

        [Fact]
        public void TierTable_maps_diamonds_to_the_highest_reached_tier()
        {
            // Diamonds to tier: 0 gives 0, 1 and 4 give 1, 5 gives 2, 10 gives 3, and 5000 gives
            // 7.
            Assert.Equal(new[] { 0, 1, 1, 2, 3, 7 }, new[] { 0, 1, 4, 5, 10, 5000 }.Select(TierTable.Default.TierOf));
        }

        [Fact]
        public void ChatVote_counts_one_vote_per_viewer_until_it_closes()
        {
            var v = new ChatVote(new[] { "Zeus", "Hades" }, 10);
            var a = new Viewer { UserId = "a" }; var b = new Viewer { UserId = "b" }; var c = new Viewer { UserId = "c" };
            // A vote is the option number or an option name inside the text, one per viewer;
            // Winner is 1-based.
            Assert.True(v.Offer(a, "2"));
            Assert.False(v.Offer(a, "1"));
            Assert.True(v.Offer(b, "go hades!"));
            Assert.False(v.Offer(c, "maybe"));
            Assert.Equal(2, v.Winner);
            // Tick(10) reaches the duration and returns false; after that, offers are refused.
            Assert.False(v.Tick(10));
            Assert.False(v.Offer(c, "zeus"));
        }

        [Fact]
        public void TeamBook_joins_by_whole_word_locks_and_balances()
        {
            var t = new TeamBook(2, new[] { new[] { "red" }, new[] { "blue" } }, new Rng(3));
            var a = new Viewer { UserId = "a" }; var b = new Viewer { UserId = "b" }; var c = new Viewer { UserId = "c" };
            // Joining needs a whole-word match, case and punctuation ignored; once joined, "blue"
            // leaves a on team 1.
            Assert.Equal(0, t.TryJoinByComment(a, "reddish"));
            Assert.Equal(1, t.TryJoinByComment(a, "team RED!"));
            Assert.Equal(1, t.TryJoinByComment(a, "blue"));
            // Ensure places b on team 2, and c lands on one of the two teams.
            Assert.Equal(2, t.Ensure(b));
            t.Ensure(c);
            Assert.Equal(3, t.SizeOf(1) + t.SizeOf(2));
            // ResetMatch also clears each viewer's Team to 0.
            t.ResetMatch();
            Assert.Equal(0, a.Team);
        }

        [Fact]
        public void NameSanitizer_strips_controls_and_cuts_by_text_element()
        {
            // Bidi, newline, tab and bell controls are removed and the remaining words joined by
            // one space.
            Assert.Equal("Bad Name", NameSanitizer.Clean(" Bad\u202E\n\tName\u0007", "x"));
            // Input with nothing visible left takes the fallback; a null name with an empty
            // fallback gives "?".
            Assert.Equal("handle", NameSanitizer.Clean("\u200B", "handle"));
            Assert.Equal("?", NameSanitizer.Clean(null, ""));
            // Cutting at 2 text elements appends an ellipsis; the ZWJ emoji sequences below stay
            // whole.
            Assert.Equal("ab…", NameSanitizer.Clean("abc", null, 2));
            Assert.Equal("\u2764\uFE0F\u200D\U0001F525", NameSanitizer.Clean("\u2764\uFE0F\u200D\U0001F525", "x"));
            Assert.Equal("\U0001F468\u200D\u2764\uFE0F\u200D\U0001F468", NameSanitizer.Clean("\U0001F468\u200D\u2764\uFE0F\u200D\U0001F468", "x"));
        }

        [Fact]
        public void Strings_fall_back_from_language_to_en_to_vi_to_key()
        {
            // The en table holds a non-string value for n, so T returns the key "n".
            var s = new Strings(new Dictionary<string, IDictionary<string, string>>
            {
                ["en"] = Strings.ParseTable("{\"hi\":\"Hi {0}\",\"n\":5}"),
                ["vi"] = Strings.ParseTable("{\"only\":\"chỉ\"}"),
            });
            int changes = 0; s.Changed += () => changes++;
            // An unknown language falls back to en, then vi; setting Lang fires Changed once.
            s.Lang = "th";
            Assert.Equal("Hi Ann", s.T("hi", "Ann"));
            Assert.Equal("chỉ", s.T("only"));
            Assert.Equal("n", s.T("n"));
            Assert.Equal(1, changes);
        }
    }

    public class TimingTests
    {
        [Fact]
        public void HookKeeper_reinstalls_when_due()
        {
            double now = 0; int next = 1; var unhooked = new List<nint>();
            // Installs return handles 1, 2 and so on, unhooks are recorded, the clock is now, and
            // the period is 10 s.
            var k = new HookKeeper(() => next++, h => { unhooked.Add(h); return true; }, () => now, 10);
            // Tick before Install neither installs nor counts.
            k.Tick();
            Assert.Equal(0, k.Reinstalls);
            Assert.True(k.Install());
            now = 9.5;
            // Due 10 s after install: at 9.5 s, 500 ms remain.
            Assert.Equal(500, k.MillisecondsUntilDue());
            k.Tick();
            Assert.Equal(0, k.Reinstalls);
            now = 10;
            // When due, handle 1 is unhooked and handle 2 installed; after Uninstall, Tick
            // reinstalls nothing.
            k.Tick();
            Assert.Equal((nint)2, k.Handle);
            Assert.Equal(new nint[] { 1 }, unhooked);
            k.Uninstall();
            now = 100; k.Tick();
            Assert.Equal(1, k.Reinstalls);
        }

        [Fact]
        public void AutoQuality_drops_after_a_slow_window_and_raises_after_a_long_fast_run()
        {
            var q = new AutoQuality(2);
            for (int i = 0; i < 100; i++) q.Sample(0.025);   // 2.5 s: window not full
            Assert.Equal(2, q.Level);
            // Adding 0.75 s of 40 fps frames drops the level from 2 to 1; 24 s of 100 fps frames
            // below raises it back to 2.
            for (int i = 0; i < 30; i++) q.Sample(0.025);
            Assert.Equal(1, q.Level);
            for (double t = 0; t < 24; t += 0.01) q.Sample(0.01);
            Assert.Equal(2, q.Level);
        }

        [Fact]
        public void FxBudget_merges_over_the_caps_but_never_the_big_tiers()
        {
            double now = 0;
            // At most two effects at once and three starts per second, measured by the injected
            // clock.
            var b = new FxBudget(2, 3, () => now);
            Assert.True(b.TryStart(1)); Assert.True(b.TryStart(1));
            // Two are running, so this start is refused and its count of 4 is merged instead.
            Assert.False(b.TryStart(1, 4));
            // AlwaysTier starts even over both caps.
            Assert.True(b.TryStart(FxBudget.AlwaysTier));
            b.End(); b.End(); b.End();
            Assert.False(b.TryStart(1));             // three starts within the second
            now = 1;
            Assert.True(b.TryStart(1));
            // Merged holds 4 from the refused start plus 1 from the rate-limited one; taking it
            // resets it to 0.
            Assert.Equal(5, b.TakeMerged());
            Assert.Equal(0, b.TakeMerged());
        }
    }
}
