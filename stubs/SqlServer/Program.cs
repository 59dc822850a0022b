// Stand-in for Microsoft SQL Server, which can't be had here: a TDS 7.4 listener (no TLS) on 127.0.0.1 that takes
// the RPCs System.Data.SqlClient sends (a stored procedure by name, or sp_executesql of "EXEC [schema].proc @a, @b")
// and CALLs the same procedure in MariaDB, the schema being the database. Only what the service's calls use.
// Usage: dotnet SqlServer.dll [port, 1433] [MariaDB connection string]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

// Serves each TDS client on its own task: pre-login and login get fixed replies, and each RPC
// becomes a MariaDB CALL whose result sets, output parameters and status go back as TDS tokens.
int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string mariaDb = args.Length > 1 ? args[1] : "Server=/run/mysqld/mysqld.sock;User ID=root";
// Pre-login answer: VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, each as token, offset, length; then the data.
byte[] preLogin = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 };
byte[] nvarchar = { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 };

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
while (true)
    _ = Serve(await listener.AcceptTcpClientAsync());

async Task Serve(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, data) = await Receive(stream);
                // Packets of any other type, such as SQL batches or attention signals, get no
                // reply here, whereas SQL Server runs a batch and acknowledges an attention.
                if (type == 0x12) await Send(stream, preLogin);
                else if (type == 0x10) await Send(stream, Login());
                else if (type == 0x03) await Send(stream, await Rpc(data));
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
    }
}

static async Task<(byte, byte[])> Receive(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        await stream.ReadExactlyAsync(header);
        var part = new byte[(header[2] << 8 | header[3]) - 8];
        await stream.ReadExactlyAsync(part);
        message.Write(part);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static async Task Send(Stream stream, byte[] message)
{
    for (int at = 0; at == 0 || at < message.Length; at += 4088)
    {
        int length = Math.Min(4088, message.Length - at) + 8;
        var packet = new byte[length];
        packet[0] = 4;
        packet[1] = (byte)(at + 4088 >= message.Length ? 1 : 0);
        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)length;
        Array.Copy(message, at, packet, 8, length - 8);
        await stream.WriteAsync(packet);
    }
}

byte[] Login()
{
    var answer = new MemoryStream();
    var w = new BinaryWriter(answer);
    Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Text(t, "SqlServer stand-in", false); t.Write(new byte[] { 16, 0, 0, 0 }); });
    Token(w, 0xE3, t => { t.Write((byte)1); Text(t, "master", false); Text(t, "", false); });
    Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(nvarchar, 3, 5); t.Write((byte)0); });
    Token(w, 0xE3, t => { t.Write((byte)4); Text(t, "4096", false); Text(t, "4096", false); });
    Done(w, 0xFD, 0, 0, 0);
    return answer.ToArray();
}

async Task<byte[]> Rpc(byte[] data)
{
    var r = new BinaryReader(new MemoryStream(data));
    r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
    int nameLength = r.ReadUInt16();
    string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
    r.ReadUInt16(); // option flags
    var parameters = new List<(string Name, bool Output, byte[] Type, object Value)>();
    while (r.BaseStream.Position < data.Length)
    {
        string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        bool output = (r.ReadByte() & 1) != 0;
        int start = (int)r.BaseStream.Position;
        byte type = r.ReadByte();
        if (type == 0xE7) r.ReadBytes(7); else r.ReadByte();
        byte[] typeInfo = data[start..(int)r.BaseStream.Position];
        int length = type == 0xE7 ? r.ReadUInt16() : r.ReadByte();
        byte[] b = length == 0xFFFF ? null : r.ReadBytes(length);
        object value = b == null || (b.Length == 0 && type != 0xE7) ? null
            : type == 0xE7 ? Encoding.Unicode.GetString(b)
            : type == 0x6D ? (b.Length == 8 ? BitConverter.ToDouble(b) : BitConverter.ToSingle(b))
            : type == 0x68 ? b[0] != 0
            : b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
        parameters.Add((parameter, output, typeInfo, value));
    }

    var answer = new MemoryStream();
    var w = new BinaryWriter(answer);
    try
    {
        await using var connection = new MySqlConnection(mariaDb);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        if (name == "sp_executesql")
        {
            // EXEC passes its arguments by position: CALL the procedure with them in that order.
            var exec = Regex.Match((string)parameters[0].Value, @"^\s*EXEC\s+\[?(\w+)\]?\.\[?(\w+)\]?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var arguments = Regex.Matches(exec.Groups[3].Value, @"@\w+").Select(a => parameters.First(p => p.Name == a.Value).Value).ToList();
            command.CommandText = $"CALL `{exec.Groups[1]}`.`{exec.Groups[2]}`({string.Join(", ", arguments.Select((_, i) => "@p" + i))})";
            for (int i = 0; i < arguments.Count; i++)
                command.Parameters.AddWithValue("@p" + i, arguments[i]);
        }
        else
        {
            // A stored procedure by name: its parameters by name, the output ones InputOutput.
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandText = name.Replace("[", "").Replace("]", "");
            foreach (var p in parameters)
                command.Parameters.Add(new MySqlParameter(p.Name, p.Value) { Direction = p.Output ? System.Data.ParameterDirection.InputOutput : System.Data.ParameterDirection.Input });
        }
        int affected;
        await using (var reader = await command.ExecuteReaderAsync())
        {
            do
            {
                // Each column is reported as bit, bigint, float or nvarchar(4000), whatever its
                // MariaDB type, unlike SQL Server, which reports each column's own type.
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetFieldType(i))).ToArray();
                w.Write((byte)0x81);
                w.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)9);
                    w.Write(types[i]);
                    Text(w, reader.GetName(i), false);
                }
                long rows = 0;
                for (; await reader.ReadAsync(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                        Value(w, types[i], reader.GetValue(i));
                }
                Done(w, 0xFF, 0x10, 0xC1, rows);
            } while (await reader.NextResultAsync());
            affected = reader.RecordsAffected;
        }
        for (int i = 0; i < parameters.Count; i++)
        {
            if (!parameters[i].Output) continue;
            w.Write((byte)0xAC);
            w.Write((ushort)i);
            Text(w, parameters[i].Name, false);
            w.Write((byte)1);
            w.Write(0);
            w.Write((ushort)0);
            w.Write(parameters[i].Type);
            Value(w, parameters[i].Type, command.Parameters[i].Value);
        }
        // The return status is always 0 here, while SQL Server sends the value the procedure
        // returned.
        w.Write((byte)0x79);
        w.Write(0);
        Done(w, 0xFE, affected < 0 ? 0 : 0x10, 0, Math.Max(affected, 0));
    }
    catch (Exception e)
    {
        answer.SetLength(0);
        // The error number is MariaDB's, or 50000 for other exceptions, always at severity 16,
        // whereas SQL Server reports its own numbers and severities.
        Token(w, 0xAA, t => { t.Write(e is MySqlException m ? m.Number : 50000); t.Write((byte)1); t.Write((byte)16); Text(t, e.Message, true); Text(t, "SqlServer stand-in", false); Text(t, name, false); t.Write(0); });
        Done(w, 0xFE, 2, 0, 0);
    }
    return answer.ToArray();
}

// TYPE_INFO of a result column, from the type of its values: bit, bigint, float or nvarchar(4000).
byte[] TypeOf(Type type) =>
    type == typeof(bool) ? new byte[] { 0x68, 1 }
    : type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? new byte[] { 0x6D, 8 }
    : type.IsPrimitive ? new byte[] { 0x26, 8 }
    : nvarchar;

static void Value(BinaryWriter w, byte[] type, object value)
{
    if (value == null || value is DBNull)
    {
        if (type[0] == 0xE7) w.Write((ushort)0xFFFF); else w.Write((byte)0);
    }
    else if (type[0] == 0xE7)
    {
        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        w.Write((ushort)text.Length);
        w.Write(text);
    }
    else
    {
        w.Write(type[1]);
        if (type[0] == 0x68) w.Write(Convert.ToBoolean(value));
        else if (type[0] == 0x6D && type[1] == 4) w.Write(Convert.ToSingle(value));
        else if (type[0] == 0x6D) w.Write(Convert.ToDouble(value));
        else w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, type[1]);
    }
}

static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
{
    var content = new MemoryStream();
    body(new BinaryWriter(content));
    w.Write(type);
    w.Write((ushort)content.Length);
    w.Write(content.ToArray());
}

// B_VARCHAR (1-byte length) or US_VARCHAR (2-byte length), in characters, then UTF-16.
static void Text(BinaryWriter w, string text, bool wide)
{
    if (wide) w.Write((ushort)text.Length); else w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

static void Done(BinaryWriter w, byte token, int status, int command, long count)
{
    w.Write(token);
    w.Write((ushort)status);
    w.Write((ushort)command);
    w.Write(count);
}
