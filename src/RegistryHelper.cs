/*
 * Reads and writes the game's resolution and window mode as DWORD values under one key in the
 * current user's hive. The key is opened, and created if it is missing, on every call.
 * ResolutionNames is a fixed list of four size labels.
 */
using Microsoft.Win32;
namespace EvnoNo.Launcher
{
    internal static class RegistryHelper
    {
        private const string RegPath = @"Software\Webzen\Mu\Config";

        public static int GetResolutionIndex()
        {
            return ReadInt("Resolution", 2);
        }

        /// <summary>
        /// Writes the same index to both Resolution and ResolutionA, so the two values always stay
        /// equal.
        /// </summary>
        public static void SetResolutionIndex(int index)
        {
            WriteInt("Resolution", index);
            WriteInt("ResolutionA", index);
        }

        public static bool GetWindowMode()
        {
            // Only a stored 1 counts as window mode, and a missing value defaults to 1, so window
            // mode is on unless it is set otherwise.
            return ReadInt("WindowMode", 1) == 1;
        }

        public static void SetWindowMode(bool enabled)
        {
            WriteInt("WindowMode", enabled ? 1 : 0);
        }

        /// <summary>
        /// A DWORD value is returned as it is. A string such as "3" is parsed, and anything else
        /// falls back to defaultValue. Because of CreateSubKey, even a read creates the key when it
        /// is absent.
        /// </summary>
        private static int ReadInt(string name, int defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                object value = key.GetValue(name, defaultValue);

                if (value is int)
                {
                    return (int)value;
                }

                int parsed;

                if (int.TryParse(value != null ? value.ToString() : string.Empty, out parsed))
                {
                    return parsed;
                }

                return defaultValue;
            }
        }

        private static void WriteInt(string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        public static string[] ResolutionNames =
        {
            "640 x 480",
            "800 x 600",
            "1024 x 768",
            "1280 x 1024"
        };
    }
}
