// Stand-in for the notifications server (IntermecNotifications COM server): keeps the sinks that
// services register for console requests.
using System.Collections.Generic;
using System.Runtime.InteropServices;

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
        private static readonly List<IRequestForIQueueCall> sinks = new List<IRequestForIQueueCall>();

        public void RegisterForIQueueRequests(IRequestForIQueueCall sink)
        {
            lock (sinks)
            {
                sinks.Add(sink);
            }
        }

        public void UnRegisterForIQueueRequests(IRequestForIQueueCall sink)
        {
            lock (sinks)
            {
                sinks.Remove(sink);
            }
        }
    }
}
