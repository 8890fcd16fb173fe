/*
 * Displays a gift picture in a fixed-size element that shows a tinted, rounded placeholder until a
 * texture arrives from a disk-backed cache shared by all icons. Set resets to the placeholder,
 * records which URL the element now waits for and asks the cache; the callback swaps in the
 * texture only if that URL is still current and the result is a real picture.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using BelreLio.Kit.Core;

namespace BelreLio.Kit
{
    /// <summary>
    /// A gift picture for runtime UIElements. All icons share one <see cref="AvatarCache"/>,
    /// so every gift picture is downloaded at most once. The gift can be handed over later
    /// via <see cref="Set(GiftInfo)"/>.
    /// </summary>
    public sealed class GiftIcon : VisualElement
    {
        public readonly Image Img;

        /// <summary>
        /// Created on first use, with files stored in a gift-icons folder under the persistent data
        /// path.
        /// </summary>
        private static AvatarCache _cache;

        /// <summary>Shared among every gift icon; one download per gift per session.</summary>
        public static AvatarCache Cache =>
            _cache ?? (_cache = new AvatarCache(Path.Combine(Application.persistentDataPath, "gift-icons")));

        /// <summary>True while only the placeholder is showing: no picture has been decoded.</summary>
        public bool ShowsPlaceholder => Img.image == null;

        public GiftIcon(float size = 40f)
        {
            AddToClassList("kit-gift-icon");
            // Width and height are fixed and shrinking is off, so the icon keeps its size inside
            // flex rows.
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;

            Img = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            Img.style.flexGrow = 1f;
            Add(Img);
            pickingMode = PickingMode.Ignore; // clicks reach the row underneath
            Placeholder();
        }

        /// <summary>Shows the gift, fetching its picture at most once for the whole process.</summary>
        public GiftIcon(GiftInfo gift, float size = 40f) : this(size) => Set(gift);

        /// <summary>Shows <paramref name="gift"/>'s picture, or a placeholder while it loads or when there is none.</summary>
        public void Set(GiftInfo gift) => Set(gift?.Img);

        /// <summary>Shows the picture at <paramref name="img"/>, or a placeholder while it loads or when there is none.</summary>
        public void Set(string img)
        {
            string url = GiftCatalog.DecodableUrl(img);
            _for = url; // a slow answer for a gift already replaced must not repaint this one
            Placeholder();
            // An empty result from DecodableUrl means there is nothing to load, so the placeholder
            // stays.
            if (url.Length == 0) return;

            // Entries are keyed by a gift: prefix plus the URL, so every icon asking for the same
            // URL shares one cache entry.
            Cache.Get("gift:" + url, url, tex =>
            {
                if (_for != url) return;
                if (tex == null || Cache.IsPlaceholder(tex)) return; // keep the placeholder
                Img.image = tex;
                // Removing the tint leaves only the texture, while the rounded corners set by
                // Placeholder remain.
                style.backgroundColor = StyleKeyword.None;
            }, null);
        }

        /// <summary>
        /// URL this icon currently expects; the cache callback compares against it to drop answers
        /// meant for an earlier gift.
        /// </summary>
        private string _for;

        private void Placeholder()
        {
            Img.image = null;
            // Translucent white at 0.12 alpha marks the empty slot until a picture replaces it.
            style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
            style.borderTopLeftRadius = style.borderTopRightRadius =
                style.borderBottomLeftRadius = style.borderBottomRightRadius = 6f;
        }
    }
}
