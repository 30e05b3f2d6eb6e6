// Stand-in for Microsoft SQL Server, which cannot be had here. It is not SQL Server: it speaks the
// part of MS-TDS 7.4 that System.Data.SqlClient uses (prelogin without encryption, login, SQL
// batches, RPC, transaction requests) on 127.0.0.1 and hands the SQL to SQLite (TSqlSession).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener;
        private readonly string databasePath;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private volatile bool stopped;

        /// <summary>
        /// Runs each script (batches split at GO lines) on a new database, then listens on
        /// 127.0.0.1:port (0 picks a free port).
        /// </summary>
        public TdsServer(int port, params string[] scripts)
        {
            databasePath = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N") + ".db");
            using (TSqlSession session = new TSqlSession(databasePath, true))
            {
                foreach (string script in scripts)
                {
                    session.RunScript(File.ReadAllText(script));
                }
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public string ConnectionString
        {
            get { return string.Format("Server=127.0.0.1,{0};User ID=sa;Password=x", Port); }
        }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (TSqlSession session = new TSqlSession(databasePath, false))
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        byte[] answer;
                        switch (type)
                        {
                            case 0x12: answer = Prelogin(); break;
                            case 0x10: answer = Login(); break;
                            case 0x01: answer = Batch(session, message); break;
                            case 0x03: answer = Rpc(session, message); break;
                            case 0x0E: answer = TransactionRequest(session, message); break;
                            // An attention gets only a DONE with the attention bit, and nothing is
                            // cancelled. Each request is answered in full before the next message
                            // is read.
                            case 0x06: answer = Done(0xFD, 0x0020, 0, 0); break;
                            default: return;
                        }
                        WriteMessage(stream, answer);
                    }
                }
            }
            catch (Exception)
            {
                // A closed socket, or a request the stand-in cannot read: the connection ends.
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    message = null;
                    return false;
                }
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    message = payload.ToArray();
                    return true;
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + chunk == message.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            }
            while (offset < message.Length);
            stream.Flush();
        }

        private static byte[] Prelogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS (off), terminator.
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(offset >> 8));
                ms.WriteByte((byte)offset);
                ms.WriteByte(0);
                ms.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                ms.Write(option, 0, option.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Login never reads the login message, so any user name and password connect, including
        /// the fixed ones in ConnectionString. SQL Server rejects wrong credentials.
        /// </summary>
        private static byte[] Login()
        {
            TokenWriter w = new TokenWriter();
            // The database is always reported as master, whatever catalog the client asked for.
            // The packet size is always 4096, whatever size it requested. SQL Server switches to
            // the requested database and negotiates the packet size.
            w.EnvChange(1, "Security", "master");
            w.EnvChangeBytes(7, Collation, new byte[0]);
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Byte(0xAD);
            w.UShort(1 + 4 + 1 + name.Length + 4);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Byte((byte)(name.Length / 2));
            w.Bytes(name);
            w.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            w.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
            w.Bytes(Done(0xFD, 0, 0, 0));
            return w.ToArray();
        }

        private static byte[] Batch(TSqlSession session, byte[] message)
        {
            int pos = SkipAllHeaders(message);
            string sql = Encoding.Unicode.GetString(message, pos, message.Length - pos);
            bool failed;
            return Run(session, 0xFD, () => session.RunBatch(sql, new Dictionary<string, object>()), out failed);
        }

        private static byte[] Rpc(TSqlSession session, byte[] message)
        {
            RpcReader r = new RpcReader(message, SkipAllHeaders(message));
            int nameLength = r.UShort();
            // A procedure sent by ID is understood only for ID 10, which is sp_executesql. Any
            // other ID becomes the name "?", whereas SQL Server runs the matching system
            // procedure.
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UShort();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!r.AtEnd && r.Peek() != 0x80 && r.Peek() != 0xFF)
            {
                string name = r.Chars(r.Byte());
                r.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
            }
            bool failed;
            byte[] result = Run(session, 0xFF, () =>
            {
                if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<string, object> variables = new Dictionary<string, object>();
                    for (int i = 2; i < parameters.Count; i++)
                    {
                        variables[TSqlSession.VariableName(parameters[i].Key)] = parameters[i].Value;
                    }
                    session.RunBatch((string)parameters[0].Value, variables);
                }
                else
                {
                    session.CallProcedure(procedure, parameters.ConvertAll(p => p.Value), new Dictionary<string, object>());
                }
            }, out failed);
            TokenWriter w = new TokenWriter();
            w.Bytes(result);
            // The return status is always 0 and no output parameter values are sent back. SQL
            // Server returns the procedure's own status and its output parameters.
            w.Byte(0x79);
            w.Int(0);
            w.Bytes(Done(0xFE, failed ? 0x0002 : 0, 0, 0));
            return w.ToArray();
        }

        /// <summary>
        /// Runs the work and encodes what it produced: each result set or count with a DONE token
        /// of the given kind (DONE for batches, DONEINPROC for RPC), and an error as ERROR and a
        /// DONE with the error bit.
        /// </summary>
        private static byte[] Run(TSqlSession session, byte doneToken, Action work, out bool failed)
        {
            TokenWriter w = new TokenWriter();
            session.Output.Clear();
            string error = null;
            try
            {
                work();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            foreach (TSqlResult result in session.Output)
            {
                if (result.Columns != null)
                {
                    w.Result(result);
                    w.Bytes(Done(doneToken, 0x0011, 0xC1, result.Rows.Count));
                }
                else
                {
                    w.Bytes(Done(doneToken, 0x0011, 0xC3, result.Count));
                }
            }
            failed = error != null;
            if (failed)
            {
                w.Error(error);
            }
            if (doneToken == 0xFD)
            {
                w.Bytes(Done(0xFD, failed ? 0x0002 : 0, 0, 0));
            }
            else if (failed)
            {
                w.Bytes(Done(0xFF, 0x0002, 0, 0));
            }
            return w.ToArray();
        }

        private static byte[] TransactionRequest(TSqlSession session, byte[] message)
        {
            int pos = SkipAllHeaders(message);
            int request = message[pos] | (message[pos + 1] << 8);
            TokenWriter w = new TokenWriter();
            // Every transaction gets the same descriptor, 1, whereas SQL Server gives each
            // transaction its own. Requests other than begin, commit and rollback, such as a
            // savepoint, get a plain DONE and change nothing.
            byte[] descriptor = BitConverter.GetBytes((long)1);
            int status = 0;
            try
            {
                if (request == 5)
                {
                    session.Begin();
                    w.EnvChangeBytes(8, descriptor, new byte[0]);
                }
                else if (request == 7)
                {
                    session.Commit();
                    w.EnvChangeBytes(9, new byte[0], descriptor);
                }
                else if (request == 8)
                {
                    session.Rollback();
                    w.EnvChangeBytes(10, new byte[0], descriptor);
                }
            }
            catch (Exception e)
            {
                w.Error(e.Message);
                status = 0x0002;
            }
            w.Bytes(Done(0xFD, status, 0, 0));
            return w.ToArray();
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static byte[] Done(byte token, int status, int command, long count)
        {
            TokenWriter w = new TokenWriter();
            w.Byte(token);
            w.UShort(status);
            w.UShort(command);
            w.Bytes(BitConverter.GetBytes(count));
            return w.ToArray();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
            }
            SqliteConnection.ClearAllPools();
            // The database exists only as this temporary file, which is deleted on dispose.
            // Nothing persists between instances, unlike a SQL Server database.
            foreach (string suffix in new[] { "", "-wal", "-shm" })
            {
                try
                {
                    File.Delete(databasePath + suffix);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the parameter values of an RPC request: the types SqlClient sends for int, bit,
        /// nvarchar (also max, in PLP chunks), ntext and datetime.
        /// </summary>
        private class RpcReader
        {
            private readonly byte[] data;
            private int pos;

            public RpcReader(byte[] data, int pos)
            {
                this.data = data;
                this.pos = pos;
            }

            public bool AtEnd { get { return pos >= data.Length; } }
            public byte Peek() { return data[pos]; }
            public byte Byte() { return data[pos++]; }
            public int UShort() { int v = data[pos] | (data[pos + 1] << 8); pos += 2; return v; }
            public int Int() { int v = BitConverter.ToInt32(data, pos); pos += 4; return v; }

            public string Chars(int count)
            {
                string s = Encoding.Unicode.GetString(data, pos, count * 2);
                pos += count * 2;
                return s;
            }

            private byte[] Take(int count)
            {
                byte[] b = new byte[count];
                Buffer.BlockCopy(data, pos, b, 0, count);
                pos += count;
                return b;
            }

            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x30: return (long)Byte();
                    case 0x32: return (long)Byte();
                    case 0x34: return (long)BitConverter.ToInt16(Take(2), 0);
                    case 0x38: return (long)Int();
                    case 0x7F: return BitConverter.ToInt64(Take(8), 0);
                    case 0x3E: return BitConverter.ToDouble(Take(8), 0);
                    case 0x3D: return DateTimeValue(Take(8));
                    case 0x26:
                    case 0x68:
                    case 0x6D:
                    case 0x6F:
                        {
                            Byte();
                            int length = Byte();
                            if (length == 0)
                            {
                                return DBNull.Value;
                            }
                            byte[] b = Take(length);
                            if (type == 0x6D)
                            {
                                return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            }
                            if (type == 0x6F)
                            {
                                return DateTimeValue(b);
                            }
                            byte[] wide = new byte[8];
                            Buffer.BlockCopy(b, 0, wide, 0, length);
                            if ((b[length - 1] & 0x80) != 0 && type == 0x26)
                            {
                                for (int i = length; i < 8; i++)
                                {
                                    wide[i] = 0xFF;
                                }
                            }
                            return BitConverter.ToInt64(wide, 0);
                        }
                    case 0xE7:
                    case 0xEF:
                    case 0xA7:
                    case 0xAF:
                        {
                            int max = UShort();
                            Take(5);
                            Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                            if (max == 0xFFFF)
                            {
                                if (BitConverter.ToUInt64(Take(8), 0) == ulong.MaxValue)
                                {
                                    return DBNull.Value;
                                }
                                MemoryStream ms = new MemoryStream();
                                for (int chunk = Int(); chunk != 0; chunk = Int())
                                {
                                    ms.Write(Take(chunk), 0, chunk);
                                }
                                return encoding.GetString(ms.ToArray());
                            }
                            int length = UShort();
                            return length == 0xFFFF ? (object)DBNull.Value : encoding.GetString(Take(length));
                        }
                    case 0x63:
                    case 0x23:
                        {
                            Int();
                            Take(5);
                            int length = Int();
                            return length == -1 ? (object)DBNull.Value : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Take(length));
                        }
                    default:
                        // A parameter of any other type, such as decimal, uniqueidentifier or
                        // varbinary, throws here and ends the whole connection, since Serve
                        // swallows the exception. SQL Server accepts these types.
                        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
                }
            }

            private static object DateTimeValue(byte[] b)
            {
                DateTime value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0);
                return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Builds token streams: ENVCHANGE, and result sets (COLMETADATA and ROW) typed from the
        /// column types that TSqlSession found.
        /// </summary>
        private class TokenWriter
        {
            private readonly MemoryStream ms = new MemoryStream();

            public void Byte(byte b) { ms.WriteByte(b); }
            public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
            public void UShort(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
            public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
            public byte[] ToArray() { return ms.ToArray(); }

            public void Error(string message)
            {
                byte[] text = Encoding.Unicode.GetBytes(message);
                byte[] server = Encoding.Unicode.GetBytes("standin");
                Byte(0xAA);
                UShort(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
                Int(50000);
                Byte(1);
                Byte(16);
                UShort(text.Length / 2);
                Bytes(text);
                Byte((byte)(server.Length / 2));
                Bytes(server);
                Byte(0);
                Int(1);
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                byte[] n = Encoding.Unicode.GetBytes(newValue);
                byte[] o = Encoding.Unicode.GetBytes(oldValue);
                Byte(0xE3);
                UShort(1 + 1 + n.Length + 1 + o.Length);
                Byte(type);
                Byte((byte)(n.Length / 2));
                Bytes(n);
                Byte((byte)(o.Length / 2));
                Bytes(o);
            }

            public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
            {
                Byte(0xE3);
                UShort(1 + 1 + newValue.Length + 1 + oldValue.Length);
                Byte(type);
                Byte((byte)newValue.Length);
                Bytes(newValue);
                Byte((byte)oldValue.Length);
                Bytes(oldValue);
            }

            public void Result(TSqlResult result)
            {
                Byte(0x81);
                UShort(result.Columns.Count);
                for (int i = 0; i < result.Columns.Count; i++)
                {
                    Int(0);
                    UShort(0x0001);
                    switch (result.Types[i])
                    {
                        case ColumnType.SmallInt: Byte(0x26); Byte(2); break;
                        case ColumnType.Int: Byte(0x26); Byte(4); break;
                        case ColumnType.BigInt: Byte(0x26); Byte(8); break;
                        case ColumnType.Bit: Byte(0x68); Byte(1); break;
                        case ColumnType.Float: Byte(0x6D); Byte(8); break;
                        case ColumnType.DateTime: Byte(0x6F); Byte(8); break;
                        case ColumnType.NVarChar: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                        default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                    }
                    byte[] name = Encoding.Unicode.GetBytes(result.Columns[i]);
                    Byte((byte)(name.Length / 2));
                    Bytes(name);
                }
                foreach (object[] row in result.Rows)
                {
                    Byte(0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        Value(result.Types[i], row[i]);
                    }
                }
            }

            private void Value(ColumnType type, object value)
            {
                bool isNull = value == null || value is DBNull;
                switch (type)
                {
                    case ColumnType.SmallInt:
                    case ColumnType.Int:
                    case ColumnType.BigInt:
                        {
                            int size = type == ColumnType.SmallInt ? 2 : type == ColumnType.Int ? 4 : 8;
                            Byte((byte)(isNull ? 0 : size));
                            if (!isNull)
                            {
                                byte[] b = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                                ms.Write(b, 0, size);
                            }
                            break;
                        }
                    case ColumnType.Bit:
                        Byte((byte)(isNull ? 0 : 1));
                        if (!isNull)
                        {
                            Byte((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                        }
                        break;
                    case ColumnType.Float:
                        Byte((byte)(isNull ? 0 : 8));
                        if (!isNull)
                        {
                            Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                        }
                        break;
                    case ColumnType.DateTime:
                        Byte((byte)(isNull ? 0 : 8));
                        if (!isNull)
                        {
                            DateTime d = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            TimeSpan span = d - new DateTime(1900, 1, 1);
                            Int((int)Math.Floor(span.TotalDays));
                            Int((int)Math.Round((span - TimeSpan.FromDays(Math.Floor(span.TotalDays))).TotalMilliseconds * 0.3));
                        }
                        break;
                    case ColumnType.NVarChar:
                        if (isNull)
                        {
                            UShort(0xFFFF);
                        }
                        else
                        {
                            byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            UShort(b.Length);
                            Bytes(b);
                        }
                        break;
                    default:
                        if (isNull)
                        {
                            Bytes(BitConverter.GetBytes(ulong.MaxValue));
                        }
                        else
                        {
                            byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            Bytes(BitConverter.GetBytes((long)b.Length));
                            if (b.Length > 0)
                            {
                                Int(b.Length);
                                Bytes(b);
                            }
                            Int(0);
                        }
                        break;
                }
            }
        }
    }
}
