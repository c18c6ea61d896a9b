// Stand-in for SQL Server at db-server.example, which no registry serves: a small TDS server on
// 127.0.0.1:1433, a thread a connection, that keeps its tables in memory while it runs. It takes
// any sign-in, runs SqlHelper's CREATE TABLE script and answers SELECT * FROM <table> with the
// table's columns and no rows; any other statement gets an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class Column
    {
        public string Name;
        public string Type;
        public int Length;
        public bool Identity;
    }

    class Program
    {
        /// <summary>
        /// Every connection shares these tables, and the database named at sign-in is never read,
        /// so one table set serves every database name, where SQL Server keeps tables per database.
        /// </summary>
        static readonly Dictionary<string, List<Column>> Tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);

        static readonly Regex CreateTable = new Regex(
            @"^\s*IF NOT EXISTS \(SELECT 1 FROM INFORMATION_SCHEMA\.TABLES\s+WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '((?:[^']|'')*)'\)" +
            @"\s*BEGIN\s*CREATE TABLE \[dbo\]\.\[((?:[^\]]|\]\])*)\]\s*\((.*)\)\s*;\s*END\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex ColumnDefinition = new Regex(@"\[((?:[^\]]|\]\])*)\]\s*(\w+)(?:\((\d+)\))?(\s+IDENTITY\(\d+,\d+\))?", RegexOptions.IgnoreCase);
        static readonly Regex FmtOnly = new Regex(@"SET FMTONLY (ON|OFF);", RegexOptions.IgnoreCase);
        static readonly Regex SelectAll = new Regex(@"^\s*SELECT \* FROM\s+((?:\[dbo\]|dbo)\.)?(?:\[((?:[^\]]|\]\])*)\]|(\w+))\s*;?\s*$", RegexOptions.IgnoreCase);

        static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // The PRELOGIN reply is the same fixed bytes whatever the client sends,
                        // while SQL Server builds its reply from its own settings and the client's
                        // request.
                        if (type == 0x12)
                            Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        else if (type == 0x10)
                            Send(stream, LoginAck());
                        else if (type == 0x01)
                            Send(stream, RunBatch(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0))));
                        else
                            Send(stream, Error(40000, "The SQL Server stand-in does not take TDS messages of type " + type + "."));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // A message is one or more packets; the last one has status bit 0x01. Null at end of stream.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        // Every reply is of type 0x04, cut into packets that a 4096-byte packet size allows.
        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(4088, payload.Length - offset);
                byte status = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        /// <summary>
        /// This reply is LOGINACK and DONE only, with no ENVCHANGE tokens for the database,
        /// language or packet size, which SQL Server sends before its DONE.
        /// </summary>
        static byte[] LoginAck()
        {
            const string program = "SQL Server stand-in";
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(writer, program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(writer, 0x00);
            return reply.ToArray();
        }

        static byte[] RunBatch(string sql)
        {
            Match create = CreateTable.Match(sql);
            if (create.Success)
            {
                lock (Tables)
                    if (!Tables.ContainsKey(create.Groups[1].Value.Replace("''", "'")))
                        Tables[create.Groups[2].Value.Replace("]]", "]")] = ColumnDefinition.Matches(create.Groups[3].Value).Cast<Match>()
                            .Select(m => new Column
                            {
                                Name = m.Groups[1].Value.Replace("]]", "]"),
                                Type = m.Groups[2].Value.ToUpperInvariant(),
                                Length = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
                                Identity = m.Groups[4].Success
                            }).ToList();
                return Done(0x00);
            }

            Match select = SelectAll.Match(FmtOnly.Replace(sql, ""));
            if (select.Success)
            {
                string name = select.Groups[2].Success ? select.Groups[2].Value.Replace("]]", "]") : select.Groups[3].Value;
                List<Column> columns;
                lock (Tables)
                    Tables.TryGetValue(name, out columns);
                if (columns == null)
                    return Error(208, "Invalid object name '" + (select.Groups[1].Success ? "dbo." : "") + name + "'.");
                return ColumnMetadata(columns);
            }

            return Error(40000, "The SQL Server stand-in does not run this statement: " + sql.Trim());
        }

        // COLMETADATA for the columns, then DONE with no rows.
        static byte[] ColumnMetadata(List<Column> columns)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                writer.Write(0);
                writer.Write((ushort)(column.Identity ? 0x10 : 0x01));
                switch (column.Type)
                {
                    case "INT":
                        writer.Write(new byte[] { 0x26, 4 });
                        break;
                    case "BIT":
                        writer.Write(new byte[] { 0x68, 1 });
                        break;
                    case "DATETIME":
                        writer.Write(new byte[] { 0x6F, 8 });
                        break;
                    case "VARCHAR":
                        writer.Write((byte)0xA7);
                        writer.Write((ushort)column.Length);
                        writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        break;
                    default:
                        // This describes only INT, BIT, DATETIME and VARCHAR columns, so a SELECT
                        // on a table with another type throws here, where SQL Server describes a
                        // column of any type.
                        throw new NotSupportedException("The SQL Server stand-in has no type " + column.Type);
                }
                WriteBVarChar(writer, column.Name);
            }
            WriteDone(writer, 0x10);
            return reply.ToArray();
        }

        static byte[] Done(ushort status)
        {
            MemoryStream reply = new MemoryStream();
            WriteDone(new BinaryWriter(reply), status);
            return reply.ToArray();
        }

        // ERROR of class 16, then DONE with the error bit.
        static byte[] Error(int number, string message)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(writer, "");
            WriteBVarChar(writer, "");
            writer.Write(1);
            WriteDone(writer, 0x02);
            return reply.ToArray();
        }

        static void WriteDone(BinaryWriter writer, ushort status)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
