// Stand-in for the Unity engine: TextCore font assets and the font engine. Fonts are kept by file;
// glyph lookup is not available here, so a font face never loads.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.TextCore.Text;

namespace UnityEngine.TextCore
{
    public struct FaceInfo { public float pointSize; public string familyName; }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165, COLOR = 69632, COLOR_HINTED = 69636 }
    public enum FontEngineError { Success = 0, Invalid_File_Path = 1, Invalid_File_Format = 2, Invalid_File_Structure = 3, Invalid_File = 4, Invalid_Face = 6 }
    public static class FontEngine
    {
        /// <summary>
        /// Always reports Invalid_Face, so no font face ever loads here, unlike Unity, where a
        /// readable font returns Success.
        /// </summary>
        public static FontEngineError LoadFontFace(Font font, int pointSize) => FontEngineError.Invalid_Face;
        public static bool TryGetGlyphIndex(uint unicode, out uint glyphIndex) { glyphIndex = 0; return false; }
    }
}

namespace UnityEngine.TextCore.Text
{
    using UnityEngine.TextCore.LowLevel;

    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public abstract class TextAsset : ScriptableObject { }
    public class FontWeightPair { public FontAsset regularTypeface; public FontAsset italicTypeface; }
    public class Character { public uint unicode; }

    public class FontAsset : TextAsset
    {
        public Dictionary<uint, Character> characterLookupTable { get; } = new Dictionary<uint, Character>();
        public FontWeightPair[] fontWeightTable { get; } = new FontWeightPair[10].Select(_ => new FontWeightPair()).ToArray();
        public Font sourceFontFile { get; private set; }
        public FaceInfo faceInfo { get; private set; }
        public List<FontAsset> fallbackFontAssetTable { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        /// <summary>
        /// tryAddCharacter never adds anything, so the lookup table stays as built, while Unity's
        /// dynamic font assets add missing characters from their source font.
        /// </summary>
        public bool HasCharacter(uint unicode, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characterLookupTable.ContainsKey(unicode) || (searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Any(f => f != null && f.HasCharacter(unicode, true, tryAddCharacter)));
        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode mode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true) =>
            font == null ? null : new FontAsset { sourceFontFile = font, faceInfo = new FaceInfo { pointSize = samplingPointSize }, atlasPopulationMode = mode };
    }

    public class TextSettings : ScriptableObject
    {
        public List<FontAsset> fallbackFontAssets { get; set; } = new List<FontAsset>();
    }
}
