// Stand-in for SQL Server for this project's tests and start script, not part of the product.
// One client connection: the TDS 7.4 messages that Mono's SqlClient sends (PRELOGIN, LOGIN7, SQL batch,
// RPC sp_executesql, attention); each statement runs on PostgreSQL and its result goes back as TDS tokens.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        /// <summary>
        /// Replies always use 4096-byte packets. Unlike SQL Server, the size the client asks for in
        /// LOGIN7 is ignored, and no packet-size ENVCHANGE is sent.
        /// </summary>
        const int PacketSize = 4096;
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] Version = { 16, 0, 0x03, 0xE8 };
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly NpgsqlDataSource _dataSource;
        NpgsqlConnection _db;

        public TdsSession(TcpClient client, NpgsqlDataSource dataSource)
        {
            _client = client;
            _stream = client.GetStream();
            _dataSource = dataSource;
        }

        NpgsqlConnection Db => _db ??= _dataSource.OpenConnection();

        public void Run()
        {
            try
            {
                for (byte[] message; (message = ReadMessage(out byte type)) != null; )
                {
                    var w = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case 0x12: WritePreLogin(w); break;
                        case 0x10: WriteLogin(w, message); break;
                        case 0x01: Execute(w, message, false); break;
                        case 0x03: Execute(w, message, true); break;
                        case 0x06: WriteDone(w, Done, 0x20, 0, 0); break;   // attention: DONE_ATTN
                        default: throw new InvalidDataException($"TDS message type 0x{type:X2} is not supported");
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"SQL Server stand-in: connection ended: {ex.Message}");
            }
            finally
            {
                _db?.Dispose();
                _client.Dispose();
            }
        }

        // A whole message: its packets' payloads up to the one with status 0x01 (end of message); null at end of stream.
        byte[] ReadMessage(out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (_stream.ReadAtLeast(payload, payload.Length, false) < payload.Length)
                    return null;
                body.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        void Send(byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, size);
                _stream.Write(packet);
                offset += size;
            }
            while (offset < data.Length);
        }

        static void WritePreLogin(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION (0x02: not supported, so no TLS), INSTOPT, THREADID, MARS:
            // token, big-endian offset and length, then 0xFF and the data.
            byte[] lengths = { 6, 1, 1, 4, 1 };
            int offset = lengths.Length * 5 + 1;
            for (byte option = 0; option < lengths.Length; option++)
            {
                w.Write(new byte[] { option, (byte)(offset >> 8), (byte)offset, 0, lengths[option] });
                offset += lengths[option];
            }
            w.Write((byte)0xFF);
            w.Write(Version);
            w.Write(new byte[] { 0, 0, 0x02, 0, 0, 0, 0, 0, 0 });
        }

        static void WriteLogin(BinaryWriter w, byte[] login)
        {
            // Any login is accepted. LOGIN7 holds offset and length of the database name at byte 68.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            // With no database named in LOGIN7, the ENVCHANGE names mdc, where SQL Server would
            // name the login's default database.
            WriteToken(w, 0xE3, () => { w.Write((byte)1); WriteBVarChar(w, database.Length > 0 ? database : "mdc"); WriteBVarChar(w, "master"); });
            WriteToken(w, 0xE3, () => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            WriteToken(w, 0xAD, () =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(w, "Microsoft SQL Server");
                w.Write(Version);
            });
            WriteDone(w, Done, 0, 0, 0);
        }

        // A SQL batch, or an RPC of sp_executesql: each statement's result set or row count, or the first error.
        void Execute(BinaryWriter w, byte[] message, bool rpc)
        {
            try
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.BaseStream.Position = r.ReadUInt32();   // ALL_HEADERS
                var parameters = new List<NpgsqlParameter>();
                string sql = rpc ? ReadRpc(r, parameters) : Encoding.Unicode.GetString(r.ReadBytes(message.Length));
                List<string> statements = TSql.Split(sql);
                object scopeIdentity = null;
                for (int i = 0; i < statements.Count; i++)
                {
                    var part = new BinaryWriter(new MemoryStream());
                    long rows;
                    bool select;
                    using (var command = new NpgsqlCommand(TSql.ToPostgres(statements[i], scopeIdentity), Db))
                    {
                        foreach (NpgsqlParameter parameter in parameters)
                            command.Parameters.Add(parameter.Clone());
                        using NpgsqlDataReader reader = command.ExecuteReader();
                        select = reader.FieldCount > 0;
                        rows = select ? WriteRows(part, reader) : reader.RecordsAffected;
                    }
                    bool more = rpc || i < statements.Count - 1;
                    WriteDone(part, rpc ? DoneInProc : Done, (ushort)((more ? 0x01 : 0) | (rows >= 0 ? 0x10 : 0)), (ushort)(select ? 0xC1 : 0), rows);
                    w.Write(((MemoryStream)part.BaseStream).ToArray());
                    // lastval() is the session's last sequence value, including one a trigger
                    // drew, whereas SCOPE_IDENTITY ignores identities made by triggers.
                    if (rows > 0 && TSql.IsInsert(statements[i]))
                        scopeIdentity = LastValue();
                }
                if (rpc)
                {
                    w.Write((byte)0x79);   // RETURNSTATUS
                    w.Write(0);
                    WriteDone(w, DoneProc, 0, 0, 0);
                }
                else if (statements.Count == 0)
                    WriteDone(w, Done, 0, 0, 0);
            }
            catch (Exception ex)
            {
                // Unlike SQL Server, where many errors end only their own statement, the first
                // error here drops the rest of the batch.
                string text = ex is PostgresException pg ? pg.MessageText : ex.Message;
                Console.Error.WriteLine($"SQL Server stand-in: {text}");
                if (ex is not PostgresException)
                {
                    _db?.Dispose();
                    _db = null;
                }
                WriteError(w, text);
                WriteDone(w, rpc ? DoneProc : Done, 0x02, 0, 0);
            }
        }

        object LastValue()
        {
            using var command = new NpgsqlCommand("SELECT lastval()", Db);
            try
            {
                return command.ExecuteScalar();
            }
            catch (PostgresException)
            {
                return null;
            }
        }

        // RPC: proc id 10 (sp_executesql), option flags, then @stmt, @params and the named parameters.
        static string ReadRpc(BinaryReader r, List<NpgsqlParameter> parameters)
        {
            ushort nameLength = r.ReadUInt16();
            string proc = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            if (proc != "10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"The SQL Server stand-in runs no procedure but sp_executesql, not {proc}.");
            r.ReadUInt16();
            string sql = null;
            for (int index = 0; r.BaseStream.Position < r.BaseStream.Length; index++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();   // status flags
                (object value, NpgsqlDbType type) = ReadValue(r);
                if (index == 0)
                    sql = (string)value;
                else if (index > 1)
                    parameters.Add(new NpgsqlParameter(name.TrimStart('@'), type) { Value = value ?? DBNull.Value });
            }
            return sql;
        }

        static (object, NpgsqlDbType) ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            // Only INTN and NVARCHAR/NTEXT parameters are read. SQL Server takes every TDS type,
            // so a date, bit or float parameter here ends the batch with an error.
            switch (type)
            {
                case 0x26:   // INTN
                {
                    byte size = r.ReadByte();
                    object value = r.ReadByte() switch { 0 => null, 1 => (object)(int)r.ReadByte(), 2 => (int)r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
                    return (value, size == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer);
                }
                case 0xE7: case 0x63:   // NVARCHAR, NTEXT (a statement of over 4000 characters)
                {
                    bool isLong = type == 0x63;
                    int size = isLong ? r.ReadInt32() : r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    int length = isLong ? r.ReadInt32() : size == 0xFFFF ? -2 : r.ReadUInt16();
                    byte[] data = length == -2 ? ReadPlp(r) : length == -1 || length == 0xFFFF ? null : r.ReadBytes(length);
                    return (data == null ? null : Encoding.Unicode.GetString(data), NpgsqlDbType.Text);
                }
                default:
                    throw new NotSupportedException($"The SQL Server stand-in takes no parameters of TDS type 0x{type:X2}.");
            }
        }

        // Partially length-prefixed value (NVARCHAR(MAX)): total length, then chunks up to an empty one.
        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0; )
                data.Write(r.ReadBytes((int)chunk));
            return data.ToArray();
        }

        // COLMETADATA and the ROWs; PostgreSQL's types as INT, BIGINT, FLOAT, DATETIME, BIT or NVARCHAR(4000).
        static long WriteRows(BinaryWriter w, NpgsqlDataReader reader)
        {
            int count = reader.FieldCount;
            var kinds = new TypeCode[count];
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                // Decimal columns go out as FLOAT and lose any precision beyond a double, unlike
                // SQL Server's DECIMAL.
                kinds[i] = Type.GetTypeCode(reader.GetFieldType(i)) switch
                {
                    TypeCode.Byte or TypeCode.Int16 or TypeCode.Int32 => TypeCode.Int32,
                    TypeCode.Single or TypeCode.Double or TypeCode.Decimal => TypeCode.Double,
                    var code and (TypeCode.Int64 or TypeCode.DateTime or TypeCode.Boolean) => code,
                    _ => TypeCode.String,
                };
                w.Write(0u);            // user type
                w.Write((ushort)1);     // flags: nullable
                // Every text column is declared NVARCHAR(4000) and cut at 4000 characters in
                // WriteValue, where SQL Server would send the real width or NVARCHAR(MAX) in full.
                w.Write(kinds[i] switch
                {
                    TypeCode.Int32 => new byte[] { 0x26, 4 },
                    TypeCode.Int64 => new byte[] { 0x26, 8 },
                    TypeCode.Double => new byte[] { 0x6D, 8 },
                    TypeCode.DateTime => new byte[] { 0x6F, 8 },
                    TypeCode.Boolean => new byte[] { 0x68, 1 },
                    _ => new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray(),   // 8000 bytes
                });
                WriteBVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                    WriteValue(w, kinds[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
            }
            return rows;
        }

        static void WriteValue(BinaryWriter w, TypeCode kind, object value)
        {
            if (value == null)
            {
                if (kind == TypeCode.String)
                    w.Write(ushort.MaxValue);
                else
                    w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case TypeCode.Int32: w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
                case TypeCode.Int64: w.Write((byte)8); w.Write(Convert.ToInt64(value)); break;
                case TypeCode.Double: w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                case TypeCode.Boolean: w.Write((byte)1); w.Write((bool)value); break;
                case TypeCode.DateTime:
                    long units = (long)Math.Round(((DateTime)value - SqlEpoch).TotalMilliseconds * 0.3);
                    w.Write((byte)8);
                    w.Write((int)(units / 25920000));    // days
                    w.Write((uint)(units % 25920000));   // 1/300 s of the day
                    break;
                default:
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    byte[] bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }

        static void WriteError(BinaryWriter w, string message)
        {
            message = message.Length > 4000 ? message.Substring(0, 4000) : message;
            WriteToken(w, 0xAA, () =>
            {
                // Every error gets number 50000, where SQL Server sends the number of the actual
                // error, so clients cannot tell errors apart by number.
                w.Write(50000);          // number
                w.Write((byte)1);        // state
                w.Write((byte)16);       // class: the client throws a SqlException
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(w, "SqlServerStandIn");
                WriteBVarChar(w, "");
                w.Write(1);              // line
            });
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);   // 0x01 more, 0x02 error, 0x10 count valid, 0x20 attention
            w.Write(command);
            w.Write(Math.Max(rows, 0));
        }

        // A token with a USHORT length before its data.
        static void WriteToken(BinaryWriter w, byte token, Action writeData)
        {
            w.Write(token);
            long start = w.BaseStream.Position;
            w.Write((ushort)0);
            writeData();
            long end = w.BaseStream.Position;
            w.BaseStream.Position = start;
            w.Write((ushort)(end - start - 2));
            w.BaseStream.Position = end;
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
