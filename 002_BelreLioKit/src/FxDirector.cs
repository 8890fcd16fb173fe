/*
 * Turns each gift or top-fan arrival into a tiered show: a spawned effect, camera feel and a
 * sound, then either a floating name label or a queued banner. Gifts come in through the host's
 * OnGift and OnEntrance events, are mapped to a tier and a world point, and go through Play. Play
 * asks the shared budget for a slot first and only reports refused requests instead of playing
 * them. Update is the single clock: it retires expired effects, hands their slots back to the
 * budget, then ticks labels, the banner queue, the letterbox and the merged-gift tally in the
 * overlay layer. All timers run on unscaled time, so changes to Time.timeScale do not stretch
 * them.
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
    /// The show itself. Every tier plays its own sound and feel; T6+ also flies a banner up the
    /// top lane (with the viewer's avatar); T7 adds a letterbox.
    /// Spatial content is spawned through FxLibrary; names and banners are drawn into FxOverlay's layer.
    /// </summary>
    [DefaultExecutionOrder(-800)]
    public sealed class FxDirector : MonoBehaviour
    {
        /// <summary>
        /// Set to the last instance to run Awake. It is cleared in OnDestroy only if it still
        /// points at this one, so destroying an older instance never unsets a newer one.
        /// </summary>
        public static FxDirector I { get; private set; }

        [Tooltip("Play a show for every gift and the leader's entrance (KitHost events).")]
        public bool autoPlayGifts = true;

        /// <summary>
        /// Passed to FxLibrary.Spawn. It also scales how high a name label starts above the show:
        /// CalloutSeconds * fxScale gives 1.6 world units at scale 1.
        /// </summary>
        public float fxScale = 1f;
        [Tooltip("Where shows land when Placement is not set.")]
        public Transform anchor;

        /// <summary>
        /// Indexed directly by tier; a tier at or past the array's length, or a null slot, plays no
        /// sound.
        /// </summary>
        [Tooltip("Optional sound per tier (index 1..7); index 7 is the T7 bass hit.")]
        public AudioClip[] tierSfx = new AudioClip[8];

        /// <summary>Where a show lands; the game maps the gift to a place (an avatar, a word tile, a base slot…).</summary>
        public Func<LiveEvent, Viewer, Vector3> Placement;
        /// <summary>The leader's entrance lands here. Default: DefaultSpot().</summary>
        public Func<Viewer, Vector3> EntrancePlacement;

        // ---- pools and budgets — one cap for all of FX -----------------

        public int maxActive = 160;
        /// <summary>
        /// maxActive is read only once, in Awake, to build the budget. maxPerSecond is copied into
        /// the budget every Update, so only the per-second cap can be tuned while running.
        /// </summary>
        public int maxPerSecond = 60;

        // ---- callouts/banners: instance caps and queues -----------------------

        public const int MaxCallouts = 16;
        public const int MaxBanners = 4;
        /// <summary>
        /// Lifetime of a name label, and also the span over which its rise and fade are normalised.
        /// </summary>
        public const float CalloutSeconds = 1.6f;
        public const float BannerSeconds = 2.6f;
        public const float BigBannerSeconds = 4f;
        /// <summary>
        /// Seconds the "+N gifts" tally stays up after the last merge; each new merge restarts the
        /// hold.
        /// </summary>
        public const float MergedHold = 1.5f;
        public const float CalloutLine = 36f; // screen px between stacked labels over the same avatar
        [Tooltip("Floating gifter names only from this tier up (raise it when the game already thanks small gifts elsewhere).")]
        public int calloutMinTier;
        /// <summary>
        /// Labels within SameSpot of each other share one stack; adding a fifth drops the oldest of
        /// that stack.
        /// </summary>
        public const int MaxStack = 4;
        /// <summary>
        /// World distance, compared squared, under which two labels count as the same spot.
        /// </summary>
        const float SameSpot = 1.5f;

        // ---- state ------------------------------------------------------------------------

        readonly List<Live> _live = new();
        /// <summary>
        /// Ordered by insertion, oldest first, which the global cap in Callout relies on when it
        /// evicts index 0.
        /// </summary>
        readonly List<CalloutItem> _callouts = new();
        /// <summary>
        /// The front is shown next; big requests are pushed to the front and all others to the
        /// back.
        /// </summary>
        readonly LinkedList<BannerReq> _banners = new();
        KitHost _host;
        AudioSource _audio;

        /// <summary>
        /// Built by EnsureUi inside FxOverlay.Layer, and built again if that layer changes.
        /// </summary>
        VisualElement _calloutLayer, _banner, _top, _bottom;
        Label _bTitle, _bSub, _merged;
        AvatarView _bAvatar;
        /// <summary>
        /// Seconds left for the current banner, the letterbox (with its full span kept for easing)
        /// and the merged tally.
        /// </summary>
        float _bannerLeft, _letterLeft, _letterTotal, _mergedLeft;
        float _bannerOpacity = 1f;   // cosmetic opacity of the whole banner
        /// <summary>
        /// Running total for the merged tally that is on screen; it goes back to 0 when the tally
        /// hides.
        /// </summary>
        int _mergedShown;

        /// <summary>The shared budget for pooled effects.</summary>
        public FxBudget Budget { get; private set; }

        /// <summary>Number of pooled effects currently running.</summary>
        public int ActiveCount => _live.Count;
        public int CalloutCount => _callouts.Count;
        public bool BannerVisible => _banner != null && KitText.Shown(_banner);
        /// <summary>Cosmetic banner opacity (0..1).</summary>
        public float BannerOpacity
        {
            get => _bannerOpacity;
            set
            {
                // Stored as well as applied, so EnsureUi can set it on a banner that is built
                // later.
                _bannerOpacity = Mathf.Clamp01(value);
                if (_banner != null) _banner.style.opacity = _bannerOpacity;
            }
        }
        /// <summary>The banner's resolved opacity (1 when there is no banner yet).</summary>
        public float BannerResolvedOpacity => _banner == null ? 1f : _banner.resolvedStyle.opacity;
        public bool LetterboxVisible => _letterLeft > 0f;
        public int MergedShown => _mergedShown;
        public IEnumerable<int> ActiveTiers
        {
            get { foreach (var l in _live) yield return l.Tier; }
        }

        /// <summary>Labels currently stacked over this world position (within a bit of world).</summary>
        public int CalloutsNear(Vector3 world)
        {
            // Points 1.2 units apart give 1.44 < 2.25 and count; points 1.6 apart give 2.56 and do
            // not.
            int n = 0;
            foreach (var c in _callouts)
                if ((c.World - world).sqrMagnitude < SameSpot * SameSpot) n++;
            return n;
        }

        /// <summary>The tallest stack slot among callouts near this spot (-1 when none).</summary>
        public int MaxSlotAt(Vector3 world)
        {
            // Starting at -1 lets an empty spot report -1, while a single label in slot 0 reports
            // 0.
            int m = -1;
            foreach (var c in _callouts)
                if ((c.World - world).sqrMagnitude < SameSpot * SameSpot)
                    m = Mathf.Max(m, c.Slot);
            return m;
        }

        /// <summary>
        /// A class rather than a struct, so TickCallouts can age each label in place through the
        /// list.
        /// </summary>
        sealed class CalloutItem
        {
            public Label El;
            public Vector3 World;
            public float Age;
            public int Slot;
        }

        /// <summary>
        /// End is a deadline in unscaled time, checked in Update.
        /// </summary>
        struct Live
        {
            public GameObject Go;
            public float End;
            public int Tier;
        }

        void Awake()
        {
            I = this;
            Budget = new FxBudget(maxActive, maxPerSecond, null);
        }

        void OnEnable()
        {
            // Prefers the global KitHost and falls back to one on this GameObject. autoPlayGifts
            // is checked only here, so a change to it takes effect on the next enable.
            _host = KitHost.I != null ? KitHost.I : GetComponent<KitHost>();
            if (_host != null && autoPlayGifts)
            {
                _host.OnGift += HandleGift;
                _host.OnEntrance += PlayEntrance;
            }
        }

        void OnDisable()
        {
            // Removes the handlers even when autoPlayGifts kept them from being added; removing a
            // handler that was never added does nothing to a C# event.
            if (_host != null)
            {
                _host.OnGift -= HandleGift;
                _host.OnEntrance -= PlayEntrance;
            }
        }

        void OnDestroy()
        {
            // Destroys effects still running and detaches every element this component added to
            // the overlay layer.
            foreach (var l in _live)
                if (l.Go != null) Destroy(l.Go);
            _live.Clear();
            foreach (var c in _callouts) c.El.RemoveFromHierarchy();
            _callouts.Clear();
            _calloutLayer?.RemoveFromHierarchy();
            _banner?.RemoveFromHierarchy();
            _top?.RemoveFromHierarchy();
            _bottom?.RemoveFromHierarchy();
            _merged?.RemoveFromHierarchy();
            GameFeel.StopAll();
            if (I == this) I = null;
        }

        // ---- spawning ---------------------------------------------------------------------

        /// <summary>Play a request through the budget.</summary>
        public void Play(FxRequest r) => Play(r, null);

        /// <summary>Play a gift show (budgeted).</summary>
        public void Play(int tier, Vector3 at, string viewerName, string giftName, int count = 1, Viewer v = null)
            => Play(new FxRequest(tier, new(at.x, at.y, at.z), viewerName, giftName, count), v);

        /// <summary>
        /// A refused request spawns nothing and is only reported as merged; the budget's merged
        /// count is what TickMerged later shows. An accepted request spawns the effect, records its
        /// deadline, and plays feel and sound before the text is routed.
        /// </summary>
        public void Play(FxRequest r, Viewer v)
        {
            if (!Budget.TryStart(r.Tier, r.Count))
            {
                ReactionProbe.Report("fx-merged", r.ViewerName);
                return;
            }

            var at = new Vector3(r.At.X, r.At.Y, r.At.Z);
            var go = FxLibrary.Spawn(r.Tier, at, fxScale, out float life);
            _live.Add(new Live { Go = go, End = Time.unscaledTime + life, Tier = r.Tier });
            Feel(r.Tier, at);
            Sfx(r.Tier);
            // Viewer and gift names go through KitText.NoUrl before they reach reports, banners or
            // labels.
            var n = KitText.NoUrl(r.ViewerName);
            var g = KitText.NoUrl(r.GiftName);
            ReactionProbe.Report("fx", $"T{r.Tier} {n} {g}");
            // Tier 7 gets a big banner held 4 s that jumps the queue, and tier 6 a normal 2.6 s
            // banner. Lower tiers get a label: below tier 2 it reads "name  +count", otherwise it
            // shows name, gift and count.
            if (r.Tier >= 6)
                Banner(new BannerReq
                {
                    Title = n,
                    Sub = T("fx.gift", "sent {0} ×{1}", g, r.Count),
                    V = v, Big = r.Tier >= 7, Seconds = r.Tier >= 7 ? BigBannerSeconds : BannerSeconds,
                });
            else if (r.Tier >= calloutMinTier)
                Callout(at + Vector3.up * (CalloutSeconds * fxScale), r.Tier < 2 ? $"{n}  +{r.Count}" : $"{n}  {g} ×{r.Count}");
        }

        /// <summary>The leader's arrival, dressed as something bigger than a line of text — a
        /// tier-6 show plus a banner.</summary>
        public void PlayEntrance(Viewer v)
        {
            if (v == null) return;
            var at = EntrancePlacement != null ? EntrancePlacement(v) : DefaultSpot();
            // The budget's answer is not checked here, so an entrance plays even while gifts are
            // being merged.
            Budget.TryStart(6);
            var go = FxLibrary.Spawn(6, at, fxScale, out float life);
            _live.Add(new Live { Go = go, End = Time.unscaledTime + life, Tier = 6 });
            Feel(6, at);
            Sfx(6);
            ReactionProbe.Report("fx", $"entrance {KitText.NoUrl(v.Display)}");
            Banner(new BannerReq
            {
                Title = KitText.NoUrl(v.Display),
                Sub = T("fx.entrance", "The match's top fan has arrived!"),
                V = v, Seconds = BannerSeconds, Big = false,
            });
        }

        /// <summary>Where shows land by default: the anchor, or the ground under screen centre.</summary>
        public Vector3 DefaultSpot()
        {
            if (anchor != null) return anchor.position;
            var cam = Camera.main;
            if (cam == null) return Vector3.zero;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // Casts the camera's forward ray onto the ground plane y = 0 and keeps the hit only
            // within 60 units. A camera 10 units up and pitched 45° down hits at about 14.1. A
            // level or upward view, or a far hit, falls back to a point 12 units ahead.
            if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out var d) && d < 60f)
                return ray.GetPoint(d);
            return cam.transform.position + cam.transform.forward * 12f;
        }

        void HandleGift(LiveEvent e, Viewer v)
        {
            int tier = TierTable.Default.TierOf(e.TotalDiamonds);
            if (tier <= 0) tier = 1; // any real gift gets at least a ripple
            var at = Placement != null ? Placement(e, v) : DefaultSpot();
            // A known viewer's Display name wins over the event's Nickname. RepeatCount becomes
            // the count shown in the text and passed to the budget.
            Play(new FxRequest(tier, new Vector3Like(at.x, at.y, at.z), v?.Display ?? e.Nickname, e.GiftName, e.RepeatCount), v);
        }

        /// <summary>Per-tier feel: shake, kick, flash, slow-mo, hit-stop, orbit and letterbox.</summary>
        void Feel(int tier, Vector3 at)
        {
            // Tiers 1, 2 and anything above 7 get no feel at all. Only tier 7 orbits the camera
            // around the show point and starts a 4 s letterbox.
            switch (tier)
            {
                case 3: GameFeel.Shake(0.12f, 0.25f); break;
                case 4: GameFeel.HitStop(0.06f); GameFeel.Shake(0.25f, 0.35f); break;
                case 5: GameFeel.Flash(new Color(1f, 1f, 1f, 0.55f), 0.25f); GameFeel.Kick(-8f, 0.4f); GameFeel.Shake(0.3f, 0.4f); break;
                case 6: GameFeel.SlowMo(0.35f, 0.4f); GameFeel.Flash(new Color(1f, 0.35f, 0.65f, 0.35f), 0.3f); GameFeel.Shake(0.35f, 0.5f); break;
                case 7:
                    GameFeel.HitStop(0.12f);
                    GameFeel.Flash(new Color(1f, 0.82f, 0.3f, 0.7f), 0.35f);
                    GameFeel.Kick(-12f, 0.6f);
                    GameFeel.Orbit(at, 25f, 3.5f);
                    GameFeel.Shake(0.4f, 0.6f);
                    Letterbox(4f);
                    break;
            }
        }

        void Sfx(int tier)
        {
            if (tierSfx == null || tier >= tierSfx.Length || tierSfx[tier] == null) return;
            // The AudioSource is added on first use and kept. A spatialBlend of 0 makes it fully
            // 2D, so loudness does not depend on where the show landed.
            if (_audio == null)
            {
                _audio = gameObject.AddComponent<AudioSource>();
                _audio.playOnAwake = false;
                _audio.spatialBlend = 0f;
            }
            float vol = 1f;
            // Both settings are percentages multiplied together: volMaster 80 and volSfx 50 give
            // 0.8 × 0.5 = 0.4. Without settings the volume stays 1.
            if (_host != null && _host.Settings != null)
                vol = _host.Settings.Get<int>("volMaster") / 100f * (_host.Settings.Get<int>("volSfx") / 100f);
            _audio.PlayOneShot(tierSfx[tier], vol);
        }

        string T(string key, string fallback, params object[] args)
        {
            // The host's string is used unless it is empty or comes back equal to the key.
            // Otherwise the fallback is formatted with the same args, so it needs matching
            // placeholders, e.g. "sent {0} ×{1}" with the gift and the count.
            var s = _host != null && _host.Strings != null ? _host.T(key, args) : null;
            return !string.IsNullOrEmpty(s) && s != key ? s : string.Format(fallback, args);
        }

        // ---- callouts and banners -------

        void Callout(Vector3 world, string text)
        {
            var layerRoot = FxOverlay.Layer; // draw into the shared overlay layer's CONTENT area
            // Without an overlay layer the label is dropped, not queued.
            if (layerRoot == null) return;
            EnsureUi(layerRoot);
            // Global cap of 16: the earliest-added label is evicted first, before the per-spot
            // check below.
            if (_callouts.Count >= MaxCallouts)
            {
                _callouts[0].El.RemoveFromHierarchy();
                _callouts.RemoveAt(0);
            }
            var el = KitText.L(text, "kit-fx-callout");
            el.pickingMode = PickingMode.Ignore;
            el.style.visibility = Visibility.Hidden; // shown once projected onto screen
            _calloutLayer.Add(el);

            // Merge rule: a full stack over one spot drops its oldest name to make room.
            var near = _callouts.Where(c => (c.World - world).sqrMagnitude < SameSpot * SameSpot).ToList();
            if (near.Count >= MaxStack)
            {
                // Oldest means the largest Age. The new label is not in the list yet, so it is
                // never the one dropped.
                var oldest = near.OrderByDescending(c => c.Age).First();
                oldest.El.RemoveFromHierarchy();
                _callouts.Remove(oldest);
                near.Remove(oldest);
            }
            // Takes the lowest slot not used nearby, so a gap left by an expired label is
            // refilled: with slots 0 and 2 in use the new label gets 1.
            int slot = 0;
            var used = new HashSet<int>(near.Select(c => c.Slot));
            while (used.Contains(slot)) slot++;

            // Age starts at 0; position and visibility are set on the next TickCallouts.
            _callouts.Add(new CalloutItem { El = el, World = world, Slot = slot });
        }

        struct BannerReq
        {
            public string Title, Sub;
            public Viewer V;
            public float Seconds;
            public bool Big;
        }

        void Banner(BannerReq b)
        {
            // Trimming drops from the back. With four queued, a fifth normal request discards
            // itself, while a big one pushes out the last queued entry. Zeroing the timer makes
            // the next TickBanner swap the big banner in straight away.
            if (b.Big) _banners.AddFirst(b); else _banners.AddLast(b);   // big jumps the queue
            while (_banners.Count > MaxBanners) _banners.RemoveLast();
            // T7 cuts in front of whatever is showing.
            if (b.Big && _bannerLeft > 0f) _bannerLeft = 0f;
        }

        void EnsureUi(VisualElement layerRoot)
        {
            // Builds once per layer: if the banner already sits in this layer nothing happens.
            // Otherwise a full new set of elements is created and added to the given layer.
            if (_banner != null && _banner.parent == layerRoot) return;
            _calloutLayer = KitText.E("kit-fx-layer", "fx-callouts");
            _calloutLayer.pickingMode = PickingMode.Ignore;
            layerRoot.Add(_calloutLayer);
            _top = KitText.E("kit-fx-letterbox kit-fx-letterbox--top", null);
            _bottom = KitText.E("kit-fx-letterbox kit-fx-letterbox--bottom", null);
            _banner = KitText.E("kit-fx-banner", "fx-banner");
            _banner.style.opacity = _bannerOpacity;   // cosmetic: fades the whole banner (avatar + text)
            _bAvatar = new AvatarView(true);
            var text = KitText.E("kit-fx-banner__text", null);
            _bTitle = KitText.L("", "kit-fx-banner__title");
            _bSub = KitText.L("", "kit-fx-banner__sub");
            text.Add(_bTitle);
            text.Add(_bSub);
            _banner.Add(_bAvatar);
            _banner.Add(text);
            _merged = KitText.L("", "kit-fx-merged");
            _merged.name = "fx-merged";
            // These elements start hidden and ignore pointer input, so they do not take clicks
            // meant for the UI beneath.
            foreach (var e in new[] { _top, _bottom, _banner, _merged })
            {
                e.pickingMode = PickingMode.Ignore;
                KitText.Show(e, false);
                layerRoot.Add(e);   // the shared layer handles scaling and sorting
            }
        }

        // ---- per-frame --------------------------------------------------------------------

        void Update()
        {
            if (_host != null && _host.Settings != null)
                GameFeel.ShakeEnabled = _host.Settings.Get<bool>("screenShake");
            Budget.MaxPerSecond = maxPerSecond;
            float now = Time.unscaledTime;

            // Pooled effects: destroy on Lifetime; the budget frees the slot.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so RemoveAt skips nothing. An effect destroyed elsewhere
                // (null Go) is retired too, and each retired entry returns one slot through
                // Budget.End.
                var l = _live[i];
                if (l.Go == null || now >= l.End)
                {
                    if (l.Go != null) Destroy(l.Go);
                    _live.RemoveAt(i);
                    Budget.End();
                }
            }

            // Effects expire even without an overlay layer; the UI ticks run only once a layer
            // exists.
            var layerRoot = FxOverlay.Layer;
            if (layerRoot == null) return;
            EnsureUi(layerRoot);
            TickCallouts(Time.unscaledDeltaTime);
            TickBanner(Time.unscaledDeltaTime);
            TickLetterbox(Time.unscaledDeltaTime);
            TickMerged(Time.unscaledDeltaTime);
        }

        void TickCallouts(float dt)
        {
            var cam = Camera.main;
            for (int i = _callouts.Count - 1; i >= 0; i--)
            {
                var c = _callouts[i];
                c.Age += dt;
                if (c.Age >= CalloutSeconds)
                {
                    c.El.RemoveFromHierarchy();
                    _callouts.RemoveAt(i);
                    continue;
                }
                // When ToLayer cannot place the point, the label is hidden for that frame but
                // keeps ageing.
                if (!FxOverlay.ToLayer(c.World, cam, out var p)) { c.El.style.visibility = Visibility.Hidden; continue; }
                // k runs from 0 to 1 over the label's life. The label rises 70 px in total, sits
                // CalloutLine px higher per slot, and fades only in the last 30%: at k = 0.85 its
                // opacity is 1 − 0.15/0.3 = 0.5.
                float k = c.Age / CalloutSeconds;
                c.El.style.left = p.x;
                c.El.style.top = p.y - 70f * k - c.Slot * CalloutLine; // float up, then stack line by line
                c.El.style.opacity = k < 0.7f ? 1f : 1f - (k - 0.7f) / 0.3f;
                c.El.style.visibility = Visibility.Visible;
            }
        }

        void TickBanner(float dt)
        {
            // While a banner shows, this only counts down and hides it at zero. The next queued
            // banner appears on the following frame.
            if (_bannerLeft > 0f)
            {
                _bannerLeft -= dt;
                if (_bannerLeft <= 0f) KitText.Show(_banner, false);
                return;
            }
            if (_banners.Count == 0) return;
            var b = _banners.First.Value;
            _banners.RemoveFirst();
            _bTitle.text = b.Title;
            _bSub.text = b.Sub;
            if (b.V != null && _host != null) _bAvatar.Set(b.V, _host.Avatars);
            // The avatar is shown under the same condition used to set it: a viewer and a host.
            KitText.Show(_bAvatar, b.V != null && _host != null);
            _banner.EnableInClassList("kit-fx-banner--big", b.Big);
            KitText.Show(_banner, true);
            _bannerLeft = b.Seconds;
        }

        /// <summary>
        /// A new letterbox restarts the full span rather than extending one in progress.
        /// </summary>
        void Letterbox(float s) { _letterLeft = _letterTotal = s; }

        void TickLetterbox(float dt)
        {
            // Once time has run out the bars are hidden once, with the top bar's state as the
            // check.
            if (_letterLeft <= 0f)
            {
                if (KitText.Shown(_top)) { KitText.Show(_top, false); KitText.Show(_bottom, false); }
                return;
            }
            _letterLeft -= dt;
            float k = 1f - _letterLeft / _letterTotal;
            // The bars grow over the first 12% of the span, hold at 110 px, then shrink over the
            // last 12%. For 4 s that is 0.48 s each way, and at k = 0.06 they are 55 px tall.
            float h = Mathf.Clamp01(Mathf.Min(k / 0.12f, (1f - k) / 0.12f)) * 110f;
            KitText.Show(_top, true);
            KitText.Show(_bottom, true);
            _top.style.height = h;
            _bottom.style.height = h;
        }

        void TickMerged(float dt)
        {
            // Each merge count from the budget adds to the visible total and restarts the 1.5 s
            // hold. Counts of 3 and then 2 on later frames show +3, then +5; the total resets to 0
            // only after a full quiet hold.
            int takes = Budget.TakeMerged();
            if (takes > 0)
            {
                _mergedShown += takes;
                _mergedLeft = MergedHold;
                _merged.text = T("fx.merged", "+{0} gifts", _mergedShown);
                KitText.Show(_merged, true);
            }
            else if (_mergedLeft > 0f)
            {
                _mergedLeft -= dt;
                if (_mergedLeft <= 0f) { _mergedShown = 0; KitText.Show(_merged, false); }
            }
        }
    }
}
