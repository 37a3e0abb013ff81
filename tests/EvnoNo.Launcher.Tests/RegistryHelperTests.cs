/*
 * Checks RegistryHelper against the current user's config key. With the key deleted it reports
 * resolution index 2 and window mode on. A resolution stored as the string "3" reads back as index
 * 3.
 */
using Microsoft.Win32;
using Xunit;

namespace EvnoNo.Launcher.Tests
{
    public class RegistryHelperTests
    {
        private const string ConfigKey = @"Software\Webzen\Mu\Config";

        [Fact]
        public void DefaultsHoldUntilAValueIsStoredAndStoredStringsParse()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);

            Assert.Equal(2, RegistryHelper.GetResolutionIndex());
            Assert.True(RegistryHelper.GetWindowMode());

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
            {
                key.SetValue("Resolution", "3", RegistryValueKind.String);
            }

            Assert.Equal(3, RegistryHelper.GetResolutionIndex());
        }
    }
}
