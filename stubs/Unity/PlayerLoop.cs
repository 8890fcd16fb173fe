// Stand-in for the Unity engine: the frame loop, time, logging, application paths and resources.
// PlayerLoop is the stand-in's own entry point: a host runs Initialize once, then Frame per frame,
// and Application.Quit when it ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static event Action BeforeUpdate, AfterUpdate;

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] of the assemblies, in load-type order.</summary>
        public static void Initialize(params Assembly[] assemblies)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            foreach (var type in order)
                foreach (var (m, _) in methods.Where(x => x.a.loadType == type)) m.Invoke(null, null);
        }

        /// <summary>Runs one frame: Start, Update, LateUpdate, then deferred destruction.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            BeforeUpdate?.Invoke();
            // FixedUpdate is never sent in this frame, unlike Unity's frame.
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && !b.Started) { b.Started = true; Send(b, "Start"); }
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && b.Started) Send(b, "Update");
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && b.Started) Send(b, "LateUpdate");
            AfterUpdate?.Invoke();
            Object[] dead; lock (DestroyQueue) { dead = DestroyQueue.ToArray(); DestroyQueue.Clear(); }
            foreach (var o in dead) o.DestroyNow();
        }

        /// <summary>Quits as the engine does: OnApplicationQuit to every live behaviour, then every object is destroyed.</summary>
        internal static void Quit()
        {
            foreach (var b in Behaviours()) Send(b, "OnApplicationQuit");
            Object[] all; lock (Object.Live) all = Object.Live.ToArray();
            foreach (var o in all) o.DestroyNow();
        }

        static List<MonoBehaviour> Behaviours()
        {
            Object[] all; lock (Object.Live) all = Object.Live.ToArray();
            return all.OfType<MonoBehaviour>().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
        }

        internal static void DestroyLater(Object o) { lock (DestroyQueue) if (!DestroyQueue.Contains(o)) DestroyQueue.Add(o); }

        internal static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Counts from the first use of Time, not from the start of the process as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTimeAsDouble += dt;
            // deltaTime is not capped here; Unity limits it by Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public sealed class Logger
    {
        public bool logEnabled { get; set; } = true;
        internal void Write(LogType type, object message)
        {
            if (!logEnabled) return;
            var w = type == LogType.Log ? Console.Out : Console.Error;
            w.WriteLine(type == LogType.Log ? message?.ToString() : type + ": " + message);
        }
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();
        /// <summary>A setting of the stand-in: a development build, so debug-only paths (a local server) are open.</summary>
        public static bool isDebugBuild { get; set; }
        public static void Log(object message) => unityLogger.Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped here; Unity passes it with the message to the console.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => unityLogger.Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => unityLogger.Write(LogType.Error, message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => unityLogger.Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => LogException(e);
    }

    public static class Application
    {
        static string _data;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// version and productName are fixed here; Unity reads them from the player settings.
        /// </summary>
        public static string version => "1.0";
        public static string productName => "Hold The Gate";
        /// <summary>A real folder: $UNITY_PERSISTENT_DATA, else a folder under the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_data != null) return _data;
                _data = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA");
                if (string.IsNullOrEmpty(_data))
                    _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "HoldTheGate");
                Directory.CreateDirectory(_data);
                return _data;
            }
            // Unity has no setter for this path; here it can be set, and the folder is created.
            set { _data = value; Directory.CreateDirectory(value); }
        }
        /// <summary>
        /// Sends OnApplicationQuit and destroys objects but leaves the process running; Unity's
        /// Quit ends the player.
        /// </summary>
        public static void Quit() => PlayerLoop.Quit();
    }

    /// <summary>Reads the Resources folders copied beside the assemblies; null where nothing is found.</summary>
    public static class Resources
    {
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path)), stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            foreach (var f in Directory.GetFiles(dir, stem + ".*").OrderBy(f => f, StringComparer.Ordinal))
                if (Read(f, typeof(T)) is T t) return t;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Read(f, typeof(T))).OfType<T>().ToArray();
        }

        /// <summary>
        /// Does nothing here; Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object o) { }

        static Object Read(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(file);
            Object o = null;
            if (type.IsAssignableFrom(typeof(TextAsset)) && (ext == ".txt" || ext == ".json" || ext == ".csv" || ext == ".bytes" || ext == ".xml"))
                o = new TextAsset(File.ReadAllBytes(file));
            else if (type.IsAssignableFrom(typeof(Texture2D)) && ext == ".png")
            {
                var t = new Texture2D(2, 2);
                if (t.LoadImage(File.ReadAllBytes(file))) o = t;
            }
            else if (type.IsAssignableFrom(typeof(AudioClip)) && ext == ".wav") o = AudioClip.FromWav(name, File.ReadAllBytes(file));
            else if ((type.IsAssignableFrom(typeof(UIElements.StyleSheet)) || type == typeof(UIElements.ThemeStyleSheet)) && (ext == ".uss" || ext == ".tss"))
                o = type == typeof(UIElements.ThemeStyleSheet) ? new UIElements.ThemeStyleSheet() : new UIElements.StyleSheet();
            else if (type.IsAssignableFrom(typeof(Font)) && (ext == ".ttf" || ext == ".otf")) o = new Font(file);
            if (o != null) o.name = name;
            return o;
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; }
        public string text => System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        public TextAsset() : this(new byte[0]) { }
        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) { }
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }
        public override string ToString() => text;
    }
}
