/*
 * Builds a guide layer into the kit UI and decides each frame which of its four panels is visible:
 * the full gift card, the compact reminder, the key hint line and the first-run pointers. Tick
 * derives every gate from the match phase, connection state, open dialogs and timers. It rebuilds
 * a panel's content only when a dirty flag is set or the panel is about to appear, then toggles
 * visibility through Set. Changes to strings, settings and bindings only raise dirty flags. At
 * round end the kit summary card gets a score line and each side's top supporter, and its
 * countdown holds the full card back until the summary hides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// How to play in one glance.
    /// </summary>
    public sealed class GuideOverlay : MonoBehaviour
    {
        /// <summary>
        /// Seconds the round summary stays up before Tick hides it; a final match uses
        /// ChampionSeconds instead.
        /// </summary>
        public const float SummarySeconds = 4f;
        public const float ChampionSeconds = 8f;
        /// <summary>
        /// During play the compact card shows for CompactSeconds at the start of each CompactEvery
        /// window, so 12 s out of every 180 s.
        /// </summary>
        public const float CompactSeconds = 12f;
        public const float CompactEvery = 180f;
        /// <summary>
        /// While the first-run pointers are visible, the arrows are recomputed every 0.25 s rather
        /// than every frame.
        /// </summary>
        public const float ArrowRefresh = 0.25f;
        /// <summary>
        /// Caps how many gift icons and gift names a level row shows; the rest are counted as "+N".
        /// </summary>
        public const int IconsPerRow = 3;

        /// <summary>Tests: time only moves when Tick is called by hand.</summary>
        [Tooltip("Tests: time only moves when Tick is called by hand.")]
        public bool manualTick;

        public VisualElement Root;
        public VisualElement FullCard;
        public VisualElement CompactCard;
        public VisualElement HintLine;
        public VisualElement FirstRun;

        VisualElement _full, _fullCols;
        Label _hint;
        Label _firstTitle;
        readonly Step[] _steps = new Step[3];
        /// <summary>
        /// Index 1 holds Olympus rows and index 2 holds Hades rows; index 0 answers any other side
        /// and BuildFull never fills it.
        /// </summary>
        readonly List<string>[] _rows = { new List<string>(), new List<string>(), new List<string>() };
        readonly List<string> _free = new List<string>();
        GuideArrows _arrows;

        KitHost _host;
        KitUi _ui;
        HtgHud _hud;
        HtgGame _game;

        /// <summary>
        /// Countdowns in seconds; each counts toward zero in Tick.
        /// </summary>
        float _summaryLeft, _compactLeft, _compactCd, _arrowT;
        bool _built, _portrait;
        bool _fullShown, _compactShown, _firstShown, _hintShown;
        /// <summary>
        /// The flags start true so each panel builds its content the first time it is shown.
        /// </summary>
        bool _cardDirty = true, _hintDirty = true, _firstDirty = true;
        string _hintText = "";
        /// <summary>
        /// Records whether the low-prompt class is currently applied to the HUD prompt, so changes
        /// are made only on a flip and OnDestroy can take the class off.
        /// </summary>
        bool _lowPrompt;

        /// <summary>
        /// Index 0 is never used because Roman clamps levels to 1..7.
        /// </summary>
        static readonly string[] Numerals = { "", "I", "II", "III", "IV", "V", "VI", "VII" };

        sealed class Step
        {
            public VisualElement Bubble;
            public Label Text;
            public Func<VisualElement> Target;
            public Func<Rect> TargetRect;
        }

        public bool SummaryUp => _summaryLeft > 0f;
        public bool FullCardShown => _fullShown;
        public bool CompactShown => _compactShown;
        public bool FirstRunShown => _firstShown;
        public bool HintShown => _hintShown;
        public string HintText => _hintText;
        public int FirstRunSteps => _steps.Length;

        /// <summary>The exact rows the full card shows: gift name -> fighter name.</summary>
        public IReadOnlyList<string> CardRows(Side s) => _rows[s == Side.Hades ? 2 : s == Side.Olympus ? 1 : 0];
        public IReadOnlyList<string> FreeLines => _free;
        public VisualElement StepBubble(int i) => _steps[i].Bubble;
        public VisualElement StepTarget(int i) => _steps[i].Target();
        public Rect StepTargetRect(int i) => _steps[i].TargetRect();
        /// <summary>
        /// Uses the same computation as the drawn arrows, so tests see the tip 5 px outside the
        /// target.
        /// </summary>
        public Vector2 ArrowTip(int i) => Arrow(i).tip;

        /// <summary>
        /// For example, a live connection, a seen flag or any phase other than Waiting each hides the
        /// pointers.
        /// </summary>
        public static bool ShouldShowFirstRun(bool connected, bool seen, MatchPhase phase)
            => !connected && !seen && phase == MatchPhase.Waiting;

        void Start() { Build(); }

        void Build()
        {
            // Build can be called repeatedly. If the kit singletons are not ready yet, it returns
            // without setting _built, so Update and Tick retry on later frames.
            if (_built) return;
            _host = KitHost.I; _ui = KitUi.I;
            if (_host == null || _ui == null) return;
            _built = true;
            var sheet = Resources.Load<StyleSheet>("Game/UI/htg");
            // Guards against attaching the style sheet twice when more than one guide builds.
            if (sheet != null && !_ui.Root.styleSheets.Contains(sheet)) _ui.Root.styleSheets.Add(sheet);

            Root = KitText.E("htg-guide kit-layer", "htg-guide");
            Root.pickingMode = PickingMode.Ignore;
            var layout = _ui.Root;
            int hud = layout.IndexOf(_ui.Hud.Root);
            // Inserting at the HUD's own index places the guide before the HUD in child order, so
            // the HUD draws over it. If the HUD is not found, the index is 1, or 0 for an empty
            // root.
            layout.Insert(hud >= 0 ? hud : Mathf.Min(1, layout.childCount), Root);

            FullCard = Panel("htg-guide-card", "guide-card");
            CompactCard = Panel("htg-mini", "guide-mini");
            HintLine = Panel("htg-guide-hint", "guide-hint");
            _hint = KitText.L("", "htg-guide-hint__text");
            HintLine.Add(_hint);

            FirstRun = KitText.E("htg-first", "guide-first");
            FirstRun.pickingMode = PickingMode.Ignore;
            _arrows = new GuideArrows();
            FirstRun.Add(_arrows);
            BuildFirstRun();
            Root.Add(FullCard); Root.Add(CompactCard); Root.Add(HintLine); Root.Add(FirstRun);
            // Every panel starts hidden, matching the false shown flags, so the first Set call
            // that turns a panel on actually shows it.
            foreach (var e in new[] { FullCard, CompactCard, HintLine, FirstRun })
                KitText.Show(e, false);

            // These subscriptions are undone in OnDestroy.
            _host.Strings.Changed += OnDirty;
            _host.Settings.Changed += OnSetting;
            _host.Bindings.Changed += OnDirty;
            _host.OnRoundEnd += OnRoundEnd;
        }

        VisualElement Panel(string cls, string name)
        {
            var e = KitText.E("htg-panel " + cls, name);
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        void OnDestroy()
        {
            if (_host != null)
            {
                if (_host.Strings != null) _host.Strings.Changed -= OnDirty;
                if (_host.Settings != null) _host.Settings.Changed -= OnSetting;
                if (_host.Bindings != null) _host.Bindings.Changed -= OnDirty;
                _host.OnRoundEnd -= OnRoundEnd;
            }
            // Leaves the HUD prompt without the class this component added.
            if (_lowPrompt && _hud != null && _hud.Prompt != null) _hud.Prompt.RemoveFromClassList("htg-prompt--low");
            Root?.RemoveFromHierarchy();
        }

        void OnDirty() { _cardDirty = _hintDirty = _firstDirty = true; }

        void OnSetting(string key)
        {
            _cardDirty = true;
            // Only key.* settings can change the hint text; the card and the first-run text are
            // always marked for a rebuild.
            if (key != null && key.StartsWith("key.", StringComparison.Ordinal)) _hintDirty = true;
            _firstDirty = true;
        }

        void BuildFirstRun()
        {
            _firstTitle = KitText.L("", "htg-first__title");
            FirstRun.Add(_firstTitle);
            for (int i = 0; i < 3; i++)
            {
                var step = _steps[i] = new Step();
                step.Bubble = Panel("htg-first__b htg-first__b" + (i + 1), "guide-step" + (i + 1));
                var number = KitText.L((i + 1).ToString(CultureInfo.InvariantCulture), "htg-first__num");
                // Only the third bubble, the start step, gets the extra text modifier class.
                step.Text = KitText.L("", "htg-first__text" + (i == 2 ? " htg-first__text--start" : ""));
                step.Bubble.Add(number);
                step.Bubble.Add(step.Text);
                FirstRun.Add(step.Bubble);
            }
            // Targets are lambdas, so they are resolved on each call; the HUD prompt can be found
            // after Build has run.
            _steps[0].Target = () => _ui.Hud.Status;
            _steps[1].Target = () => HintLine;
            _steps[2].Target = () => _hud != null ? _hud.Prompt : null;
            for (int i = 0; i < 3; i++)
            {
                // A copy of the loop variable, so each closure keeps its own step index.
                int k = i;
                _steps[i].TargetRect = () => RectOf(k);
            }
        }

        void Update()
        {
            if (!_built) { Build(); if (!_built) return; }
            if (!manualTick) Tick(Time.unscaledDeltaTime);
        }

        public void Tick(float dt)
        {
            Build();
            if (!_built) return;
            if (_game == null) _game = HtgGame.I;
            // Looks on the same GameObject first, then searches the scene; this repeats every tick
            // while nothing is found.
            if (_hud == null) _hud = GetComponent<HtgHud>() != null ? GetComponent<HtgHud>() : FindFirstObjectByType<HtgHud>();

            Match m = _game != null ? _game.Match : null;
            MatchPhase phase = m != null ? m.Phase : MatchPhase.Waiting;
            bool seats = _game != null && _game.Started;

            if (_summaryLeft > 0f)
            {
                _summaryLeft -= dt;
                // When the countdown expires it is set to exactly zero, so SummaryUp turns false
                // and the full card may return on the same tick.
                if (_summaryLeft <= 0f) { _summaryLeft = 0f; _ui.Hud.HideSummary(); }
            }

            bool playing = phase == MatchPhase.Playing && _game != null && !_game.Paused;
            // Resetting in Waiting makes the next match show the compact card on its first playing
            // tick.
            if (phase == MatchPhase.Waiting) { _compactCd = 0f; _compactLeft = 0f; }
            if (playing)
            {
                _compactCd -= dt;
                // On the first playing tick _compactCd is 0, so it becomes 180 and _compactLeft
                // becomes 12. _compactLeft then drops on later ticks until 0 while _compactCd runs
                // down to the next cycle. When paused, neither timer moves.
                if (_compactCd <= 0f) { _compactCd = CompactEvery; _compactLeft = CompactSeconds; }
                else if (_compactLeft > 0f) _compactLeft -= dt;
            }
            // In portrait the compact card stays hidden while an FX banner is visible.
            bool compactGate = playing && _compactLeft > 0f && (!_ui.Portrait || FxDirector.I == null || !FxDirector.I.BannerVisible);

            bool seen = _host.Settings.Get<bool>("guide.seen");
            // The guide counts as seen once the game has started and a match has left Waiting, and
            // that choice is persisted in settings.
            if (!seen && seats && phase != MatchPhase.Waiting)
            {
                _host.Settings.Set("guide.seen", true);
                seen = true;
            }
            bool live = _host.State == ConnState.Connected && !_host.PreviewMode;
            bool dialog = _ui.Connect.IsOpen || _ui.Settings.IsOpen;
            // With no game object, the pointers never show.
            bool firstRun = ShouldShowFirstRun(live, seen, phase) && !dialog && _game != null;

            // The full card belongs to Waiting and Intermission. It yields to the first-run pointers and
            // to a running summary.
            bool full = !firstRun && !SummaryUp && _game != null && (phase == MatchPhase.Waiting || phase == MatchPhase.Intermission);
            bool hintGate = phase == MatchPhase.Waiting && _game != null && !dialog;
            bool narrow = _ui.Portrait;
            // A portrait or landscape flip forces a card rebuild.
            if (narrow != _portrait) { _portrait = narrow; _cardDirty = true; }

            if (full) { if (_cardDirty || !_fullShown) { BuildFull(); _cardDirty = false; } }
            // This rebuild does not clear _cardDirty here; the flag is cleared after the prompt
            // class is handled below. The full and compact gates need Waiting or Intermission versus
            // Playing, so they never hold together.
            if (compactGate) { if (!_compactShown || _cardDirty) BuildCompact(); }
            // The label text is written only when the built string differs.
            if (hintGate) { if (_hintDirty || !_hintShown) { _hintDirty = false; string txt = BuildHint(); if (txt != _hintText) { _hintText = txt; _hint.text = txt; } } }
            if (firstRun) { if (_firstDirty || !_firstShown) { _firstDirty = false; FillFirstRun(); } }

            // Visibility is applied after content is built, so a panel never appears with stale
            // text.
            Set(FullCard, ref _fullShown, full);
            Set(CompactCard, ref _compactShown, compactGate);
            Set(HintLine, ref _hintShown, hintGate);
            Set(FirstRun, ref _firstShown, firstRun);

            // The low-prompt class is on the HUD prompt exactly while the full card shows in Waiting.
            bool emphasise = full && phase == MatchPhase.Waiting;
            if (emphasise != _lowPrompt && _hud != null && _hud.Prompt != null)
            { _lowPrompt = emphasise; _hud.Prompt.EnableInClassList("htg-prompt--low", emphasise); }
            if (compactGate && _cardDirty) _cardDirty = false;

            if (_ui.Hud != null && _ui.Hud.Root.ClassListContains("htg-guide-full") != full)
                _ui.Hud.Root.EnableInClassList("htg-guide-full", full);

            // Resetting to zero makes the first frame of the pointers place their arrows at once.
            if (!firstRun) { _arrowT = 0f; return; }
            _arrowT -= dt;
            if (_arrowT <= 0f) { _arrowT = ArrowRefresh; PlaceArrows(); }
        }

        static void Set(VisualElement e, ref bool shown, bool on)
        {
            // Skips redundant show and hide calls; the shown flag is the only record of state.
            if (on == shown) return;
            shown = on;
            KitText.Show(e, on);
        }

        void BuildFull()
        {
            // CardRows and FreeLines are cleared with the visuals, so they always describe the
            // last built card.
            FullCard.Clear();
            for (int i = 0; i < 3; i++) _rows[i].Clear();
            _free.Clear();

            FullCard.Add(KitText.L(Up(T("guide.title")), "htg-guide__title"));
            FullCard.Add(new HtgMeander());
            FullCard.Add(KitText.L(T("guide.join", SideName(Side.Olympus), SideName(Side.Hades)), "htg-guide__join"));
            FullCard.Add(KitText.L(T("guide.gifts"), "htg-guide__sub"));

            var cols = KitText.E("htg-gcols", null);
            foreach (Side side in new[] { Side.Olympus, Side.Hades })
            {
                var col = KitText.E("htg-gcol htg-gcol--" + (side == Side.Hades ? "hades" : "olympus"), null);
                col.Add(KitText.L(Up(SideName(side)), "htg-gcol__title"));
                AddGiftRows(col, side);
                cols.Add(col);
            }
            FullCard.Add(cols);
            FullCard.Add(new HtgMeander());

            // Without a game config, a default FreeConfig supplies the numbers.
            FreeConfig free = _game != null && _game.Free != null ? _game.Free : new FreeConfig();
            AddFree("guide.lead.comment", T("guide.free.comment", Num(free.CommentDamage), Num(free.CommentCooldown)));
            // Fractions become percentages; for example, a FavorBuff of 0.25 prints as "25".
            AddFree("guide.lead.likes", T("guide.free.likes",
                free.LikesPerFavor.ToString(CultureInfo.InvariantCulture), Num(free.FavorBuff * 100), Num(free.FavorSeconds)));
            AddFree("guide.lead.follow", T("guide.free.follow", free.FollowLevel.ToString(CultureInfo.InvariantCulture)));
            AddFree("guide.lead.share", T("guide.free.share", Num(free.ShareHeal * 100), Num(free.ShareShieldSeconds)));
        }

        void AddFree(string leadKey, string text)
        {
            _free.Add(text);
            var line = KitText.E("htg-flow", null);
            line.Add(KitText.L(Up(T(leadKey)), "htg-flow__lead"));
            line.Add(KitText.L(text, "htg-flow__text"));
            FullCard.Add(line);
        }

        void AddGiftRows(VisualElement col, Side side)
        {
            // Slot 0 stays null because levels are clamped to 1..7.
            var byLevel = new List<string>[8];   // index = gift level 1..7
            var map = _game != null ? _game.Gifts : null;
            if (map != null) foreach (var row in map.Rows)
            {
                if (row == null || row.Side != side || string.IsNullOrWhiteSpace(row.Gift)) continue;
                string name = KitText.NoUrl(row.Gift.Trim());
                if (name.Length == 0) continue;
                // Out-of-range levels are folded in: level 9 joins level 7, and level 0 joins
                // level 1.
                int level = Mathf.Clamp(row.Level, 1, 7);
                (byLevel[level] ??= new List<string>()).Add(name);
            }
            var text = _rows[side == Side.Hades ? 2 : 1];
            for (int level = 1; level <= 7; level++)
            {
                var rows = byLevel[level];
                if (rows == null) continue;
                // The key is per side and level, such as "fighter.hades.3".
                string fighter = T((side == Side.Hades ? "fighter.hades." : "fighter.olympus.") + level);
                var line = KitText.E("htg-grow htg-grow--card" + (level >= 5 ? " htg-grow--big" : ""), null);
                // Gift icons + fighter portrait.
                var icons = KitText.E("htg-grow__icons", null);
                for (int j = 0; j < rows.Count && j < IconsPerRow; j++)
                {
                    var ic = new GiftIcon(GiftCatalog.Default.Find(rows[j]), 30f);
                    // A negative left margin makes icons after the first overlap their neighbour.
                    if (j > 0) ic.style.marginLeft = -12f;
                    icons.Add(ic);
                }
                line.Add(icons);
                line.Add(HtgPortraits.Make(side, level));
                // With five gifts A to E at a level, this gives "A · B · C +2".
                string names = string.Join(" · ", rows.GetRange(0, Mathf.Min(rows.Count, IconsPerRow)).ToArray());
                if (rows.Count > IconsPerRow) names += " +" + (rows.Count - IconsPerRow).ToString(CultureInfo.InvariantCulture);
                var body = KitText.E("htg-grow__text", null);
                body.Add(KitText.L(names, "htg-grow__gift"));
                body.Add(KitText.L(fighter, "htg-grow__fighter"));
                line.Add(body);
                line.Add(KitText.L(Roman(level), "htg-grow__level"));
                col.Add(line);
                // The plain-text row recorded here is what CardRows returns.
                text.Add(names + " → " + fighter);
            }
        }

        void BuildCompact()
        {
            CompactCard.Clear();
            // Uses the same default fallback as the full card, so both show the same likes count.
            FreeConfig free = _game != null && _game.Free != null ? _game.Free : new FreeConfig();
            CompactCard.Add(KitText.L(Up(T("guide.mini.title")), "htg-mini__title"));
            CompactCard.Add(KitText.L(T("guide.mini.join", SideName(Side.Olympus), SideName(Side.Hades)), "htg-mini__line"));
            CompactCard.Add(KitText.L(T("guide.mini.gifts"), "htg-mini__line"));
            CompactCard.Add(KitText.L(T("guide.mini.likes", free.LikesPerFavor.ToString(CultureInfo.InvariantCulture)), "htg-mini__line"));
        }

        string BuildHint()
        {
            var bindings = _host.Bindings;
            var bits = new List<string>();
            // The settings entry is always present; its key comes from the binding, else from the
            // key.settings setting, else it is left out.
            string settings = KeyName(FirstBound(bindings.KeyOf("ui.settings"), _host.Settings.Get<string>("key.settings")));
            bits.Add((settings.Length > 0 ? settings + " / " : "") + "⚙ " + T("guide.hint.settings"));
            string overview = KeyName(bindings.KeyOf("cam.overview"));
            string orbit = KeyName(bindings.KeyOf("cam.orbit"));
            if (overview.Length > 0) bits.Add(overview + " " + T("guide.hint.camera"));
            if (orbit.Length > 0) bits.Add(orbit + " " + T("guide.hint.orbit"));
            string s1 = KeyName(bindings.KeyOf("spawn.olympus.1"));
            string s7 = KeyName(bindings.KeyOf("spawn.olympus.7"));
            // The test-spawn range appears only when both ends are bound.
            if (s1.Length > 0 && s7.Length > 0) bits.Add(s1 + "–" + s7 + " " + T("guide.hint.test"));
            return string.Join(" · ", bits.ToArray());
        }

        static string FirstBound(string primary, string fallback) => string.IsNullOrEmpty(primary) ? fallback : primary;

        // An empty assignment must stay empty.
        public static string KeyName(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            // Normalises each "+" part: "ctrl+digit1" becomes "Ctrl+1", "f12" becomes "F12",
            // "pageup" becomes "PageUp" and "ESCAPE" becomes "Escape". A part that is empty after
            // trimming is kept as it was.
            var parts = key.Trim().Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.StartsWith("Digit", StringComparison.OrdinalIgnoreCase) && p.Length == 6) p = p.Substring(5);
                if (p.Length == 0) continue;
                // A function key is up to three characters: F plus a number, such as F5 or F12.
                // "Fn" fails the number parse and becomes "Fn".
                bool fKey = p.Length <= 3 && (p[0] == 'f' || p[0] == 'F') && int.TryParse(p.Substring(1), out _);
                if (p.Equals("pageup", StringComparison.OrdinalIgnoreCase)) parts[i] = "PageUp";
                else if (p.Equals("pagedown", StringComparison.OrdinalIgnoreCase)) parts[i] = "PageDown";
                else parts[i] = p.Length == 1 || fKey ? p.ToUpperInvariant() : char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
            }
            return string.Join("+", parts);
        }

        void FillFirstRun()
        {
            _firstTitle.text = Up(T("guide.first.title"));
            _steps[0].Text.text = T("guide.first.connect");
            _steps[1].Text.text = T("guide.first.mode");
            string enter = KeyName(_host.Bindings.KeyOf("match.start"));
            // An unbound start action falls back to showing "Space".
            _steps[2].Text.text = T("guide.first.start", enter.Length > 0 ? enter : "Space");
        }

        Rect RectOf(int i)
        {
            // Every step has a home: a target is optional, and never used to go blank.
            VisualElement t = _steps[i].Target();
            // A target counts only once it has been laid out with a real size; an unlaid element
            // reports NaN or zero size.
            if (t != null) { var r = t.worldBound; if (r.width >= 1f && r.height >= 1f && !float.IsNaN(r.x)) return r; }
            Rect b = _ui.Root.worldBound;
            // The second step falls back to a top-right square, 48 px (40 in portrait) inset 16
            // px. Other steps fall back to a 200×60 box centred on the root.
            if (i == 1) { float s = _ui.Portrait ? 40f : 48f; return new Rect(b.xMax - 16f - s, b.yMin + 16f, s, s); }
            return new Rect(b.center.x - 100f, b.center.y - 30f, 200f, 60f);
        }

        // (start, tip): the tail starts at the bubble's edge, the tip stops just short of the target.
        (Vector2 start, Vector2 tip) Arrow(int i)
        {
            Rect target = RectOf(i);
            Rect bubble = _steps[i].Bubble.worldBound;
            // If the bubble has no layout yet, the arrow aims from the root's centre.
            Vector2 aim = bubble.width >= 1f && !float.IsNaN(bubble.x) ? bubble.center : _ui.Root.worldBound.center;
            // The tip sits 5 px outside the target's border, on the side facing the bubble.
            Vector2 tip = EdgePoint(target, aim, 5f);
            Vector2 start = bubble.width >= 1f && !float.IsNaN(bubble.x) ? EdgePoint(bubble, target.center, 0f) : aim;
            return (start, tip);
        }

        void PlaceArrows()
        {
            var pts = new List<(Vector2, Vector2)>(3);
            for (int i = 0; i < 3; i++)
            {
                var a = Arrow(i);
                // Points are converted from world space into Root's local space before they are
                // handed to the arrow element.
                pts.Add((Root.WorldToLocal(a.start), Root.WorldToLocal(a.tip)));
            }
            _arrows.Set(pts);
        }

        /// <summary>Point on the rect border toward another point, pushed out by gap.</summary>
        public static Vector2 EdgePoint(Rect r, Vector2 toward, float gap)
        {
            // Scales the direction until it meets the nearer border. For centre (0,0), a 100×40
            // rect and toward (100,10): sx = 0.5 and sy = 2, so the border point is (50,5), then
            // gap pushes it further along the direction.
            Vector2 c = r.center;
            Vector2 d = toward - c;
            // When the points coincide, the direction defaults to up to avoid a zero vector.
            if (d.sqrMagnitude < 0.0001f) d = Vector2.up;
            float hw = r.width * 0.5f, hh = r.height * 0.5f;
            float sx = Mathf.Abs(d.x) > 0.0001f ? hw / Mathf.Abs(d.x) : float.MaxValue;
            float sy = Mathf.Abs(d.y) > 0.0001f ? hh / Mathf.Abs(d.y) : float.MaxValue;
            float s = Mathf.Min(sx, sy);
            return c + d * s + d.normalized * gap;
        }

        void OnRoundEnd(RoundSummary s)
        {
            if (!_built) return;
            // Without the kit's summary card there is nothing to fill.
            var card = _ui.Hud.Summary.Q(null, "kit-summary__card");
            if (card == null) return;
            Match m = _game != null ? _game.Match : HtgGame.I != null ? HtgGame.I.Match : null;
            // Waiting right after a final match would mislabel; Over is the guard.
            bool final = m != null && m.Phase == MatchPhase.Over;

            // Removes elements with these names, if present, before a new box is added.
            foreach (string name in new[] { "summary-mvp", "summary-rows", "summary-guide" }) card.Q(name)?.RemoveFromHierarchy();
            var winner = card.Q<Label>(null, "kit-summary__winner");
            var title = card.Q<Label>(null, "kit-summary__title");
            // Only a final match rewrites the title and the winner line; a draw uses the
            // hud.matchDraw text.
            if (final)
            {
                if (title != null) title.text = T("guide.summary.champions");
                if (winner != null)
                    winner.text = m.Winner == Side.None ? T("hud.matchDraw") : T("guide.summary.champion", SideName(m.Winner));
            }

            var box = KitText.E("htg-sum", "summary-guide");
            if (m != null)
            {
                int sc = m.Score(Side.Olympus), sh = m.Score(Side.Hades);
                // Both formats receive the Olympus score first and the Hades score second.
                box.Add(KitText.L(T(final ? "guide.summary.final" : "guide.summary.score", sc, sh), "htg-sum__score"));
            }
            var cols = KitText.E("htg-sum__cols", null);
            HtgGame owner = _game != null ? _game : HtgGame.I;
            ArenaGame game = owner?.Game;
            // A final match ranks supporters over all rounds, otherwise only the current round; up
            // to 400 entries are searched.
            IReadOnlyList<(Viewer user, long points)> top = _host.Board.Top(
                final ? BoardScope.Match : BoardScope.Round, 400);
            foreach (Side side in new[] { Side.Olympus, Side.Hades })
            {
                var col = KitText.E("htg-sum__col htg-sum__col--" + (side == Side.Hades ? "hades" : "olympus"), null);
                col.Add(KitText.L(Up(SideName(side)), "htg-sum__side"));
                col.Add(KitText.L(T("guide.summary.top"), "htg-sum__sub"));
                (Viewer user, long points) pick = (null, 0);
                // Chat joins are cleared when the round ends, before this runs; the kit's team (1
                // Olympus, 2 Hades) still holds the side the viewer joined for the match.
                if (game != null) foreach (var item in top)
                    if (item.user != null && SideAtEnd(game, item.user) == side) { pick = item; break; }
                var row = KitText.E("htg-sum__row", null);
                if (pick.user != null)
                {
                    var av = new AvatarView(false);
                    av.Set(pick.user, _host.Avatars);
                    row.Add(av);
                    row.Add(KitText.L(KitText.NoUrl(pick.user.Display), "htg-sum__name"));
                    row.Add(KitText.L(pick.points.ToString("N0", CultureInfo.InvariantCulture), "htg-sum__pts"));
                }
                else row.Add(KitText.L(T("guide.summary.nobody"), "htg-sum__name"));
                col.Add(row);
                cols.Add(col);
            }
            box.Add(cols);
            // The box goes right after the winner label if one exists, else at the end; the clamp
            // keeps the index valid.
            int at = winner != null ? card.IndexOf(winner) + 1 : card.childCount;
            card.Insert(Mathf.Clamp(at, 0, card.childCount), box);
            card.EnableInClassList("htg-champion", final);
            // Starting this countdown hides the full card until Tick runs it out and hides the
            // summary.
            _summaryLeft = final ? ChampionSeconds : SummarySeconds;
        }

        static string SideKey(Viewer v) => string.IsNullOrEmpty(v.UserId) ? v.UniqueId : v.UserId;
        static Side SideAtEnd(ArenaGame game, Viewer v)
        {
            var s = game.SideOf(SideKey(v));
            return s != Side.None ? s : v.Team == 1 ? Side.Olympus : v.Team == 2 ? Side.Hades : Side.None;
        }
        static string Roman(int level) => Numerals[Mathf.Clamp(level, 1, 7)];
        /// <summary>
        /// Rounds to two decimals and drops trailing zeros: 12.345 gives "12.35" and 3.0 gives "3".
        /// </summary>
        static string Num(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        string SideName(Side s) => T(s == Side.Hades ? "side.hades" : "side.olympus");
        /// <summary>
        /// Before the host is known, the key itself is returned as the text.
        /// </summary>
        string T(string key, params object[] args) => _host != null ? _host.T(key, args) : key;
        static string Up(string s) => string.IsNullOrEmpty(s) ? s : s.ToUpper(CultureInfo.InvariantCulture);
    }
}
