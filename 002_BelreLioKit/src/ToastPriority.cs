/*
 * Three priority levels with fixed integer values, ordered low to urgent.
 */
namespace BelreLio.Kit
{
    public enum ToastPriority
    {
        Low = 0,
        Normal = 1,
        Urgent = 2,
    }
}
