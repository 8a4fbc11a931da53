/*
 * Checks that RegistryRepair.IsAdminInstall returns true when the AdminInstall DWORD under the
 * product key in HKEY_LOCAL_MACHINE is 1, and false when the key is absent or the value is 0.
 */
using Microsoft.Win32;
using Storm.RepairTool;
using Xunit;

namespace Storm.RepairTool.Tests
{
    public class RegistryRepairTests
    {
        private const string ProductKeyPath = @"Software\GlobalView\ExcelTools";

        [Fact]
        public void IsAdminInstallReadsAdminInstallValueUnderLocalMachine()
        {
            try
            {
                // Passing false lets the delete succeed when the key is already absent; writing
                // under LocalMachine needs administrator rights.
                Registry.LocalMachine.DeleteSubKeyTree(ProductKeyPath, false);
                Assert.False(RegistryRepair.IsAdminInstall());

                using (var key = Registry.LocalMachine.CreateSubKey(ProductKeyPath))
                {
                    key.SetValue("AdminInstall", 1, RegistryValueKind.DWord);
                }
                Assert.True(RegistryRepair.IsAdminInstall());

                using (var key = Registry.LocalMachine.CreateSubKey(ProductKeyPath))
                {
                    key.SetValue("AdminInstall", 0, RegistryValueKind.DWord);
                }
                Assert.False(RegistryRepair.IsAdminInstall());
            }
            finally
            {
                // Removes the key even when an assertion fails, so the machine is not left marked
                // as an admin install.
                Registry.LocalMachine.DeleteSubKeyTree(ProductKeyPath, false);
            }
        }
    }
}
