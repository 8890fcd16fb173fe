/*
 * Keeps a pool of fighter bodies in step with a followed arena. Arena events are replayed through
 * Apply, and Sync then matches live bodies to the match's living fighters: it spawns, moves, turns
 * and animates them, and retires the rest through Kill or Discard. With autoBind, Update binds to
 * HtgGame.I, and event delivery calls Apply and records the frame. LateUpdate then syncs only on
 * frames where no delivery did, advances dying bodies and bolt tags, and places tags. Retired
 * bodies go into per-model stacks under an inactive pool root, and Take returns them with full
 * meshes and the current shadow state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelreLio.Kit;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    // Turns arena events and match state into pooled fighter bodies on the ground.
    //
    // A spawn is a pool checkout and a pose, plus a name tag when a viewer owns the fighter.
    // A dead fighter plays its death clip, or squashes into the ground, and then goes back to the pool.
    //
    // LOD: past the shadow thresholds the minor casters of every body stop casting shadows, and past
    // the body thresholds distant bodies swap their heavy meshes for decimated ones.
    public sealed class ArenaView : MonoBehaviour
    {
        // Tags stack upward above a fighter's head, at most this many deep.
        public const int MaxTagStack = 3;

        // The tag layer shows a fixed count however many fighters are alive.
        public const int MaxVisibleTags = 18;

        // Bodies past this count drop the shadows of their minor casters.
        public const int ShadowLodOn = 100;
        /// <summary>
        /// Turning off happens only at or below 70, so between 71 and 99 bodies the shadow LOD
        /// keeps its last state; 100 bodies switch it on and it stays on until the count falls to
        /// 70.
        /// </summary>
        public const int ShadowLodOff = 70;

        // The decimation has its own thresholds.
        public const int BodyLodOn = 60;
        /// <summary>
        /// Same hysteresis as the shadows: on at 60 live bodies, off only once the count is 40 or
        /// fewer.
        /// </summary>
        public const int BodyLodOff = 40;

        // A body past this distance from the camera swaps to its decimated mesh.
        public const float BodyLodFarM = 45f;
        /// <summary>
        /// A far body returns to its full mesh only inside 35 m, so a body between 35 and 45 m
        /// keeps whichever mesh it already had.
        /// </summary>
        public const float BodyLodNearM = 35f;

        // Only a small recent window of fire bolts is tagged.
        public const int MaxBoltTags = 4;

        /// <summary>
        /// Seconds a bolt tag takes to travel from its start point to its target point in
        /// PlaceBolts.
        /// </summary>
        public const float BoltFlySeconds = 0.45f;
        /// <summary>
        /// Total lifetime of a bolt tag; TickBolts fades it over the last 0.35 s and removes it at
        /// this age.
        /// </summary>
        public const float BoltTagSeconds = 1.6f;

        // How often a missing environment is looked up in the scene.
        public const float EnvRetrySeconds = 0.5f;

        // Frames a tag stays hidden before its text is switched off.
        public const int DormantAfterFrames = 30;

        // Share of a tag's box a HUD panel must cover to hide it.
        public const float HiddenUnderPanel = 0.5f;

        /// <summary>
        /// When false, Update never binds, event delivery is ignored and LateUpdate does not sync.
        /// </summary>
        [Tooltip("Follow the live game (HtgGame.I) by itself; tests drive Apply/Sync by hand.")]
        public bool autoBind = true;
        public StyleSet Style = StyleSet.Greek;

        /// <summary>
        /// The game whose Events this view is subscribed to; Bind swaps it and OnDestroy
        /// unsubscribes from it.
        /// </summary>
        private HtgGame _bound;

        // Frame the last batch of events was applied and synced on, so LateUpdate does not sync it twice.
        private int _appliedFrame = -1;
        /// <summary>
        /// Bodies of fighters alive in the followed arena, keyed by fighter id; a body leaves here
        /// before it enters _dying.
        /// </summary>
        private readonly Dictionary<int, Entity> _live = new Dictionary<int, Entity>();
        /// <summary>
        /// Bodies playing out their death; TickDying counts them down and releases them to the
        /// pool.
        /// </summary>
        private readonly List<Entity> _dying = new List<Entity>();
        /// <summary>
        /// Idle bodies keyed by prototype name, each stack holding inactive objects parented under
        /// _poolRoot.
        /// </summary>
        private readonly Dictionary<string, Stack<GameObject>> _pool = new Dictionary<string, Stack<GameObject>>();
        /// <summary>
        /// Scratch sets for Sync: ids matched on this pass, and live ids that no living fighter
        /// claimed.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly List<int> _gone = new List<int>();

        /// <summary>
        /// Lifetime of a death without a dead clip, over which TickDying squashes the body.
        /// </summary>
        public const float DeathSeconds = 0.6f;

        /// <summary>
        /// Lifetime of a death when the body's HtgAnim has a dead clip.
        /// </summary>
        public const float AnimDeathSeconds = 2.1f;

        /// <summary>
        /// Turn rate cap; with Sync's 0.1 s step cap a body turns at most 72 degrees per sync.
        /// </summary>
        public const float TurnDegreesPerSecond = 720f;

        /// <summary>
        /// Sync multiplies the match horse position by this along the environment root's x axis.
        /// </summary>
        public const float HorseReach = 25.5f;
        /// <summary>
        /// A body counts as moving until it has gone this many seconds without changing position.
        /// </summary>
        private const float StillSeconds = 0.15f;

        /// <summary>
        /// Unscaled time of the last scene search for the environment; negative infinity lets the
        /// first access search at once.
        /// </summary>
        private float _envLookAt = float.NegativeInfinity;

        [Tooltip("The Colosseum (citadel damage, Trojan horse); found in the scene when left empty.")]
        public HtgEnvironment Env;

        /// <summary>
        /// The pool root is made inactive in Awake so pooled children stay out of the scene;
        /// _liveRoot parents bodies in play.
        /// </summary>
        private Transform _poolRoot;
        private Transform _liveRoot;
        private VisualElement _tags;
        private Arena _arena;

        private bool _showNameplates = true;
        private bool _showBolts = true;
        private bool _tagsEnabled = true;

        /// <summary>
        /// Per-pass scratch for PlaceTags: candidates with their layer points, boxes already placed
        /// with their stack depth, and owners already tagged.
        /// </summary>
        private readonly List<(Entity En, Vector2 At)> _tagQueue = new List<(Entity En, Vector2 At)>();
        private readonly List<(Rect Box, int Stack)> _tagPlaced = new List<(Rect Box, int Stack)>();
        private readonly HashSet<string> _tagOwners = new HashSet<string>();
        private readonly List<VisualElement> _hudPanels = new List<VisualElement>();
        /// <summary>
        /// Starting well below zero makes the first HUD panel refresh run at once.
        /// </summary>
        private float _hudPanelsAt = -10f;
        private readonly List<Rect> _hudRects = new List<Rect>();

        // Simulation x/z map straight onto the ground plane.
        public static Vector3 ToWorld(double x, double z)
        {
            return new Vector3((float)x, 0f, (float)z);
        }

        public static void Overview(Camera cam)
        {
            if (cam == null)
            {
                return;
            }
            // Portrait windows, where the aspect is under 1, get the portrait overview pose.
            CameraRig.Place(cam, CameraRig.OverviewPose(cam.aspect < 1f));
        }

        /// <summary>
        /// Dying bodies still count as active until TickDying returns them to the pool.
        /// </summary>
        public int ActiveCount => _live.Count + _dying.Count;

        /// <summary>
        /// Sums idle bodies over every model's stack.
        /// </summary>
        public int PooledCount => _pool.Values.Sum(s => s.Count);

        // The arena being followed. Null before the first match lands.
        internal Arena CurrentArena => _arena;

        public bool TryGet(int id, out GameObject go)
        {
            // Null both for unknown ids and for a live entry whose object is gone.
            go = _live.TryGetValue(id, out var e) ? e.Go : null;
            return go != null;
        }

        /// <summary>
        /// Empty string when the id is not live or the role gave no Ai model.
        /// </summary>
        public string ModelOf(int id) => _live.TryGetValue(id, out var en) ? en.Model ?? "" : "";

        public string TagText(int id) => _live.TryGetValue(id, out var en) && en.TagName != null ? en.TagName.text : "";

        /// <summary>
        /// Reads the inline style values, not the resolved ones.
        /// </summary>
        public bool TagVisible(int id) => _live.TryGetValue(id, out var en) && en.Tag != null
            && en.Tag.style.display != DisplayStyle.None && en.Tag.style.visibility != Visibility.Hidden;

        // In layout at all: hidden tags keep their place, so only display counts here.
        public bool TagLaidOut(int id) => _live.TryGetValue(id, out var en) && en.Tag != null
            && en.Tag.style.display != DisplayStyle.None;

        // HUD panel rects read by the last tag placement.
        public int HudRectReads { get; private set; }
        /// <summary>
        /// ShadowLod is set by UpdateShadowLod and BodyLod by Sync, each with its own on and off
        /// thresholds.
        /// </summary>
        public bool ShadowLod { get; private set; }
        public bool BodyLod { get; private set; }

        // The heavy skinned body renderers of a model, found once per object.
        private SkinnedMeshRenderer[] BodiesOf(GameObject go)
        {
            // A cached entry is reused only while non-null; pooled objects keep their entry across
            // reuse.
            if (_bodies.TryGetValue(go, out var found) && found != null) { return found; }
            var bodies = new List<SkinnedMeshRenderer>();
            // Objects carrying a HydraRig get an empty array, so they are never decimated.
            if (go.GetComponent<HydraRig>() == null)
            {
                foreach (var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Only skinned meshes of 4000 vertices or more count as heavy; smaller parts
                    // keep their mesh under LOD.
                    if (skin.sharedMesh != null && skin.sharedMesh.vertexCount >= 4000)
                    {
                        bodies.Add(skin);
                    }
                }
            }
            return _bodies[go] = bodies.ToArray();
        }

        // The decimated stand-in for a full mesh, built once and shared by every copy.
        private Mesh LodOf(Mesh full)
        {
            // Copies of a model share one decimated mesh keyed by the full mesh, so the decimation
            // cost is paid once per model.
            if (_lodMesh.TryGetValue(full, out var lod)) { return lod; }
            // At most one decimation per frame.
            if (_lodBuiltFrame == Time.frameCount) { return null; }
            _lodBuiltFrame = Time.frameCount;
            // Targets a fifth of the vertices with a floor of 600: a 10000-vertex mesh asks for
            // 2000.
            return _lodMesh[full] = MeshLod.Decimate(full, Mathf.Max(600, full.vertexCount / 5));
        }

        // Swaps every body among a fighter's renderers between the full mesh and its decimated twin.
        private void SetBodyFar(Entity en, bool far)
        {
            var bodies = BodiesOf(en.Go);
            // A fighter with no heavy bodies just records the state so UpdateBodyLod stops asking.
            if (bodies.Length == 0) { en.BodyFar = far; return; }
            if (far)
            {
                foreach (var skin in bodies)
                {
                    // The full mesh is recorded on the first swap, so the renderer can always be
                    // mapped back to its original even while it shows the decimated mesh.
                    var full = _fullOf.TryGetValue(skin, out var f) ? f : _fullOf[skin] = skin.sharedMesh;
                    var lod = LodOf(full);
                    if (lod == null) { return; } // over this frame's budget; retried next frame
                    skin.sharedMesh = lod;
                }
            }
            else
            {
                foreach (var skin in bodies)
                {
                    // Renderers that were never swapped have no recorded full mesh and are left
                    // alone.
                    if (_fullOf.TryGetValue(skin, out var full)) { skin.sharedMesh = full; }
                }
            }
            // Only reached after every body swapped; the early return above leaves BodyFar
            // unchanged so UpdateBodyLod tries again on the next pass.
            en.BodyFar = far;
        }

        // The hysteresis window keeps a body near the threshold from swapping its mesh every frame.
        private void UpdateBodyLod(Entity en, Vector3 camPos)
        {
            var far = false;
            if (BodyLod)
            {
                // Example: a near body at 46 m switches to far; once far, it returns only when
                // closer than 35 m.
                var d = (en.Go.transform.position - camPos).magnitude;
                far = en.BodyFar ? d > BodyLodNearM : d > BodyLodFarM;
            }
            // When BodyLod is off, far is false, so any far body is swapped back to full.
            if (far != en.BodyFar) { SetBodyFar(en, far); }
        }

        public GameObject BodyOf(int id) => _live.TryGetValue(id, out var en) ? en.Go : null;

        /// <summary>The model's shadow-casting renderers other than the largest, found once per object. The largest keeps its shadow.</summary>
        private Renderer[] MinorCasters(GameObject go)
        {
            // Cached per object; a non-null entry is reused even if shadow modes changed after it
            // was built.
            if (_minorCasters.TryGetValue(go, out var cached) && cached != null) { return cached; }
            go.GetComponentsInChildren(true, _rendBuf);
            Renderer largest = null;
            var best = -1f;
            foreach (var r in _rendBuf)
            {
                // Particle renderers and renderers that never cast shadows are skipped, so
                // SetShadowLod never turns their shadows on.
                if (r is ParticleSystemRenderer || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off) { continue; }
                // Size is the squared diagonal of the world bounds; on a tie the first renderer
                // found stays largest.
                var v = r.bounds.size.sqrMagnitude;
                if (v > best) { best = v; largest = r; }
            }
            var list = new List<Renderer>();
            foreach (var r in _rendBuf)
            {
                if (!(r is ParticleSystemRenderer) && r != largest && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                {
                    list.Add(r);
                }
            }
            // _rendBuf is static and shared, so it is emptied before returning.
            _rendBuf.Clear();
            return _minorCasters[go] = list.ToArray();
        }

        // Flips cast shadows on a fighter's minor casters.
        private void SetShadowLod(GameObject go, bool lod)
        {
            if (go == null) { return; }
            var mode = lod ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            foreach (var r in MinorCasters(go))
            {
                if (r != null) { r.shadowCastingMode = mode; }
            }
        }

        // Only transitions walk the bodies; new claims are set up in Take.
        private void UpdateShadowLod()
        {
            // Example: 100 live bodies turn LOD on; with it on, 71 keep it on and 70 turn it off.
            // Dying bodies are not counted.
            var lod = _live.Count >= ShadowLodOn || (ShadowLod && _live.Count > ShadowLodOff);
            if (lod == ShadowLod) { return; }
            ShadowLod = lod;
            foreach (var en in _live.Values) { SetShadowLod(en.Go, lod); }
            // Dying bodies are updated too, since they still render until released.
            foreach (var en in _dying) { SetShadowLod(en.Go, lod); }
        }

        // Shadow-casting renderer count for a live fighter; -1 when unknown.
        public int ShadowCasters(int id)
            => _live.TryGetValue(id, out var en) && en.Go != null
                ? en.Go.GetComponentsInChildren<Renderer>(false).Count(r => r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                : -1;

        public bool TagHasSide(int id, Side s) =>
            _live.TryGetValue(id, out var en) && en.Tag != null
            && en.Tag.ClassListContains(SideClass(s));

        // The node's own box; empty when missing or hidden.
        public Rect TagRect(int id) => _live.TryGetValue(id, out var en) && en.Tag != null && en.Tag.style.visibility != Visibility.Hidden
            ? en.Tag.worldBound
            : default;

        // The box the placement computed, rebuilt from the style rather than read back off layout.
        public Rect TagPlacedRect(int id)
        {
            // Before layout has given the tag a real width the box cannot be rebuilt, so default
            // is returned.
            if (!_live.TryGetValue(id, out var en) || en.Tag == null || en.Tag.layout.width <= 1f) { return default; }
            var w = en.Tag.layout.width;
            var h = en.Tag.layout.height;
            var rise = en.Tag is HtgNameplate p ? p.Rise : 0f;
            // Same box PlaceTags builds: centred on left, bottom at top, and raised by the
            // nameplate's Rise.
            return new Rect(en.Tag.style.left.value.value - w / 2f, en.Tag.style.top.value.value - h - rise, w, h + rise);
        }

        // Fire bolt tags fly from the caster's side to the target point.
        private readonly List<Bolt> _bolts = new List<Bolt>();
        public int BoltTagCount => _bolts.Count;

        /// <summary>
        /// Index counts from the oldest bolt tag still alive.
        /// </summary>
        public string BoltTagText(int i) => i >= 0 && i < _bolts.Count ? _bolts[i].Name.text : "";

        /// <summary>
        /// On is the visibility decided by the last PlaceBolts pass.
        /// </summary>
        public bool BoltTagVisible(int i) => i >= 0 && i < _bolts.Count && _bolts[i].On
            && _bolts[i].El.style.visibility != Visibility.Hidden;

        // Where the node was placed — (NaN, NaN) when there is no tag.
        public Vector2 TagAnchor(int id) => _live.TryGetValue(id, out var en) && en.Tag != null
            ? new Vector2(en.Tag.style.left.value.value, en.Tag.style.top.value.value)
            : new Vector2(float.NaN, float.NaN);

        /// <summary>
        /// Style class marking a tag's side; every side other than Hades gets the Olympus class.
        /// </summary>
        private static string SideClass(Side s) => s == Side.Hades ? "htg-tag--hades" : "htg-tag--olympus";

        private HtgEnvironment E
        {
            get
            {
                // Ask the scene at most twice a second.
                if (Env == null && Time.unscaledTime - _envLookAt >= EnvRetrySeconds)
                {
                    // The timestamp is taken before the search, so a failed search waits a full
                    // half second before the next.
                    _envLookAt = Time.unscaledTime;
                    Env = FindAnyObjectByType<HtgEnvironment>();
                }
                return Env;
            }
        }

        // Hosts that bring the environment in after the first frame call this once it exists.
        public void LookForEnvironment() => _envLookAt = float.NegativeInfinity;

        /// <summary>
        /// Found on this object or added in Awake; skill effects, shields, bolt effects and round
        /// end all go through it.
        /// </summary>
        public SkillFx Fx { get; private set; }

        private void Awake()
        {
            Style.Fighter(Side.Hades, 6);

            Fx = GetComponent<SkillFx>();
            if (Fx == null)
            {
                Fx = gameObject.AddComponent<SkillFx>();
            }

            _poolRoot = new GameObject("Pool").transform;
            _poolRoot.SetParent(transform, false);
            _poolRoot.gameObject.SetActive(false);
            _liveRoot = new GameObject("Arena").transform;
            _liveRoot.SetParent(transform, false);
        }

        /// <summary>
        /// Tags are also re-placed whenever RenderPose reports a camera move, not only in
        /// LateUpdate.
        /// </summary>
        private void OnEnable() => RenderPose.Moved += OnRenderMoved;
        private void OnDisable() => RenderPose.Moved -= OnRenderMoved;
        private void OnDestroy()
        {
            if (_bound != null)
            {
                _bound.Events -= OnGameEvents;
            }
            // Bolt tags and the tag layer live in the shared UI tree, not under this object, so
            // they are removed by hand.
            foreach (var b in _bolts) { b.El.RemoveFromHierarchy(); }
            _bolts.Clear();
            _tags?.RemoveFromHierarchy();
        }

        private void OnRenderMoved(Camera cam)
        {
            // Only the main camera's moves re-place tags.
            if (cam == Camera.main)
            {
                PlaceTags(cam);
            }
        }

        private void Bind()
        {
            // Runs every Update; when HtgGame.I changes, the subscription moves from the old game
            // to the new one, and a null game leaves none.
            var game = HtgGame.I;
            if (game == _bound)
            {
                return;
            }
            if (_bound != null)
            {
                _bound.Events -= OnGameEvents;
            }
            _bound = game;
            if (_bound != null)
            {
                _bound.Events += OnGameEvents;
            }
        }

        // Events are handled at delivery.
        private void OnGameEvents(IReadOnlyList<ArenaEvent> events)
        {
            // Delivery is ignored without autoBind, a bound game or its view match.
            if (!autoBind || _bound == null || _bound.ViewMatch == null)
            {
                return;
            }
            Apply(events, _bound.ViewMatch);
            // Marking the frame stops LateUpdate from running a second Sync after this one.
            _appliedFrame = Time.frameCount;
        }

        private void Update()
        {
            if (!autoBind)
            {
                return;
            }
            Bind();
        }

        // Replays events, then syncs bodies with the match.
        public void Apply(IReadOnlyList<ArenaEvent> events, Match m)
        {
            // Set when this call switched arenas, which also cleared every old body.
            var adopted = false;
            if (m != null)
            {
                if (m.Arena != _arena)
                {
                    Follow(m.Arena);
                    adopted = true;
                }
            }
            // On a new arena, only the events from its last match opener on belong to it.
            var first = 0;
            if (adopted && events != null)
            {
                // Scans from the end: with RoundStarted events at 2 and 7, replay starts at 7; with no
                // RoundStarted event it starts at 0.
                for (var i = events.Count - 1; i >= 0; i--)
                {
                    if (events[i].Type == ArenaEventType.RoundStarted) { first = i; break; }
                }
            }
            if (events != null)
            {
                for (var i = first; i < events.Count; i++)
                {
                    var e = events[i];
                    switch (e.Type)
                    {
                        // Spawn ignores ids already live, so a later Sync that finds the same
                        // fighter only moves it.
                        case ArenaEventType.Spawned:
                            using (MkSpawn.Auto()) { Spawn(e.Id, e.Side, e.Level, e.Owner, e.X, e.Z); }
                            break;
                        case ArenaEventType.Died:
                            using (MkKill.Auto()) { Kill(e.Id); }
                            break;
                        // Replaced retires the body the same way as a kill.
                        case ArenaEventType.Replaced: Kill(e.Id); break;
                        // A body already mid-strike keeps its attack.
                        case ArenaEventType.Hit:
                            using (MkOnce.Auto())
                            {
                                // Zero or negative amounts and bodies without HtgAnim play
                                // nothing.
                                if (e.Amount > 0 && _live.TryGetValue(e.Id, out var en) && en.Anim != null && en.Anim.State != "attack") { en.Anim.Once("hit"); }
                            }
                            break;
                        case ArenaEventType.Attack:
                            using (MkOnce.Auto())
                            {
                                // Bodies without HtgAnim lunge through HtgSway when they have one.
                                if (_live.TryGetValue(e.Id, out var en)) { if (en.Anim != null) { en.Anim.Once("attack"); } else { en.Sway?.Lunge(); } }
                            }
                            break;
                        case ArenaEventType.Skill: case ArenaEventType.SkillWindup:
                        case ArenaEventType.SkillCancelled: case ArenaEventType.Strike: case ArenaEventType.Healed:
                            using (MkPlay.Auto()) { SkillFx.Play(e, this); }
                            // Only Skill events of kind bolt get a caster tag; the effect plays
                            // for every listed type.
                            if (e.Type == ArenaEventType.Skill && e.Kind == "bolt") { BoltTag(e); }
                            break;
                        case ArenaEventType.RoundEnded: Fx.RoundEnded(); break;
                    }
                }
            }
            if (m != null)
            {
                // Sync runs after the events, so bodies spawned or killed above are already
                // settled when positions are matched.
                using (MkApplySync.Auto()) { Sync(m); }
            }
        }

        // Picks up the arena the kit now has; every body of the old one goes back to the pool.
        private void Follow(Arena a)
        {
            if (a == _arena)
            {
                return;
            }
            // The first arena is adopted without a Clear; switching from an earlier arena pools
            // every body and bolt tag.
            if (_arena != null)
            {
                Clear();
            }
            _arena = a;
        }

        private void Spawn(int id, Side side, int level, string owner, double x, double z)
        {
            // Side None and ids already live are ignored.
            if (side == Side.None || _live.ContainsKey(id))
            {
                return;
            }
            var role = Style.FighterRole(side, level);
            var proto = Style.Fighter(side, level);
            // A missing role or prototype spawns nothing; Sync then skips the fighter on this pass
            // and tries again on the next.
            if (role == null || proto == null)
            {
                return;
            }
            var en = new Entity
            {
                Id = id,
                Side = side,
                Level = level,
                Owner = owner,
                Key = proto.name,
                Model = role.Ai,
                Height = role.TargetHeight,
            };
            // Key, the prototype name, is also the pool stack this body returns to.
            en.Go = Take(en.Key, proto);
            en.Scale = proto.transform.localScale;
            // Resetting scale undoes any squash a pooled body kept from TickDying.
            en.Go.transform.localScale = en.Scale;
            // Olympus bodies start facing +x and all others -x; Sync turns them toward their aim
            // afterwards.
            en.Go.transform.SetPositionAndRotation(ToWorld(x, z), Quaternion.LookRotation(side == Side.Olympus ? Vector3.right : Vector3.left));
            en.Ring = en.Go.transform.Find("SideRing");
            if (en.Ring != null)
            {
                // Kill switches the ring off, so a reused body needs it back on.
                en.Ring.gameObject.SetActive(true);
            }
            // Example: id 1 gives 0.618 × 6.28 ≈ 3.88 rad and id 2 gives 0.236 × 6.28 ≈ 1.48 rad,
            // so neighbouring ids hop out of step.
            en.Phase = id * 0.618f % 1f * 6.28f;
            en.Anim = en.Go.GetComponent<HtgAnim>();
            en.Sway = en.Go.GetComponent<HtgSway>();
            en.LastX = x;
            en.LastZ = z;
            // Starting at StillSeconds makes a new body idle, not walking or hopping, until it
            // first moves.
            en.Still = StillSeconds;
            // Owners that are empty or auto get no name tag.
            if (!string.IsNullOrEmpty(owner) && owner != "auto")
            {
                MakeTag(en);
            }
            _live[id] = en;
        }

        // Drops a body straight back into the pool, with no death.
        private void Discard(int id)
        {
            if (!_live.TryGetValue(id, out var en))
            {
                return;
            }
            // Discarding skips the death timer and the ring; Release still removes any tag.
            _live.Remove(id);
            Release(en);
        }

        private void Kill(int id)
        {
            if (!_live.TryGetValue(id, out var en))
            {
                return;
            }
            _live.Remove(id);
            // The tag goes at once, while the body lingers in _dying.
            en.Tag?.RemoveFromHierarchy();
            en.Tag = null;
            if (en.Ring != null)
            {
                en.Ring.gameObject.SetActive(false);
            }
            en.Dying = DeathSeconds;
            // A dead clip lengthens the death to 2.1 s, and TickDying then leaves the scale alone.
            if (en.Anim != null && en.Anim.Has("dead"))
            {
                en.Anim.Once("dead");
                en.Dying = AnimDeathSeconds;
            }
            _dying.Add(en);
        }

        private GameObject Take(string key, GameObject proto)
        {
            // Pooled bodies can come back with a decimated mesh or an old shadow state, so both
            // are reset to the current ones.
            if (_pool.TryGetValue(key, out var stack) && stack.Count > 0)
            {
                var go = stack.Pop();
                go.transform.SetParent(_liveRoot, false);
                go.SetActive(true);
                RestoreFullBody(go);
                SetShadowLod(go, ShadowLod);
                return go;
            }
            // A fresh instance has the prefab's shadow modes, so it needs changing only while
            // shadow LOD is on.
            var made = Instantiate(proto, _liveRoot);
            made.name = key;
            made.SetActive(true);
            if (ShadowLod)
            {
                SetShadowLod(made, true);
            }
            return made;
        }

        private void RestoreFullBody(GameObject go)
        {
            foreach (var skin in BodiesOf(go))
            {
                // Only renderers that were swapped before have a full mesh to restore.
                if (skin != null && _fullOf.TryGetValue(skin, out var full) && full != null)
                {
                    skin.sharedMesh = full;
                }
            }
        }

        private void Release(Entity en)
        {
            // The tag node is removed even when the body object is gone.
            en.Tag?.RemoveFromHierarchy();
            if (en.Go == null)
            {
                return;
            }
            RestoreFullBody(en.Go);
            // Cleared so that on reuse UpdateBodyLod sees a near, full body and swaps again only
            // if needed.
            en.BodyFar = false;
            en.Go.SetActive(false);
            // Pooled bodies keep their position, rotation and scale; Spawn and Sync set these
            // again on reuse.
            en.Go.transform.SetParent(_poolRoot, false);
            if (!_pool.TryGetValue(en.Key, out var stack))
            {
                _pool[en.Key] = stack = new Stack<GameObject>();
            }
            stack.Push(en.Go);
        }

        public void Clear()
        {
            // Used by Follow on an arena switch; name tags go through Release, bolt tags here.
            foreach (var b in _bolts) { b.El.RemoveFromHierarchy(); }
            _bolts.Clear();
            foreach (var en in _live.Values) { Release(en); }
            foreach (var en in _dying) { Release(en); }
            // Collections are cleared after the loops, since Release does not remove entries.
            _live.Clear();
            _dying.Clear();
        }

        private void LateUpdate()
        {
            // Skips Sync on frames where event delivery already synced.
            if (autoBind && _bound != null && _bound.ViewMatch != null && _appliedFrame != Time.frameCount)
            {
                using (MkSync.Auto()) { Sync(_bound.ViewMatch); }
            }
            // Unscaled time keeps deaths and bolt tags running when the time scale is zero.
            TickDying(Time.unscaledDeltaTime);
            ApplyDisplay();
            TickBolts(Time.unscaledDeltaTime);
            var cam = Camera.main;
            RenderPose.Base(cam);
            PlaceTags(cam);
        }

        public void Sync(Match m)
        {
            if (m == null)
            {
                return;
            }
            Follow(m.Arena);
            var arena = m.Arena;
            var now = Time.time;
            // The first sync uses 0; later gaps are capped at 0.1 s so a stall neither snaps turns
            // nor piles up still time.
            var dt = _lastSync < 0f ? 0f : Mathf.Clamp(now - _lastSync, 0f, 0.1f);
            _lastSync = now;
            // Decided from the live count before this pass's spawns and kills.
            BodyLod = _live.Count >= BodyLodOn || (BodyLod && _live.Count > BodyLodOff);
            var cam = Camera.main;
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            _seen.Clear();
            var fighters = arena.Fighters;
            for (var i = 0; i < fighters.Count; i++)
            {
                var f = fighters[i];
                if (!f.Alive)
                {
                    continue;
                }
                // A fighter that changed side or level needs a different body.
                if (_live.TryGetValue(f.Id, out var old) && (old.Side != f.Side || old.Level != f.Level))
                {
                    Discard(f.Id);
                }
                if (!_live.TryGetValue(f.Id, out var en))
                {
                    Spawn(f.Id, f.Side, f.Level, f.Owner, f.X, f.Z);
                    // Spawn can decline, for example for Side None, and the fighter is then
                    // skipped.
                    if (!_live.TryGetValue(f.Id, out en))
                    {
                        continue;
                    }
                }
                _seen.Add(f.Id);
                // Run needs speed over 1.2 times the role's height, so a height of 1.8 runs above
                // 2.16, and only if a run clip exists.
                en.Run = en.Anim != null && f.Stats != null && f.Stats.Speed > 1.2f * en.Height && en.Anim.Has("run");
                // Squared distance over 1e-6 means a move of more than 0.001 units since the last
                // sync.
                var moved = (f.X - en.LastX) * (f.X - en.LastX) + (f.Z - en.LastZ) * (f.Z - en.LastZ) > 1e-6;
                // Still restarts at 0 on a move and otherwise grows by dt, so a body keeps walking
                // until 0.15 s after it stopped.
                en.Still = moved ? 0f : en.Still + dt;
                en.LastX = f.X;
                en.LastZ = f.Z;
                var pos = ToWorld(f.X, f.Z);
                // Bodies without animation hop while they move.
                if (en.Anim == null && en.Sway == null && en.Still < StillSeconds)
                {
                    // Height bounces between 0 and 0.15 on |sin|, at 6 radians a second of game
                    // time offset by Phase.
                    pos.y = Mathf.Abs(Mathf.Sin(now * 6f + en.Phase)) * 0.15f;
                }
                var t = en.Go.transform;
                t.position = pos;
                var look = Aim(f, fighters, arena) - pos;
                look.y = 0f;
                if (look.sqrMagnitude > 0.0001f)
                {
                    var want = Quaternion.LookRotation(look);
                    // A body's first sync snaps straight to its aim; later ones turn at most 720
                    // degrees a second.
                    t.rotation = en.Placed ? Quaternion.RotateTowards(t.rotation, want, TurnDegreesPerSecond * dt) : want;
                }
                en.Placed = true;
                // With no main camera, body LOD is left as it is on this pass.
                if (cam != null)
                {
                    UpdateBodyLod(en, camPos);
                }
                if (en.Anim != null)
                {
                    // Moving bodies loop run or walk; still ones loop idle, falling back to still
                    // when there is no idle clip.
                    en.Anim.Loop(en.Still < StillSeconds ? (en.Run ? "run" : "walk") : (en.Anim.Has("idle") ? "idle" : "still"));
                }
            }
            _gone.Clear();
            // Ids are gathered first because Kill and Discard remove entries from _live, which
            // cannot change while it is enumerated.
            foreach (var kv in _live)
            {
                if (!_seen.Contains(kv.Key))
                {
                    _gone.Add(kv.Key);
                }
            }
            // A body that was never placed has nothing to show dying.
            for (var i = 0; i < _gone.Count; i++)
            {
                if (_live.TryGetValue(_gone[i], out var en) && !en.Placed)
                {
                    Discard(_gone[i]);
                }
                else
                {
                    Kill(_gone[i]);
                }
            }
            // Runs after this pass's kills and spawns, so the count is current.
            UpdateShadowLod();
            var env = E;
            if (env != null)
            {
                // Each citadel's damage ratio is handed to the environment on every sync.
                env.SetCitadelDamage(Side.Olympus, arena.CitadelOf(Side.Olympus).Ratio);
                env.SetCitadelDamage(Side.Hades, arena.CitadelOf(Side.Hades).Ratio);
                var horse = env.Horse;
                if (horse != null)
                {
                    // The horse shows only while the match has one.
                    var show = m.Horse != null;
                    if (horse.gameObject.activeSelf != show)
                    {
                        horse.gameObject.SetActive(show);
                    }
                    if (show)
                    {
                        // Example: Pos 0.5 puts the horse at x 12.75 in the environment root's
                        // space.
                        horse.position = env.Root.TransformPoint(ToWorld(m.Horse.Pos * HorseReach, 0d));
                        if (env.HorseRig != null)
                        {
                            // A nonzero ReachedGate opens the horse rig.
                            env.HorseRig.Open = m.Horse.ReachedGate != 0;
                        }
                    }
                }
            }
            Fx.SyncShields(arena);
            ApplyDisplay();
            var host = KitHost.I;
            // Tags show unless the host's nameTags setting is off or nameplates are hidden; with
            // no host settings the default is all.
            var tags = (host != null && host.Settings != null ? host.Settings.Get<string>("nameTags") : "all") != "off" && _showNameplates;
            _tagsEnabled = tags;
            foreach (var en in _live.Values)
            {
                if (en.Tag != null)
                {
                    // Dormant tags stay hidden here so their text stays off until PlaceTags wakes
                    // them.
                    KitText.Show(en.Tag, tags && !en.Dormant);
                }
            }
        }

        // A fighter faces its living target, or else the other side's citadel.
        private static Vector3 Aim(Fighter f, IReadOnlyList<Fighter> all, Arena a)
        {
            // A negative TargetId means no target; a target that is dead or not in the list falls
            // back to the opposing citadel.
            if (f.TargetId >= 0)
            {
                for (var i = 0; i < all.Count; i++)
                {
                    if (all[i].Id == f.TargetId && all[i].Alive)
                    {
                        return ToWorld(all[i].X, all[i].Z);
                    }
                }
            }
            var citadel = a.CitadelOf(f.Side.Other());
            return ToWorld(citadel.X, citadel.Z);
        }

        private void TickDying(float dt)
        {
            // Walks backward so RemoveAt does not skip the next entry.
            for (var i = _dying.Count - 1; i >= 0; i--)
            {
                var en = _dying[i];
                en.Dying -= dt;
                // A destroyed object is released at once.
                if (en.Dying <= 0f || en.Go == null)
                {
                    Release(en);
                    _dying.RemoveAt(i);
                }
                else if (en.Anim == null || !en.Anim.Has("dead"))
                {
                    // Without a death clip the body squashes into the ground.
                    var k = Mathf.Clamp01(en.Dying / DeathSeconds);
                    // Example: k runs from 1 to 0; halfway, with 0.3 s left, y is half the scale
                    // and x and z are 1.2 times it; at the end y stops at 5 percent and x and z
                    // reach 1.4.
                    en.Go.transform.localScale = new Vector3(
                        en.Scale.x * (1f + (1f - k) * 0.4f),
                        en.Scale.y * Mathf.Max(0.05f, k),
                        en.Scale.z * (1f + (1f - k) * 0.4f));
                }
            }
        }

        private void ApplyDisplay()
        {
            // Read on every LateUpdate and Sync; turning off either nameplates or bolts clears
            // bolt tags, and turning off bolts also ends bolt effects.
            _showNameplates = HtgSettings.On("show.nameplates");
            _showBolts = HtgSettings.On("show.bolts");
            if (!_showNameplates || !_showBolts)
            {
                ClearBoltTags();
            }
            if (!_showBolts && Fx != null)
            {
                Fx.EndBolts();
            }
        }

        private void ClearBoltTags()
        {
            if (_bolts.Count == 0)
            {
                return;
            }
            foreach (var b in _bolts) { b.El.RemoveFromHierarchy(); }
            _bolts.Clear();
        }

        // The full-screen layer all tags live in, created under the kit's UI root.
        private VisualElement TagLayer()
        {
            // The layer is rebuilt if it was detached from its panel.
            if (_tags != null && _tags.panel != null)
            {
                return _tags;
            }
            // Falls back to FxOverlay.Layer when no kit UI root exists.
            var root = KitUi.I != null ? KitUi.I.Root : FxOverlay.Layer;
            if (root == null)
            {
                return null;
            }
            _tags = KitText.E("htg-tags", "htg-arena-tags");
            var sheet = Resources.Load<StyleSheet>("Game/UI/htg");
            if (sheet != null)
            {
                _tags.styleSheets.Add(sheet);
            }
            // Ignoring picks keeps the full-screen layer from taking pointer input.
            _tags.pickingMode = PickingMode.Ignore;
            _tags.style.position = Position.Absolute;
            _tags.style.left = 0f;
            _tags.style.top = 0f;
            _tags.style.right = 0f;
            _tags.style.bottom = 0f;
            // Inserted as the first child, so it draws beneath the root's other UI.
            root.Insert(0, _tags);
            return _tags;
        }

        private void MakeTag(Entity en)
        {
            var layer = TagLayer();
            if (layer == null)
            {
                return;
            }
            var host = KitHost.I;
            // Without a host or a viewer record, the tag shows the owner name from OwnerName.
            var viewer = host != null && en.Owner != null ? host.Viewers.Get(en.Owner) : null;
            var plate = new HtgNameplate(en.Side, en.Level, false);
            if (viewer != null && host != null)
            {
                plate.Avatar.Set(viewer, host.Avatars);
            }
            var name = plate.Name;
            name.text = KitText.NoUrl(viewer?.Display ?? OwnerName(host, en.Owner));
            // Hidden until PlaceTags finds it a spot.
            plate.style.visibility = Visibility.Hidden;
            layer.Add(plate);
            en.Tag = plate;
            en.TagName = name;
        }

        private static string OwnerName(KitHost host, string owner)
        {
            // The two streamer placeholders map to translated names; any other owner is shown as
            // given.
            if (owner == "<streamer>" && host != null)
            {
                return host.T("name.streamer");
            }
            if (owner == "<streamer-test>" && host != null)
            {
                return host.T("name.test");
            }
            return owner ?? "";
        }

        // The HUD panels are looked up at most four times a second.
        private void RefreshHudPanels()
        {
            var root = KitUi.I != null ? KitUi.I.Root : null;
            if (root == null)
            {
                _hudPanels.Clear();
                return;
            }
            var now = Time.unscaledTime;
            // The second test forces a refresh if unscaled time is ever below the stored time.
            if (now - _hudPanelsAt < 0.25f && now >= _hudPanelsAt)
            {
                return;
            }
            _hudPanelsAt = now;
            _hudPanels.Clear();
            // Panels are found by the htg-panel class anywhere under the kit root.
            root.Query(className: "htg-panel").ToList(_hudPanels);
        }

        private void ReadHudRects()
        {
            _hudRects.Clear();
            if (KitUi.I == null)
            {
                return;
            }
            for (var i = 0; i < _hudPanels.Count; i++)
            {
                var p = _hudPanels[i];
                // Only attached, displayed and visible panels count; boxes of 1 pixel or less on
                // either side are dropped.
                if (p.panel != null && p.resolvedStyle.display != DisplayStyle.None && p.resolvedStyle.visibility != Visibility.Hidden)
                {
                    var r = p.worldBound;
                    // Counts every panel whose bounds were read, whatever its size.
                    HudRectReads++;
                    if (r.width > 1f && r.height > 1f)
                    {
                        _hudRects.Add(r);
                    }
                }
            }
        }

        private bool UnderHudPanel(Rect r)
        {
            var area = r.width * r.height;
            // Zero, negative or NaN area never counts as covered.
            if (!(area > 0f))
            {
                return false;
            }
            var covered = 0f;
            for (var i = 0; i < _hudRects.Count; i++)
            {
                var hud = _hudRects[i];
                var w = Mathf.Min(hud.xMax, r.xMax) - Mathf.Max(hud.xMin, r.xMin);
                var h = Mathf.Min(hud.yMax, r.yMax) - Mathf.Max(hud.yMin, r.yMin);
                if (w > 0f && h > 0f)
                {
                    // Each panel's overlap with the box is added separately.
                    covered += w * h;
                }
            }
            // Example: a 100×40 tag with 60×40 of it under a panel is 0.6 covered and hidden; with
            // 40×40 under a panel it is 0.4 covered and stays.
            return covered / area > HiddenUnderPanel;
        }

        // Places name tags over fighters: higher levels first, one per owner, stacked upward
        // where they collide, and hidden under HUD panels.
        private void PlaceTags(Camera cam)
        {
            using (MkTags.Auto())
            {
                RefreshHudPanels();
                // HudRectReads counts reads of this pass only.
                HudRectReads = 0;
                ReadHudRects();
                _tagQueue.Clear();
                // Without an attached layer nothing is queued, so every tag ends hidden below.
                var layer = _tags != null && _tags.panel != null ? _tags : null;
                var lw = layer != null ? layer.resolvedStyle.width : 0f;
                var lh = layer != null ? layer.resolvedStyle.height : 0f;
                foreach (var en in _live.Values)
                {
                    if (en.Tag == null)
                    {
                        continue;
                    }
                    var at = default(Vector2);
                    // The anchor point sits 0.3 above the role's target height over the body's
                    // position.
                    var onScreen = layer != null && RenderPose.ToLayer(en.Go.transform.position + Vector3.up * (en.Height + 0.3f), cam, lw, lh, out at);
                    // Every tag starts the pass hidden and is turned on only if it gets placed
                    // below.
                    en.TagOn = false;
                    if (onScreen && _tagsEnabled)
                    {
                        _tagQueue.Add((en, at));
                    }
                }
                // Sorting gives higher levels the first claim on space and on each owner.
                _tagQueue.Sort(TagPriority);
                _tagPlaced.Clear();
                _tagOwners.Clear();
                var shown = 0;
                foreach (var (en, at) in _tagQueue)
                {
                    if (shown >= MaxVisibleTags)
                    {
                        break;
                    }
                    // Only the first placed fighter of each owner, by priority, gets a tag.
                    if (en.Owner != null && _tagOwners.Contains(en.Owner))
                    {
                        continue;
                    }
                    // Before layout has measured the tag, a 120×36 box is assumed.
                    var w = en.Tag.layout.width > 1f ? en.Tag.layout.width : 120f;
                    var h = en.Tag.layout.height > 1f ? en.Tag.layout.height : 36f;
                    var rise = en.Tag is HtgNameplate p ? p.Rise : 0f;
                    var y = at.y;
                    var stack = 0;
                    // The loop runs at most once per placed box plus one, stopping early once
                    // nothing overlaps.
                    for (var k = 0; k <= _tagPlaced.Count; k++)
                    {
                        var box = new Rect(at.x - w / 2f, y - h - rise, w, h + rise);
                        var top = float.MaxValue;
                        var hit = -1;
                        foreach (var (placed, level) in _tagPlaced)
                        {
                            if (placed.Overlaps(box) && placed.yMin < top)
                            {
                                top = placed.yMin;
                                hit = level;
                            }
                        }
                        if (hit < 0)
                        {
                            break;
                        }
                        // UI y grows downward, so the tag's bottom moves to 2 pixels above that
                        // box's top.
                        y = top - 2f;
                        // Example: a tag clear of all others gets stack 0; one over a stack-0 tag
                        // gets 1; one over a stack-2 tag gets 3, which MaxTagStack rejects.
                        stack = Mathf.Max(stack, hit + 1);
                    }
                    var rect = new Rect(at.x - w / 2f, y - h - rise, w, h + rise);
                    // A rejected tag does not count toward MaxVisibleTags and does not claim its
                    // owner.
                    if (stack < MaxTagStack && !UnderHudPanel(rect))
                    {
                        _tagPlaced.Add((rect, stack));
                        en.Tag.style.left = at.x;
                        en.Tag.style.top = y;
                        en.TagOn = true;
                        if (en.Owner != null)
                        {
                            _tagOwners.Add(en.Owner);
                        }
                        shown++;
                    }
                }
                foreach (var en in _live.Values)
                {
                    if (en.Tag == null)
                    {
                        continue;
                    }
                    var vis = en.TagOn ? Visibility.Visible : Visibility.Hidden;
                    // Writes only when the inline value differs or still carries a keyword,
                    // sparing style changes that alter nothing.
                    if (en.Tag.style.visibility.value != vis || en.Tag.style.visibility.keyword != StyleKeyword.Undefined)
                    {
                        en.Tag.style.visibility = vis;
                    }
                    // A tag hidden for a while has its text switched off until it shows again.
                    if (en.TagOn)
                    {
                        en.TagIdle = 0;
                        if (en.Dormant)
                        {
                            en.Dormant = false;
                            KitText.Show(en.Tag, true);
                        }
                    }
                    else if (!en.Dormant && ++en.TagIdle > DormantAfterFrames)
                    {
                        // Counts placement passes, which can run more than once a frame through
                        // camera moves; after more than 30 hidden passes in a row the text goes
                        // off.
                        en.Dormant = true;
                        KitText.Show(en.Tag, false);
                    }
                }
                // Bolt tags reuse this pass's layer size and HUD rects.
                PlaceBolts(cam, lw, lh);
            }
        }

        // Tags a fire bolt with the name of the viewer who cast it.
        private void BoltTag(ArenaEvent e)
        {
            // Needs an owner and a side; the same nameTags and display settings that govern name
            // tags must also allow it.
            if (string.IsNullOrEmpty(e.Owner) || e.Side == Side.None)
            {
                return;
            }
            var host = KitHost.I;
            if (host != null && host.Settings != null && host.Settings.Get<string>("nameTags") == "off")
            {
                return;
            }
            if (!HtgSettings.On("show.nameplates") || !HtgSettings.On("show.bolts"))
            {
                return;
            }
            var viewer = host != null && host.Viewers != null ? host.Viewers.Get(e.Owner) : null;
            // Unknown viewers get no tag unless the owner is one of the streamer placeholders.
            var name = viewer != null
                ? viewer.Display
                : e.Owner == "<streamer>" || e.Owner == "<streamer-test>" ? OwnerName(host, e.Owner) : null;
            name = KitText.NoUrl(name);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            var layer = TagLayer();
            if (layer == null)
            {
                return;
            }
            var target = e.Side.Other();
            // At MaxBoltTags the oldest tag is removed first.
            if (_bolts.Count >= MaxBoltTags)
            {
                _bolts[0].El.RemoveFromHierarchy();
                _bolts.RemoveAt(0);
            }
            // The plate takes the target's side colouring, the opposite of the caster's.
            var plate = new HtgNameplate(target, 1, true);
            if (viewer != null && host != null)
            {
                plate.Avatar.Set(viewer, host.Avatars);
            }
            var label = plate.Name;
            label.text = name;
            plate.style.visibility = Visibility.Hidden;
            layer.Add(plate);
            var at = ToWorld(e.X, e.Z);
            // Example: a target of Olympus and a hit at (12, 8) fly from (-30, 10.6, 4) to (12,
            // 2.4, 8).
            _bolts.Add(new Bolt
            {
                El = plate,
                Name = label,
                To = at + Vector3.up * 2.4f,
                From = ToWorld(target == Side.Olympus ? -30 : 30, e.Z * 0.5) + Vector3.up * 10.6f,
            });
        }

        private void TickBolts(float dt)
        {
            for (var i = _bolts.Count - 1; i >= 0; i--)
            {
                var b = _bolts[i];
                b.Age += dt;
                if (b.Age >= BoltTagSeconds)
                {
                    b.El.RemoveFromHierarchy();
                    _bolts.RemoveAt(i);
                }
                else
                {
                    // Opacity stays 1 until 1.25 s, then falls linearly to 0 at 1.6 s; at 1.425 s
                    // it is 0.5.
                    b.El.style.opacity = b.Age > 1.25f ? Mathf.Clamp01((BoltTagSeconds - b.Age) / 0.35f) : 1f;
                }
            }
        }

        private void PlaceBolts(Camera cam, float lw, float lh)
        {
            foreach (var b in _bolts)
            {
                // Example: at 0.225 s the tag is halfway along its path; from 0.45 s on it sits at
                // its end point until removed.
                var t = Mathf.Clamp01(b.Age / BoltFlySeconds);
                b.On = RenderPose.ToLayer(Vector3.Lerp(b.From, b.To, t), cam, lw, lh, out var at);
                // Cover checks use the HUD rects read in this placement pass.
                if (b.On && _hudRects.Count > 0)
                {
                    var w = b.El.layout.width > 1f ? b.El.layout.width : 120f;
                    var h = b.El.layout.height > 1f ? b.El.layout.height : 36f;
                    // The box hangs above the point, with no rise.
                    if (UnderHudPanel(new Rect(at.x - w / 2f, at.y - h, w, h)))
                    {
                        b.On = false;
                    }
                }
                if (b.On)
                {
                    b.El.style.left = at.x;
                    b.El.style.top = at.y;
                }
                var vis = b.On ? Visibility.Visible : Visibility.Hidden;
                if (b.El.style.visibility.value != vis || b.El.style.visibility.keyword != StyleKeyword.Undefined)
                {
                    b.El.style.visibility = vis;
                }
            }
        }

        /// <summary>
        /// Heavy renderers per object, kept for the life of the view, including while pooled.
        /// </summary>
        private readonly Dictionary<GameObject, SkinnedMeshRenderer[]> _bodies = new Dictionary<GameObject, SkinnedMeshRenderer[]>();
        /// <summary>
        /// Decimated mesh per full mesh, shared across all copies.
        /// </summary>
        private readonly Dictionary<Mesh, Mesh> _lodMesh = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Frame of the last decimation, for LodOf's one-per-frame limit.
        /// </summary>
        private int _lodBuiltFrame = -1;
        /// <summary>
        /// Original mesh of each swapped renderer, recorded on its first swap.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Mesh> _fullOf = new Dictionary<SkinnedMeshRenderer, Mesh>();
        /// <summary>
        /// Minor shadow casters per object, computed once.
        /// </summary>
        private readonly Dictionary<GameObject, Renderer[]> _minorCasters = new Dictionary<GameObject, Renderer[]>();
        // Reused by MinorCasters and cleared after each call.
        private static readonly List<Renderer> _rendBuf = new List<Renderer>();
        /// <summary>
        /// Time of the last Sync; negative until the first one.
        /// </summary>
        private float _lastSync = -1f;

        /// <summary>
        /// Profiler scopes around syncing, spawning, kills, hit and attack clips, skill effects and
        /// tag placement.
        /// </summary>
        private static readonly ProfilerMarker MkSync = new ProfilerMarker("HtgArena.Sync");
        private static readonly ProfilerMarker MkSpawn = new ProfilerMarker("HtgArena.Spawn");
        private static readonly ProfilerMarker MkOnce = new ProfilerMarker("HtgArena.HitAttackOnce");
        private static readonly ProfilerMarker MkPlay = new ProfilerMarker("HtgArena.SkillPlay");
        private static readonly ProfilerMarker MkApplySync = new ProfilerMarker("HtgArena.ApplySync");
        private static readonly ProfilerMarker MkKill = new ProfilerMarker("HtgArena.Kill");
        private static readonly ProfilerMarker MkTags = new ProfilerMarker("HtgArena.PlaceTags");

        // Higher levels first, then newer ids.
        private static readonly Comparison<(Entity En, Vector2 At)> TagPriority = (a, b) =>
            a.En.Level != b.En.Level ? b.En.Level.CompareTo(a.En.Level) : b.En.Id.CompareTo(a.En.Id);

        /// <summary>
        /// Per-fighter view state, from spawn through death until Release returns its body to the
        /// pool.
        /// </summary>
        private sealed class Entity
        {
            public int Id;
            public int Level;
            public Side Side;
            /// <summary>
            /// Pool key, the prototype's name.
            /// </summary>
            public string Key;
            public string Owner;
            public string Model;
            public GameObject Go;
            public Transform Ring;
            public Vector3 Scale;
            /// <summary>
            /// Seconds of death left; only meaningful while the entity is in _dying.
            /// </summary>
            public float Dying;
            public float Phase;
            public float Height;
            /// <summary>
            /// Seconds since the fighter last moved, grown by the clamped sync step.
            /// </summary>
            public float Still;
            public VisualElement Tag;
            public Label TagName;
            /// <summary>
            /// Consecutive placement passes the tag was hidden; Dormant turns on past 30.
            /// </summary>
            public int TagIdle;
            public bool Dormant;
            public bool BodyFar;
            public HtgAnim Anim;
            public HtgSway Sway;
            public bool Run;
            /// <summary>
            /// False until the first Sync positions the body; an unplaced body whose fighter
            /// vanishes is discarded rather than killed.
            /// </summary>
            public bool Placed;
            public bool TagOn;
            public double LastX;
            public double LastZ;
        }

        /// <summary>
        /// One flying caster tag: its node, label, path and age, and whether the last placement
        /// showed it.
        /// </summary>
        private sealed class Bolt
        {
            public VisualElement El;
            public Label Name;
            public Vector3 From;
            public Vector3 To;
            public float Age;
            public bool On;
        }
    }
}
