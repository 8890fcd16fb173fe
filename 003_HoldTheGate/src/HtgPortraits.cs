/*
 * Maps a side and level to a portrait texture under Resources. Each texture is loaded the first
 * time it is asked for and reused after that. Make wraps the texture in a styled UI element.
 */
using BelreLio.Kit;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// The character portraits per side and level, loaded from Resources and cached.
    /// </summary>
    public static class HtgPortraits
    {
        //under Resources
        public const string Folder = "Game/Portraits/";

        private static readonly Texture2D[] Cache = new Texture2D[16];

        public static string Id(Side side, int level)
        {
            return (side == Side.Hades ? "hades-" : "olympus-") + Mathf.Clamp(level, 1, 7);
        }

        public static Texture2D Get(Side side, int level)
        {
            level = Mathf.Clamp(level, 1, 7);
            // Levels are clamped to 1-7 first, so Olympus uses slots 1-7 and Hades slots 9-15 of
            // the 16. For example, Hades at level 12 lands on slot 15.
            int i = (side == Side.Hades ? 8 : 0) + level;
            if (Cache[i] == null) Cache[i] = Resources.Load<Texture2D>(Folder + Id(side, level));
            return Cache[i];
        }

        /// <summary>
        /// An element with a side class on it and the portrait as its background.
        /// </summary>
        public static VisualElement Make(Side side, int level, string extraClass = null)
        {
            VisualElement e = KitText.E("htg-portrait htg-portrait--" + (side == Side.Hades ? "hades" : "olympus") + (extraClass != null ? " " + extraClass : ""));
            e.pickingMode = PickingMode.Ignore;
            Texture2D t = Get(side, level);
            // A failed load leaves the element with only its classes, and the null cache slot is
            // tried again on the next Get.
            if (t != null) e.style.backgroundImage = new StyleBackground(t);
            return e;
        }
    }
}
