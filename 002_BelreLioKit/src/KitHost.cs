/*
 * Hosts a live-stream game in one scene object. Init builds the settings store, strings,
 * leaderboard, team book and router, then loads the stored key and decides whether virtual viewers
 * stand in for the audience. Client callbacks are moved to the main thread through MainThread and
 * go through Route into the router. The host re-raises the router's callbacks as its own events,
 * each inside Safe, so a failing handler only logs. Update drains the main-thread queue, ticks
 * virtual viewers and votes, and saves settings half a second after the last change. A router
 * rebuild reapplies the host's mirrors and event wiring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BelreLio.Kit.Core;
using Debug = UnityEngine.Debug;

namespace BelreLio.Kit
{
    /// <summary>
    /// The one object a kit game adds to its scene: owns the settings, the strings, the live
    /// connection, the virtual-viewer preview mode and the routing events to the game. A second
    /// instance destroys itself.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class KitHost : MonoBehaviour
    {
        /// <summary>
        /// Passed to both the activation client and the live client as the game identity.
        /// </summary>
        [Tooltip("Game id as registered on BelreLio (the ?game= parameter).")]
        public string gameId = "";
        [Tooltip("Language tables; empty = Resources/BelreLioKit/Lang/*.json from the package.")]
        public TextAsset[] langs = Array.Empty<TextAsset>();
        [Tooltip("The game's own language tables, merged over the kit's; empty = Resources/<gameLangPath>/*.json.")]
        public TextAsset[] gameLangs = Array.Empty<TextAsset>();
        /// <summary>
        /// Read only when gameLangs is empty; a null or empty path loads no game tables at all.
        /// </summary>
        public string gameLangPath = "Game/Lang";
        /// <summary>
        /// Also seeds team assignment in BuildTeams; with 0 both use the current tick count, so
        /// runs differ each time.
        /// </summary>
        [Tooltip("Seed for virtual viewers (0 = time based).")]
        public uint virtualSeed;

        /// <summary>
        /// Settings are rewritten on every flush, while the day board file is written only by
        /// Persist, on quit or destroy.
        /// </summary>
        public const string SettingsFile = "settings.json";
        public const string DayBoardFile = "board-day.json";

        /// <summary>HTTP implementation; the Unity platform default, exchangeable (tests).</summary>
        public IHttp Http { get; set; } = new UnityHttp();
        /// <summary>
        /// Set in Init and cleared only in OnDestroy of that same instance, so a destroyed
        /// duplicate never clears it.
        /// </summary>
        public static KitHost I { get; private set; }

        public SettingsSchema Schema { get; private set; }
        public SettingsStore Settings { get; private set; }
        public Strings Strings { get; private set; }
        public ViewerRegistry Viewers { get; private set; }
        public TeamBook Teams { get; private set; }
        public Leaderboard Board { get; private set; }
        public KitRouter Router { get; private set; }
        public BelreLioClient Client { get; private set; }
        public VirtualViewers Virtual { get; private set; }
        public AvatarCache Avatars { get; private set; }
        public KeyBindings Bindings { get; private set; }
        public Hotkeys Hotkeys { get; private set; }
        /// <summary>
        /// Reports Idle whenever no client exists, including after StopClient and while a key waits
        /// for Connect.
        /// </summary>
        public ConnState State => Client?.State ?? ConnState.Idle;
        /// <summary>The room the last successful connect reported.</summary>
        public string ConnectedRoom { get; private set; } = "";
        /// <summary>Whether a key is configured at all.</summary>
        public bool HasKey => _key.Length > 0;
        /// <summary>True while virtual viewers stand in for the live audience.</summary>
        public bool PreviewMode { get; private set; }
        /// <summary>
        /// Pauses only the virtual-viewer ticks in Update; votes and the settings save keep
        /// running.
        /// </summary>
        public bool VirtualPaused { get; set; }

        /// <summary>A gesture matched one of the configured actions.</summary>
        public event Action<ActionHit, Viewer> OnHit;
        /// <summary>
        /// These viewer events are raised from the router callbacks wired in WireRouter, so live
        /// and virtual traffic reach the game the same way.
        /// </summary>
        public event Action<LiveEvent, Viewer> OnFree;
        public event Action<LiveEvent, Viewer> OnGift;
        public event Action<Viewer, int> OnJoined;
        /// <summary>
        /// Raised on the main thread right after UpdatePreview, so PreviewMode already matches the
        /// new state when handlers run.
        /// </summary>
        public event Action<ConnState> OnStateChanged;
        public event Action<bool> OnPreviewChanged;
        /// <summary>The server sent the game's configuration.</summary>
        public event Action<GameConfig> OnConfig;
        public event Action<Viewer> OnEntrance;
        /// <summary>The round just ended (the board was still full when this fired; the round resets right after).</summary>
        public event Action<RoundSummary> OnRoundEnd;
        /// <summary>A chat vote just closed; reports the winning option.</summary>
        public event Action<int> OnVoteEnd;

        /// <summary>An activated key waits for Connect before the client starts.</summary>
        public bool AwaitingConnect => _awaitingConnect;
        /// <summary>Fires once per connect attempt with the verdict.</summary>
        public event Action<ConnectResult> OnConnectResult;

        /// <summary>
        /// Null until Init has built the router.
        /// </summary>
        public ChatVote Vote => Router?.Vote;
        // Mirrors of the Router, kept on the host so a Router rebuild (team change, NewMatch) cannot
        // lose them; WireRouter writes them back after every rebuild.
        bool _scoreGifts = true;
        bool _useServerGiftRows = true;
        /// <summary>
        /// Setting this before Init only stores the mirror; WireRouter applies it once a router
        /// exists.
        /// </summary>
        public bool ScoreGifts { get => _scoreGifts; set { _scoreGifts = value; if (Router != null) Router.ScoreGifts = value; } }
        public bool UseServerGiftRows { get => _useServerGiftRows; set { _useServerGiftRows = value; if (Router != null) Router.UseServerGiftRows = value; } }
        /// <summary>The game's configuration as last received from the server.</summary>
        public GameConfig Config { get => Router?.Config; set { if (Router != null) Router.Config = value; } }
        string _key = "";
        /// <summary>
        /// The server to connect to: the server setting when it is allowed, otherwise the default.
        /// </summary>
        public string ServerUrl
        {
            get
            {
                // Read on every access, so a changed server setting applies to the next client or
                // activation client that is built.
                string raw = Settings.Get<string>("server");
                // The second argument is whether this is the editor or a debug build; on success
                // uri holds the address to use.
                if (KitSettings.IsAllowedServer(raw, Application.isEditor || Debug.isDebugBuild, out string uri)) return uri;
                // The warning is logged once per distinct rejected value, so repeated reads do not
                // flood the log; a blank setting falls back silently.
                if (!string.IsNullOrWhiteSpace(raw) && raw != _rejectedServer)
                {
                    _rejectedServer = raw;
                    Debug.LogWarning("[BelreLioKit] the server setting is not an https belrelio.vn address; using https://belrelio.vn");
                }
                return "https://belrelio.vn";
            }
        }
        string _rejectedServer;
        bool _awaitingConnect;

        /// <summary>
        /// Belongs to the running client; StopClient cancels and disposes it before any new client
        /// is made.
        /// </summary>
        CancellationTokenSource _cts;
        bool _inited;
        bool _settingsDirty;
        /// <summary>
        /// Set when a join-keyword setting changes and consumed by NewMatch.
        /// </summary>
        bool _teamsDirty;
        /// <summary>
        /// Together with _settingsDirty this forms a debounce: each change moves the deadline to
        /// now plus 0.5 s of unscaled time.
        /// </summary>
        float _saveAt;

        // Router with the host's state and events wired; used for every rebuild.
        KitRouter WireRouter(KitRouter r)
        {
            // The mirrors are copied first so a rebuilt router keeps the host's gift flags. Each
            // router event is forwarded through Safe, so a game handler's exception is logged
            // instead of unwinding into the router.
            r.ScoreGifts = _scoreGifts;
            r.UseServerGiftRows = _useServerGiftRows;
            r.Hit += (h, v) => Safe(() => OnHit?.Invoke(h, v));
            r.Free += (e, v) => Safe(() => OnFree?.Invoke(e, v));
            r.Gift += (e, v) => Safe(() => OnGift?.Invoke(e, v));
            r.Joined += (v, t) => Safe(() => OnJoined?.Invoke(v, t));
            r.Entrance += v => Safe(() => OnEntrance?.Invoke(v));
            return r;
        }

        void Awake()
        {
            // A duplicate destroys its whole GameObject and returns before Init, so it never
            // touches I, the files or the key.
            if (I != null && I != this) { Debug.LogWarning("[BelreLioKit] second KitHost destroyed"); Destroy(gameObject); return; }
            Init();
            // Play mode only; the host then survives scene loads together with its client and
            // boards.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);
        }

        /// <summary>Initialize once; Awake may double as manual setup (tests, early tools).</summary>
        public void Init()
        {
            // Makes repeated calls into no-ops, for example Awake after a manual Init, or Route
            // called before Awake.
            if (_inited) return;
            _inited = true;
            I = this;
            // Records the calling thread as main, so MainThread.Run can later tell client
            // callbacks apart and queue them.
            MainThread.Init();

            Schema = new SettingsSchema();
            // Kit settings and every game provider, inactive children included, register before
            // the store is built, so the store sees the full schema.
            KitSettings.Register(Schema);
            foreach (var p in GetComponentsInChildren<IGameSettingsProvider>(true)) p.Register(Schema);
            Settings = new SettingsStore(Schema);
            string raw = FilePersistence.Read(SettingsFile);
            // Saved values load before the Changed handler is attached, so restoring them neither
            // marks settings dirty nor triggers rebuilds; a missing file leaves the defaults.
            if (raw != null) Settings.LoadJson(raw);
            Settings.Changed += OnSettingChanged;
            Bindings = new KeyBindings(Settings);
            if (Application.isPlaying)
            {
                // Hotkeys listens only in play: a host instantiated in tests or tools must not
                // grab the playtester's keyboard.
                Hotkeys = GetComponent<Hotkeys>();
                if (Hotkeys == null) Hotkeys = gameObject.AddComponent<Hotkeys>();
            }

            Strings = new Strings(LoadLangs()) { Lang = Settings.Get<string>("lang") };

            Viewers = new ViewerRegistry();
            Board = new Leaderboard();
            string boardRaw = FilePersistence.Read(DayBoardFile);
            // LoadDay is given today's date along with the stored text.
            if (boardRaw != null) Board.LoadDay(boardRaw, DateTime.Today);
            Teams = BuildTeams();

            Avatars = new AvatarCache(null);
            Router = WireRouter(new KitRouter(Viewers, Teams, Board, TierTable.Default));

            _key = KeyStore.Load();
            // An activated key waits for an explicit Connect before the client starts.
            _awaitingConnect = _key.Length > 0 && KeyStore.IsActivated();
            // Settles PreviewMode before Start: with no key, or a key awaiting Connect, virtual
            // viewers exist from the first frame.
            UpdatePreview();
        }

        void Start()
        {
            // Outside play mode no client is started, so tests and editor tools make no
            // connection.
            if (Application.isPlaying) StartClient();
        }

        void Update()
        {
            // Draining first routes the client events queued since the last frame before virtual
            // viewers add theirs.
            MainThread.Drain();
            // Unscaled time keeps virtual viewers, votes and the save debounce running even when
            // timeScale is zero.
            if (PreviewMode && Virtual != null && !VirtualPaused)
                foreach (var e in Virtual.Tick(Time.unscaledDeltaTime))
                    Route(e);
            TickVote(Time.unscaledDeltaTime);
            if (_settingsDirty && Time.unscaledTime >= _saveAt) FlushSettings();
        }

        void OnApplicationQuit() => Persist();
        void OnDestroy()
        {
            // A destroyed duplicate returns here and leaves the live instance's client and files
            // alone.
            if (I != this) return;
            StopClient();
            if (_inited) Persist();
            I = null;
        }

        /// <summary>
        /// Monotonic clock shared by every client as its seconds source; Unity time scale and
        /// wall-clock changes do not affect it.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Drive the game from a decoded LiveEvent (preview injection and tests).</summary>
        public void Route(LiveEvent e)
        {
            // Lazy Init lets tests route events into a host that never received Awake.
            if (!_inited) Init();
            if (e == null) return;
            Router.Route(e);
        }

        /// <summary>Route a test gift of the given tier (clamped to the tier table).</summary>
        public void TestGift(int tier)
        {
            // Example: with a five-tier table, TestGift(0) becomes tier 1 and TestGift(9) becomes
            // tier 5; Diamonds is then that tier's minimum.
            tier = Math.Max(1, Math.Min(TierTable.Default.Count, tier));
            Route(new LiveEvent
            {
                Type = LiveEventType.Gift,
                UserId = "kit_tester",
                UniqueId = "kit_tester",
                Nickname = T("test.viewer"),
                GiftName = T("test.gift"),
                Diamonds = TierTable.Default.MinOf(tier),
                RepeatCount = 1,
                IsTest = true,
                Seq = -1
            });
        }

        // ------------------------------------------------------------------ connection

        /// <summary>Save a plain key and start the client with it.</summary>
        public void Connect(string key)
        {
            // Saving the key as not activated clears the wait, so in play the client starts at
            // once; in edit mode only the preview is refreshed.
            KeyStore.Save(key, false);
            // The key is reread from KeyStore, so _key matches what was actually stored.
            _key = KeyStore.Load();
            _awaitingConnect = false;
            if (Application.isPlaying) { StartClient(); return; }
            UpdatePreview();
        }

        /// <summary>Save an activation key; the client waits until Connect succeeds.</summary>
        public void Activate(string key)
        {
            KeyStore.Save(key, true);
            _key = KeyStore.Load();
            // An empty key leaves nothing to wait for; otherwise the running client stops until
            // Connect() succeeds.
            _awaitingConnect = _key.Length > 0;
            StopClient();
            UpdatePreview();
        }

        /// <summary>Connect with the saved key; on success the client starts.</summary>
        public async Task<ConnectResult> Connect()
        {
            ConnectResult r;
            // Failures come back as results, not exceptions: no key gives badKey and any thrown
            // exception gives network, so OnConnectResult fires for every attempt.
            if (_key.Length == 0) r = new ConnectResult { Error = "badKey" };
            else
            {
                try { r = await NewActivationClient().Connect(_key); }
                catch (Exception) { r = new ConnectResult { Error = "network" }; }
            }
            // Only success clears the wait and records the room; a failure leaves the key and the
            // flag as they were.
            if (r.Ok)
            {
                _awaitingConnect = false;
                ConnectedRoom = r.Room ?? "";
                if (Application.isPlaying) StartClient(); else UpdatePreview();
            }
            // Raised after StartClient, so handlers already see the new client.
            Safe(() => OnConnectResult?.Invoke(r));
            return r;
        }

        public Task<ConnectResult> Reconnect() => Connect();

        /// <summary>
        /// Built fresh on each call with the current ServerUrl, and with Task.Delay as its wait
        /// function.
        /// </summary>
        public ActivationClient NewActivationClient() => new ActivationClient(Http, ServerUrl, gameId, ms => Task.Delay(ms));

        /// <summary>Drop the saved key (disconnecting an activated one) and stop the client.</summary>
        public void Forget()
        {
            string key = _key;
            // Only an activated key is passed to Disconnect before the local copy is cleared.
            if (key.Length > 0 && KeyStore.IsActivated()) NewActivationClient().Disconnect(key);
            KeyStore.Clear();
            _key = ""; ConnectedRoom = ""; _awaitingConnect = false;
            StopClient();
            UpdatePreview();
        }

        public void NewRound() { Router.NewRound(); }

        /// <summary>
        /// Close the round: snapshot the final board BEFORE resetting, fire OnRoundEnd,
        /// then start the next round. Returns the summary.
        /// </summary>
        public RoundSummary EndRound(int winnerTeam = -1)
        {
            // The summary is built before OnRoundEnd and before NewRound resets the board, so
            // handlers and the caller get the final standings; winnerTeam stays -1 unless a winner
            // is given.
            var summary = RoundSummary.Build(Board, Teams.TeamCount, winnerTeam);
            Safe(() => OnRoundEnd?.Invoke(summary));
            Router.NewRound();
            return summary;
        }

        /// <summary>
        /// Open a chat vote; Update ticks it and OnVoteEnd reports the winning option.
        /// Starting another replaces the open one.
        /// </summary>
        public ChatVote StartVote(string[] options, double seconds)
        {
            // Replacing an open vote does not fire OnVoteEnd for it.
            Router.Vote = new ChatVote(options, seconds);
            return Router.Vote;
        }

        public void TickVote(double dt)
        {
            var v = Router?.Vote;
            // A null or closed vote is ignored; the frame in which Tick returns false reports the
            // winner.
            if (v == null || !v.Open) return;
            if (!v.Tick(dt))
            {
                // Copied to a local before the lambda, so the handler receives the winner as it
                // stood at close.
                int winner = v.Winner;
                Safe(() => OnVoteEnd?.Invoke(winner));
            }
        }

        public void NewMatch()
        {
            Router.NewMatch();
            var t = BuildTeams();
            // A match start is the normal place where pending team-setting changes take effect.
            if (t.TeamCount != Teams.TeamCount || _teamsDirty) { Teams = t; RebuildRouter(); }
            else Teams.LockForMatch = Settings.Get<bool>("lockTeams");
            // Cleared in both branches, since any pending keyword edit is now in effect.
            _teamsDirty = false;
        }

        void RebuildRouter()
        {
            // Config and the open vote carry over; the gift flags come back through WireRouter.
            var c = Router.Config; var v = Router.Vote;
            Router = WireRouter(new KitRouter(Viewers, Teams, Board, TierTable.Default) { Config = c, Vote = v });
        }

        static void Safe(Action a) { try { a(); } catch (Exception ex) { Debug.LogException(ex); } }

        // ------------------------------------------------------------------ i18n + settings

        public string T(string key, params object[] args) => Strings.T(key, args);

        // ------------------------------------------------------------------ settings flush
        // Sliders must not write the disk per pixel: mark dirty and flush shortly after.

        public bool SettingsDirty => _settingsDirty;

        /// <summary>
        /// Saves at once and clears the dirty flag, which cancels the pending debounce.
        /// </summary>
        public void FlushSettings()
        {
            SaveSettings();
        }

        public void MarkSettingsDirty()
        {
            _settingsDirty = true;
            // Each call pushes the deadline forward, so a dragged slider saves once, 0.5 s after
            // it stops moving.
            _saveAt = Time.unscaledTime + 0.5f;
        }

        // ------------------------------------------------------------------ internals

        void StartClient()
        {
            // Stopping first keeps at most one client alive; with no key, or a key awaiting
            // Connect, nothing starts and only the preview is refreshed.
            StopClient();
            if (_key.Length > 0 && !_awaitingConnect)
            {
                Client = new BelreLioClient(Http, ServerUrl, gameId, () => Clock.Elapsed.TotalSeconds, ms => Task.Delay(ms));
                Client.Key = _key;
                // These callbacks may arrive off the main thread; MainThread.Run moves the preview
                // update, routing, profile and config work onto it.
                Client.StateChanged += s => MainThread.Run(() => { UpdatePreview(); Safe(() => OnStateChanged?.Invoke(s)); });
                Client.Event += e => MainThread.Run(() => Route(e));
                Client.Profile += p => MainThread.Run(() => Router.ApplyProfile(p));
                Client.Config += c => MainThread.Run(() => { Router.Config = c; Safe(() => OnConfig?.Invoke(c)); });
                Client.Log += m => Debug.Log("[BelreLioKit] " + m);
                // Only the masked form of the key goes to the log.
                Debug.Log($"[BelreLioKit] connecting game '{gameId}' with key {BelreLioClient.Mask(_key)}");
                _cts = new CancellationTokenSource();
                // Run is not awaited; a fault is logged by the continuation, while a cancellation
                // from StopClient ends it without a log entry.
                Client.Run(_cts.Token).ContinueWith(t => Debug.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            UpdatePreview();
        }

        void StopClient()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            // With the reference gone, State reports Idle at once.
            Client = null;
        }

        void UpdatePreview()
        {
            var state = State;
            // Preview is on when the setting forces it, when there is no key, while awaiting
            // Connect, or when the client state is Hidden or BadKey.
            bool show = Settings.Get<bool>("useVirtualViewers") ||
                _key.Length == 0 || _awaitingConnect ||
                state == ConnState.Hidden || state == ConnState.BadKey;
            // Virtual viewers are created once and kept while preview stays on; the audience size
            // is read only here, which is why a virtualAudience change clears them first.
            if (show && Virtual == null)
                Virtual = new VirtualViewers(
                    new Rng(virtualSeed != 0 ? virtualSeed : (uint)DateTime.Now.Ticks),
                    SpendProfile.Normal,
                    Settings.Get<int>("virtualAudience"),
                    null);
            if (!show) Virtual = null;
            // OnPreviewChanged fires only when the mode actually flips.
            if (show == PreviewMode) return;
            PreviewMode = show;
            Safe(() => OnPreviewChanged?.Invoke(show));
        }

        void OnSettingChanged(string key)
        {
            // Every change, including keys with no case below, schedules a save.
            MarkSettingsDirty();

            switch (key)
            {
                case "lang": Strings.Lang = Settings.Get<string>("lang"); break;
                case "lockTeams": Teams.LockForMatch = Settings.Get<bool>("lockTeams"); break;
                // Keyword edits wait for the next NewMatch, so teams do not change mid-match.
                case "joinKeywords1": case "joinKeywords2": case "joinKeywords3": case "joinKeywords4": _teamsDirty = true; break;
                case "useVirtualViewers": UpdatePreview(); break;
                case "virtualAudience": Virtual = null; UpdatePreview(); break;
                case "server":
                    // A server change restarts a running client against the new ServerUrl; if no
                    // client exists, none is started.
                    if (Application.isPlaying && Client != null) StartClient();
                    break;
            }
        }

        TeamBook BuildTeams()
        {
            int n = Settings.Get<int>("teamCount");
            var kw = new List<string[]>();
            // Teams past the fourth reuse joinKeywords4, so with teamCount 6, teams 5 and 6 share
            // team 4's keywords. Each value is split on commas, trimmed, and empty entries are
            // dropped: "red, ,r" yields red and r.
            for (int i = 1; i <= n; i++)
                kw.Add(Settings.Get<string>("joinKeywords" + Math.Min(i, 4)).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray());
            return new TeamBook(n, kw, new Rng(virtualSeed != 0 ? virtualSeed : (uint)DateTime.Now.Ticks)) { LockForMatch = Settings.Get<bool>("lockTeams") };
        }

        IDictionary<string, IDictionary<string, string>> LoadLangs()
        {
            // Assigned tables first, otherwise the bundled ones from Resources.
            var sets = langs is { Length: > 0 } ? langs : Resources.LoadAll<TextAsset>("BelreLioKit/Lang");
            // Tables are keyed by asset name; a file that fails to parse is logged and skipped,
            // and the other files still load.
            var tables = new Dictionary<string, IDictionary<string, string>>();
            foreach (var f in sets)
            {
                if (f == null) continue;
                try { tables[f.name] = Strings.ParseTable(f.text); }
                catch (Exception ex) { Debug.LogError($"[BelreLioKit] language file {f.name}: {ex.Message}"); }
            }
            // A kit game owns its own files: Resources/<gameLangPath>/<lang>.json, merged over the kit's.
            var own = gameLangs is { Length: > 0 } ? gameLangs
                : string.IsNullOrEmpty(gameLangPath) ? Array.Empty<TextAsset>()
                : Resources.LoadAll<TextAsset>(gameLangPath);
            foreach (var f in own)
            {
                if (f == null) continue;
                try
                {
                    // Game entries overwrite kit entries key by key; a language that only the game
                    // ships gets a table of its own.
                    if (!tables.TryGetValue(f.name, out var into)) tables[f.name] = into = new Dictionary<string, string>();
                    foreach (var kv in Strings.ParseTable(f.text)) into[kv.Key] = kv.Value;
                }
                catch (Exception ex) { Debug.LogError($"[BelreLioKit] game language file {f.name}: {ex.Message}"); }
            }
            return tables;
        }

        // ------------------------------------------------------------------ persistence

        void SaveSettings()
        {
            // The flag is cleared before writing, so a failed write is logged and not retried
            // until the next change.
            _settingsDirty = false;
            try { FilePersistence.Write(SettingsFile, Settings.ToJson()); }
            catch (Exception ex) { Debug.LogError("[BelreLioKit] saving settings failed: " + ex.Message); }
        }

        void Persist()
        {
            if (_settingsDirty) SaveSettings();
            // The day board is written on every Persist, whether or not it changed.
            try { FilePersistence.Write(DayBoardFile, Board.DayToJson(DateTime.Today)); }
            catch (Exception ex) { Debug.LogError("[BelreLioKit] saving leaderboard failed: " + ex.Message); }
        }
    }
}
