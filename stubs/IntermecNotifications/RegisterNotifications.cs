// Stand-in for the notifications server (IntermecNotifications COM server): keeps the sinks that
// services register for console requests and, while there are any, takes those requests on
// 127.0.0.1:52242, one line each, fields split by TAB as the queue's frames (stubs/SmartSystem/Frames.cs):
//   WRITE destination action message
//   LOG severity number function line returnCode optArgs indArgs (args comma-separated)
// and answers OK once the sinks were called, else ERROR with the reason.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Intermec.DeviceManagement.SmartSystem;

namespace IntermecNotifications
{
    /// <summary>
    /// What a service that forwards console requests to the queue implements.
    /// </summary>
    public interface IRequestForIQueueCall
    {
        void OnWriteToIQueueRequest(string message, string destinationConcatenatedString, string strAction);
        void OnLogEventToSmartSystemLogger(int severity, int messageNumber, string functionName, int lineNumber,
            int systemReturnCode, object optArgArray, object indArray);
    }

    public interface IRegisterNotifications
    {
        void RegisterForIQueueRequests(IRequestForIQueueCall sink);
        void UnRegisterForIQueueRequests(IRequestForIQueueCall sink);
    }

    /// <summary>
    /// Its instances share the registered sinks.
    /// </summary>
    [Guid("8bf4cec5-f447-4786-ab86-5976d5d7cbb5")]
    [ProgId("IntermecNotifications.RegisterNotificat")]
    public class RegisterNotifications : IRegisterNotifications
    {
        private const int REQUEST_PORT = 52242;
        private static readonly List<IRequestForIQueueCall> sinks = new List<IRequestForIQueueCall>();
        private static TcpListener listener;

        public void RegisterForIQueueRequests(IRequestForIQueueCall sink)
        {
            lock (sinks)
            {
                sinks.Add(sink);
                if (listener == null)
                {
                    listener = new TcpListener(IPAddress.Loopback, REQUEST_PORT);
                    listener.Start();
                    startThread(accept, listener);
                }
            }
        }

        public void UnRegisterForIQueueRequests(IRequestForIQueueCall sink)
        {
            lock (sinks)
            {
                sinks.Remove(sink);
                if (sinks.Count == 0 && listener != null)
                {
                    listener.Stop();
                    listener = null;
                }
            }
        }

        private static void startThread(ParameterizedThreadStart work, object state)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start(state);
        }

        private static void accept(object ownListener)
        {
            try
            {
                while (true)
                    startThread(serve, ((TcpListener)ownListener).AcceptTcpClient());
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private static void serve(object connection)
        {
            using (TcpClient tcp = (TcpClient)connection)
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                StreamWriter writer = Frames.Writer(tcp.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        Action<IRequestForIQueueCall> request = parse(Frames.Split(line));
                        IRequestForIQueueCall[] targets;
                        lock (sinks)
                        {
                            targets = sinks.ToArray();
                        }
                        foreach (IRequestForIQueueCall sink in targets)
                            request(sink);
                        writer.WriteLine("OK");
                    }
                    catch (Exception exception)
                    {
                        writer.WriteLine("ERROR\t" + exception.Message);
                    }
                }
            }
        }

        private static Action<IRequestForIQueueCall> parse(string[] fields)
        {
            if (fields[0] == "WRITE" && fields.Length == 4)
                return sink => sink.OnWriteToIQueueRequest(fields[3], fields[1], fields[2]);
            if (fields[0] != "LOG" || fields.Length != 8)
                throw new FormatException("not a WRITE or LOG request");
            int severity = Convert.ToInt32(fields[1]);
            int number = Convert.ToInt32(fields[2]);
            int lineNumber = Convert.ToInt32(fields[4]);
            int returnCode = Convert.ToInt32(fields[5]);
            string[] optArgs = fields[6] == "" ? new string[0] : fields[6].Split(',');
            string[] indArgs = fields[7] == "" ? new string[0] : fields[7].Split(',');
            return sink => sink.OnLogEventToSmartSystemLogger(severity, number, fields[3], lineNumber, returnCode, optArgs, indArgs);
        }
    }
}
