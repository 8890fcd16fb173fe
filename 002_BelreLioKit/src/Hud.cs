/*
 * Builds a UI Toolkit overlay under the given parent and keeps it in step with the host. The
 * constructor creates the widgets, subscribes to the host's events, then refreshes everything
 * once. Tick must be called each frame with elapsed seconds. It ages running toasts, refills free
 * rows from the priority queue and the folded join count, redraws leaderboard and vote every
 * quarter second, and counts down the summary. Toast requests either evict weaker running rows,
 * show at once or wait in _queue; Fill and Pop later move them into ShowToast, while ApplyLayout
 * applies scale, saved positions and visibility from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelreLio.Kit.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    /// <summary>
    /// In-world HUD: connection status, preview badge, leaderboard, gift
    /// list, toasts, vote and the round summary. Strings come from the
    /// host's localisation, and every widget can be hidden or moved through
    /// the settings.
    ///
    /// <para>At most <see cref="MaxToasts"/> toasts show at once. What falls
    /// past that <b>waits in a FIFO</b> ordered by priority rather than
    /// being dropped, and joins arriving in a burst are folded into one
    /// line.</para>
    /// </summary>
    public sealed class Hud
    {
        /// <summary>
        /// Cap on _live; both Toast and Fill stop adding rows once it is reached.
        /// </summary>
        public const int MaxToasts = 4;
        /// <summary>
        /// Once _queue grows past this, Toast sheds entries until it is back at this size.
        /// </summary>
        public const int MaxQueued = 24;
        public const int BoardRows = 5;
        /// <summary>
        /// Each toast's lifetime, counted down per frame in Tick.
        /// </summary>
        public const float ToastSeconds = 4f;
        /// <summary>
        /// How long the round summary stays up. It outlives the toasts and
        /// hides by itself; nothing waits for it.
        /// </summary>
        public const float SummarySeconds = 12f;
        /// <summary>
        /// _boardT starts at zero, so the first Tick redraws board and vote at once.
        /// </summary>
        public const float BoardRefresh = 0.25f;

        private readonly KitHost _h;
        public  readonly VisualElement Root, Status, PreviewBadge, Leaderboard, GiftList, Toasts, Vote, Summary;
        private readonly VisualElement _statusDot, _boardRows, _giftRows, _voteRows, _summaryCard;
        private readonly Label _statusText, _boardTitle, _giftTitle, _voteTitle;
        /// <summary>
        /// Maps the id used in the "hud.&lt;id&gt;.x" and "hud.&lt;id&gt;.y" settings to its
        /// element; ApplyLayout walks only these, so Summary and PreviewBadge are never scaled or
        /// moved.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _widgets;
        /// <summary>
        /// Kept ordered by descending priority, with equal priorities in arrival order; Toast's
        /// insertion keeps this and Pop relies on it.
        /// </summary>
        private readonly List<(string text, Viewer who, string cls, ToastPriority pri)> _queue = new();
        /// <summary>
        /// Rows on screen with their remaining seconds, in the order shown, so FindIndex in Toast
        /// finds the oldest row of a rung.
        /// </summary>
        private readonly List<(VisualElement el, float left, ToastPriority pri)> _live = new();
        /// <summary>
        /// Joins since the last folded toast; _joinText and _joinViewer hold only the first of the
        /// burst.
        /// </summary>
        private int _joins;
        private string _joinText;
        private Viewer _joinViewer;
        /// <summary>
        /// A positive _summaryLeft means the summary countdown is running.
        /// </summary>
        private float _boardT, _summaryLeft;
        /// <summary>
        /// Unscaled time of the last like toast per user id; viewers without an id share the "" key
        /// and so share one throttle.
        /// </summary>
        private readonly Dictionary<string, float> _likeToastAt = new();
        public const float LikeToastEvery = 30f;
        // ---- knobs -------------------------------------------------------
        public bool JoinToasts = true;
        /// <summary>Returns the toast text, an extra style class and whether
        /// it is urgent for a gift. An empty or null text keeps the stock
        /// gift toast.</summary>
        public Func<LiveEvent, Viewer, (string text, string cls, bool urgent)> GiftToast;
        /// <summary>Returns the headline winner line for the <see cref="Summary"/>
        /// card, or null to keep the stock wording.</summary>
        public Func<RoundSummary, string> SummaryWinner;

        /// <summary>How many toasts are showing right now.</summary>
        public int VisibleToasts => _live.Count;
        /// <summary>How many toasts are waiting in the FIFO.</summary>
        public int QueuedToasts => _queue.Count;
        /// <summary>How many joins are waiting to be shown as one folded
        /// line.</summary>
        public int PendingJoins => _joins;

        /// <summary>
        /// Widgets are built before the subscriptions and the first RefreshAll, because every
        /// handler writes to them.
        /// </summary>
        public Hud(KitHost host, VisualElement parent)
        {
            _h = host;

            // Ignoring picking lets pointer input pass through the overlay to whatever lies
            // beneath.
            Root = KitText.E("kit-layer kit-hud", "kit-hud");
            Root.pickingMode = PickingMode.Ignore;
            parent.Add(Root);

            // ---- status ----------
            Status = W("kit-panel kit-status kit-anchor-tl", "hud-status");
            _statusDot  = KitText.E("kit-dot");
            _statusText = KitText.L("", "kit-status__text");
            Status.Add(_statusDot); Status.Add(_statusText);

            // ---- preview badge ----------
            PreviewBadge = W("kit-preview-badge kit-anchor-tc", "hud-preview");
            PreviewBadge.Add(KitText.L("", "kit-preview-badge__text"));

            // ---- leaderboard ----------
            Leaderboard = W("kit-panel kit-board kit-anchor-ml", "hud-leaderboard");
            _boardTitle = KitText.L("", "kit-title");
            _boardRows  = KitText.E("kit-rows");
            Leaderboard.Add(_boardTitle); Leaderboard.Add(_boardRows);

            // ---- gift list ----------
            GiftList = W("kit-panel kit-gifts", "hud-giftList");
            _giftTitle = KitText.L("", "kit-title");
            _giftRows  = KitText.E("kit-gift-rows");
            GiftList.Add(_giftTitle); GiftList.Add(_giftRows);

            // ---- toast column ----------
            Toasts = W("kit-toasts kit-anchor-bl", "hud-toasts");

            // ---- vote ----------
            Vote = W("kit-panel kit-vote kit-anchor-tc", "hud-vote");
            // ApplyLayout leaves this top alone when no position is saved, so the vote sits 80
            // below the top-centre anchor.
            Vote.style.top = 80;
            _voteTitle = KitText.L("", "kit-title");
            _voteRows  = KitText.E();
            Vote.Add(_voteTitle); Vote.Add(_voteRows);

            // ---- round summary ----------
            // Its own class, not the kit-panel chrome.
            Summary = KitText.E("kit-summary", "hud-summary");
            _summaryCard = KitText.E("kit-summary__card");
            Summary.Add(_summaryCard);
            Summary.pickingMode = PickingMode.Ignore;
            Root.Add(Summary);
            // Hidden until ShowSummary runs.
            KitText.Show(Summary, false);

            _widgets = new Dictionary<string, VisualElement> {
                ["status"] = Status, ["leaderboard"] = Leaderboard,
                ["giftList"] = GiftList, ["toasts"] = Toasts, ["vote"] = Vote,
            };

            // ---- subscriptions ----------
            _h.OnGift      += OnGift;
            _h.OnJoined    += OnJoined;
            _h.OnFree      += OnFree;
            _h.OnStateChanged   += _ => RefreshStatus();
            _h.OnPreviewChanged += _ => RefreshStatus();
            _h.OnConfig    += _ => RefreshGiftList();
            _h.OnRoundEnd  += ShowSummary;
            // Any string change retitles and rebuilds every widget.
            _h.Strings.Changed  += RefreshAll;
            _h.Settings.Changed += OnSetting;

            // Fills titles, status, gift list, board and vote before the first event arrives.
            RefreshAll();
        }

        private VisualElement W(string cls, string name)
        {
            var w = KitText.E("kit-widget " + cls, name);
            w.pickingMode = PickingMode.Ignore;       // click-through
            Root.Add(w);
            return w;
        }

        // ------------------------------------------------------------------
        // Tick
        // ------------------------------------------------------------------

        public void Tick(float dt)
        {
            // Walks backwards so RemoveAt does not skip the following entry; tuples are values, so
            // the reduced time is written back explicitly.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var (el, left, pri) = _live[i];
                left -= dt;
                if (left <= 0) { el.RemoveFromHierarchy(); _live.RemoveAt(i); }
                else _live[i] = (el, left, pri);
            }
            // Runs after expiry so rows freed this frame take waiting toasts in the same frame.
            Fill();

            _boardT -= dt;
            // Board and vote are polled here rather than on each event; the timer resets to 0.25
            // rather than adding, so leftover time is dropped.
            if (_boardT <= 0) { _boardT = BoardRefresh; RefreshBoard(); RefreshVote(); }

            // With no summary showing, _summaryLeft is 0 and the countdown is skipped.
            if (_summaryLeft > 0)
            {
                _summaryLeft -= dt;
                if (_summaryLeft <= 0) HideSummary();
            }
        }

        // ------------------------------------------------------------------
        // Toasts — 4 on screen, the rest in a FIFO
        // ------------------------------------------------------------------

        private void OnGift(LiveEvent e, Viewer v)
        {
            // This gate is separate from "hud.toasts.visible", which Toast checks as well.
            if (!_h.Settings.Get<bool>("showGifterToast")) return;
            // With no GiftToast set, the null result becomes default, (null, null, false), so the
            // stock toast below is used.
            var (text, cls, urgent) = GiftToast?.Invoke(e, v) ?? default;
            if (!string.IsNullOrEmpty(text))
            {
                // An override toast may ask to be urgent.
                Toast(text, v, cls, urgent);
                return;
            }
            // Math.Max shows a count of at least 1 even when RepeatCount is zero.
            Toast(_h.T("hud.toast.gift", v.Display, e.GiftName, Math.Max(1, e.RepeatCount)), v, null, false);
        }

        private void OnJoined(Viewer v, int team)
        {
            // A one-team game has nothing to say about who joined which team.
            if (!JoinToasts || _h.Teams.TeamCount <= 1) return;
            // Checked here as well because folded joins reach ShowToast through Fill and never
            // pass Toast's visibility check.
            if (!_h.Settings.Get<bool>("hud.toasts.visible")) return;
            // A burst of joins becomes one toast, not fifty. A single join
            // keeps the first viewer's name and avatar.
            if (_joins++ == 0) { _joinText = _h.T("hud.toast.join", v.Display, team); _joinViewer = v; }
            // With a free row, a single join shows at once, so folding only happens while the
            // column is full.
            Fill();
        }

        /// <summary>
        /// Deals waiting toasts into free rows in queue order. The queue is
        /// kept sorted by priority, so _queue[0] is always the strongest
        /// request.
        /// </summary>
        private void Fill()
        {
            // Runs until the column is full or nothing is left to show.
            while (_live.Count < MaxToasts)
            {
                // Anything above low priority goes before the folded joins.
                if (_queue.Count > 0 && _queue[0].pri > ToastPriority.Low) { Pop(); continue; }
                if (_joins > 0)
                {
                    // One join keeps its own text and viewer; more use the count-only string.
                    var text = _joins == 1 ? _joinText : _h.T("hud.toast.joinMany", _joins);
                    var who = _joins == 1 ? _joinViewer : null;
                    // Cleared before showing, so the next join starts a fresh burst.
                    _joins = 0; _joinText = null; _joinViewer = null;
                    ShowToast(text, who, "kit-toast--join", ToastPriority.Low);
                    continue;
                }
                if (_queue.Count == 0) break;
                Pop();
            }
        }

        /// <summary>
        /// Takes the head, the oldest entry of the highest waiting priority.
        /// </summary>
        private void Pop()
        {
            var (text, who, cls, pri) = _queue[0];
            _queue.RemoveAt(0);
            ShowToast(text, who, cls, pri);
        }

        private void OnFree(LiveEvent e, Viewer v)
        {
            // Events without a viewer are ignored entirely.
            if (v == null || !_h.Settings.Get<bool>("showEventToasts")) return;
            // Bot suppression needs preview mode and more than four waiting toasts, and applies
            // only to member and like notices.
            bool bot = v.IsBot && _h.PreviewMode && _queue.Count > 4;
            switch (e.Type)
            {
                // Follow and share go through the bool overload, so they are Normal priority.
                case LiveEventType.Follow: Toast(_h.T("hud.toast.follow", v.Display), v); break;
                case LiveEventType.Share:  Toast(_h.T("hud.toast.share", v.Display), v);  break;
                case LiveEventType.Member:
                    if (!bot) Toast(_h.T("hud.toast.member", v.Display), v, null, ToastPriority.Low);
                    break;
                case LiveEventType.Like:
                    // Unscaled time keeps the throttle running while game time is paused or
                    // slowed.
                    float now = Time.unscaledTime;
                    // Per-user 30-second throttle: a like shown at t=10 blocks that user's like at
                    // t=25, while one at t=40 shows.
                    if (!bot && (!_likeToastAt.TryGetValue(v.UserId ?? "", out var last)
                                 || now - last >= LikeToastEvery))
                    {
                        // The stamp is written before Toast, so it holds even when Toast discards
                        // the toast because toasts are hidden.
                        _likeToastAt[v.UserId ?? ""] = now;
                        // Past 2000 users the whole map is emptied, resetting every throttle at
                        // once.
                        if (_likeToastAt.Count > 2000) _likeToastAt.Clear();
                        Toast(_h.T("hud.toast.like", v.Display, Math.Max(1, e.LikeCount)), v, null, ToastPriority.Low);
                    }
                    break;
            }
        }

        /// <summary><b>Public</b> — a package may write its own toast. The
        /// queue, the priorities and the dwell stay with the HUD.</summary>
        public void Toast(string text, Viewer v, string cls = null, bool urgent = false)
            => Toast(text, v, cls, urgent ? ToastPriority.Urgent : ToastPriority.Normal);

        /// <summary>
        /// Entry point for all queued or prioritized toasts; the bool overload maps urgent to
        /// Urgent and anything else to Normal.
        /// </summary>
        public void Toast(string text, Viewer v, string cls, ToastPriority prio)
        {
            // While toasts are hidden, a request is discarded, not queued.
            if (!_h.Settings.Get<bool>("hud.toasts.visible")) return;
            // When the column is full, a stronger toast displaces the weakest
            // running row below its own priority.
            if (_live.Count >= MaxToasts && prio > ToastPriority.Low)
                for (var victim = ToastPriority.Low; victim < prio && _live.Count >= MaxToasts; victim++)
                {
                    int vi = _live.FindIndex(x => x.pri == victim);
                    if (vi >= 0) { _live[vi].el.RemoveFromHierarchy(); _live.RemoveAt(vi); }
                }
            // FIFO within a rung: a toast does not jump one of equal or
            // higher priority already waiting.
            bool queued = _queue.Exists(q => q.pri >= prio);

            // Equal priority does not displace a running row.
            if (_live.Count < MaxToasts && !queued) { ShowToast(text, v, cls, prio); return; }

            // Inserts after every entry of equal or higher priority: with [Urgent, Normal, Low]
            // waiting, a new Normal lands at index 2.
            int at = 0;
            while (at < _queue.Count && _queue[at].pri >= prio) at++;   // FIFO within a rung
            _queue.Insert(at, (text, v, cls, prio));
            while (_queue.Count > MaxQueued)
            {
                // Searches every rung below Urgent, weakest first, for its oldest entry, which may
                // be the one just inserted. With only Urgents waiting, the oldest Urgent at index
                // 0 goes.
                int drop = -1;                          // shed the weakest, oldest first
                for (var p = ToastPriority.Low; p < ToastPriority.Urgent && drop < 0; p++)
                    drop = _queue.FindIndex(q => q.pri == p);
                _queue.RemoveAt(drop >= 0 ? drop : 0);
            }
        }

        private void ShowToast(string text, Viewer v, string cls, ToastPriority prio)
        {
            // A blank class gives the base classes only; otherwise the trimmed class is appended.
            var row = KitText.E(string.IsNullOrWhiteSpace(cls)
                ? "kit-toast kit-toast--in" : "kit-toast kit-toast--in " + cls.Trim());
            var av = new AvatarView(false);
            av.Set(v, _h.Avatars);
            row.Add(av);
            row.Add(KitText.L(text, "kit-toast__text"));
            ReactionProbe.Report("toast", text);
            Toasts.Add(row);
            // The row first appears carrying kit-toast--in, and 16 ms later that class is dropped,
            // so styles keyed to it apply only at entry.
            row.schedule.Execute(() => row.RemoveFromClassList("kit-toast--in")).StartingIn(16);
            // The lifetime starts now, not when the request arrived.
            _live.Add((row, ToastSeconds, prio));
        }

        // ------------------------------------------------------------------
        // Leaderboard
        // ------------------------------------------------------------------

        public void RefreshBoard()
        {
            // Rows are reused: the list grows or trims to match the top entries, then each is
            // refilled in place.
            var top = _h.Board.Top(BoardScope.Match, BoardRows);
            while (_boardRows.childCount < top.Count) _boardRows.Add(BoardRow());
            while (_boardRows.childCount > top.Count) _boardRows.RemoveAt(_boardRows.childCount - 1);
            for (int i = 0; i < top.Count; i++) FillRow(_boardRows[i], i + 1, top[i].V, top[i].Pts);

            // Hidden when there are no scores, even if the setting says visible.
            KitText.Show(Leaderboard, _h.Settings.Get<bool>("hud.leaderboard.visible") && top.Count > 0);
        }

        private static VisualElement BoardRow()
        {
            // FillRow reads these children by position and casts them, so this child order must
            // not change.
            var r = KitText.E("kit-row");
            r.Add(KitText.L("", "kit-rank"));
            r.Add(new AvatarView(false));
            r.Add(KitText.E("kit-team-chip"));
            r.Add(KitText.L("", "kit-name"));
            r.Add(KitText.L("", "kit-pts"));
            return r;
        }

        private void FillRow(VisualElement r, int rank, Viewer v, long pts)
        {
            r.EnableInClassList("kit-row--1", rank == 1);
            ((Label)r[0]).text = rank.ToString();
            ((AvatarView)r[1]).Set(v, _h.Avatars);
            var chip = r[2];
            // Teams 1 to 4 each get a chip class; any other team value gets none.
            for (int k = 1; k <= 4; k++) chip.EnableInClassList("kit-team-" + k, v.Team == k);
            ((Label)r[3]).text = KitText.NoUrl(v.Display);
            ((Label)r[4]).text = pts.ToString("N0");
        }

        // ------------------------------------------------------------------
        // Gift list — "Gift: X — Action: Y" from the live game config
        // ------------------------------------------------------------------

        public void RefreshGiftList()
        {
            // Rebuilt from scratch on each call, unlike the reused board rows.
            _giftRows.Clear();
            // Keeps enabled rows whose trigger is empty or "gift"; a null Config or Events gives
            // an empty list and the stock ladder.
            var rows = _h.Config?.Events?.Where(r => r.Enabled
                        && (string.IsNullOrEmpty(r.Trigger) || r.Trigger == "gift")).ToList()
                       ?? new List<EventRow>();

            if (rows.Count > 0)
            {
                // Only the first eight rows are shown.
                foreach (var r in rows.Take(8))
                {
                    // A row without a gift name shows its diamond threshold, with 1 when
                    // MinDiamonds is null.
                    string gift = string.IsNullOrEmpty(r.GiftName) ? $"≥{r.MinDiamonds ?? 1} 💎" : r.GiftName;
                    // Uses the matching action's label, falling back to the raw action id.
                    string act  = _h.Config.Actions?.FirstOrDefault(a => a.Id == r.ActionId)?.Label ?? r.ActionId;
                    _giftRows.Add(GiftRow(gift, act));
                }
            }
            else
            {
                // No config yet: the stock ladder, so the block is never empty.
                var t = TierTable.Default;
                // If T returns the key itself, it is taken as untranslated and "★" plus the tier
                // number is shown.
                for (int i = 1; i <= t.Count; i++)
                    _giftRows.Add(GiftRow($"≥{t.MinOf(i)} 💎",
                        _h.T("hud.tier." + i) is var loc && loc != "hud.tier." + i ? loc : "★" + i));
            }
            // Relayout follows because the gift list's visibility and anchor live there.
            ApplyLayout();
        }

        private static VisualElement GiftRow(string gift, string action)
        {
            var r = KitText.E("kit-gift-row");
            r.Add(KitText.L(gift, "kit-gift-row__gift"));
            r.Add(KitText.L(action, "kit-gift-row__action"));
            return r;
        }

        // ------------------------------------------------------------------
        // Vote
        // ------------------------------------------------------------------

        public void RefreshVote()
        {
            var vote = _h.Vote;
            // Hidden when no vote exists, it is closed, or the setting is off.
            bool show = vote != null && vote.Open && _h.Settings.Get<bool>("hud.vote.visible");
            KitText.Show(Vote, show);
            if (!show) return;

            // Math.Max avoids dividing by zero before any votes: tallies [3, 1] give bars of 75%
            // and 25%, tallies [0, 0] give two empty bars.
            int total = Math.Max(1, vote.Tally.Sum());
            // Rows are added here, one per option, and a vote with fewer options drops the rest;
            // Tally must have at least as many entries as Options.
            while (_voteRows.childCount > vote.Options.Count) _voteRows.RemoveAt(_voteRows.childCount - 1);
            while (_voteRows.childCount < vote.Options.Count)
            {
                var r = KitText.E("kit-vote__row");
                var bar = KitText.E("kit-vote__bar");
                r.Add(bar);
                r.Add(KitText.L("", "kit-vote__label"));
                r.Add(KitText.L("", "kit-vote__count"));
                _voteRows.Add(r);
            }
            for (int i = 0; i < vote.Options.Count; i++)
            {
                var r = _voteRows[i];
                // Bar width is the option's share of all votes.
                r[0].style.width = Length.Percent(100f * vote.Tally[i] / total);
                ((Label)r[1]).text = KitText.NoUrl($"{i + 1}. {vote.Options[i]}");
                ((Label)r[2]).text = vote.Tally[i].ToString();
            }
            _voteTitle.text = $"{_h.T("hud.vote")} · {Mathf.CeilToInt((float)vote.SecondsLeft)}s";
        }

        /// <summary>Whether the round summary is showing now.</summary>
        public bool SummaryVisible => Summary.style.display != DisplayStyle.None;

        // ------------------------------------------------------------------
        // Round summary
        // ------------------------------------------------------------------

        public void ShowSummary(RoundSummary s)
        {
            // Rebuilt on every call — no cache, so the card cannot go stale.
            _summaryCard.Clear();
            // Cleared above first, so each call builds a fresh card.
            _summaryCard.Add(KitText.L(_h.T("hud.summary.title"), "kit-summary__title"));
            // An empty or null delegate result falls back to the draw or winning-team wording.
            string winner = SummaryWinner?.Invoke(s);
            if (string.IsNullOrEmpty(winner))
                winner = s.IsDraw ? _h.T("hud.summary.draw") : _h.T("hud.summary.winner", s.WinnerTeam);
            _summaryCard.Add(KitText.L(winner, "kit-summary__winner"));
            // Only a winning team of 1 to 4 gets a team class.
            for (int k = 1; k <= 4; k++) _summaryCard.EnableInClassList("kit-summary--team-" + k, s.WinnerTeam == k);
            _summaryCard.EnableInClassList("kit-summary--draw", s.IsDraw);

            // The MVP block appears only when a viewer is set.
            if (s.Mvp != null)
            {
                var mvp = KitText.E("kit-mvp", "summary-mvp");
                var av = new AvatarView(true);
                av.Set(s.Mvp, _h.Avatars);
                var txt = KitText.E("kit-mvp__text");
                txt.Add(KitText.L(_h.T("hud.summary.mvp"), "kit-mvp__label"));
                txt.Add(KitText.L(s.Mvp.Display, "kit-mvp__name"));
                txt.Add(KitText.L(s.MvpPoints.ToString("N0"), "kit-muted"));
                mvp.Add(av); mvp.Add(txt);
                _summaryCard.Add(mvp);
            }

            // Reuses the leaderboard row layout, with as many rows as s.Top holds rather than
            // BoardRows.
            var rows = KitText.E("kit-rows", "summary-rows");
            for (int i = 0; i < s.Top.Count; i++)
            {
                var row = BoardRow();
                FillRow(row, i + 1, s.Top[i].V, s.Top[i].Pts);
                rows.Add(row);
            }
            _summaryCard.Add(rows);

            // WITHOUT `kit-panel` on the host — see Summary's construction.
            KitText.Show(Summary, true);
            // Starts the countdown that Tick uses to hide the card; a second call restarts it at
            // the full 12 seconds.
            _summaryLeft = SummarySeconds;
        }

        /// <summary>
        /// Zeroing the timer stops the countdown in Tick.
        /// </summary>
        public void HideSummary() { KitText.Show(Summary, false); _summaryLeft = 0; }

        // ------------------------------------------------------------------
        // Status / preview badge / layout
        // ------------------------------------------------------------------

        public void RefreshStatus()
        {
            var st = _h.State;
            bool preview = _h.PreviewMode;
            // Preview wording replaces the state text except while authorizing or in error;
            // otherwise the key is "conn." plus the state name.
            _statusText.text = KitText.NoUrl(
                preview && st is not (ConnState.Connecting or ConnState.BadKey)
                    ? _h.T("conn.Preview") : _h.T("conn." + st));
            // Green only when truly connected outside preview; the three classes are toggled
            // independently, so preview in Error sets both warn and bad, and a state in none of
            // these lists gets no dot class.
            _statusDot.EnableInClassList("kit-dot--ok",   st == ConnState.Connected && !preview);
            _statusDot.EnableInClassList("kit-dot--warn", preview || st is ConnState.Idle or ConnState.Offline or ConnState.RateLimited);
            _statusDot.EnableInClassList("kit-dot--bad",  st is ConnState.BadKey or ConnState.NotOwned);
            ((Label)PreviewBadge[0]).text = _h.T("hud.preview");
            KitText.Show(PreviewBadge, preview);
        }

        private void RefreshAll()
        {
            // Titles are set here because RefreshBoard and RefreshGiftList leave them untouched.
            _boardTitle.text = _h.T("hud.leaderboard");
            _giftTitle.text  = _h.T("hud.giftList");
            RefreshStatus();
            RefreshGiftList();
            RefreshBoard();
            RefreshVote();
        }

        private void OnSetting(string key)
        {
            // Every "hud." key, position and visibility included, triggers a relayout.
            if (key.StartsWith("hud.") || key is "hudScale" or "giftListVisible" or "giftListPosition") ApplyLayout();
            if (key == "hud.leaderboard.visible") RefreshBoard();
            // Turning toasts off clears waiting and running toasts at once; pending folded joins
            // are not reset.
            if (key == "hud.toasts.visible" && !_h.Settings.Get<bool>(key))
            { _queue.Clear(); foreach (var (el, _, _) in _live) el.RemoveFromHierarchy(); _live.Clear(); }
        }

        /// <summary>Scale + saved positions. A saved position is a
        /// <i>fraction</i> of the screen (0–1 each way), so it survives a
        /// resize and a DPI change. A negative coordinate means no position
        /// is saved, and the widget goes back to its anchor.</summary>
        public void ApplyLayout()
        {
            // One scale factor is shared by every widget in _widgets.
            float s = (float)_h.Settings.Get<double>("hudScale");
            var gp = _h.Settings.Get<string>("giftListPosition");
            // Exactly one anchor class is on for a known position; any other value leaves all of
            // them off.
            GiftList.EnableInClassList("kit-anchor-mr", gp == "right");
            GiftList.EnableInClassList("kit-anchor-ml", gp == "left");
            GiftList.EnableInClassList("kit-anchor-bc", gp == "bottom");
            GiftList.EnableInClassList("kit-gifts--bottom", gp == "bottom");
            // On the left, the gift list sits below the leaderboard.
            if (gp == "left") GiftList.style.top = 420;
            else GiftList.style.top = StyleKeyword.Null; // dock back to the panel's own place
            foreach (var (id, w) in _widgets)
            {
                w.style.scale = new Scale(new Vector2(s, s));
                double x = _h.Settings.Get<double>("hud." + id + ".x");
                double y = _h.Settings.Get<double>("hud." + id + ".y");
                // A saved fraction becomes a percentage: x 0.5 and y 0.25 give left 50% and top
                // 25%. Clearing right, bottom and translate keeps the anchor class from pulling
                // the widget elsewhere.
                if (x >= 0 && y >= 0)
                {
                    w.style.left = Length.Percent((float)x * 100f);
                    w.style.top  = Length.Percent((float)y * 100f);
                    w.style.right = StyleKeyword.Auto; w.style.bottom = StyleKeyword.Auto;
                    w.style.translate = new Translate(0, 0);
                }
                else if (!(id == "giftList" && gp == "left"))
                {
                    // Reached for every widget without a saved position except the left-docked
                    // gift list, whose top of 420 would otherwise be cleared.
                    w.style.left = StyleKeyword.Null; w.style.right = StyleKeyword.Null; w.style.bottom = StyleKeyword.Null;
                    w.style.translate = StyleKeyword.Null;
                    // The vote goes back to the top of 80 set in the constructor.
                    if (id != "vote") w.style.top = StyleKeyword.Null;
                    else w.style.top = 80;
                }
            }
            // The gift list is hidden in portrait.
            bool show = !(KitUi.I != null && KitUi.I.Portrait) && _h.Settings.Get<bool>("giftListVisible") && _h.Settings.Get<bool>("hud.giftList.visible");
            // Shown only when not in portrait and both the "giftListVisible" and
            // "hud.giftList.visible" settings are true.
            KitText.Show(GiftList, show);
            KitText.Show(Status,  _h.Settings.Get<bool>("hud.status.visible"));
            KitText.Show(Toasts,  _h.Settings.Get<bool>("hud.toasts.visible"));
        }
    }
}
