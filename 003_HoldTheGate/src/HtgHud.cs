/*
 * Builds and drives a UI Toolkit overlay for a two-side match. It shows a top bar with both sides'
 * health, the score, the round and the clock, plus per-side leaderboards, favor meters and gift
 * tables, a banner, a prompt, a skill callout and a free-camera key hint. The tree is built once
 * by Build, which every public reader and Refresh call first, and is inserted under the kit's HUD
 * root; Build also hooks the kit's gift toast and end-screen winner text and turns off the kit's
 * own boards. Each frame Update runs timers and layout work, then, with autoBind, follows
 * HtgGame.I, subscribes to its event batches for banners, and refreshes the readouts. Most writes
 * compare against cached last-shown values, which OnLang resets so a language or binding change
 * rewrites every string, while boards refresh on a quarter-second timer and gift tables only when
 * marked dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// <para>The match HUD: score and phase in the top bar, a side banner over the board, and a
    /// gold prompt when nothing is running. Owns its own tree under the kit HUD layer, and every
    /// string comes from the host's translations.</para>
    /// <para>Player and gift names go through <see cref="KitText.NoUrl"/> before they are shown.</para>
    /// </summary>
    public sealed class HtgHud : MonoBehaviour
    {
        /// <summary>How long the banner stays before hiding.</summary>
        public const float BannerSeconds = 2.2f;

        /// <summary>How often to refresh the boards: they only change on a gift, so rebuilding
        /// them every frame is wasted work.</summary>
        public const float BoardRefresh = 0.25f;
        /// <summary>
        /// Visible leaderboard rows per side: five in landscape, three in portrait. Five row
        /// elements are built either way and the extras stay hidden.
        /// </summary>
        public const int BoardRowsWide = 5, BoardRowsTall = 3;

        /// <summary>Portrait: at most two toasts in the column, one while the prompt is showing.</summary>
        public const int PortraitMaxToasts = 2, PortraitMaxToastsWithPrompt = 1;

        /// <summary>Gift level from which a gift counts as big.</summary>
        public const int BigGiftLevel = 5;

        /// <summary>Gift icons per gift-table line, the rest counted.</summary>
        public const int GiftIconsPerRow = 3;

        /// <summary>The brand the in-game mark carries.</summary>
        public const string BrandName = "BelreLio";
        /// <summary>
        /// Loaded through Resources in Build; when the texture is absent the mark element stays
        /// empty and only BrandName shows.
        /// </summary>
        public const string BrandMarkPath = "Game/Brand/belrelio-mark";

        /// <summary>
        /// Seconds over which the free-camera hint fades: its opacity is the time left in the
        /// window divided by this, so it stays fully opaque until the last 0.4 seconds.
        /// </summary>
        const float HintFade = 0.4f;

        // Top-bar readouts and the prompt.
        public VisualElement Root, TopBar, Prompt, Brand;
        /// <summary>
        /// Built in Build and left null until a UI layer exists; Root being null is what the
        /// methods check to know the tree is not built yet.
        /// </summary>
        public Label Score, RoundText, Timer, Banner, PromptText;

        // One line at the bottom while the camera is free, listing its key bindings. Shown
        // for a few seconds when the free camera opens or the rig posts a new hint.
        public Label FreeHint;
        public bool FreeHintVisible => FreeHint != null && FreeHint.Shown();
        /// <summary>
        /// Time of the last hint text write; -10 lets the first check pass at once, since the text
        /// is rewritten at most every half second.
        /// </summary>
        float _hintAt = -10f;
        /// <summary>
        /// Last HintStamp seen from the camera rig; a different stamp restarts the display window.
        /// </summary>
        int _hintStamp = -1;
        /// <summary>
        /// Unscaled time the current hint window opened; reset when the free camera toggles or a
        /// new stamp arrives.
        /// </summary>
        float _hintStart;
        /// <summary>
        /// _hintOn tracks whether the rig was in free mode last frame, _hintShown whether the label
        /// is showing, so Show is called only on a change.
        /// </summary>
        bool _hintOn, _hintShown;
        /// <summary>
        /// Length of the hint window in seconds, fade included.
        /// </summary>
        public float freeHintSeconds = 6f;

        // The skill callout at a gift combo's moment: the fighter's name plus the skill,
        // dropped in big over the board, then gone. `HideSkillTitle` clears it early.
        public Label SkillTitle;

        /// <summary>How long the callout of a landed combo stays; level 7 gets a beat longer.</summary>
        public const float SkillTitleSeconds = 1.9f;
        public const float SkillTitleSecondsL7 = 2.6f;
        /// <summary>
        /// The callout falls in from 18 pixels above over this time, easing out quadratically.
        /// </summary>
        public const float SkillTitleDropSeconds = 0.22f;
        /// <summary>
        /// _titleLeft counts down to zero and then hides the callout; _titleAge counts up from the
        /// last ShowSkillTitle and drives the drop, the fade-in and the 1.2-second window in which
        /// a higher-level callout cannot be replaced.
        /// </summary>
        float _titleLeft, _titleLife, _titleAge;
        /// <summary>
        /// Clamped level of the callout on screen, compared by the next ShowSkillTitle call.
        /// </summary>
        int _titleLevel;
        /// <summary>
        /// Seconds left on the banner; Update hides it when this crosses zero.
        /// </summary>
        float _bannerLeft;

        /// <summary>
        /// Set to the most recently built HUD in Build, and cleared in OnDestroy only if it still
        /// points at this instance.
        /// </summary>
        public static HtgHud Current { get; private set; }

        /// <summary>Refreshes at <see cref="BoardRefresh"/> only: boards cost work per rebuild.</summary>
        float _boardT;
        /// <summary>
        /// Phase the timer text was last written for, so a phase change with the same number still
        /// updates the wait style.
        /// </summary>
        MatchPhase _clockPhase;
        /// <summary>
        /// Orientation seen last frame; a change triggers the board, gift-table and favor-meter
        /// relayout in Update.
        /// </summary>
        bool _portrait;

        /// <summary>
        /// Whether the top bar is showing, so TopBar.Show runs only when the match starts or stops.
        /// </summary>
        bool _wasOn;

        /// <summary>
        /// Whether the prompt is showing, compared so Prompt.Show is called only on a change.
        /// </summary>
        bool _promptShown;

        /// <summary>Follow <see cref="HtgGame.I"/> from <see cref="Update"/>.</summary>
        [Tooltip("Follow HtgGame.I by itself (tests may drive Refresh by hand).")]
        public bool autoBind = true;

        /// <summary>
        /// Last-written values, where -1 means nothing written yet. The clock uses int.MinValue
        /// instead, because -1 is a real clock value meaning an empty timer.
        /// </summary>
        int _scoreO = -1, _scoreH = -1, _round = -1, _bestOf = -1, _clock = int.MinValue,
            _promptKey = -1;

        /// <summary>
        /// Captured in Build; either may be null, and most methods return early or fall back when
        /// they are.
        /// </summary>
        KitHost _host;
        KitUi _ui;

        /// <summary>
        /// Profiler scope around each batch of arena events handled in OnEvents.
        /// </summary>
        static readonly ProfilerMarker MkEv = new ProfilerMarker("HtgHud.Events");
        /// <summary>
        /// Indexed by fighter level; callers clamp to 1-7, so slot 0 is never read.
        /// </summary>
        static readonly string[] Numerals = { "", "I", "II", "III", "IV", "V", "VI", "VII" };

        /// <summary>
        /// Indexed by (int)Side. Loops over slots 1 and 2 rely on the two teams' enum values
        /// filling those slots; the remaining slot stays null.
        /// </summary>
        readonly SideUi[] _side = new SideUi[3];
        /// <summary>
        /// Scratch list reused for each side in RefreshBoards, so the quarter-second rebuild
        /// allocates no new list.
        /// </summary>
        readonly List<(Viewer v, long pts)> _sideTop = new List<(Viewer, long)>();

        // Per-side elements: nameplate and health bar, board, favor meter and gift table.

        sealed class SideUi
        {
            public Side Side;
            public VisualElement Block, Bar, Fill, Board, BoardRows, Favor, FavorFill,
                Gifts, GiftRows;
            public Label Name, Pct, BoardTitle, BoardSub, FavorTitle, FavorValue,
                GiftsTitle;
            /// <summary>
            /// True while the side's favor buff runs; switching it swaps the meter's style and its
            /// text format.
            /// </summary>
            public bool FavorOn;
            public readonly List<BoardRow> Rows = new List<BoardRow>();
            /// <summary>
            /// Plain text of each gift-table row, in the same order as the GiftRows children, read
            /// back by GiftRowText.
            /// </summary>
            public readonly List<string> RowText = new List<string>();

            // Compare, then set: the bars are updated every frame, the elements only on a change.
            public int PctShown = -1, FavorLikes = -1, FavorSecs = -1,
                FavorPer = -1, FavorBuff = -1;
            /// <summary>
            /// Start at -1 so the first update always writes; FavorFill clamps the -1 to zero for
            /// readers.
            /// </summary>
            public float FillShown = -1f, FavorFillShown = -1f;
        }

        sealed class BoardRow
        {
            public VisualElement El;
            public Label Rank, Name, Pts;
            public AvatarView Avatar;
            /// <summary>
            /// User id currently drawn in this row. The name and avatar are only reset when it
            /// changes, and null forces a rewrite.
            /// </summary>
            public string User;
            /// <summary>
            /// Points last written; -1 forces the first write.
            /// </summary>
            public long ShownPts = -1;
        }

        HtgGame _game;
        bool _summaryClear;
        bool _giftsDirty = true;

        /// <summary>
        /// These accessors build the tree on demand through S and return null or zero for any side
        /// other than the two teams.
        /// </summary>
        public VisualElement Bar(Side s) => S(s)?.Bar;
        public Label SideLabel(Side s) => S(s)?.Name;
        public Label BarText(Side s) => S(s)?.Pct;
        public VisualElement Board(Side s) => S(s)?.Board;
        public VisualElement Favor(Side s) => S(s)?.Favor;
        public VisualElement GiftTable(Side s) => S(s)?.Gifts;

        /// <summary>
        /// Counts the rows currently shown, which RefreshBoards limits to the orientation's cap and
        /// to the number of ranked viewers on that side.
        /// </summary>
        public int BoardRows(Side s)
        {
            var u = S(s);
            if (u == null)
            {
                return 0;
            }
            int n = 0;
            foreach (var r in u.Rows)
            {
                if (r.El.Shown())
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Every visible row's name, in order, for tests.</summary>
        public List<string> BoardNames(Side s)
        {
            var n = new List<string>();
            var u = S(s);
            if (u == null)
            {
                return n;
            }
            foreach (var r in u.Rows)
            {
                if (r.El.Shown())
                {
                    n.Add(r.Name.text);
                }
            }
            return n;
        }

        /// <summary>
        /// Counts the rows RefreshGiftTables built, one per fighter level that has at least one
        /// mapped gift.
        /// </summary>
        public int GiftRows(Side s) => S(s)?.GiftRows.childCount ?? 0;
        /// <summary>
        /// Returns an empty string when the index is out of range or the side is not a team.
        /// </summary>
        public string GiftRowText(Side s, int i) =>
            S(s) is SideUi u && i >= 0 && i < u.RowText.Count ? u.RowText[i] : "";
        public float FavorFill(Side s) => Mathf.Max(0f, S(s)?.FavorFillShown ?? 0f);
        /// <summary>
        /// Maps a side to its panel set; Side.None and any other value give null.
        /// </summary>
        SideUi S(Side s)
        {
            // Readers may come before Start ran, so the tree is built on demand.
            Build();
            return s == Side.Olympus || s == Side.Hades ? _side[(int)s] : null;
        }

        /// <summary>
        /// Builds as soon as the component starts, though any earlier reader will already have done
        /// so.
        /// </summary>
        void Start()
        {
            Build();
        }

        /// <summary>
        /// Idempotent: returns at once when Root exists. When no layer is found it returns before
        /// creating Root, so later calls try again.
        /// </summary>
        void Build()
        {
            if (Root != null)
            {
                return;
            }

            _host = KitHost.I;
            _ui = KitUi.I;
            // Without the kit UI, the HUD attaches to the effects overlay layer instead.
            VisualElement layer = _ui != null ? _ui.Root : FxOverlay.Layer;
            if (layer == null)
            {
                Debug.LogWarning("[HoldTheGate] HUD needs KitUi");
                return;
            }

            // A missing style sheet still boots.
            var sheet = Resources.Load<StyleSheet>("Game/UI/htg");
            // The game's fonts on the kit's layers before anything is drawn. See HtgFonts.
            HtgFonts.Install(_ui != null ? _ui.Root : null);
            if (FxOverlay.Layer != null)
            {
                HtgFonts.Install(FxOverlay.Layer);
            }
            // pickingMode Ignore on the root and the panels lets pointer input pass through to
            // whatever is underneath.
            Root = KitText.E("htg-hud kit-layer", "htg-hud");
            Root.pickingMode = PickingMode.Ignore;
            if (sheet != null)
            {
                // On the kit root the sheet is inherited by every HUD element.
                if (_ui != null)
                {
                    // The check keeps a second HUD instance from adding the same sheet twice to
                    // the shared kit root.
                    if (!_ui.Root.styleSheets.Contains(sheet))
                    {
                        _ui.Root.styleSheets.Add(sheet);
                    }
                }
                else
                {
                    Root.styleSheets.Add(sheet);
                }
            }
            // Below the kit's HUD, so its toasts and summary draw over this one.
            int at = _ui != null ? layer.IndexOf(_ui.Hud.Root) : -1;
            // When no kit HUD root is found, index 1 is used, or 0 on an empty layer.
            layer.Insert(at >= 0 ? at : Mathf.Min(1, layer.childCount), Root);

            // The wide top bar first, so the side blocks and the centre group sit in its row.
            TopBar = Panel("htg-topbar", "htg-topbar");
            // Row that lays out side block, centre group and side block horizontally.
            var topRow = KitText.E("htg-topbar__row");

            // Panel sets are created here so that SideBlock and the Build methods can fill in
            // their elements.
            _side[(int)Side.Olympus] = new SideUi { Side = Side.Olympus };
            _side[(int)Side.Hades] = new SideUi { Side = Side.Hades };

            // Score / round / timer in the centre group.
            var centre = KitText.E("htg-centre");
            RoundText = KitText.L("", "htg-round");
            Score = KitText.L("", "htg-score");
            Timer = KitText.L("", "htg-timer");
            centre.Add(RoundText);
            centre.Add(Score);
            centre.Add(Timer);

            // Olympus on the left, Hades on the right, the centre group between them.
            topRow.Add(SideBlock(_side[(int)Side.Olympus]));
            topRow.Add(centre);
            topRow.Add(SideBlock(_side[(int)Side.Hades]));
            TopBar.Add(topRow);
            // The meander strip under the bar.
            TopBar.Add(new HtgMeander());
            Root.Add(TopBar);

            // Boards, favor meters and gift tables are added to Root after the top bar, in side
            // order; PlaceFavors later moves the favor meters by index relative to their boards.
            foreach (var u in new[] { _side[(int)Side.Olympus], _side[(int)Side.Hades] })
            {
                BuildBoard(u);
                BuildFavor(u);
                BuildGifts(u);
            }

            Banner = KitText.L("", "htg-banner");

            // Start/pause/result prompt.
            Prompt = Panel("htg-prompt");
            PromptText = KitText.L("");
            Prompt.Add(PromptText);

            SkillTitle = KitText.L("", "htg-skill-title");
            FreeHint = KitText.L("", "htg-freehint");
            FreeHint.pickingMode = PickingMode.Ignore;
            FreeHint.Show(false);

            Root.Add(Banner);
            Root.Add(SkillTitle);
            Root.Add(Prompt);
            Root.Add(FreeHint);
            // Current is published once the main elements exist, before the brand and the host
            // hooks.
            Current = this;

            // The brand mark; a missing texture leaves just the name.
            Brand = KitText.E("htg-brand", "htg-brand");
            Brand.pickingMode = PickingMode.Ignore;
            var mt = KitText.E("htg-brand__mark");
            mt.pickingMode = PickingMode.Ignore;
            var mk = Resources.Load<Texture2D>(BrandMarkPath);
            if (mk != null)
            {
                mt.style.backgroundImage = new StyleBackground(mk);
            }
            Brand.Add(mt);
            Brand.Add(KitText.L(BrandName, "htg-brand__name"));
            Root.Add(Brand);

            // These start hidden: Refresh shows the prompt and the top bar, Flash the banner and
            // ShowSkillTitle the callout.
            foreach (var ch in new[] { Banner, SkillTitle, Prompt, TopBar })
            {
                ch.pickingMode = PickingMode.Ignore;    // never catch a tap
                ch.Show(false);
            }

            // Side panels start hidden until the refreshes show them.
            foreach (var u in new[] { _side[1], _side[2] })
            {
                u.Board.Show(false);
                u.Favor.Show(false);
                u.Gifts.Show(false);
            }

            // Hooks on the host, all removed again in OnDestroy.
            if (_host != null)
            {
                // A language change and a key remap both rerun OnLang, since the prompt and hints
                // show translated text with key names in it.
                _host.Strings.Changed += OnLang;
                _host.Bindings.Changed += OnLang;

                _host.Settings.Changed += OnSetting;
                // At round end, OnSummary frames the kit's summary card.
                _host.OnRoundEnd += OnSummary;

                // This HUD draws its own boards: the kit's leaderboard and gift list stay off.
                foreach (var k in new[] { "hud.leaderboard.visible", "hud.giftList.visible" })
                {
                    // Each setting is written only if it is on, so an already-off value is not set
                    // again.
                    if (_host.Settings.Get<bool>(k))
                    {
                        _host.Settings.Set(k, false);
                    }
                }
            }

            if (_ui != null)
            {
                // Gift toasts speak in arena terms: who summoned what, for which side.
                _ui.Hud.GiftToast = GiftToast;

                // The end screen names the winning side.
                _ui.Hud.SummaryWinner = SummaryWinner;
                HtgTheme.StoneOn(_ui.Hud.Status);
            }

            // Fills every translated label now that the tree exists.
            OnLang();
        }

        /// <summary>
        /// Every panel carries the shared htg-panel class plus its own, and ignores picking.
        /// </summary>
        VisualElement Panel(string cls, string name = null)
        {
            var p = KitText.E("htg-panel " + cls, name);
            p.pickingMode = PickingMode.Ignore;
            return p;
        }

        /// <summary>Class modifier for a side.</summary>
        static string Mod(Side s) => s == Side.Hades ? "--hades" : "--olympus";

        // Nameplate + HP
        VisualElement SideBlock(SideUi u)
        {
            // Classes gain the side modifier, such as htg-side--hades, so the style sheet can
            // style each team separately.
            u.Block = KitText.E("htg-side htg-side" + Mod(u.Side));
            u.Name = KitText.L("", "htg-side__name");
            u.Bar = KitText.E("htg-hp htg-hp" + Mod(u.Side));
            u.Fill = KitText.E("htg-hp__fill");
            u.Pct = KitText.L("", "htg-hp__pct");
            u.Bar.Add(u.Fill);
            u.Bar.Add(u.Pct);
            u.Block.Add(u.Name);
            u.Block.Add(u.Bar);
            return u.Block;
        }

        // Gift leaderboard panel: header, meander, five rows.
        void BuildBoard(SideUi u)
        {
            u.Board = Panel("htg-board htg-board" + Mod(u.Side), "htg-board" + Mod(u.Side));
            var head = KitText.E("htg-head");
            u.BoardTitle = KitText.L("", "htg-title");
            u.BoardSub = KitText.L("", "htg-sub");
            head.Add(u.BoardTitle);
            head.Add(u.BoardSub);
            u.Board.Add(head);
            u.Board.Add(new HtgMeander());
            // Ranks 1-5: rank, avatar, name, points.
            u.BoardRows = KitText.E("htg-board__rows");
            u.Board.Add(u.BoardRows);
            // Five rows, the landscape maximum; only the first gets the htg-brow--1 class. The
            // rank text is fixed here and never rewritten.
            for (int i = 0; i < BoardRowsWide; i++)
            {
                var br = new BoardRow { El = KitText.E("htg-brow" + (i == 0 ? " htg-brow--1" : "")) };
                br.Rank = KitText.L((i + 1).ToString(CultureInfo.InvariantCulture), "htg-brow__rank");
                br.Avatar = new AvatarView(false);
                br.Name = KitText.L("", "htg-brow__name");
                br.Pts = KitText.L("", "htg-brow__pts");
                br.El.Add(br.Rank);
                br.El.Add(br.Avatar);
                br.El.Add(br.Name);
                br.El.Add(br.Pts);
                br.El.Show(false);
                u.BoardRows.Add(br.El);
                u.Rows.Add(br);
            }

            // Added straight to Root, not to the top bar.
            Root.Add(u.Board);
        }

        // Favor meter: title, value and a fill track.
        void BuildFavor(SideUi u)
        {
            // The element name repeats the side-specific class, so each side's meter can be found
            // by name.
            u.Favor = Panel("htg-favor htg-favor" + Mod(u.Side), "htg-favor" + Mod(u.Side));
            var head = KitText.E("htg-head");
            u.FavorTitle = KitText.L("", "htg-title htg-favor__title");
            u.FavorValue = KitText.L("", "htg-sub htg-favor__value");
            head.Add(u.FavorTitle);
            head.Add(u.FavorValue);
            var track = KitText.E("htg-favor__track");
            u.FavorFill = KitText.E("htg-favor__fill");
            track.Add(u.FavorFill);
            u.Favor.Add(head);
            u.Favor.Add(track);
            Root.Add(u.Favor);
        }

        // Gift table: which gifts summon which fighter for this side.
        void BuildGifts(SideUi u)
        {
            u.Gifts = Panel("htg-gifts htg-gifts" + Mod(u.Side), "htg-gifts" + Mod(u.Side));
            var head = KitText.E("htg-head");
            u.GiftsTitle = KitText.L("", "htg-title");
            head.Add(u.GiftsTitle);
            u.Gifts.Add(head);
            u.Gifts.Add(new HtgMeander());
            u.GiftRows = KitText.E("htg-gifts__rows");
            u.Gifts.Add(u.GiftRows);
            Root.Add(u.Gifts);
        }

        /// <summary>
        /// Follows HtgGame.I: when the instance changes, the event subscription moves from the old
        /// game to the new one.
        /// </summary>
        void Bind()
        {
            var g = HtgGame.I;
            if (g == _game)
            {
                return;
            }
            if (_game != null)
            {
                _game.Events -= OnEvents;
            }

            _game = g;
            if (_game != null)
            {
                _game.Events += OnEvents;
            }
            // A new game may carry a different gift table, so the tables are rebuilt on the next
            // frame.
            _giftsDirty = true;
        }

        void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }

            if (_game != null)
            {
                _game.Events -= OnEvents;
            }

            if (_host != null)
            {
                if (_host.Strings != null)
                {
                    _host.Strings.Changed -= OnLang;
                }

                if (_host.Bindings != null)
                {
                    _host.Bindings.Changed -= OnLang;
                }

                if (_host.Settings != null)
                {
                    _host.Settings.Changed -= OnSetting;
                }

                _host.OnRoundEnd -= OnSummary;
            }

            if (_ui != null && _ui.Hud != null)
            {
                // Clears the kit hooks only if they still point at this instance's methods, so
                // hooks set by another HUD stay in place.
                if (_ui.Hud.GiftToast == (Func<LiveEvent, Viewer, (string, string, bool)>)GiftToast)
                {
                    _ui.Hud.GiftToast = null;
                }

                if (_ui.Hud.SummaryWinner == SummaryWinner)
                {
                    _ui.Hud.SummaryWinner = null;
                }
            }

            // Detaches the whole tree, panels included.
            Root?.RemoveFromHierarchy();
        }

        /// <summary>
        /// Handles a batch of events from the game; skipped when the HUD is driven by hand
        /// (autoBind off) or has no bound game.
        /// </summary>
        void OnEvents(IReadOnlyList<ArenaEvent> events)
        {
            if (!autoBind || _game == null)
            {
                return;
            }
            using (MkEv.Auto())
            {
                foreach (var e in events)
                {
                    // Each event is passed with the current match, which React uses to skip
                    // round-end banners after a win.
                    React(e, _game.Match);
                }
            }
        }

        void OnSetting(string key)
        {
            // Only the gift map and the gift-list visibility affect the tables; other settings are
            // ignored.
            if (key == "gifts.map" || key == "giftListVisible")
            {
                _giftsDirty = true;
            }
        }

        /// <summary>
        /// Rewrites the static titles and resets every cache, so the next Refresh, RefreshFavor and
        /// RefreshBoards write all values again in the new language.
        /// </summary>
        void OnLang()
        {
            if (Root == null)
            {
                return;
            }
            // Every string on the panel is translated, and `Refresh` compares against what it
            // wrote: reset the caches so the next refresh rewrites everything.
            foreach (var u in new[] { _side[(int)Side.Olympus], _side[(int)Side.Hades] })
            {
                var n = Up(SideName(u.Side));
                u.Name.text = n;
                u.BoardTitle.text = n;

                u.BoardSub.text = Up(T("hud.leaderboard"));
                u.FavorTitle.text = Up(T("hud.favor"));

                u.GiftsTitle.text = Up(T("hud.giftTable"));

                // -1 never matches a real value, so each later comparison fails and the text is
                // written.
                u.PctShown = u.FavorLikes = u.FavorSecs = u.FavorPer = u.FavorBuff = -1;
                foreach (var r in u.Rows)
                {
                    // A null user forces the row's name and avatar to be redrawn.
                    r.User = null;
                    r.ShownPts = -1;
                }
            }

            // A prompt key of -1 differs from every key Refresh computes, including 0.
            _promptKey = _round = _bestOf = _scoreH = _scoreO = -1;
            _clock = int.MinValue;
            _giftsDirty = true;
        }

        /// <summary>
        /// Timers and layout work run even with autoBind off, so tests that drive Refresh by hand
        /// still get them; only the game-following part waits for a bound game.
        /// </summary>
        void Update()
        {
            if (Root == null)
            {
                return;
            }

            // Unscaled time, so banners and callouts keep counting down while the game's time
            // scale is paused.
            float dt = Time.unscaledDeltaTime;

            if (_bannerLeft > 0f)
            {
                _bannerLeft -= dt;
                if (_bannerLeft <= 0f)
                {
                    Banner.Show(false);
                }
            }

            if (_titleLeft > 0f)
            {
                TickSkillTitle(dt);
            }

            // Orientation change: rebuild the gift tables and boards, and move the favor meters.
            bool pt = _ui != null && _ui.Portrait;
            if (pt != _portrait)
            {
                _portrait = pt;
                _giftsDirty = true;
                // Zero makes the boards rebuild on this frame with the new row cap.
                _boardT = 0f;

                PlaceFavors();
            }
            // Runs every frame because toasts arrive and leave on their own schedule.
            CapToasts(pt);
            ClearUnderSummary();

            // The free-camera hint: shown for freeHintSeconds, fading out at the end.
            RefreshFreeHint();

            if (!autoBind)
            {
                return;
            }

            Bind();
            if (_game == null)
            {
                return;
            }

            // The readouts run every frame but write only on a change.
            Refresh(_game.Match, _game.Config, _game.Started, _game.Paused);
            RefreshFavor(_game.Game, _game.Free, _game.Started);
            _boardT -= dt;
            if (_boardT <= 0f)
            {
                // Reset to the full interval rather than added to, so a long frame does not cause
                // catch-up rebuilds.
                _boardT = BoardRefresh;
                RefreshBoards();
            }

            if (_giftsDirty)
            {
                // RefreshGiftTables clears the flag itself.
                RefreshGiftTables();
            }
        }

        /// <summary>While the kit's end screen shows, the toasts and banner fade out behind it;
        /// restored once the card is gone.</summary>
        void ClearUnderSummary()
        {
            // Without a kit HUD there is no end screen to clear under.
            if (_ui == null || _ui.Hud == null)
            {
                return;
            }
            if (_ui.Hud.SummaryVisible)
            {
                if (FxDirector.I != null)
                {
                    FxDirector.I.BannerOpacity = 0f;
                }

                _ui.Hud.Toasts.style.opacity = 0f;
                // The flag lets the restore run once when the card goes, instead of forcing
                // opacity to 1 on every frame.
                _summaryClear = true;
            }
            else if (_summaryClear)
            {
                _summaryClear = false;
                if (FxDirector.I != null)
                {
                    FxDirector.I.BannerOpacity = 1f;
                }

                _ui.Hud.Toasts.style.opacity = 1f;
            }
        }

        /// <summary>Shows the free-camera key hint and keeps its key names current.</summary>
        void RefreshFreeHint()
        {
            if (FreeHint == null)
            {
                return;
            }
            var rig = CameraRig.Active;
            bool free = rig != null && rig.InFree;
            // On entering or leaving free mode, a fresh window starts and the text throttle is
            // reset so the first write happens at once.
            if (free != _hintOn)
            {
                _hintOn = free;
                _hintAt = -10f;
                _hintStart = Time.unscaledTime;
            }

            // A new note from the rig re-arms the window.
            if (free && rig.HintStamp != _hintStamp)
            {
                _hintStamp = rig.HintStamp;
                _hintStart = Time.unscaledTime;
            }
            // Seconds left in the window. Example: with freeHintSeconds 6 and 5.8 seconds elapsed,
            // t is 0.2 and opacity is 0.2 / 0.4 = 0.5; after 6 seconds t is negative and the hint
            // hides.
            float t = freeHintSeconds - (Time.unscaledTime - _hintStart);
            bool show = free && t > 0f;
            if (show)
            {
                FreeHint.style.opacity = Mathf.Clamp01(t / HintFade);
            }

            if (show != _hintShown)
            {
                _hintShown = show;
                FreeHint.Show(show);
            }
            // While the hint shows, its text is rebuilt at most every half second, so a remap
            // appears within that time without formatting the string on every frame.
            if (!show || _host == null || Time.unscaledTime - _hintAt < 0.5f)
            {
                return;
            }

            _hintAt = Time.unscaledTime;

            // Live bindings: a remap shows at once.
            FreeHint.text = T("hud.freeHint",
                KGroup(0, 2, 1, 3), KGroup(4, 5), KGroup(6, 7));
        }

        /// <summary>
        /// Looks up each given index in CameraRig.FreeActionIds, takes the bound key's display name
        /// and joins the names with spaces. Needs _host, which RefreshFreeHint checks first.
        /// </summary>
        string KGroup(params int[] i)
        {
            var parts = new string[i.Length];
            for (int j = 0; j < i.Length; j++)
            {
                parts[j] = GuideOverlay.KeyName(_host.Bindings.KeyOf(CameraRig.FreeActionIds[i[j]]));
            }
            return string.Join(" ", parts);
        }

        // Portrait: hide all but the newest toasts.
        void CapToasts(bool portrait)
        {
            var t = _ui != null && _ui.Hud != null ? _ui.Hud.Toasts : null;
            if (t == null)
            {
                return;
            }

            int n = t.childCount;
            // With the prompt up only one toast stays; otherwise two stay.
            int keep = Prompt != null && Prompt.Shown() ? PortraitMaxToastsWithPrompt : PortraitMaxToasts;
            for (int i = 0; i < n; i++)        // oldest first, the newest at the end
            {
                var ch = t[i];
                // Example: 5 toasts with the prompt showing keep 1, so indices 0-3 hide and index
                // 4 shows; in landscape every toast is shown again.
                var want = portrait && i < n - keep ? DisplayStyle.None : DisplayStyle.Flex;
                // Writes only on a change, to avoid restyling on every frame.
                if (ch.style.display != want)
                {
                    ch.style.display = want;
                }
            }
        }

        // Portrait: each favor meter goes under its side's bar; landscape: right after its board.
        void PlaceFavors()
        {
            // Loops over slots 1 and 2 of _side, the two teams.
            for (int i = 1; i <= 2; i++)
            {
                var u = _side[i];
                if (_portrait)
                {
                    u.Block.Add(u.Favor);     // under that team's own bar
                }
                else
                {
                    // Back in landscape, the meter is reinserted right after its own board within
                    // Root, which restores its landscape position.
                    Root.Insert(Root.IndexOf(u.Board) + 1, u.Favor);
                }
                // The inbar class lets the style sheet lay out the meter differently inside the
                // bar block.
                u.Favor.EnableInClassList("htg-favor--inbar", _portrait);
            }
        }

        /// <summary>Flashes a banner for round starts, wrath, round ends and the match end.</summary>
        public void React(ArenaEvent e, Match m)
        {
            // Other event types are ignored.
            switch (e.Type)
            {
                case ArenaEventType.RoundStarted:
                    // The event amount carries the round number, cast to int for the text.
                    Flash(T("hud.roundStart", (int)e.Amount));
                    break;
                case ArenaEventType.WrathStarted:
                    Flash(T("hud.wrath"));
                    break;
                case ArenaEventType.RoundEnded:
                    // Not when the match is won, and not over the kit's end screen.
                    if (m == null || m.Phase != MatchPhase.Over)
                    {
                        if (_ui == null || !_ui.Hud.SummaryVisible)
                        {
                            // Side.None on the event means a drawn round.
                            Flash(e.Side == Side.None
                                ? T("hud.roundDraw", (int)e.Amount)
                                : T("hud.roundWon", SideName(e.Side), (int)e.Amount));
                        }
                    }

                    break;
                case ArenaEventType.MatchEnded:
                    Flash(e.Side == Side.None ? T("hud.matchDraw") : T("hud.matchWon", SideName(e.Side)));
                    break;
            }
        }

        /// <summary>
        /// Builds on demand, so tests can call it before Start. Shows the prompt when there is no
        /// match, it has not started, it is paused or it is won; otherwise it shows the top bar and
        /// writes health, score, round and clock.
        /// </summary>
        public void Refresh(Match m, MatchConfig c, bool started, bool paused)
        {
            Build();
            if (Root == null)
            {
                return;
            }

            bool done = m != null && m.Phase == MatchPhase.Over;
            bool show = m == null || !started || paused || done;
            if (show != _promptShown)
            {
                _promptShown = show;
                Prompt.Show(show);
            }

            bool man = paused && _game != null && _game.PausedByStreamer;
            // Prompt state key: 0 hidden, 1 paused, 3 paused by the streamer, 2 waiting to start,
            // and 10 plus the winner's enum value after a win. Example: a won match whose winner
            // has value 2 gives 12, so the text is rewritten only when the state or the winner
            // changes.
            int k = show
                ? (paused ? (man ? 3 : 1) : (done ? 10 + (int)m.Winner : 2))
                : 0;
            if (show && k != _promptKey)
            {
                // The start key, read back from the live binding.
                string key = StartKeyName();
                PromptText.text = paused
                    ? T(man ? "hud.pausedManual" : "hud.paused", key)
                    : done
                        ? (m.Winner == Side.None ? T("hud.matchDraw") : T("hud.matchWon", SideName(m.Winner))) + " " + T("hud.again", key)
                        : T("hud.startPrompt", key);
            }

            // Stored even when hidden, so the key 0 differs from the next shown state and forces
            // that text to be written again.
            _promptKey = k;

            // The top bar only while a match runs.
            bool on = m != null && started;
            if (on != _wasOn)
            {
                TopBar.Show(on);
                _wasOn = on;
            }
            if (!on)
            {
                return;
            }

            // Scores are only written on a change.
            var arena = m.Arena;
            // The ratios come from each side's citadel in the arena.
            Hp(_side[(int)Side.Olympus], arena.CitadelOf(Side.Olympus).Ratio);
            Hp(_side[(int)Side.Hades], arena.CitadelOf(Side.Hades).Ratio);

            int so = m.Score(Side.Olympus), sh = m.Score(Side.Hades);
            if (so != _scoreO || sh != _scoreH)
            {
                _scoreO = so;
                _scoreH = sh;
                Score.text = $"{so} – {sh}";
            }

            // Round of best-of.
            int best = c != null ? c.BestOf : 3;
            int round = Mathf.Max(1, m.Round);
            if (round != _round || best != _bestOf)
            {
                _round = round;
                _bestOf = best;
                RoundText.text = Up(T("hud.round", round, best));
            }

            bool wait = m.Phase == MatchPhase.Intermission || m.Phase == MatchPhase.Countdown;
            // Fighting shows the whole seconds left, rounded up and floored at zero; intermission
            // and arranging show the phase countdown; any other phase gives -1, which blanks the
            // timer. Example: 83.2 seconds left gives 84, shown as 1:24.
            int clock = m.Phase == MatchPhase.Playing ? Mathf.Max(0, Mathf.CeilToInt((float)m.TimeLeft))
                : wait ? Mathf.CeilToInt((float)m.PhaseLeft)
                : -1;

            if (clock != _clock || m.Phase != _clockPhase)
            {
                _clock = clock;
                _clockPhase = m.Phase;
                Timer.text = clock < 0 ? "" : $"{clock / 60}:{clock % 60:00}";
                Timer.EnableInClassList("htg-timer--wait", wait);
            }
            // The wrath style is applied on every frame from the match state.
            Timer.EnableInClassList("htg-timer--wrath", m.WrathActive);
        }

        void Hp(SideUi u, double ratio)
        {
            // Health bar update from a 0-1 ratio; values outside that range are clamped.
            float f = Mathf.Clamp01((float)ratio);
            if (Mathf.Abs(f - u.FillShown) > 0.0005f)            // every frame, so only on a change
            {
                u.FillShown = f;
                u.Fill.style.width = Length.Percent(f * 100f);
                // Below a quarter of health (f < 0.25, the same value as BoardRefresh) the fill
                // takes the low style.
                u.Fill.EnableInClassList("htg-hp__fill--low", f < BoardRefresh);
            }

            // Rounded up, so any health above zero shows at least 1% and 0% means empty. Example:
            // 0.423 gives 43%.
            int pct = Mathf.CeilToInt(f * 100f);
            if (pct != u.PctShown)
            {
                u.PctShown = pct;
                u.Pct.text = pct + "%";
            }
        }

        /// <summary>Favor meter: fills with likes, then shows the running buff's time left.</summary>
        void RefreshFavor(ArenaGame g, FreeConfig f, bool on)
        {
            // Each team's meter is shown only while the match runs.
            for (int i = 1; i <= 2; i++)
            {
                var u = _side[i];
                if (u.Favor.Shown() != on)
                {
                    u.Favor.Show(on);
                }

                if (!on || g == null)
                {
                    continue;
                }

                double left = g.FavorLeft(u.Side);
                int likes = g.FavorLikes(u.Side);
                // Falls back to 300 likes per favor, 15 buff seconds and a 0.2 buff without a
                // config; the cost is at least 1, so the division below never divides by zero.
                int cost = Mathf.Max(1, f != null ? f.LikesPerFavor : 300);
                bool act = left > 0;
                // With a buff running, the fill is the time left over the buff length, e.g. 7.5 of
                // 15 seconds gives 0.5. Otherwise it shows likes toward the next favor, e.g. 150
                // of 300 gives 0.5.
                float ff = act
                    ? Mathf.Clamp01((float)(left / Mathf.Max(0.01f, (float)(f != null ? f.FavorSeconds : 15))))
                    : Mathf.Clamp01((float)likes / cost);
                if (Mathf.Abs(ff - u.FavorFillShown) > 0.002f)
                {
                    u.FavorFillShown = ff;
                    u.FavorFill.style.width = Length.Percent(ff * 100f);
                }

                if (act != u.FavorOn)
                {
                    u.FavorOn = act;
                    u.Favor.EnableInClassList("htg-favor--active", act);
                    // Resetting the cached values forces the text to be written in the new format.
                    u.FavorSecs = u.FavorLikes = -1;
                }

                if (act)
                {
                    int secs = Mathf.CeilToInt((float)left);
                    // The buff is shown as a whole percentage, e.g. 0.2 becomes 20.
                    int pct = Mathf.RoundToInt((float)((f != null ? f.FavorBuff : 0.2) * 100f));
                    if (secs != u.FavorSecs || pct != u.FavorBuff)
                    {
                        u.FavorSecs = secs;
                        u.FavorBuff = pct;
                        u.FavorValue.text = T("hud.favorOn", pct, secs);
                    }
                }
                else if (likes != u.FavorLikes || cost != u.FavorPer)
                {
                    u.FavorLikes = likes;
                    u.FavorPer = cost;
                    u.FavorValue.text = T("hud.favorLikes", likes, cost);
                }
            }
        }

        /// <summary>
        /// Takes the top 400 of the session board, keeps each side's entries in board order and
        /// fills that side's rows.
        /// </summary>
        public void RefreshBoards()
        {
            Build();
            if (Root == null || _host == null)
            {
                return;
            }

            // Prefer the live game instance, falling back on the bound one.
            var g = HtgGame.I != null ? HtgGame.I : _game;
            var game = g?.Game;
            int cap = _portrait ? BoardRowsTall : BoardRowsWide;
            var all = _host.Board.Top(BoardScope.Match, 400);
            for (int i = 1; i <= 2; i++)
            {
                var u = _side[i];
                _sideTop.Clear();
                if (game != null)
                {
                    for (int j = 0; j < all.Count && _sideTop.Count < cap; j++)
                    {
                        // A viewer counts for the side the game assigns to their key, and entries
                        // with no viewer are skipped. Filtering stops once cap entries are found.
                        if (all[j].Item1 != null && game.SideOf(SideKey(all[j].Item1)) == u.Side)
                        {
                            _sideTop.Add(all[j]);
                        }
                    }
                }

                for (int r = 0; r < u.Rows.Count; r++)
                {
                    var br = u.Rows[r];
                    bool has = r < _sideTop.Count;
                    if (br.El.Shown() != has)
                    {
                        br.El.Show(has);
                    }

                    if (!has)
                    {
                        // Hidden rows forget their user, so they redraw fully when reused.
                        br.User = null;
                        continue;
                    }

                    var (v, pts) = _sideTop[r];
                    if (br.User != SideKey(v))
                    {
                        br.User = SideKey(v);
                        br.Name.text = KitText.NoUrl(v.Display);
                        br.Avatar.Set(v, _host.Avatars);
                    }

                    if (br.ShownPts != pts)
                    {
                        br.ShownPts = pts;
                        // Example: 12345 points show as 12,345 under the invariant culture.
                        br.Pts.text = pts.ToString("N0", CultureInfo.InvariantCulture);
                    }
                }

                // No rows: the whole panel hides.
                bool any = _sideTop.Count > 0;
                if (u.Board.Shown() != any)
                {
                    u.Board.Show(any);
                }
            }
        }

        // The user id when there is one, else the unique id.
        static string SideKey(Viewer v) =>
            string.IsNullOrEmpty(v.UserId) ? v.UniqueId : v.UserId;

        // Gift table: per side, the mapped gifts grouped by fighter level, with a few icons,
        // the fighter's portrait and name, and the level numeral. Empty sides hide.
        void RefreshGiftTables()
        {
            // Clears the dirty flag; every row is then rebuilt from scratch.
            _giftsDirty = false;
            var table = _game != null ? _game.Gifts : null;
            // The table panel shows only in landscape, and there only when the giftListVisible
            // setting is on or there is no host.
            bool open = !_portrait && (_host == null || _host.Settings.Get<bool>("giftListVisible"));
            foreach (var u in new[] { _side[(int)Side.Olympus], _side[(int)Side.Hades] })
            {
                u.GiftRows.Clear();
                u.RowText.Clear();

                // Slots 1-7 collect gift names per fighter level. Out-of-range levels are clamped,
                // so level 0 lands in 1 and level 9 in 7; blank gift names are dropped and names
                // are trimmed.
                var byLevel = new List<string>[8];
                if (table != null)
                {
                    foreach (var r in table.Rows)
                    {
                        if (r != null && r.Side == u.Side && !string.IsNullOrWhiteSpace(r.Gift))
                        {
                            (byLevel[Mathf.Clamp(r.Level, 1, 7)] ??= new List<string>())
                                .Add(KitText.NoUrl(r.Gift.Trim()));
                        }
                    }
                }
                for (int lv = 1; lv <= 7; lv++)
                {
                    var names = byLevel[lv];
                    if (names == null)
                    {
                        continue;
                    }

                    string who = FighterName(u.Side, lv);
                    var row = KitText.E("htg-grow" + (lv >= BigGiftLevel ? " htg-grow--big" : ""));
                    var icons = KitText.E("htg-grow__icons");
                    // At most GiftIconsPerRow icons, each looked up by name in the default
                    // catalog.
                    for (int i = 0; i < names.Count && i < GiftIconsPerRow; i++)
                    {
                        var gi = new GiftIcon(GiftCatalog.Default.Find(names[i]), 32f);
                        if (i > 0)
                        {
                            gi.style.marginLeft = -12f;        // icons overlap
                        }

                        icons.Add(gi);
                    }
                    row.Add(icons);

                    // The fighter's portrait.
                    row.Add(HtgPortraits.Make(u.Side, lv));
                    // Example: five gifts give 'a · b · c +2'.
                    string gifts = string.Join(" · ", names.GetRange(0, Mathf.Min(names.Count, GiftIconsPerRow)));
                    if (names.Count > GiftIconsPerRow)
                    {
                        gifts += " +" + (names.Count - GiftIconsPerRow).ToString(CultureInfo.InvariantCulture);
                    }

                    var text = KitText.E("htg-grow__text");
                    text.Add(KitText.L(gifts, "htg-grow__gift"));
                    text.Add(KitText.L(who, "htg-grow__fighter"));
                    row.Add(text);
                    row.Add(KitText.L(Roman(lv), "htg-grow__level"));
                    u.GiftRows.Add(row);
                    // Plain text of the row for GiftRowText: the gift list, then the fighter name.
                    u.RowText.Add(gifts + " → " + who);
                }

                u.Gifts.Show(open && u.GiftRows.childCount > 0);
            }
        }

        /// <summary>Roman numerals for fighter levels 1-7.</summary>
        static string Roman(int level) => Numerals[Mathf.Clamp(level, 1, 7)];

        /// <summary>The kit's gift toast in arena terms: which fighter the gift summoned for
        /// which side, big gifts in the strong style.</summary>
        (string text, string cls, bool strong) GiftToast(LiveEvent e, Viewer v)
        {
            // Returns null text when the event or the viewer is missing.
            if (e == null || v == null)
            {
                return (null, null, false);
            }

            // The bound game, or the current one when not bound yet.
            var g = _game != null ? _game : HtgGame.I;
            // The game's own resolution of the gift, when it has one, decides the level and the
            // side.
            var r = g != null ? g.Resolve(e, v) : null;
            // The repeat count is floored at 1.
            int lvl, multi = Mathf.Max(1, e.RepeatCount);
            Side side;
            if (r != null)
            {
                lvl = r.Level;
                side = r.Side;
            }
            else
            {
                // When unresolved, bots skip the gift map. A matched gift gives the level and
                // side; otherwise the level comes from the diamonds, per gift if positive else the
                // total, and the side from the viewer's assigned side.
                var gm = v.IsBot || g == null || g.Gifts == null ? null : g.Gifts.Match(e.GiftName);
                int d = e.Diamonds > 0 ? e.Diamonds : e.TotalDiamonds;
                lvl = gm != null ? gm.Level : TierTable.Default.TierOf(d);
                side = gm != null ? gm.Side : (g != null && g.Game != null ? g.Game.SideOf(SideKey(v)) : Side.None);
            }

            bool big = lvl >= BigGiftLevel;
            string who = KitText.NoUrl(v.Display), gift = KitText.NoUrl(e.GiftName);
            string cls = Cls(big, side);
            // With no side, a plain gift line is shown in the neutral style.
            if (side == Side.None)
            {
                return (T("hud.toast.gift", who, gift, multi), cls, big);
            }
            // A gift that landed but fielded no fighter reports an empower or a bless instead; if
            // neither took, it falls through to the summon text.
            if (r != null && !r.Queued && r.Fielded == 0)
            {
                var o = OutcomeText(who, r);
                if (o != null)
                {
                    return (o, cls, big);
                }
            }

            string name = FighterName(side, lvl);
            // The count is the fighters actually fielded when the gift is resolved and not queued,
            // otherwise the repeat count.
            int n = r != null && !r.Queued ? r.Fielded : multi;
            var extra = r != null && !r.Queued && r.Empowered > 0
                ? " · " + T("hud.toast.alsoEmpower", r.Empowered) : "";
            // Big gifts use the summon-big text, with '×n' after the name when more than one
            // fighter came; smaller gifts name the gift and the count.
            return big
                ? (T("hud.toast.summonBig", who, n > 1 ? name + " ×" + n : name) + extra, cls, true)
                : (T("hud.toast.summon", who, gift, multi, name) + extra, cls, false);
        }

        /// <summary>
        /// Example: a big Hades gift gets 'htg-toast--big htg-toast--hades', and Side.None gets
        /// htg-toast--gift.
        /// </summary>
        static string Cls(bool big, Side side) =>
            (big ? "htg-toast--big " : "") + (side == Side.Hades
                ? "htg-toast--hades" : side == Side.Olympus ? "htg-toast--olympus" : "htg-toast--gift");

        /// <summary>What a landed gift granted: empower first, else bless; null when neither took.</summary>
        string OutcomeText(string name, GiftResult r)
        {
            // The empowered level falls back to the gift's own level when it is not set.
            if (r.Empowered > 0)
            {
                return T("hud.toast.empower", name, FighterName(r.Side, r.EmpoweredLevel > 0 ? r.EmpoweredLevel : r.Level), r.Empowered);
            }

            return r.Blessed > 0 ? T("hud.toast.bless", name, SideName(r.Side)) : null;
        }

        /// <summary>Toasts the outcome of a gift result for a viewer or the streamer.</summary>
        public void Outcome(string user, GiftResult r)
        {
            if (r == null || _ui == null || _host == null)
            {
                return;
            }

            // The special user '<streamer>' maps to the translated streamer name; an unknown user
            // gets no toast.
            var v = user != null ? _host.Viewers.Get(user) : null;
            string who = v != null ? KitText.NoUrl(v.Display)
                : user == "<streamer>" ? T("name.streamer") : null;
            if (who == null)
            {
                return;
            }
            var text = OutcomeText(who, r);
            if (text != null)
            {
                // Big results use eventful priority in the kit's toast queue.
                _ui.Hud.Toast(text, v, Cls(r.Level >= BigGiftLevel, r.Side),
                    r.Level >= BigGiftLevel ? ToastPriority.Urgent : ToastPriority.Normal);
            }
        }

        /// <summary>
        /// WinnerTeam 2 names Hades and any other value names Olympus; a draw or a missing summary
        /// gives null.
        /// </summary>
        string SummaryWinner(RoundSummary s) =>
            s != null && !s.IsDraw ? T("hud.summary.side", SideName(s.WinnerTeam == 2 ? Side.Hades : Side.Olympus)) : null;

        /// <summary>Frames the kit's end card with a meander strip at its top and bottom.</summary>
        void OnSummary(RoundSummary s)
        {
            // Finds the card by class inside the kit's summary element, and returns when there is
            // no kit UI or no card.
            var card = _ui != null ? _ui.Hud.Summary.Q(null, "kit-summary__card") : null;
            if (card == null)
            {
                return;
            }
            // One strip goes in as the first child and one as the last.
            card.Insert(0, new HtgMeander());
            card.Add(new HtgMeander());
        }

        public void Flash(string text)
        {
            if (Banner == null)
            {
                return;
            }
            // Replaces any banner already shown and restarts its timer.
            Banner.text = text;
            Banner.Show(true);
            _bannerLeft = BannerSeconds;
        }

        /// <summary>Shows the fighter's name and the skill at a gift combo's moment: big over the
        /// board, a short drop and a hold. False when not shown (no side, or a higher-level
        /// callout still fresh). A new call replaces the hold.</summary>
        public bool ShowSkillTitle(Side side, int level, string kind)
        {
            if (SkillTitle == null || side == Side.None)
            {
                return false;
            }

            // Both teams share this label: a lower-level call does not blank a fresh higher one.
            if (_titleLeft > 0f && _titleLevel > level && _titleAge < 1.2f)
            {
                return false;
            }
            // Example: a level 6 callout shown 0.5 s ago blocks a level 4 call; after 1.2 s, or
            // for an equal or higher level, the new call replaces it. The level is clamped only
            // after this check.
            level = Mathf.Clamp(level, 1, 7);
            // The text is built from the fighter name and the translated skill string for the
            // kind, then upper-cased.
            SkillTitle.text = Up(T("skill.title", FighterName(side, level),
                T("skill." + kind)));
            SkillTitle.EnableInClassList("htg-skill-title--olympus", side == Side.Olympus);
            SkillTitle.EnableInClassList("htg-skill-title--hades", side == Side.Hades);
            SkillTitle.EnableInClassList("htg-skill-title--l7", level >= 7);
            SkillTitle.Show(true);
            // Fitting runs after the text is set, since it measures that text.
            FitSkillTitle(level);
            _titleLevel = level;
            _titleAge = 0f;
            // Level 7 holds for 2.6 s, other levels for 1.9 s.
            _titleLife = _titleLeft = level >= 7 ? SkillTitleSecondsL7 : SkillTitleSeconds;
            // Applied at once, so the first frame already starts at the top of the drop, faded
            // out.
            ApplyTitleLook();
            return true;
        }

        // A long caption must fit: scale the size down until it fits the width, and keeps
        // clear of the top bar in the headroom above the board.
        void FitSkillTitle(int level)
        {
            bool portrait = _ui != null && _ui.Portrait;
            // Base size is 40 px in landscape and 24 in portrait, 4 more at level 7.
            float max = portrait ? (level >= 7 ? 28f : 24f) : (level >= 7 ? 44f : 40f);
            // Falls back to 1920 or 675 pixels wide before layout has resolved.
            float w = _ui != null && _ui.Root.layout.width > 10f ? _ui.Root.layout.width : (portrait ? 675f : 1920f);
            float cap = w * (portrait ? 0.92f : 0.6f) - 8f;
            SkillTitle.style.fontSize = max;
            var sz = SkillTitle.MeasureTextSize(SkillTitle.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined);
            float size = max;
            // Example: landscape at 1920 wide gives a cap of 1144, so text measuring 1200 at 40 px
            // shrinks to 40 × 1144 / 1200 × 0.97 ≈ 37 px. Never below 10 px.
            if (sz.x > cap && sz.x > 1f)
            {
                size = Mathf.Max(10f, max * cap / sz.x * 0.97f);
            }

            // The HUD canvas height for the headroom below the top bar.
            float h = _ui != null && _ui.Root.layout.height > 10f ? _ui.Root.layout.height : 0f;
            if (h > 0f && TopBar != null && TopBar.resolvedStyle.display != DisplayStyle.None
                && TopBar.worldBound.height > 1f)
            {
                // Headroom is a share of the canvas height (26.2% portrait, 21.5% landscape) minus
                // the top bar's bottom edge and 4 px; the text is measured again at the
                // width-fitted size.
                float room = h * (portrait ? 0.262f : 0.215f) - TopBar.worldBound.yMax - 4f;
                SkillTitle.style.fontSize = size;
                float th = SkillTitle.MeasureTextSize(SkillTitle.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y + 6f;
                // Shrinks only when there is more than 10 px of room; otherwise the width-fitted
                // size stands.
                if (room > 10f && th > room)
                {
                    size = Mathf.Max(10f, size * room / th);
                }
            }
            SkillTitle.style.fontSize = size;
        }

        void TickSkillTitle(float dt)
        {
            _titleAge += dt;
            _titleLeft -= dt;
            if (_titleLeft <= 0f)
            {
                SkillTitle.Show(false);
                return;
            }

            ApplyTitleLook();
        }

        /// <summary>A small drop over <see cref="SkillTitleDropSeconds"/>, a quick fade-in and a soft end fade.</summary>
        void ApplyTitleLook()
        {
            // Example: at age 0 the callout sits 18 px up, at 0.11 s 4.5 px up, and from 0.22 s at
            // rest. Opacity rises over the first 0.1 s and falls over the last 0.45 s of the hold.
            float age = _titleAge;
            float drop = age < SkillTitleDropSeconds
                ? -18f * (1f - age / SkillTitleDropSeconds) * (1f - age / SkillTitleDropSeconds) : 0f;
            SkillTitle.style.translate = new Translate(0, drop);
            SkillTitle.style.opacity = Mathf.Clamp01(Mathf.Min(age / 0.1f, _titleLeft / 0.45f));
        }

        /// <summary>Clears the callout early.</summary>
        public void HideSkillTitle()
        {
            // Zero stops Update from ticking the callout.
            _titleLeft = 0f;
            if (SkillTitle != null)
            {
                SkillTitle.Show(false);
            }
        }

        // The translated fighter name for a side and level (clamped to 1-7).
        string FighterName(Side s, int level)
        {
            // Example: Hades at level 9 reads fighter.hades.7.
            return T((s == Side.Hades ? "fighter.hades." : "fighter.olympus.")
                + Mathf.Clamp(level, 1, 7));
        }

        /// <summary>
        /// Any side other than Hades, including None, reads as Olympus.
        /// </summary>
        string SideName(Side s) => T(s == Side.Hades ? "side.hades" : "side.olympus");

        /// <summary>The name of the key bound to starting the match, or the translated
        /// "unbound" text when there is none.</summary>
        public string StartKeyName()
        {
            // Empty when there is no host or no bindings, or when the binding has no key name.
            string k = _host != null && _host.Bindings != null ? GuideOverlay.KeyName(_host.Bindings.KeyOf("match.start")) : "";
            return k.Length > 0 ? k : T("hud.keyUnbound");
        }

        /// <summary>
        /// Without a host the key itself is returned, so labels show raw keys.
        /// </summary>
        string T(string key, params object[] args) =>
            _host != null ? _host.T(key, args) : key;

        /// <summary>
        /// Invariant culture keeps upper-casing the same in every locale; null and empty strings
        /// pass through unchanged.
        /// </summary>
        static string Up(string s) =>
            string.IsNullOrEmpty(s) ? s : s.ToUpper(CultureInfo.InvariantCulture);
    }
}
