// Stands in for Microsoft SQL Server, for running and testing here: a small TDS 7.4 server on loopback
// that takes what System.Data.SqlClient sends (PRELOGIN without encryption, LOGIN7 with SQL
// authentication, SQL batches, transaction manager requests) and hands the T-SQL on to SQLite, one
// database file per catalog in a data folder. It knows only what the event log's statements need:
// IF [NOT] EXISTS (...), BEGIN ... END, CREATE DATABASE, USE, dbo.sysdatabases / dbo.sysobjects,
// [names], N'...', 'MM/dd/yyyy HH:mm:ss:fff' date literals (kept as ISO text).
// Settings, as name=value arguments or else TDS_<NAME> environment variables:
// port (1433), data (folder, "data"), user ("sa"), password ("").
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class TdsError : Exception
{
    public int Number;
    public TdsError(int number, string message) : base(message) { Number = number; }
}

class TdsServer
{
    public static string DataDir, User, Password;
    static long s_tran;

    static void Main(string[] args)
    {
        var a = args.Select(s => s.Split('=', 2)).ToDictionary(p => p[0].ToLowerInvariant(), p => p[1]);
        string Get(string n, string d) => a.TryGetValue(n, out var v) ? v : Environment.GetEnvironmentVariable("TDS_" + n.ToUpperInvariant()) ?? d;
        DataDir = Path.GetFullPath(Get("data", "data"));
        User = Get("user", "sa");
        Password = Get("password", "");
        Directory.CreateDirectory(DataDir);
        Open("master", SqliteOpenMode.ReadWriteCreate).Dispose();
        // Only the loopback address is bound, so clients on other machines cannot connect, unlike
        // SQL Server, which can listen on every interface.
        var l = new TcpListener(IPAddress.Loopback, int.Parse(Get("port", "1433")));
        l.Start();
        Console.WriteLine("listening on " + l.LocalEndpoint);
        while (true)
        {
            var c = l.AcceptTcpClient();
            new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
        }
    }

    public static string DbPath(string name) => Path.Combine(DataDir, name.ToLowerInvariant() + ".db");

    public static SqliteConnection Open(string name, SqliteOpenMode mode)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath(name), Mode = mode, Pooling = false }.ToString());
        c.Open();
        return c;
    }
    public static long NextTran() => Interlocked.Increment(ref s_tran);
}

class Session
{
    static readonly Regex Lexer = new Regex(@"--[^\n]*|/\*[\s\S]*?\*/|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w@#$]+|[<>!]=|<>|\S");
    static readonly HashSet<string> Starters = new HashSet<string> { ";", "IF", "ELSE", "BEGIN", "END", "USE", "CREATE", "INSERT", "SELECT" };
    static readonly string[] DateFormats = { "M/d/yyyy H:mm:ss:fff", "M/d/yyyy H:mm:ss.fff", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss" };
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int PacketSize = 4096;

    readonly TcpClient m_client;
    NetworkStream m_stream;
    readonly MemoryStream m_out = new MemoryStream();
    readonly BinaryWriter w;
    string m_db, m_loginDb;
    long m_tran;
    readonly Dictionary<string, SqliteConnection> m_conns = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, SqliteTransaction> m_trans = new Dictionary<string, SqliteTransaction>(StringComparer.OrdinalIgnoreCase);

    public Session(TcpClient c) { m_client = c; w = new BinaryWriter(m_out); }

    public void Run()
    {
        try
        {
            m_stream = m_client.GetStream();
            while (true)
            {
                var m = Read(out byte type, out byte status);
                // A pool reset here only brings back the login's catalog (and, with 0x08, ends the
                // transaction); SQL Server also resets the session's other settings and state.
                if ((status & 0x18) != 0 && m_loginDb != null)
                {
                    // Reset from the connection pool: back to the login's catalog (0x08 also ends the transaction).
                    if ((status & 0x08) != 0) EndTran(false);
                    m_db = m_loginDb;
                    Tok(0xE3, b => b.Write(new byte[] { 18, 0, 0 }));
                }
                // After a failed login the client closes the connection itself.
                if (type == 0x12) PreLogin();
                else if (type == 0x10) Login(m);
                else if (m_loginDb == null) return;
                else if (type == 0x01) Batch(m);
                else if (type == 0x0E) Request(m);
                else if (type == 0x06) Done(0x20, 0);
                else return;
                Send();
            }
        }
        catch (Exception) { }
        finally
        {
            EndTran(false);
            foreach (var c in m_conns.Values) c.Dispose();
            m_client.Dispose();
        }
    }

    byte[] ReadN(int n)
    {
        var b = new byte[n];
        for (int r = 0, k; r < n; r += k)
            if ((k = m_stream.Read(b, r, n - r)) == 0) throw new EndOfStreamException();
        return b;
    }

    byte[] Read(out byte type, out byte status)
    {
        var m = new MemoryStream();
        type = status = 0;
        for (bool first = true; ; first = false)
        {
            var h = ReadN(8);
            if (first) { type = h[0]; status = h[1]; }
            m.Write(ReadN((h[2] << 8 | h[3]) - 8));
            if ((h[1] & 1) != 0) return m.ToArray();
        }
    }

    void Send()
    {
        var d = m_out.ToArray();
        m_out.SetLength(0);
        for (int off = 0, id = 1; off < d.Length || off == 0; id++)
        {
            int n = Math.Min(PacketSize - 8, d.Length - off), len = n + 8;
            bool last = off + n == d.Length;
            m_stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)(len >> 8), (byte)len, 0, 51, (byte)id, 0 });
            m_stream.Write(d, off, n);
            off += n;
            if (last) break;
        }
    }

    static void BVar(BinaryWriter b, string s) { b.Write((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }

    void Tok(byte token, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        w.Write(token);
        w.Write((ushort)ms.Length);
        w.Write(ms.ToArray());
    }

    void Env(byte type, string value, string old) => Tok(0xE3, b => { b.Write(type); BVar(b, value); BVar(b, old); });

    void Done(ushort status, long count) { w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(count); }

    void Error(int number, byte cls, string message) => Tok(0xAA, b =>
    {
        b.Write(number); b.Write((byte)1); b.Write(cls);
        b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
        BVar(b, "TdsServer"); BVar(b, ""); b.Write(1);
    });

    void PreLogin()
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS
        byte[] ids = { 0, 1, 2, 4 };
        byte[][] data = { new byte[] { 12, 0, 7, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        int off = ids.Length * 5 + 1;
        for (int i = 0; i < ids.Length; off += data[i++].Length)
            w.Write(new byte[] { ids[i], (byte)(off >> 8), (byte)off, 0, (byte)data[i].Length });
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
    }

    void Login(byte[] m)
    {
        string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        var pw = m.Skip(BitConverter.ToUInt16(m, 44)).Take(BitConverter.ToUInt16(m, 46) * 2).Select(c => (byte)((c ^ 0xA5) << 4 | (c ^ 0xA5) >> 4)).ToArray();
        string user = Field(40), db = Field(68);
        if (db.Length == 0) db = "master";
        // Only the single login from the settings is accepted, compared exactly on name and
        // password; SQL Server checks the name and password against its own logins instead.
        if (user != TdsServer.User || Encoding.Unicode.GetString(pw) != TdsServer.Password)
            Error(18456, 14, $"Login failed for user '{user}'.");
        else if (!File.Exists(TdsServer.DbPath(db)))
            Error(4060, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.");
        else
        {
            m_db = m_loginDb = db;
            Env(1, db, "master");
            Tok(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVar(b, "Microsoft SQL Server"); b.Write(new byte[] { 12, 0, 7, 0xD0 }); });
            // The packet size the client asked for is ignored: 4096 is always announced, with the
            // client's request given as the old value, whereas SQL Server takes the client's size
            // within its limits.
            Env(4, PacketSize.ToString(), BitConverter.ToInt32(m, 8).ToString());
            Done(0, 0);
            return;
        }
        Done(2, 0);
    }

    void Request(byte[] m)
    {
        // Only begin, commit and rollback requests are handled, and any other request type fails
        // with 40000; the isolation level and name that a begin request carries are never read.
        int type = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
        try
        {
            if (type == 5)
            {
                if (m_tran != 0) throw new TdsError(3902, "A transaction is already open.");
                m_tran = TdsServer.NextTran();
                Tok(0xE3, b => { b.Write((byte)8); b.Write((byte)8); b.Write(m_tran); b.Write((byte)0); });
            }
            else if (type == 7 || type == 8)
            {
                if (m_tran == 0) throw new TdsError(3902, "The COMMIT TRANSACTION or ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                long old = m_tran;
                EndTran(type == 7);
                Tok(0xE3, b => { b.Write((byte)(type + 2)); b.Write((byte)0); b.Write((byte)8); b.Write(old); });
            }
            else throw new TdsError(40000, $"Transaction request {type} is not supported.");
            Done(0, 0);
        }
        catch (Exception e) { Fail(e); }
    }

    void EndTran(bool commit)
    {
        try
        {
            // Each catalog touched has its own SQLite transaction, committed one after another, so
            // if a later commit throws, the earlier ones stay committed; SQL Server commits a
            // transaction that spans databases as one unit.
            foreach (var t in m_trans.Values)
                if (commit) t.Commit(); else t.Rollback();
        }
        finally
        {
            foreach (var t in m_trans.Values) t.Dispose();
            m_trans.Clear();
            m_tran = 0;
        }
    }

    void Fail(Exception e)
    {
        // Errors raised by SQLite or by this code reach the client as number 50000 with their own
        // message, not under the number SQL Server would give.
        Error(e is TdsError te ? te.Number : 50000, 16, e.Message);
        Done(2, 0);
    }

    void Batch(byte[] m)
    {
        int h = BitConverter.ToInt32(m, 0);
        var t = Lexer.Matches(Encoding.Unicode.GetString(m, h, m.Length - h)).Select(x => x.Value).Where(x => !x.StartsWith("--") && !x.StartsWith("/*")).ToList();
        try
        {
            for (int p = 0; p < t.Count;) Statement(t, ref p, true);
            Done(0, 0);
        }
        catch (Exception e) { Fail(e); }
    }

    static bool Is(List<string> t, int p, string word) => p < t.Count && t[p].Equals(word, StringComparison.OrdinalIgnoreCase);

    static string Name(string s) => s[0] == '[' ? s[1..^1] : s;

    void Statement(List<string> t, ref int p, bool run)
    {
        if (p >= t.Count) throw new TdsError(102, "Incorrect syntax near the end of the batch.");
        string k = t[p].ToUpperInvariant();
        if (k == ";") p++;
        else if (k == "IF")
        {
            int q = Is(t, p + 1, "NOT") ? p + 2 : p + 1, e = q + 1;
            if (!Is(t, q, "EXISTS") || !Is(t, e, "(")) throw new TdsError(102, $"Incorrect syntax near '{t[p]}': only IF [NOT] EXISTS (...) is supported.");
            for (int depth = 0; e < t.Count && (depth += t[e] == "(" ? 1 : t[e] == ")" ? -1 : 0) > 0; e++) ;
            bool v = run && Convert.ToInt64(Execute("SELECT " + Sql(t, p + 1, e + 1), false, false)) != 0;
            p = e + 1;
            Statement(t, ref p, run && v);
            if (Is(t, p, "ELSE")) { p++; Statement(t, ref p, run && !v); }
        }
        else if (k == "BEGIN")
        {
            for (p++; !Is(t, p, "END");) Statement(t, ref p, run);
            p++;
        }
        else if (k == "USE" && p + 1 < t.Count)
        {
            string db = Name(t[p + 1]);
            p += 2;
            if (!run) return;
            if (!File.Exists(TdsServer.DbPath(db))) throw new TdsError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
            Env(1, db, m_db);
            m_db = db;
        }
        else if (k == "CREATE" && Is(t, p + 1, "DATABASE") && p + 2 < t.Count)
        {
            string db = Name(t[p + 2]);
            p += 3;
            if (!run) return;
            if (!Regex.IsMatch(db, @"^\w+$")) throw new TdsError(102, $"Incorrect syntax near '{db}'.");
            if (File.Exists(TdsServer.DbPath(db))) throw new TdsError(1801, $"Database '{db}' already exists. Choose a different database name.");
            TdsServer.Open(db, SqliteOpenMode.ReadWriteCreate).Dispose();
            Done(1, 0);
        }
        else
        {
            int e = p + 1;
            for (int depth = 0; e < t.Count; e++)
            {
                string u = t[e].ToUpperInvariant();
                if (u == "(") depth++;
                else if (u == ")") depth--;
                else if (depth == 0 && Starters.Contains(u) && !(u == "SELECT" && k is "INSERT" or "CREATE")) break;
            }
            if (run) Execute(Sql(t, p, e), k == "INSERT");
            p = e;
        }
    }

    // T-SQL tokens to SQLite text.
    static string Sql(List<string> t, int a, int b)
    {
        var sb = new StringBuilder();
        for (int i = a; i < b; i++)
        {
            string x = t[i], u = x.ToUpperInvariant(), next = i + 1 < b ? t[i + 1].ToUpperInvariant() : "";
            if ((u == "DBO" || u == "[DBO]") && next == ".") { i++; continue; }
            if (x[0] == '[') x = "\"" + x[1..^1].Replace("]]", "]").Replace("\"", "\"\"") + "\"";
            else if (x[0] == '\'' || x.Length > 1 && x[1] == '\'') x = Literal(x);
            if (sb.Length > 0 && x != "." && sb[^1] != '.') sb.Append(' ');
            sb.Append(x);
        }
        return sb.ToString();
    }

    static string Literal(string x)
    {
        if (x[0] != '\'') x = x.Substring(1);
        string v = x[1..^1].Replace("''", "'");
        return DateTime.TryParseExact(v, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'" : x;
    }

    SqliteConnection Connection()
    {
        if (!m_conns.TryGetValue(m_db, out var c))
        {
            c = TdsServer.Open(m_db, SqliteOpenMode.ReadWrite);
            using (var k = c.CreateCommand())
            {
                // sysobjects shows only the current file's tables (U) and views (V), and
                // sysdatabases is refilled with the names of the data folder's .db files before
                // each statement that mentions it; SQL Server's catalogs hold many more object
                // kinds and columns.
                k.CommandText = "CREATE TEMP TABLE sysdatabases (name TEXT COLLATE NOCASE);" +
                    "CREATE TEMP VIEW sysobjects AS SELECT name COLLATE NOCASE AS name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM main.sqlite_master WHERE type IN ('table', 'view')";
                k.ExecuteNonQuery();
            }
            m_conns[m_db] = c;
        }
        return c;
    }

    // Runs one statement; a query's rows go to the client, or with rows == false its first value is returned.
    object Execute(string sql, bool count, bool rows = true)
    {
        var c = Connection();
        using var k = c.CreateCommand();
        if (m_tran != 0)
        {
            if (!m_trans.TryGetValue(m_db, out var tr)) m_trans[m_db] = tr = c.BeginTransaction();
            k.Transaction = tr;
        }
        if (sql.Contains("sysdatabases", StringComparison.OrdinalIgnoreCase))
        {
            k.CommandText = "DELETE FROM temp.sysdatabases";
            k.ExecuteNonQuery();
            k.CommandText = "INSERT INTO temp.sysdatabases VALUES ($name)";
            var name = k.Parameters.Add("$name", SqliteType.Text);
            foreach (var f in Directory.GetFiles(TdsServer.DataDir, "*.db"))
            {
                name.Value = Path.GetFileNameWithoutExtension(f);
                k.ExecuteNonQuery();
            }
            k.Parameters.Clear();
        }
        k.CommandText = sql;
        if (!rows) return k.ExecuteScalar();
        long start = m_out.Length;
        try { return Rows(k, count); }
        catch { m_out.SetLength(start); throw; }
    }

    object Rows(SqliteCommand k, bool count)
    {
        using var r = k.ExecuteReader();
        int n = r.FieldCount;
        long rowCount = 0;
        if (n > 0)
        {
            var kinds = new char[n];
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                string type = r.GetDataTypeName(i).ToUpperInvariant();
                // Wire types are chosen from SQLite's declared type names: dates, integers and
                // floating values keep a typed column, and every other declared type, decimals
                // included, goes to the client as a Unicode string.
                kinds[i] = type.Contains("DATE") || type.Contains("TIME") ? 'd' : type == "INTEGER" || type.Contains("BIGINT") ? 'l'
                    : type.Contains("INT") ? 'i' : type is "REAL" or "FLOAT" or "DOUBLE" ? 'f' : 's';
                w.Write(0); w.Write((ushort)1);
                switch (kinds[i])
                {
                    case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                }
                BVar(w, r.GetName(i));
            }
            while (r.Read())
            {
                rowCount++;
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    if (r.IsDBNull(i))
                    {
                        if (kinds[i] == 's') w.Write(ulong.MaxValue); else w.Write((byte)0);
                        continue;
                    }
                    switch (kinds[i])
                    {
                        case 'd': var d = new SqlDateTime(r.GetDateTime(i)); w.Write((byte)8); w.Write(d.DayTicks); w.Write(d.TimeTicks); break;
                        case 'i': w.Write((byte)4); w.Write(r.GetInt32(i)); break;
                        case 'l': w.Write((byte)8); w.Write(r.GetInt64(i)); break;
                        case 'f': w.Write((byte)8); w.Write(r.GetDouble(i)); break;
                        default:
                            var s = Encoding.Unicode.GetBytes(r.GetString(i));
                            w.Write((ulong)s.Length);
                            if (s.Length > 0) { w.Write(s.Length); w.Write(s); }
                            w.Write(0);
                            break;
                    }
                }
            }
        }
        Done((ushort)(n > 0 || count ? 0x11 : 0x01), n > 0 ? rowCount : r.RecordsAffected);
        return null;
    }
}
