/*
 * Keeps each avatar tied to one viewer id at a time. Set records the id in _for and shows initials
 * at once, then asks the cache for the texture. The callback drops any result whose id is no
 * longer current, so a late load cannot overwrite a newer viewer's avatar.
 */
using BelreLio.Kit.Core;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    // Avatar circle with an initials placeholder: shown until (or unless)
    // the image lands.
    public sealed class AvatarView : VisualElement
    {
        public readonly Image Img;
        public readonly Label Initials;
        private string _for;

        public AvatarView(bool big = false)
        {
            AddToClassList("kit-avatar");
            if (big) AddToClassList("kit-avatar--big");
            Img = new Image { scaleMode = UnityEngine.ScaleMode.ScaleAndCrop };
            Img.AddToClassList("kit-avatar__img");
            Initials = KitText.L("", "kit-avatar__ini");
            Add(Img); Add(Initials);
            // Presses pass through to the element behind.
            pickingMode = PickingMode.Ignore;
        }

        public void Set(Viewer v, AvatarCache cache)
        {
            if (v == null) { _for = null; Img.image = null; Initials.text = ""; return; }
            // Skipped only when the same id already has an image; the same id with no image yet
            // requests again.
            if (_for == v.UserId && Img.image != null) return;   // unchanged: no reload
            _for = v.UserId;
            Img.image = null; KitText.Show(Initials, true);   // no earlier viewer's image while this one loads
            // Falls back to UniqueId when the display name is null.
            Initials.text = AvatarCache.Initials(v.Display ?? v.UniqueId);
            var id = v.UserId;
            cache.Get(v.UserId, v.AvatarUrl, tex =>
            {
                if (_for != id) return;
                Img.image = tex;
                // The initials stay visible when the cache hands back its placeholder texture.
                KitText.Show(Initials, cache.IsPlaceholder(tex));
            }, v.Display);
        }
    }
}
