// Stand-in for the Unity engine: render pipeline, post-processing volumes, playables, animation,
// scenes and profiler markers. They hold what is set and draw or play nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16 }

    public struct ScriptableRenderContext { }
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>No render pipeline runs here.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        /// <summary>
        /// Raises both events once with a default context and a null camera; Unity raises them for
        /// each camera it renders.
        /// </summary>
        internal static void Touch() { beginCameraRendering?.Invoke(default, null); endCameraRendering?.Invoke(default, null); }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public VolumeParameter() { }
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T v) { overrideState = true; value = v; }
    }
    /// <summary>
    /// No range is kept here; URP's ClampedFloatParameter clamps its value between a minimum and a
    /// maximum given at construction.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { }
    /// <summary>
    /// No lower bound is enforced here, unlike URP's MinFloatParameter.
    /// </summary>
    public class MinFloatParameter : VolumeParameter<float> { }
    public class FloatParameter : VolumeParameter<float> { }
    public class ColorParameter : VolumeParameter<Color> { }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        internal void SetAllOverrides(bool state)
        {
            foreach (var p in GetType().GetProperties().Select(p => p.GetValue(this)).Where(v => v != null && v.GetType().GetProperty("overrideState") != null))
                p.GetType().GetProperty("overrideState").SetValue(p, state);
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();
        /// <summary>
        /// A second component of the same type is added again here; Unity's VolumeProfile.Add
        /// throws in that case.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            c.SetAllOverrides(overrides);
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent => (component = components.OfType<T>().FirstOrDefault()) != null;
        public bool Has<T>() where T : VolumeComponent => components.OfType<T>().Any();
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>
        /// Returns the shared profile itself; Unity's Volume.profile makes an instance of the
        /// shared profile for this volume.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold { get; } = new MinFloatParameter();
        public MinFloatParameter intensity { get; } = new MinFloatParameter();
        public ClampedFloatParameter scatter { get; } = new ClampedFloatParameter();
    }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation { get; } = new ClampedFloatParameter();
        public FloatParameter postExposure { get; } = new FloatParameter();
        public ClampedFloatParameter contrast { get; } = new ClampedFloatParameter();
    }
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter();
        public ClampedFloatParameter smoothness { get; } = new ClampedFloatParameter();
        public ColorParameter color { get; } = new ColorParameter();
    }
    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode { get; } = new VolumeParameter<TonemappingMode>();
    }

    public class ScriptableRendererFeature : ScriptableObject { public bool isActive { get; private set; } = true; public void SetActive(bool active) => isActive = active; }
    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature { }
    public class ScriptableRendererData : ScriptableObject { public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>(); }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
        public int shadowCascadeCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float renderScale { get; set; } = 1f;
        public bool supportsHDR { get; set; } = true;
        public ScriptableRendererData[] rendererDataList { get; } = new ScriptableRendererData[0];
    }

    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingQuality antialiasingQuality { get; set; }
    }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal Graph G;
        internal sealed class Graph { public string Name; public bool Playing; public DirectorUpdateMode Mode; }
        public static PlayableGraph Create(string name) => new PlayableGraph { G = new Graph { Name = name } };
        public bool IsValid() => G != null;
        /// <summary>
        /// Clears only this copy of the graph, so other copies stay valid and no playables are
        /// destroyed; Unity's Destroy invalidates the graph and its playables for every handle.
        /// </summary>
        public void Destroy() => G = null;
        public void Play() { if (G != null) G.Playing = true; }
        public void Stop() { if (G != null) G.Playing = false; }
        public bool IsPlaying() => G != null && G.Playing;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { if (G != null) G.Mode = mode; }
        public void Connect<TS, TD>(TS source, int sourcePort, TD dest, int destPort) where TS : struct, IPlayable where TD : struct, IPlayable => dest.Node.Inputs[destPort] = source.Node;
        public void Disconnect<T>(T input, int port) where T : struct, IPlayable { if (input.Node.Inputs.ContainsKey(port)) input.Node.Inputs.Remove(port); }
    }

    public interface IPlayable { PlayableNode Node { get; } }
    public sealed class PlayableNode
    {
        public bool Alive = true;
        public double Time, Speed = 1;
        public readonly Dictionary<int, PlayableNode> Inputs = new Dictionary<int, PlayableNode>();
        public readonly Dictionary<int, float> Weights = new Dictionary<int, float>();
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationMixerPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        /// <summary>
        /// The graph and inputCount are ignored here, and the node belongs to no graph.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { Node = new PlayableNode() };
        public bool IsValid() => Node != null && Node.Alive;
        public void SetInputWeight(int input, float weight) => Node.Weights[input] = weight;
        public float GetInputWeight(int input) => Node.Weights.TryGetValue(input, out var w) ? w : 0f;
    }

    public struct AnimationClipPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public AnimationClip Clip { get; private set; }
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { Node = new PlayableNode(), Clip = clip };
        public bool IsValid() => Node != null && Node.Alive;
        public void Destroy() { if (Node != null) Node.Alive = false; }
        public void SetSpeed(double speed) => Node.Speed = speed;
        public double GetSpeed() => Node.Speed;
        /// <summary>
        /// Time set here never advances; Unity moves clip time forward by speed as the graph plays.
        /// </summary>
        public void SetTime(double time) => Node.Time = time;
        public double GetTime() => Node.Time;
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        public Animator Target { get; private set; }
        internal PlayableNode Source;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { Target = target };
        public void SetSourcePlayable<T>(T playable) where T : struct, IPlayable => Source = playable.Node;
    }
}

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
    }
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 30f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; public bool isLoaded; }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        /// <summary>
        /// Always returns a scene named Main here, and sceneLoaded and sceneUnloaded are never
        /// raised.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Main", isLoaded = true };
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public void Begin() { }
        public void End() { }
        public struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
