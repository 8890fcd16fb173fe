/*
 * Animates the Hydra each frame by writing local position and rotation directly onto the skin
 * bones, which Awake finds through HydraSkin's index constants. Update measures speed from the
 * object's frame-to-frame position and derives a Walk weight. It advances a gait phase from both,
 * then poses the body, tail and legs, then each head's idle, rear-up and bite. Bites are started
 * by the sibling HtgSway's Lunged event, which Awake subscribes to and OnDestroy removes. Rest
 * positions captured in Awake are the base that each frame's offsets are added to, so the bones
 * never drift.
 */
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>The Hydra's animation layers: walking gait (torso bob & lean, tail whip, leg
    /// lift/swing) scaled by a filtered horizontal speed; head idle (nods, sways) plus a rear-up,
    /// with per-head phase offsets so no two heads move alike; and a lunge-bite that hooks every
    /// head forward and down so the snapping reads as the snake biting. It drives the bone
    /// Transforms of the baked SkinnedMeshRenderer; without a skinned model Awake disables it.</summary>
    public sealed class HydraRig : MonoBehaviour
    {
        // Lunge-bite layer: how long a bite lasts, how far each head lags the one before it, how
        // far it reaches forward and how far it pitches down at its peak.
        public const float StrikeSeconds = 0.55f;
        public const float StrikeStagger = 0.09f;
        public const float StrikeReach = 0.22f;
        public const float StrikeDegrees = 30f;

        public Transform Body, Tail1, Tail2;
        /// <summary>
        /// Sized to match HydraSkin.Necks and HydraSkin.Legs, and filled by Awake from the skinned
        /// bone array.
        /// </summary>
        public Transform[] Heads = new Transform[5], Legs = new Transform[4];

        // Gait layer: leg lift height and swing angle. Legs 0,3 and 1,2 move in opposed pairs.
        public const float LegLift = 0.07f;
        public const float LegSwingDegrees = 14f;

        /// <summary>Horizontal world speed (m/s), low-passed - feeds the gait layer.</summary>
        public float Speed { get; private set; }
        /// <summary>Walk amount in [0,1]: ramps in above walking speed, out when settling - the gait
        /// layer scales its bob/tail/legs through it so the monster settles back to statue-still
        /// instead of the sway just stopping against a body frozen mid-stride.</summary>
        public float Walk { get; private set; }

        public bool Ready => Body != null;

        private Vector3[] _restHead = new Vector3[5];
        private Vector3[] _restLeg = new Vector3[4];
        /// <summary>
        /// Per-head phase offsets in radians, drawn once in Awake so each head's idle runs out of
        /// step with the others.
        /// </summary>
        private float[] _hp = new float[5];
        private Vector3 _restTail1, _restTail2;
        private float _phase;
        private float _gait;
        private float _rearUntil, _rearFrom, _nextRear;
        private int _rearHead;
        private Vector3 _last;
        private bool _hasLast;
        /// <summary>
        /// Starts far in the past so StrikeAmount returns 0 for every head until the first Strike.
        /// </summary>
        private float _strikeAt = -100f;

        private HtgSway _sway;

        /// <summary>Called by the sway when the monster lunges: restarts the bite unless the
        /// previous one is still in its first half.</summary>
        public void Strike() { if (Time.time - _strikeAt > 0.275f) _strikeAt = Time.time; }

        private void Awake()
        {
            var smr = GetComponentInChildren<SkinnedMeshRenderer>(true);
            // When there are fewer than BoneCount bones, for example after Convert kept the plain
            // mesh, the rig disables itself. Ready stays false because Body is never set.
            if (smr == null || smr.bones == null || smr.bones.Length < HydraSkin.BoneCount) { enabled = false; return; }
            var b = smr.bones;
            Body = b[HydraSkin.BodyBone]; Tail1 = b[HydraSkin.Tail1Bone]; Tail2 = b[HydraSkin.Tail2Bone];
            for (int i = 0; i < 5; i++) { Heads[i] = b[HydraSkin.FirstNeck + i]; _restHead[i] = Heads[i].localPosition; _hp[i] = Random.value * 6.28f; }
            for (int i = 0; i < 4; i++) { Legs[i] = b[HydraSkin.FirstLeg + i]; _restLeg[i] = Legs[i].localPosition; }
            _restTail1 = Tail1.localPosition; _restTail2 = Tail2.localPosition;
            // Motion bounds: the animated bones move past the measured statue box.
            var bounds = smr.localBounds;
            // Example: a statue box 2 tall gives g = 0.6. The box grows by 0.6 on both sides in x
            // and z, but only upward in y.
            float g = 0.3f * bounds.size.y;
            bounds.SetMinMax(bounds.min - new Vector3(g, 0f, g), bounds.max + new Vector3(g, g, g));
            smr.localBounds = bounds;
            _phase = Random.value * 10f;
            // The first rear-up comes 2 to 6 seconds after Awake, and Update reschedules later
            // ones 4 to 9 seconds apart.
            _nextRear = Time.time + 2f + Random.value * 4f;
            _sway = GetComponent<HtgSway>();
            if (_sway != null) _sway.Lunged += Strike;
        }
        private void OnDestroy() { if (_sway != null) _sway.Lunged -= Strike; }

        /// <summary>How much the Strike bite has left in it for head i (0 = nothing), pulsing in and out
        /// while it lasts, with each head's hook running a hair behind the one before it along the neck.</summary>
        public float StrikeAmount(int i)
        {
            // u runs from 0 to 1 over StrikeSeconds once head i's stagger has elapsed, and outside
            // that window the head gets nothing. Head 4 starts 0.36 s late, so the whole bite
            // sequence lasts 0.91 s.
            float u = (Time.time - _strikeAt - i * StrikeStagger) / StrikeSeconds;
            return u < 0f || u >= 1f ? 0f : Mathf.Sin(u * Mathf.PI);
        }

        private void Update()
        {
            if (!Ready) return;
            float dt = Time.deltaTime, t = Time.time, ph = t + _phase;
            Vector3 pos = transform.position;
            // Frame-rate-independent smoothing with a 0.12 s time constant: at 60 fps (dt about
            // 0.0167) each frame moves about 13% toward the measured speed. The measured speed is
            // capped at 20, and the dt guard avoids dividing by a zero frame time.
            if (_hasLast && dt > 1e-5f) Speed = Mathf.Lerp(Speed, Mathf.Min(20f, (pos - _last).magnitude / dt), 1f - Mathf.Exp(-dt / 0.12f));
            _last = pos; _hasLast = true;

            // Gait layer: a lazy two-stride sway, scaled by how fast the hydra is actually moving
            // and held once it stops (Walk) so the settle fades instead of cutting to stillness.
            Walk = Mathf.MoveTowards(Walk, Speed > 0.25f ? 1f : 0f, dt * 4f);
            // The phase advances at 5 to 11 rad/s times Walk: for example, at speed 2 and full
            // Walk it gains 7 rad/s. With Walk at 0 the phase freezes, so strides resume where
            // they left off.
            _gait += dt * Walk * (5f + Mathf.Min(Speed, 6f));   // radians: two steps per cycle
            float s = _gait;
            // Abs(sin s) bobs twice per 2π of phase, once per step, while the side sway at s*0.5
            // completes once every two cycles. Every term is multiplied by Walk, so the body
            // returns to the origin when stopped.
            Body.localPosition = new Vector3(Mathf.Sin(s * 0.5f) * 0.012f, Mathf.Abs(Mathf.Sin(s)) * 0.03f, Mathf.Sin(s) * 0.015f) * Walk;
            Body.localRotation = Quaternion.Euler(Mathf.Cos(s) * 1.5f * Walk, 0f, Mathf.Sin(s * 0.5f) * 3f * Walk);
            // The ph term is not scaled by Walk, so the tail keeps a small idle swish while
            // standing. Tail2 lags Tail1 by 1.3 and 1 rad with larger amplitudes, giving a whip
            // down the chain.
            Tail1.localRotation = Quaternion.Euler(0f, Mathf.Sin(s * 0.5f) * 16f * Walk + Mathf.Sin(ph * 0.9f) * 5f, 0f);
            Tail2.localRotation = Quaternion.Euler(0f, Mathf.Sin(s * 0.5f - 1.3f) * 26f * Walk + Mathf.Sin(ph * 0.9f - 1f) * 8f, 0f);
            for (int i = 0; i < 4; i++)
            {
                // Legs 1 and 2 run half a cycle behind legs 0 and 3. Lift is clamped to the
                // positive half of the sine, so each leg is raised for half its cycle and stays at
                // rest height for the other half.
                float phase = s + (i == 1 || i == 2 ? Mathf.PI : 0f);
                float lift = Mathf.Max(0f, Mathf.Sin(phase));
                float fore = -Mathf.Cos(phase);            // forward at mid-lift, back at mid-stance
                Legs[i].localPosition = _restLeg[i] + new Vector3(0f, LegLift * lift * Walk, 0f);
                Legs[i].localRotation = Quaternion.Euler(-LegSwingDegrees * fore * Walk, 0f, 0f);
            }

            // Occasional rear-up: one head reared higher for a beat, then back to its idle.
            if (t >= _nextRear)
            {
                // Because _rearUntil starts at 0, no head rears before the first scheduled time.
                _rearHead = Random.Range(0, 5);
                _rearFrom = t;
                _rearUntil = t + 1.4f;
                _nextRear = t + 4f + Random.value * 5f;
            }

            for (int i = 0; i < 5; i++)
            {
                float hp = _hp[i];
                // Idle: nods and sways, speed scaled with the head's place on the chain (neck 0 near
                // the body, neck 4 far), with a gait sway riding head and neck.
                float speed = 0.8f + 0.13f * i;
                // The idle nod is ±5 degrees, at a rate rising from 0.8 for neck 0 to 1.32 for
                // neck 4, plus a ±3 degree stride nod scaled by Walk.
                float pitch = Mathf.Sin(ph * speed + hp) * 5f + Mathf.Sin(s + hp) * 3f * Walk;
                float yaw = Mathf.Sin(ph * 0.6f * speed + 2f * hp) * 8f;
                float roll = Mathf.Sin(ph * 0.7f * speed + 3f * hp) * 3f;
                // Negative pitch raises the head, following a half sine over 1.4 s that peaks at
                // 22 degrees after 0.7 s.
                if (i == _rearHead && t < _rearUntil)
                    pitch -= 22f * Mathf.Sin(Mathf.PI * (t - _rearFrom) / (_rearUntil - _rearFrom));
                // Lunge-bite: every head hooks forward and down, each a little after the one before it.
                float hook = StrikeAmount(i);
                pitch += StrikeDegrees * hook;
                Heads[i].localRotation = Quaternion.Euler(pitch, yaw, roll);
                // At full hook the head moves 0.03 down and StrikeReach forward along its local z,
                // measured from the rest position captured in Awake.
                Heads[i].localPosition = _restHead[i] + new Vector3(0f, -0.03f * hook, StrikeReach * hook);
            }
        }
    }
}
