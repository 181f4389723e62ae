// A stand-in for SQL Server, for running WebUtilitiesLib's Database where no SQL Server can be had.
// It speaks just enough of the TDS protocol for System.Data.SqlClient (pre-login, login, SQL batches;
// no TLS, RPC or transactions), accepts any login and runs each SQL batch on one SQLite database.
// Start: dotnet run --project stubs/SqlServer -- PORT   (listens on 127.0.0.1:PORT until it is ended)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ZenveMex.Stubs.SqlServer
{
    public class TdsServer
    {
        private const string ServerName = "SqlServerStandIn";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener listener;
        /// <summary>
        /// Every client shares this one in-memory SQLite database, so tables outlive a connection
        /// but vanish when the process ends, unlike SQL Server, whose databases persist on disk.
        /// </summary>
        private readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");

        public int Port { get; private set; }

        public TdsServer(int port)
        {
            database.Open();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
            server.Run();
        }

        public void Run()
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var header = new byte[8];
                    while (true)
                    {
                        var message = new MemoryStream();
                        do
                        {
                            stream.ReadExactly(header);
                            var body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            message.Write(body);
                        } while ((header[1] & 1) == 0);
                        Send(stream, Reply(header[0], message.ToArray()));
                    }
                }
                catch (IOException) { }
            }
        }

        private byte[] Reply(byte type, byte[] message)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION, then ENCRYPTION = not supported
                    w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                    break;
                case 0x10: // LOGIN7: any login is accepted; LOGINACK, collation ENVCHANGE, DONE
                    w.Write((byte)0xAD);
                    w.Write((short)(10 + ServerName.Length * 2));
                    w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                    WriteBVarChar(w, ServerName);
                    w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0xE3, 0x08, 0x00, 0x07, 0x05 });
                    w.Write(Collation);
                    w.Write((byte)0);
                    WriteDone(w, 0, 0, 0);
                    break;
                case 0x01: // SQL batch: ALL_HEADERS, then the SQL text
                    var skip = BitConverter.ToInt32(message, 0);
                    // The lock runs one batch at a time across all clients, whereas SQL Server
                    // runs separate sessions concurrently.
                    lock (database) RunBatch(w, Encoding.Unicode.GetString(message, skip, message.Length - skip));
                    break;
                default:
                    WriteError(w, 0, "The SQL Server stand-in runs SQL batches only.");
                    break;
            }
            return ms.ToArray();
        }

        private void RunBatch(BinaryWriter w, string sql)
        {
            var before = TotalChanges();
            var query = false;
            try
            {
                using (var command = new SqliteCommand(sql, database))
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        query = true;
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        WriteResultSet(w, reader, rows);
                    } while (reader.NextResult());
                }
            }
            catch (SqliteException e)
            {
                // Errors carry SQLite's error code and message text, unlike SQL Server, which
                // reports its own error numbers and messages.
                WriteError(w, e.SqliteErrorCode, e.Message);
                return;
            }
            var changes = TotalChanges() - before;
            WriteDone(w, changes > 0 || !query ? 0x10 : 0, 0, changes);
        }

        private long TotalChanges()
        {
            using (var command = new SqliteCommand("SELECT total_changes()", database))
                return (long)command.ExecuteScalar();
        }

        // COLMETADATA, ROWs and DONE; a column is bigint, float or varbinary(max) when all its values are
        // of that SQLite type, else nvarchar(max)
        private static void WriteResultSet(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            var types = new Type[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((short)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                var kinds = rows.Select(r => r[i]).Where(v => v != DBNull.Value).Select(v => v.GetType()).Distinct().ToList();
                types[i] = kinds.Count == 1 ? kinds[0] : typeof(string);
                w.Write(0);
                w.Write((short)1);
                if (types[i] == typeof(long)) w.Write(new byte[] { 0x26, 8 });
                else if (types[i] == typeof(double)) w.Write(new byte[] { 0x6D, 8 });
                else if (types[i] == typeof(byte[])) w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else
                {
                    w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(Collation);
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    var value = row[i];
                    if (types[i] == typeof(long) || types[i] == typeof(double))
                    {
                        w.Write((byte)(value == DBNull.Value ? 0 : 8));
                        if (value is long l) w.Write(l);
                        if (value is double d) w.Write(d);
                    }
                    else if (value == DBNull.Value)
                    {
                        w.Write(-1L);
                    }
                    else
                    {
                        var data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((long)data.Length);
                        if (data.Length > 0)
                        {
                            w.Write(data.Length);
                            w.Write(data);
                        }
                        w.Write(0);
                    }
                }
            }
            WriteDone(w, 0x11, 0xC1, rows.Count);
        }

        private static void WriteError(BinaryWriter w, int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((short)(14 + message.Length * 2 + ServerName.Length * 2));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((short)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, ServerName);
            w.Write((byte)0);
            w.Write(0);
            WriteDone(w, 2, 0, 0);
        }

        private static void WriteDone(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((short)status);
            w.Write((short)command);
            w.Write(count);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        // Splits a reply into 4096-byte packets of type 04; the last has status EOM
        private static void Send(Stream stream, byte[] reply)
        {
            var offset = 0;
            do
            {
                var size = Math.Min(4088, reply.Length - offset);
                offset += size;
                stream.Write(new byte[] { 0x04, (byte)(offset == reply.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
                stream.Write(reply, offset - size, size);
            } while (offset < reply.Length);
        }
    }
}
