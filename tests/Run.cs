using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Intermec.DeviceManagement.SmartSystem;
using Microsoft.Win32;
using Xunit;

// The service keeps its event log in a static, and the runs share the registry and the ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrapService.Tests
{
    /// <summary>
    /// One run of the service as the program joins it: its Main under the host stand-in, with the
    /// queue stand-in running and the registry, event log and store in a temporary folder.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public const string ServiceName = "Intermec SmartSystems Trap Service";
        public const string MasterCore = "MASTER";
        public const int QueuePort = 52251;
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "trapservice-tests-" + Process.GetCurrentProcess().Id);
        private static readonly string eventLog = Path.Combine(Root, "eventlog", "SmartSystems (Intermec)");
        private readonly List<string> queueOutput = new List<string>();
        private readonly Process queue;
        private readonly int firstEntry;

        static Run()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            global::Host.Host.Install();
        }

        /// <param name="connectionTimeout">The ConnectionTimeout registry value; null leaves it out.</param>
        /// <param name="withQueue">Whether the queue stand-in runs.</param>
        /// <param name="beforeStart">Runs once the registry is set, before the service starts.</param>
        public Run(string connectionTimeout = null, bool withQueue = true, Action beforeStart = null)
        {
            File.Delete(Path.Combine(Root, "NetworkInfoServer.xml"));
            using (RegistryKey server = Registry.LocalMachine.CreateSubKey(@"Software\Intermec\SmartSystem\Server"))
            {
                server.SetValue("Master Queue Port", QueuePort.ToString());
                server.SetValue("RootPath", Root);
                if (connectionTimeout == null)
                    server.DeleteValue("ConnectionTimeout", false);
                else
                    server.SetValue("ConnectionTimeout", connectionTimeout);
            }
            firstEntry = entryNumbers().DefaultIfEmpty(0).Max();
            if (beforeStart != null)
                beforeStart();
            if (withQueue)
            {
                ProcessStartInfo start = new ProcessStartInfo("mono", "IQueue.exe " + QueuePort + " " + MasterCore);
                start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                queue = Process.Start(start);
                queue.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                {
                    lock (queueOutput)
                        queueOutput.Add(e.Data);
                };
                queue.BeginOutputReadLine();
                Assert.True(QueuePrinted("IQueue listening"));
            }
            global::Host.Host.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrapService.exe"));
            // Connected and registered: the last step of the connection.
            if (withQueue)
                Assert.True(Logged("Successfully registered to group: SS_ASSET_GROUP"));
        }

        public void Dispose()
        {
            global::Host.Host.Stop(ServiceName);
            if (queue != null && !queue.HasExited)
                StopQueue();
        }

        public void StopQueue()
        {
            queue.Kill();
            queue.WaitForExit();
        }

        /// <summary>
        /// Whether an event log entry of this run holds the text, within the given seconds.
        /// </summary>
        public bool Logged(string text, int seconds = 10)
        {
            return Eventually(() => entryNumbers().Where(n => n > firstEntry)
                .Any(n => File.ReadAllText(Path.Combine(eventLog, n + ".log")).Contains(text)), seconds);
        }

        public bool QueuePrinted(string text)
        {
            return Eventually(delegate ()
            {
                lock (queueOutput)
                    return queueOutput.Any(line => line != null && line.Contains(text));
            });
        }

        public static bool Eventually(Func<bool> condition, int seconds = 10)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                    // a file being written
                }
            }
            return false;
        }

        /// <summary>
        /// The stored row of that table with that key, or null.
        /// </summary>
        public static DataRow Stored(string table, string key)
        {
            DataSet data = new DataSet();
            Assert.True(Eventually(delegate ()
            {
                data = new DataSet();
                data.ReadXml(Path.Combine(Root, "NetworkInfoServer.xml"), XmlReadMode.ReadSchema);
                return true;
            }));
            return data.Tables[table].Rows.Cast<DataRow>().FirstOrDefault(row => key == row[0] as string);
        }

        /// <summary>
        /// Whether the store has the device, and it is connected, within ten seconds.
        /// </summary>
        public static bool Connected(string concatenatedQueueName, bool connected = true)
        {
            return Eventually(delegate ()
            {
                DataRow row = Stored("Devices", concatenatedQueueName);
                return row != null && (bool)row["Connected"] == connected;
            });
        }

        /// <summary>
        /// A device's asset message: Identity fields (IqQueueName and IqCoreName first, then the
        /// required ones) and its Ready-to-Work state; fields named in leaveOut are left out.
        /// </summary>
        public static string Asset(string queueName, string coreName, params string[] leaveOut)
        {
            string[] identity = { "IqQueueName", queueName, "IqCoreName", coreName, "Type", "Printer", "Family", "PX",
                "Model", "PX4i", "HardwareConfiguration", "HW1", "UniqueId", "UID-" + queueName, "IPAddress", "127.0.0.1" };
            StringBuilder xml = new StringBuilder("<Subsystem Name=\"SS_Client\"><Group Name=\"Identity\">");
            for (int i = 0; i < identity.Length; i += 2)
                if (!leaveOut.Contains(identity[i]))
                    xml.Append("<Field Name=\"" + identity[i] + "\">" + identity[i + 1] + "</Field>");
            return xml + "</Group><Group Name=\"Ready-to-Work\"><Field Name=\"State\">1</Field></Group></Subsystem>";
        }

        private static IEnumerable<int> entryNumbers()
        {
            if (!Directory.Exists(eventLog))
                return new int[0];
            return Directory.GetFiles(eventLog, "*.log").Select(f => Convert.ToInt32(Path.GetFileNameWithoutExtension(f)));
        }
    }

    /// <summary>
    /// A device played over a TCP connection to the queue stand-in.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly TcpClient tcp = new TcpClient();
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        private readonly Queue<string[]> messages = new Queue<string[]>();

        public Device(string client, string core)
        {
            tcp.Connect("127.0.0.1", Run.QueuePort);
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream());
            writer.AutoFlush = true;
            writer.NewLine = "\n";
            Assert.Equal("0", Send("HELLO", client, core));
        }

        /// <summary>
        /// Sends a frame and returns the code of the RET that answers it.
        /// </summary>
        public string Send(params string[] fields)
        {
            writer.WriteLine(Frames.Join(fields));
            for (string[] frame = read(); ; frame = read())
            {
                if (frame[0] == "RET")
                    return frame[1];
                messages.Enqueue(frame);
            }
        }

        /// <summary>
        /// Sends the device's asset message; the store has it connected then.
        /// </summary>
        public void Report(string queueName, string coreName)
        {
            Assert.Equal("0", Send("NOTIFY", "SS_ASSET_GROUP", Run.Asset(queueName, coreName)));
            Assert.True(Run.Connected(queueName + coreName));
        }

        /// <summary>
        /// The next MSG frame within the given seconds, or null.
        /// </summary>
        public string[] Receive(int seconds = 10)
        {
            if (messages.Count > 0)
                return messages.Dequeue();
            tcp.ReceiveTimeout = seconds * 1000;
            try
            {
                return read();
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            tcp.Close();
        }

        private string[] read()
        {
            string line = reader.ReadLine();
            if (line == null)
                throw new IOException("the queue closed the connection");
            return Frames.Split(line);
        }
    }
}
