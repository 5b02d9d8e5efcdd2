/*
 * These tests cover start and stop of the service through Run and the host. On start it learns the
 * master core, reloads the four inventories, marks stored devices disconnected, joins the queue
 * and later raises discovery. Stop undoes this. A missing queue or a non-numeric timeout setting
 * shows up in the log.
 */
using IntermecNetworkInfoServer;
using System.Linq;
using Xunit;

namespace TrapService.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartReloadsInventoriesDisconnectsDevicesRegistersAndRequestsDiscovery()
        {
            // A device committed before the start is stored with Connected true, so a false value
            // after the start shows that the start disconnected every stored device.
            using (Run run = new Run(beforeStart: delegate ()
            {
                new NetworkDevice().CommitDeviceStatusByConcatenatedQueueName2("OLDCORE9", "Printer", "PX", "PX4i", new byte[] { 65 },
                    "HW1", 1, "", System.DateTime.Now, "<Subsystem/>", 3, null, null, null, null, null, null, null, "OLD", "CORE9", null);
            }))
            using (Device device = new Device("DEV1", "CORE1"))
            {
                // 0 is the RET code the queue returns for a frame it carried out.
                Assert.Equal("0", device.Send("EVENT+", "SS_DISCOVER"));
                Assert.True(run.Logged("IQE_CORE_NAME event received.  New core name: " + Run.MasterCore));
                foreach (string inventory in new[] { "KnownDevices", "KnownTools", "KnownDragItems", "KnownDiagnostics" })
                    Assert.Equal(1, Run.Stored("Inventories", inventory)["Count"]);
                Assert.Equal(false, Run.Stored("Devices", "OLDCORE9")["Connected"]);

                // Discovery follows the start by 15 s. The queue sends it as component IQueue on
                // its master core after the service's SET of SS_DISCOVER.
                string[] discovery = device.Receive(25);
                Assert.Equal(new[] { "MSG", Run.MasterCore, "IQueue" }, discovery.Take(3));
                Assert.Contains("<Field Name=\"SS_DISCOVER\">SS_CONSOLE</Field>", discovery[5]);
            }
        }

        [Fact]
        public void StopDisconnectsDevicesUnregistersAndLeavesTheQueue()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Report("DEV1", "CORE1");

                global::Host.Host.Stop(Run.ServiceName);
                Assert.True(Run.Connected("DEV1CORE1", false));
                Assert.True(run.Logged("Successfully unregistered for IQE_CORE_NAME event"));
                Assert.True(run.Logged("Successfully deregistered to group: SS_ASSET_GROUP"));
                Assert.True(run.Logged("Disconnected from IQueue succesfully."));
                Assert.True(run.QueuePrinted("disconnected: SS_CONSOLE"));
                // 2 is the queue's code for an ACTION with no client of that core and name, which
                // shows that SS_CONSOLE has left the queue.
                Assert.Equal("2", device.Send("ACTION", Run.MasterCore, "Notify", "SS_CONSOLE", "<Subsystem/>"));
            }
        }

        [Fact]
        public void WithoutQueueTheErrorIsLoggedAndTheHostStopsTheService()
        {
            // The first argument is the connection-timeout setting, as the abc test below shows; 1
            // shortens the attempt compared with the default of 10 seconds.
            using (Run run = new Run("1", withQueue: false))
            {
                Assert.True(run.Logged("Error connecting to IQueue: "));
                Assert.True(Run.Eventually(() => !global::Host.Host.IsRunning(Run.ServiceName)));
            }
        }

        [Fact]
        public void ConnectionTimeoutThatIsNoNumberIsLoggedAndTheDefaultUsed()
        {
            using (Run run = new Run("abc"))
            {
                Assert.True(run.Logged("Connection timeout value in registry is not a proper number: abc"));
                Assert.True(run.Logged("Connection will be attempted for 10 seconds."));
                Assert.True(run.Logged("Successfully connected to IQueue."));
            }
        }
    }
}
