/*
 * Walks each sample string codepoint by codepoint, skips spaces, control characters and emoji
 * joiners, and asks Has whether the font can supply a glyph. Has looks in the asset's character
 * table, then the source font file, then its fallback assets depth-first. A set of visited assets
 * stops repeats and cycles. Missing characters are collected per language, and samples with no
 * gaps are left out, so an empty result means every sample can be drawn.
 */
using System.Collections.Generic;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;

namespace BelreLio.Kit.Gates
{
    // For each language sample, verify every codepoint can actually draw: a codepoint the font
    // can't render shows as an empty box (no exception, no log). Pure reporting.
    public static class GlyphCheck
    {
        public static readonly Dictionary<string, string> Samples = new()
        {
            ["vi"]    = "Người chơi Đỗ Quỳnh Hương tặng Hoa Hồng ×5 — Phe Đỏ thắng! ẮẰẲẴẶ ữựỳỹ",
            ["en"]    = "Team Blue wins! Top fan of the match: Jessica_99",
            ["id"]    = "Tim Merah menang! Penggemar teratas: Putri Ayu",
            ["th"]    = "ทีมแดงชนะ! แฟนอันดับ 1 ของแมตช์ สมชาย ใจดี",
            ["pt"]    = "Time Azul venceu! João Conceição enviou presentes",
            ["es"]    = "¡Ganó el equipo rojo! Señora Muñoz envió regalos",
            ["emoji"] = "🌹🎁💎❤🔥😂👑🚀🌸✨",
        };

        // Returns lang → missing-codepoints description for each sample with at least one gap.
        public static Dictionary<string, string> Missing(FontAsset main)
        {
            var miss = new Dictionary<string, string>();
            foreach (var (lang, text) in Samples)
            {
                var missing = new List<string>();
                for (var i = 0; i < text.Length; i++)
                {
                    // A surrogate pair is joined into one codepoint and i++ skips its low half, so
                    // each emoji in the emoji sample counts once rather than as two chars.
                    var cp = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i++) : text[i];
                    if (cp is ' ' or 0xFE0F or 0x200D or < 32) continue; // emoji modifiers aren't glyphs
                    // A fresh visited set per codepoint lets each codepoint search the whole
                    // fallback chain.
                    if (main == null || !Has(main, (uint)cp, new HashSet<FontAsset>()))
                        missing.Add(char.ConvertFromUtf32(cp));
                }
                // With no font, every sample is reported as "(no font)" whatever its content.
                if (main == null) miss[lang] = "(no font)";
                else if (missing.Count > 0) miss[lang] = string.Join(" ", System.Linq.Enumerable.Distinct(missing));
            }
            return miss;
        }

        static bool Has(FontAsset f, uint cp, HashSet<FontAsset> seen)
        {
            // seen.Add returns false for an asset already visited, which ends recursion on
            // fallback lists that point back at each other.
            if (f == null || !seen.Add(f)) return false;
            if (f.characterLookupTable != null && f.characterLookupTable.ContainsKey(cp)) return true;
            // Also ask the source font file directly via the font engine: if the codepoint has a
            // glyph there, it can be rendered at this size.
            if (f.sourceFontFile != null)
            {
                // Glyph index 0 is the font's missing-glyph slot, so it counts as absent.
                // LoadFontFace also changes the font engine's current face before the lookup.
                if (FontEngine.LoadFontFace(f.sourceFontFile, (int)f.faceInfo.pointSize) == FontEngineError.Success
                    && FontEngine.TryGetGlyphIndex(cp, out var idx) && idx != 0) return true;
            }
            // Fallbacks are searched depth-first in table order, and the first hit ends the
            // search.
            if (f.fallbackFontAssetTable != null)
                foreach (var fb in f.fallbackFontAssetTable)
                    if (Has(fb, cp, seen)) return true;
            return false;
        }
    }
}
