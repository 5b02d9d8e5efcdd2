using System;

namespace TrapService
{
    /// <summary>
    /// Creates the server's COM objects.
    /// </summary>
    internal static class ComHelpers
    {
        /// <summary>
        /// Creates an instance of the COM class with the given CLSID on the given server; a null or
        /// empty server name means this machine.
        /// </summary>
        public static object CreateRemoteInstance(Guid clsid, string server)
        {
            if (server == String.Empty)
                server = null;
            Type type = Type.GetTypeFromCLSID(clsid, server, true);
            return Activator.CreateInstance(type);
        }
    }
}
