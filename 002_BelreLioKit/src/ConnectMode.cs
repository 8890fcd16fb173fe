/*
 * Declares three connect modes with fixed integer values 0 to 2.
 */
namespace BelreLio.Kit
{
    public enum ConnectMode
    {
        Activate = 0,
        Connect = 1,
        Advanced = 2,
    }
}
