// Stands in for SQL Server's network side: a TDS 7.4 endpoint on 127.0.0.1 that the real
// Microsoft.Data.SqlClient connects to (Encrypt=False). It answers PRELOGIN without encryption,
// accepts any LOGIN7, and hands SQL batches and sp_executesql calls to the SQLite-backed engine.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// The SQL Server stand-in. Start loads the schema script (and a seed script) into a fresh
    /// in-memory database and listens on 127.0.0.1; Dispose stops it and drops the data.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly SqlEngine _engine = new SqlEngine();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ConcurrentDictionary<TcpClient, byte> _clients = new ConcurrentDictionary<TcpClient, byte>();
        private TcpListener? _listener;

        static TdsServer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>The port bound by Start.</summary>
        public int Port { get; private set; }

        /// <summary>
        /// A connection string for this server without a Database key (the services append it).
        /// </summary>
        public string ConnectionString => $"Data Source=127.0.0.1,{Port};User ID=sa;Password=standin;Encrypt=False";

        /// <summary>
        /// Runs the T-SQL schema script and the optional seed script, then listens on 127.0.0.1 at
        /// port (0 picks a free one). Returns the bound port.
        /// </summary>
        public int Start(int port, string schemaPath, string? seedPath = null)
        {
            _engine.RunScript(File.ReadAllText(schemaPath));
            if (seedPath != null)
                _engine.RunScript(File.ReadAllText(seedPath));

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync(_listener);
            return Port;
        }

        public void Stop() => Dispose();

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
            foreach (TcpClient client in _clients.Keys)
                client.Close();
            _engine.Dispose();
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                _clients[client] = 0;
                _ = Task.Run(async () =>
                {
                    try { await ServeAsync(client); }
                    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
                    finally { _clients.TryRemove(client, out _); client.Dispose(); }
                });
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            while (!_stop.IsCancellationRequested)
            {
                var (type, status, data) = await ReadMessageAsync(stream);
                var reply = new TdsWriter();
                // A pooled connection asks for a reset with its next request; it is acknowledged
                // (there is no session state to reset).
                if ((status & 0x18) != 0)
                    reply.EnvChange(18, Array.Empty<byte>());
                switch (type)
                {
                    case 0x12:
                        Prelogin(reply);
                        break;
                    case 0x10:
                        Login(data, reply);
                        break;
                    case 0x01:
                        int headers = BinaryPrimitives.ReadInt32LittleEndian(data);
                        _engine.Execute(Encoding.Unicode.GetString(data, headers, data.Length - headers), new Dictionary<string, object?>(), reply, rpc: false);
                        break;
                    case 0x03:
                        Rpc(data, reply);
                        break;
                    case 0x06:
                        reply.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0);
                        break;
                    default:
                        reply.Error($"TDS message type 0x{type:X2} is not supported by the stand-in", false);
                        break;
                }
                await reply.SendAsync(stream, PacketSize);
            }
        }

        /// <summary>
        /// Reads one client message, joining its packets; the status is the first packet's.
        /// </summary>
        private static async Task<(byte Type, byte Status, byte[] Data)> ReadMessageAsync(NetworkStream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0;
            bool first = true;
            do
            {
                await stream.ReadExactlyAsync(header);
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                await stream.ReadExactlyAsync(body);
                data.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (type, status, data.ToArray());
        }

        /// <summary>
        /// PRELOGIN answer: version 16.0, ENCRYPT_NOT_SUP (so the login is not wrapped in TLS), no
        /// instance, no MARS.
        /// </summary>
        private static void Prelogin(TdsWriter reply)
        {
            reply.Bytes(new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                16, 0, 0x03, 0xE8, 0, 0,
                0x02,
                0x00,
                0x00
            });
        }

        /// <summary>
        /// LOGIN7: any user is let in. The reply names the database from the login, the collation
        /// the client encodes char parameters by, and a packet size of 4096.
        /// </summary>
        private static void Login(byte[] data, TdsWriter reply)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(68));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(70));
            string database = length > 0 ? Encoding.Unicode.GetString(data, offset, 2 * length) : "master";
            reply.EnvChange(1, database, "master");
            reply.EnvChange(7, TdsWriter.Collation);
            reply.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
            reply.LoginAck("SqlServerStandIn");
            reply.Done(TdsWriter.DoneToken, TdsWriter.DoneFinal, 0);
        }

        /// <summary>
        /// An RPC request: sp_executesql (ProcID 10) runs its @stmt with the parameters that follow
        /// @params; a call by name runs that stored procedure.
        /// </summary>
        private void Rpc(byte[] data, TdsWriter reply)
        {
            int pos = BinaryPrimitives.ReadInt32LittleEndian(data);
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
            pos += 2;
            string? procedure = null;
            int procId = 0;
            if (nameLength == 0xFFFF)
            {
                procId = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(data, pos, 2 * nameLength);
                pos += 2 * nameLength;
            }
            pos += 2;

            var values = new List<(string Name, object? Value)>();
            while (pos < data.Length && data[pos] is not (0xFF or 0x80 or 0xFE))
            {
                int length = data[pos++];
                string name = Encoding.Unicode.GetString(data, pos, 2 * length);
                pos += 2 * length + 1;
                values.Add((name.ToLowerInvariant(), ReadValue(data, ref pos)));
            }

            if (procedure == null && procId != 10)
            {
                reply.Error($"RPC procedure id {procId} is not supported by the stand-in", true);
                return;
            }
            string sql = procedure == null ? values[0].Value as string ?? "" : "EXEC " + procedure;
            var parameters = new Dictionary<string, object?>();
            foreach (var (name, value) in values.Skip(procedure == null ? 2 : 0))
                parameters[name] = value;
            _engine.Execute(sql, parameters, reply, rpc: true);
        }

        /// <summary>
        /// Reads one parameter's TYPE_INFO and value: the types the client sends for int, bit,
        /// decimal, float, datetime, date, datetime2, char, varchar, nvarchar, nchar, text and
        /// ntext. Null comes back as null.
        /// </summary>
        private static object? ReadValue(byte[] data, ref int pos)
        {
            byte type = data[pos++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                {
                    pos++;
                    int length = data[pos++];
                    var v = data.AsSpan(pos, length);
                    pos += length;
                    if (length == 0)
                        return null;
                    return type switch
                    {
                        0x26 => length switch { 1 => v[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(v), 4 => BinaryPrimitives.ReadInt32LittleEndian(v), _ => BinaryPrimitives.ReadInt64LittleEndian(v) },
                        0x68 => v[0] != 0,
                        0x6D => length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(v) : BinaryPrimitives.ReadDoubleLittleEndian(v),
                        _ => length == 4
                            ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(v)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(v.Slice(2)))
                            : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(v)).AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(v.Slice(4)) / 0.3))
                    };
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    byte precision = data[pos + 1], scale = data[pos + 2];
                    pos += 3;
                    int length = data[pos++];
                    if (length == 0)
                        return null;
                    var parts = new int[4];
                    for (int i = 0; i < (length - 1) / 4; i++)
                        parts[i] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + 1 + 4 * i));
                    bool positive = data[pos] == 1;
                    pos += length;
                    return new SqlDecimal(precision, scale, positive, parts).Value;
                }
                case 0x28: // DATEN
                {
                    int length = data[pos++];
                    pos += length;
                    return length == 0 ? null : DateTime.MinValue.AddDays(data[pos - 3] | data[pos - 2] << 8 | data[pos - 1] << 16);
                }
                case 0x2A: // DATETIME2N: time in 10^-scale seconds, then days since 0001-01-01
                {
                    int scale = data[pos++];
                    int length = data[pos++];
                    pos += length;
                    if (length == 0)
                        return null;
                    long time = 0;
                    for (int i = length - 4; i >= 0; i--)
                        time = time << 8 | data[pos - length + i];
                    int days = data[pos - 3] | data[pos - 2] << 8 | data[pos - 1] << 16;
                    return DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
                }
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                {
                    int max = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                    byte[] collation = data.AsSpan(pos + 2, 5).ToArray();
                    pos += 7;
                    byte[]? bytes;
                    if (max == 0xFFFF)
                    {
                        bytes = ReadPlp(data, ref pos);
                    }
                    else
                    {
                        int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                        pos += 2;
                        bytes = length == 0xFFFF ? null : data.AsSpan(pos, length).ToArray();
                        pos += bytes?.Length ?? 0;
                    }
                    return bytes == null ? null : Decode(bytes, type is 0xE7 or 0xEF, collation);
                }
                case 0x23: // TEXT
                case 0x63: // NTEXT
                {
                    byte[] collation = data.AsSpan(pos + 4, 5).ToArray();
                    pos += 9;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
                    pos += 4;
                    if (length == -1)
                        return null;
                    pos += length;
                    return Decode(data.AsSpan(pos - length, length).ToArray(), type == 0x63, collation);
                }
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in");
            }
        }

        // PLP: a total length (all ones for NULL), then chunks each with its length, ending with 0.
        private static byte[]? ReadPlp(byte[] data, ref int pos)
        {
            ulong total = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos));
            pos += 8;
            if (total == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            int chunk;
            while ((chunk = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos))) != 0)
            {
                bytes.Write(data, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return bytes.ToArray();
        }

        // Char parameters come in the code page of their collation's locale (1252 for ours).
        private static string Decode(byte[] bytes, bool unicode, byte[] collation)
        {
            if (unicode)
                return Encoding.Unicode.GetString(bytes);
            int codePage = 1252;
            try
            {
                codePage = CultureInfo.GetCultureInfo(collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16).TextInfo.ANSICodePage;
            }
            catch (CultureNotFoundException)
            {
            }
            return Encoding.GetEncoding(codePage).GetString(bytes);
        }
    }
}
