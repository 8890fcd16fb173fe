// Stand-in for the Unity engine: audio clips hold their samples; sources keep what they play. No sound device.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>Reads 16-bit PCM WAV data.</summary>
        internal static AudioClip FromWav(string name, byte[] wav)
        {
            using var r = new BinaryReader(new MemoryStream(wav));
            if (wav.Length < 44 || new string(r.ReadChars(4)) != "RIFF") return null;
            r.ReadInt32(); r.ReadChars(4);
            int ch = 1, rate = 44100, bits = 16;
            while (r.BaseStream.Position + 8 <= wav.Length)
            {
                string id = new string(r.ReadChars(4)); int len = r.ReadInt32(); long next = r.BaseStream.Position + len;
                if (id == "fmt ") { r.ReadInt16(); ch = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); }
                else if (id == "data" && bits == 16)
                {
                    int n = len / 2; var s = new float[n];
                    for (int i = 0; i < n; i++) s[i] = r.ReadInt16() / 32768f;
                    var clip = Create(name, n / ch, ch, rate, false);
                    clip.SetData(s, 0);
                    return clip;
                }
                r.BaseStream.Position = next;
            }
            return null;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>The last clip played as a one-shot, and its gain.</summary>
        public AudioClip LastOneShot { get; private set; }
        public float LastOneShotVolume { get; private set; }
        /// <summary>
        /// Play only sets isPlaying when a clip is assigned and produces no sound, so isPlaying
        /// stays true until Stop or Pause, whereas in Unity it turns false once a non-looping clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        /// <summary>
        /// The scheduled time is ignored and playback starts at once, whereas Unity waits until the
        /// given DSP time.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        public void SetScheduledEndTime(double time) { }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// Only records the clip and gain for inspection; nothing plays.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { LastOneShot = c; LastOneShotVolume = volumeScale; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.unscaledTimeAsDouble;
        /// <summary>
        /// Fixed at 48000 here, whereas Unity reports the output device's actual rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }
}
