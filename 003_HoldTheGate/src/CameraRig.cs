/*
 * Drives one Unity camera: each frame Tick picks a target pose and eases toward it from the pose
 * captured when the last change began. The target comes from a timed strike, hero or plain
 * cinematic shot if one is running, otherwise from the view mode. Follow mode aims at a chosen
 * fighter, else a short focus spot, else a cluster refreshed every half second. Mouse, keyboard
 * and settings feed the modes, and turning, panning, zooming or flying switches to free mode at
 * once. Arena events request focus spots. Ellipse, stand and citadel checks keep the camera inside
 * the arena.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit;
using BelreLio.Kit.Core;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>The camera: framings, free flight and following a fighter.</summary>
    [RequireComponent(typeof(UnityEngine.Camera))]
    [DefaultExecutionOrder(-50)]
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// ReadKeys checks this before reading free-flight keys; being a public delegate, it can be
        /// replaced.
        /// </summary>
        public Func<bool> IsFocused = () => Application.isFocused;

        [Tooltip("Tests: Tick is called by hand instead of every LateUpdate, and the mouse is not read.")]
        public bool manualTick;

        [Tooltip("Tests: seconds per orbit lap instead of the orbitSeconds setting (0 or less = use the setting).")]
        public float orbitSecondsOverride = -1f;

        /// <summary>
        /// Restored as the blend length whenever a mode changes or a cinematic ends.
        /// </summary>
        public const float BlendSeconds = 0.6f;
        /// <summary>
        /// ZoomBy clamps zoom to the same range with literal values.
        /// </summary>
        public const float MinZoom = 0.3f;
        public const float MaxZoom = 2.5f;
        public const float FocusSeconds = 3f;
        public const float DefaultOrbitSeconds = 40f;
        public const float FreeSpeed = 14f;     // m/s at zoom = 1.
        public const float FreeFastMul = 3f;
        public const float FreeTurnSpeed = 70f; // °/s.
        public const float FreeRiseSpeed = 40f; // °/s.

        /// <summary>
        /// Semi-axes in x and z of the ellipse that KeepInside and InsideColosseum test against.
        /// </summary>
        private const float InsideA = 64f;
        private const float InsideB = 50f;
        /// <summary>
        /// Above this height KeepInside leaves a point alone, and InsideColosseum rejects it.
        /// </summary>
        private const float RoofY = 34f;

        public const float StrikeBlendSeconds = 0.2f;
        public const float StrikeHoldSeconds = 1.5f;
        public const float HeroBlendSeconds = 0.35f;
        /// <summary>
        /// OnGameEvents only moves the focus once at least this many seconds have passed since the
        /// last Focus.
        /// </summary>
        public const float MinDwell = 5f;
        /// <summary>
        /// A hit refocuses on a citadel only when its ratio is at or below this value.
        /// </summary>
        public const float CriticalCitadel = 0.25f;
        /// <summary>
        /// Widens each citadel box in x and z (not y) before OutOfCitadels pushes points out.
        /// </summary>
        private const float CitadelMargin = 2f;

        public const float PhoneFollowMax = 70f;
        public const float PhoneMinFighterPx = 9.5f;
        public const float PhoneEngagedFighterPx = 13.5f;

        /// <summary>
        /// When set, ViewArena uses this arena instead of the current match's.
        /// </summary>
        public Arena FollowArena;

        /// <summary>
        /// Preset framings, with arguments (look-at, yaw, pitch, distance, fov, screenY). The Tall
        /// variants are used when the aspect is below 1. Presets built with a default look-at get
        /// their point at run time.
        /// </summary>
        private static readonly Shot OverviewWide
            = new Shot(new Vector3(-3f, 0f, 8f), 12f, 28f, 64f, 57f, 0.5f);
        private static readonly Shot OverviewTall
            = new Shot(new Vector3(0f, 0f, 4f), 20f, 42f, 149f, 58f, 0.55f);
        private static readonly Shot FollowWide = new Shot(default, 10f, 32f, 32f, 50f, 0.5f);
        private static readonly Shot FollowTall = new Shot(default, 20f, 48f, 52f, 60f, 0.66f);
        private static readonly Shot OrbitWide = new Shot(new Vector3(0f, 2f, 0f), 0f, 36f, 56f, 55f, 0.5f);
        private static readonly Shot OrbitTall = new Shot(new Vector3(0f, 2f, 0f), 0f, 45f, 88f, 62f);
        private static readonly Shot CloseWide = new Shot(new Vector3(-27f, 4f, 0f), -50f, 18f, 28f, 50f, 0.5f);
        private static readonly Shot CloseTall = new Shot(new Vector3(-27f, 4f, 0f), -40f, 26f, 42f, 58f);
        private static readonly Shot CineWide = new Shot(default, 30f, 30f, 22f, 50f, 0.4f);
        private static readonly Shot CineTall = new Shot(default, 20f, 40f, 34f, 58f, 0.58f);
        private static readonly Shot HeroWide = new Shot(default, 30f, 30f, 33f, 50f, 0.2f);
        private static readonly Shot HeroTall = new Shot(default, 20f, 40f, 36f, 72f, 0.4f);
        private static readonly Shot StrikeWide = new Shot(default, 30f, 30f, 42f, 66f, 0.42f);
        private static readonly Shot StrikeTall = new Shot(default, 20f, 36f, 50f, 80f, 0.4f);

        /// <summary>
        /// Wraps each OnGameEvents batch, so event handling shows up in the profiler.
        /// </summary>
        private static readonly ProfilerMarker MkEv = new ProfilerMarker("HtgCamera.Events");

        /// <summary>
        /// The ids Do accepts, each mapped to one view mode.
        /// </summary>
        public static readonly string[] ActionIds =
        {
            "cam.overview", "cam.follow", "cam.orbit", "cam.free",
            "cam.olympus", "cam.hades",
        };

        /// <summary>
        /// Held and ReadKeys index this by position: 0 forward, 1 back, 2 left, 3 right, 4 and 5
        /// turn, 6 up, 7 down, 8 fast. FreeDefaults must keep the same order and length. Shift also
        /// counts as fast.
        /// </summary>
        public static readonly string[] FreeActionIds =
        {
            "cam.free.forward", "cam.free.back", "cam.free.left",  "cam.free.right",
            "cam.free.turnleft", "cam.free.turnright", "cam.free.up", "cam.free.down", "cam.free.fast",
        };

        /// <summary>W/S forward and back, A/D left and right, Q/E turn, PgUp/PgDn up and down.</summary>
        public static readonly string[] FreeDefaults =
        {
            "w", "s", "a", "d", "q", "e", "pageup", "pagedown", "",
        };

        private UnityEngine.Camera cam;
        /// <summary>
        /// Written only by SetMode, ToFree and Unfollow; Target reads it when no cinematic is
        /// running.
        /// </summary>
        private CamMode mode;
        /// <summary>
        /// pose is what was last placed. from is where the current blend started. placed stays
        /// false until the first Tick, and while it does, Begin skips blending.
        /// </summary>
        private Pose pose;
        private Pose from;
        private bool placed;
        /// <summary>
        /// Blend progress from 0 to 1; 1 means no blend is running, so the target is shown
        /// directly.
        /// </summary>
        private float blend = 1f;
        private float blendSeconds = BlendSeconds;
        /// <summary>
        /// Orbit heading in degrees, kept in [0, 360) by Tick.
        /// </summary>
        private float orbitYaw;
        private float orbitSeconds = DefaultOrbitSeconds;
        private float sensitivity = 1f;
        /// <summary>
        /// Free flight orbits a ground pivot: heading, pitch held within 5–85°, base distance and
        /// fov. The distance is scaled by zoom when posing.
        /// </summary>
        private Vector3 freePivot;
        private float freeYaw;
        private float freePitch;
        private float freeDist = 40f;
        private float freeFov = 55f;
        /// <summary>
        /// Multiplies the free distance; it also scales pan size and flight speed.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// The smoothed follow point and its SmoothDamp velocity. followDist starts at -1, which
        /// makes Tick take the wanted distance directly the first time.
        /// </summary>
        private Vector3 followAt;
        private Vector3 followVel;
        private float followDist = -1f;
        private float followDistVel;
        /// <summary>
        /// While focusLeft is positive, FollowGoal returns focus. sinceFocus starts at 5, equal to
        /// MinDwell, so the very first qualifying event may focus at once.
        /// </summary>
        private Vector3 focus;
        private float focusLeft;
        private float sinceFocus = 5f;
        /// <summary>
        /// The cached crowd point from FollowGoal; clusterIn counts down to the next recompute.
        /// </summary>
        private Vector3 cluster;
        private float clusterIn;
        /// <summary>
        /// Cinematic state: cineLeft &gt; 0 means a shot is running at cineAt; the flags choose the
        /// hero or strike framing.
        /// </summary>
        private Vector3 cineAt;
        private float cineLeft;
        private bool cineHero;
        private bool cineStrike;
        private KitHost host;
        private HtgGame bound;
        /// <summary>
        /// When set, Tick picks the mode from the aspect. preAuto holds its value from before a
        /// follow began, for Unfollow to restore.
        /// </summary>
        private bool auto;
        private bool preAuto;
        /// <summary>
        /// Set when Unfollow is asked for during a cinematic; Tick carries out the unfollow once
        /// the cinematic ends.
        /// </summary>
        private bool unfollowPending;
        /// <summary>
        /// Turns true on the first free-flight key movement; every change to it, or entry to free
        /// mode, bumps HintStamp.
        /// </summary>
        private bool keyUsed;
        /// <summary>
        /// Indexed by (int)Side, and only slots 1 and 2 are read or written. critical marks a side
        /// already focused this match.
        /// </summary>
        private readonly bool[] critical = new bool[3];
        private readonly Bounds[] citadel = new Bounds[3];
        private readonly bool[] citadelKnown = new bool[3];

        /// <summary>
        /// Set on enable and cleared on disable only if this instance still holds it.
        /// </summary>
        public static CameraRig Active { get; private set; }

        // ───────────────────────── poses ─────────────────────────

        public struct Pose
        {
            public Vector3 Pos;
            public Quaternion Rot;
            public float Fov;

            /// <summary>
            /// Slerp carries the rotation along the arc between the two orientations, so blends
            /// turn smoothly rather than cutting straight through.
            /// </summary>
            public static Pose Lerp(Pose a, Pose b, float k)
                => new Pose
                {
                    Pos = Vector3.Lerp(a.Pos, b.Pos, k),
                    Rot = Quaternion.Slerp(a.Rot, b.Rot, k),
                    Fov = Mathf.Lerp(a.Fov, b.Fov, k),
                };
        }

        /// <summary>
        /// Describes the camera by what it looks at: the point, the heading and tilt of the view
        /// toward it, the distance back, the fov, and the height on screen (from the bottom) where
        /// the point should land.
        /// </summary>
        public struct Shot
        {
            public Vector3 At;
            public float Yaw;
            public float Pitch;
            public float Dist;
            public float Fov;
            public float ScreenY;

            public Shot(Vector3 at, float yaw, float pitch, float dist, float fov, float screenY = 0.5f)
            {
                At = at;
                Yaw = yaw;
                Pitch = pitch;
                Dist = dist;
                Fov = fov;
                ScreenY = screenY;
            }

            /// <summary>
            /// A positive Pitch tilts forward downward, so At - Dir * Dist puts the camera above
            /// and behind the point.
            /// </summary>
            public Vector3 Dir => Quaternion.Euler(Pitch, Yaw, 0f) * Vector3.forward;
        }

        /// <summary>
        /// Hades mirrors the Olympus close shot across x = 0: CloseWide's look-at x -27 and yaw -50
        /// become 27 and 50.
        /// </summary>
        private static Shot Close(Side s, bool portrait)
        {
            Shot c = portrait ? CloseTall : CloseWide;
            if (s == Side.Hades) { c.At.x = -c.At.x; c.Yaw = -c.Yaw; }
            return c;
        }

        public static CameraRig.Pose OverviewPose(bool portrait) => PoseOf(portrait ? OverviewTall : OverviewWide, false);

        /// <summary>
        /// Example: (128, 10, 0) gives u = 4 and k = 0.5, so x becomes 64. StandFloor(64, 0) is
        /// about 23.6, so y rises to about 25.1. Points above RoofY come back unchanged, even
        /// outside the ellipse.
        /// </summary>
        public static Vector3 KeepInside(Vector3 p)
        {
            if (p.y > RoofY)
                return p;
            float u = Sq(p.x / InsideA) + Sq(p.z / InsideB);
            if (u > 1f)
            {
                float k = 1f / Mathf.Sqrt(u);
                p.x *= k;
                p.z *= k;
            }
            p.y = Mathf.Max(p.y, StandFloor(p.x, p.z) + 1.5f);
            return p;
        }

        /// <summary>
        /// With keepInside, the moved position is re-aimed at At, falling back to the shot
        /// direction if the two coincide. The extra pitch puts At at ScreenY of the height.
        /// Example: ScreenY 0.66, fov 60 gives atan(0.16·2·tan 30°) ≈ 10.5° more downward tilt,
        /// which lifts the point to 66% of the screen.
        /// </summary>
        private static Pose PoseOf(Shot s, bool keepInside)
        {
            Vector3 dir = s.Dir;
            Vector3 pos = s.At - dir * s.Dist;
            if (keepInside)
                pos = KeepInside(pos);
            Vector3 toward = s.At - pos;
            Quaternion rot = Quaternion.LookRotation(toward.sqrMagnitude > 1e-6f ? toward : dir);
            float fy = s.ScreenY > 0f ? s.ScreenY : 0.5f;
            if (Mathf.Abs(fy - 0.5f) > 0.0001f)
                rot *= Quaternion.Euler(-Mathf.Atan((0.5f - fy) * 2f * Mathf.Tan(s.Fov * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg, 0f, 0f);
            return new Pose { Pos = pos, Rot = rot, Fov = s.Fov };
        }

        /// <summary>Puts the camera in a pose: position, rotation, field of view, clip planes.</summary>
        public static void Place(UnityEngine.Camera cam, Pose p)
        {
            // The clip planes are reset on every call, so nothing else needs to set them.
            if (cam == null)
                return;
            cam.transform.SetPositionAndRotation(p.Pos, p.Rot);
            cam.fieldOfView = p.Fov;
            cam.nearClipPlane = 0.5f;
            cam.farClipPlane = 2000f;
        }

        /// <summary>
        /// Inside the inner 42×28 ellipse the floor is 0. Otherwise, 20 halvings find how far
        /// (0–23) both semi-axes must grow for the ellipse to pass through the point. The floor
        /// then rises linearly from 3.6 to 24.5. Example: (64, 0) needs a growth of 22, giving
        /// about 23.6.
        /// </summary>
        public static float StandFloor(float x, float z)
        {
            if (Sq(x / 42f) + Sq(z / 28f) <= 1f)
                return 0f;
            float lo = 0f, hi = 23f;
            for (int i = 0; i < 20; i++)
            {
                float u = (lo + hi) / 2f;
                if (Sq(x / (42f + u)) + Sq(z / (28f + u)) > 1f) lo = u; else hi = u;
            }
            return 3.6f + lo * 20.9f / 23f;
        }

        private static float Sq(float v) => v * v;

        /// <summary>
        /// For any point at or below RoofY, KeepInside's result passes this test. The 1.0001 allows
        /// for rounding of the scale step, 1.4 sits below its 1.5 lift, and the highest lifted
        /// floor (26) is below RoofY.
        /// </summary>
        public static bool InsideColosseum(Vector3 p) =>
            Sq(p.x / InsideA) + Sq(p.z / InsideB) <= 1.0001f
            && p.y >= StandFloor(p.x, p.z) + 1.4f
            && p.y <= RoofY;
        public const float FrameMargin = 6f;

        public const float FollowTallMin = 46f;
        public const float FollowTallMax = 70f;

        /// <summary>
        /// Each side's front is the mean x of its five most advanced live fighters: highest x for
        /// Olympus, lowest for Hades. The result sits midway between the fronts, at the mean z of
        /// fighters within 10 of either front. Example: fronts -4 and 6 give x = 1 and spread 10.
        /// With one side seen, its front is used and spread stays 0; with neither, the result is
        /// zero.
        /// </summary>
        public static Vector3 FrontLines(IReadOnlyList<Fighter> all, out float spread)
        {
            spread = 0f;
            float lo = Front(all, Side.Olympus), hi = Front(all, Side.Hades);
            bool loSeen = !float.IsNaN(lo), hiSeen = !float.IsNaN(hi);
            if (!loSeen && !hiSeen) return Vector3.zero;
            float x = loSeen && hiSeen ? (lo + hi) / 2f : loSeen ? lo : hi;
            if (loSeen && hiSeen) spread = Mathf.Abs(hi - lo);
            double sum = 0;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Fighter f = all[i];
                if (!f.Alive) continue;
                float fx = (float)f.X;
                if ((loSeen && Mathf.Abs(fx - lo) <= 10f) || (hiSeen && Mathf.Abs(fx - hi) <= 10f)) { sum += f.Z; n++; }
            }
            return ArenaView.ToWorld(x, n > 0 ? sum / n : 0);
        }
        /// <summary>
        /// A shared scratch list cleared on every Front call, so its contents never outlive one
        /// call.
        /// </summary>
        private static readonly List<float> _xs = new List<float>();

        /// <summary>
        /// Returns NaN when the side has no live fighter, which FrontLines treats as unseen.
        /// </summary>
        private static float Front(IReadOnlyList<Fighter> all, Side side)
        {
            _xs.Clear();
            for (int i = 0; i < all.Count; i++)
                if (all[i].Alive && all[i].Side == side)
                    _xs.Add((float)all[i].X);
            if (_xs.Count == 0)
                return float.NaN;
            _xs.Sort();
            int take = Mathf.Min(5, _xs.Count);
            float s = 0;
            for (int i = 0; i < take; i++)
                s += side == Side.Olympus ? _xs[_xs.Count - 1 - i] : _xs[i];
            return s / take;
        }

        /// <summary>
        /// Example: FollowTall's fov of 60 gives tan = 0.577·0.5625 ≈ 0.325. A spread of 20 gives
        /// 26 / 0.65 = 40, which is clamped up to 46. A spread of 40 gives about 70.8, which is
        /// clamped to 70.
        /// </summary>
        private static float TallDistance(float spread)
        {
            float tan = Mathf.Tan(FollowTall.Fov * 0.5f * Mathf.Deg2Rad) * 0.5625f;
            return Mathf.Clamp((spread + FrameMargin) / (2f * tan), FollowTallMin, FollowTallMax);
        }

        /// <summary>
        /// For each live fighter, counts live fighters within r on x/z (itself included). The first
        /// fighter with the strictly highest count wins. Returns the mean position of that
        /// neighbourhood, so m is at least 1. This costs n² distance checks per call.
        /// </summary>
        public static Vector3 DensestSpot(IReadOnlyList<Fighter> all, float r)
        {
            int best = -1, bestN = 0;
            float r2 = r * r;
            for (int i = 0; i < all.Count; i++)
            {
                if (!all[i].Alive) continue;
                int n = 0;
                for (int k = 0; k < all.Count; k++)
                    if (all[k].Alive && Sq((float)(all[i].X - all[k].X)) + Sq((float)(all[i].Z - all[k].Z)) <= r2) n++;
                if (n > bestN) { bestN = n; best = i; }
            }
            if (best < 0) return Vector3.zero;
            Fighter c = all[best];
            double sx = 0, sz = 0;
            int m = 0;
            for (int k = 0; k < all.Count; k++)
                if (all[k].Alive && Sq((float)(c.X - all[k].X)) + Sq((float)(c.Z - all[k].Z)) <= r2) { sx += all[k].X; sz += all[k].Z; m++; }
            return ArenaView.ToWorld(sx / m, sz / m);
        }

        /// <summary>
        /// Flattens the point to the floor and clamps it to x within ±30 and z from -10 to 14.
        /// </summary>
        public static Vector3 ClampFollow(Vector3 p)
            => new Vector3(Mathf.Clamp(p.x, -30f, 30f), 0f, Mathf.Clamp(p.z, -10f, 14f));

        // ───────────────────────── modes ─────────────────────────

        public CamMode Mode
        {
            get => mode;
            // Picking a mode by hand drops auto mode, any followed fighter and any pending
            // unfollow. Entering Free this way also resets the key hint.
            set { auto = false; followId = -1; unfollowPending = false; if (value == CamMode.Free) { keyUsed = false; HintStamp++; } SetMode(value); }
        }

        public bool Portrait { get; private set; }

        public bool AutoPortraitFollow => auto;

        /// <summary>
        /// Strike shots count too, so InCinematic covers both kinds.
        /// </summary>
        public bool InCinematic => cineLeft > 0f;
        public float Zoom => zoom;
        /// <summary>The look-at point of free flight, NOT the camera position.</summary>
        public Vector3 FreePivot => freePivot;
        public Vector3 FollowPivot => followAt;
        public float FollowDistance => followDist;

        public Pose Current => pose;
        public bool InFree => mode == CamMode.Free;

        /// <summary>A view button <c>cam.*</c>. <c>false</c>: not a camera button, nothing changed.</summary>
        public bool Do(string id)
        {
            switch (id)
            {
                case "cam.overview": Mode = CamMode.Overview; return true;
                case "cam.follow":   Mode = CamMode.Follow;   return true;
                case "cam.orbit":    Mode = CamMode.Orbit;    return true;
                case "cam.free":     Mode = CamMode.Free;     return true;
                case "cam.olympus":  Mode = CamMode.CloseOlympus; return true;
                case "cam.hades":    Mode = CamMode.CloseHades;   return true;
                default: return false;
            }
        }

        /// <summary>
        /// Re-selecting the current mode without a cinematic running does nothing, so no blend
        /// restarts. Otherwise any cinematic is cancelled and a fresh blend starts from the current
        /// pose. mode is assigned last, after the per-mode setup has read the old pose.
        /// </summary>
        private void SetMode(CamMode m)
        {
            if (m == mode && !InCinematic) return;
            cineLeft = 0f;
            cineStrike = false;
            blendSeconds = BlendSeconds;
            Begin();
            switch (m)
            {
                case CamMode.Free:
                    EnterFree();
                    break;
                case CamMode.Orbit:
                    // The orbit starts at the angle of the CURRENT camera position.
                    Vector3 p = pose.Pos;
                    // The heading points from the camera toward the vertical axis, so the orbit
                    // starts on the camera's side. Example: a camera at (0, y, -50) gives atan2(0,
                    // 50) = 0. Within 1 of the axis, 0 is used.
                    orbitYaw = new Vector2(p.x, p.z).sqrMagnitude > 1f
                        ? Mathf.Atan2(-p.x, -p.z) * Mathf.Rad2Deg : 0f;
                    break;
                case CamMode.Follow:
                    followAt = ClampFollow(FollowGoal(true));
                    followVel = Vector3.zero;
                    break;
            }
            mode = m;
        }

        /// <summary>
        /// Before the first Tick nothing has been placed, so blend is set to 1 and the first frame
        /// shows its target directly.
        /// </summary>
        private void Begin()
        {
            from = pose;
            blend = placed ? 0f : 1f;               // before the first frame: at once
        }

        public void Cinematic(Vector3 at, float seconds, bool hero = false)
        {
            if (seconds <= 0f) return;
            // When a plain or hero cinematic is already running, the shot is retargeted without
            // restarting the blend. Coming out of a strike, it starts fresh from the strike pose.
            if (!InCinematic || cineStrike) Begin();
            blendSeconds = hero ? HeroBlendSeconds : BlendSeconds;
            cineAt = at;
            cineLeft = seconds;
            cineHero = hero;
            cineStrike = false;
        }

        public void EndCinematic()
        {
            if (!InCinematic) return;
            // Begin comes before cineLeft is cleared, so the blend runs from the cinematic pose
            // back to the mode's pose.
            Begin();
            blendSeconds = BlendSeconds;
            cineLeft = 0f;
            cineHero = false;
            cineStrike = false;
        }

        public bool InStrikeShot => cineLeft > 0f && cineStrike;

        /// <summary>
        /// Always restarts the blend and replaces any running shot, with the short strike blend.
        /// </summary>
        public void Strike(Vector3 at, float seconds)
        {
            if (seconds <= 0f) return;
            Begin();
            blendSeconds = StrikeBlendSeconds;
            cineAt = at;
            cineLeft = seconds;
            cineHero = false;
            cineStrike = true;
        }

        /// <summary>
        /// Each call restarts the 3 s window; FocusChanges counts calls for anything watching from
        /// outside.
        /// </summary>
        public void Focus(Vector3 at)
        {
            focus = at;
            focusLeft = FocusSeconds;
            FocusChanges++;
            sinceFocus = 0f;
        }
        public int FocusChanges { get; private set; }

        /// <summary>
        /// The same path the game's Events subscription uses, callable directly.
        /// </summary>
        public void HandleEvents(IReadOnlyList<ArenaEvent> events) => OnGameEvents(events);

        // ───────────────────────── free flight ─────────────────────────

        private void EnterFree()
        {
            Vector3 dir = pose.Rot * Vector3.forward;
            Vector3 hit = dir.y < -0.05f
                ? pose.Pos + dir * (-pose.Pos.y / dir.y)
                : pose.Pos + dir * 30f;
            freePivot = ClampField(new Vector3(hit.x, 0f, hit.z));
            Vector3 d = freePivot - pose.Pos;
            freeDist = Mathf.Max(5f, d.magnitude);
            freeYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            freePitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(-d.y / freeDist, -1f, 1f)) * Mathf.Rad2Deg,
                                    5f, 85f);
            freeFov = pose.Fov;
            zoom = 1f;
        }

        /// <summary>
        /// Setting blend to 1 means no blend runs. EnterFree rebuilt the free parameters from the
        /// current pose, so the view only jumps as much as its clamps demand. Following stops on
        /// every call, even when already in free mode.
        /// </summary>
        private void ToFree()
        {
            followId = -1;
            unfollowPending = false;
            if (mode == CamMode.Free && !InCinematic)           // the position stays: a fresh press does not reset the framing
                return;
            keyUsed = false;
            HintStamp++;
            cineLeft = 0f;
            cineStrike = false;
            blendSeconds = BlendSeconds;
            EnterFree();
            mode = CamMode.Free;
            auto = false;
            blend = 1f;
        }

        /// <summary>
        /// 0.15° per pixel times sensitivity: 100 px at sensitivity 1 turns 15°. Moving up lowers
        /// the pitch.
        /// </summary>
        public void RotateBy(Vector2 pixels)
        {
            ToFree();
            freeYaw += pixels.x * 0.15f * sensitivity;
            freePitch = Mathf.Clamp(freePitch - pixels.y * 0.15f * sensitivity, 5f, 85f);
        }

        /// <summary>
        /// Each step multiplies zoom by 0.88, so a positive step brings the camera closer: 1 → 0.88
        /// → 0.774.
        /// </summary>
        public void ZoomBy(float steps)
        {
            ToFree();
            zoom = Mathf.Clamp(zoom * Mathf.Pow(0.88f, steps), MinZoom, MaxZoom);
        }

        /// <summary>Moves the look-at point along the screen, in the floor plane.</summary>
        public void PanBy(Vector2 pixels)
        {
            ToFree();
            Quaternion r = Quaternion.Euler(0f, freeYaw, 0f);
            float k = freeDist * zoom * 0.0016f * sensitivity;
            freePivot = ClampField(freePivot - (r * Vector3.right * pixels.x + r * Vector3.forward * pixels.y) * k);
        }

        /// <summary>
        /// The pivot's field is the 40×26 floor ellipse; points outside are scaled back onto its
        /// edge.
        /// </summary>
        private static Vector3 ClampField(Vector3 p)
        {
            float u = Sq(p.x / HtgEnvironment.FieldX) + Sq(p.z / HtgEnvironment.FieldZ);
            if (u > 1f) { float k = 1f / Mathf.Sqrt(u); p.x *= k; p.z *= k; }
            p.y = 0f;
            return p;
        }

        private HtgEnvironment env;
        /// <summary>
        /// Each side's box is the union of its enabled, non-particle renderers under the anchor. A
        /// side is retried on every call until an anchor with such renderers turns up, and then
        /// kept for good.
        /// </summary>
        private void LoadCitadelBounds()
        {
            if (env == null) env = FindAnyObjectByType<HtgEnvironment>();
            if (env == null) return;
            for (int s = 1; s <= 2; s++)
            {
                if (citadelKnown[s]) continue;
                Transform t = env.CitadelAnchor((Side)s);
                if (t == null) continue;
                // any stays true until the first matching renderer seeds b; later ones are merged
                // into it.
                bool any = true;
                Bounds b = default;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                    if (r.enabled && !(r is ParticleSystemRenderer)) { if (any) { b = r.bounds; any = false; } else b.Encapsulate(r.bounds); }
                if (any) continue;
                citadel[s] = b;
                citadelKnown[s] = true;
            }
        }

        /// <summary>
        /// Only x or z changes, never y. A point inside a widened footprint, and no higher than 1
        /// above its top, is pushed out through the nearest side face; ties are settled in the
        /// order -x, +x, -z, +z. Until real bounds are known, a 14×16×20 box at x ∓34 is used.
        /// </summary>
        private Vector3 OutOfCitadels(Vector3 p)
        {
            LoadCitadelBounds();
            for (int s = 1; s <= 2; s++)
            {
                Bounds b;
                if (citadelKnown[s])
                    b = citadel[s];
                else
                {
                    float x = s == 1 ? -HtgEnvironment.CitadelX : HtgEnvironment.CitadelX;
                    b = new Bounds(new Vector3(x, 8f, 0f), HtgEnvironment.CitadelSize);
                }
                Vector3 lo = b.min - new Vector3(CitadelMargin, 0f, CitadelMargin);
                Vector3 hi = b.max + new Vector3(CitadelMargin, 0f, CitadelMargin);
                if (p.y > hi.y + 1f || p.x <= lo.x || p.x >= hi.x || p.z <= lo.z || p.z >= hi.z)
                    continue;
                float dl = p.x - lo.x, dr = hi.x - p.x, dd = p.z - lo.z, du = hi.z - p.z;
                float m = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(dd, du));
                if      (m == dl) p.x = lo.x;
                else if (m == dr) p.x = hi.x;
                else if (m == dd) p.z = lo.z;
                else             p.z = hi.z;
            }
            return p;
        }

        /// <summary>
        /// Returns false, doing nothing, outside free mode, during a cinematic, or for dt ≤ 0. Fast
        /// triples move speed and pitch rate but not turning. Speed scales with zoom but never
        /// below half: at zoom 1 and fast, that is 42 per second. The pivot is clamped again after
        /// the citadel push, since the push can leave the ellipse.
        /// </summary>
        public bool FreeMove(float forward, float strafe, float turn, float rise, bool fast, float dt)
        {
            if (mode != CamMode.Free || InCinematic || dt <= 0f)
                return false;
            freeYaw += turn * FreeTurnSpeed * dt;
            float mul = fast ? FreeFastMul : 1f;
            freePitch = Mathf.Clamp(freePitch + rise * FreeRiseSpeed * dt * mul, 5f, 85f);
            Quaternion r = Quaternion.Euler(0f, freeYaw, 0f);
            float speed = FreeSpeed * mul * Mathf.Max(zoom, 0.5f);
            freePivot = ClampField(freePivot + (r * Vector3.forward * forward + r * Vector3.right * strafe) * speed * dt);
            freePivot = ClampField(OutOfCitadels(freePivot));
            if (!keyUsed && (forward != 0f || strafe != 0f || turn != 0f || rise != 0f))
            {
                keyUsed = true;
                HintStamp++;
            }
            return true;
        }

        /// <summary>
        /// Uses the user's binding when a binding table exists, else the default for slot i. Names
        /// that do not parse or do not match a keyboard control count as not held.
        /// </summary>
        private float Held(Keyboard kb, int i)
        {
            string key = host != null && host.Bindings != null ? host.Bindings.KeyOf(FreeActionIds[i]) : FreeDefaults[i];
            if (!KeyBindings.TryParse(key, out _, out string name) || name.Length == 0)
                return 0f;
            KeyControl c = kb.TryGetChildControl<KeyControl>(name);
            return c != null && c.isPressed ? 1f : 0f;
        }

        private void ReadKeys(float dt)
        {
            // Keys are ignored while a text field has focus or the keys page is capturing a
            // binding, so typing does not fly the camera.
            if (mode != CamMode.Free || InCinematic || !IsFocused() || Hotkeys.TextFieldFocused() || KeysPage.Capturing) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // Each axis is positive minus negative key, so holding both cancels to 0:
            // forward−back, right−left, turn right−left, up−down.
            FreeMove(Held(kb, 0) - Held(kb, 1), Held(kb, 3) - Held(kb, 2), Held(kb, 5) - Held(kb, 4),
                     Held(kb, 6) - Held(kb, 7), kb.shiftKey.isPressed || Held(kb, 8) > 0f, dt);
        }

        /// <summary>
        /// Bumped on entry to free mode and on the first key movement; readers compare it with
        /// their last value to notice changes.
        /// </summary>
        public int HintStamp { get; private set; }

        // ───────────────────────── following ─────────────────────────

        public int FollowedFighter => followId;
        private Arena ViewArena => FollowArena ?? (HtgGame.I != null && HtgGame.I.Match != null
                                                    ? HtgGame.I.Match.Arena : null);
        /// <summary>
        /// -1 means nothing is followed. preFollow is the mode to return to when following ends.
        /// </summary>
        private int followId = -1;
        private CamMode preFollow = CamMode.Free;
        private float lastClickAt = float.NegativeInfinity;

        /// <summary>
        /// Each fighter's hit area is a circle around the midpoint of its feet and a point 2 above.
        /// Its radius is at least 16 px, or 0.6 of that span's screen height. The smallest
        /// distance/radius below 1 wins. Example: a 40 px span gives radius 24, so a click 12 px
        /// off scores 0.5. Fighters behind the camera are skipped.
        /// </summary>
        public int PickFighter(Vector2 screen)
        {
            Arena arena = ViewArena;
            if (arena == null || cam == null) return -1;
            int best = -1;
            float bestD = 1f;
            IReadOnlyList<Fighter> fs = arena.Fighters;
            for (int i = 0; i < fs.Count; i++)
            {
                Fighter f = fs[i];
                if (!f.Alive) continue;
                Vector3 feet = ArenaView.ToWorld(f.X, f.Z);
                Vector3 a = cam.WorldToScreenPoint(feet);
                Vector3 b = cam.WorldToScreenPoint(feet + Vector3.up * 2f);
                if (a.z <= 0f) continue;
                Vector2 c = ((Vector2)a + (Vector2)b) * 0.5f;
                float half = Mathf.Max(16f, Mathf.Abs(b.y - a.y) * 0.6f);
                float d = Vector2.Distance(c, screen) / half;
                if (d < bestD) { bestD = d; best = f.Id; }
            }
            return best;
        }

        /// <summary>
        /// Only free and overview views react. Two presses within 0.35 s and 12 px count as a
        /// double click. The stored time is then cleared, so a third press starts a new pair.
        /// Returns true only when following begins.
        /// </summary>
        public bool HandleClick(Vector2 screen, float now)
        {
            if (InCinematic) return false;
            if (mode != CamMode.Free && mode != CamMode.Overview)
                return false;
            bool chord = now - lastClickAt <= DoubleClickSeconds
                         && Vector2.Distance(screen, lastClick) <= DoubleClickPixels;
            if (!chord)
            {
                lastClickAt = now;
                lastClick = screen;
                return false;
            }
            lastClickAt = float.NegativeInfinity;
            int pick = PickFighter(screen);
            if (pick < 0) return false;
            FollowFighter(pick);
            return true;
        }

        public void FollowFighter(int id)
        {
            // The view and auto flag are saved only when nothing is followed or pending. Jumping
            // between fighters therefore still returns to the view from before the first follow.
            if (followId < 0 && !unfollowPending) { preFollow = mode; preAuto = auto; }
            unfollowPending = false;
            followId = id;
            auto = false;
            spread = 0f;
            // Already in follow mode, the point is snapped at once rather than blended.
            if (mode == CamMode.Follow) followAt = ClampFollow(FollowGoal(true));
            else SetMode(CamMode.Follow);
        }

        public void Unfollow()
        {
            if (followId < 0 && !unfollowPending) return;
            followId = -1;
            // Leaving follow mode mid-cinematic would fight the shot, so it is deferred to Tick.
            if (InCinematic) { unfollowPending = true; return; }
            unfollowPending = false;
            if (mode != CamMode.Follow) return;          // already switched the view — not our cancel anymore
            auto = preAuto;
            if (preFollow == CamMode.Follow) return;
            // Back to free mode, the old free parameters are reused without EnterFree, so the
            // earlier free framing returns with a blend.
            if (preFollow == CamMode.Free)
            {
                blendSeconds = BlendSeconds;
                Begin();
                mode = CamMode.Free;
                return;
            }
            SetMode(preFollow);
        }

        public const float DoubleClickSeconds = 0.35f;
        public const float DoubleClickPixels = 12f;
        private Vector2 lastClick;

        private void ReadMouse()
        {
            Mouse m = Mouse.current;
            if (m == null) return;
            // Only left presses that land outside the UI count as clicks.
            if (m.leftButton.wasPressedThisFrame && !PointerOverUi(m.position.ReadValue()))
                HandleClick(m.position.ReadValue(), Time.unscaledTime);
            HandlePointer(m.position.ReadValue(),
                          m.rightButton.wasPressedThisFrame, m.rightButton.isPressed,
                          m.middleButton.wasPressedThisFrame, m.middleButton.isPressed,
                          m.delta.ReadValue(), m.scroll.ReadValue().y);
        }

        public void HandlePointer(Vector2 screen, bool rightDown, bool rightHeld, bool middleDown, bool middleHeld, Vector2 delta, float scroll)
        {
            // Drags are decided at the press: they start only if the press is off the UI, then
            // last while the button is held even over the UI. Scroll over the UI is ignored. Only
            // the scroll's sign is used, so each event zooms exactly one step.
            bool over = PointerOverUi(screen);
            if (rightDown) dragTurn = !over;
            if (middleDown) dragPan = !over;
            if (!rightHeld) dragTurn = false;
            if (!middleHeld) dragPan = false;
            if (delta.sqrMagnitude > 0f)
            {
                if (dragTurn) RotateBy(delta);
                else if (dragPan) PanBy(delta);
            }
            if (scroll != 0f && !over) ZoomBy(Mathf.Sign(scroll));
        }
        /// <summary>
        /// spread is the front gap that FollowGoal last wrote; Tick feeds it to TallDistance.
        /// </summary>
        private bool dragTurn, dragPan;
        private float spread;

        public static bool PointerOverUi(Vector2 screen)
        {
            KitUi ui = KitUi.I;
            if (ui == null) return false;
            // An open settings or connect panel blocks all pointer input, wherever the pointer is.
            if ((ui.Settings != null && ui.Settings.IsOpen) || (ui.Connect != null && ui.Connect.IsOpen)) return true;
            IPanel panel = ui.Root?.panel;
            // Input positions count y from the bottom, so y is flipped before conversion to panel
            // space.
            return panel != null && UiAt(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y))) != null;
        }

        public static VisualElement UiAt(Vector2 panelPoint)
        {
            KitUi ui = KitUi.I;
            VisualElement root = ui != null ? ui.Root : null;
            IPanel panel = root?.panel;
            if (panel == null) return null;
            VisualElement picked = panel.Pick(panelPoint);
            VisualElement doc = ui.Document != null ? ui.Document.rootVisualElement : null;
            // Hits on the root, the visual tree or the document root count as empty space, so only
            // real elements block the camera.
            return picked == null || picked == root || picked == panel.visualTree || picked == doc ? null : picked;
        }

        /// <summary>
        /// Priority: the live followed fighter, then an active focus spot, then the cluster. A dead
        /// or missing fighter falls through. The cluster is recomputed when now is true or every
        /// 0.5 s: front lines in portrait, densest spot otherwise. spread is updated as a side
        /// effect.
        /// </summary>
        private Vector3 FollowGoal(bool now)
        {
            if (followId >= 0)
            {
                Arena arena = ViewArena;
                if (arena != null)
                {
                    for (int i = 0; i < arena.Fighters.Count; i++)
                    {
                        Fighter f = arena.Fighters[i];
                        if (f.Id == followId && f.Alive)
                        {
                            spread = 0f;
                            return ArenaView.ToWorld(f.X, f.Z);
                        }
                    }
                }
            }
            if (focusLeft > 0f)
                return focus;
            if (now || clusterIn <= 0f)
            {
                clusterIn = 0.5f;
                Arena arena = ViewArena;
                if (arena == null)
                {
                    cluster = Vector3.zero;
                    spread = 0f;
                }
                else if (Portrait)
                    cluster = FrontLines(arena.Fighters, out spread);
                else
                {
                    cluster = DensestSpot(arena.Fighters, 8f);
                    spread = 0f;
                }
            }
            return cluster;
        }

        private void OnGameEvents(IReadOnlyList<ArenaEvent> events)
        {
            using (MkEv.Auto())
            {
                // The last qualifying event in a batch decides the spot.
                Vector3? spot = null;
                for (int i = 0; i < events.Count; i++)
                {
                    ArenaEvent e = events[i];
                    switch (e.Type)
                    {
                        case ArenaEventType.Skill:
                            // Level 5 or higher casts that are not recasts qualify.
                            if (e.Level >= 5 && !e.IsRecast)
                                spot = ArenaView.ToWorld(e.X, e.Z);
                            break;
                        case ArenaEventType.CitadelHit:
                        case ArenaEventType.CitadelDown:
                        {
                            int s = (int)e.Side;
                            if (s < 1 || s > 2 || critical[s])
                                break;
                            Arena arena = ViewArena;
                            // A fallen citadel counts as ratio 0. With no arena it counts as 1, so
                            // nothing triggers.
                            double ratio = e.Type == ArenaEventType.CitadelDown ? 0d
                                : arena != null ? arena.CitadelOf(e.Side).Ratio : 1d;
                            if (ratio > CriticalCitadel)
                                break;
                            critical[s] = true;
                            // The spot sits at x -26 for Olympus and 26 for Hades, on the floor
                            // line.
                            spot = ArenaView.ToWorld(e.Side == Side.Olympus ? -26 : 26, 0d);
                            break;
                        }
                        case ArenaEventType.RoundStarted:
                            critical[1] = critical[2] = false;
                            break;
                    }
                }
                // Spots arriving inside the 5 s dwell are dropped, not queued.
                if (spot.HasValue && sinceFocus >= MinDwell)
                    Focus(spot.Value);
            }
        }

        /// <summary>
        /// Runs every Update, so a replaced game instance gets our handler and the old one loses
        /// it.
        /// </summary>
        private void Bind()
        {
            HtgGame game = HtgGame.I;
            if (game == bound) return;
            if (bound != null) bound.Events -= OnGameEvents;
            bound = game;
            if (bound != null) bound.Events += OnGameEvents;
        }

        private void ReadSettings(string key)
        {
            // A null key reads every setting. Otherwise only the matching key is read, and only if
            // the schema defines it. Has is only called after s is known non-null, which also
            // means host is non-null.
            bool Has(string k) => (key == null || key == k) && host.Schema.Find(k) != null;

            SettingsStore s = host != null ? host.Settings : null;
            if (s == null) return;
            if (Has("orbitSeconds"))
                orbitSeconds = Mathf.Max(1f, s.Get<float>("orbitSeconds"));
            if (Has("mouseSensitivity"))
                sensitivity = Mathf.Max(0.05f, s.Get<float>("mouseSensitivity"));
            if (Has("cameraStart"))
            {
                switch (s.Get<string>("cameraStart"))
                {
                    case "follow":
                        auto = false;
                        SetMode(CamMode.Follow);
                        break;
                    case "orbit":
                        auto = false;
                        SetMode(CamMode.Orbit);
                        break;
                    default:
                        auto = true;
                        // Any value other than follow or orbit turns on auto mode, picked from the
                        // current aspect.
                        SetMode(AutoMode(cam != null && cam.aspect < 1f));
                        break;
                }
            }
        }

        private static CamMode AutoMode(bool portrait) => portrait ? CamMode.Follow : CamMode.Overview;

        private void OnSetting(string key)
        {
            if (key == "orbitSeconds" || key == "mouseSensitivity" || key == "cameraStart")
                ReadSettings(key);
        }

        private void Awake()
        {
            cam = GetComponent<UnityEngine.Camera>();
            UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
            // Set on the camera's pipeline data once, at startup.
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
        }

        private void Start()
        {
            host = KitHost.I;
            if (host != null && host.Settings != null)
            {
                // All settings are read once, then only changed keys, via OnSetting.
                ReadSettings(null);
                host.Settings.Changed += OnSetting;
            }
        }

        private void OnDestroy()
        {
            if (host != null && host.Settings != null)
                host.Settings.Changed -= OnSetting;
            if (bound != null)
                bound.Events -= OnGameEvents;
        }

        private void OnEnable() => Active = this;

        private void OnDisable()
        {
            if (Active == this)
                Active = null;
        }

        private void Update()
        {
            // Binding happens even when manualTick is set, so events still arrive during
            // hand-driven ticks.
            Bind();
            if (manualTick) return;
            ReadMouse();
            ReadKeys(Time.unscaledDeltaTime);
            // Escape ends a follow unless the settings panel is open.
            if (followId >= 0 && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                KitUi ui = KitUi.I;
                if (ui == null || ui.Settings == null || !ui.Settings.IsOpen)
                    Unfollow();
            }
        }

        /// <summary>
        /// False when no arena is known or the fighter is missing, so Tick unfollows in both cases.
        /// </summary>
        private bool FollowedAlive()
        {
            Arena arena = ViewArena;
            if (arena != null)
            {
                for (int i = 0; i < arena.Fighters.Count; i++)
                    if (arena.Fighters[i].Id == followId)
                        return arena.Fighters[i].Alive;
            }
            return false;
        }

        private void LateUpdate()
        {
            if (!manualTick)
                Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Order matters. The aspect is checked first, and a flip or the first tick snaps with no
        /// blend. Then come the auto mode, the timers, the orbit advance and the follow smoothing,
        /// before the target is built. Example: a 40 s lap turns the orbit 9° per second. A 0.6 s
        /// blend at dt 0.1 finishes in 6 ticks, eased by SmoothStep.
        /// </summary>
        public void Tick(float dt)
        {
            if (cam == null) cam = GetComponent<UnityEngine.Camera>();
            dt = Mathf.Max(0f, dt);
            bool portrait = cam.aspect < 1f;
            bool snap = !placed || portrait != Portrait;
            Portrait = portrait;
            StyleSet.SetPortraitOutline(portrait);
            if (auto && !InCinematic && mode != AutoMode(portrait))
                SetMode(AutoMode(portrait));
            if (cineLeft > 0f)
            {
                cineLeft -= dt;
                // When the shot runs out, Begin blends from the cinematic pose back to the mode's
                // target.
                if (cineLeft <= 0f)
                {
                    cineLeft = 0f;
                    cineStrike = false;
                    Begin();
                    blendSeconds = BlendSeconds;
                }
            }
            if (focusLeft > 0f) focusLeft -= dt;
            sinceFocus += dt;
            clusterIn -= dt;
            float lap = orbitSecondsOverride > 0f ? orbitSecondsOverride : orbitSeconds;
            if (mode == CamMode.Orbit)
                orbitYaw = Mathf.Repeat(orbitYaw + 360f * dt / Mathf.Max(1f, lap), 360f);
            if (mode == CamMode.Follow)
            {
                if (followId >= 0 && !FollowedAlive()) Unfollow();
                if (unfollowPending && !InCinematic) Unfollow();
                // The follow point lags its goal by about 0.8 s and the portrait distance by about
                // 1.2 s. The tiny minimum dt keeps SmoothDamp from a zero step.
                followAt = Vector3.SmoothDamp(followAt, ClampFollow(FollowGoal(false)), ref followVel, 0.8f,
                                              float.PositiveInfinity, Mathf.Max(dt, 0.0001f));
                float want = portrait ? TallDistance(spread) : FollowTall.Dist;
                followDist = followDist < 0f || snap
                    ? want
                    : Mathf.SmoothDamp(followDist, want, ref followDistVel, 1.2f, float.PositiveInfinity, Mathf.Max(dt, 0.0001f));
            }
            Pose target = Target(portrait);
            if (snap) blend = 1f;
            if (blend < 1f)
            {
                blend = Mathf.Min(1f, blend + dt / blendSeconds);
                pose = blend >= 1f ? target : Pose.Lerp(from, target, Mathf.SmoothStep(0f, 1f, blend));
            }
            else
                pose = target;
            placed = true;
            Place(cam, pose);
        }

        /// <summary>
        /// Cinematic shots are mirrored in yaw for points at negative x. In free mode, a position
        /// pushed out of a citadel is re-aimed at the pivot so the view keeps it centred.
        /// </summary>
        private Pose Target(bool portrait)
        {
            if (InCinematic)
            {
                Shot s = cineStrike ? (portrait ? StrikeTall : StrikeWide)
                       : cineHero ? (portrait ? HeroTall : HeroWide)
                       : portrait ? CineTall : CineWide;
                s.At = cineAt;
                if (cineAt.x < 0f) s.Yaw = -s.Yaw;
                return PoseOf(s, true);
            }
            switch (mode)
            {
                case CamMode.Follow:
                {
                    Shot s = portrait ? FollowTall : FollowWide;
                    s.At = followAt;
                    if (portrait && followDist > 0f) s.Dist = followDist;
                    return PoseOf(s, true);
                }
                case CamMode.Orbit:
                {
                    Shot s = portrait ? OrbitTall : OrbitWide;
                    s.Yaw = orbitYaw;
                    return PoseOf(s, false);
                }
                case CamMode.Free:
                {
                    Pose p = PoseOf(new Shot(freePivot, freeYaw, freePitch, freeDist * zoom, freeFov, 0.5f), true);
                    Vector3 outside = OutOfCitadels(p.Pos);
                    if (outside != p.Pos)
                    {
                        p.Pos = outside;
                        Vector3 look = freePivot - outside;
                        if (look.sqrMagnitude > 0.0001f)
                            p.Rot = Quaternion.LookRotation(look);
                    }
                    return p;
                }
                case CamMode.CloseOlympus:
                    return PoseOf(Close(Side.Olympus, portrait), true);
                case CamMode.CloseHades:
                    return PoseOf(Close(Side.Hades, portrait), true);
                default:
                    return OverviewPose(portrait);
            }
        }
    }
}
