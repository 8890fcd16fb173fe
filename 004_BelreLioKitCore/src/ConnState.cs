/*
 * Connection states, from idle through connected to failures such as a bad key or rate limiting.
 */
namespace BelreLio.Kit.Core
{
    public enum ConnState { Idle, Connecting, Connected, Offline, BadKey, NotOwned, Hidden, RateLimited }
}
