/*
 * Two immutable value types passed from game code to the host: a three-float position, and an
 * effect request whose constructor clamps tier to 1–7 and count to at least 1, and turns null
 * names into empty strings.
 */
namespace BelreLio.Kit.Core;


public readonly struct Vector3Like(float x, float y, float z)
{
    public readonly float X = x;
    public readonly float Y = y;
    public readonly float Z = z;
    public static readonly Vector3Like Zero = new(0, 0, 0);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// A host-neutral request to play an effect. Tier is clamped 1–7: the host maps it onto
/// however many places an effect can happen. <see cref="FxBudget"/> admits or drops it;
/// then the host chooses where.
/// </summary>
public readonly struct FxRequest(int tier, Vector3Like at, string viewerName, string giftName, int count = 1)
{
    public const int MaxTier = 7;
    /// <summary>
    /// The nested conditional clamps the tier: 0 becomes 1, 9 becomes 7.
    /// </summary>
    public readonly int Tier = tier < 1 ? 1 : tier > MaxTier ? MaxTier : tier;
    public readonly Vector3Like At = at;
    public readonly string ViewerName = viewerName ?? "";
    public readonly string GiftName = giftName ?? "";
    public readonly int Count = count < 1 ? 1 : count;
}
