// Stand-in for the SmartSystems queue client library (SS_ApiEx): a client of the IQueue stand-in
// (stubs/IQueue) over TCP. Each call sends one frame and returns the code of the RET that answers it;
// each MSG from the queue goes to the callback.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Intermec.DeviceManagement.SmartSystem
{
    public enum SS_CONNECTION_STATE
    {
        DISCONNECTED,
        CONNECTED
    }

    public class SS_ApiEx
    {
        public delegate void Event_Callback(string device, string component, string msgId, string action, string data, SS_ApiEx api);

        // Returned by every call while there is no connection, or when the queue does not answer.
        private const uint NOT_CONNECTED = 100;

        private readonly string client;
        private readonly string core;
        private readonly Event_Callback callback;
        private readonly object gate = new object();
        private byte[] key;
        private TcpClient connection;
        private StreamWriter writer;
        private BlockingCollection<string> answers;

        /// <summary>
        /// Above 0, every frame sent and received is written to the console.
        /// </summary>
        public byte DebugLevel { get; set; }

        /// <param name="client">This client's queue name.</param>
        /// <param name="core">Its core name; null or empty is the master queue's core.</param>
        public SS_ApiEx(string client, string core, Event_Callback callback)
        {
            this.client = client;
            this.core = core ?? "";
            this.callback = callback;
        }

        /// <summary>
        /// Keeps the key that the connection is made with; the IQueue stand-in admits any key.
        /// </summary>
        public void Init(byte[] key)
        {
            this.key = key;
        }

        /// <summary>
        /// Connects to the master queue named in the registry (Master Queue IP Address and Port under
        /// the server key; localhost and 52241 by default) within the timeout, in seconds.
        /// </summary>
        public uint Connect(uint timeout)
        {
            string host = "localhost";
            int port = 52241;
            using (RegistryKey server = Registry.LocalMachine.OpenSubKey(@"Software\Intermec\SmartSystem\Server"))
            {
                if (server != null)
                {
                    host = Convert.ToString(server.GetValue("Master Queue IP Address", host));
                    port = Convert.ToInt32(server.GetValue("Master Queue Port", port));
                }
            }
            lock (gate)
            {
                if (connection != null)
                    return 0;
                TcpClient tcp = new TcpClient();
                try
                {
                    if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(timeout)))
                        throw new TimeoutException();
                }
                catch (Exception)
                {
                    tcp.Close();
                    return NOT_CONNECTED;
                }
                connection = tcp;
                writer = Frames.Writer(tcp.GetStream());
                answers = new BlockingCollection<string>();
                BlockingCollection<string> ownAnswers = answers;
                StreamReader reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                Thread thread = new Thread(delegate () { read(reader, ownAnswers); });
                thread.IsBackground = true;
                thread.Start();

                uint error = call("HELLO", client, core);
                if (error != 0)
                    close();
                return error;
            }
        }

        public uint Disconnect()
        {
            lock (gate)
            {
                if (connection == null)
                    return NOT_CONNECTED;
                close();
                return 0;
            }
        }

        public SS_CONNECTION_STATE IsConnected()
        {
            return connection != null ? SS_CONNECTION_STATE.CONNECTED : SS_CONNECTION_STATE.DISCONNECTED;
        }

        public uint RegisterEvent(string name)
        {
            return call("EVENT+", name);
        }

        public uint UnRegisterEvent(string name)
        {
            return call("EVENT-", name);
        }

        public uint RegisterGroup(string name)
        {
            return call("GROUP+", name);
        }

        public uint UnRegisterGroup(string name)
        {
            return call("GROUP-", name);
        }

        /// <summary>
        /// Signals the event; every client registered for it is told, with source as the event string.
        /// </summary>
        public uint SetEvent(string name, string source)
        {
            return call("SET", name, source);
        }

        /// <summary>
        /// Sends data with the action to the client on that core.
        /// </summary>
        public uint DoAction(string core, string action, string data, string client)
        {
            return call("ACTION", core, action, client, data);
        }

        /// <summary>
        /// Sends an event to the SmartSystems logger; the arguments travel comma-separated.
        /// </summary>
        public uint LogEvent(int severity, int messageNumber, string functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray)
        {
            return call("LOG", severity.ToString(), messageNumber.ToString(), functionName, lineNumber.ToString(),
                systemReturnCode.ToString(), String.Join(",", optArgArray ?? new string[0]), String.Join(",", indArray ?? new string[0]));
        }

        private uint call(params string[] fields)
        {
            lock (gate)
            {
                if (connection == null)
                    return NOT_CONNECTED;
                string code;
                try
                {
                    string line = Frames.Join(fields);
                    trace("> ", line);
                    writer.WriteLine(line);
                    if (answers.TryTake(out code, 10000))
                        return Convert.ToUInt32(code);
                }
                catch (Exception)
                {
                }
                return NOT_CONNECTED;
            }
        }

        private void read(StreamReader reader, BlockingCollection<string> ownAnswers)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    trace("< ", line);
                    string[] fields = Frames.Split(line);
                    if (fields[0] == "RET" && fields.Length == 2)
                        ownAnswers.Add(fields[1]);
                    else if (fields[0] == "MSG" && fields.Length == 6)
                    {
                        try
                        {
                            callback(fields[1], fields[2], fields[3], fields[4], fields[5], this);
                        }
                        catch (Exception exception)
                        {
                            trace("callback failed: ", exception.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            ownAnswers.CompleteAdding();
            lock (gate)
            {
                if (answers == ownAnswers && connection != null)
                    close();
            }
        }

        private void close()
        {
            connection.Close();
            connection = null;
            writer = null;
        }

        private void trace(string prefix, string text)
        {
            if (DebugLevel > 0)
                Console.WriteLine("SS_ApiEx " + client + " " + prefix + text);
        }
    }
}
