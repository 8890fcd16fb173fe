/*
 * Keeps the relay key between runs in one file under FilePersistence: the key on the first line
 * and, on the second, whether it came from activation (and so needs Connect and a Disconnect on
 * Forget) or was typed in plainly.
 */
namespace BelreLio.Kit
{
    public static class KeyStore
    {
        public const string KeyFile = "key.txt";

        /// <summary>The stored key, or "" when none is saved.</summary>
        public static string Load() => Lines()[0];

        public static bool IsActivated() => Lines()[1] == "activated";

        public static void Save(string key, bool activated) =>
            FilePersistence.Write(KeyFile, (key ?? "").Trim() + "\n" + (activated ? "activated" : "plain"));

        public static void Clear() => FilePersistence.Delete(KeyFile);

        static string[] Lines()
        {
            var l = (FilePersistence.Read(KeyFile) ?? "").Split('\n');
            return new[] { l[0].Trim(), l.Length > 1 ? l[1].Trim() : "" };
        }
    }
}
