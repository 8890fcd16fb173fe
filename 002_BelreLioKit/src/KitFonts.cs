/*
 * Builds runtime font assets from the Noto fonts in Resources. Latin regular and bold get Thai and
 * then emoji as fallbacks. Ensure runs once, on the first read of any public property, and uses
 * _settings as the built marker. Make returns null for a missing font or a failed build, and each
 * later step skips null assets. The resulting PanelTextSettings carries the same fallback list and
 * registers the emoji asset for emoji lookup; Definition wraps Main for UI Toolkit styles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UIElements;
using TF = UnityEngine.TextCore.Text;

namespace BelreLio.Kit
{
    // Font assets built from the bundled Noto fonts: Latin regular and bold,
    // Thai, and color emoji.
    public static class KitFonts
    {
        private const string Dir = "BelreLioKit/Fonts/";
        private static TF.FontAsset _main, _bold, _thai, _emoji;
        private static UnityEngine.UIElements.PanelTextSettings _settings;

        public static TF.FontAsset Main { get { Ensure(); return _main; } }
        public static TF.FontAsset Thai { get { Ensure(); return _thai; } }
        public static TF.FontAsset Emoji { get { Ensure(); return _emoji; } }

        public static UnityEngine.UIElements.PanelTextSettings TextSettings
        { get { Ensure(); return _settings; } }

        /// <summary>
        /// Returns default, which is no font, when the regular asset could not be built.
        /// </summary>
        public static FontDefinition Definition
        { get { return Main != null ? FontDefinition.FromSDFFont(Main) : default; } }

        private static void Ensure()
        {
            // Missing fonts are not retried: _settings is created even when every Make call
            // returned null.
            if (_settings != null) return;
            _main = Make("NotoSans-Regular", GlyphRenderMode.SDFAA);
            _bold = Make("NotoSans-Bold", GlyphRenderMode.SDFAA);
            _thai = Make("NotoSansThai-Regular", GlyphRenderMode.SDFAA);
            _emoji = Make("NotoColorEmoji", GlyphRenderMode.COLOR);
            // Thai comes before emoji, so a glyph missing from Latin is looked up in Thai first.
            var fb = new List<TF.FontAsset>();
            if (_thai != null) fb.Add(_thai);
            if (_emoji != null) fb.Add(_emoji);
            if (_main != null)
            {
                // Each asset and the panel settings get separate copies of the fallback list.
                _main.fallbackFontAssetTable = new List<TF.FontAsset>(fb);
                if (_bold != null)
                {
                    _bold.fallbackFontAssetTable = new List<TF.FontAsset>(fb);
                    // The bold asset fills the 700 weight slot.
                    var wt = _main.fontWeightTable;
                    // Slot 7 is the 700 weight; the length check skips a table with fewer than
                    // eight entries.
                    if (wt != null && wt.Length > 7) wt[7].regularTypeface = _bold;
                }
            }
            _settings = ScriptableObject.CreateInstance<UnityEngine.UIElements.PanelTextSettings>();
            _settings.name = "BelreLioKit Text";
            _settings.fallbackFontAssets = new List<TF.FontAsset>(fb);
            if (_emoji != null) _settings.emojiFallbackTextAssets =
                new List<TF.TextAsset> { _emoji };
        }

        // Color assets are sampled at 64 points with 6px padding, SDF ones at
        // 72 points with 8px padding.
        private static TF.FontAsset Make(string file, GlyphRenderMode mode)
        {
            // Loads without an extension from a Resources folder, for example
            // "BelreLioKit/Fonts/NotoSans-Bold".
            var src = Resources.Load<Font>(Dir + file);
            if (src == null) { Debug.LogWarning("[BelreLioKit] font missing: " + file); return null; }
            // Both builds use a 1024x1024 dynamic atlas that gains glyphs as they are used; the
            // final true allows extra atlas textures when one fills.
            var asset = mode == GlyphRenderMode.COLOR
                ? TF.FontAsset.CreateFontAsset(src, 64, 6, GlyphRenderMode.COLOR,
                    1024, 1024, TF.AtlasPopulationMode.Dynamic, true)
                : TF.FontAsset.CreateFontAsset(src, 72, 8, mode,
                    1024, 1024, TF.AtlasPopulationMode.Dynamic, true);
            if (asset == null) { Debug.LogWarning("[BelreLioKit] could not build font asset: " + file); return null; }
            asset.name = file;
            return asset;
        }
    }
}
