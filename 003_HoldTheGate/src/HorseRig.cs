/*
 * Animates a ram model from its own movement. Tick runs every frame from Update and measures how
 * far the transform moved along x. It turns that into wheel roll, a sway amount and dust rates,
 * and eases the hatch toward the Open flag, then Apply writes the results onto the assigned
 * transforms. OnEnable runs the optional Builder once, then shuts the door and clears all motion
 * state through ResetRig, which Tick also uses when the ram jumps. DoorTexture and DoorColor are
 * static helpers for the hatch's look.
 */
using System;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// The ram's rig. The wheels roll with the distance travelled, the body sways while it moves, and the hatch door swings open on its pivot with a burst of particles.
    /// The recess behind the door shows only while the door is open, and dust follows while the ram moves.
    /// </summary>
    public sealed class HorseRig : MonoBehaviour
    {
        public const float OpenDegrees = 78f;
        public const float OpenSeconds = .7f;
        public const float MovingSpeed = .15f;
        /// <summary>
        /// Largest x change in one frame that still counts as movement; anything larger resets the
        /// rig.
        /// </summary>
        public const float MaxStep = 4f;
        public const float ModelWheelY = -.625f;
        public const float ModelWheelZ = -.395f;
        public const float ModelWheelR = .25f;
        public const float ModelReach = .3f;
        public const float ModelFrontZ = .45f;
        public const float ModelOuterX = .24f;
        public const float ModelGround = .88f;
        public const int SourceVertices = 17380;
        public const float HatchInset = .06f;
        public const int DoorPlanks = 5;

        public Transform[] Wheels;
        public Transform Body;
        /// <summary>The hinge the door swings on.</summary>
        public Transform HatchPivot;
        public Color BodyWood = FallbackWood;

        /// <summary>A grey plank texture for the hatch door, tinted by the material.</summary>
        public static Texture2D DoorTexture()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Clamp, name = "hatch-planks" };
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u runs from 0 to 5 across the width, so each plank is 25.6 px wide and frac
                    // is the position inside it.
                    var u = x / 128f * DoorPlanks;
                    var plank = Mathf.Floor(u);
                    var frac = u - plank;
                    // Each plank gets its own base brightness between .8 and 1.
                    var v = .9f + .1f * Mathf.Sin(plank * 12.9898f + 1.3f);
                    v += .03f * Mathf.Sin(x * 2.1f + plank * 3f + Mathf.Sin(y * .15f) * 1.5f);
                    // Distance in pixels to the nearest plank edge; below 1.6 px is a dark groove,
                    // below 2.8 px a dimmer band.
                    var seam = Mathf.Min(frac, 1 - frac) * 128f / DoorPlanks;
                    // The outer edges of the first and the last plank get no groove.
                    if (plank == 0 && frac < .5f || plank == DoorPlanks - 1 && frac > .5f) seam = 99;
                    if (seam < 1.6f) v = .3f;
                    else if (seam < 2.8f) v *= .8f;
                    v = Mathf.Clamp01(v);
                    tex.SetPixel(x, y, new Color(v, v, v));
                }
            tex.Apply(true);
            return tex;
        }

        /// <summary>The door's colour: the body wood, lightened.</summary>
        public static Color DoorColor(Color wood) => Color.Lerp(wood, new Color(.88f, .76f, .62f), .55f);
        /// <summary>Default wood colour.</summary>
        public static readonly Color FallbackWood = new Color(.62f, .40f, .22f);
        public Transform Door;
        public ParticleSystem[] Dust;
        public ParticleSystem HatchBurst;
        public ParticleSystem HatchGlow;
        /// <summary>The cargo cavity behind the door, shown only while the hatch is open.</summary>
        public GameObject Recess;
        public float WheelRadius = .9f;
        /// <summary>The game's factory, called once, on the first enable.</summary>
        public Action<HorseRig> Builder;
        public float RollDegrees { get; private set; }
        public float HatchAmount { get; private set; }
        public float Moving { get; private set; }
        public float Speed { get; private set; }
        public bool Open;

        bool _built;

        void OnEnable()
        {
            // Built here rather than in Awake, so whoever adds the component can set Builder first.
            if (!_built && Builder != null)
            {
                _built = true;
                Builder(this);
            }
            // Always starts with the door shut, whatever the prefab says.
            Open = false;
            ResetRig();
        }

        void ResetRig()
        {
            _have = false;
            HatchAmount = 0;
            // With _wasOpen matched to Open, a reset while Open is set swings the door again from
            // shut but emits no second burst.
            _wasOpen = Open;
            Moving = Speed = RollDegrees = 0;
            if (HatchGlow != null) { var em = HatchGlow.emission; em.rateOverTime = 0; HatchGlow.Clear(); }
            if (HatchBurst != null) HatchBurst.Clear();
            for (int i = 0; Dust != null && i < Dust.Length; i++) if (Dust[i] != null) { var em = Dust[i].emission; em.rateOverTime = 0; Dust[i].Clear(); }
            Apply();
        }

        void Update() => Tick(Time.deltaTime);

        public void Tick(float dt)
        {
            // Zero time, such as a paused frame, changes nothing and keeps Speed from dividing by
            // zero.
            if (dt <= 0) return;
            var x = transform.position.x;
            // The first tick after a reset has no previous x, so it counts as standing still.
            var d = _have ? x - _lastX : 0f;
            _lastX = x;
            _have = true;
            // A jump is a respawn or a rewind, not a stride: no roll, and no dust across the map.
            if (Mathf.Abs(d) > MaxStep) { ResetRig(); _lastX = x; _have = true; return; }
            Speed = Mathf.Abs(d) / dt;
            var go = Speed > MovingSpeed;
            // Moving ramps by 2.5 per second, taking 0.4 s from still to full sway and back.
            Moving = Mathf.MoveTowards(Moving, go ? 1 : 0, dt * 2.5f);
            // Rolled angle is distance over radius: with WheelRadius .9, moving 0.9 to the right
            // adds 1 radian, turning the wheels by -57.3 degrees about z.
            RollDegrees -= d / WheelRadius * Mathf.Rad2Deg;
            // Sway phase advances faster while moving, at 0.8 to 2.2 times real time.
            _t += dt * (.8f + Moving * 1.4f);
            var aim = Open ? 1f : 0f;
            HatchAmount = Mathf.MoveTowards(HatchAmount, aim, dt / OpenSeconds);
            // The burst fires on the tick that Open turns true, not while it stays true.
            if (Open && !_wasOpen) OpenFx();
            _wasOpen = Open;
            if (HatchGlow != null) { var em = HatchGlow.emission; em.rateOverTime = HatchAmount > .6f ? 14 : 0; }
            // Dust rate follows speed, clamped: speed 3 gives 6.6 per second, speed 1 gives the
            // floor of 4.
            for (int i = 0; Dust != null && i < Dust.Length; i++) if (Dust[i] != null) { var em = Dust[i].emission; em.rateOverTime = go ? Mathf.Clamp(Speed * 2.2f, 4f, 16f) : 0f; }
            Apply();
        }

        void Apply()
        {
            if (Wheels != null)
                for (int i = 0; i < Wheels.Length; i++) if (Wheels[i] != null) Wheels[i].localRotation = Quaternion.Euler(0, 0, RollDegrees);
            if (Body != null)
            {
                // The body's first rotation is taken once as rest, so sway is added to it rather
                // than replacing it.
                if (!_bodyRestSet) { _bodyRest = Body.localRotation; _bodyRestSet = true; }
                var pitch = Mathf.Sin(_t * 2.1f) * 1.3f * Moving;
                var roll = Mathf.Sin(_t * 1.6f + 1f) * .9f * Moving;
                Body.localRotation = _bodyRest * Quaternion.Euler(pitch, 0, roll);
            }
            // The door angle is eased: a hatch amount of .5 gives half of 78 degrees, while .25
            // gives only about 12.2 degrees.
            if (HatchPivot != null) HatchPivot.localRotation = Quaternion.Euler(-OpenDegrees * Smooth(HatchAmount), 0, 0);
            // SetActive is called only when visibility should change, at a hatch amount of .02.
            if (Recess != null && Recess.activeSelf != HatchAmount > .02f) Recess.SetActive(HatchAmount > .02f);
        }

        static float Smooth(float t) => t * t * (3 - 2 * t);
        void OpenFx()
        {
            if (HatchBurst != null) HatchBurst.Emit(34);
        }

        float _lastX;
        bool _have;
        float _t;
        bool _wasOpen;
        bool _bodyRestSet;
        Quaternion _bodyRest = Quaternion.identity;
    }
}
