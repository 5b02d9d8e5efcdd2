/*
 * Devices joined as Device clients send asset messages by NOTIFY to SS_ASSET_GROUP, which the
 * queue hands to the group's members, the service among them. They send disconnect events by SET
 * IQE_DISCONNECT, which the queue raises to subscribers. The tests then read rows of the store's
 * Devices and Licenses tables and the log. Checks that depend on the service's own handling poll
 * with Run.Eventually or Run.Connected.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace TrapService.Tests
{
    /// <summary>
    /// What devices, the licence server and the queue report reaches the store.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void AssetMessageStoresTheDeviceConnected()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Report("DEV1", "CORE1");
                var row = Run.Stored("Devices", "DEV1CORE1");
                // UniqueId is compared as a string because the store turns the committed bytes
                // into ASCII text. QueueName and CoreName are the two parts that make up the key
                // DEV1CORE1.
                Assert.Equal(new object[] { "Printer", "PX", "PX4i", "HW1", "UID-DEV1", 1, "127.0.0.1", "DEV1", "CORE1" },
                    new[] { "Type", "Family", "Model", "HardwareConfiguration", "UniqueId", "State", "IPAddress", "QueueName", "CoreName" }
                        .Select(column => row[column]));
            }
        }

        [Fact]
        public void IncompleteAssetMessagesAndThoseOfConsolesAreNotStored()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            using (Device console = new Device("SS_CONSOLE", "CORE2"))
            using (Device configlet = new Device("SsConfiglet", "CORE2"))
            {
                device.Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset("DEV1", "CORE1", "IqCoreName"));
                device.Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset("DEV2", "CORE1", "Model"));
                console.Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset("DEV3", "CORE2"));
                configlet.Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset("DEV4", "CORE2"));
                device.Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset("DEV5", "CORE1"));

                // Callbacks run in order: once the last is stored, the others were handled.
                Assert.True(Run.Connected("DEV5CORE1"));
                // Exactly one row means none of DEV1 to DEV4 was stored: DEV1 and DEV2 for their
                // incomplete messages, DEV3 and DEV4 because SS_CONSOLE and SsConfiglet sent them.
                Assert.Equal(1, Run.Stored("Devices", "DEV5CORE1").Table.Rows.Count);
                Assert.True(run.Logged("Incompatible format of asset message: " + Run.Asset("DEV1", "CORE1", "IqCoreName")));
                Assert.True(run.Logged("Incompatible format of asset message: " + Run.Asset("DEV2", "CORE1", "Model")));
            }
        }

        [Fact]
        public void LicenceServerMessageStoresLicencesAndRemovesThoseMissing()
        {
            using (Run run = new Run())
            using (Device licenceServer = new Device("SS_LIC_MNGR", "LOCALHOST"))
            {
                licenceServer.Send("NOTIFY", "SS_ASSET_GROUP", licences("Tools", "Active", "5", "Users", "Active", "3"));
                Assert.True(Run.Eventually(() => Run.Stored("Licenses", "Users") != null));
                // Tools was sent with a total of 5, so licences gave 4 available. Maintenance
                // Active maps to status 3, and Hide False maps to false.
                Assert.Equal(new object[] { "Active", 5, 4, false, 3 },
                    new[] { "Maintenance", "Total", "Available", "Hidden", "Status" }.Select(c => Run.Stored("Licenses", "Tools")[c]));

                licenceServer.Send("NOTIFY", "SS_ASSET_GROUP", licences("Users", "Active", "3"));
                // The second message lists only Users, so Tools is removed as missing from the
                // current list while Users stays.
                Assert.True(Run.Eventually(() => Run.Stored("Licenses", "Tools") == null));
                Assert.NotNull(Run.Stored("Licenses", "Users"));
            }
        }

        [Fact]
        public void LicenceStatusFollowsMaintenanceAndABadQuantitySkipsTheLicence()
        {
            using (Run run = new Run())
            using (Device licenceServer = new Device("SS_LIC_MNGR", "LOCALHOST"))
            {
                licenceServer.Send("NOTIFY", "SS_ASSET_GROUP", licences("Expired", "EXPIRED", "1", "Expires", "Expires in 30 days", "1",
                    "Other", "Perpetual", "1", "Bad", "Active", "many", "Last", "active", "1"));
                Assert.True(Run.Eventually(() => Run.Stored("Licenses", "Last") != null));

                // Status follows maintenance: EXPIRED gives 1, Expires in 30 days gives 2,
                // Perpetual gives 0, and lowercase active gives the same 3 as Active. Last, sent
                // after Bad, is still stored.
                Assert.Equal(new object[] { 1, 2, 0, 3 },
                    new[] { "Expired", "Expires", "Other", "Last" }.Select(feature => Run.Stored("Licenses", feature)["Status"]));
                // A TotalQuantity of many is not a number, so that one licence is skipped and the
                // FormatException is logged.
                Assert.Null(Run.Stored("Licenses", "Bad"));
                Assert.True(run.Logged("Error parsing a license vault icon entry from the license server asset message: System.FormatException"));
            }
        }

        [Fact]
        public void DeviceLeavingTheQueueIsMarkedDisconnected()
        {
            using (Run run = new Run())
            using (Device device1 = new Device("DEV1", "CORE1"))
            using (Device device2 = new Device("DEV2", "CORE1"))
            {
                device1.Report("DEV1", "CORE1");
                device2.Report("DEV2", "CORE1");

                // Closing DEV1's connection makes the queue raise IQE_DISCONNECT with
                // 0,DEV1,CORE1,D. DEV2 still sits on CORE1, so no core-wide S event follows and
                // DEV2CORE1 stays connected.
                device1.Dispose();
                Assert.True(Run.Connected("DEV1CORE1", false));
                Assert.Equal(true, Run.Stored("Devices", "DEV2CORE1")["Connected"]);
            }
        }

        [Fact]
        public void CoreLeavingUnderTheRecordedMasterCoreMarksItsDevicesDisconnected()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                // The queue answers any SET of IQE_CORE_NAME with its own core name, so the
                // service records Run.MasterCore as its master before the S event below is matched
                // against it.
                Assert.True(run.Logged("IQE_CORE_NAME event received.  New core name: " + Run.MasterCore));
                device.Report("DEV1", "CORE1");

                // This is the form the queue raises when the last client of a core leaves: CORE1
                // under our master core, so all devices on CORE1 are marked disconnected.
                device.Send("SET", "IQE_DISCONNECT", "0,CORE1," + Run.MasterCore + ",S");
                Assert.True(Run.Connected("DEV1CORE1", false));
            }
        }

        [Fact]
        public void DisconnectEventsThatNameNoDeviceOfOurMasterChangeNothing()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Report("DEV1", "CORE1");
                device.Report("DEV2", "CORE2");

                // The first three events change nothing: *DEV1 is no stored device, x is not a
                // number and is logged, and OTHER is not our master. The fourth disconnects
                // DEV2CORE2. Because events are handled in order, waiting for it proves the others
                // were handled.
                device.Send("SET", "IQE_DISCONNECT", "0,*DEV1,CORE1,D");
                device.Send("SET", "IQE_DISCONNECT", "x,DEV1,CORE1,D");
                device.Send("SET", "IQE_DISCONNECT", "0,CORE1,OTHER,S");
                device.Send("SET", "IQE_DISCONNECT", "0,DEV2,CORE2,D");

                Assert.True(Run.Connected("DEV2CORE2", false));
                Assert.Equal(true, Run.Stored("Devices", "DEV1CORE1")["Connected"]);
                Assert.True(run.Logged("Error processing event string: x,DEV1,CORE1,D"));
            }
        }

        // The licence server's asset message with a VaultLicense a (name, maintenance, total
        // quantity); one fewer available than the total.
        private static string licences(params string[] licences)
        {
            StringBuilder xml = new StringBuilder("<Subsystem Name=\"SS_LIC_MNGR\"><Group Name=\"DataSetLicenseVault\">");
            for (int i = 0; i < licences.Length; i += 3)
            {
                int total;
                // Each triple is name, maintenance and total. Available is the total minus one, or
                // 0 when the total is not a number, so Tools, Active, 5 carries 5 total and 4
                // available.
                string available = int.TryParse(licences[i + 2], out total) ? (total - 1).ToString() : "0";
                xml.Append("<Group Name=\"VaultLicense\"><Field Name=\"ProductName\">" + licences[i] + "</Field><Field Name=\"Maintenance\">"
                    + licences[i + 1] + "</Field><Field Name=\"TotalQuantity\">" + licences[i + 2] + "</Field><Field Name=\"AvailableQuantity\">"
                    + available + "</Field><Field Name=\"Hide\">False</Field></Group>");
            }
            return xml + "</Group></Subsystem>";
        }
    }
}
