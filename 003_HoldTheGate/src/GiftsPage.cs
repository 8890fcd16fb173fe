/*
 * Edits the list that maps gift names to a side and level, stored as JSON under the "gifts.map"
 * setting. Every edit copies the game's current rows through Rows, changes the copy and writes it
 * back through Commit. The list is redrawn by the settings change handler calling Fill, not
 * patched in place. Build lays out an add row with catalogue search, the mapping list and a status
 * line, and FillResults redraws the search hits as the query changes. TestGift sends a gift
 * through the game and keeps a status key with its arguments, so the message survives a rebuild
 * and can be checked without translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>Gift → fighter mapping editor. Rows carry a side flip and a level
    /// cycle; adding goes through an autocomplete search so gift names never
    /// have to be typed from memory.</summary>
    public sealed class GiftsPage
    {
        public const string Group = "gifts";
        /// <summary>
        /// Most catalogue hits shown for one query.
        /// </summary>
        private const int SearchMax = 8;

        private readonly HtgGame _g;
        private readonly KitHost _h;
        /// <summary>
        /// Null before Build; _list and _results are nulled again by Dispose. Fill and FillResults
        /// return early while their target is null.
        /// </summary>
        private VisualElement _list, _results, _root;
        private Label _status;
        private TextField _search;
        /// <summary>Last status, by key (language-independent) so a test can tell
        /// "sent" from "queued" instead of comparing display text.</summary>
        private string _statusKey;
        public string StatusKey => _statusKey;
        /// <summary>
        /// Arguments kept with the key so Build and Status can translate the same message again.
        /// </summary>
        private object[] _statusArgs;
        public string Status => _statusKey == null ? "" : _h.T(_statusKey, _statusArgs);
        private Action<string> _onChanged;
        /// <summary>
        /// Side and level for the next gift picked from search. They live on the page object, so
        /// they survive rebuilds.
        /// </summary>
        private Side _addSide = Side.Olympus;
        private int _addLevel = 1;

        private GiftsPage(HtgGame g, KitHost h) { _g = g; _h = h; }

        public static GiftsPage Install(HtgGame g, KitHost h, SettingsPanel panel)
        {
            var p = new GiftsPage(g, h);
            panel.AddPage(Group, "group.gifts", p.Build);
            // There is no own-write flag here. Any change to this key, including one made by
            // Commit, rebuilds the list.
            p._onChanged = key => { if (key == "gifts.map") p.Fill(); };
            h.Settings.Changed += p._onChanged;
            return p;
        }

        public void Dispose()
        {
            // Drops the subscription made in Install. Nulling the containers turns later Fill and
            // FillResults calls into no-ops.
            if (_onChanged != null && _h?.Settings != null) _h.Settings.Changed -= _onChanged;
            _onChanged = null;
            _list = null;
            _results = null;
        }

        // -------------------------------------------------------------- model

        /// <summary>Adds or replaces a gift. Matching is case-insensitive and
        /// exact: "Чупа Чупс" and "чупа чупс" are the same gift.</summary>
        public bool AddGift(string name, Side side, int level)
        {
            // A blank name or an Unknown side returns false before anything is written.
            name = (name ?? "").Trim();
            if (name.Length == 0 || side == Side.None) return false;
            // Level is clamped to 1..7, so 0 is stored as 1.
            level = Math.Max(1, Math.Min(Roster.Levels, level));
            var rows = Rows();
            // Compares trimmed names and ignores case. So " rose" replaces an existing "Rose" row
            // at the same position, with the new spelling "rose".
            int i = rows.FindIndex(r => string.Equals(r.Gift.Trim(), name, StringComparison.OrdinalIgnoreCase));
            var row = new GiftMap.Row { Gift = name, Side = side, Level = level };
            if (i >= 0) rows[i] = row; else rows.Add(row);
            Commit(rows);
            return true;
        }

        /// <summary>Case-insensitive exact-match lookup across the current rows —
        /// the same rule <see cref="AddGift"/> uses to decide "replace or append".</summary>
        public int IndexOf(string name) =>
            _g.Gifts.Rows.FindIndex(r => r != null &&
                string.Equals((r.Gift ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The index is a position in the copy that Rows returns. Out-of-range values are ignored,
        /// and nothing is written.
        /// </summary>
        public void RemoveAt(int index)
        {
            var rows = Rows();
            if (index < 0 || index >= rows.Count) return;
            rows.RemoveAt(index);
            Commit(rows);
        }

        /// <summary>
        /// Unknown is refused like an out-of-range index, and the row is left as it was.
        /// </summary>
        public void SetSideAt(int index, Side side)
        {
            var rows = Rows();
            if (index < 0 || index >= rows.Count || side == Side.None) return;
            rows[index].Side = side;
            Commit(rows);
        }

        /// <summary>
        /// Clamped like AddGift, so 9 becomes 7.
        /// </summary>
        public void SetLevelAt(int index, int level)
        {
            var rows = Rows();
            if (index < 0 || index >= rows.Count) return;
            rows[index].Level = Math.Max(1, Math.Min(Roster.Levels, level));
            Commit(rows);
        }

        /// <summary>Sends a gift as if it had been donated and reports in the
        /// status line what the current match phase does with it.</summary>
        public void TestGift(string name)
        {
            // Without a game nothing is sent and the status line keeps its last message.
            if (_g.Game == null) return;
            // The phase is read before sending, so the message describes the phase the gift
            // arrived in, even if the send changes it.
            MatchPhase was = _g.Match.Phase;
            _g.SendTestGift(name);
            // Playing reports "sent", Over and Waiting have their own queued texts, and any other
            // phase gets the generic one. Only Waiting passes the start key as the second argument;
            // every other phase passes an empty string.
            Say(was == MatchPhase.Playing ? "page.gifts.sent"
                : was == MatchPhase.Over ? "page.gifts.queuedOver"
                : was == MatchPhase.Waiting ? "page.gifts.queuedStart"
                : "page.gifts.queued", name,
                was == MatchPhase.Waiting ? StartKey() : "");
        }

        /// <summary>The key that starts a match, or a note that none is bound.
        /// Shown in the status line so the test gift's "press X" prompt is about
        /// the same key as the game's own.</summary>
        private string StartKey()
        {
            // An empty key name means nothing is bound, so the translated unbound note is shown
            // instead.
            string b = GuideOverlay.KeyName(_h.Bindings.KeyOf("match.start"));
            return b.Length > 0 ? b : _h.T("hud.keyUnbound");
        }

        /// <summary>
        /// Writes an empty map through the ordinary settings path, so the change handler redraws
        /// the list.
        /// </summary>
        public void Reset() => _h.Settings.Set("gifts.map", "");

        /// <summary>
        /// Fresh copies of each non-null row, so edits change nothing in the game's own list until
        /// Commit writes them.
        /// </summary>
        private List<GiftMap.Row> Rows() =>
            _g.Gifts.Rows.Where(r => r != null)
                      .Select(r => new GiftMap.Row { Gift = r.Gift, Side = r.Side, Level = r.Level })
                      .ToList();

        /// <summary>
        /// Saves the whole list at once. Every edit goes through here to the setting.
        /// </summary>
        private void Commit(List<GiftMap.Row> rows) =>
            _h.Settings.Set("gifts.map", new GiftMap { Rows = rows }.ToJson());

        private void Say(string key, params object[] args)
        {
            // Stored even before Build, so a later Build shows the last message.
            _statusKey = key;
            _statusArgs = args;
            if (_status != null) _status.text = _h.T(key, args);
        }

        private static Button Btn(string name, string text, Action click, string extra = null)
        {
            var b = new Button(click) { name = name };
            b.text = text;
            b.AddToClassList("kit-btn");
            b.AddToClassList("kit-btn--ghost");
            b.AddToClassList("kit-btn--small");
            if (extra != null) b.AddToClassList(extra);
            return b;
        }

        private string SideName(Side s) => _h.T(s == Side.Hades ? "side.hades" : "side.olympus");

        private Button SidePill(string name, Side side, Action click)
        {
            // The colour class follows the side given at creation. The add-row pill swaps it
            // itself on click.
            var b = Btn(name, SideName(side), click, "htg-pill");
            b.AddToClassList(side == Side.Hades ? "htg-pill--hades" : "htg-pill--olympus");
            b.tooltip = _h.T("page.gifts.sideTip");
            return b;
        }

        private Button LevelBox(string name, int level, Action<int> set)
        {
            // cur is this button's own copy, so clicks cycle on from the level it was built with.
            int cur = level;
            var b = Btn(name, "L" + level, null, "htg-level");
            b.tooltip = _h.T("page.gifts.levelTip");
            // cur % 7 + 1 cycles through 1 to 7 and wraps: 3 becomes 4, and 7 becomes 1. The text
            // updates before set runs.
            b.clicked += () => { cur = cur % Roster.Levels + 1; b.text = "L" + cur; set(cur); };
            return b;
        }

        private VisualElement Build()
        {
            _root = KitText.E("htg-page", "gifts-page");
            _root.Add(KitText.L(_h.T("page.gifts.hint"), "kit-help"));

            var add = KitText.E("htg-page__add", "gift-add");
            var row = KitText.E("kit-field-row", null);
            // Keeps the previous search text across rebuilds, because _search still points at the
            // old field at this moment.
            _search = new TextField { name = "gift-add-search", maxLength = 40, value = _search?.value ?? "" };
            _search.AddToClassList("htg-page__search");
            _search.tooltip = _h.T("page.gifts.searchTip");
            // Each change to the query redraws the hit list.
            _search.RegisterValueChangedCallback(_ => FillResults());
            // Built without a click action. The handler below flips _addSide and updates the text
            // and both colour classes in place.
            var sidePill = SidePill("gift-add-side", _addSide, null);
            sidePill.clicked += () =>
            {
                _addSide = _addSide == Side.Olympus ? Side.Hades : Side.Olympus;
                sidePill.text = SideName(_addSide);
                sidePill.EnableInClassList("htg-pill--hades", _addSide == Side.Hades);
                sidePill.EnableInClassList("htg-pill--olympus", _addSide == Side.Olympus);
            };
            row.Add(KitText.L(_h.T("page.gifts.add"), "kit-setting-row__label"));
            row.Add(_search);
            row.Add(sidePill);
            row.Add(LevelBox("gift-add-level", _addLevel, v => _addLevel = v));
            add.Add(row);
            _results = KitText.E("htg-page__results", "gift-results");
            add.Add(_results);
            _root.Add(add);

            _list = KitText.E("htg-page__list", "gift-list");
            _root.Add(_list);
            // Restores the last status message after a rebuild.
            _status = KitText.L(_statusKey != null ? _h.T(_statusKey, _statusArgs) : "", "kit-help");
            _status.name = "gifts-status";
            _root.Add(_status);
            _root.Add(Btn("gifts-reset", _h.T("page.gifts.reset"), Reset));
            // Both lists are filled now, so the new page shows the current map and the hits for
            // any kept query.
            Fill();
            FillResults();
            return _root;
        }

        /// <summary>Rebuilds the mapping rows. Indices in the click handlers refer
        /// to the row's position at build time, so every edit rebuilds from the
        /// stored list rather than mutating the UI in place.</summary>
        private void Fill()
        {
            if (_list == null) return;
            _list.Clear();
            // Reads the game's live rows, not the copy that edits use.
            var rows = _g.Gifts.Rows;
            if (rows.Count == 0)
            {
                // The empty-list hint gets the reset button's label as its argument.
                var none = KitText.L(_h.T("page.gifts.none", _h.T("page.gifts.reset")), "kit-help");
                none.AddToClassList("htg-page__none");
                _list.Add(none);
            }
            for (int i = 0, n = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r == null) continue;
                string gift = r.Gift;
                // The row's build-time position among the non-null rows, the copy that the edit
                // methods index; click handlers use it.
                int at = n++;
                // The catalogue entry may be missing. The coin tooltip is set only when one is
                // found.
                var info = GiftCatalog.Default.Find(gift);
                var el = KitText.E("htg-giftrow", "gift-row-" + i);
                el.Add(new GiftIcon(info, 36));
                var name = KitText.L(gift, "htg-giftrow__name");
                if (info != null) name.tooltip = _h.T("page.gifts.coins", info.Coins);
                el.Add(name);
                // Flips from the side this row had when drawn. The rebuild after the write shows
                // the new side.
                el.Add(SidePill("gift-side-" + i, r.Side, () => SetSideAt(at,
                            r.Side == Side.Hades ? Side.Olympus : Side.Hades)));
                el.Add(LevelBox("gift-level-" + i, r.Level, v => SetLevelAt(at, v)));
                // The test sends the gift under its mapped name.
                var test = Btn("gift-test-" + i, "▶", () => TestGift(gift));
                test.tooltip = _h.T("page.gifts.testTip");
                var del = Btn("gift-del-" + i, "✕", () => RemoveAt(at));
                del.tooltip = _h.T("page.gifts.deleteTip");
                el.Add(test);
                el.Add(del);
                _list.Add(el);
            }
        }

        /// <summary>Shows the autocomplete matches for what is being typed.</summary>
        private void FillResults()
        {
            if (_results == null) return;
            _results.Clear();
            string q = (_search?.value ?? "").Trim();
            if (q.Length == 0) return; // nothing to suggest from yet; the catalogue is not dumped
            var found = GiftCatalog.Default.Search(q, SearchMax);
            if (found.Count == 0)
                _results.Add(KitText.L(_h.T("page.gifts.noMatch"), "kit-help"));
            for (int j = 0; j < found.Count; j++)
            {
                var info = found[j];
                var row = KitText.E("htg-giftrow htg-giftrow--result", "gift-result-" + j);
                row.Add(new GiftIcon(info, 28));
                row.Add(KitText.L(info.Name, "htg-giftrow__name"));
                row.Add(KitText.L(_h.T("page.gifts.coins", info.Coins), "kit-help"));
                // Adds with the current add-row side and level. An existing row with the same name
                // is replaced.
                row.Add(Btn("gift-pick-" + j, "+", () =>
                {
                    AddGift(info.Name, _addSide, _addLevel);
                    // Clears without notify so the query callback does not fire, then redraws
                    // once. The empty query leaves the hit list empty.
                    _search.SetValueWithoutNotify("");
                    FillResults();
                }));
                _results.Add(row);
            }
        }
    }
}
