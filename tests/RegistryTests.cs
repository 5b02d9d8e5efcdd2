using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace TrapService.Tests
{
    /// <summary>
    /// Installer flags under New Installs reload the server's inventories.
    /// </summary>
    public class RegistryTests
    {
        private const string NEW_INSTALLS = @"Software\Intermec\SmartSystem\Server\New Installs";

        [Fact]
        public void RaisedFlagsReloadTheirInventoriesOnceAndAreReset()
        {
            using (Run run = new Run())
            {
                // Watchers of earlier runs wake on the start's save of the flags and end.
                Thread.Sleep(4000);
                RegistryKey newInstalls = Registry.LocalMachine.OpenSubKey(NEW_INSTALLS, true);
                newInstalls.SetValue("NewComponentInfoFile", "1");
                newInstalls.SetValue("NewDiagnostic", "yes");

                Assert.True(run.Logged("Diagnostic installed or uninstalled."));
                Assert.True(Run.Eventually(() => "0" == (string)flag("NewDiagnostic")));
                Thread.Sleep(4000);
                Assert.Equal(new object[] { 2, 1, 1, 2, "0", "0" }, new object[] {
                    Run.Stored("Inventories", "KnownDevices")["Count"], Run.Stored("Inventories", "KnownTools")["Count"],
                    Run.Stored("Inventories", "KnownDragItems")["Count"], Run.Stored("Inventories", "KnownDiagnostics")["Count"],
                    flag("NewComponentInfoFile"), flag("NewDiagnostic") });
            }
        }

        // A flag as the service left it, through a read-only key of its own: when the service
        // closes its writable key, Mono drops the test's equal one with it.
        private static object flag(string name)
        {
            using (RegistryKey newInstalls = Registry.LocalMachine.OpenSubKey(NEW_INSTALLS))
                return newInstalls.GetValue(name);
        }

        [Fact]
        public void WatchingAKeyThatDoesNotExistThrows()
        {
            Win32Exception error = Assert.Throws<Win32Exception>(() => new RegistryWatcher(RegistryWatcher.RegistryHive.HKEY_LOCAL_MACHINE,
                @"Software\Intermec\No Such Key", RegistryWatcher.NotifyFilterFlags.RegNotifyChangeLastSet, false));
            Assert.Equal(2, error.NativeErrorCode);
        }
    }
}
