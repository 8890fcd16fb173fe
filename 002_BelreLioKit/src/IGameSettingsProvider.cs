/*
 * Implementers add their entries to a SettingsSchema passed to Register.
 */
using BelreLio.Kit.Core;

namespace BelreLio.Kit
{
    public interface IGameSettingsProvider
    {
        void Register(SettingsSchema s);
    }
}
