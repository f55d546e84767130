// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1 that
// answers only what RestoreMD sends through Microsoft.Data.SqlClient.
//  - PRELOGIN with TLS (a self-signed certificate made at start), LOGIN7 checked against one SQL login
//    (18456 otherwise), LOGINACK and ENVCHANGE, SQL batches, RPC sp_executesql, attention (cancel).
//  - Sessions from 51 up with the login's program name, host and database (SELECT @@SPID, USE [db]).
//  - RESTORE LOG [db] FROM DISK = N'file' WITH STANDBY = N'undo': reads the file at 1 MB a second in 5% steps,
//    listed meanwhile in sys.dm_exec_requests (command 'RESTORE LOG', percent_complete), then writes the
//    undo file. A backup file starts with "TAPE" as SQL Server's do; restoring the same backup into a
//    database twice fails with 4326.
//  - RestoreMD's KillDBConnections batch and its queries on sys.dm_exec_requests, answered from the live sessions.
// Anything else is refused with error 102.
// Run: dotnet SqlServerStandIn.dll PORT LOGIN PASSWORD DATABASE [DATABASE...]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, PreLogin = 0x12;
    private const ushort DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const int BytesPerSecond = 1 << 20, PacketSize = 4096;
    private const string ServerName = "SqlServerStandIn";
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // Latin1_General_CI_AS

    private readonly TcpListener _listener;
    private readonly string _login, _password;
    private readonly List<string> _databases;
    private readonly X509Certificate2 _certificate;
    private readonly ConcurrentDictionary<int, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, byte> _restored = new(); // database|backup hash
    private int _lastSessionId = 50;

    private sealed class Session
    {
        public int Id;
        public string Program = "", Host = "", Database = "master";
        public required TcpClient Client;
        public Stream Stream = Stream.Null;
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        public CancellationTokenSource Running = new();
        public volatile Request? Request;
    }

    private sealed class Request(string command, string text, string database)
    {
        public string Command = command, Text = text, Database = database;
        public volatile float Percent;
    }

    private sealed class SqlError((int Number, byte State, byte Class, string Message)[] errors) : Exception(errors[0].Message)
    {
        public (int Number, byte State, byte Class, string Message)[] Errors = errors;
    }

    public TdsServer(int port, string login, string password, IEnumerable<string> databases)
    {
        (_login, _password) = (login, password);
        // Only master and the databases named at start exist here; tempdb, model and msdb, which
        // every SQL Server has, are refused at login with 4060 and by USE with 911.
        _databases = ["master", .. databases];
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + ServerName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static async Task Main(string[] args)
    {
        using var server = new TdsServer(int.Parse(args[0]), args[1], args[2], args.Skip(3));
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{args[0]} - databases: {string.Join(", ", args.Skip(3))}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var session in _sessions.Values) session.Client.Dispose();
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        var session = new Session { Client = client };
        try
        {
            var network = client.GetStream();
            session.Stream = network;
            var (_, prelogin) = await ReadMessage(network);
            // A client that offers encryption off, on or required gets ON and runs the whole
            // session over TLS, whereas SQL Server, when not forcing encryption, answers OFF to
            // OFF and encrypts only the LOGIN7 packet.
            byte encryption = ClientEncryption(prelogin) == 2 ? (byte)2 : (byte)1;
            await Send(session, PreloginResponse(encryption));
            if (encryption == 1)
            {
                // TLS records travel inside PRELOGIN packets until the handshake ends, then on the stream itself.
                var wrapper = new PreloginStream(network);
                var ssl = new SslStream(wrapper);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate, EnabledSslProtocols = SslProtocols.Tls12 });
                wrapper.Handshaking = false;
                session.Stream = ssl;
            }
            var (_, login) = await ReadMessage(session.Stream);
            if (!await Login(session, login)) return;
            _sessions[session.Id] = session;
            Task current = Task.CompletedTask;
            while (true)
            {
                var (type, payload) = await ReadMessage(session.Stream);
                if (type == Attention)
                {
                    session.Running.Cancel();
                    await current;
                    await Send(session, Done(DoneAttention, 0, 0));
                    continue;
                }
                await current;
                session.Running = new CancellationTokenSource();
                current = Run(session, type, payload, session.Running.Token);
            }
        }
        catch
        {
            // The client went away or the session was killed.
        }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            session.Running.Cancel();
            client.Dispose();
        }
    }

    private async Task<bool> Login(Session session, byte[] p)
    {
        string Text(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        // The password is sent with each byte's halves swapped and XORed with 0xA5.
        var scrambled = p.AsSpan(BitConverter.ToUInt16(p, 44), BitConverter.ToUInt16(p, 46) * 2).ToArray();
        string password = Encoding.Unicode.GetString(scrambled.Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray());
        string user = Text(40), database = Text(68);
        session.Host = Text(36);
        session.Program = Text(48);
        session.Id = Interlocked.Increment(ref _lastSessionId);
        if (user != _login || password != _password)
        {
            await Send(session, Error(0xAA, 18456, 1, 14, $"Login failed for user '{user}'."), Done(DoneError, 0, 0));
            return false;
        }
        database = database == "" ? "master" : database;
        if (!_databases.Contains(database, StringComparer.OrdinalIgnoreCase))
        {
            await Send(session, Error(0xAA, 4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."), Done(DoneError, 0, 0));
            return false;
        }
        session.Database = database;
        // Login answers with only the database, collation and packet size changes and LOGINACK,
        // whereas SQL Server also sends a language change and informational messages 5701 and
        // 5703; the packet size the client asked for is confirmed, yet Send still cuts replies at
        // 4096 bytes.
        await Send(session,
            EnvChange(1, database, "master"),
            Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); }),
            EnvChange(4, BitConverter.ToInt32(p, 8).ToString(), PacketSize.ToString()),
            Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "Microsoft SQL Server"); w.Write(new byte[] { 16, 0, 0x03, 0xE8 }); }),
            Done(0, 0, 0));
        return true;
    }

    private async Task Run(Session session, byte type, byte[] payload, CancellationToken token)
    {
        byte[][] response;
        try
        {
            int start = BitConverter.ToInt32(payload, 0); // ALL_HEADERS
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            string sql = type == Rpc ? ReadSpExecuteSql(payload, start, parameters)
                : type == SqlBatch ? Encoding.Unicode.GetString(payload, start, payload.Length - start)
                : throw new SqlError([(102, 1, 15, $"The stand-in does not take TDS message type {type}.")]);
            response = await Execute(session, sql.Trim(), parameters, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (SqlError ex)
        {
            response = [.. ex.Errors.Select(e => Error(0xAA, e.Number, e.State, e.Class, e.Message)), Done(DoneError, 0, 0)];
        }
        catch (Exception ex)
        {
            response = [Error(0xAA, 50000, 1, 16, ex.Message), Done(DoneError, 0, 0)];
        }
        try { if (!token.IsCancellationRequested) await Send(session, response); }
        catch { /* connection gone */ }
    }

    private async Task<byte[][]> Execute(Session session, string sql, Dictionary<string, object?> parameters, CancellationToken token)
    {
        var lead = new List<byte[]>();
        // A database change sends only the ENVCHANGE, whereas SQL Server also sends informational
        // message 5701 saying the database context changed.
        Match m = Regex.Match(sql, @"^USE\s+\[((?:[^\]]|\]\])+)\]\s*;?", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            string database = m.Groups[1].Value.Replace("]]", "]");
            if (!_databases.Contains(database, StringComparer.OrdinalIgnoreCase))
                throw new SqlError([(911, 1, 16, $"Database '{database}' does not exist. Make sure that the name is entered correctly.")]);
            lead.Add(EnvChange(1, database, session.Database));
            session.Database = database;
            sql = sql[m.Length..].Trim();
            if (sql == "") return [.. lead, Done(0, 0, 0)];
        }

        if (Regex.IsMatch(sql, @"^SELECT\s+@@SPID\s*;?$", RegexOptions.IgnoreCase))
            return [.. lead, .. Rows([("", typeof(int))], [[session.Id]])];

        m = Regex.Match(sql, @"^RESTORE\s+LOG\s+\[((?:[^\]]|\]\])+)\]\s+FROM\s+DISK\s*=\s*N'((?:[^']|'')*)'\s+WITH\s+STANDBY\s*=\s*N'((?:[^']|'')*)'\s*;?$", RegexOptions.IgnoreCase);
        if (m.Success)
            return [.. lead, .. await Restore(session, sql, m.Groups[1].Value.Replace("]]", "]"), m.Groups[2].Value.Replace("''", "'"), m.Groups[3].Value.Replace("''", "'"), token)];

        // The kill batch is recognised only by these two fragments, and only the quoted program
        // name and the db_id argument are read from it; SQL Server would run the whole batch as
        // written.
        if (sql.Contains("FROM sys.dm_exec_sessions", StringComparison.OrdinalIgnoreCase) && sql.Contains("EXEC(@kill)", StringComparison.OrdinalIgnoreCase))
        {
            // KillDBConnections: the other user sessions on db_id('X') whose program is not the one named.
            string program = Regex.Match(sql, @"program_name\s*!=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase).Groups[1].Value.Replace("''", "'");
            string database = Regex.Match(sql, @"db_id\('((?:[^']|'')*)'\)", RegexOptions.IgnoreCase).Groups[1].Value.Replace("''", "'");
            var victims = _sessions.Values.Where(s => s.Id != session.Id && !s.Program.Equals(program, StringComparison.OrdinalIgnoreCase)
                && s.Database.Equals(database, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.Id).ToList();
            foreach (var victim in victims)
            {
                victim.Running.Cancel();
                victim.Client.Dispose();
            }
            return [.. lead, .. Rows([("KillList", typeof(string)), ("HostList", typeof(string))],
                [[string.Concat(victims.Select(s => $"kill {s.Id};      ")), string.Concat(victims.Select(s => s.Host + ";     "))]])];
        }

        // Only sessions busy with a RESTORE LOG are listed, whereas in SQL Server
        // sys.dm_exec_requests also lists every other running request, including the asking
        // session's own query.
        if (sql.Contains("FROM sys.dm_exec_requests", StringComparison.OrdinalIgnoreCase))
        {
            var running = _sessions.Values.Select(s => (Session: s, Request: s.Request)).Where(r => r.Request != null).OrderBy(r => r.Session.Id).ToList();
            m = Regex.Match(sql, @"session_id\s*=\s*(@\w+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int id = Convert.ToInt32(parameters[m.Groups[1].Value]);
                return [.. lead, .. Rows([("percent_complete", typeof(float))],
                    running.Where(r => r.Session.Id == id).Select(r => new object?[] { r.Request!.Percent }))];
            }
            m = Regex.Match(sql, @"DB_Name\(r\.database_id\)\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string database = m.Groups[1].Value.Replace("''", "'");
                return [.. lead, .. Rows([("SPID", typeof(int)), ("command", typeof(string)), ("Query", typeof(string)), ("DBName", typeof(string))],
                    running.Where(r => r.Request!.Command.StartsWith("RESTORE") && r.Request.Database.Equals(database, StringComparison.OrdinalIgnoreCase))
                        .Select(r => new object?[] { r.Session.Id, r.Request!.Command, r.Request.Text, r.Request.Database }))];
            }
        }

        // Any statement not matched above fails with 102, where SQL Server would run it.
        throw new SqlError([(102, 1, 15, $"Incorrect syntax near '{sql.Split(' ')[0]}'. (The SQL Server stand-in answers only RestoreMD's statements.)")]);
    }

    private async Task<byte[][]> Restore(Session session, string sql, string database, string file, string undo, CancellationToken token)
    {
        static SqlError Failed(int number, byte state, string message) =>
            new([(number, state, 16, message), (3013, 1, 16, "RESTORE LOG is terminating abnormally.")]);

        if (!_databases.Contains(database, StringComparer.OrdinalIgnoreCase))
            throw Failed(3118, 1, $"The database \"{database}\" does not exist. RESTORE can only create a database when restoring either a full backup or a file backup of the primary file.");
        FileStream backup;
        try { backup = File.OpenRead(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Failed(3201, 2, $"Cannot open backup device '{file}'. Operating system error 2(The system cannot find the file specified.).");
        }
        var request = new Request("RESTORE LOG", sql, database);
        session.Request = request;
        var started = DateTime.UtcNow;
        try
        {
            using (backup)
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Read in twentieths (percent_complete goes up by 5), each taking time in proportion to its size;
                // at least 4 bytes, so that the first holds the whole "TAPE" of a small file.
                var chunk = new byte[Math.Max((int)((backup.Length + 19) / 20), 4)];
                long read = 0;
                int n;
                while ((n = await backup.ReadAtLeastAsync(chunk, chunk.Length, false, token)) > 0)
                {
                    // Only the first four bytes are checked for TAPE, whereas SQL Server reads the
                    // whole media format and would refuse a file that merely starts with them.
                    if (read == 0 && (n < 4 || Encoding.ASCII.GetString(chunk, 0, 4) != "TAPE")) break;
                    hash.AppendData(chunk, 0, n);
                    read += n;
                    await Task.Delay((int)(n * 1000L / BytesPerSecond), token);
                    request.Percent = read * 100f / backup.Length;
                }
                if (read == 0)
                    throw Failed(3241, 0, $"The media family on device '{file}' is incorrectly formed. SQL Server cannot process this media family.");
                // The LSN is the first four bytes of the contents' SHA-256 hash times 100000 plus
                // 1, so the only log-chain check is that the same contents can't go into one
                // database twice; SQL Server compares the backup's LSN range with the database's.
                long lsn = BitConverter.ToUInt32(hash.GetHashAndReset()) * 100000L + 1;
                if (!_restored.TryAdd(database.ToLowerInvariant() + "|" + lsn, 0))
                    throw Failed(4326, 1, $"The log in this backup set terminates at LSN {lsn}, which is too early to apply to the database. A more recent log backup that includes LSN {lsn + 1} can be restored.");
                // The undo file gets one line of text rather than the undo data SQL Server writes,
                // and the page count below is just the file size in 8 KB pages, e.g. 20000 bytes
                // gives (20000 + 8191) / 8192 = 3.
                await File.WriteAllTextAsync(undo, $"SQL Server stand-in undo file: [{database}] standing by after {file}{Environment.NewLine}", token);
                long pages = (read + 8191) / 8192;
                return [
                    Error(0xAB, 4035, 1, 0, $"Processed {pages} pages for database '{database}', file '{database}_log' on file 1."),
                    Error(0xAB, 3014, 1, 0, $"RESTORE LOG successfully processed {pages} pages in {(DateTime.UtcNow - started).TotalSeconds:0.000} seconds."),
                    Done(0, 0, 0)];
            }
        }
        finally
        {
            session.Request = null;
        }
    }

    // ---- TDS messages and tokens ----

    private static async Task<(byte Type, byte[] Payload)> ReadMessage(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            payload.Write(body);
            // Only the end-of-message bit of the status is looked at, so a reset-connection bit
            // that SqlClient sets when it reuses a pooled connection is ignored and the session
            // keeps its current database, whereas SQL Server would reset the session's state.
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private static async Task Send(Session session, params byte[][] tokens)
    {
        byte[] payload = tokens.SelectMany(t => t).ToArray();
        await session.WriteLock.WaitAsync();
        try
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + size == payload.Length ? 0x01 : 0x00);
                (packet[2], packet[3]) = ((byte)((size + 8) >> 8), (byte)(size + 8));
                (packet[4], packet[5], packet[6]) = ((byte)(session.Id >> 8), (byte)session.Id, packetId++);
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                await session.Stream.WriteAsync(packet);
                offset += size;
            } while (offset < payload.Length);
            await session.Stream.FlushAsync();
        }
        finally
        {
            session.WriteLock.Release();
        }
    }

    private static byte ClientEncryption(byte[] p)
    {
        for (int i = 0; i < p.Length && p[i] != 0xFF; i += 5)
            if (p[i] == 0x01) return p[(p[i + 1] << 8) | p[i + 2]];
        return 0;
    }

    private static byte[] PreloginResponse(byte encryption)
    {
        (byte Option, byte[] Data)[] options = [(0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [encryption]), (2, [0]), (3, []), (4, [0])];
        var head = new MemoryStream();
        var data = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach (var (option, bytes) in options)
        {
            head.Write([option, (byte)((offset + data.Length) >> 8), (byte)(offset + data.Length), (byte)(bytes.Length >> 8), (byte)bytes.Length]);
            data.Write(bytes);
        }
        head.WriteByte(0xFF);
        return [.. head.ToArray(), .. data.ToArray()];
    }

    private static byte[] Token(byte type, Action<BinaryWriter> body, bool withLength = true)
    {
        var content = new MemoryStream();
        using (var w = new BinaryWriter(content, Encoding.Unicode, true)) body(w);
        var token = new MemoryStream();
        token.WriteByte(type);
        if (withLength) token.Write(BitConverter.GetBytes((ushort)content.Length));
        content.WriteTo(token);
        return token.ToArray();
    }

    private static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    private static byte[] EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

    /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
    private static byte[] Error(byte type, int number, byte state, byte severity, string message) =>
        Token(type, w =>
        {
            w.Write(number);
            w.Write(state);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, ServerName);
            BVarChar(w, "");
            w.Write(1);
        });

    private static byte[] Done(ushort status, ushort command, long rows) =>
        Token(0xFD, w => { w.Write(status); w.Write(command); w.Write(rows); }, false);

    /// <summary>COLMETADATA, one ROW per row and DONE with the count; columns are int, real or nvarchar(4000).</summary>
    private static byte[][] Rows((string Name, Type Type)[] columns, IEnumerable<object?[]> rows)
    {
        var tokens = new List<byte[]>
        {
            Token(0x81, w =>
            {
                w.Write((ushort)columns.Length);
                foreach (var (name, type) in columns)
                {
                    w.Write(0u);
                    w.Write((ushort)0x0001); // nullable
                    if (type == typeof(string)) { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                    else { w.Write(type == typeof(int) ? (byte)0x26 : (byte)0x6D); w.Write((byte)4); }
                    BVarChar(w, name);
                }
            }, false)
        };
        foreach (var row in rows)
        {
            tokens.Add(Token(0xD1, w =>
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    object? value = row[i];
                    if (columns[i].Type == typeof(string))
                    {
                        if (value == null) { w.Write((ushort)0xFFFF); continue; }
                        byte[] text = Encoding.Unicode.GetBytes((string)value);
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                    else if (value == null) w.Write((byte)0);
                    else { w.Write((byte)4); if (value is int n) w.Write(n); else w.Write(Convert.ToSingle(value)); }
                }
            }, false));
        }
        tokens.Add(Done(DoneCount, 0xC1, tokens.Count - 1));
        return [.. tokens];
    }

    /// <summary>Reads an RPC call of sp_executesql: returns the statement and fills in its parameters.</summary>
    private static string ReadSpExecuteSql(byte[] p, int at, Dictionary<string, object?> parameters)
    {
        var r = new BinaryReader(new MemoryStream(p, at, p.Length - at), Encoding.Unicode);
        ushort nameLength = r.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new SqlError([(2812, 62, 16, $"Could not find stored procedure '{procedure}'.")]);
        r.ReadUInt16(); // option flags
        var values = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte(); // status flags
            byte type = r.ReadByte();
            object? value;
            switch (type)
            {
                case 0x26: case 0x6D: // INTN, FLTN
                    r.ReadByte();
                    int size = r.ReadByte();
                    value = size switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 when type == 0x26 => r.ReadInt32(), 4 => r.ReadSingle(), 8 when type == 0x26 => r.ReadInt64(), _ => r.ReadDouble() };
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    byte[]? bytes;
                    if (max == 0xFFFF)
                    {
                        // PLP: total length, then chunks up to a zero-length one.
                        bool isNull = r.ReadUInt64() == ulong.MaxValue;
                        var plp = new MemoryStream();
                        for (uint chunk; !isNull && (chunk = r.ReadUInt32()) > 0;) plp.Write(r.ReadBytes((int)chunk));
                        bytes = isNull ? null : plp.ToArray();
                    }
                    else
                    {
                        ushort length = r.ReadUInt16();
                        bytes = length == 0xFFFF ? null : r.ReadBytes(length);
                    }
                    value = bytes == null ? null : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                    break;
                default:
                    // Only integer, float and character parameters are read; any other type fails
                    // with 8016, where SQL Server would accept it.
                    throw new SqlError([(8016, 1, 16, $"The stand-in does not read parameter type 0x{type:X2} of {name}.")]);
            }
            values.Add((name, value));
        }
        foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
        return (string?)values[0].Value ?? "";
    }

    /// <summary>During the TLS handshake each record travels inside a PRELOGIN packet; afterwards the stream is passed through.</summary>
    private sealed class PreloginStream(Stream inner) : Stream
    {
        public bool Handshaking = true;
        private int _left;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (!Handshaking) return await inner.ReadAsync(buffer, token);
            if (_left == 0)
            {
                var header = new byte[8];
                await inner.ReadExactlyAsync(header, token);
                _left = ((header[2] << 8) | header[3]) - 8;
            }
            int n = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _left)], token);
            _left -= n;
            return n;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
        {
            if (Handshaking)
                await inner.WriteAsync(new byte[] { PreLogin, 0x01, (byte)((buffer.Length + 8) >> 8), (byte)(buffer.Length + 8), 0, 0, 1, 0 }, token);
            await inner.WriteAsync(buffer, token);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
