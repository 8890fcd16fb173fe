/*
 * Holds the frame colours and lazily builds one vertical stone gradient texture, which StoneOn
 * sets as an element's background.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// The game's frame palette: bronze frames and plates, dark stone behind the words.
    /// </summary>
    public static class HtgTheme
    {
        public static readonly Color Bronze = new Color32(0xC9, 0x95, 0x3B, 0xFF);

        /// <summary>
        /// Stone gradient, top and bottom.
        /// </summary>
        public static readonly Color StoneTop = new Color32(0x2B, 0x24, 0x20, 0xFF);
        public static readonly Color StoneBottom = new Color32(0x17, 0x12, 0x0F, 0xFF);

        /// <summary>
        /// Completion glow per side.
        /// </summary>
        public static readonly Color OlympusGlow = new Color32(0xFF, 0xD3, 0x4D, 0xFF);
        public static readonly Color HadesGlow = new Color32(0xA4, 0x6B, 0xFF, 0xFF);

        public static Color Glow(Side s)
        {
            // Any side other than Hades gets the Olympus glow.
            return s == Side.Hades ? HadesGlow : OlympusGlow;
        }

        /// <summary>
        /// Opacity of the stone panel.
        /// </summary>
        public const float StoneAlpha = 0.9f;

        private static Texture2D _stone;

        public static Texture2D Stone
        {
            get
            {
                // The texture is cached in a static field. Unity's null check also rebuilds it if
                // the object was destroyed.
                if (_stone != null) return _stone;
                _stone = new Texture2D(1, 64, TextureFormat.RGBA32, false) { name = "htg-stone" };
                _stone.wrapMode = TextureWrapMode.Clamp;
                _stone.filterMode = FilterMode.Bilinear;
                _stone.hideFlags = HideFlags.DontSave;
                Color[] cols = new Color[64];
                for (int i = 0; i < 64; i++)
                {
                    // Row 0 is the bottom of a Unity texture, so colour runs from StoneBottom at
                    // row 0 to StoneTop at row 63, each row with alpha 0.9.
                    Color c = Color.Lerp(StoneBottom, StoneTop, i / 63f);
                    c.a = StoneAlpha;
                    cols[i] = c;
                }
                _stone.SetPixels(cols);
                // No mipmaps are built, and the CPU copy is released after upload, so the pixels
                // can't be read back.
                _stone.Apply(false, true);
                return _stone;
            }
        }

        /// <summary>
        /// Paints a stone panel behind an element, clearing its flat colour.
        /// </summary>
        public static void StoneOn(VisualElement e)
        {
            if (e == null) return;
            e.style.backgroundImage = new StyleBackground(Stone);
            // Clearing the flat colour lets the partly transparent stone show what lies behind it
            // instead of a solid fill.
            e.style.backgroundColor = new StyleColor(Color.clear);
        }
    }
}
