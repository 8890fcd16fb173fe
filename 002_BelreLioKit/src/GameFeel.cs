/*
 * Static entry point for hit-feel effects. Each call forwards its parameters to one GameFeelRunner
 * component, created on first use on a hidden object that survives scene loads in play mode.
 * Shake, Kick and Orbit return early while ShakeEnabled is false. Busy and StopAll read the runner
 * without creating it, so before any effect is requested they report idle and do nothing.
 */
using UnityEngine;

namespace BelreLio.Kit
{
    /// <summary>
    /// The hit-feel an AI otherwise skips: hit-stop, slow-mo, camera shake, squash-and-stretch,
    /// and field-of-view kick — with no game-side scripting beyond one call.
    /// Self-contained: it only shakes the one camera you name.
    /// </summary>
    public static class GameFeel
    {
        /// <summary>The camera shake / FOV kick acts on. Set it once; leave null to only get Fx + timeScale.</summary>
        public static Camera Target;

        /// <summary>Freeze time completely for `seconds` (real-time), then resume. The classic impact beat.</summary>
        public static void HitStop(float seconds)
        {
            // Hit-stop is slow motion at time scale zero and goes through the same runner call as
            // SlowMo.
            Runner.AddTime(0f, seconds);
        }

        /// <summary>Run the game at `scale` (0.05..1) for `seconds` of real time, then restore.</summary>
        public static void SlowMo(float scale, float seconds)
        {
            // Example: scale 0.01 becomes 0.05 and 1.5 becomes 1, so SlowMo never freezes time or
            // speeds it up.
            Runner.AddTime(Mathf.Clamp(scale, 0.05f, 1f), seconds);
        }

        /// <summary>Shake the Target camera. `amplitude` is world units at peak; decays over `seconds`.</summary>
        public static void Shake(float amplitude, float seconds)
        {
            if (!ShakeEnabled) return;
            Runner.Add(Runner.Shakes, amplitude, seconds);
        }

        /// <summary>Punch the Target camera's field of view by `fovDelta` degrees, easing back over `seconds`.</summary>
        public static void Kick(float fovDelta, float seconds)
        {
            if (!ShakeEnabled) return;
            Runner.Add(Runner.Kicks, fovDelta, seconds);
        }

        /// <summary>
        /// Sweep the Target camera around a world `pivot` for `degrees` over `seconds`.
        /// </summary>
        public static void Orbit(Vector3 pivot, float degrees, float seconds)
        {
            if (!ShakeEnabled) return;
            Runner.StartOrbit(pivot, degrees, seconds);
        }

        /// <summary>
        /// Wash the whole screen in `c` over `seconds`. The classic punctuation for a crash, a hit,
        /// a low-health warning.
        /// </summary>
        public static void Flash(Color c, float seconds)
        {
            Runner.StartFlash(c, seconds);
        }

        /// <summary>
        /// Punch a transform's scale, then ease it back. The runner chains the steps so the game
        /// author needs no coroutine.
        /// </summary>
        public static void Squash(Transform t, float amount)
        {
            // A null transform is ignored before any runner is created.
            if (t == null) return;
            Runner.AddSquash(t, amount);
        }

        /// <summary>True while any effect is still playing.</summary>
        public static bool Busy => _runner != null && _runner.IsBusy;

        /// <summary>Cancel everything (restores timeScale and the camera) immediately.</summary>
        public static void StopAll()
        {
            if (_runner != null) _runner.StopAll();
        }

        /// <summary>
        /// Effect switch: when off, Shake, Kick and Orbit (the camera-moving effects) are no-ops.
        /// HitStop, SlowMo and Flash still run.
        /// </summary>
        public static bool ShakeEnabled = true;

        static GameFeelRunner _runner;
        static GameFeelRunner Runner
        {
            get
            {
                // Unity's null check also catches a runner destroyed with its object, so a fresh
                // one is created in that case.
                if (_runner != null) return _runner;
                var go = new GameObject("BelreLioKit GameFeel");
                // Hidden from the hierarchy. DontDestroyOnLoad is only called in play mode, where
                // it is allowed.
                go.hideFlags = HideFlags.HideInHierarchy;
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<GameFeelRunner>();
                return _runner;
            }
        }
    }
}
