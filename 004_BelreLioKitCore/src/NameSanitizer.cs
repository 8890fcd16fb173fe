/*
 * Strip filters the nickname one character at a time. If nothing usable is left it tries the
 * uniqueId, then falls back to "?". The result is capped at max text elements, with an ellipsis
 * added when text was cut.
 */
using System.Globalization;
using System.Text;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// Makes a viewer nickname safe to print on a scoreboard. Nicknames are user input:
    /// strip control characters and invisible ones (RTL override, zero-width) so a hostile
    /// name can't rearrange the UI or vanish, collapse whitespace, and cap the length by
    /// text element so an emoji or combining mark is never split in half.
    /// </summary>
    public static class NameSanitizer
    {
        public static string Clean(string nickname, string uniqueId, int max = 18)
        {
            string s = Strip(nickname);
            if (s.Length == 0) s = Strip(uniqueId); // no usable nickname — fall back to the uniqueId
            if (s.Length == 0) return "?";
            var info = new StringInfo(s);
            // With max 18, a 20-element name keeps its first 18 elements plus "…", 19 elements in
            // all.
            return info.LengthInTextElements <= max ? s : info.SubstringByTextElements(0, max) + "…";
        }

        private static string Strip(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder(raw.Length);
            bool space = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Whitespace is held as a pending flag and written only before the next kept
                // character. Leading and trailing runs vanish, and any inner run becomes a single
                // space.
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0) space = true; continue; } // collapses newlines too
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Control) continue; // NUL, bell, escape…
                if (cat == UnicodeCategory.Format &&
                    !(c == '\u200D' && i > 0 && (char.IsLowSurrogate(raw[i - 1]) || raw[i - 1] == '\uFE0F') && i + 1 < raw.Length
                      && (char.IsHighSurrogate(raw[i + 1]) || CharUnicodeInfo.GetUnicodeCategory(raw[i + 1]) == UnicodeCategory.OtherSymbol)))
                    continue; // RTL override / zero-width — but keep the ZWJ that joins emoji
                if (space) { sb.Append(' '); space = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
