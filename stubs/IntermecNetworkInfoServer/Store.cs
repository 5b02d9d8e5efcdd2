// Part of the stand-in for the server's database objects (IntermecNetworkInfoServer): the store they
// share, a DataSet with the tables Devices, Licenses and Inventories kept in NetworkInfoServer.xml in
// the folder named by RootPath under the server's registry key (the working folder when unset).
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;

namespace IntermecNetworkInfoServer
{
    internal static class Store
    {
        private static readonly object gate = new object();

        /// <summary>
        /// Runs the change on the stored tables under the store's lock, then saves them. The save
        /// replaces the file whole, so that a reader never sees it half written.
        /// </summary>
        public static void Change(Action<DataSet> change)
        {
            lock (gate)
            {
                DataSet data = load();
                change(data);
                string saved = file(), written = saved + ".new";
                data.WriteXml(written, XmlWriteMode.WriteSchema);
                if (File.Exists(saved))
                    File.Replace(written, saved, null);
                else
                    File.Move(written, saved);
            }
        }

        public static T Read<T>(Func<DataSet, T> read)
        {
            lock (gate)
            {
                return read(load());
            }
        }

        /// <summary>
        /// The row whose key (the first column) is the given one, or null.
        /// </summary>
        public static DataRow Find(DataTable table, string key)
        {
            foreach (DataRow row in table.Rows)
                if (key == row[0] as string)
                    return row;
            return null;
        }

        /// <summary>
        /// The row with that key, added when there is none.
        /// </summary>
        public static DataRow Row(DataTable table, string key)
        {
            DataRow row = Find(table, key);
            if (row == null)
            {
                row = table.Rows.Add();
                row[0] = key;
            }
            return row;
        }

        /// <summary>
        /// Sets the column, adding it with the value's type when it is new; a null value is left out.
        /// </summary>
        public static void Set(DataRow row, string column, object value)
        {
            if (value == null)
                return;
            if (!row.Table.Columns.Contains(column))
                row.Table.Columns.Add(column, value.GetType());
            row[column] = value;
        }

        /// <summary>
        /// Counts one reload of the named inventory, with its time.
        /// </summary>
        public static void Reloaded(string inventory)
        {
            Change(delegate (DataSet data)
            {
                DataRow row = Row(data.Tables["Inventories"], inventory);
                Set(row, "Count", (row.Table.Columns.Contains("Count") && row["Count"] is int ? (int)row["Count"] : 0) + 1);
                Set(row, "Time", DateTime.Now);
            });
        }

        private static string file()
        {
            string folder = null;
            using (RegistryKey server = Registry.LocalMachine.OpenSubKey(@"Software\Intermec\SmartSystem\Server"))
            {
                if (server != null)
                    folder = server.GetValue("RootPath") as string;
            }
            return Path.Combine(String.IsNullOrEmpty(folder) ? Environment.CurrentDirectory : folder, "NetworkInfoServer.xml");
        }

        private static DataSet load()
        {
            DataSet data = new DataSet("NetworkInfoServer");
            if (File.Exists(file()))
                data.ReadXml(file(), XmlReadMode.ReadSchema);
            table(data, "Devices", "ConcatenatedQueueName");
            table(data, "Licenses", "Feature");
            table(data, "Inventories", "Name");
            return data;
        }

        private static void table(DataSet data, string name, string key)
        {
            if (!data.Tables.Contains(name))
                data.Tables.Add(name).Columns.Add(key);
        }
    }
}
