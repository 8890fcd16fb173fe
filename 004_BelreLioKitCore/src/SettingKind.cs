/*
 * Kinds Normalize handles. Text and Key both fall to its plain-text branch.
 */
namespace BelreLio.Kit.Core
{
    public enum SettingKind { Bool, Int, Float, Choice, Text, Key, Color }
}
