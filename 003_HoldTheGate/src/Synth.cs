/*
 * Generates game sound cues and music loops as AudioClips entirely from code. Each public cue
 * fills a float buffer sample by sample from phase-accumulated oscillators, attack–decay
 * envelopes, the shared noise generator and the additive drum voice. It then passes the buffer to
 * Clip, which low-passes it, fades its edges, sets its level and wraps it. The noise generator is
 * one static state, so the noise inside a clip depends on how many noise samples earlier cues
 * drew. Music loops take the same path with loop set, which filters across the join instead of
 * fading the ends.
 */
using System;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// Every sound in the game — stinger, fanfare, season music — is synthesised
    /// here: no audio assets to author, license, or fix loop seams in. All clips
    /// are mono 44.1 kHz; the peak limit keeps the whole mix quiet.
    /// </summary>
    public static class Synth
    {
        public const int Rate = 44100;
        public const float PeakCap = 0.5f;
        /// <summary>
        /// LevelDb is added to every cue's RMS target in Clip, so a -21 dB design level aims at -18
        /// dB RMS before PeakCap limits it.
        /// </summary>
        public const float LevelDb = 3f;

        /* ---------------- noise & buffers ---------------- */

        static uint _seed = 2463534242u;
        /// <summary>
        /// Xorshift32 step on the shared static seed; every call advances it, so reordering clip
        /// creation changes the noise each clip gets.
        /// </summary>
        static float Noise()
        {
            unchecked
            {
                _seed ^= _seed << 13;
                _seed ^= _seed >> 17;
                _seed ^= _seed << 5;
            }
            // Divides the state by uint.MaxValue to get 0..1, then maps that onto -1..1.
            return (_seed / (float)uint.MaxValue) * 2f - 1f;
        }

        /// <summary>
        /// Sample count rounds down and is at least one, so Clip's divide by length and
        /// AudioClip.Create never see an empty buffer; 0.5 s gives 22050 samples.
        /// </summary>
        static float[] Buf(float seconds) => new float[Mathf.Max(1, (int)(seconds * Rate))];

        /// <summary>Zero-anchored AD envelope over an ABSOLUTE time axis, so an
        /// "instrument" can be phrased by writing several of these into one
        /// buffer at sample offsets — each call reads its own local t.</summary>
        static float Env(float t, float attack, float decay) =>
            t < attack ? t / attack : Mathf.Exp(-(t - attack) / decay);

        /// <summary>Phase is in full-cycle units (0..1), ramping at
        /// freqHz/Rate per sample: 2*(p - floor(p+0.5)) is the classic
        /// non-rounding saw over [-1, 1).</summary>
        static float Saw(float phase) => 2f * (phase - Mathf.Floor(phase + 0.5f));
        /// <summary>
        /// Folds the saw: |saw| runs 0..1..0 per cycle, so doubling it and subtracting one gives a
        /// triangle over -1..1 in the same phase units.
        /// </summary>
        static float Tri(float phase) => 2f * Mathf.Abs(Saw(phase)) - 1f;

        /// <summary>MIDI note → Hz, A4=69=440; one octave is twelve semis doubling.</summary>
        static float Note(int midi) => 440f * Mathf.Pow(2f, (midi - 69) / 12f);

        /// <summary>
        /// Finishing stage shared by every cue: filter, edge fades, level normalisation, then an
        /// AudioClip at Rate. The buffer is changed in place, and rmsDb is the target before
        /// LevelDb is added.
        /// </summary>
        static AudioClip Clip(string name, float[] d, float rmsDb, float lowPassHz,
                              bool loop = false)
        {
            // Filtering comes before the fades and the level pass, so the gain is measured on the
            // shape that actually plays.
            LowPass(d, lowPassHz, 2, loop); // everything here is round-edged; shed the fizz
            if (!loop)
            {
                // A 3 ms fade-in and a 12 ms fade-out so one-shots never click.
                int fade = Mathf.Min(d.Length / 4, 132), tail = Mathf.Min(d.Length / 4, 529);
                // Linear ramps that reach 0 on the very first and last samples. A 0.16 s hit (7056
                // samples) gets the full 132 and 529, while a buffer under 2116 samples gets a
                // tail only a quarter of its length.
                for (int i = 0; i < fade; i++) d[i] *= i / (float)fade;
                for (int i = 0; i < tail; i++) d[d.Length - 1 - i] *= i / (float)tail;
            }

            // RMS level formula (the 1e-6 floor in the peak's max keeps the
            // division finite on silence). The 0.5 peak cap overrides the design
            // level on hot clips: quiet beats clipped.
            float peak = 1e-6f;
            double acc = 0;
            foreach (var v in d)
            {
                peak = Mathf.Max(peak, Mathf.Abs(v));
                acc += (double)v * v;
            }

            // The 1e-9 keeps the RMS divide finite on an all-silent buffer.
            float rms = (float)Math.Sqrt(acc / d.Length) + 1e-9f;
            // The smaller gain wins. For the drum the target is -21+3 = -18 dB, about 0.126 RMS;
            // with a raw peak of 1.0 the cap gain is 0.5, and the RMS gain is used only when it is
            // below that.
            float g = Mathf.Min(PeakCap / peak, Mathf.Pow(10f, (rmsDb + LevelDb) / 20f) / rms);
            for (int i = 0; i < d.Length; i++) d[i] *= g;

            var ac = AudioClip.Create(name, d.Length, 1, Rate, false);
            ac.SetData(d, 0);
            return ac;
        }

        /// <summary>One RC pole per pass; looping clips run the filter across
        /// their own join on a second pass so the loop stays one unbroken wave
        /// (the filter state intentionally carries the wrap seam).</summary>
        static void LowPass(float[] d, float hz, int poles = 2, bool loop = false)
        {
            // One-pole coefficient for cutoff hz: at 3500 Hz, 1 - exp(-2π·3500/44100) ≈ 0.39, so
            // each sample moves 39 % of the way toward the input.
            float a = 1f - Mathf.Exp(-2f * Mathf.PI * hz / Rate);
            // Each pass is a complete one-pole filter restarting from y = 0, so poles = 2 cascades
            // two of them for a steeper roll-off.
            for (int pass = 0; pass < poles; pass++)
            {
                float y = 0;
                // A one-shot takes a single sweep that writes. A loop's first sweep only warms the
                // state over the whole buffer and its second writes, so sample 0 is filtered as if
                // it followed the last sample.
                for (int rep = 0; rep < (loop ? 2 : 1); rep++)
                    for (int i = 0; i < d.Length; i++)
                    {
                        y += (d[i] - y) * a;
                        if (rep == (loop ? 1 : 0)) d[i] = y;
                    }
            }
        }

        /// <summary>The drum gives every season loop its launch pad: a sine
        /// thump diving 130→48 Hz over 0.18 s with a 25 % noise click under a
        /// 1 ms attack — life at the downbeat, body on the floor.</summary>
        static void DrumInto(float[] d, int at, float gain, float pitch = 1f, bool loop = false)
        {
            float ph = 0;
            // The hit is 0.45 s (19845 samples) long and is cut off at the buffer end, or in a loop
            // wraps to its start. Writes add, so overlapping hits and other layers sum.
            int n = (int)(0.45 * Rate);
            for (int i = 0; i < n && (loop || at + i < d.Length); i++)
            {
                float t = i / (float)Rate;
                // Pitch scales the whole sweep; pitch 0.5 dives 65→24 Hz. After 0.18 s the
                // frequency holds at its low end.
                float f = Mathf.Lerp(130f, 48f, Mathf.Clamp01(t / 0.18f)) * pitch;
                // Phase is accumulated per sample rather than computed as f·t, so the changing
                // frequency never makes the waveform jump.
                ph += f / Rate;
                d[(at + i) % d.Length] += gain * (Mathf.Sin(ph * 2f * Mathf.PI) * Env(t, 0.002f, 0.16f) + Noise() * 0.25f * Env(t, 0.001f, 0.02f));
            }
        }

        /* ---------------- the cues ---------------- */

        /// <summary>The round's slam: the 130→48 Hz drum thump on its own, the
        /// one place the mix gets real weight.</summary>
        public static AudioClip Drum()
        {
            // The 0.5 s buffer holds the full 0.45 s hit.
            var d = Buf(0.5f);
            DrumInto(d, 0, 1f);
            return Clip("drum", d, -21f, 3500f);
        }

        /// <summary>Bow release-pop: a filtered whoosh whose filter opens from
        /// 5% to 40% — the sound of the string letting go.</summary>
        public static AudioClip Arrow()
        {
            var d = Buf(0.28f);
            float low = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Half-sine envelope, silent at both ends and peaking at 0.14 s.
                float env = Mathf.Sin(Mathf.PI * t / 0.28f);
                // One-pole low-pass on noise whose coefficient rises from 0.05 to 0.4, so the
                // whoosh brightens as it goes.
                low += (Noise() - low) * Mathf.Lerp(0.05f, 0.4f, t / 0.28f);
                d[i] = low * env;
            }
            return Clip("arrow", d, -26f, 4500f);
        }

        /// <summary>Melee contact: the thump diving 180→70 Hz with a 1 ms
        /// noise attack — the blow registering.</summary>
        public static AudioClip Hit()
        {
            var d = Buf(0.16f);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Linear sweep over the clip: at 0.08 s the thump is at 125 Hz.
                float f = Mathf.Lerp(180f, 70f, t / 0.16f);
                ph += f / Rate;
                d[i] = Mathf.Sin(ph * 2f * Mathf.PI) * Env(t, 0.001f, 0.05f) + Noise() * 0.5f * Env(t, 0.001f, 0.015f);
            }
            return Clip("hit", d, -24f, 4500f);
        }

        /// <summary>A defender's death: a descending triangle line plus a paper
        /// tear — small and distinct from the hit thump.</summary>
        public static AudioClip Death()
        {
            var d = Buf(0.3f);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float f = Mathf.Lerp(420f, 90f, t / 0.3f);
                ph += f / Rate;
                // Triangle at 0.7 gliding 420→90 Hz, with a short noise tear at 0.2 that is gone
                // in a few tens of milliseconds.
                d[i] = Tri(ph) * Env(t, 0.005f, 0.1f) * 0.7f + Noise() * 0.2f * Env(t, 0.001f, 0.04f);
            }
            return Clip("death", d, -23f, 3500f);
        }

        /// <summary>The boss's roar: a slow 58 Hz detuned saw pair with a ~5 Hz
        /// wobble, breath noise under it. <paramref name="pitch"/> shifts the
        /// WHOLE instrument from one anchor.</summary>
        public static AudioClip Roar(float pitch = 1f)
        {
            var d = Buf(1.4f);
            float p1 = 0, low = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // 31 rad/s is about 4.9 Hz of ±6 Hz wobble, and the whole pitch glides from 1.1×
                // to 0.8× across the clip; at pitch 1 it starts near 64 Hz.
                float f = (58f + 6f * Mathf.Sin(t * 31f)) * Mathf.Lerp(1.1f, 0.8f, t / 1.4f) * pitch;
                p1 += f / Rate;
                low += (Noise() - low) * 0.08f;
                // Ramps in over 0.15 s and out over the last 0.5 s; at t = 1.2 s the gain is 0.4.
                float e = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((1.4f - t) / 0.5f);
                // Scaling the phase by 1.01 puts the second saw 1 % higher, so the pair beats.
                d[i] = (Saw(p1) * 0.7f + Saw(p1 * 1.01f) * 0.5f + low * 1.2f) * e;
            }
            return Clip("roar", d, -22f, 2500f);
        }

        /// <summary>
        /// Thunder is a bright noise crack decaying in about 60 ms over a heavily smoothed rumble
        /// (coefficient 0.03). The rumble is boosted ×3, swells over 50 ms and fades over roughly
        /// 0.7 s.
        /// </summary>
        public static AudioClip Thunder()
        {
            var d = Buf(1.8f);
            float low = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                low += (Noise() - low) * 0.03f;
                d[i] = Noise() * Env(t, 0.001f, 0.06f) * 0.9f + low * 3f * Env(t, 0.05f, 0.7f);
            }
            return Clip("thunder", d, -21f, 3000f);
        }

        /// <summary>A hammer blow on a wall segment: the drum pitched down with
        /// a quick noise attack — heavier than a soldier's hit.</summary>
        public static AudioClip WallHit()
        {
            var d = Buf(0.35f);
            // Pitch 0.6 dives 78→29 Hz; the 0.35 s buffer cuts off the drum's 0.45 s tail.
            DrumInto(d, 0, 0.8f, 0.6f);
            for (int i = 0; i < d.Length; i++)
                d[i] += Noise() * 0.3f * Env(i / (float)Rate, 0.001f, 0.06f);
            return Clip("wallhit", d, -22f, 3000f);
        }

        /// <summary>The wall coming down: a filtered noise swell, splinter
        /// clicks through the middle and a low drum beneath it.</summary>
        public static AudioClip WallBreak()
        {
            var d = Buf(2.2f);
            float low = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Very slow smoothing (0.02) leaves only low rumble, which is why the swell is
                // scaled by 4.
                low += (Noise() - low) * 0.02f;
                // Swell of filtered noise.
                d[i] = low * 4f * Env(t, 0.02f, 0.9f);
                // Splinter clicks through the middle.
                if (i % 2400 == 0 && t < 1.6f)
                    for (int j = 0; j < 400 && i + j < d.Length; j++)
                        d[i + j] += Noise() * 0.4f * Env(j / (float)Rate, 0.0005f, 0.004f);
            }
            // The sub under it: the gate going.
            DrumInto(d, 0, 1.2f, 0.5f);
            return Clip("wallbreak", d, -22f, 3000f);
        }

        public static AudioClip Summon(int tier)
        {
            // Out-of-range tiers are clamped, so 0 plays as tier 1 and 9 as tier 7.
            tier = Mathf.Clamp(tier, 1, 7);
            int[] ladder = { 62, 65, 69, 72, 74, 77, 81, 84 }; // D4..C6: the climb
            int notes = 2 + tier / 2; // 2 to 5 notes as the tier climbs: more voices, one sound family
            float step = 0.09f;
            // Covers the last note's start plus 0.5 s, and 1.2 s more for the tier-7 burst: tier 7
            // gives 5·0.09 + 0.5 + 1.2 = 2.15 s.
            float[] d = Buf(notes * step + 0.5f + (tier >= 7 ? 1.2f : 0f));

            // Tier 1 plays 2 notes, tiers 2–3 play 3, tiers 4–5 play 4 and tiers 6–7 play 5.
            for (int n = 0; n < notes; n++)
            {
                // Higher tiers start higher on the ladder; tier 7 starts at index 2, so its five
                // notes are 69, 72, 74, 77 and 81.
                float f = Note(ladder[Mathf.Min(ladder.Length - 1, n + tier / 3)]);
                // Notes start 90 ms apart and each rings up to 0.6 s, so they overlap.
                int at = (int)(n * step * Rate);
                float ph = 0;
                for (int i = 0; at + i < d.Length && i < (int)(0.6 * Rate); i++)
                {
                    float t = i / (float)Rate;
                    ph += f / Rate;
                    // From tier 5 each note is thickened with a saw and a saw an octave down;
                    // lower tiers add only a soft second harmonic.
                    float v = Mathf.Sin(ph * 2f * Mathf.PI) + (tier >= 5 ? 0.35f * Saw(ph) + 0.25f * Saw(ph * 0.5f) : 0.2f * Mathf.Sin(ph * 4f * Mathf.PI));
                    // Decay lengthens with tier, from 0.20 s at tier 1 to 0.32 s at tier 7.
                    d[at + i] += v * Env(t, 0.004f, 0.18f + tier * 0.02f) * 0.5f;
                }
            }
            if (tier >= 5) DrumInto(d, 0, 0.9f); // the ground arrives on big calls
            if (tier >= 7)
            {
                // Same crack-over-rumble recipe as Thunder, but shorter and built in its own
                // buffer.
                var roar = Buf(1.4f);
                float low = 0;
                for (int i = 0; i < roar.Length; i++)
                {
                    low += (Noise() - low) * 0.03f;
                    roar[i] = Noise() * Env(i / (float)Rate, 0.001f, 0.05f) * 0.6f + low * 2.5f * Env(i / (float)Rate, 0.05f, 0.5f);
                }
                // Mixed in from 0.25 s; samples that would pass the end of d are dropped.
                int rat = (int)(0.25 * Rate);
                for (int i = 0; i < roar.Length && rat + i < d.Length; i++)
                    d[rat + i] += roar[i];
            }
            // The level target rises with tier, from -24.4 dB at tier 1 to -20.8 dB at tier 7
            // before LevelDb, and the tier goes into the clip name.
            return Clip("summon" + tier, d, -25f + tier * 0.6f, 4000f);
        }

        /// <summary>Season won: a rising arpeggio of detuned saws and a sine,
        /// the last note held, over two drum hits.</summary>
        public static AudioClip Fanfare()
        {
            int[] arp = { 62, 66, 69, 74 }; // D-F#-A-D: major arpeggio into the high D
            var d = Buf(1.6f);
            for (int n = 0; n < arp.Length; n++)
            {
                float f = Note(arp[n]);
                // Notes enter every 0.16 s; the last starts at 0.48 s and rings 1 s, ending at
                // 1.48 s inside the 1.6 s buffer.
                int at = (int)(n * 0.16f * Rate);
                float ph = 0;
                // Decay scales with length (dur·0.6): 0.15 s for passing notes and 0.6 s for the
                // held top note.
                float dur = n == arp.Length - 1 ? 1f : 0.25f;
                for (int i = 0; at + i < d.Length && i < (int)(dur * Rate); i++)
                {
                    float t = i / (float)Rate;
                    ph += f / Rate;
                    // The 1.005 phase ratio detunes the second saw by 0.5 %.
                    d[at + i] += (Saw(ph) * 0.5f + Saw(ph * 1.005f) * 0.4f +
                        Mathf.Sin(ph * 2f * Mathf.PI) * 0.4f) * Env(t, 0.02f, dur * 0.6f);
                }
            }
            DrumInto(d, 0, 0.7f);
            DrumInto(d, (int)(0.48 * Rate), 1f); // the hit under the resolution
            return Clip("fanfare", d, -23f, 2800f);
        }

        /// <summary>
        /// Two saws, the second at 1.5× the phase (a fifth above) and quieter. They are faded in
        /// over 0.2 s and out over the last 0.4 s.
        /// </summary>
        public static AudioClip Horn()
        {
            var d = Buf(1.3f);
            float ph = 0;
            float f = Note(50); // D3, an octave under the home note — season over is a lower blast
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                ph += f / Rate;
                d[i] = (Saw(ph) * 0.6f + Saw(ph * 1.5f) * 0.3f) * Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((1.3f - t) / 0.4f);
            }
            return Clip("horn", d, -24f, 2200f);
        }

        /* ---------------- music loops ---------------- */

        /// <summary>
        /// Four-bar loop per mood: 116 bpm for battle, 138 for wrath, 160 for
        /// peril. A kick on every beat, off-beat ticks outside battle, an extra
        /// tick in peril, and a triangle bass line on every half beat; outside
        /// battle a low saw drone runs under it all.
        /// </summary>
        public static AudioClip MusicLoop(HtgAudio.Music mood)
        {
            // Any mood other than Peril or Wrath plays at 116 bpm.
            float bpm = mood == HtgAudio.Music.Peril ? 160 : mood == HtgAudio.Music.Wrath ? 138 : 116;
            // Seconds per beat: 116 bpm gives about 0.517 s, so the four bars of four beats last
            // about 8.28 s.
            float beat = 60f / bpm;
            int bars = 4;
            float[] d = Buf(bars * 4 * beat);
            int[] bass = { 38, 38, 45, 41, 38, 38, 43, 40 }; // D D A F / D D G E

            // One step per half beat, 32 steps over four bars, and even steps fall on the beat.
            for (int b = bars * 8, i = 0; i < b; i++)
            {
                // Each step's start is computed from its index rather than summed, so rounding
                // never drifts across the loop.
                int at = (int)(i * beat / 2f * Rate);
                bool onBeat = (i % 2) == 0;
                // Steps 0, 8, 16 and 24 open a bar and hit at full gain; the other beats hit at
                // 0.65.
                if (onBeat) DrumInto(d, at, i % 8 == 0 ? 1f : 0.65f, loop: true);
                if (mood != HtgAudio.Music.Battle && !onBeat)
                    DrumInto(d, at, 0.45f, 1.3f, loop: true); // the off-beat drum says tss, not boom
                // Peril adds a higher tick a quarter beat after steps 3, 7, …, which is 1.75 and
                // 3.75 beats into each bar.
                if (mood == HtgAudio.Music.Peril && (i % 4) == 3)
                    DrumInto(d, at + (int)(beat / 4f * Rate), 0.5f, 1.6f, loop: true);

                // The eight-note line spans one bar of eight half beats and repeats every bar.
                // Peril lifts it two semitones, so MIDI 38 becomes 40.
                float f = Note(bass[i % bass.Length] + (mood == HtgAudio.Music.Peril ? 2 : 0));
                float ph = 0;
                // Each bass note lasts 90 % of a half beat, which leaves a short gap before the
                // next.
                for (int j = 0; j < (int)(beat / 2f * Rate * 0.9f) && at + j < d.Length; j++)
                {
                    float t = j / (float)Rate;
                    ph += f / Rate;
                    d[at + j] += Tri(ph) * 0.35f * Env(t, 0.005f, 0.25f);
                }
            }
            if (mood != HtgAudio.Music.Battle)
            {
                // A sustained low drone: a saw on D1.
                const int droneNote = 26;
                float ph2 = 0;
                for (int i = 0; i < d.Length; i++)
                {
                    // MIDI 26 is about 36.7 Hz; its phase runs continuously through the whole
                    // buffer.
                    ph2 += Note(droneNote) / Rate;
                    d[i] += Saw(ph2) * 0.08f;
                }
            }
            // loop: true makes Clip filter across the join and skip the edge fades. The target
            // level rises with intensity from -23 dB for battle to -21 dB for peril.
            return Clip("music-" + mood, d, mood == HtgAudio.Music.Peril ? -21f : mood == HtgAudio.Music.Wrath ? -22f : -23f, 2400f, loop: true);
        }
    }
}
