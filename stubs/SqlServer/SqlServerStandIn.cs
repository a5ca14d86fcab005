// Stand-in for the automation system's SQL Server, which cannot be had here: a small server on a
// loopback port that speaks as much of TDS 7.x as the SqlClient calls of GALROVELDatabaseConnection
// use. It answers PRELOGIN (no encryption) and LOGIN7 (any login), then SQL batches and
// sp_executesql RPCs with these two statement forms only:
//   select * from <table>
//   select * from [<table>] where <column> = @p AND <column> = @q
// Rows come from tables loaded from a small data file; columns are bigint or nvarchar. Anything
// else gets an error. Data file: a "[Table]" line, a line of tab-separated "name:type" columns,
// then one tab-separated line a row.
// Start: mono SqlServerStandIn.exe <data file> [port]   (default port 14330, on 127.0.0.1)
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
    /// <summary>
    /// An attention request (type 6, which a client sends to cancel a running command) reaches this
    /// switch like any other message. Here it gets the "not supported" error below. SQL Server
    /// instead acknowledges an attention with a DONE token that carries the attention flag.
    /// </summary>
    public class Table
    {
        public string Name;
        public List<string> Columns = new List<string>();
        public List<string> Types = new List<string>();
        public List<string[]> Rows = new List<string[]>();

        /// <summary>
        /// Reads the tables of a data file.
        /// </summary>
        public static Dictionary<string, Table> Load(string path)
        {
            var tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            Table current = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                    continue;
                if (line.StartsWith("[") && line.TrimEnd().EndsWith("]"))
                {
                    current = new Table { Name = line.Trim().Trim('[', ']') };
                    tables[current.Name] = current;
                }
                else if (current != null && current.Columns.Count == 0)
                {
                    foreach (string column in line.Split('\t'))
                    {
                        string[] parts = column.Split(':');
                        current.Columns.Add(parts[0]);
                        current.Types.Add(parts[1].ToLowerInvariant());
                    }
                }
                else if (current != null)
                {
                    current.Rows.Add(line.Split('\t'));
                }
            }
            return tables;
        }
    }

    public class Server : IDisposable
    {
        private const byte SqlBatch = 0x01;
        private const byte Rpc = 0x03;
        private const byte TabularResult = 0x04;
        private const byte Login7 = 0x10;
        private const byte PreLogin = 0x12;

        /// <summary>
        /// Latin1_General_CI_AS (LCID 1033).
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Dictionary<string, Table> _tables;
        private readonly TcpListener _listener;
        private readonly Thread _thread;

        public Server(string dataFile, int port)
        {
            _tables = Table.Load(dataFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _thread = new Thread(Accept) { IsBackground = true, Name = "SQL Server stand-in" };
            _thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: SqlServerStandIn.exe <data file> [port]");
                return;
            }
            var server = new Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 14330);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + "; Enter stops it.");
            Console.ReadLine();
            server.Dispose();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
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
                        var reply = new MemoryStream();
                        switch (type)
                        {
                            case PreLogin:
                                WritePreLogin(reply);
                                break;
                            case Login7:
                                WriteLoginAck(reply, BitConverter.ToUInt32(message, 4));
                                break;
                            case SqlBatch:
                                Answer(reply, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, string>());
                                break;
                            case Rpc:
                                AnswerRpc(reply, message);
                                break;
                            default:
                                // The attention case described above ends up here as an error,
                                // rather than as an acknowledgment.
                                WriteError(reply, "Request type " + type + " is not supported.");
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        #region Packets

        /// <summary>
        /// The payload of one message (its packets up to end of message); null at end of stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                var body = new byte[length - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return payload.ToArray();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, read, count - read)) > 0)
                read += n;
            return read == count;
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            // Replies are cut into 4096-byte packets whatever packet size the client asked for in
            // LOGIN7. No packet-size ENVCHANGE is sent at login either. SQL Server uses the
            // negotiated size and reports it in an ENVCHANGE.
            const int packetData = 4088;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int count = Math.Min(packetData, payload.Length - offset);
                bool last = offset + count == payload.Length;
                var packet = new byte[8 + count];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((8 + count) >> 8);
                packet[3] = (byte)(8 + count);
                // Bytes 4 and 5 (the SPID) stay zero here, whereas SQL Server puts the session's
                // process id there.
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                offset += count;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Length of the ALL_HEADERS that starts batches and RPCs.
        /// </summary>
        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        #endregion

        #region Tokens

        private static void WritePreLogin(Stream reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS, terminator.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.WriteByte((byte)i);
                reply.WriteByte((byte)(offset >> 8));
                reply.WriteByte((byte)offset);
                reply.WriteByte((byte)(options[i].Length >> 8));
                reply.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options)
                reply.Write(option, 0, option.Length);
        }

        private static void WriteLoginAck(Stream reply, uint tdsVersion)
        {
            var w = new BinaryWriter(reply, Encoding.Unicode);
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)1);
            w.Write((byte)(tdsVersion >> 24));
            w.Write((byte)(tdsVersion >> 16));
            w.Write((byte)(tdsVersion >> 8));
            w.Write((byte)tdsVersion);
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            // ENVCHANGE of the SQL collation (type 7), which clients use for character parameters.
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            WriteDone(w, 0, 0, 0);
        }

        private static void WriteDone(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static void WriteError(Stream reply, string text)
        {
            var w = new BinaryWriter(reply, Encoding.Unicode);
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = Encoding.Unicode.GetBytes("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            // Every error goes out as number 50000, state 1, class 16, whatever went wrong. SQL
            // Server uses its own numbers for these cases, such as 208 for an unknown object and
            // 207 for an unknown column.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, 0x0002, 0, 0);
        }

        private static void WriteRows(Stream reply, Table table, IEnumerable<string[]> rows)
        {
            var w = new BinaryWriter(reply, Encoding.Unicode);
            w.Write((byte)0x81);
            w.Write((ushort)table.Columns.Count);
            for (int c = 0; c < table.Columns.Count; c++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (table.Types[c] == "bigint")
                {
                    w.Write((byte)0x26);
                    w.Write((byte)8);
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                byte[] name = Encoding.Unicode.GetBytes(table.Columns[c]);
                w.Write((byte)(name.Length / 2));
                w.Write(name);
            }
            long count = 0;
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    if (table.Types[c] == "bigint")
                    {
                        w.Write((byte)8);
                        w.Write(long.Parse(row[c]));
                    }
                    else
                    {
                        byte[] value = Encoding.Unicode.GetBytes(row[c]);
                        w.Write((ushort)value.Length);
                        w.Write(value);
                    }
                }
                count++;
            }
            WriteDone(w, 0x0010, 0xC1, count);
        }

        #endregion

        #region Statements

        private static readonly Regex SelectAll = new Regex(@"^\s*select\s+\*\s+from\s+\[?(\w+)\]?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex SelectWhere = new Regex(@"^\s*select\s+\*\s+from\s+\[(\w+)\]\s+where\s+(\w+)\s*=\s*(@\w+)\s+and\s+(\w+)\s*=\s*(@\w+)\s*$", RegexOptions.IgnoreCase);

        private void Answer(Stream reply, string sql, Dictionary<string, string> parameters)
        {
            Match all = SelectAll.Match(sql);
            Match where = SelectWhere.Match(sql);
            Table table;
            if (all.Success && _tables.TryGetValue(all.Groups[1].Value, out table))
            {
                WriteRows(reply, table, table.Rows);
            }
            else if (where.Success && _tables.TryGetValue(where.Groups[1].Value, out table)
                     && parameters.ContainsKey(where.Groups[3].Value) && parameters.ContainsKey(where.Groups[5].Value))
            {
                int first = table.Columns.FindIndex(c => c.Equals(where.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
                int second = table.Columns.FindIndex(c => c.Equals(where.Groups[4].Value, StringComparison.OrdinalIgnoreCase));
                if (first < 0 || second < 0)
                {
                    WriteError(reply, "Invalid column name.");
                    return;
                }
                string p = parameters[where.Groups[3].Value], q = parameters[where.Groups[5].Value];
                // Matching is ordinal and case-sensitive, so a value that differs only in letter
                // case finds no row. Under the Latin1_General_CI_AS collation this server reports
                // at login, SQL Server compares nvarchar values case-insensitively and ignores
                // trailing spaces.
                WriteRows(reply, table, table.Rows.Where(r => r[first] == p && r[second] == q));
            }
            else
            {
                WriteError(reply, "Statement not supported by the stand-in: " + sql);
            }
        }

        /// <summary>
        /// An sp_executesql call: the statement, the parameter declarations, then the values.
        /// </summary>
        private void AnswerRpc(Stream reply, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.ReadBytes(HeadersLength(message));
            ushort nameLength = r.ReadUInt16();
            if (nameLength != 0xFFFF || r.ReadUInt16() != 10)
            {
                WriteError(reply, "Only sp_executesql is supported by the stand-in.");
                return;
            }
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                string value = ReadValue(r);
                if (value == null)
                {
                    WriteError(reply, "Parameter type not supported by the stand-in.");
                    return;
                }
                values.Add(new KeyValuePair<string, string>(name, value));
            }
            if (values.Count < 1)
            {
                WriteError(reply, "sp_executesql needs a statement.");
                return;
            }
            // Values after the statement and the declarations belong to the declared names.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] declared = values.Count > 1 ? Regex.Matches(values[1].Value, @"@\w+").Cast<Match>().Select(m => m.Value).ToArray() : new string[0];
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key.Length > 0 ? values[i].Key : declared[i - 2]] = values[i].Value;
            Answer(reply, values[0].Value, parameters);
        }

        /// <summary>
        /// Reads a character parameter (NVARCHAR, NCHAR, NTEXT in PLP form or not); null for other
        /// types.
        /// </summary>
        private static string ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type != 0xE7 && type != 0xEF)
                return null;
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                // A NULL character parameter (length 0xFFFF here, or a PLP total of ulong.MaxValue
                // below) becomes an empty string. It therefore matches rows that hold an empty
                // value, whereas in SQL Server a comparison with NULL matches no row.
                return length == 0xFFFF ? string.Empty : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            ulong total = r.ReadUInt64();
            var value = new MemoryStream();
            if (total != ulong.MaxValue)
            {
                uint chunk;
                while ((chunk = r.ReadUInt32()) != 0)
                    value.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return Encoding.Unicode.GetString(value.ToArray());
        }

        #endregion
    }
}
