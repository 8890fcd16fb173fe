/*
 * Turns batches of arena events into on-screen reactions: damage labels in a UI Toolkit layer over
 * the battlefield, one large summed number for a high-level forecast attack, and timed firework
 * objects when a round ends with a winner. Batches enter through Handle, either from the bound
 * game's Events callback or from a direct call. Spawned labels and objects land in two lists that
 * Update ages and trims. PlaceNumbers projects each label from its world point into the layer on
 * RenderPose.Moved and in every LateUpdate. Labels start hidden and appear only once a placement
 * finds them on screen and clear of the banner and callout blockers.
 */
using System.Collections.Generic;
using System.Globalization;
using BelreLio.Kit;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// The reaction layer: what the player SEES of the battle — floating damage
    /// numbers and round-won fireworks. It subscribes HtgGame.Events and owns
    /// no game state; every show is spawned fresh and destroyed after its short
    /// life.
    /// </summary>
    public sealed class TierShows : MonoBehaviour
    {
        /// <summary>
        /// When false, Update never binds and OnEvents ignores batches, which leaves Handle as the
        /// only way in.
        /// </summary>
        [Tooltip("Follow HtgGame.I by itself (tests drive Handle by hand).")]
        public bool autoBind = true;

        /// <summary>Hard cap on visible floating numbers — a boss volley must
        /// read as a messy swarm, never as a wall of labels.</summary>
        public const int MaxNumbers = 40;

        /// <summary>Hard cap on small (non-big) numbers per handled batch, so
        /// one big blow does not spawn a swarm of small numbers.</summary>
        public const int MaxSmallNumbersPerBatch = 8;
        public const float NumberSeconds = 0.8f;
        /// <summary>How long a crowning aggregate number stays on screen.</summary>
        public const float SkillNumberSeconds = 1.4f;
        /// <summary>Owner value of an automatic attack; it opens no context.</summary>
        private const string AutoOwner = "auto";

        /// <summary>
        /// Wraps only batches arriving through OnEvents; direct Handle calls are not measured.
        /// </summary>
        static readonly ProfilerMarker MkEv = new ProfilerMarker("HtgTierShows.Events");

        /// <summary>How many timed effect objects are alive.</summary>
        public int ActiveShows => _timed.Count;

        /// <summary>
        /// Counts every label still in _nums, whether or not the last placement left it visible.
        /// </summary>
        public int NumbersVisible => _nums.Count;
        /// <summary>Rendered font size of number i in px (0 if past the pool).</summary>
        public float NumberSize(int i) =>
            i < 0 || i >= _nums.Count ? 0f : _nums[i].El.style.fontSize.value.value;
        /// <summary>Rendered text of number i, or null past the pool.</summary>
        public string NumberText(int i) =>
            i < 0 || i >= _nums.Count ? null : _nums[i].El.text;

        /// <summary>How many crowning aggregates have actually RENDERED as a
        /// number.</summary>
        public int SkillTotals { get; private set; }

        /// <summary>
        /// _timed holds firework objects with their remaining seconds. _nums holds live labels in
        /// creation order, so index 0 is the oldest and is evicted first.
        /// </summary>
        readonly List<Timed> _timed = new List<Timed>();
        readonly List<Num> _nums = new List<Num>();
        /// <summary>One root for the spawned effect objects.</summary>
        Transform _root;
        /// <summary>
        /// The game whose Events this instance is subscribed to; Bind compares HtgGame.I against
        /// it.
        /// </summary>
        HtgGame _game;
        /// <summary>
        /// Stretched container holding every label; NumLayer rebuilds it once it is no longer
        /// attached to a panel.
        /// </summary>
        VisualElement _numLayer;
        /// <summary>Owner of the open attack context, from the last Attack or
        /// Skill event; null when none is open.</summary>
        string _ctxOwner;

        /// <summary>Crowning collector: a Skill of level 5 or more opens it,
        /// matching hits and kills add to it, and the next attack-related event
        /// or the end of the batch flushes it as ONE aggregate number.</summary>
        Agg _agg;
        /// <summary>
        /// Kind is matched against later Hit and CitadelHit events, X and Z place the total at the
        /// forecast's point, and Level sets its size and height.
        /// </summary>
        sealed class Agg
        {
            public string Kind;
            public double X, Z, Sum;
            public int Level;
        }

        sealed class Timed
        {
            public GameObject Go;
            public float Left;
        }

        /// <summary>
        /// World is the anchor above the target, Age/Life gives the fade fraction, and Rise is how
        /// many pixels the label climbs over its life. Small numbers keep the 0.8 s and 50 px
        /// defaults, while aggregates use 1.4 s and 90 px.
        /// </summary>
        sealed class Num
        {
            public Label El;
            public Vector3 World;
            public float Age;
            public bool Skill;
            public float Life = NumberSeconds;
            public float Rise = 50f;
        }

        /// <summary>Whether damage numbers are on; re-read at the start of
        /// every batch.</summary>
        bool _numbersOn;

        /// <summary>Per-batch small-number budget, reset in Handle's prologue.</summary>
        int _smallThisBatch;

        /// <summary>
        /// Firework objects are reparented under this child, so they sit and are destroyed with
        /// this component's object.
        /// </summary>
        void Awake()
        {
            _root = new GameObject("Shows").transform;
            _root.SetParent(transform, false);
        }

        /// <summary>Follow the current sim, moving the Events subscription when
        /// another game instance takes over.</summary>
        void Bind()
        {
            // Runs every Update while autoBind is set and does nothing if the instance is
            // unchanged. Otherwise it unsubscribes the old game before subscribing the new one, so
            // one batch is never handled twice; a null instance leaves it unbound.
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
        }

        void OnEvents(IReadOnlyList<ArenaEvent> ev)
        {
            if (autoBind)
            {
                using (MkEv.Auto())
                {
                    Handle(ev);
                }
            }
        }

        /* ---------------- spawning ---------------- */

        /// <summary>Reaction for one drained batch: events in, shows out, nothing
        /// else. Split from OnEvents so tests can feed a hand-built batch
        /// without standing up a whole game.</summary>
        public void Handle(IReadOnlyList<ArenaEvent> events)
        {
            if (events == null)
            {
                return;
            }
            // Numbers default to on without a kit host or settings; otherwise the damageNumbers
            // setting decides, and it is read once per batch.
            bool on = KitHost.I == null || KitHost.I.Settings == null || KitHost.I.Settings.Get<bool>("damageNumbers");
            _numbersOn = on;
            // The small-number budget resets on every batch.
            _smallThisBatch = 0;
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    case ArenaEventType.Skill:
                    case ArenaEventType.Attack:
                        // A new attack context: flush the open aggregate, take the
                        // owner, and open a collector for a high-level Skill.
                        FlushAgg();
                        // The auto owner clears the context, so automatic hits show no numbers. An
                        // automatic Skill still opens a collector, but FlushAgg renders nothing
                        // for it.
                        _ctxOwner = e.Owner == AutoOwner ? null : e.Owner;
                        // Only a Skill of level 5 or more opens a collector; an Attack never
                        // does.
                        if (e.Type == ArenaEventType.Skill && e.Level >= 5)
                        {
                            _agg = new Agg { Kind = e.Kind, X = e.X, Z = e.Z, Level = e.Level };
                        }
                        continue;
                    // The guarded cases come before the plain Hit case. While a collector is open,
                    // hits of its kind feed the total and get no number of their own, and hits of
                    // any other kind fall through to the plain case.
                    case ArenaEventType.Hit when _agg != null && e.Kind == _agg.Kind:
                        _agg.Sum += e.Amount;
                        continue;
                    case ArenaEventType.CitadelHit when _agg != null && e.Kind == _agg.Kind:
                        _agg.Sum += e.Amount;
                        continue;
                    // Flushed before the owner is cleared, so the aggregate still has its owner
                    // when it renders.
                    case ArenaEventType.Strike:
                        FlushAgg(); // the open forecast ends here
                        _ctxOwner = null;
                        continue;
                    case ArenaEventType.Hit:
                        // Floating number at the struck target, only while numbers
                        // are on and an attack context is open.
                        if (!on || _ctxOwner == null || e.Amount < 1)
                        {
                            continue;
                        }
                        // Amounts below 1 show nothing. From 300 a hit counts as big (gold, 34 px,
                        // outside the per-batch budget), so 299 is small and 300 is big.
                        Number(e.X, e.Z, e.Amount,
                            big: e.Amount >= 300);
                        continue;
                    // A round that ends with no winner shows nothing.
                    case ArenaEventType.RoundEnded when e.Side != Side.None:
                        Fireworks(e.Side);
                        continue;
                }
            }
            FlushAgg(); // a batch's last aggregate must not wait for the next event
        }

        /// <summary>Small floating number above a world point. Small numbers
        /// are capped per batch and overall; big ones push out the oldest.</summary>
        void Number(double x, double z, double amount, bool big)
        {
            // A small number is dropped once this batch has spent its 8 or the pool holds 40, so
            // only big numbers ever evict.
            if (!big && (_smallThisBatch >= MaxSmallNumbersPerBatch || _nums.Count >= MaxNumbers))
            {
                return;
            }
            // Counted before the layer lookup, so the budget is spent even when there is no layer.
            if (!big)
            {
                _smallThisBatch++;
            }
            var layer = NumLayer();
            if (layer == null)
            {
                return;
            }
            // Only a big number reaches here with a full pool; it takes the oldest label out of
            // both the UI and the list.
            if (_nums.Count >= MaxNumbers)
            {
                _nums[0].El.RemoveFromHierarchy();
                _nums.RemoveAt(0);
            }
            string cls = big ? "htg-dmg htg-dmg--big" : "htg-dmg";
            // RoundToInt sends halves to the even integer: 2.5 shows 2 and 3.5 shows 4.
            var lab = KitText.L(Mathf.RoundToInt((float)amount).ToString(), cls);
            lab.pickingMode = PickingMode.Ignore;
            lab.style.position = Position.Absolute;
            lab.style.color = big ? new Color(1f, 0.85f, 0.30f) : new Color(1f, 1f, 0.90f);
            lab.style.fontSize = big ? 34 : 22;
            lab.style.unityFontStyleAndWeight = FontStyle.Bold;
            lab.style.unityTextOutlineWidth = 1.5f;
            lab.style.unityTextOutlineColor = new Color(0f, 0f, 0f, 0.85f);
            // Created hidden so it never flashes at the layer's corner before PlaceNumbers gives
            // it an on-screen position.
            lab.style.visibility = Visibility.Hidden;
            layer.Add(lab);
            // Anchored 2.6 units above the target with up to ±0.6 units of sideways jitter, so
            // repeated hits on one target spread apart.
            _nums.Add(new Num { El = lab, World = ArenaView.ToWorld(x + Random.Range(-0.6f, 0.6f), z) + Vector3.up * 2.6f });
        }

        /// <summary>Fold the open aggregate into ONE "−N" lingering number,
        /// first-in-first-out on the cap.</summary>
        void FlushAgg()
        {
            // Taking and clearing _agg first means every call consumes the collector, even when
            // nothing renders.
            var a = _agg;
            _agg = null;
            // Renders nothing for a sum under 1, numbers off, or no owner. The owner test sees the
            // context from before Handle replaces or clears it.
            if (a == null || a.Sum < 1 || !_numbersOn || _ctxOwner == null)
            {
                return;
            }
            var layer = NumLayer();
            if (layer == null)
            {
                return;
            }
            // A loop rather than a single check, so the pool always ends below the cap before the
            // add.
            while (_nums.Count >= MaxNumbers)
            {
                _nums[0].El.RemoveFromHierarchy();
                _nums.RemoveAt(0);
            }
            // N0 with the invariant culture rounds and groups thousands with commas, so a sum of
            // 12345.6 shows as −12,346.
            var el = KitText.L("−" + Mathf.RoundToInt((float)a.Sum).ToString("N0", CultureInfo.InvariantCulture), "htg-dmg htg-dmg--skill");
            el.pickingMode = PickingMode.Ignore;
            el.style.position = Position.Absolute;
            // Size by level, smaller in portrait.
            bool portrait = KitUi.I != null && KitUi.I.Portrait;
            // Level 7 and up is 96 px, level 6 is 76 px and level 5 is 60 px; portrait scales by
            // 0.6, so level 7 becomes 57.6 px.
            el.style.fontSize = (a.Level >= 7 ? 96f : a.Level >= 6 ? 76f : 60f) * (portrait ? 0.6f : 1f);
            el.style.color = a.Level >= 7 ? new Color(1f, 0.93f, 0.60f) : new Color(1f, 0.85f, 0.30f);
            var dn = HtgFonts.DisplayAsset;
            if (dn != null)
            {
                el.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(dn));
            }
            el.style.unityFontStyleAndWeight = FontStyle.Bold;
            el.style.unityTextOutlineWidth = 3f;
            el.style.unityTextOutlineColor = new Color(0.12f, 0.04f, 0f, 0.95f);
            el.style.visibility = Visibility.Hidden;
            layer.Add(el);
            // Anchored higher as the level rises, at 3.5 + 0.6·Level units (6.5 at level 5). It
            // lingers 1.4 s and climbs 90 px.
            _nums.Add(new Num
            {
                El = el,
                World = ArenaView.ToWorld(a.X, a.Z) + Vector3.up * (3.5f + a.Level * 0.6f),
                Life = SkillNumberSeconds,
                Rise = 90f,
                Skill = true,
            });
            // Counted only once a label has actually been added.
            SkillTotals++;
        }

        VisualElement NumLayer()
        {
            // Reused while attached to a panel; once detached, a new layer is built on the current
            // FxOverlay.Layer, or none is returned if there is no overlay yet.
            if (_numLayer != null && _numLayer.panel != null)
            {
                return _numLayer;
            }
            var board = FxOverlay.Layer;
            if (board == null)
            {
                return null;
            }
            // Pinned to all four edges, so its resolved width and height equal the overlay's,
            // which PlaceNumbers uses as the projection size.
            _numLayer = KitText.E(null, "htg-dmg-layer");
            _numLayer.pickingMode = PickingMode.Ignore;
            _numLayer.style.position = Position.Absolute;
            _numLayer.style.left = 0;
            _numLayer.style.top = 0;
            _numLayer.style.right = 0;
            _numLayer.style.bottom = 0;
            board.Add(_numLayer);
            return _numLayer;
        }

        void Fireworks(Side winner)
        {
            ReactionProbe.Report("game", $"round won {winner}");
            // Over the winner's side of the field.
            float x = winner == Side.Olympus ? -30 : 30;
            for (int i = 0; i < 3; i++)
            {
                // Three bursts 6 units apart, the outer two at height 12 with effect 2 and the
                // middle one at 15 with effect 5.
                var go = FxLibrary.Spawn(i == 1 ? 5 : 2, new Vector3(x - 6 + 6 * i, 12 + (i % 2) * 3, 0), 1.6f, out float life);
                if (go != null)
                {
                    go.transform.SetParent(_root, true);
                    // Each object lives at most 4 s, whatever life the library reports.
                    _timed.Add(new Timed { Go = go, Left = Mathf.Min(life, 4f) });
                }
            }
        }

        /* ---------------- lifetime ---------------- */

        void Update()
        {
            if (autoBind)
            {
                Bind();
            }
            // Unscaled time keeps shows ageing and fading while the game's time scale is paused or
            // slowed.
            float dt = Time.unscaledDeltaTime;
            // Iterates backwards so RemoveAt never skips an entry. An object already destroyed
            // elsewhere compares equal to null and is simply dropped.
            for (int i = _timed.Count - 1; i >= 0; i--)
            {
                var t = _timed[i];
                t.Left -= dt;
                if (t.Left <= 0 || t.Go == null)
                {
                    if (t.Go != null)
                    {
                        Destroy(t.Go);
                    }
                    _timed.RemoveAt(i);
                }
            }
            for (int i = _nums.Count - 1; i >= 0; i--)
            {
                var n = _nums[i];
                n.Age += dt;
                // The label leaves the UI and the list together; by this point PlaceNumbers has
                // faded its opacity to 0.
                if (n.Age >= n.Life)
                {
                    n.El.RemoveFromHierarchy();
                    _nums.RemoveAt(i);
                }
            }
        }

        /// <summary>Numbers are placed after every camera move, and again in
        /// LateUpdate as a backstop.</summary>
        void OnEnable() => RenderPose.Moved += PlaceNumbers;
        void OnDisable() => RenderPose.Moved -= PlaceNumbers;
        /// <summary>
        /// Runs every frame, even when no camera move was reported, using Camera.main.
        /// </summary>
        void LateUpdate() => PlaceNumbers(Camera.main);

        /// <summary>Screen areas numbers must not overlap: the banner while it
        /// is shown and the skill callouts, each padded by 12 px.</summary>
        readonly List<Rect> _block = new List<Rect>();
        void Blockers()
        {
            _block.Clear();
            // Blockers are looked up in the layer's parent, the overlay board, so their world
            // bounds share the labels' space.
            var board = _numLayer != null ? _numLayer.parent : null;
            if (board == null)
            {
                return;
            }
            var ban = board.Q("fx-banner");
            // The banner counts only while it is shown and laid out.
            if (ban != null && KitText.Shown(ban) && ban.worldBound.width > 0)
            {
                _block.Add(Grow(ban.worldBound, 12));
            }
            // Skill callout rail: one padded rect per visible card.
            var rail = board.Q("htg-skill-callouts");
            if (rail != null)
            {
                foreach (var kid in rail.Children())
                {
                    if (kid.worldBound.width > 0)
                    {
                        _block.Add(Grow(kid.worldBound, 12));
                    }
                }
            }
        }
        /// <summary>
        /// Pads every side: Grow(Rect(100, 50, 200, 40), 12) gives (88, 38, 224, 64).
        /// </summary>
        static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + 2 * by, r.height + 2 * by);

        void PlaceNumbers(Camera cam)
        {
            // Nothing to place without labels or an attached layer.
            if (_nums.Count == 0 || _numLayer == null || _numLayer.panel == null)
            {
                return;
            }
            // Only the main camera places numbers.
            if (cam != Camera.main)
            {
                return;
            }
            // The layer's size in pixels is what RenderPose.ToLayer projects into.
            float w = _numLayer.resolvedStyle.width;
            float h = _numLayer.resolvedStyle.height;
            Blockers();
            // A number that would overlap a blocker is hidden for this frame.
            var old = _numLayer.worldBound.position;
            foreach (var n in _nums)
            {
                bool vis = RenderPose.ToLayer(n.World, cam, w, h, out var local);
                // Fraction of life used so far, from 0 to 1.
                float t = n.Age / n.Life;
                if (vis)
                {
                    // Linear climb: a small number 0.4 s into its 0.8 s life sits 25 px above its
                    // projected point.
                    float rise = local.y - n.Rise * t;
                    // Until layout has sized the label, a 60×30 px box is used for the overlap
                    // test.
                    float nw = n.El.layout.width > 1 ? n.El.layout.width : 60;
                    float nh = n.El.layout.height > 1 ? n.El.layout.height : 30;
                    var box = new Rect(old.x + local.x, old.y + rise, nw, nh);
                    foreach (var r in _block)
                    {
                        if (r.Overlaps(box)) { vis = false; break; }
                    }
                    // Position and fade are written even when a blocker hides the label, so it
                    // returns in the right place; labels projected off screen keep their last
                    // position.
                    n.El.style.left = local.x;
                    n.El.style.top = rise;
                    // Full opacity for the first 60 % of life, then linear to 0; at t = 0.8 the
                    // opacity is 0.5.
                    n.El.style.opacity = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
                }
                var v = vis ? Visibility.Visible : Visibility.Hidden;
                // The style is written only when the value changes or was left as a keyword, so
                // unchanged labels are not restyled every frame.
                if (n.El.style.visibility.value != v
                    || n.El.style.visibility.keyword != StyleKeyword.Undefined)
                {
                    n.El.style.visibility = v;
                }
            }
        }

        /// <summary>
        /// Unsubscribes and takes every label and the layer out of the UI; firework objects go with
        /// _root, which is a child of this object.
        /// </summary>
        void OnDestroy()
        {
            if (_game != null)
            {
                _game.Events -= OnEvents;
            }
            foreach (var n in _nums)
            {
                n.El.RemoveFromHierarchy();
            }
            _numLayer?.RemoveFromHierarchy();
        }
    }
}
