/*
 * Animates a figure by inserting a pivot between the root and its first child, then tilting,
 * lifting and squashing that pivot every frame. Awake builds the pivot and measures the footprint
 * once. Update combines a slow idle sway, a breathing scale and any lunge started through Lunge.
 * It also lifts the pivot so the tipped footprint stays on the ground.
 */
using System;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// Keeps a standing statue alive: a pivot child holds the body, so the lean and the breathing happen once for
    /// all of it, with a forward lunge played on request (attack or hit). Legs stay on the ground (the pivot is
    /// raised by what the lean tips down, the breathing scales the top up).
    /// </summary>
    public sealed class HtgSway : MonoBehaviour
    {
        public float swayDegrees = 4f;
        public float breathe = 0.03f;
        public float lungeDegrees = 14f;
        public float speed = 1.1f;
        public const float LungeSeconds = 0.5f;

        private Quaternion _rot0;
        private Vector3 _scale0;
        private float _phase;
        private float _lungeT = -1f;
        private float _halfX;
        private float _halfZ;

        /// <summary>
        /// The part units do their walking and tipping on.
        /// </summary>
        public Transform Body { get; private set; }

        /// <summary>
        /// Fires when a lunge starts.
        /// </summary>
        public event Action Lunged;

        private void Awake()
        {
            // Only the first child moves under the pivot, keeping its world pose; any other
            // children stay on the root and do not sway.
            Transform old = transform.childCount > 0 ? transform.GetChild(0) : null;
            Body = new GameObject("SwayPivot").transform;
            Body.SetParent(transform, false);
            if (old != null) old.SetParent(Body, true);
            _rot0 = Body.localRotation;
            _scale0 = Body.localScale;
            //measure the base footprint once, before any tipping, in body space
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            if (rs.Length > 0)
            {
                // The root is squared to the world while measuring, so the world bounds lie along
                // its own axes at any yaw.
                Quaternion turned = transform.rotation;
                transform.rotation = Quaternion.identity;
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                // The combined renderer bounds are turned into the root's frame and divided by its
                // world scale to give local half widths.
                Vector3 q = Quaternion.Inverse(transform.rotation) * b.extents;
                _halfX = Mathf.Abs(q.x) / Mathf.Max(0.0001f, transform.lossyScale.x);
                _halfZ = Mathf.Abs(q.z) / Mathf.Max(0.0001f, transform.lossyScale.z);
                transform.rotation = turned;
            }
            // A random start phase keeps neighbouring figures from swaying in step.
            _phase = UnityEngine.Random.value * 10f;
        }

        /// <summary>
        /// Forward stroke: arrivals, a swing that connects, a thrust that connects, a war cry, a hit taken; early in
        /// one the impulse is dropped rather than restarted.
        /// </summary>
        public void Lunge()
        {
            // A new lunge starts when none is playing or the current one is past 0.30 s of its 0.5
            // s. Calls in the first 0.30 s are ignored and do not fire Lunged.
            if (_lungeT < 0f || _lungeT > 0.30f)
            {
                _lungeT = 0f;
                Lunged?.Invoke();
            }
        }

        private void Update()
        {
            float t = Time.time * speed + _phase;
            LungeAmount = 0f;
            if (_lungeT >= 0f)
            {
                _lungeT += Time.deltaTime;
                // k runs from 0 to 1 over the half second, so the lunge peaks at 0.25 s with the
                // full 14 degrees forward.
                float k = _lungeT / LungeSeconds;
                if (k >= 1f) _lungeT = -1f;
                else LungeAmount = Mathf.Sin(k * Mathf.PI); //out and back
            }
            float fwd = LungeAmount * lungeDegrees + Mathf.Sin(t * 0.7f) * swayDegrees * 0.4f;
            float side = Mathf.Sin(t) * swayDegrees;
            Body.localRotation = Quaternion.Euler(fwd, 0f, side) * _rot0;
            //keep the legs on the ground: every tipped point of the footprint sits below the spine by its own share
            Body.localPosition = Vector3.up * (_halfX * Mathf.Abs(Mathf.Sin(side * Mathf.Deg2Rad))
                                             + _halfZ * Mathf.Abs(Mathf.Sin(fwd * Mathf.Deg2Rad)));
            float b = 1f + Mathf.Sin(t * 1.6f) * breathe;
            // b swings between 0.97 and 1.03: height takes b while width and depth take 2 - b, so
            // at the peak the figure is 3% taller and 3% narrower.
            Body.localScale = new Vector3(_scale0.x * (2f - b), _scale0.y * b, _scale0.z * (2f - b));
        }

        /// <summary>
        /// Extent of the out-and-back stroke while one plays, zero between.
        /// </summary>
        public float LungeAmount { get; private set; }
    }
}
