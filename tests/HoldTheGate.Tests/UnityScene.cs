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

        /// <summary>Runs frames, as the engine would while waiting, until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> done, double seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                MainThread.Drain();
                PlayerLoop.Frame(1f / 60f);
                System.Threading.Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>Starts the game as the console example does.</summary>
        public static void StartGame()
        {
            Fresh();
            PlayerLoop.Initialize(typeof(KitHost).Assembly, typeof(HtgGame).Assembly);
            Frames(2);
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
