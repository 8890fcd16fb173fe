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
    // The one source of display fonts: every HUD and screen label of the game derives from these.
    // Fonts load from Resources. Boot fallback: KitFonts.Main is prepended as the first fallback.
    public static class HtgFonts
    {
        // Resources load paths (no extension, relative to the "Resources/" root).
        public const string DisplayPath = "Game/Fonts/CormorantSC-Bold";              // display — Cormorant SC (screen headers)
        public const string BodyPath = "Game/Fonts/EBGaramond";                        // classic body — UI labels, Latin and digits
        public const string DisplayAssetPath = "Game/Fonts/CormorantSC-Bold SDF";      // display — Cormorant SC (screen headers)
        public const string BodyAssetPath = "Game/Fonts/EBGaramond SDF";               // classic body — UI labels, Latin and digits

        /// <summary>
        /// Each read calls Resources.Load again, and gives null if nothing exists at the path.
        /// </summary>
        public static Font Display => Resources.Load<Font>(DisplayPath);
        public static Font Body => Resources.Load<Font>(BodyPath);

        /// <summary>The SDF FontAsset of the display font.</summary>
        public static FontAsset DisplayAsset => Resources.Load<FontAsset>(DisplayAssetPath);

        /// <summary>The SDF FontAsset of the classic body font.</summary>
        public static FontAsset BodyAsset => Resources.Load<FontAsset>(BodyAssetPath);

        /// <summary>
        /// Prepends KitFonts.Main to KitFonts.TextSettings.fallbackFontAssets.
        /// Safe to call repeatedly (duplicate guard).
        /// With a root, pins its UI Toolkit FontDefinition to the classic body font.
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

        // Glyph check: does the code point resolve in the chosen FontAsset or
        // in one of the kit fallbacks?
        public static bool Resolves(int codePoint, bool display)
        {
            // Registering first means the fallback scan below includes KitFonts.Main.
            Install(null); // makes sure the fallback is registered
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
