/*
 * Sets the game going once the engine has loaded: the main camera, the kit host with the kit
 * components it expects beside it and the game's settings provider, then the game object put
 * together by HtgGame.Assemble.
 */
using BelreLio.Kit;
using UnityEngine;

namespace HoldTheGate
{
    public static class HtgStart
    {
        public const string GameId = "hold-the-gate";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Start()
        {
            if (KitHost.I != null) return;
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();

            // Built inactive, so every component is in place before the host's Awake reads the
            // settings providers beside it.
            var kit = new GameObject("BelreLioKit");
            kit.SetActive(false);
            var host = kit.AddComponent<KitHost>();
            host.gameId = GameId;
            host.gameLangPath = "Game/Lang";
            kit.AddComponent<HtgSettings>();
            kit.AddComponent<KitUi>();
            kit.AddComponent<FxDirector>();
            kit.AddComponent<QualityManager>();
            kit.AddComponent<PostFx>();
            kit.SetActive(true);

            HtgGame.Assemble(new GameObject("Hold The Gate"));
        }
    }
}
