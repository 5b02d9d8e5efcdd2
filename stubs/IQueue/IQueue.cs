// Stand-in for the SmartSystems master queue (IQueue) and its logger: routes frames between the
// clients connected to 127.0.0.1 and writes log events to the console.
// mono IQueue.exe [port] [core]: by default port 52241 and this machine's name as its core name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Intermec.DeviceManagement.SmartSystem;

namespace IQueue
{
    public static class Program
    {
        private class Client
        {
            public string Name;
            public string Core;
            public StreamWriter Writer;
            public HashSet<string> Events = new HashSet<string>();
            public HashSet<string> Groups = new HashSet<string>();
        }

        private static readonly object gate = new object();
        private static readonly List<Client> clients = new List<Client>();
        private static string masterCore;
        private static int messageId;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 52241;
            masterCore = args.Length > 1 ? args[1] : Environment.MachineName;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("IQueue listening on 127.0.0.1:" + port + ", core " + masterCore);
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                Thread thread = new Thread(delegate () { serve(tcp); });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void serve(TcpClient tcp)
        {
            Client client = null;
            try
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                StreamWriter writer = Frames.Writer(tcp.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = Frames.Split(line);
                    lock (gate)
                    {
                        int code = 1;
                        if (client != null)
                            code = handle(client, fields);
                        else if (fields[0] == "HELLO" && fields.Length == 3)
                        {
                            client = new Client { Name = fields[1], Core = fields[2] == "" ? masterCore : fields[2], Writer = writer };
                            clients.Add(client);
                            Console.WriteLine("connected: " + client.Name + " on core " + client.Core);
                            code = 0;
                        }
                        writer.WriteLine(Frames.Join("RET", code.ToString()));
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                tcp.Close();
                if (client != null)
                    disconnected(client);
            }
        }

        // Carries out a frame from a client that said HELLO; returns the RET code.
        private static int handle(Client from, string[] fields)
        {
            string verb = fields[0] + "/" + fields.Length;
            switch (verb)
            {
                case "EVENT+/2":
                    from.Events.Add(fields[1]);
                    return 0;
                case "EVENT-/2":
                    from.Events.Remove(fields[1]);
                    return 0;
                case "GROUP+/2":
                    from.Groups.Add(fields[1]);
                    return 0;
                case "GROUP-/2":
                    from.Groups.Remove(fields[1]);
                    return 0;
                case "SET/3":
                    raise(fields[1], fields[1] == "IQE_CORE_NAME" ? masterCore : fields[2]);
                    return 0;
                case "NOTIFY/3":
                    foreach (Client member in clients.ToArray())
                        if (member.Groups.Contains(fields[1]))
                            send(member, from.Core, from.Name, "Notify", fields[2]);
                    return 0;
                case "ACTION/5":
                    Client to = clients.Find(c => c.Core == fields[1] && c.Name == fields[3]);
                    if (to == null)
                        return 2;
                    send(to, from.Core, from.Name, fields[2], fields[4]);
                    return 0;
                case "LOG/8":
                    Console.WriteLine("logger: severity " + fields[1] + ", message " + fields[2] + ", " + fields[3] + " line " + fields[4]
                        + ", return code " + fields[5] + ", arguments [" + fields[6] + "], indexes [" + fields[7] + "] from " + from.Name);
                    return 0;
            }
            return 1;
        }

        // Tells every client registered for the event, with the event string.
        private static void raise(string name, string text)
        {
            string data = "<Subsystem Name=\"IQueue\"><Group Name=\"Event\"><Field Name=\"" + SecurityElement.Escape(name) + "\">"
                + SecurityElement.Escape(text) + "</Field></Group></Subsystem>";
            foreach (Client client in clients.ToArray())
                if (client.Events.Contains(name))
                    send(client, masterCore, "IQueue", "Notify", data);
        }

        private static void send(Client to, string device, string component, string action, string data)
        {
            try
            {
                to.Writer.WriteLine(Frames.Join("MSG", device, component, (++messageId).ToString(), action, data));
            }
            catch (Exception)
            {
                // that client's connection is ending; its own thread removes it
            }
        }

        private static void disconnected(Client client)
        {
            lock (gate)
            {
                clients.Remove(client);
                Console.WriteLine("disconnected: " + client.Name + " on core " + client.Core);
                raise("IQE_DISCONNECT", "0," + client.Name + "," + client.Core + ",D");
                if (client.Core != masterCore && !clients.Exists(c => c.Core == client.Core))
                    raise("IQE_DISCONNECT", "0," + client.Core + "," + masterCore + ",S");
            }
        }
    }
}
