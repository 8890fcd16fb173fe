/*
 * Small UI Toolkit helpers: a text sanitizer, label and element factories that take
 * space-separated class lists, and display toggling through the inline style.
 */
using System.Text.RegularExpressions;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    public static class KitText
    {
        // Strips URLs and regional-indicator flag characters from display
        // text.
        private static readonly Regex Url = new Regex(
            @"(?i)\b(?:https?://|www\.)\S*|\b[\w-]+\.(?:com|net|org|vn|io|gg|me|ly|link|xyz|app)\b\S*",
            RegexOptions.Compiled);
        private static readonly Regex Flags = new Regex(@"\uD83C[\uDDE6-\uDDFF]", RegexOptions.Compiled);
        /// <summary>
        /// Null becomes "" and empty stays empty. URLs are removed before flag characters, and Trim
        /// only touches the ends, so "visit foo.com now" becomes "visit  now" with two spaces.
        /// </summary>
        public static string NoUrl(string s) =>
            string.IsNullOrEmpty(s) ? (s ?? "") : Flags.Replace(Url.Replace(s, ""), "").Trim();
        public static Label L(string text, string cls = null)
        {
            var l = new Label(NoUrl(text));
            if (cls != null) foreach (var c in cls.Split(' ')) l.AddToClassList(c);
            return l;
        }
        public static VisualElement E(string cls = null, string name = null)
        {
            var e = new VisualElement { name = name };
            if (cls != null) foreach (var c in cls.Split(' ')) e.AddToClassList(c);
            return e;
        }
        public static void Show(this VisualElement e, bool on)
        { if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; }
        /// <summary>
        /// Only this element is checked, not its ancestors. The inline check sees a Show(e, false)
        /// before resolvedStyle has updated.
        /// </summary>
        public static bool Shown(this VisualElement e)
        { return e != null && e.resolvedStyle.display != DisplayStyle.None
                           && e.style.display != DisplayStyle.None; }
    }
}
