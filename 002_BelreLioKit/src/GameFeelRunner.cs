/*
 * Runs timed camera and time effects on the host, and each effect is a countdown entry that Update
 * ticks by unscaled frame time. Time-scale entries combine by taking the smallest factor. That
 * factor multiplies the Time.timeScale captured when the first entry arrived, and the captured
 * value is written back when the last entry expires. Shake, zoom-kick and orbit offsets go onto
 * the target camera in the pipeline's begin-camera callback and come off in the end callback, so
 * the camera's own transform and field of view never keep them between renders. Squash entries
 * scale transforms directly and reset them to their captured scale, and the flash fades a single
 * overlay element.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace BelreLio.Kit {
    /// <summary>
    /// Host-side game-feel executor. Time-scale pulses combine by minimum over the global
    /// Time.timeScale, the screen flash lives in the FX overlay layer (overlap restarts at the
    /// newest colour), orbit rotates the camera around a pivot. Camera offsets are applied per
    /// render and restored afterwards.
    /// </summary>
    [AddComponentMenu("")] // internal: never user-attachable
    internal sealed class GameFeelRunner : MonoBehaviour {
        /// <summary>
        /// Shake entries. Begin sums their Value as a magnitude, each fading linearly with
        /// Left/Total.
        /// </summary>
        internal readonly List<Pulse> Shakes = new List<Pulse>();
        /// <summary>
        /// Zoom-kick entries. Begin adds their Value in degrees to the saved field of view, fading
        /// quadratically.
        /// </summary>
        internal readonly List<Pulse> Kicks = new List<Pulse>();
        /// <summary>
        /// Time-scale entries. Only AddTime fills this list, because it must also capture the base
        /// scale.
        /// </summary>
        readonly List<Pulse> _times = new List<Pulse>();
        readonly List<Squash> _squash = new List<Squash>();
        /// <summary>
        /// Time.timeScale as it was when a run of time pulses began. _timeOwned says it must be
        /// written back when the run ends.
        /// </summary>
        float _baseScale = 1f;
        bool _timeOwned;
        Vector3 _orbitPivot;
        /// <summary>
        /// The orbit is active while _orbitLeft is above zero. _orbitTotal is the starting
        /// duration, used for the progress fraction.
        /// </summary>
        float _orbitDeg, _orbitLeft, _orbitTotal;
        VisualElement _flash;
        float _flashLeft, _flashTotal;
        Color _flashColor;
        Camera _cam;
        /// <summary>
        /// Camera state captured in Begin and put back in End. _applied pairs the two callbacks so
        /// End restores only what Begin changed.
        /// </summary>
        Vector3 _savedPos;
        Quaternion _savedRot;
        float _savedFov;
        bool _applied;

        /// <summary>
        /// True while any entry or countdown still has time left.
        /// </summary>
        internal bool IsBusy => _times.Count + Shakes.Count + Kicks.Count + _squash.Count > 0
                                || _orbitLeft > 0f || _flashLeft > 0f;

        void OnEnable() { RenderPipelineManager.beginCameraRendering += Begin; RenderPipelineManager.endCameraRendering += End; }
        /// <summary>
        /// StopAll runs on disable so time scale, squashed scales and the flash do not stay
        /// altered.
        /// </summary>
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= Begin; RenderPipelineManager.endCameraRendering -= End; StopAll(); }

        /// <summary>
        /// Value is the strength, Left the seconds remaining, and Total the starting duration that
        /// fade fractions divide by.
        /// </summary>
        internal struct Pulse { public float Value, Left, Total; }
        /// <summary>
        /// Base is the localScale captured when the transform was first squashed, and it is
        /// restored on expiry.
        /// </summary>
        struct Squash { public Transform T; public Vector3 Base; public float Amount, Left; }

        /// <summary>
        /// Non-positive durations are dropped, so Total is always positive and the Left/Total
        /// divisions in Begin never divide by zero.
        /// </summary>
        internal void Add(List<Pulse> list, float v, float s) { if (s > 0f) list.Add(new Pulse { Value = v, Left = s, Total = s }); }

        internal void AddTime(float scale, float s) {
            if (s <= 0f) return;
            // The base is captured only on the first pulse of a run, so an already-slowed scale is
            // never taken as the base. Example: timeScale 1 with a 0.2 pulse gives 0.2, and a
            // second pulse still multiplies against 1.
            if (!_timeOwned) { _baseScale = Time.timeScale; _timeOwned = true; }
            _times.Add(new Pulse { Value = scale, Left = s, Total = s });
            // The new minimum takes effect immediately instead of on the next Update.
            ApplyTime();
        }

        internal void StartOrbit(Vector3 pivot, float deg, float s) {
            // Duration is floored at 0.01 s so _orbitTotal is never zero in Begin's division. A
            // new orbit replaces any orbit still running.
            _orbitPivot = pivot; _orbitDeg = deg; _orbitLeft = _orbitTotal = Mathf.Max(0.01f, s);
        }

        // Squashing an already-squashed transform restarts its entry at the new amount.
        internal void AddSquash(Transform t, float amount) {
            // An existing entry keeps its original Base, so restarting never captures a mid-squash
            // scale. Each squash lasts a fixed 0.25 s.
            for (var i = 0; i < _squash.Count; i++)
                if (_squash[i].T == t) { var entry = _squash[i]; entry.Amount = amount; entry.Left = 0.25f; _squash[i] = entry; return; }
            _squash.Add(new Squash { T = t, Base = t.localScale, Amount = amount, Left = 0.25f });
        }

        // One flash element for overlap: restart at the newest colour.
        internal void StartFlash(Color c, float s) {
            // Without an overlay layer, or with a non-positive duration, nothing changes and any
            // running flash continues.
            var root = FxOverlay.Layer; if (root == null || s <= 0f) return;
            // Created once and reused. It ignores picking so it does not block pointer input to UI
            // beneath it.
            if (_flash == null) { _flash = KitText.E("kit-fx-flash"); _flash.pickingMode = PickingMode.Ignore; }
            // Reattached whenever it is not a child of the current layer, for example after the
            // layer was rebuilt.
            if (_flash.parent != root) root.Add(_flash);
            _flashColor = c; _flashLeft = _flashTotal = s;
            _flash.style.backgroundColor = c;
            _flash.style.opacity = 1f;
            KitText.Show(_flash, true);
        }

        internal void StopAll() {
            Shakes.Clear(); Kicks.Clear(); _orbitLeft = 0f;
            // ApplyTime on the now-empty list restores the captured base scale and releases
            // ownership.
            if (_times.Count > 0) { _times.Clear(); ApplyTime(); }
            // Destroyed transforms are skipped, and every remaining transform returns to its
            // captured base scale.
            foreach (var sq in _squash) if (sq.T != null) sq.T.localScale = sq.Base;
            _squash.Clear();
            _flashLeft = 0f; if (_flash != null) KitText.Show(_flash, false);
        }

        void Update() {
            // Unscaled time keeps effect durations in real seconds. Otherwise a 0.1 time pulse
            // would stretch its own countdown tenfold.
            var dt = Time.unscaledDeltaTime;
            // The scale is recomputed only when an entry expired, since otherwise the minimum
            // cannot change.
            if (Tick(_times, dt)) ApplyTime();
            Tick(Shakes, dt);
            Tick(Kicks, dt);
            if (_orbitLeft > 0f) _orbitLeft -= dt;
            // Reverse iteration so RemoveAt does not skip the next entry.
            for (var i = _squash.Count - 1; i >= 0; i--) {
                var sq = _squash[i];
                if (sq.T == null) { _squash.RemoveAt(i); continue; }
                sq.Left -= dt;
                if (sq.Left <= 0f) { sq.T.localScale = sq.Base; _squash.RemoveAt(i); continue; }
                // A sine over the 0.25 s span is 0 at both ends and Amount at the midpoint.
                // Example: Amount 0.2 at the midpoint scales Base by (1.1, 0.8, 1.1).
                var s = Mathf.Sin((1f - sq.Left / 0.25f) * Mathf.PI) * sq.Amount;
                sq.T.localScale = Vector3.Scale(sq.Base, new Vector3(1f + s * 0.5f, 1f - s, 1f + s * 0.5f));
                // Entries are structs, so the updated copy must be written back into the list.
                _squash[i] = sq;
            }
            if (_flashLeft > 0f) {
                _flashLeft -= dt;
                if (_flash != null) {
                    // Linear fade scaled by the colour's alpha. Example: 0.5 s total, 0.25 s left
                    // and alpha 0.8 give opacity 0.4.
                    _flash.style.opacity = Mathf.Clamp01(_flashLeft / _flashTotal) * _flashColor.a;
                    if (_flashLeft <= 0f) KitText.Show(_flash, false);
                }
            }
        }

        /// <summary>
        /// Decrements every entry and reports whether any expired, which is the signal Update uses
        /// to reapply time scale.
        /// </summary>
        static bool Tick(List<Pulse> list, float dt) {
            var changed = false;
            for (var i = list.Count - 1; i >= 0; i--) {
                var p = list[i]; p.Left -= dt;
                if (p.Left <= 0f) { list.RemoveAt(i); changed = true; } else list[i] = p;
            }
            return changed;
        }

        void ApplyTime() {
            // An empty list restores the base once and clears ownership, so the next pulse
            // captures a fresh base.
            if (_times.Count == 0) { if (_timeOwned) { Time.timeScale = _baseScale; _timeOwned = false; } return; }
            var scale = 1f;
            // The strongest slowdown wins, and starting at 1 means values above 1 cannot speed
            // time up. Example: pulses 0.5 and 0.2 give 0.2.
            foreach (var p in _times) scale = Mathf.Min(scale, p.Value);
            Time.timeScale = _baseScale * scale;
        }

        // Per-camera offsets around a captured baseline; restored at end so RP input/gizmos never see them.
        void Begin(ScriptableRenderContext ctx, Camera cam) {
            // Only the GameFeel.Target camera, or Camera.main when unset, is affected. Scene-view
            // and preview cameras are skipped by the type check.
            var host = GameFeel.Target != null ? GameFeel.Target : Camera.main;
            if (cam != host || cam.cameraType != CameraType.Game) return;
            // With no camera effect active nothing is captured, so End leaves the camera
            // untouched.
            if (Shakes.Count == 0 && Kicks.Count == 0 && _orbitLeft <= 0f) return;
            _cam = cam; _applied = true;
            var t = cam.transform;
            // The baseline is captured before any change. Orbit rotation comes first, and the
            // shake then offsets in the rotated view.
            _savedPos = t.position; _savedRot = t.rotation; _savedFov = cam.fieldOfView;
            if (_orbitLeft > 0f) {
                // Example: at half the duration the sine is 1, so the camera sits the full
                // _orbitDeg around the pivot.
                var ang = Mathf.Sin((1f - _orbitLeft / _orbitTotal) * Mathf.PI) * _orbitDeg; // in and back out
                t.RotateAround(_orbitPivot, Vector3.up, ang);
            }
            var mag = 0f;
            foreach (var p in Shakes) mag += p.Value * (p.Left / p.Total);
            if (mag > 0f) {
                var n = Time.unscaledTime * 40f; // smooth trauma-style jitter, view-local
                // The Perlin samples are centred to ±0.5, then scaled by 2·min(mag, 1.5). This
                // gives at most ±1.5 units along the camera's local x and y.
                var off = new Vector3(Mathf.PerlinNoise(n, 0.1f) - 0.5f, Mathf.PerlinNoise(0.3f, n) - 0.5f, 0f) * (2f * Mathf.Min(mag, 1.5f));
                t.position += t.rotation * off;
            }
            var kick = 0f;
            // Example: with half the time left, a kick contributes a quarter of its Value.
            foreach (var p in Kicks) { var f = p.Left / p.Total; kick += p.Value * f * f; } // punch-in snaps out
            // Orthographic cameras skip the kick, and the result is clamped to 10–150 degrees.
            if (kick != 0f && !cam.orthographic) cam.fieldOfView = Mathf.Clamp(_savedFov + kick, 10f, 150f);
        }

        void End(ScriptableRenderContext ctx, Camera cam) {
            // Restores only the camera that Begin modified during this render.
            if (!_applied || cam != _cam) return;
            _applied = false;
            // If that camera was destroyed mid-render, only the flag is cleared.
            if (cam == null) return;
            cam.transform.SetPositionAndRotation(_savedPos, _savedRot);
            cam.fieldOfView = _savedFov;
        }
    }
}
