using System.IO;
using System.Net.Sockets;
using Intermec.DeviceManagement.SmartSystem;
using Xunit;

namespace TrapService.Tests
{
    /// <summary>
    /// Console requests that the notifications server hands to the service reach devices.
    /// </summary>
    public class ConsoleRequestTests
    {
        [Fact]
        public void DiscoverReloadsDataFilesAndSignalsDiscovery()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Send("EVENT+", "SS_DISCOVER");
                Assert.Equal("OK", request("WRITE", "", "", "Discover"));

                // Before the discovery that follows the start 15 s on.
                string[] discovery = device.Receive(5);
                // A MSG frame is MSG, core, component, id, action, data, so index 5 holds the
                // event XML that the queue built from the service's SET of SS_DISCOVER to
                // SS_CONSOLE.
                Assert.Contains("<Field Name=\"SS_DISCOVER\">SS_CONSOLE</Field>", discovery[5]);
                // The start reloads each inventory once (count 1 in StartStopTests), so a count of
                // 2 shows that Discover reloaded the data files again.
                Assert.Equal(2, Run.Stored("Inventories", "KnownDragItems")["Count"]);
            }
        }

        [Fact]
        public void RefreshAsksTheStoredDeviceForItsAssetMessage()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Report("DEV1", "CORE1");

                // The service resolves DEV1CORE1 to client and core names through the store, so
                // the Report above is needed. An unknown destination is only logged, as the next
                // test shows.
                Assert.Equal("OK", request("WRITE", "DEV1CORE1", "", "Refresh"));
                string[] message = device.Receive();
                // The queue stamps each frame with its sender's core and name, so the service sent
                // this as SS_CONSOLE on the master core.
                Assert.Equal(new[] { "MSG", Run.MasterCore, "SS_CONSOLE" }, new[] { message[0], message[1], message[2] });
                Assert.Equal("Set", message[4]);
                Assert.Contains("<Field Name=\"ForceAssetMsg\">True</Field>", message[5]);
            }
        }

        [Fact]
        public void MessageReachesTheDeviceWithItsActionOrNotify()
        {
            using (Run run = new Run())
            using (Device device = new Device("DEV1", "CORE1"))
            {
                device.Report("DEV1", "CORE1");

                Assert.Equal("OK", request("WRITE", "DEV1CORE1", "", "<Subsystem Name=\"A\"/>"));
                string[] message = device.Receive();
                Assert.Equal(new[] { "Notify", "<Subsystem Name=\"A\"/>" }, new[] { message[4], message[5] });
                Assert.Equal("OK", request("WRITE", "DEV1CORE1", "Get", "<Subsystem Name=\"B\"/>"));
                message = device.Receive();
                Assert.Equal(new[] { "Get", "<Subsystem Name=\"B\"/>" }, new[] { message[4], message[5] });
            }
        }

        [Fact]
        public void MessagesForUnknownDevicesOrWithoutQueueAreNotSentAndLogged()
        {
            using (Run run = new Run())
            {
                // NOSUCHCORE9 was never stored, so no client name is found for it. The sink still
                // returns, so the answer is OK and the failure appears only in the log.
                Assert.Equal("OK", request("WRITE", "NOSUCHCORE9", "", "<Subsystem/>"));
                Assert.True(run.Logged("Cannot send <<Subsystem/>> because the destination client name could not be determined from NOSUCHCORE9"));

                run.StopQueue();
                Assert.True(Run.Eventually(delegate ()
                {
                    request("WRITE", "NOSUCHCORE9", "", "<Subsystem/>");
                    return run.Logged("Cannot process writeToIqueue, becaues we are not connected to IQueue", 1);
                }));
            }
        }

        [Fact]
        public void LogEventReachesTheQueuesLogger()
        {
            using (Run run = new Run())
            {
                Assert.Equal("OK", request("LOG", "73", "1001", "copyFiles", "42", "5", "a,b", "c"));
                // The notifications server splits a,b into two arguments, and the queue prints
                // them joined again with SS_CONSOLE as the sender. This shows the service relayed
                // the event over its own queue connection.
                Assert.True(run.QueuePrinted("logger: severity 73, message 1001, copyFiles line 42, return code 5, arguments [a,b], indexes [c] from SS_CONSOLE"));
            }
        }

        // One request to the notifications server; its answer.
        private static string request(params string[] fields)
        {
            // Each request uses a fresh connection. The newline and Flush let the server's
            // ReadLine return, and exactly one answer line is read back.
            using (TcpClient tcp = new TcpClient("127.0.0.1", 52242))
            {
                StreamWriter writer = new StreamWriter(tcp.GetStream());
                writer.Write(Frames.Join(fields) + "\n");
                writer.Flush();
                return new StreamReader(tcp.GetStream()).ReadLine();
            }
        }
    }
}
