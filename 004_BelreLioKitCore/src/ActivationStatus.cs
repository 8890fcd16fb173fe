/*
 * Result states of an activation check; no behaviour is attached here.
 */
namespace BelreLio.Kit.Core
{
    public enum ActivationStatus { Pending, Ok, Expired, Unavailable, Error }
}
