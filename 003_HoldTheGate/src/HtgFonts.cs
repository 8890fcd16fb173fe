/*
 * Loads the display and body fonts, and their SDF font assets, from Resources by path each time a
 * property is read. Install puts KitFonts.Main at the front of the shared fallback list, then sets
 * a root element's font to the body asset. Resolves calls Install first so that fallback is
 * registered before it checks a code point.
 */
using BelreLio.Kit;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    // 표시 폰트 단일 소스. HTG 전 HUD/화면 라벨 = 이 폰트에서 파생.
    // 폰트는 Resources에서 로드한다. 부팅 폴백 = KitFonts.Main 첫 폴백 prepend.
    public static class HtgFonts
    {
        // Resources 로드 경로 (확장자 제외, "Resources/" 루트 기준).
        public const string DisplayPath = "Game/Fonts/CormorantSC-Bold";              // display — Cormorant SC (화면 헤더)
        public const string BodyPath = "Game/Fonts/EBGaramond";                        // classic body — UI 라벨 Latin/숫자
        public const string DisplayAssetPath = "Game/Fonts/CormorantSC-Bold SDF";      // display — Cormorant SC (화면 헤더)
        public const string BodyAssetPath = "Game/Fonts/EBGaramond SDF";               // classic body — UI 라벨 Latin/숫자

        /// <summary>
        /// Each read calls Resources.Load again, and gives null if nothing exists at the path.
        /// </summary>
        public static Font Display => Resources.Load<Font>(DisplayPath);
        public static Font Body => Resources.Load<Font>(BodyPath);

        /// <summary>display 폰트의 SDF FontAsset.</summary>
        public static FontAsset DisplayAsset => Resources.Load<FontAsset>(DisplayAssetPath);

        /// <summary>classic body 폰트의 SDF FontAsset.</summary>
        public static FontAsset BodyAsset => Resources.Load<FontAsset>(BodyAssetPath);

        /// <summary>
        /// KitFonts.Main을 KitFonts.TextSettings.fallbackFontAssets 첫 자리에 prepend.
        /// 반복 호출 안전(중복 가드).
        /// root가 있으면 UI Toolkit FontDefinition을 classic-body로 고정한다.
        /// </summary>
        public static void Install(VisualElement root)
        {
            var fallbacks = KitFonts.TextSettings.fallbackFontAssets;
            // The Contains guard makes repeated calls insert Main only once. Inserting at index 0
            // puts Main ahead of any existing fallbacks.
            if (KitFonts.Main != null && !fallbacks.Contains(KitFonts.Main))
                fallbacks.Insert(0, KitFonts.Main);

            // A null root registers the fallback only, which is how Resolves uses this method.
            if (root == null) return;
            var bodyAsset = BodyAsset;
            if (bodyAsset == null)
            {
                Debug.LogWarning($"[HoldTheGate] classic body font asset missing: {BodyAssetPath}");
                return;
            }
            root.style.unityFontDefinition = FontDefinition.FromSDFFont(bodyAsset);
        }

        // 글리프 해상 검증: 코드포인트가 선택한 FontAsset 또는
        // Kit fallback 중 하나에서 해상되는가.
        public static bool Resolves(int codePoint, bool display)
        {
            // Registering first means the fallback scan below includes KitFonts.Main.
            Install(null); // 폴백 등록 보장
            var asset = display ? DisplayAsset : BodyAsset;
            if (asset != null &&
                asset.HasCharacter((uint)codePoint, searchFallbacks: true, tryAddCharacter: true))
                return true;

            // This scan still runs when the chosen asset is null, so a missing asset falls back to
            // the Kit fonts alone.
            foreach (var fb in KitFonts.TextSettings.fallbackFontAssets)
            {
                if (fb != null && fb.HasCharacter((uint)codePoint, true, true))
                    return true;
            }
            return false;
        }
    }
}
