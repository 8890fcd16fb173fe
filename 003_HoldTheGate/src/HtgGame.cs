/*
 * Runs one arena match for the stream and links the host's live events to it. On Start, Init reads
 * every setting into a MatchConfig, GiftMap, Roster and FreeConfig, builds the ArenaGame from them
 * with a seed, and subscribes to the host's gift, free-event and settings-changed callbacks. Gifts
 * pass through Resolve, which caches the last event so that the gift handler and the
 * effect-placement callback GiftSpot share one Game.Gift call. Chat passes through HandleFree,
 * which also batches join and pick-a-side toasts. Each frame, Update steps the game, drains its
 * events, turns damage into board points and raises Events. Idle time pauses the match until a
 * real viewer acts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using BelreLio.Kit.Gates;
using Unity.Profiling;

namespace HoldTheGate
{
    /// <summary>
    /// One match for a TikTok-fights streamer. Gifts field fighters for their team, the arena fights, and the
    /// scoreboard is damage. Chat joins a side by typing 1 (Olympus) or 2 (Hades).
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class HtgGame : MonoBehaviour, IGateDriver
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// DefaultExecutionOrder(-100) makes it set before Awake runs on default-order scripts.
        /// </summary>
        public static HtgGame I { get; private set; }

        public ArenaGame Game { get; private set; }      // null until the room is up
        public Match Match => Game?.Match;
        public MatchConfig Config { get; private set; }
        public GiftMap Gifts { get; private set; }
        public Roster Roster { get; private set; }
        public FreeConfig Free { get; private set; }
        public GiftsPage GiftsPage { get; private set; }
        public CharactersPage CharactersPage { get; private set; }

        /// <summary>
        /// Only a missing match or the Waiting phase counts as not started, so an Over match is
        /// still Started, which is why several checks below test Over separately.
        /// </summary>
        public bool Started => Match != null && Match.Phase != MatchPhase.Waiting;
        public bool Paused { get; private set; }
        public float IdleSeconds { get; private set; }

        /// <summary>
        /// GateStart fields levels from this value down to 1, and it also indexes the gate name
        /// arrays.
        /// </summary>
        public const int GateLevels = 4;
        /// <summary>
        /// Owner id for streamer test gifts; Score drops it, so tests never reach the board.
        /// </summary>
        public const string TestOwner = "<streamer-test>";
        public const float PreviewSeconds = 8f;
        public const float JoinEvery = 4f;
        /// <summary>
        /// Owner of preview fighters; React skips it for summon reports, cast context and effect
        /// scoring.
        /// </summary>
        const string AutoOwner = "auto";

        /// <summary>
        /// When non-zero, takes precedence over the host's virtualSeed, which in turn takes
        /// precedence over Environment.TickCount.
        /// </summary>
        public static uint SeedOverride;

        KitHost _host;
        string _ctxOwner;
        /// <summary>
        /// Cached once so that OnDestroy can tell whether FxDirector still holds this game's own
        /// delegate before clearing it.
        /// </summary>
        Func<LiveEvent, Viewer, Vector3> _placement;
        float _previewEnds;
        HtgHud _hud;

        /// <summary>
        /// Indexed by level minus one: level 4 gives "Odysseus" for Olympus and "Nyx" for Hades.
        /// </summary>
        static readonly string[] GateOlympus = { "Athena", "Perseus", "Achilles", "Odysseus" };
        static readonly string[] GateHades = { "Thanatos", "Charon", "Hypnos", "Nyx" };

        static readonly ProfilerMarker MkStep = new ProfilerMarker("HtgGame.Step"),
            MkReact = new ProfilerMarker("HtgGame.React"), MkEvents = new ProfilerMarker("HtgGame.EventsToView");

        /// <summary>
        /// Raised with each drained batch from Update and from PreviewSkill, always inside Safe, so
        /// a throwing listener is logged rather than breaking the frame.
        /// </summary>
        public event Action<IReadOnlyList<ArenaEvent>> Events;
        [Tooltip("Tests: idle pause after this many minutes instead of the setting (0 or less = use the setting).")]
        public float idleMinutesOverride = -1f;
        public static void Assemble(GameObject game)
        {
            game.AddComponent<HtgGame>();
            game.AddComponent<HtgActions>();   // extension actions route to this same instance
            game.AddComponent<ArenaView>();
            game.AddComponent<HtgHud>();
            game.AddComponent<GuideOverlay>();
            game.AddComponent<TierShows>();
            game.AddComponent<HtgAudio>();
            game.AddComponent<HtgEnvironment>();
        }

        void Awake() => I = this;
        void Start() => Init();

        /// <summary>
        /// Runs once: the _host guard makes repeat calls return at once, so the levers below can
        /// call it even before Start. Without a host the component disables itself and Game stays
        /// null, so every lever then returns early.
        /// </summary>
        void Init()
        {
            if (_host != null) return;
            var cam = Camera.main;   // the orbit rig
            if (cam != null && cam.GetComponent<CameraRig>() == null) cam.gameObject.AddComponent<CameraRig>();
            _host = KitHost.I;
            if (_host == null) { Debug.LogError("[HoldTheGate] no KitHost in the scene"); enabled = false; return; }
            _host.ScoreGifts = false;   // points are damage; the gift board counts gifts
            if (GetComponent<HtgQuality>() == null) gameObject.AddComponent<HtgQuality>();
            _host.UseServerGiftRows = false;
            _host.OnGift += HandleGift;
            _host.OnFree += HandleFree;
            _host.Settings.Changed += OnSetting;

            // A snapshot of every schema key's raw value; MatchConfig and FreeConfig read what
            // they need from it.
            var s = SettingsDict();
            Config = MatchConfig.From(s);
            Free = FreeConfig.From(s);
            Gifts = GiftMap.FromJson(_host.Settings.Get<string>("gifts.map"));
            Roster = HoldTheGate.Roster.FromJson(_host.Settings.Get<string>("roster.stats"));
            // Seed order: SeedOverride, then the host's virtualSeed, then the tick count, where
            // zero means unset at each step.
            Game = new ArenaGame(Config, Roster, Gifts, Free,
                new Rng(SeedOverride != 0 ? SeedOverride
                        : (_host.virtualSeed != 0 ? _host.virtualSeed : (uint)Environment.TickCount)));
            // The kit's room pages. The kit's own join toasts are off: the game batches its own.
            if (KitUi.I != null)
            {
                KitUi.I.Hud.JoinToasts = false;
                GiftsPage = GiftsPage.Install(this, _host, KitUi.I.Settings);
                CharactersPage = CharactersPage.Install(this, _host, KitUi.I.Settings);
            }
        }

        void OnDestroy()
        {
            if (_host != null)
            {
                _host.OnGift -= HandleGift;
                _host.OnFree -= HandleFree;
                if (_host.Settings != null) _host.Settings.Changed -= OnSetting;
            }
            if (FxDirector.I != null && _placement != null && FxDirector.I.Placement == _placement) FxDirector.I.Placement = null;
            GiftsPage?.Dispose();
            CharactersPage?.Dispose();
            if (I == this) I = null;
        }

        Dictionary<string, object> SettingsDict()
        {
            var d = new Dictionary<string, object>();
            foreach (var def in _host.Schema.Defs) d[def.Key] = _host.Settings.GetRaw(def.Key);
            return d;
        }

        /// <summary>
        /// Gift rows and viewer settings apply at once. Roster changes apply at once only while
        /// Waiting. Anything else, including a roster change mid-match, applies now only during
        /// Intermission; otherwise it waits for ApplyRoundSettings at the next round end, start or
        /// reset.
        /// </summary>
        void OnSetting(string key)
        {
            if (Game == null) return;
            if (key == "gifts.map")
            {
                // The rows are swapped into the existing GiftMap, so the instance that was passed
                // to ArenaGame is kept.
                Gifts.Rows = GiftMap.FromJson(_host.Settings.Get<string>(key)).Rows;
                return;
            }
            if (_host.Schema.Find(key)?.Group == "viewers")
            {
                Free.CopyFrom(FreeConfig.From(SettingsDict()));
                return;
            }
            if (key == "roster.stats" && Match != null && Match.Phase == MatchPhase.Waiting)
            {
                Roster.CopyFrom(HoldTheGate.Roster.FromJson(_host.Settings.Get<string>(key)));
                return;
            }
            if (Match != null && Match.Phase == MatchPhase.Intermission) ApplyRoundSettings();
        }

        /// <summary>
        /// Called on RoundEnded, StartOrRestart and ResetMatch, so config and roster edits reach the
        /// game only between rounds.
        /// </summary>
        void ApplyRoundSettings()
        {
            // Round and match length apply from the next round.
            Config.CopyFrom(MatchConfig.From(SettingsDict()));
            Roster.CopyFrom(HoldTheGate.Roster.FromJson(_host.Settings.Get<string>("roster.stats")));
        }

        // --- the director's levers ---

        /// <summary>Field one fighter per tier for both teams, through the live path: synthetic events carrying the
        /// real rows, give+test, so the roster draw, team pick, queue and presence all apply as written. Without a
        /// mapped row the fighter is summoned directly.</summary>
        public void GateStart()
        {
            // Only a missing or Waiting match gets past here; any other phase, including Over or
            // paused, leaves GateStart doing nothing.
            if (Started) return;
            StartOrRestart();   // idle, finished or paused: the gate round begins
            if (Game == null)
            {
                return;
            }
            if (Match.Phase == MatchPhase.Intermission)
            {
                // Stepping by the time left plus a small margin ends the intermission before the
                // gate fighters are routed.
                Game.Step(Match.PhaseLeft + 0.001);  // skip past the intermission
            }
            for (int lv = GateLevels; lv >= 1; lv--)   // highest tier first
            {
                Side[] sides = { Side.Olympus, Side.Hades };
                foreach (Side side in sides)
                {
                    GiftMap.Row row = Gifts.Rows.Find(r => r.Side == side && r.Level == lv);
                    // For example, Hades at level 3 gives "gate-hades-3", so each side and level
                    // is its own viewer.
                    string gateUser = "gate-" + (side == Side.Hades ? "hades-" : "olympus-") + lv;  // viewer-shaped, distinct
                    if (row == null)
                    {
                        Game.Summon(side, lv, 1);
                        continue;
                    }
                    // Routed through the host rather than called directly, so HandleGift and the
                    // placement callback see it like any live gift. IsTest keeps Touch from
                    // resetting idle time.
                    _host.Route(new LiveEvent
                    {
                        Type = LiveEventType.Gift, UserId = gateUser, UniqueId = gateUser,
                        Nickname = (side == Side.Hades ? GateHades : GateOlympus)[(lv - 1) % GateLevels],
                        GiftName = row.Gift, Diamonds = TierTable.Default.MinOf(lv), RepeatCount = 1,
                        IsTest = true, Seq = -1
                    });
                }
            }
        }

        /// <summary>A preview battle apart from the match: one fighter of the asked side, until the preview time
        /// ends or a round begins.</summary>
        public Match PreviewMatch { get; private set; }
        /// <summary>
        /// The preview, while one exists, takes priority over the real match for display.
        /// </summary>
        public Match ViewMatch => PreviewMatch ?? Match;

        /// <summary>One SPACE: start, resume, or restart a finished match.</summary>
        public bool PressSpace()
        {
            // A focused text field blocks the key, so typing a space into a field never starts a
            // round.
            if (Game == null || Hotkeys.TextFieldFocused()) return false;
            // Waiting, paused and finished matches get through; only an unpaused round in play
            // returns false.
            if (Started && !Paused && Match.Phase != MatchPhase.Over) return false;   // a round in play: nothing
            StartOrRestart();
            return true;
        }

        /// <summary>
        /// Ends any preview, then either resumes a paused match or, unless a round is already in
        /// play, reapplies settings, resets the game, opens a new host match, clears damage totals,
        /// cast context and hint memory, and starts the match.
        /// </summary>
        public void StartOrRestart()
        {
            Init();
            if (Game == null) return;
            EndPreview();
            if (Paused) { SetPaused(false); return; }
            if (Started && Match.Phase != MatchPhase.Over) return;
            ApplyRoundSettings();
            // Past the earlier return, Started here means Over; a first match from Waiting skips
            // the reset.
            if (Started) Game.Reset();
            _host.NewMatch();
            _damage.Clear(); _ctxOwner = null; _hinted.Clear();
            IdleSeconds = 0;
            Match.Start();   // intermission comes first
        }

        public bool CanPreview => Game != null && !Paused && (Match.Phase == MatchPhase.Waiting || Match.Phase == MatchPhase.Intermission);

        public bool PreviewSkill(Side side, int level)
        {
            if (!CanPreview || side == Side.None) return false;
            // A separate Match with a default config and a fixed seed of 7, so the same preview
            // plays the same way and the real match is untouched. The roster is read fresh from
            // settings.
            PreviewMatch = new Match(new MatchConfig(), HoldTheGate.Roster.FromJson(_host.Settings.Get<string>("roster.stats")), new Rng(7));
            _previewEnds = Time.unscaledTime + PreviewSeconds;
            // A negative spawn result means nothing was fielded, so the preview is dropped and
            // false is returned.
            if (PreviewMatch.Arena.Spawn(side, level, AutoOwner) < 0) { PreviewMatch = null; return false; }
            // Update drains only the real game, so the spawn events are sent out here.
            var ev = PreviewMatch.Drain();
            Safe(() => Events?.Invoke(ev));
            return true;
        }

        public void EndPreview() => PreviewMatch = null;

        /// <summary>The outcome test's button: sends a gift of the given name through the gift path as the
        /// streamer's test.</summary>
        public void SendTestGift(string giftName)
        {
            // Diamonds come from the catalog's coin value, or 1 when the name is not in the
            // catalog; the viewer is null.
            GiftInfo gift = GiftCatalog.Default.Find(giftName);
            HandleGift(new LiveEvent { Type = LiveEventType.Gift, UserId = TestOwner, UniqueId = TestOwner,
                                      Nickname = _host.T("name.test"), GiftName = giftName, Diamonds = gift != null ? gift.Coins : 1, RepeatCount = 1,
                                      IsTest = true, Seq = -1 }, null);
        }

        /// <summary>Adds idle time; the round pauses once the idle limit is reached.</summary>
        public void AddIdleTime(float seconds)
        {
            // Negative amounts add nothing.
            IdleSeconds += Mathf.Max(0, seconds);
            CheckIdle();
        }

        /// <summary>Whether the streamer paused, rather than the idle pause.</summary>
        public bool PausedByStreamer { get; private set; }
        /// <summary>
        /// Returns false when there is no match or it is Over. Resuming goes through SetPaused,
        /// which also clears PausedByStreamer and idle time.
        /// </summary>
        public bool TogglePause()
        {
            Init();
            if (Game == null || !Started || Match.Phase == MatchPhase.Over) return false;
            if (Paused) { SetPaused(false); return true; }
            PausedByStreamer = true;
            SetPaused(true);
            return true;
        }

        /// <summary>
        /// Unlike StartOrRestart, this does not call Match.Start and keeps the hint memory, so the
        /// match stays in whatever phase Game.Reset leaves it.
        /// </summary>
        public bool ResetMatch()
        {
            Init();
            if (Game == null || !Started) return false;
            EndPreview();
            SetPaused(false);
            ApplyRoundSettings();
            Game.Reset();
            _host.NewMatch();
            _damage.Clear(); _ctxOwner = null;
            IdleSeconds = 0;
            return true;
        }

        public bool Summon(Side side, int level)
        {
            Init();
            if (Game == null || side == Side.None) return false;
            Game.Summon(side, level, 1);
            return true;
        }

        /// <summary>
        /// Resuming zeroes idle time, so the idle check does not pause again on the next frame.
        /// </summary>
        void SetPaused(bool on)
        {
            Paused = on;
            if (!on) PausedByStreamer = false;
            Match?.Pause(on);
            if (!on) IdleSeconds = 0;
        }

        void CheckIdle()
        {
            if (!Started || Paused || Match.Phase == MatchPhase.Over) return;
            // A positive override wins; otherwise the setting, never below 1 minute. A setting of
            // 0 therefore pauses after 60 seconds without a real viewer.
            float minutes = idleMinutesOverride > 0 ? idleMinutesOverride : Mathf.Max(1, _host.Settings.Get<int>("idlePauseMinutes"));
            if (IdleSeconds >= minutes * 60f) SetPaused(true);
        }

        /// <summary>
        /// The FxDirector values are reasserted every frame, so a director created after Init still
        /// gets them. Both flushes run before the Started check, so a waiting toast goes out once
        /// its window passes even with no new chat.
        /// </summary>
        void Update()
        {
            if (_host == null || Game == null) return;
            if (FxDirector.I != null)
            {
                if (FxDirector.I.calloutMinTier != CalloutMinTier) FxDirector.I.calloutMinTier = CalloutMinTier;
                if (FxDirector.I.Placement == null) FxDirector.I.Placement = _placement ?? (_placement = GiftSpot);
            }
            if (PreviewMatch != null && (!CanPreview || Time.unscaledTime >= _previewEnds)) EndPreview();
            FlushHint();
            FlushJoin();
            if (!Started) return;
            // Idle time uses unscaled time and is not counted for an Over match, while the step
            // below uses scaled deltaTime.
            if (Match.Phase != MatchPhase.Over) { IdleSeconds += Time.unscaledDeltaTime; CheckIdle(); }

            using (MkStep.Auto()) Game.Step(Time.deltaTime);
            // A wrong-team gift's clear never reaches the HUD as a side event: deliver it as a toast.
            foreach (var (user, r) in Game.DrainApplied()) if (r.Fielded == 0) Safe(() => FindHud()?.Outcome(user, r));
            var ev = Game.Drain();
            // An empty batch reaches neither React nor Events.
            if (ev.Count == 0) return;

            using (MkReact.Auto()) foreach (var e in ev) React(e);
            using (MkEvents.Auto()) Safe(() => Events?.Invoke(ev));   // everything below is best effort
        }

        /// <summary>
        /// Test events and bots never count as activity. Real activity zeroes idle time and lifts
        /// only an idle pause; a streamer's pause stays.
        /// </summary>
        void Touch(LiveEvent e, Viewer v)
        {
            if (e == null || e.IsTest || v is { IsBot: true }) return;  // bots cannot un-pause anything
            IdleSeconds = 0;
            if (Paused && !PausedByStreamer) SetPaused(false);
        }

        /// <summary>Resolve a gift once per arriving event, whichever subsystem asks first.</summary>
        LiveEvent _resolvedEv;
        GiftResult _resolved;

        /// <summary>
        /// Only the most recent event object is cached, compared by reference, so the first
        /// subsystem to ask runs Game.Gift and a second asker for the same event gets the same
        /// result. Touch runs before the Game check, and nothing is cached while Game is null.
        /// </summary>
        public GiftResult Resolve(LiveEvent e, Viewer v)
        {
            if (e == null) return null;
            if (ReferenceEquals(e, _resolvedEv)) return _resolved;
            Touch(e, v);
            if (Game == null) return null;
            // A bot's gifts resolve without a gift name, so they map to no row.
            LiveEvent ev = v is { IsBot: true } ? Unmapped(e) : e;
            _resolvedEv = e;
            _resolved = Game.Gift(ev);
            return _resolved;
        }

        void HandleGift(LiveEvent e, Viewer v) => Resolve(e, v);

        /// <summary>
        /// A copy with an empty gift name and zero gift id that keeps the diamonds, repeat count
        /// and identity fields.
        /// </summary>
        static LiveEvent Unmapped(LiveEvent e) => new LiveEvent
        {
            Type = e.Type, Seq = e.Seq, UserId = e.UserId, UniqueId = e.UniqueId, Nickname = e.Nickname,
            AvatarUrl = e.AvatarUrl, IsTest = e.IsTest, GiftName = "", GiftId = 0, Diamonds = e.Diamonds, RepeatCount = e.RepeatCount
        };

        /// <summary>
        /// Chat hints run before Game.Free, and the side is read before it too, so a chat that
        /// moves a viewer from no side to a side counts as a join. Bots and a null viewer never
        /// produce a join toast.
        /// </summary>
        void HandleFree(LiveEvent e, Viewer v)
        {
            Touch(e, v);
            if (Game == null || e == null) return;
            if (e.Type == LiveEventType.Chat) ChatHint(e, v);
            string user = !string.IsNullOrEmpty(e.UserId) ? e.UserId : e.UniqueId;
            Side was = user != null ? Game.SideOf(user) : Side.None;
            Game.Free(e);
            if (e.Type == LiveEventType.Chat && user != null && was == Side.None && v is { IsBot: false })
            {
                Side now = Game.SideOf(user);
                if (now != Side.None)
                {
                    // Joins are batched: one toast per window, naming the latest and counting the others.
                    _joinPending++;
                    _joinName = v.Display;
                    _joinSide = now;
                    _joinViewer = v;
                    FlushJoin();
                }
            }
        }

        /// <summary>The flood's window: joins inside a few seconds are one toast, with the earlier ones as a count.</summary>
        void FlushJoin()
        {
            // The first join always passes because _joinAt starts at negative infinity. For
            // example, if three more viewers join within 4 seconds of that toast, one toast
            // follows that names the last of them, counts the other 2, and uses the last joiner's
            // side.
            if (_joinPending <= 0 || Time.unscaledTime - _joinAt < JoinEvery) return;
            string side = _host.T(_joinSide == Side.Hades ? "side.hades" : "side.olympus");
            string text = _joinPending == 1 ? _host.T("toast.joinedSide", KitText.NoUrl(_joinName), side)
                                            : _host.T("toast.joinedMany", KitText.NoUrl(_joinName), _joinPending - 1);
            _joinAt = Time.unscaledTime; _joinPending = 0;
            if (KitUi.I != null) KitUi.I.Hud.Toast(text, _joinViewer, _joinSide == Side.Hades ? "htg-toast--hades" : "htg-toast--olympus", ToastPriority.Normal);
            else ReactionProbe.Report("game", "join " + text);
            _joinViewer = null;
        }

        float _joinAt = float.NegativeInfinity;
        int _joinPending;
        string _joinName;
        Side _joinSide;
        Viewer _joinViewer;

        /// <summary>A viewer without a side who chats anything but a pick is nudged once,
        /// at most one toast per window with the rest counted.</summary>
        readonly HashSet<string> _hinted = new HashSet<string>();
        float _hintAt = float.NegativeInfinity;
        int _hintPending;
        string _hintName;
        string _hintText;
        Viewer _hintViewer;

        /// <summary>
        /// Picks "1" and "2", viewers who already have a side, and users hinted before this match
        /// are skipped. _hinted is cleared at each start and match end, or wholesale past 5000
        /// entries. The quoted chat is cut to 40 characters plus an ellipsis.
        /// </summary>
        void ChatHint(LiveEvent e, Viewer v)
        {
            if (v == null || v.IsBot) return;
            string user = !string.IsNullOrEmpty(e.UserId) ? e.UserId : e.UniqueId;
            string text = (e.Comment ?? "").Trim();
            if (user == null || text == "1" || text == "2" || Game.SideOf(user) != Side.None) return;
            if (!_hinted.Add(user)) return;
            if (_hinted.Count > 5000) _hinted.Clear();
            _hintPending++; _hintName = v.Display; _hintViewer = v;
            _hintText = text.Length > 40 ? text.Substring(0, 40) + "…" : text;
            FlushHint();
        }

        void FlushHint()
        {
            // Works like FlushJoin, with a 10-second window and the latest viewer's chat quoted
            // when only one is pending.
            if (_hintPending <= 0 || Time.unscaledTime - _hintAt < ChatHintEvery) return;
            string text = _hintPending == 1
                ? _host.T("toast.pickSide", KitText.NoUrl(_hintName), KitText.NoUrl(_hintText))
                : _host.T("toast.pickSideMany", KitText.NoUrl(_hintName), _hintPending - 1);
            _hintAt = Time.unscaledTime; _hintPending = 0;
            if (KitUi.I != null) KitUi.I.Hud.Toast(text, _hintViewer, null, ToastPriority.Normal); else ReactionProbe.Report("game", "hint " + text);
            _hintViewer = null;
        }

        // --- reactions ---

        public const float ChatHintEvery = 10f;

        HtgHud FindHud()
        {
            // Looks on this object first, then anywhere in the scene, and caches the first one
            // found.
            if (_hud == null) _hud = GetComponent<HtgHud>() ?? UnityEngine.Object.FindAnyObjectByType<HtgHud>();
            return _hud;
        }

        // When the kit's banner card last showed for each viewer's gift.
        readonly Dictionary<string, float> _kitCardAt = new Dictionary<string, float>();
        float _lastCardAt = float.NegativeInfinity;
        public const float KitCardSeconds = 4.5f;

        public const int CalloutMinTier = 8;

        /// <summary>Whether a gift's kit card is showing for this viewer right now.</summary>
        public bool KitCardShowing(string owner) => owner != null && _kitCardAt.TryGetValue(owner, out float at) && Time.unscaledTime - at < KitCardSeconds;

        /// <summary>
        /// Tier below 6 never shows a card, tier 7 or above always does, and tier 6 shows only when
        /// no banner is visible and more than 0.25 s have passed since the last card. A true result
        /// also records the time, so calling this has an effect.
        /// </summary>
        bool KitCardWillShowNow(int tier)
        {
            if (tier < 6) return false;   // mirrors FxDirector's banner floor
            var fx = FxDirector.I;
            bool shows = tier >= 7 || (fx != null && !fx.BannerVisible && Time.unscaledTime - _lastCardAt > 0.25f);
            if (shows) _lastCardAt = Time.unscaledTime;
            return shows;
        }

        /// <summary>Where a gift's effects play: at the fighter it fielded, else near its side's end of the field.</summary>
        Vector3 GiftSpot(LiveEvent e, Viewer v)
        {
            string user = e == null ? null : !string.IsNullOrEmpty(e.UserId) ? e.UserId : !string.IsNullOrEmpty(e.UniqueId) ? e.UniqueId : null;
            if (e != null && user != null && KitCardWillShowNow(TierTable.Default.TierOf(e.TotalDiamonds)))
            {
                _kitCardAt[user] = Time.unscaledTime;
                // Past 500 entries the whole map is cleared rather than trimmed.
                if (_kitCardAt.Count > 500) _kitCardAt.Clear();
            }
            GiftResult r = Resolve(e, v);
            if (r != null && !r.Queued && r.Fielded > 0 && user != null && Match != null)
            {
                Fighter mine = null;
                foreach (Fighter f in Match.Arena.Fighters)
                    if (f.Alive && f.Owner == user && f.Level == r.Level && (mine == null || f.Id > mine.Id)) mine = f;
                if (mine != null) return ArenaView.ToWorld(mine.X, mine.Z);  // the fighter that took the field
            }
            // Side falls back from the gift result, to the gift map's row for the name, to the
            // viewer's current side. Hades lands at x between 24 and 28, Olympus between -28 and
            // -24, no side near 0, with z within ±6.
            Side side = r != null && r.Side != Side.None ? r.Side : Gifts?.Match(e?.GiftName)?.Side ?? Side.None;
            if (side == Side.None && Game != null && user != null) side = Game.SideOf(user);
            float x = side == Side.Hades ? 26f : side == Side.Olympus ? -26f : 0f;
            return ArenaView.ToWorld(x + UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-6f, 6f));
        }

        /// <summary>
        /// _ctxOwner holds who is casting: Skill and Attack set it, and Strike clears it, so
        /// damage events between them score for that viewer. Citadel hits and blessings carry their own
        /// owner.
        /// </summary>
        void React(ArenaEvent e)
        {
            switch (e.Type)
            {
                case ArenaEventType.Spawned:
                    if (e.Owner != null && e.Owner != AutoOwner)
                        ReactionProbe.Report("game", $"summon {e.Side} L{e.Level} {Name(e.Owner)}");
                    break;
                case ArenaEventType.Skill:
                case ArenaEventType.Attack:
                    _ctxOwner = e.Owner == AutoOwner ? null : e.Owner;
                    break;
                case ArenaEventType.Strike:
                    _ctxOwner = null;
                    if (e.Kind == "bolt") ReactionProbe.Report("game", "bolt " + e.Side);
                    break;
                case ArenaEventType.Hit:
                    if (e.Kind != "dot") Score(_ctxOwner, e.Amount);   // arena-owned DoT is every living enemy at once: nobody's score
                    break;
                case ArenaEventType.CitadelHit:
                    if (e.Owner != AutoOwner) Score(e.Owner, e.Amount);
                    break;
                case ArenaEventType.Healed:
                    if (e.Amount > 0) ReactionProbe.Report("game", "citadel healed " + e.Side);
                    break;
                case ArenaEventType.Empowered:
                    if (e.Kind == "bless") Score(e.Owner, e.Amount);
                    break;
                case ArenaEventType.RoundEnded:
                    // The winning side maps to 1 for Olympus, 2 for Hades and 0 otherwise.
                    _host.EndRound(e.Side == Side.Olympus ? 1 : e.Side == Side.Hades ? 2 : 0);
                    _damage.Clear(); _hinted.Clear();
                    ApplyRoundSettings();
                    break;
            }
        }

        string Name(string owner)
        {
            Viewer v = _host.Viewers.Get(owner);
            return v != null ? v.Display : owner;
        }

        /// <summary>
        /// Running damage per owner for the current match; it keeps fractions so whole points can
        /// be paid out as they accrue.
        /// </summary>
        readonly Dictionary<string, double> _damage = new Dictionary<string, double>();

        /// <summary>
        /// Points are damage: each whole point dealt is one point on the board for the viewer who owns it.
        /// Fractions carry over to the next hit within the match.
        /// </summary>
        void Score(string owner, double amount)
        {
            // Already holds per-hit rules: empty owner, test owner and zero or negative amounts
            // add nothing.
            if (string.IsNullOrEmpty(owner) || owner == TestOwner || amount <= 0) return;
            _damage.TryGetValue(owner, out double had);
            double total = had + amount;
            _damage[owner] = total;
            // Pays the whole points crossed by this hit: had 2.6 plus 0.7 gives 3.3, and floor 3
            // minus floor 2 is 1 point. Had 0.4 plus 0.3 gives 0.7, which is 0 points but is kept.
            long pts = (long)Math.Floor(total) - (long)Math.Floor(had);
            if (pts <= 0) return;
            Viewer v = _host.Viewers.Get(owner);
            // An owner not found among the viewers still accrues damage, but no points reach the
            // board.
            if (v != null) _host.Board.Add(v, pts);
        }

        /// <summary>
        /// Runs best-effort callbacks: any exception is logged and swallowed.
        /// </summary>
        static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
    }
}
