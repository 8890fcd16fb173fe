/*
 * Plays a unit's animation clips by name through a PlayableGraph that it builds on enable and
 * destroys on disable. Clips come from a per-model cache filled from Resources. The mixer's input
 * 1 holds the current clip and input 0 the one fading out; Set moves current to outgoing, and
 * Update raises Blend until the old clip is removed. Loop sets the base state, Once plays a timed
 * one-shot that Update counts down before returning to the base, and death stops instead of
 * returning.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace HoldTheGate
{
    /// <summary>
    /// A unit's clips, played through a PlayableGraph: two clip players on a mixer that crossfades between them.
    /// A one-shot hands back to the base loop when it ends, except death, which is held on its last frame.
    /// </summary>
    public sealed class HtgAnim : MonoBehaviour
    {
        public const float FadeSeconds = 0.15f;
        /// <summary>The attack clip is sped up to fit this long, at 1 to 2.2 times its own speed.</summary>
        public const float SwingSeconds = 1.6f;
        /// <summary>Playback speed of the hit clip.</summary>
        public const float HitSpeed = 1.2f;
        /// <summary>Death falls fast and is then held.</summary>
        public const float DeadSpeed = 1.5f;
        public string Model;

        // Clips are loaded once per model and kept for the session.
        static readonly Dictionary<string, Dictionary<string, AnimationClip>> Library = new Dictionary<string, Dictionary<string, AnimationClip>>();

        /// <summary>Every clip of a model by name, cached per model.</summary>
        public static Dictionary<string, AnimationClip> Clips(string model)
        {
            if (Library.TryGetValue(model, out var loaded)) return loaded;
            loaded = new Dictionary<string, AnimationClip>();
            // Clips with the same name overwrite one another; the last one loaded stays.
            foreach (var clip in Resources.LoadAll<AnimationClip>("Game/Greek/Anim/" + model)) loaded[clip.name] = clip;
            // A model with no clips is cached as an empty dictionary, so it is not searched again.
            return Library[model] = loaded;
        }

        /// <summary><c>still</c> needs an attack or a walk clip to hold.</summary>
        public bool Has(string key)
        {
            var clips = _clips ?? (_clips = Clips(Model));
            return key == "still" ? clips.ContainsKey("attack") || clips.ContainsKey("walk") : clips.ContainsKey(key);
        }

        Dictionary<string, AnimationClip> _clips;
        PlayableGraph _graph;
        AnimationPlayableOutput _out;
        AnimationMixerPlayable _mixer;
        AnimationClipPlayable _cur, _prev;
        float _onceLeft;
        bool _holding;

        public float Blend { get; private set; } = 1;
        public string State { get; private set; } = "";
        string _base = "walk";

        /// <summary>Where the current clip is on the graph's own clock.</summary>
        public float ClipTime => _cur.IsValid() ? (float)_cur.GetTime() : 0f;
        /// <summary>How long the current one-shot runs, in seconds at its playback speed.</summary>
        public float ActionSeconds { get; private set; }

        void OnEnable()
        {
            _clips = Clips(Model);
            var animator = GetComponent<Animator>();
            if (animator == null) animator = gameObject.AddComponent<Animator>();
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            // The unit's transform is driven by the game, not by the clips.
            animator.applyRootMotion = false;
            _graph = PlayableGraph.Create("HtgAnim " + Model);
            // Game time, so the clips follow the time scale and stop when it is zero.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            _out = AnimationPlayableOutput.Create(_graph, "anim", animator);
            _out.SetSourcePlayable(_mixer);
            State = "";
            _holding = false;
            _onceLeft = 0;
            Blend = 1;
            Loop(_base);
            Blend = 1;   // No fade in from an empty pose.
            // Input 1 gets full weight at once, with nothing on input 0.
            _mixer.SetInputWeight(0, 0);
            _mixer.SetInputWeight(1, 1);
            _graph.Play();
        }

        void OnDisable()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        /// <summary>Sets the base loop that a one-shot hands back to, and plays it unless a one-shot or a held death is running.</summary>
        public void Loop(string key)
        {
            // An unknown key falls back to walk; with no walk clip either, nothing changes.
            if (!Has(key)) key = Has("walk") ? "walk" : null;
            if (key == null) return;
            _base = key;
            // The base is stored first, so a one-shot running now hands back to the new loop.
            if (_onceLeft > 0 || _holding || State == key) return;
            Set(key, 1);
        }

        /// <summary>Plays once and then hands back to the base loop. Death holds its last frame instead.</summary>
        public void Once(string key, float speed = 0)
        {
            if (_holding || !Has(key) || !_graph.IsValid()) return;
            // A running swing is never cut or restarted, except by death.
            if (State == "attack" && _onceLeft > 0 && key != "dead") return;
            // Without a given speed, attack is scaled to fit SwingSeconds: a 2.4 s clip plays at
            // 1.5 and lasts 1.6 s, a 1.2 s clip stays at 1, a 4.8 s clip is capped at 2.2 and
            // lasts about 2.18 s; hit plays at 1.2, dead at 1.5, anything else at 1.
            if (speed <= 0) speed = key == "attack" ? Mathf.Clamp(_clips[key].length / SwingSeconds, 1f, 2.2f) : key == "hit" ? HitSpeed : key == "dead" ? DeadSpeed : 1f;
            Set(key, speed);
            // For example, a 0.6 s hit clip at speed 1.2 runs 0.5 s.
            _onceLeft = ActionSeconds = _clips[key].length / Mathf.Max(.01f, speed);
            _holding = key == "dead";
        }

        void Set(string key, float speed)
        {
            // The neutral state holds the model still: speed zero on one of the clips, so the body keeps its first frame.
            var still = key == "still";
            if (still) speed = 0;
            // The still state uses the attack clip, or walk if there is no attack; a missing clip
            // leaves everything as it was.
            if (!_graph.IsValid() || !_clips.TryGetValue(still ? _clips.ContainsKey("attack") ? "attack" : "walk" : key, out var clip)) return;
            // An outgoing clip still fading is dropped, so only the two newest clips are in the
            // mixer.
            if (_prev.IsValid()) { _graph.Disconnect(_mixer, 0); _prev.Destroy(); }
            if (_cur.IsValid())
            {
                _graph.Disconnect(_mixer, 1);
                _prev = _cur;
                _graph.Connect(_prev, 0, _mixer, 0);
            }
            _cur = AnimationClipPlayable.Create(_graph, clip);
            _cur.SetSpeed(speed);
            _cur.SetApplyFootIK(false);
            if (still) _cur.SetTime(0);
            _graph.Connect(_cur, 0, _mixer, 1);
            // The fade starts from zero only when there is a clip to fade from.
            Blend = _prev.IsValid() ? 0 : 1;
            Weigh();
            State = key;
        }

        void Weigh()
        {
            // The outgoing clip fades to zero and is removed at the end of the fade.
            _mixer.SetInputWeight(0, _prev.IsValid() ? 1f - Blend : 0);
            _mixer.SetInputWeight(1, Blend);
        }

        void Update()
        {
            if (Blend < 1 && _graph.IsValid())
            {
                // Blend climbs from 0 to 1 over FadeSeconds of frame time.
                Blend = Mathf.Min(1f, Blend + Time.deltaTime / FadeSeconds);
                Weigh();
                if (Blend >= 1 && _prev.IsValid()) {_graph.Disconnect(_mixer, 0); _prev.Destroy();}
            }
            if (_onceLeft <= 0) return;
            _onceLeft -= Time.deltaTime;
            if (_onceLeft > 0) return;
            // Death stops at the clip's end and stays there; _onceLeft is now at or below zero, so
            // later frames skip this countdown.
            if (_holding) {_cur.SetSpeed(0); _cur.SetTime(_clips["dead"].length);}
            else Set(_base, 1);
        }
    }
}
