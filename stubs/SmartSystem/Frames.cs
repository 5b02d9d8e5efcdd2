// Part of the stand-ins for the queue (see README): the frames that the SS_ApiEx stand-in, the IQueue
// stand-in and the notifications stand-in exchange. One line a frame, fields split by TAB; inside a
// field a backslash, TAB, CR and LF are written \\ \t \r \n.
using System;
using System.IO;
using System.Text;

namespace Intermec.DeviceManagement.SmartSystem
{
    internal static class Frames
    {
        /// <summary>
        /// A writer of frames to the connection, each flushed as it is written.
        /// </summary>
        public static StreamWriter Writer(Stream connection)
        {
            StreamWriter writer = new StreamWriter(connection, new UTF8Encoding(false));
            writer.NewLine = "\n";
            writer.AutoFlush = true;
            return writer;
        }

        public static string Join(params string[] fields)
        {
            string[] escaped = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                escaped[i] = (fields[i] ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
            return String.Join("\t", escaped);
        }

        public static string[] Split(string line)
        {
            string[] fields = line.TrimEnd('\r').Split('\t');
            for (int i = 0; i < fields.Length; i++)
            {
                StringBuilder field = new StringBuilder();
                for (int c = 0; c < fields[i].Length; c++)
                {
                    char next = fields[i][c];
                    if (next == '\\' && c + 1 < fields[i].Length)
                    {
                        next = fields[i][++c];
                        next = next == 't' ? '\t' : next == 'r' ? '\r' : next == 'n' ? '\n' : next;
                    }
                    field.Append(next);
                }
                fields[i] = field.ToString();
            }
            return fields;
        }
    }
}
