// Stand-in for SQL Server, which cannot be had on this machine. It listens for TDS on this machine
// and keeps its data in PostgreSQL: it answers PRELOGIN without encryption and LOGIN7 for the sa
// login and the password given with --sa-password, and runs SQL batches and sp_executesql RPCs.
// A statement "sp_Name args" calls the PostgreSQL function of that name with those arguments;
// master..xp_fixeddrives and master..xp_dirtree are done here over the folders that --drive maps;
// anything else goes to PostgreSQL as it is, with its parameters.
//
//   SqlServer [--port 1433] --sa-password PASSWORD [--pg "Host=/var/run/postgresql;Username=root"]
//             [--drive C=/folder ...]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Each accepted connection gets its own background thread and Session, which reads whole TDS
// messages, sends one reply per message and opens its own PostgreSQL connection at login. Unlike
// SQL Server, it negotiates nothing: the TDS version and packet size it reports are fixed,
// whatever the client asks for.
var options = new Options();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": options.Port = int.Parse(args[i + 1]); break;
        case "--sa-password": options.Password = args[i + 1]; break;
        case "--pg": options.Pg = args[i + 1]; break;
        case "--drive":
            string[] drive = args[i + 1].Split('=', 2);
            options.Drives[char.ToUpperInvariant(drive[0][0])] = drive[1];
            break;
        default: throw new ArgumentException("Unknown option " + args[i]);
    }
}
if (options.Drives.Count == 0)
    options.Drives['C'] = "/";

var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, options.Port) };
if (Socket.OSSupportsIPv6)
    listeners.Add(new TcpListener(IPAddress.IPv6Loopback, options.Port));
foreach (TcpListener listener in listeners)
{
    listener.Start();
    new Thread(() =>
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, options).Run()) { IsBackground = true }.Start();
        }
    }) { IsBackground = true }.Start();
}
Console.WriteLine("SQL Server stand-in listening on localhost:" + options.Port);
Thread.Sleep(Timeout.Infinite);

class Options
{
    public int Port = 1433;
    public string Password = "";
    public string Pg = "Host=/var/run/postgresql;Username=root";
    public Dictionary<char, string> Drives = new();
}

/// <summary>The kinds of column this stand-in sends, each with its TDS type.</summary>
enum Kind { Int, BigInt, Bit, Float, DateTime, Text }

/// <summary>Token stream of one server message, little-endian as TDS wants it.</summary>
class Tokens
{
    public readonly MemoryStream Data = new();
    public void Byte(int b) => Data.WriteByte((byte)b);
    public void Bytes(byte[] b) => Data.Write(b, 0, b.Length);
    public void UShort(int v) { Byte(v); Byte(v >> 8); }
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void Done(int token, int status, long count) { Byte(token); UShort(status); UShort(0xC1); Long(count); }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        Byte(0xE3); UShort(3 + 2 * (newValue.Length + oldValue.Length)); Byte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void Error(int number, int severity, string message)
    {
        Byte(0xAA);
        UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "localhost".Length + 1 + 4);
        Int(number); Byte(1); Byte(severity); UsVarChar(message); BVarChar("localhost"); BVarChar(""); Int(1);
    }

    public void ColumnMetadata(IList<string> names, IList<Kind> kinds)
    {
        Byte(0x81); UShort(names.Count);
        for (int i = 0; i < names.Count; i++)
        {
            Int(0); UShort(0x0001);
            switch (kinds[i])
            {
                case Kind.Int: Byte(0x26); Byte(4); break;
                case Kind.BigInt: Byte(0x26); Byte(8); break;
                case Kind.Bit: Byte(0x68); Byte(1); break;
                case Kind.Float: Byte(0x6D); Byte(8); break;
                case Kind.DateTime: Byte(0x2A); Byte(7); break;
                default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
            }
            BVarChar(names[i]);
        }
    }

    public void Row(IList<Kind> kinds, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < kinds.Count; i++)
        {
            object v = values[i];
            if (v == null || v is DBNull)
            {
                if (kinds[i] == Kind.Text) UShort(0xFFFF); else Byte(0);
                continue;
            }
            switch (kinds[i])
            {
                case Kind.Int: Byte(4); Int(Convert.ToInt32(v)); break;
                case Kind.BigInt: Byte(8); Long(Convert.ToInt64(v)); break;
                case Kind.Bit: Byte(1); Byte((bool)v ? 1 : 0); break;
                case Kind.Float: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case Kind.DateTime:
                    long ticks = v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue).Ticks : ((DateTime)v).Ticks;
                    Byte(8);
                    Bytes(BitConverter.GetBytes(ticks % TimeSpan.TicksPerDay)[..5]);
                    Bytes(BitConverter.GetBytes((int)(ticks / TimeSpan.TicksPerDay))[..3]);
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    UShort(text.Length); Bytes(text);
                    break;
            }
        }
    }

    public static Kind KindOf(Type t)
    {
        if (t == typeof(int) || t == typeof(short) || t == typeof(byte)) return Kind.Int;
        if (t == typeof(long)) return Kind.BigInt;
        if (t == typeof(bool)) return Kind.Bit;
        // decimal values are sent as float, so clients get a double where SQL Server would send a
        // decimal type.
        if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return Kind.Float;
        if (t == typeof(DateTime) || t == typeof(DateOnly)) return Kind.DateTime;
        return Kind.Text;
    }
}

/// <summary>One client connection and the PostgreSQL connection that serves it.</summary>
class Session(TcpClient client, Options options)
{
    private NetworkStream _stream;
    private NpgsqlConnection _pg;
    private byte _packetId;

    public void Run()
    {
        try
        {
            using (client)
            {
                _stream = client.GetStream();
                while (true)
                {
                    (int type, byte[] body) = ReadMessage();
                    if (body == null)
                        break;
                    Tokens t = new();
                    switch (type)
                    {
                        case 0x12: PreLogin(t); break;
                        case 0x10:
                            if (!Login(body, t)) { Send(t); return; }
                            break;
                        case 0x01:
                            int headers = BitConverter.ToInt32(body, 0);
                            Execute(Encoding.Unicode.GetString(body, headers, body.Length - headers), [], t, false);
                            break;
                        case 0x03: Rpc(body, t); break;
                        // An attention only gets its acknowledging DONE and nothing is cancelled,
                        // since the request before it has already been answered, while SQL Server
                        // stops the request that is still running.
                        case 0x06: t.Done(0xFD, 0x20, 0); break;
                        default: t.Error(50000, 16, "Unsupported TDS message " + type); t.Done(0xFD, 0x02, 0); break;
                    }
                    Send(t);
                }
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally { _pg?.Dispose(); }
    }

    private (int, byte[]) ReadMessage()
    {
        MemoryStream body = new();
        byte[] header = new byte[8];
        int type;
        do
        {
            if (!ReadExactly(header))
                return (0, null);
            type = header[0];
            byte[] part = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(part))
                return (0, null);
            body.Write(part);
        } while ((header[1] & 0x01) == 0);
        return (type, body.ToArray());
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    /// <summary>Sends the tokens as tabular-result packets of at most 4096 bytes.</summary>
    private void Send(Tokens t)
    {
        byte[] data = t.Data.ToArray();
        int offset = 0;
        do
        {
            int len = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + len == data.Length;
            byte[] packet = new byte[len + 8];
            packet[0] = 0x04; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((len + 8) >> 8); packet[3] = (byte)(len + 8);
            packet[6] = ++_packetId;
            Array.Copy(data, offset, packet, 8, len);
            _stream.Write(packet);
            offset += len;
        } while (offset < data.Length);
    }

    private static void PreLogin(Tokens t)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
        byte[][] values = { [15, 0, 0x07, 0xD0, 0, 0], [2], [0], [], [0] };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            t.Byte(i); t.Byte(offset >> 8); t.Byte(offset); t.Byte(0); t.Byte(values[i].Length);
            offset += values[i].Length;
        }
        t.Byte(0xFF);
        foreach (byte[] v in values)
            t.Bytes(v);
    }

    private bool Login(byte[] b, Tokens t)
    {
        string Field(int at, bool password = false)
        {
            int ib = BitConverter.ToUInt16(b, at), cch = BitConverter.ToUInt16(b, at + 2);
            byte[] s = b[ib..(ib + 2 * cch)];
            if (password)
            {
                // TDS's password encoding: each byte has its nibbles swapped and is XORed with 0xA5.
                for (int i = 0; i < s.Length; i++)
                {
                    int x = s[i] ^ 0xA5;
                    s[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
                }
            }
            return Encoding.Unicode.GetString(s);
        }
        string user = Field(40), password = Field(44, true), database = Field(68);
        if (database.Length == 0)
            database = "master";
        if (user != "sa" || password != options.Password)
        {
            t.Error(18456, 14, "Login failed for user '" + user + "'.");
            t.Done(0xFD, 0x02, 0);
            return false;
        }
        try
        {
            _pg = new NpgsqlConnection(options.Pg + ";Database=" + database.ToLowerInvariant());
            _pg.Open();
        }
        catch (Exception ex)
        {
            t.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. " + ex.Message);
            t.Done(0xFD, 0x02, 0);
            return false;
        }
        t.EnvChange(1, database, "master");
        t.Byte(0xE3); t.UShort(1 + 1 + Tokens.Collation.Length + 1); t.Byte(7); t.Byte(Tokens.Collation.Length); t.Bytes(Tokens.Collation); t.Byte(0);
        // The packet size is reported as 4096 whatever the login asked for, where SQL Server
        // agrees to the size the client requested.
        t.EnvChange(4, "4096", "4096");
        const string program = "Microsoft SQL Server";
        t.Byte(0xAD); t.UShort(1 + 4 + 1 + 2 * program.Length + 4);
        // TDS 7.4 is acknowledged whatever version the login sent, where SQL Server answers with
        // the version it settles on with the client.
        t.Byte(1); t.Bytes([0x74, 0x00, 0x00, 0x04]); t.BVarChar(program); t.Bytes([15, 0, 0x07, 0xD0]);
        t.Done(0xFD, 0, 0);
        return true;
    }

    /// <summary>Runs sp_executesql: its statement with the parameters that follow the declaration.</summary>
    private void Rpc(byte[] b, Tokens t)
    {
        int p = BitConverter.ToInt32(b, 0);
        int nameLen = BitConverter.ToUInt16(b, p); p += 2;
        string proc;
        if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(b, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(b, p); p += 2; }
        else { proc = Encoding.Unicode.GetString(b, p, 2 * nameLen); p += 2 * nameLen; }
        p += 2;
        List<(string, object)> parameters = [];
        while (p < b.Length)
        {
            string name = Encoding.Unicode.GetString(b, p + 1, 2 * b[p]);
            p += 1 + 2 * b[p] + 1;
            parameters.Add((name, ReadValue(b, ref p)));
        }
        // Only sp_executesql is run; any other procedure, which SQL Server would execute, gets
        // error 2812 here.
        if (proc == "sp_executesql" && parameters.Count > 0)
            Execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), t, true);
        else
        {
            t.Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
            t.Done(0xFF, 0x03, 0);
        }
        // The return status is always 0 and no output parameter values are sent back, unlike SQL
        // Server.
        t.Byte(0x79); t.Int(0);
        t.Done(0xFE, 0, 0);
    }

    /// <summary>Reads one parameter's TYPE_INFO and value; NULL gives DBNull.</summary>
    private static object ReadValue(byte[] b, ref int p)
    {
        byte type = b[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
            {
                p++;
                int len = b[p++];
                byte[] v = b[p..(p + len)];
                p += len;
                if (len == 0) return DBNull.Value;
                switch (type)
                {
                    case 0x26: return len == 1 ? v[0] : len == 2 ? BitConverter.ToInt16(v) : len == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
                    case 0x68: return v[0] != 0;
                    case 0x6D: return len == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                    default:
                        return len == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddTicks((long)Math.Round(BitConverter.ToUInt32(v, 4) * 100000m / 3m));
                }
            }
            case 0x6A: case 0x6C:
            {
                p++;
                byte scale = b[p + 1];
                p += 2;
                int len = b[p++];
                if (len == 0) return DBNull.Value;
                decimal value = (decimal)new BigInteger(b[(p + 1)..(p + len)], isUnsigned: true);
                for (int i = 0; i < scale; i++) value /= 10;
                value = b[p] == 1 ? value : -value;
                p += len;
                return value;
            }
            case 0x2A: case 0x28:
            {
                if (type == 0x2A) p++;
                int len = b[p++];
                if (len == 0) return DBNull.Value;
                byte[] v = b[p..(p + len)];
                p += len;
                byte[] time = new byte[8], date = new byte[4];
                Array.Copy(v, 0, time, 0, len - 3);
                Array.Copy(v, len - 3, date, 0, 3);
                int scale = type == 0x2A ? b[p - len - 2] : 0;
                long units = BitConverter.ToInt64(time);
                for (int i = scale; i < 7; i++) units *= 10;
                return new DateTime(BitConverter.ToInt32(date) * TimeSpan.TicksPerDay + (type == 0x2A ? units : 0));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
            {
                int max = BitConverter.ToUInt16(b, p);
                p += 2 + 5;
                byte[] v;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(b, p);
                    p += 8;
                    if (total == ulong.MaxValue) return DBNull.Value;
                    MemoryStream chunks = new();
                    for (int n; (n = BitConverter.ToInt32(b, p)) != 0; p += n) { p += 4; chunks.Write(b, p, n); }
                    p += 4;
                    v = chunks.ToArray();
                }
                else
                {
                    int len = BitConverter.ToUInt16(b, p);
                    p += 2;
                    if (len == 0xFFFF) return DBNull.Value;
                    v = b[p..(p + len)];
                    p += len;
                }
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
            }
            default:
                // A parameter of any other type ends the session, since Run catches the exception
                // and closes the connection, where SQL Server accepts such types.
                throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
        }
    }

    /// <summary>Runs one statement and adds its results (or its error) to t.</summary>
    private void Execute(string sql, List<(string, object)> parameters, Tokens t, bool inProc)
    {
        // Inside an RPC every DONEINPROC is followed by more tokens; a batch's last DONE ends it.
        int done = inProc ? 0xFF : 0xFD, last = inProc ? 0x11 : 0x10, failed = inProc ? 0x03 : 0x02;
        Match m = Regex.Match(sql, @"^\s*master\.\.xp_(fixeddrives|dirtree)\b\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (m.Success)
        {
            List<object[]> rows = [];
            List<Kind> kinds = [Kind.Text, Kind.Int, Kind.Int];
            if (m.Groups[1].Value.Equals("fixeddrives", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var drive in options.Drives.OrderBy(d => d.Key))
                    rows.Add([drive.Key.ToString(), (int)(new DriveInfo(drive.Value).AvailableFreeSpace / (1024 * 1024))]);
                kinds.RemoveAt(2);
                t.ColumnMetadata(["drive", "MB free"], kinds);
            }
            else
            {
                // Only the path argument is used: the depth and file arguments are ignored and the
                // listing is always one level with files, where SQL Server's xp_dirtree follows
                // both.
                string arg = m.Groups[2].Value.Split(',')[0].Trim();
                object path = arg.StartsWith('@') ? parameters.FirstOrDefault(x => x.Item1.Equals(arg, StringComparison.OrdinalIgnoreCase)).Item2 : arg.Trim('\'');
                rows = DirTree(Convert.ToString(path));
                t.ColumnMetadata(["subdirectory", "depth", "file"], kinds);
            }
            foreach (object[] row in rows)
                t.Row(kinds, row);
            t.Done(done, last, rows.Count);
            return;
        }
        m = Regex.Match(sql, @"^\s*(?:exec(?:ute)?\s+)?(sp_\w+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (m.Success)
            sql = "SELECT * FROM " + m.Groups[1].Value + "(" + m.Groups[2].Value + ")";
        try
        {
            using NpgsqlCommand cmd = new(sql, _pg);
            foreach ((string name, object value) in parameters)
                cmd.Parameters.AddWithValue(name.TrimStart('@'), value);
            using NpgsqlDataReader r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0 || r.GetDataTypeName(0) == "void")
                    continue;
                List<string> names = [];
                List<Kind> kinds = [];
                for (int i = 0; i < r.FieldCount; i++) { names.Add(r.GetName(i)); kinds.Add(Tokens.KindOf(r.GetFieldType(i))); }
                t.ColumnMetadata(names, kinds);
                int count = 0;
                object[] values = new object[r.FieldCount];
                for (; r.Read(); count++)
                {
                    r.GetValues(values);
                    t.Row(kinds, values);
                }
                t.Done(done, 0x11, count);
            } while (r.NextResult());
            t.Done(done, last, Math.Max(r.RecordsAffected, 0));
        }
        catch (Exception ex)
        {
            t.Error(50000, 16, ex.Message);
            t.Done(done, failed, 0);
        }
    }

    /// <summary>xp_dirtree @path, 1, 1: the folders and files one level under the mapped folder.</summary>
    private List<object[]> DirTree(string path)
    {
        string[] parts = path.Replace('\\', '/').Split(':', 2);
        List<object[]> rows = [];
        if (parts.Length < 2 || parts[0].Length != 1 || !options.Drives.TryGetValue(char.ToUpperInvariant(parts[0][0]), out string root))
            return rows;
        DirectoryInfo dir = new(Path.Combine(root, parts[1].TrimStart('/')));
        if (!dir.Exists)
            return rows;
        foreach (FileSystemInfo entry in dir.GetFileSystemInfos().OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.Ordinal))
            rows.Add([entry.Name, 1, entry is FileInfo ? 1 : 0]);
        return rows;
    }
}
