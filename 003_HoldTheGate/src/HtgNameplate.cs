/*
 * Builds a fighter's name tag that ignores pointer input. The constructor turns the participant
 * level into a tier and tags the root with side and tier classes for the style sheets to key on.
 * It then adds an avatar, a name label and, at tier 4 only, a crest child. A bolt tag is always
 * tier 1, whatever the level. Rise tells placement code how far the tier 4 crest reaches above the
 * box.
 */
using BelreLio.Kit;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// Gift nameplate, styled on the participant ranks:
    /// tier 1 plain, 2 bronze, 3 big, 4 big with a crest.
    /// Additive parts are children of this root, so the queued entrance for the whole thing still works on it.
    /// </summary>
    public sealed class HtgNameplate : VisualElement
    {
        //thresholds
        public const int Tiers = 4;
        public const float CrestRise = 14f;

        public readonly Side Side;
        public readonly int Tier;
        public readonly AvatarView Avatar;
        public readonly Label Name;

        public HtgNameplate(Side side, int level, bool bolt = false)
        {
            Side = side;
            // A bolt tag skips TierOf entirely, so it never takes the big or crest styling even at
            // a high level.
            Tier = bolt ? 1 : TierOf(level);
            AddToClassList("htg-tag");
            AddToClassList(side == Side.Hades ? "htg-tag--hades" : "htg-tag--olympus");
            AddToClassList("htg-tag--t" + Tier);
            if (Tier >= 3) AddToClassList("htg-tag--big");
            if (bolt) AddToClassList("htg-tag--bolt");
            pickingMode = PickingMode.Ignore;

            Avatar = new AvatarView(false);
            Name = KitText.L("", "htg-tag__name");
            Add(Avatar);
            Add(Name);
            if (Tier >= 4)
            {
                //single point up plus a little aura behind it
                VisualElement c = KitText.E("htg-tag__crest");
                c.pickingMode = PickingMode.Ignore;
                Add(c);
            }
        }

        /// <summary>
        /// Level into tier 1-4 (tier 2 = 3-4, tier 3 = 5-6, tier 4 = 7 and up).
        /// </summary>
        public static int TierOf(int level)
        {
            // Example: level 8 gives 4, level 6 gives 3, level 4 gives 2, and level 2 or lower
            // gives 1, zero and negative levels included.
            return !(level < 7) ? 4 : level < 5 ? level < 3 ? 1 : 2 : 3;
        }

        /// <summary>
        /// Height of this element's own box (what Place measures) over the fighter: crest and crown ride above the
        /// pill, so it stays clear of the figure.
        /// </summary>
        public float Rise => Tier >= Tiers ? CrestRise : 0f;
    }
}
