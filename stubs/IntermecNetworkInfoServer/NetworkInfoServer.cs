// Stand-in for the server's database objects (IntermecNetworkInfoServer COM classes): each class works
// on the shared store (Store.cs) and is created through the host stand-in's COM class registry.
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace IntermecNetworkInfoServer
{
    public interface INetworkDevice5
    {
        void CommitDeviceStatusByConcatenatedQueueName2(string concatenatedQueueName, string type, string family, string model,
            byte[] uniqueId, string hardwareConfiguration, int state, string reason, DateTime lastPolledTime, string assetMessage,
            int coreNameLength, string clientName, string subsystemVersion, string site, string ipAddress, string sspbVersion,
            string activeFirmware, string serverVersion, string queueName, string coreName, object reserved);
        void SetAllDevicesToDisconnected();
        void SetToDisconnectedByQueueName(string concatenatedQueueName);
        void SetToDisconnectedByCoreName(string coreName);
        string GetClientNameFromQueueName(string concatenatedQueueName);
        string GetCoreNameFromQueueName(string concatenatedQueueName);
    }

    public interface ILicenses
    {
        void UpdateLicense(string feature, string version, string expiration, string maintenance, int total, int available,
            bool hidden, string description, int status);
        void RemoveLicensesNotInCurrentList(string[] features);
    }

    public interface IKnownDeviceTypes
    {
        void UpdateKnownDevices();
    }

    public interface IDeviceTypeSpecificTools
    {
        void UpdateKnownTools();
    }

    public interface IDragItems
    {
        void UpdateKnownDragItems();
    }

    public interface IDiagnosticInfo
    {
        void UpdateKnownDiagnostics();
    }

    /// <summary>
    /// The Devices table, keyed by the concatenated queue name (queue name, then core name).
    /// </summary>
    [Guid("149cc555-f918-4c73-a3d3-bb38e38c4977")]
    public class NetworkDevice : INetworkDevice5, IDisposable
    {
        public void CommitDeviceStatusByConcatenatedQueueName2(string concatenatedQueueName, string type, string family, string model,
            byte[] uniqueId, string hardwareConfiguration, int state, string reason, DateTime lastPolledTime, string assetMessage,
            int coreNameLength, string clientName, string subsystemVersion, string site, string ipAddress, string sspbVersion,
            string activeFirmware, string serverVersion, string queueName, string coreName, object reserved)
        {
            Store.Change(delegate (DataSet data)
            {
                DataRow row = Store.Row(data.Tables["Devices"], concatenatedQueueName);
                object[] columns = { "Type", type, "Family", family, "Model", model,
                    "UniqueId", uniqueId == null ? null : System.Text.Encoding.ASCII.GetString(uniqueId),
                    "HardwareConfiguration", hardwareConfiguration, "State", state, "Reason", reason, "LastPolledTime", lastPolledTime,
                    "AssetMessage", assetMessage, "CoreNameLength", coreNameLength, "ClientName", clientName,
                    "SubsystemVersion", subsystemVersion, "Site", site, "IPAddress", ipAddress, "SspbVersion", sspbVersion,
                    "ActiveFirmware", activeFirmware, "ServerVersion", serverVersion, "QueueName", queueName, "CoreName", coreName,
                    "Reserved", reserved, "Connected", true };
                for (int i = 0; i < columns.Length; i += 2)
                    Store.Set(row, (string)columns[i], columns[i + 1]);
            });
        }

        public void SetAllDevicesToDisconnected()
        {
            setDisconnected(row => true);
        }

        public void SetToDisconnectedByQueueName(string concatenatedQueueName)
        {
            setDisconnected(row => concatenatedQueueName == row[0] as string);
        }

        public void SetToDisconnectedByCoreName(string coreName)
        {
            setDisconnected(row => row.Table.Columns.Contains("CoreName") && coreName == row["CoreName"] as string);
        }

        /// <summary>
        /// The queue name part of a stored concatenated name (its first CoreNameLength characters);
        /// null for an unknown name.
        /// </summary>
        public string GetClientNameFromQueueName(string concatenatedQueueName)
        {
            int length = storedLength(concatenatedQueueName);
            return length < 0 ? null : concatenatedQueueName.Substring(0, length);
        }

        public string GetCoreNameFromQueueName(string concatenatedQueueName)
        {
            int length = storedLength(concatenatedQueueName);
            return length < 0 ? null : concatenatedQueueName.Substring(length);
        }

        public void Dispose()
        {
        }

        private static int storedLength(string concatenatedQueueName)
        {
            return Store.Read(delegate (DataSet data)
            {
                DataRow row = Store.Find(data.Tables["Devices"], concatenatedQueueName);
                return row == null || !(row["CoreNameLength"] is int) ? -1 : (int)row["CoreNameLength"];
            });
        }

        private static void setDisconnected(Predicate<DataRow> which)
        {
            Store.Change(delegate (DataSet data)
            {
                foreach (DataRow row in data.Tables["Devices"].Rows)
                    if (which(row))
                        Store.Set(row, "Connected", false);
            });
        }
    }

    /// <summary>
    /// The Licenses table, keyed by feature.
    /// </summary>
    [Guid("ae840ff0-fae2-4c79-a51b-27ee93897d80")]
    public class Licenses : ILicenses, IDisposable
    {
        public void UpdateLicense(string feature, string version, string expiration, string maintenance, int total, int available,
            bool hidden, string description, int status)
        {
            Store.Change(delegate (DataSet data)
            {
                DataRow row = Store.Row(data.Tables["Licenses"], feature);
                object[] columns = { "Version", version, "Expiration", expiration, "Maintenance", maintenance, "Total", total,
                    "Available", available, "Hidden", hidden, "Description", description, "Status", status };
                for (int i = 0; i < columns.Length; i += 2)
                    Store.Set(row, (string)columns[i], columns[i + 1]);
            });
        }

        public void RemoveLicensesNotInCurrentList(string[] features)
        {
            Store.Change(delegate (DataSet data)
            {
                foreach (DataRow row in data.Tables["Licenses"].Select())
                    if (Array.IndexOf(features, row[0] as string) < 0)
                        row.Delete();
            });
        }

        public void Dispose()
        {
        }
    }

    [Guid("fa0b25d0-14dc-4987-86a4-ceffbb8bc635")]
    public class OidToDeviceType : IKnownDeviceTypes, IDisposable
    {
        public void UpdateKnownDevices()
        {
            Store.Reloaded("KnownDevices");
        }

        public void Dispose()
        {
        }
    }

    [Guid("f71a84e6-625d-4fa0-9bd2-52e0e008c260")]
    public class DeviceTypeSpecificTools : IDeviceTypeSpecificTools, IDisposable
    {
        public void UpdateKnownTools()
        {
            Store.Reloaded("KnownTools");
        }

        public void Dispose()
        {
        }
    }

    [Guid("ccf38891-ef8e-49e6-a211-f2daa2bf9872")]
    public class DragItems : IDragItems, IDisposable
    {
        public void UpdateKnownDragItems()
        {
            Store.Reloaded("KnownDragItems");
        }

        public void Dispose()
        {
        }
    }

    [Guid("998330f8-d8f5-44af-a54e-d0abc31ca9bf")]
    public class DiagnosticInfo : IDiagnosticInfo, IDisposable
    {
        public void UpdateKnownDiagnostics()
        {
            Store.Reloaded("KnownDiagnostics");
        }

        public void Dispose()
        {
        }
    }
}
