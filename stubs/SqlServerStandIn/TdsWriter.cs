// Stands in for SQL Server's reply side of TDS 7.4: writes the login, result set, done and error
// tokens the client reads, and cuts them into packets.
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Maps each result column to one of six wire kinds and writes the reply tokens into one
    /// buffer, which SendAsync cuts into packets: ColumnType.For picks a column's kind, Convert
    /// shapes each SQLite value to it, and Columns and Row write the metadata and rows from those
    /// kinds.
    /// </summary>
    internal enum SqlKind { Int, Bit, Decimal, Float, DateTime, Text }

    /// <summary>
    /// The SQL Server type a result column is sent as, taken from the column's declared T-SQL
    /// type (kept in SQLite as e.g. CHAR_12 or DECIMAL_18_4), or from its values when it is an
    /// expression.
    /// </summary>
    internal sealed record ColumnType(string Name, SqlKind Kind, int Size = 0, byte Precision = 0, byte Scale = 0, int PadTo = 0, bool Plp = false)
    {
        public static ColumnType For(string name, string declared, IReadOnlyList<object> values)
        {
            string[] parts = declared.ToUpperInvariant().Split('_');
            int Arg(int k, int fallback) => parts.Length > k && int.TryParse(parts[k], out int v) ? v : fallback;
            bool long4000 = values.Any(v => v is string s && Math.Max(s.Length, Arg(1, 0)) > 4000);
            switch (parts[0])
            {
                case "TINYINT": return new(name, SqlKind.Int, 1);
                case "SMALLINT": return new(name, SqlKind.Int, 2);
                case "INT": return new(name, SqlKind.Int, 4);
                case "BIGINT": return new(name, SqlKind.Int, 8);
                case "BIT": return new(name, SqlKind.Bit, 1);
                case "DECIMAL" or "NUMERIC": return new(name, SqlKind.Decimal, 0, (byte)Arg(1, 18), (byte)Arg(2, 0));
                // Money columns go out as numeric(19,4), unlike SQL Server, which sends them with
                // a money type.
                case "MONEY": return new(name, SqlKind.Decimal, 0, 19, 4);
                case "SMALLMONEY": return new(name, SqlKind.Decimal, 0, 10, 4);
                case "FLOAT" or "DOUBLE": return new(name, SqlKind.Float, 8);
                // Date, datetime2 and smalldatetime columns are all sent as 8-byte datetime,
                // unlike SQL Server, which sends each with its own type.
                case "DATETIME" or "SMALLDATETIME" or "DATETIME2" or "DATE": return new(name, SqlKind.DateTime, 8);
                case "CHAR" or "NCHAR": return new(name, SqlKind.Text, PadTo: Arg(1, 1), Plp: long4000);
                case "VARCHAR" or "NVARCHAR": return new(name, SqlKind.Text, Plp: parts.Length > 1 && parts[1] == "MAX" || long4000);
            }
            // An expression: SQLite names only the storage class of its values.
            var present = values.Where(v => v is not DBNull).ToList();
            if (present.Any(v => v is string || v is byte[]))
                return new(name, SqlKind.Text, Plp: long4000);
            if (present.Any(v => v is double))
                return new(name, SqlKind.Float, 8);
            return new(name, SqlKind.Int, present.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? 4 : 8);
        }

        /// <summary>Turns a SQLite value into this column's value; null for NULL.</summary>
        public object? Convert(object value)
        {
            if (value is DBNull)
                return null;
            var inv = CultureInfo.InvariantCulture;
            switch (Kind)
            {
                case SqlKind.Int: return System.Convert.ToInt64(value, inv);
                case SqlKind.Bit: return value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToInt64(value, inv) != 0;
                case SqlKind.Float: return System.Convert.ToDouble(value, inv);
                case SqlKind.DateTime: return value is string d ? DateTime.Parse(d, inv) : System.Convert.ToDateTime(value, inv);
                case SqlKind.Decimal:
                    decimal m = value is string t ? decimal.Parse(t, NumberStyles.Float, inv) : System.Convert.ToDecimal(value, inv);
                    return SqlDecimal.ConvertToPrecScale(new SqlDecimal(m), Precision, Scale);
                default:
                    // Binary values are sent as hex text, where SQL Server would send a binary
                    // column.
                    string text = value switch
                    {
                        byte[] b => System.Convert.ToHexString(b),
                        double f => f.ToString("R", inv),
                        _ => System.Convert.ToString(value, inv) ?? ""
                    };
                    return text.PadRight(PadTo);
            }
        }

        public int DecimalLength => Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17;
    }

    internal sealed class TdsWriter
    {
        public const byte DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033, case insensitive, sort id 52 (code page 1252).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _buffer = new();

        /// <summary>The message of the error written, if any.</summary>
        public string? Failure { get; private set; }

        public void Byte(int value) => _buffer.WriteByte((byte)value);

        public void Bytes(byte[] value) => _buffer.Write(value);

        public void UShort(int value)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value);
            _buffer.Write(b);
        }

        public void Int(int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, value);
            _buffer.Write(b);
        }

        public void Long(long value)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(b, value);
            _buffer.Write(b);
        }

        /// <summary>B_VARCHAR: a one-byte character count and UCS-2 text.</summary>
        public void BVarChar(string text)
        {
            Byte(text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(byte type, byte[] newValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length);
            Byte(type);
            Byte(newValue.Length);
            Bytes(newValue);
            Byte(0);
        }

        public void LoginAck(string program)
        {
            Byte(0xAD);
            UShort(10 + 2 * program.Length);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        }

        public void Done(byte token, ushort status, long count)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Long(count);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        /// <summary>An error of class 16, which the client raises as a SqlException, ending the request.</summary>
        public void Error(string message, bool rpc)
        {
            Failure = message;
            string server = "SqlServerStandIn";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
            Int(50000);
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar("");
            Int(1);
            Done(rpc ? DoneProc : DoneToken, DoneError, 0);
        }

        public void Columns(IReadOnlyList<ColumnType> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (ColumnType c in columns)
            {
                Int(0);
                UShort(0x0001);
                switch (c.Kind)
                {
                    case SqlKind.Int: Byte(0x26); Byte(c.Size); break;
                    case SqlKind.Bit: Byte(0x68); Byte(1); break;
                    case SqlKind.Float: Byte(0x6D); Byte(8); break;
                    case SqlKind.DateTime: Byte(0x6F); Byte(8); break;
                    case SqlKind.Decimal: Byte(0x6C); Byte(c.DecimalLength); Byte(c.Precision); Byte(c.Scale); break;
                    // Every text column, char, nchar and varchar alike, is sent as nvarchar with
                    // this one collation, unlike SQL Server, which sends each column's own type
                    // and collation.
                    default: Byte(0xE7); UShort(c.Plp ? 0xFFFF : 8000); Bytes(Collation); break;
                }
                BVarChar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
            }
        }

        /// <summary>One ROW token; the values are those that ColumnType.Convert gave.</summary>
        public void Row(IReadOnlyList<ColumnType> columns, object?[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnType c = columns[i];
                object? v = values[i];
                switch (c.Kind)
                {
                    case SqlKind.Int when v is long n:
                        Byte(c.Size);
                        var b = new byte[8];
                        BinaryPrimitives.WriteInt64LittleEndian(b, n);
                        _buffer.Write(b, 0, c.Size);
                        break;
                    case SqlKind.Bit when v is bool f:
                        Byte(1);
                        Byte(f ? 1 : 0);
                        break;
                    case SqlKind.Float when v is double d:
                        Byte(8);
                        Long(BitConverter.DoubleToInt64Bits(d));
                        break;
                    case SqlKind.DateTime when v is DateTime t:
                        // Days since 1900-01-01 and three-hundredths of a second since midnight.
                        long ticks = (long)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3);
                        int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                        if (ticks >= 300L * 86400) { days++; ticks = 0; }
                        Byte(8);
                        Int(days);
                        Int((int)ticks);
                        break;
                    case SqlKind.Decimal when v is SqlDecimal m:
                        Byte(c.DecimalLength);
                        Byte(m.IsPositive ? 1 : 0);
                        foreach (int part in m.Data.Take((c.DecimalLength - 1) / 4))
                            Int(part);
                        break;
                    case SqlKind.Text when v is string s:
                        byte[] text = Encoding.Unicode.GetBytes(s);
                        if (c.Plp)
                        {
                            Long(text.Length);
                            if (text.Length > 0) { Int(text.Length); Bytes(text); }
                            Int(0);
                        }
                        else
                        {
                            UShort(text.Length);
                            Bytes(text);
                        }
                        break;
                    case SqlKind.Text:
                        if (c.Plp) Long(-1); else UShort(0xFFFF);
                        break;
                    default:
                        Byte(0);
                        break;
                }
            }
        }

        /// <summary>Sends what was written as reply packets (type 4) of at most packetSize bytes.</summary>
        public async Task SendAsync(Stream stream, int packetSize)
        {
            byte[] data = _buffer.ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + chunk == data.Length;
                var packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                // The SPID field is always 51 here, whereas SQL Server sends the session's own id.
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, chunk);
                await stream.WriteAsync(packet);
                offset += chunk;
            }
            while (offset < data.Length);
            await stream.FlushAsync();
        }
    }
}
