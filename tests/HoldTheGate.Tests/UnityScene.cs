using System;
using System.IO;
using BelreLio.Kit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HoldTheGate.Tests
{
    /// <summary>
    /// Tests that use the engine stand-in share its static scene, so they run one at a time in the
    /// "Unity" collection; each begins with an empty scene and a fresh persistent data folder.
    /// </summary>
    [Xunit.CollectionDefinition("Unity", DisableParallelization = true)]
    public sealed class UnityCollection { }

    static class UnityScene
    {
        public static string Fresh()
        {
            foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (go.transform.parent == null) Object.Destroy(go);
            PlayerLoop.Frame(0f);
            var dir = Path.Combine(Path.GetTempPath(), "htg-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Application.persistentDataPath = dir;
            MainThread.Init();
            return dir;
        }

        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) PlayerLoop.Frame(dt); }
    }
}
