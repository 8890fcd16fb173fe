/*
 * Builds layered audio recipes for skill casts. Each call returns a list of layers (clip, delay,
 * gain, pitch) that the caller schedules relative to the cast. Impact and Windup clamp the level
 * into 1–7, read per-level gain tables at index level minus one, and multiply every layer by
 * RecastGain on a recast. Jitter draws one pitch factor and one gain factor per activation for the
 * whole recipe. AllClipNames yields every clip name the recipes can produce for the fourteen
 * listed kinds.
 */
using System;
using System.Collections.Generic;

namespace HoldTheGate
{
    /// <summary>
    /// Skill audio recipes for levels 1-7. A level is a list of layers, each
    /// naming a clip with a delay, a gain and a pitch. Levels 1-4 play the
    /// kind's impact clip; level 5+ adds a boom layer and a delayed tail
    /// layer. A recast plays the same layers at RecastGain. A per-cast
    /// jitter (±JitterDb, ±PitchJitter) can be drawn for the whole recipe,
    /// so the "same" skill never sounds identical.
    ///
    /// The fighter windup ("windup_N") is a separate recipe, played once
    /// when the fighter begins charging.
    /// </summary>
    public static class SkillSound
    {
        public const string Folder = "Game/Audio/";
        public const float PitchJitter = 0.05f;   //  ±5 % per cast
        public const float JitterDb = 1.5f;       //  ± this many dB per cast
        public const float RecastGain = 0.7f;     //  recast = re-fire the impact
                                                  //  layers at this gain level

        /// <summary>Layer clips shared by all recipes.</summary>
        public const string Boom = "layer_boom";
        public const string Tail = "layer_tail";

        /// <summary>"skill_volley" etc. One clip per skill kind.</summary>
        public static string ClipOf(string kind) => "skill_" + kind;
        public static string WindupClip(int level) => "windup_" + level;

        /// <summary>Level clamps to 1-7.</summary>
        static int L(int level) => Math.Max(1, Math.Min(7, level));

        /// <summary>Level 1-4 = impact clip; lv 5+ adds the boom layer plus
        /// the tail layer 0.15 s later. At level 7 the storm kind also
        /// re-fires its clip twice, later, quieter and lower.</summary>
        public static List<Layer> Impact(string kind, int level, bool recast)
        {
            // Clamping first keeps L-1 inside the seven-entry gain tables; for example, level 9
            // reads index 6 and level 0 reads index 0.
            int L = SkillSound.L(level);
            // This factor scales every layer, so a level-6 recast plays its main clip at 0.82 ×
            // 0.7 = 0.574.
            float gain = recast ? RecastGain : 1f;
            var layers = new List<Layer>
            {
                new Layer { Clip=ClipOf(kind), Delay=0f, Gain=MainGain[L-1] * gain, Pitch=1f },
            };
            // The zero entries for levels 1–4 in BoomGain and TailGain are never read, because
            // this branch is the only reader.
            if (L >= 5)
            {
                layers.Add(new Layer { Clip=Boom, Delay=0f, Gain=BoomGain[L-1] * gain, Pitch=1f });
                layers.Add(new Layer { Clip=Tail, Delay=0.15f, Gain=TailGain[L-1] * gain, Pitch=1f });
            }
            // An exact string match, so only the kind "storm" gets the two echo layers, and only
            // at clamped level 7.
            if (L == 7 && (kind == "storm"))
            {
                // Storm at level 7: two softer, lower echoes of the main clip.
                layers.Add(new Layer { Clip=ClipOf(kind), Delay=0.45f, Gain=0.3f * gain, Pitch=0.94f });
                layers.Add(new Layer { Clip=ClipOf(kind), Delay=0.95f, Gain=0.15f * gain, Pitch=0.88f });
            }
            return layers;
        }

        /// <summary>
        /// Indexed by clamped level minus one; the main layer is present at every level.
        /// </summary>
        static readonly float[] MainGain = { 0.75f, 0.78f, 0.82f, 0.86f, 0.8f, 0.82f, 0.8f };
        static readonly float[] BoomGain = { 0f, 0f, 0f, 0f, 0.55f, 0.65f, 0.75f };
        static readonly float[] TailGain = { 0f, 0f, 0f, 0f, 0.35f, 0.45f, 0.55f };

        /// <summary>Fighter windup: one layer at charge start, only for
        /// levels ≥ 5, louder at higher levels; a recast plays it at
        /// RecastGain.</summary>
        public static List<Layer> Windup(int level, bool recast)
        {
            int L = SkillSound.L(level);
            var layers = new List<Layer>();
            // Levels 1–4 return an empty list rather than null, so callers can iterate without a
            // check.
            if (L >= 5)
            {
                layers.Add(new Layer { Clip=WindupClip(L), Delay=0f, Gain=WindGain[L-1] * (recast ? RecastGain : 1f), Pitch=1f });
            }
            return layers;
        }
        static readonly float[] WindGain = { 0f, 0f, 0f, 0f, 0.5f, 0.6f, 0.7f };

        public struct Layer
        {
            public string Clip;     // clip name
            public float Delay;     // seconds after the cast
            public float Gain;      // linear
            public float Pitch;     // playback pitch
        }

        /// <summary>Per-cast combined pitch/gain draw (one draw per activation),
        /// applied to the whole recipe.</summary>
        public static void Jitter(Random rng, out float pitch, out float gain)
        {
            // A uniform draw in [0, 1) is mapped to [-1, 1) and scaled, giving a pitch in [0.95,
            // 1.05).
            pitch = 1f + ((float)rng.NextDouble() * 2f - 1f) * PitchJitter;
            // The dB offset is uniform in ±1.5 and is converted to linear with 10^(dB/20): +1.5 dB
            // gives about 1.189, and −1.5 dB gives about 0.841.
            gain = (float)Math.Pow(10, ((float)rng.NextDouble() * 2 - 1) * JitterDb / 20d);
        }

        /// <summary>Every clip name a recipe may reference: the per-kind skill_*
        /// clips, the shared layers and the windup clips.</summary>
        public static IEnumerable<string> AllClipNames()
        {
            string[] kinds = { "spear","volley","charge","firering","quake","tsunami",
                "storm","slash","hexfire","swoop","petrify","gore","venom","underworld" };
            foreach (var kind in kinds) yield return ClipOf(kind);
            yield return Boom;
            yield return Tail;
            // This matches Windup, which only produces windup clips for levels 5–7.
            for (int level = 5; level <= 7; level++) yield return WindupClip(level);
        }
    }
}
