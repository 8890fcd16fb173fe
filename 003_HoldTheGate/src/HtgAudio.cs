/*
 * Turns batches of arena events into sounds and keeps one of three looping music tracks faded up
 * to suit the fight. While autoBind is set, Update follows HtgGame.I, subscribes OnEvents to its
 * Events and calls Refresh to pick Target; it then moves every track's volume toward the music
 * level for the target and toward zero for the rest. Play sends each event either to Sfx, a
 * rate-limited one-shot on the shared sfx source, or to a skill cast, whose layers Cast schedules
 * on pooled voices that Acquire hands out by priority. The per-kind timestamps in _last and the
 * two BurstBudget queues are shared by every sound path. Awake must build the sources before
 * Update runs, and Start supplies the settings host that Vol reads.
 */
using System;
using System.Collections.Generic;
using BelreLio.Kit;
using Unity.Profiling;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// The audio of the battle. A render-side MonoBehaviour: it reads Match and Arena and owns
    /// nothing the simulation sees. Music and sfx are separate tracks (music on looping
    /// AudioSources, sfx as one-shots and a pool of scheduled voices), so music volume is the
    /// live AudioSource.volume and sfx volume the one-shot gain.
    /// </summary>
    public sealed class HtgAudio : MonoBehaviour
    {
        /// <summary>
        /// None means no track is wanted, so Update fades every source to zero; only the other
        /// three get an AudioSource in Awake.
        /// </summary>
        public enum Music { None, Battle, Wrath, Peril }

        /// <summary>A citadel under this ratio puts the battle in its peril music.</summary>
        public const double PerilBelow = 0.25;

        /// <summary>Seconds of linear volume crossfade between two tracks.</summary>
        public const float Crossfade = 1.5f;

        /// <summary>Seconds for a fresh start to come in from silence.</summary>
        public const float IntroFade = 3f;

        /// <summary>Chatty one-shots allowed in any <see cref="BurstWindow"/>.</summary>
        public const int BurstMax = 8;

        /// <summary>Seconds of the sliding window the burst budgets count in.</summary>
        public const float BurstWindow = 0.25f;

        /// <summary>Small skill impacts allowed in any <see cref="BurstWindow"/>.</summary>
        public const int SkillSmallBurstMax = 3;

        /// <summary>
        /// When false, Update neither binds nor refreshes, and OnEvents ignores events, so callers
        /// drive Refresh and Play themselves.
        /// </summary>
        [Tooltip("Follow HtgGame.I by itself (tests call Refresh by hand).")]
        public bool autoBind = true;

        /// <summary>
        /// One looping source per track, built in Awake; Update fades them and SourceVolume reads
        /// them.
        /// </summary>
        private readonly Dictionary<Music, AudioSource> _music = new Dictionary<Music, AudioSource>();
        /// <summary>
        /// Last accepted start per rate-limit kind, in unscaled seconds, shared by Sfx and Gate.
        /// Summons and wrath counters both use "roar": a counter (gap 0) always passes and records
        /// its time, so a tier-5 summon 0.2 s later falls inside the 0.3 s gap and is dropped.
        /// </summary>
        private readonly Dictionary<string, float> _last = new Dictionary<string, float>();
        /// <summary>
        /// Grows lazily in Acquire up to Voices and never shrinks; entries are reused or stolen.
        /// </summary>
        private readonly List<Voice> _voices = new List<Voice>();
        /// <summary>
        /// Skill clips by resource name, null entries included.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _skillClips = new Dictionary<string, AudioClip>();
        private readonly System.Random _rng = new System.Random();

        /// <summary>Every started skill layer as "clip@delayMs", newest last.</summary>
        public readonly List<string> Started = new List<string>();

        private AudioSource _sfx;
        private AudioClip _arrow, _hit, _death, _roar, _roarHigh, _wallHit, _wallBreak, _fanfare, _horn;
        /// <summary>
        /// Set in Start; until then Vol returns full volume.
        /// </summary>
        private KitHost _host;

        private void OnEvents(IReadOnlyList<ArenaEvent> ev)
        {
            if (autoBind)
            {
                // The profiler marker covers the whole batch handled by Play.
                using (MkEv.Auto())
                    Play(ev);
            }
        }

        /// <summary>The track currently wanted (not necessarily at full volume yet).</summary>
        public Music Target { get; private set; } = Music.None;

        /// <summary>How many sounds were started (one per one-shot, one per skill cast).</summary>
        public int SfxStarted { get; private set; }

        /// <summary>The pitch jitter of the last skill cast.</summary>
        public float LastPitch { get; private set; } = 1f;

        /// <summary>The gain jitter of the last skill cast, in dB.</summary>
        public float LastGainDb { get; private set; }

        /// <summary>The mixer volume a track is actually at right now.</summary>
        public float SourceVolume(Music m)
        { return _music.TryGetValue(m, out var s) ? s.volume : 0f; }

        /// <summary>
        /// Which track the battle wants right now: peril if either citadel is that low, else
        /// wrath while wraths are up, else battle.
        /// </summary>
        public void Refresh(Match m, bool started)
        {
            // With Target None, Update fades all tracks to zero and then stops them.
            if (m == null || !started || m.Phase == MatchPhase.Over)
            { Target = Music.None; return; }
            if (m.Phase != MatchPhase.Playing) return; // other phases keep the last target
            var a = m.Arena;
            // Either side counts: an attacker citadel at ratio 0.2 gives Peril even while a wrath
            // is active, because peril is checked first.
            bool peril = a.CitadelOf(Side.Olympus).Ratio < PerilBelow
                         || a.CitadelOf(Side.Hades).Ratio < PerilBelow;
            Target = peril ? Music.Peril : m.WrathActive ? Music.Wrath : Music.Battle;
        }

        /// <summary>Master x the given slider; full volume while there are no settings.</summary>
        private float Vol(string key)
        {
            if (_host == null || _host.Settings == null) return 1f;
            // The settings are whole percents; master 80 and music 50 give 0.8 × 0.5 = 0.4.
            return _host.Settings.Get<int>("volMaster") / 100f * (_host.Settings.Get<int>(key) / 100f);
        }

        private void Update()
        {
            if (autoBind)
            {
                Bind();
                if (_game != null) Refresh(_game.Match, _game.Started);
            }
            // Retried every frame until an AudioListener exists.
            if (!_limiterOn) AttachLimiter();

            float vol = Vol("volMusic");
            float sum = 0f;
            // The summed volume of all tracks tells whether the music is fully silent.
            foreach (var kv in _music) sum += kv.Value.volume;
            // From silence the wanted track fades in slowly; once it is up, every later change crossfades.
            if (sum <= 0.001f && Target != Music.None)
                _intro = true;
            else if (_intro && _music.TryGetValue(Target, out var current) && current.volume >= vol - 0.001f)
                _intro = false;

            // The step is scaled by vol, so a full fade takes the same time at any slider level.
            // At vol 0.4, a 0.02 s frame and Crossfade 1.5, the step is 0.02 / 1.5 × 0.4 ≈ 0.0053,
            // so 0 to 0.4 takes 75 frames, or 1.5 s. The 0.01 floor keeps the step above zero.
            float step = Time.unscaledDeltaTime / (_intro ? IntroFade : Crossfade) * Mathf.Max(vol, 0.01f);
            foreach (var kv in _music)
            {
                float want = kv.Key == Target ? vol : 0f;
                var src = kv.Value;
                // The clamp to vol makes a lowered slider cut the tracks down at once instead of
                // fading.
                src.volume = Mathf.Min(Mathf.MoveTowards(src.volume, want, step), vol);
                // A source starts once it becomes audible and stops only when it is silent and not
                // wanted.
                if (src.volume > 0f && !src.isPlaying) src.Play();
                else if (src.volume <= 0f && src.isPlaying && want <= 0f) src.Stop();
            }
        }

        /// <summary>One sound per event, rate-limited per kind so volleys play as swells.</summary>
        public void Play(IReadOnlyList<ArenaEvent> events)
        {
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    // Arrows, hits, deaths and wall hits are the chatty kinds, so beyond their own
                    // gap they also share the _chatty burst budget.
                    case ArenaEventType.Attack: Sfx("arrow", _arrow, 0.08f, 0.5f); break;
                    case ArenaEventType.Hit: Sfx("hit", _hit, 0.07f, 0.35f); break;
                    case ArenaEventType.Died: Sfx("death", _death, 0.09f, 0.5f); break;
                    case ArenaEventType.CitadelHit: Sfx("wall", _wallHit, 0.35f, 0.6f); break;
                    case ArenaEventType.SkillWindup: SkillWindup(e); break;
                    case ArenaEventType.Skill: SkillImpact(e); break;
                    // Tiers 5 and 6 roar when they arrive; tier 7 does not.
                    case ArenaEventType.Spawned:
                        if (e.Level != 7 && e.Level >= 5) Sfx("roar", _roar, 0.3f, 0.8f);
                        break;
                    // The counter is the same roar at a higher pitch.
                    case ArenaEventType.WrathStarted: Sfx("roar", _roarHigh, 0f, 1f); break;
                    // A gap of zero means only the burst rules could drop these, and they are not
                    // chatty, so every such event plays.
                    case ArenaEventType.RoundStarted: Sfx("horn", _horn, 0f, 1f); break;
                    case ArenaEventType.CitadelDown: Sfx("break", _wallBreak, 0f, 1f); break;
                    case ArenaEventType.MatchEnded: Sfx("fanfare", _fanfare, 0f, 1f); break;
                }
            }
        }

        private AudioClip SkillClip(string name)
        {
            // Null is cached too, so a clip that never shipped costs one load, not one per cast.
            if (!_skillClips.TryGetValue(name, out var clip))
                _skillClips[name] = clip = Resources.Load<AudioClip>("Game/Audio/" + name);
            return clip;
        }

        /// <summary>The windup of a cast: not rate-limited.</summary>
        private void SkillWindup(ArenaEvent e)
        {
            var layers = SkillSound.Windup(e.Level, e.IsRecast);
            // An empty layer list starts nothing and leaves SfxStarted unchanged.
            if (layers.Count == 0) return;
            // Windups skip Gate entirely and take the middle voice priority.
            Cast(layers, PrioOf(e.Level, true));
        }

        /// <summary>The impact of a cast. Tier 7, tiers 5-6 and the small tiers each have their
        /// own gap; the small tiers also share a burst budget.</summary>
        private void SkillImpact(ArenaEvent e)
        {
            // An impact without a kind is dropped before it can use up any gap or budget.
            if (string.IsNullOrEmpty(e.Kind)) return;
            // Level 7 uses "skill7" with no gap, levels 5 and 6 use "skillbig" with 0.06 s, and
            // lower levels use "skillsmall" with 0.04 s plus the 3-per-0.25 s budget. Small
            // impacts at 0, 0.05 and 0.10 s pass, one at 0.15 s is refused, and one at 0.30 s
            // passes because the entry at 0 has aged out.
            if (!Gate(e.Level >= 7 ? "skill7" : e.Level >= 5 ? "skillbig" : "skillsmall",
                      e.Level >= 7 ? 0f : e.Level >= 5 ? 0.06f : 0.04f, e.Level < 5, _skillSmall))
                return;
            Cast(SkillSound.Impact(e.Kind, e.Level, e.IsRecast), PrioOf(e.Level, false));
        }

        /// <summary>Per kind rate limit, plus, for the chatty kinds, the shared burst budget.</summary>
        private bool Gate(string kind, float gap, bool chatty,
                          BurstBudget budget = null)
        {
            float now = Time.unscaledTime;
            // The gap is checked before the budget, and the time is recorded only after both pass,
            // so a budget refusal neither uses a budget slot nor restarts the gap.
            if (_last.TryGetValue(kind, out var when) && now - when < gap) return false;
            if (chatty && !(budget ?? _chatty).TryStart(now)) return false;
            _last[kind] = now;
            return true;
        }

        /// <summary>How many started voices are still sounding <paramref name="clip"/> at this
        /// instant.</summary>
        public int VoicesHolding(string clip)
        {
            double now = Time.unscaledTimeAsDouble;
            int n = 0;
            // Matches the layer's clip name, not the AudioClip, and counts voices that are
            // scheduled but have not started yet.
            foreach (var v in _voices)
                if (v.Clip == clip && v.EndAt > now) n++;
            return n;
        }

        private static int PrioOf(int level, bool windup)
        {
            // Small impacts (level below 5) rank 0, windups rank 1 and big impacts rank 2; Acquire
            // compares these numbers.
            if (!windup) return level < 5 ? VPrioSmall : VPrioBig;
            return VPrioWindup;
        }

        /// <summary>
        /// One skill cast. Each layer becomes one voice: its clip is scheduled at
        /// `dspTime + 0.01 + layer.delay` with the cast's shared pitch and gain jitter. All layers
        /// of a cast share a single SfxStarted bump. A layer that gets no voice is skipped.
        /// </summary>
        private void Cast(List<SkillSound.Layer> layers, int prio)
        {
            float vol = Vol("volSfx");
            // Returning before Jitter leaves LastPitch, LastGainDb and the random sequence
            // untouched.
            if (vol <= 0f) return; // muted: no voice, no bump
            SkillSound.Jitter(_rng, out float pitch, out float gain);
            LastPitch = pitch;
            // The gain is linear; 0.5 records as 20 × log10(0.5) ≈ -6.02 dB.
            LastGainDb = 20f * Mathf.Log10(gain);

            // The 0.01 s lead is added on both clocks, so StartAt on the unscaled clock matches
            // the DSP start given to PlayScheduled.
            double now = Time.unscaledTimeAsDouble;    // the same clock Time.unscaledTime runs on
            double t0 = AudioSettings.dspTime + 0.01;
            bool any = false;

            Voice anchor = null;
            double anchorEnd = 0;
            var followers = new List<Voice>();   // later layers of the anchor's clip

            for (int l = 0; l < layers.Count; l++)
            {
                var L = layers[l];
                var clip = SkillClip(L.Clip);
                if (clip == null) continue;            // missing asset: silence
                // Null here means the pool is full and nothing may be stolen, so only this layer
                // is skipped.
                var voice = Acquire(prio, now);
                if (voice == null) continue;
                float scaled = pitch * L.Pitch;
                // Stopping first cuts off whatever a reused or stolen voice was playing before its
                // clip is replaced.
                voice.Src.Stop();
                voice.Src.clip = clip;
                voice.Src.pitch = scaled;
                // Slider × layer gain × cast jitter, kept within 0 to 1.
                voice.Src.volume = Mathf.Clamp01(vol * L.Gain * gain);
                voice.Src.PlayScheduled(t0 + L.Delay);
                voice.Clip = L.Clip;
                voice.Prio = prio;
                // Clears protection left over from an earlier cast; it is set again below if this
                // cast needs it.
                voice.ProtectUntil = 0;
                voice.StartAt = now + 0.01 + L.Delay;
                // Pitch changes the playback length: a 2 s clip at pitch 1.25 ends 1.6 s after
                // StartAt. The 0.1 floor limits this to ten times the clip length.
                voice.EndAt = voice.StartAt + clip.length / Mathf.Max(0.1f, scaled);
                // Once the list holds more than 512 entries, the oldest 256 are dropped before
                // adding.
                if (Started.Count > 512) Started.RemoveRange(0, 256);
                // A layer delayed by 0.12 s is recorded with "@120".
                Started.Add(L.Clip + "@" + Mathf.RoundToInt(L.Delay * 1000));
                // The anchor is the first layer that actually got a voice, which need not be layer
                // 0 if an earlier clip was missing or got no voice.
                if (anchor == null) anchor = voice;
                else if (L.Clip == anchor.Clip && L.Delay > 0)
                {
                    // A delayed repeat of the first layer's clip: the first voice is kept from
                    // being stolen until the last repeat has started, and the repeats until the
                    // first has ended.
                    followers.Add(voice);
                    anchorEnd = Math.Max(anchorEnd, voice.StartAt);
                }
                any = true;
            }
            if (anchor != null && followers.Count > 0)
            {
                // With repeats of the anchor's clip at delays 0.1 and 0.2 s, the anchor is
                // protected until now + 0.01 + 0.2 + 0.02, and both repeats until the anchor's
                // EndAt.
                anchor.ProtectUntil = anchorEnd + 0.02;
                foreach (var f in followers) f.ProtectUntil = anchor.EndAt;
            }
            // A cast in which no layer got a voice leaves the count unchanged.
            if (any) SfxStarted++;                      // one per cast, not per clip
        }

        /// <summary>
        /// Reserve one of the sfx voices. A new slot is made while there are fewer than
        /// <see cref="Voices"/>; failing that the earliest finished one is reused; failing THAT,
        /// the lowest-priority, oldest unprotected voice of no higher priority is stolen, and only
        /// a big impact may take the oldest voice of all. Null means the caller skips.
        /// </summary>
        private Voice Acquire(int prio, double now)
        {
            if (_voices.Count < Voices)
            {
                // Each pooled voice is a 2D AudioSource added to this GameObject.
                var src = gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0;
                src.loop = false;
                var v = new Voice { Src = src };
                _voices.Add(v);
                return v;
            }
            // A voice that has ended is free whatever its priority: the earliest such one.
            Voice best = null;
            // EndAt equal to now counts as ended.
            foreach (var v in _voices)
                if (v.EndAt <= now && (best == null || v.EndAt < best.EndAt)) best = v;
            if (best != null) return best;

            Voice victim = null, oldest = null;
            foreach (var v in _voices)
            {
                // The fallback candidate is the lowest priority, then the earliest start, ignoring
                // protection and the caller's priority.
                if (oldest == null || v.Prio < oldest.Prio || (v.Prio == oldest.Prio && v.StartAt < oldest.StartAt))
                    oldest = v;
                // Never steal a stronger voice or one a cast still protects.
                if (v.Prio > prio || v.ProtectUntil > now) continue;
                // Same ordering as the fallback, but only among voices at or below the caller's
                // priority and not protected.
                if (victim == null || v.Prio < victim.Prio || (v.Prio == victim.Prio && v.StartAt < victim.StartAt))
                    victim = v;
            }
            // Only a big impact may take the fallback, even if it is protected. In a pool full of
            // protected windups, a small impact gets null, while a big impact takes the
            // earliest-started windup.
            return victim ?? (prio >= VPrioBig ? oldest : null);
        }

        /// <summary>The kinds that share the chatty burst budget.</summary>
        private static bool Chatty(string kind)
        {
            return kind == "arrow" || kind == "hit" || kind == "death" || kind == "wall";
        }

        /// <summary>Plays at most BurstMax chatty one-shots in any BurstWindow.</summary>
        private readonly BurstBudget _chatty = new BurstBudget(BurstMax, BurstWindow);
        /// <summary>
        /// The small skill impacts have their own budget, so a volley of arrows cannot use it up.
        /// </summary>
        private readonly BurstBudget _skillSmall = new BurstBudget(SkillSmallBurstMax, BurstWindow);

        private bool Budget(float now)
        {
            return _chatty.TryStart(now);
        }

        /// <summary>One one-shot on the sfx source, rate-limited by kind.</summary>
        private void Sfx(string kind, AudioClip clip, float gap, float gain)
        {
            float now = Time.unscaledTime;
            // Same order as Gate: the per-kind gap first, then the chatty budget, then the
            // timestamp.
            if (_last.TryGetValue(kind, out var when) && now - when < gap) return;
            if (Chatty(kind) && !Budget(now)) return;
            // The time is recorded even if nothing plays because the clip is null or the volume is
            // zero, so a silent attempt still uses up the gap; SfxStarted counts only sounds that
            // actually play.
            _last[kind] = now;
            float v = Vol("volSfx") * gain;
            if (v > 0 && clip != null)
            {
                _sfx.PlayOneShot(clip, v);
                SfxStarted++;
            }
        }
        private void Bind()
        {
            var duel = HtgGame.I;
            // Runs every frame, so an unchanged instance returns at once.
            if (duel == _game) return;
            // Unsubscribing from the old game before adopting the new one keeps events from
            // arriving twice.
            if (_game != null) _game.Events -= OnEvents;
            _game = duel;
            if (_game != null) _game.Events += OnEvents;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the game stops calling a destroyed component.
            if (_game != null) _game.Events -= OnEvents;
        }

        private static readonly ProfilerMarker MkEv =
            new ProfilerMarker("HtgAudio.Events");

        private void Awake()
        {
            // Tracks start silent and stopped; Update plays each one once its volume rises above
            // zero.
            foreach (var m in new[] { Music.Battle, Music.Wrath, Music.Peril })
            {
                var src = gameObject.AddComponent<AudioSource>();
                src.clip = Synth.MusicLoop(m);
                src.loop = true;
                src.playOnAwake = false;
                src.volume = 0;
                src.spatialBlend = 0;
                _music[m] = src;
            }
            _sfx = gameObject.AddComponent<AudioSource>();
            _sfx.playOnAwake = false;
            _sfx.spatialBlend = 0;
            _arrow = Synth.Arrow();
            _hit = Synth.Hit();
            _death = Synth.Death();
            _roar = Synth.Roar(1f);
            // The wrath counter roar is the same synth at pitch factor 1.3.
            _roarHigh = Synth.Roar(1.3f);
            // Preloads every skill clip so the first cast does not have to load them.
            foreach (var key in SkillSound.AllClipNames()) SkillClip(key); // warm the cache
            _wallHit = Synth.WallHit();
            _wallBreak = Synth.WallBreak();
            _fanfare = Synth.Fanfare();
            _horn = Synth.Horn();
        }

        private void Start()
        {
            _host = KitHost.I;
            AttachLimiter();

            // The summon sounds of tiers 1-7, filled only where empty.
            if (FxDirector.I != null)
            {
                // Indices 1 to 7 are tiers and index 0 is unused; an array shorter than 8 is
                // replaced, which drops its entries.
                if (FxDirector.I.tierSfx == null || FxDirector.I.tierSfx.Length < 8)
                    FxDirector.I.tierSfx = new AudioClip[8];
                for (int i = 1; i <= 7; i++)
                    if (FxDirector.I.tierSfx[i] == null) FxDirector.I.tierSfx[i] = Synth.Summon(i);
            }
        }

        /// <summary>Puts one MasterLimiter on the audio listener. Retried while no listener
        /// exists yet.</summary>
        private void AttachLimiter()
        {
            if (_limiterOn) return;
            var l = FindAnyObjectByType<AudioListener>();
            if (l == null) return;
            // An existing limiter is reused instead of adding a second one; _limiterOn then stops
            // the per-frame search.
            if (l.GetComponent<MasterLimiter>() == null) l.gameObject.AddComponent<MasterLimiter>();
            _limiterOn = true;
        }

        /// <summary>True while the wanted track is still fading in from silence over
        /// <see cref="IntroFade"/>; every other change crossfades in <see cref="Crossfade"/>.</summary>
        private bool _intro;

        /// <summary>Follow HtgGame. Arena comes and goes with the match.</summary>
        private HtgGame _game;

        private bool _limiterOn;
        /// <summary>
        /// Caps the skill voice pool; one-shots go through _sfx and do not count toward it.
        /// </summary>
        private const int Voices = 32;
        private const int VPrioSmall = 0, VPrioWindup = 1, VPrioBig = 2; // see Voice below

        /// <summary>
        /// Clip holds the layer's clip name; StartAt, EndAt and ProtectUntil are on the
        /// unscaled-time clock.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource Src;
            public string Clip;
            public int Prio;
            public double StartAt;
            public double EndAt;
            public double ProtectUntil;
        }

        /// <summary>At most a number of starts in a sliding window of seconds.</summary>
        public sealed class BurstBudget
        {
            private readonly int _max;
            private readonly float _window;
            /// <summary>
            /// Holds the times of accepted starts, oldest first.
            /// </summary>
            private readonly Queue<float> _q = new Queue<float>();

            public BurstBudget(int max, float window)
            {
                _max = max;
                _window = window;
            }

            public bool TryStart(float now)
            {
                while (_q.Count > 0 && now - _q.Peek() > _window) _q.Dequeue();
                // Refused starts are not queued, so they never extend the blocking.
                if (_q.Count >= _max) return false;
                _q.Enqueue(now);
                return true;
            }
        }
    }
}
