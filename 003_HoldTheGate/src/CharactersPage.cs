/*
 * Edits per-level fighter stats, stored as one JSON roster under the "roster.stats" setting.
 * Install registers Build with the settings panel and subscribes to setting changes. Build creates
 * the root and a 300 ms tick, and Fill redraws everything from the stored roster whenever the
 * level changes or another writer changes the setting. Each field edit is parsed, passed to Set
 * (clamp, mirror when linked, save), and then the stored value is read back into the field, so the
 * display shows what was actually kept. The _own flag, raised only while Save writes, lets the
 * change handler tell the page's own writes from outside ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelreLio.Kit;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>Stat tweaker. Values are entered in percent for armor and in plain
    /// units elsewhere; everything is clamped and parsed with an invariant
    /// culture so "1.5" means the same thing on every machine.</summary>
    public sealed class CharactersPage
    {
        /// <summary>
        /// Page id passed to the panel when the page is registered in Install.
        /// </summary>
        public const string Group = "characters";

        /// <summary>
        /// Every stat in enum declaration order. Fill draws one row per entry in this order, and
        /// any stat without its own case in Clamp, Read and Write falls to their default branch.
        /// </summary>
        private static readonly CharStat[] All = (CharStat[])Enum.GetValues(typeof(CharStat));

        private readonly HtgGame _g;
        private readonly KitHost _h;
        /// <summary>
        /// Null until the panel calls Build, and again after Dispose. Fill returns early while it
        /// is null, so setting changes before the page is shown do no work.
        /// </summary>
        private VisualElement _root;
        /// <summary>Preview buttons, kept so the refresh tick can grey them out
        /// without rebuilding the page.</summary>
        private Button _previewOlympus, _previewHades;
        /// <summary>
        /// Kept so Dispose can unsubscribe the same delegate that Install added.
        /// </summary>
        private Action<string> _onChanged;
        /// <summary>
        /// The repeating preview refresh created in Build. It is paused on detach and on Dispose.
        /// </summary>
        private IVisualElementScheduledItem _tick;
        /// <summary>
        /// True only during Save's settings write, so a change event raised inside that call does
        /// not rebuild the page over the field being edited.
        /// </summary>
        private bool _own;

        /// <summary>
        /// Text fields for the current level, keyed by side and stat, so a linked edit can update
        /// the matching field in the other column. Cleared and refilled on every Fill.
        /// </summary>
        private readonly Dictionary<(Side, CharStat), TextField> _fields
            = new Dictionary<(Side, CharStat), TextField>();
        /// <summary>
        /// Level being edited, from 1 to 7. Every stat read and write goes through this level.
        /// </summary>
        private int _level = 1;
        /// <summary>
        /// Mirror flag used by Set. It lives only on this object, is not saved, and starts on.
        /// </summary>
        public bool Linked { get; set; } = true;

        private CharactersPage(HtgGame g, KitHost h) { _g = g; _h = h; }

        public int Level
        {
            get => _level;
            set
            {
                // Clamps into 1..7, so setting 0 gives 1 and 9 gives 7. An unchanged value skips
                // the rebuild.
                int v = Math.Max(1, Math.Min(7, value));
                if (v == _level) return;
                _level = v;
                // Redraws the fields, portraits, names and level highlight for the new level.
                Fill();
            }
        }

        /// <summary>False when there is no live match to run a test in.</summary>
        public bool CanPreview => _g.CanPreview;

        /// <summary>
        /// Subscribes to the host's settings at once, so the host must already have Settings. The
        /// page's elements are only made later, when the panel calls Build. Dispose drops the
        /// subscription.
        /// </summary>
        public static CharactersPage Install(HtgGame g, KitHost h, SettingsPanel panel)
        {
            var p = new CharactersPage(g, h);
            panel.AddPage(Group, "group.characters", p.Build);
            // Our own saves already show the value in the field; only an outside
            // change needs the page rebuilt.
            p._onChanged = key => { if (key == "roster.stats" && !p._own) p.Fill(); };
            h.Settings.Changed += p._onChanged;
            return p;
        }

        public void Dispose()
        {
            // The null checks let Dispose run twice, or against a host without settings, without
            // throwing.
            if (_onChanged != null && _h?.Settings != null) _h.Settings.Changed -= _onChanged;
            _onChanged = null;
            // Pausing the tick and dropping the root makes any later Fill return early.
            _tick?.Pause();
            _root = null;
        }

        // -------------------------------------------------------------- model

        /// <summary>Bounds per stat. A shield may be empty; health never drops
        /// below one.</summary>
        public static double Clamp(CharStat s, double v)
        {
            // NaN or infinite input becomes 0 before the bounds are applied, so NaN health ends at
            // 1 and NaN armor at 0.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            switch (s)
            {
                case CharStat.Hp:            return Math.Max(1, Math.Min(1_000_000, v));
                // Armor is bounded in percent, so 95 becomes 80, which Write then stores as 0.8.
                case CharStat.Armor:         return Math.Max(0, Math.Min(80, v)); // percent
                case CharStat.Shield:        return Math.Max(0, Math.Min(1_000_000, v));
                case CharStat.Attack:        return Math.Max(0, Math.Min(100_000, v));
                case CharStat.SkillPower:    return Math.Max(0, Math.Min(1_000_000, v));
                // Cooldown has a floor of 1 rather than 0, so 0 becomes 1. The ceiling is 120.
                case CharStat.SkillCooldown: return Math.Max(1, Math.Min(120, v));
                default:                     return Math.Max(0, Math.Min(30, v)); // radius
            }
        }

        /// <summary>
        /// Parses the setting again on every call, so Get, Set and Fill always see the latest saved
        /// roster, including outside edits.
        /// </summary>
        private Roster Stored() => Roster.FromJson(_h.Settings.Get<string>("roster.stats"));

        /// <summary>Stats are displayed armor as a percentage. Doing it in one
        /// place keeps the field, the save and a re-read in agreement.</summary>
        private static double Read(FighterStats st, CharStat s) => s switch
        {
            CharStat.Hp            => st.Hp,
            CharStat.Armor         => Math.Round(st.Armor * 100, 2),
            CharStat.Shield        => st.Shield,
            CharStat.Attack        => st.Attack,
            CharStat.SkillPower    => st.SkillPower,
            CharStat.SkillCooldown => st.SkillCooldown,
            _                      => st.SkillRadius,
        };

        /// <summary>
        /// Inverse of Read. Armor entered as 25 is stored as 0.25, and Read turns that back into
        /// 25.
        /// </summary>
        private static void Write(FighterStats st, CharStat s, double v)
        {
            switch (s)
            {
                case CharStat.Hp:            st.Hp = v; break;
                case CharStat.Armor:         st.Armor = v / 100; break;
                case CharStat.Shield:        st.Shield = v; break;
                case CharStat.Attack:        st.Attack = v; break;
                case CharStat.SkillPower:    st.SkillPower = v; break;
                case CharStat.SkillCooldown: st.SkillCooldown = v; break;
                default:                     st.SkillRadius = v; break;
            }
        }

        /// <summary>
        /// Returns the display value, so armor comes back in percent.
        /// </summary>
        public double Get(Side side, CharStat s) => Read(Stored().Get(side, _level), s);

        /// <summary>Writes a stat, mirrored to the other fighter while <see cref="Linked"/>.</summary>
        public void Set(Side side, CharStat s, double value)
        {
            // Clamping happens before mirroring, so both sides receive the same bounded value.
            value = Clamp(s, value);
            var r = Stored();
            // When linked, both sides are written whichever side was edited. Otherwise only the
            // given side is written.
            foreach (var target in Linked ? new[] { Side.Olympus, Side.Hades } : new[] { side })
            {
                var st = r.Get(target, _level).Clone();
                Write(st, s, value);
                // Only the current level is written for each side; the other levels keep their
                // values.
                r.Set(target, _level, st, false);
            }
            // A single save covers both sides, so a linked edit makes one settings write.
            Save(r);
        }

        /// <summary>
        /// Goes through the ordinary settings write with _own down, so if a change event follows,
        /// the handler rebuilds the page to show the new values.
        /// </summary>
        public void Reset() =>
            // Setting it to nothing restores the shipped defaults.
            _h.Settings.Set("roster.stats", "");

        /// <summary>Runs the fighter's skill right now, so a number can be
        /// judged in motion instead of inferred.</summary>
        public bool Preview(Side side, int level) => _g.PreviewSkill(side, level);

        private void Save(Roster r)
        {
            // The flag is up only for the write. The finally block clears it even if the write
            // throws, so later outside changes still rebuild the page.
            _own = true;
            try { _h.Settings.Set("roster.stats", r.ToJson()); }
            finally { _own = false; }
        }

        // -------------------------------------------------------------- view

        private VisualElement Build()
        {
            // A new root is made on every Build. Fill populates it, and the tick then keeps the
            // preview buttons in step with CanPreview.
            _root = KitText.E("htg-page", "characters-page");
            Fill();

            // Disabling and enabling a button is not a mutation from our side,
            // so watch it. Two buttons per tick is nothing.
            _tick = _root.schedule.Execute(RefreshPreview).Every(300);
            // Detach pauses and reattach resumes, so the check runs only while the page is on a
            // panel.
            _root.RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
            _root.RegisterCallback<AttachToPanelEvent>(_ => _tick?.Resume());
            return _root;
        }

        private void Fill()
        {
            if (_root == null) return;
            // Full rebuild: every child and every field reference is dropped, then recreated from
            // the stored roster.
            _root.Clear();
            _fields.Clear();

            _root.Add(KitText.L(_h.T("page.chars.hint"), "kit-help"));

            var lvlRow = KitText.E("htg-levels", "chars-levels");
            lvlRow.Add(KitText.L(_h.T("page.chars.level"), "kit-setting-row__label"));
            for (int l = 1; l <= 7; l++)
            {
                // Per-iteration copy. The for variable is shared across iterations, so capturing l
                // directly would make every button set level 8, which is then clamped to 7.
                int lv = l;
                var b = new Button(() => Level = lv) { name = "chars-level-" + l };
                b.text = l.ToString();
                b.AddToClassList("kit-btn");
                b.AddToClassList("kit-btn--small");
                b.AddToClassList("htg-levelbtn");
                // Only the button for the current level gets the highlight class.
                b.EnableInClassList("htg-levelbtn--on", l == _level);
                lvlRow.Add(b);
            }
            _root.Add(lvlRow);

            var link = new Toggle(_h.T("page.chars.link")) { name = "chars-link" };
            link.value = Linked;
            link.tooltip = _h.T("page.chars.linkTip");
            // The toggle only flips the flag. Existing fields keep their values until the next
            // edit.
            link.RegisterValueChangedCallback(e => Linked = e.newValue);
            _root.Add(link);

            var cols = KitText.E("htg-cols", "chars-cols");
            // The roster is read once, for every field in this build.
            var roster = Stored();
            _previewOlympus = _previewHades = null;
            foreach (Side side in new[] { Side.Olympus, Side.Hades })
            {
                var col = KitText.E("htg-col htg-col--" + (side == Side.Hades ? "hades" : "olympus"),
                                    "chars-col-" + side.ToString());
                var head = KitText.E("htg-col__head", null);
                head.Add(HtgPortraits.Make(side, _level, "htg-portrait--big"));
                var names = KitText.E("htg-col__names", null);
                names.Add(KitText.L(_h.T("side." + (side == Side.Hades ? "hades" : "olympus")), "htg-col__title"));
                names.Add(KitText.L(_h.T($"fighter.{(side == Side.Hades ? "hades" : "olympus")}.{_level}"), "htg-col__sub"));
                head.Add(names);
                col.Add(head);

                var stored = roster.Get(side, _level);
                foreach (var s in All)
                {
                    var stat = s;
                    var row = KitText.E("kit-field-row htg-statrow", null);
                    row.Add(KitText.L(StatLabel(s) + (s == CharStat.Armor ? " %" : ""), "htg-statrow__label"));
                    var tf = new TextField { name = "chars-" + s.ToString().ToLowerInvariant() + "-" + side.ToString() };
                    // With isDelayed, the change callback fires when the edit is committed rather
                    // than on every keystroke, so each edit saves once.
                    tf.maxLength = 9;
                    tf.isDelayed = true;
                    tf.value = Fmt(Read(stored, s));
                    tf.AddToClassList("htg-statrow__input");
                    _fields[(side, s)] = tf;
                    tf.RegisterValueChangedCallback(e =>
                    {
                        // Unparseable text, including an empty field, puts the stored value back
                        // without saving anything.
                        if (!TryParse(e.newValue, out var v))
                        {
                            tf.SetValueWithoutNotify(Fmt(Get(side, stat)));
                            return;
                        }
                        Set(side, stat, v);
                        // The field re-reads the saved value, so out-of-range input is replaced:
                        // typing 500 for armor shows 80.
                        tf.SetValueWithoutNotify(Fmt(Get(side, stat)));
                        // Keeping the other column in step avoids the frequent
                        // "why did only one change" bug. Unlink to make them differ.
                        if (Linked)
                        {
                            var other = side == Side.Olympus ? Side.Hades : Side.Olympus;
                            // SetValueWithoutNotify keeps the other field's own callback from
                            // firing and saving a second time.
                            if (_fields.TryGetValue((other, stat), out var otherField))
                                otherField.SetValueWithoutNotify(Fmt(Get(other, stat)));
                        }
                    });
                    row.Add(tf);
                    col.Add(row);
                }

                // Reads _level when clicked. Fill runs on every level change, so this matches the
                // column on screen.
                var preview = new Button(() => Preview(side, _level)) { name = "chars-preview-" + side.ToString() };
                preview.text = _h.T("page.chars.preview");
                preview.AddToClassList("kit-btn");
                preview.AddToClassList("kit-btn--primary");
                preview.AddToClassList("kit-btn--small");
                col.Add(preview);
                // Stored so RefreshPreview can enable or disable the buttons between rebuilds.
                if (side == Side.Olympus) _previewOlympus = preview; else _previewHades = preview;

                cols.Add(col);
            }
            _root.Add(cols);

            var reset = new Button(Reset) { name = "chars-reset" };
            reset.text = _h.T("page.chars.reset");
            reset.AddToClassList("kit-btn");
            reset.AddToClassList("kit-btn--ghost");
            reset.AddToClassList("kit-btn--small");
            _root.Add(reset);

            // Sets the new buttons' state now instead of waiting for the next tick.
            RefreshPreview();
        }

        /// <summary>
        /// Translation key is built from the lower-case enum name, e.g. "stat.hp".
        /// </summary>
        private string StatLabel(CharStat s) => _h.T("stat." + s.ToString().ToLowerInvariant());

        private void RefreshPreview()
        {
            // Read once so both buttons get the same state and tooltip.
            bool can = CanPreview;
            foreach (var b in new[] { _previewOlympus, _previewHades })
            {
                if (b == null) continue;
                b.SetEnabled(can);
                b.tooltip = can ? _h.T("page.chars.previewTip") : _h.T("page.chars.previewBlocked");
            }
        }

        /// <summary>Up to two decimals, enough to tell armor steps apart.</summary>
        private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Trims the text and turns a comma into a dot before an invariant-culture parse, so "1,5"
        /// and "1.5" both give 1.5. Null is read as empty and fails.
        /// </summary>
        private static bool TryParse(string s, out double v) =>
            double.TryParse((s ?? "").Trim().Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
