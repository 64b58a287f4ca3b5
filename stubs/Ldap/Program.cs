// Stand-in for the Active Directory LDAP directory that Torridor's LdapProvider binds to.
// A small LDAPv3 server (BER via System.Formats.Asn1) serving the users in users.json, with only
// what LdapProvider uses:
//   - simple Bind by userPrincipalName; wrong password / unknown user -> invalidCredentials (49)
//     with an AD-style message "..., data 52e, ..."; disabled (533), locked (775) and
//     password-expired (532) accounts likewise.
//   - Search (after a successful bind), subtree scope only, with an equality filter such as
//     (userPrincipalName=...); objectGUID as 16 raw bytes plus mail, displayName, sAMAccountName
//     and userPrincipalName; SearchResultEntry... then SearchResultDone.
//   - Unbind closes; Abandon is ignored; add/modify/delete/modDN/compare are refused with
//     unwillingToPerform (53), any other operation with a notice of disconnection.
//   - Plain LDAP on --port (default 3890).
// Users: a JSON array in users.json beside the program, each
//   { "upn", "password", "displayName", "mail", "sAMAccountName", "objectGUID" (a GUID string, served
//     as the 16 bytes of Guid.ToByteArray()), optional "dn" (default CN=<displayName>,CN=Users,DC=..
//     from the UPN's domain), optional "disabled" / "locked" / "passwordExpired" (true/false) }.
// Usage: LdapStub [--port 3890]
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

// Serves the users from users.json over plain LDAP on the loopback address. Each accepted
// connection runs its own Session, which reads whole BER messages, answers simple binds against
// the user list and, once bound, answers equality searches. Those searches run over entries that
// UserDirectory builds once at startup and that every session shares.
int port = 3890;
string usersPath = Path.Combine(AppContext.BaseDirectory, "users.json");
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        default:
            Console.Error.WriteLine("usage: LdapStub [--port 3890]");
            return 2;
    }
}

var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(usersPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? [];
var directory = new UserDirectory(users);
Console.WriteLine($"LDAP stub: {users.Count} user(s) from {usersPath}; naming contexts: {string.Join("; ", directory.NamingContexts)}");

await Listen(port);
return 0;

async Task Listen(int listenPort)
{
    var listener = new TcpListener(IPAddress.Loopback, listenPort);
    listener.Start();
    Console.WriteLine($"Listening on ldap://127.0.0.1:{listenPort}");
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            var peer = client.Client.RemoteEndPoint?.ToString();
            try
            {
                using (client)
                    await new Session(directory, client.GetStream(), peer).Run();
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                Console.WriteLine($"[{peer}] connection ended: {ex.Message}");
            }
            catch (Exception ex) { Console.WriteLine($"[{peer}] error: {ex}"); }
        });
    }
}

record User(string Upn, string Password, string? DisplayName, string? Mail, string? SAMAccountName,
    string? ObjectGUID, string? Dn, bool Disabled, bool Locked, bool PasswordExpired);

record Entry(string Dn, Dictionary<string, List<byte[]>> Attrs);

enum RC { Success = 0, OperationsError = 1, ProtocolError = 2, SizeLimitExceeded = 4, AuthMethodNotSupported = 7, NoSuchObject = 32, InvalidCredentials = 49, UnwillingToPerform = 53 }

enum Scope { Base = 0, One = 1, Sub = 2 }

class UserDirectory
{
    public readonly List<(User User, Entry Entry)> Users = [];
    public readonly List<string> NamingContexts = [];

    public UserDirectory(List<User> users)
    {
        foreach (var u in users)
        {
            var domain = u.Upn.Contains('@') ? u.Upn[(u.Upn.LastIndexOf('@') + 1)..] : "example.com";
            var nc = string.Join(",", domain.Split('.').Select(p => "DC=" + p));
            if (!NamingContexts.Contains(nc, StringComparer.OrdinalIgnoreCase)) NamingContexts.Add(nc);
            var sam = u.SAMAccountName ?? u.Upn.Split('@')[0];
            var cn = u.DisplayName ?? sam;
            var dn = u.Dn ?? $"CN={cn.Replace(",", "\\,")},CN=Users,{nc}";
            var attrs = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            void Add(string name, string? v) { if (v != null) attrs[name] = [Encoding.UTF8.GetBytes(v)]; }
            Add("userPrincipalName", u.Upn); Add("sAMAccountName", sam);
            Add("displayName", u.DisplayName); Add("mail", u.Mail);
            if (u.ObjectGUID != null) attrs["objectGUID"] = [Guid.Parse(u.ObjectGUID).ToByteArray()];
            Users.Add((u, new Entry(dn, attrs)));
        }
    }

    public static string Norm(string dn) =>
        string.Join(",", dn.Split(',').Select(rdn => string.Join("=", rdn.Split('=').Select(p => p.Trim())))).ToLowerInvariant();
}

class Session(UserDirectory dir, Stream stream, string? peer)
{
    const string Ad52e = "80090308: LdapErr: DSID-0C09044E, comment: AcceptSecurityContext error, data {0}, v4563";
    static readonly Asn1Tag Ctx0 = new(TagClass.ContextSpecific, 0);
    static Asn1Tag App(int n, bool constructed = true) => new(TagClass.Application, n, constructed);
    static string Utf8(byte[] b) => Encoding.UTF8.GetString(b);
    User? bound;  // authenticated user, null when anonymous

    public async Task Run()
    {
        while (await ReadMessage() is { } msg)
        {
            int id = 0;
            try
            {
                var m = new AsnReader(msg, AsnEncodingRules.BER).ReadSequence();
                if (!m.TryReadInt32(out id)) throw new AsnContentException("bad messageID");
                var tag = m.PeekTag();
                if (tag.TagClass != TagClass.Application) throw new AsnContentException("protocolOp is not an application tag");
                switch (tag.TagValue)
                {
                    case 0: await Bind(id, m.ReadSequence(App(0))); break;
                    case 2: Console.WriteLine($"[{peer}] unbind"); return;
                    case 3: await Search(id, m.ReadSequence(App(3))); break;
                    case 16: break; // abandon: nothing to answer
                    // Active Directory carries out add, modify, delete, rename and compare
                    // requests from authorized clients, but this stub answers each of them with
                    // unwillingToPerform.
                    case 6 or 8 or 10 or 12 or 14:
                        Console.WriteLine($"[{peer}] refused operation {tag.TagValue}");
                        await Send(Result(id, tag.TagValue + 1, RC.UnwillingToPerform, "The directory stand-in is read-only and supports only bind and search."));
                        break;
                    default: throw new AsnContentException($"unknown operation {tag.TagValue}");
                }
            }
            catch (AsnContentException ex)
            {
                // Notice of disconnection, then close (RFC 4511 4.4.1).
                Console.WriteLine($"[{peer}] protocol error in message {id}: {ex.Message}");
                await Send(Result(0, 24, RC.ProtocolError, ex.Message, w => w.WriteOctetString(Encoding.UTF8.GetBytes("1.3.6.1.4.1.1466.20036"), new Asn1Tag(TagClass.ContextSpecific, 10))));
                return;
            }
        }
    }

    async Task Bind(int id, AsnReader b)
    {
        b.TryReadInt32(out var version);
        var name = Utf8(b.ReadOctetString());
        bound = null;
        if (version != 3) { await Send(Result(id, 1, RC.ProtocolError, "Only LDAPv3 is supported.")); return; }
        if (!b.PeekTag().HasSameClassAndValue(Ctx0))
        {
            await Send(Result(id, 1, RC.AuthMethodNotSupported, "Only simple bind is supported."));
            return;
        }
        var password = Utf8(b.ReadOctetString(Ctx0));
        // Only the userPrincipalName is matched, so a bind whose name is a distinguished name
        // fails with data 52e, whereas Active Directory also accepts a DN for a simple bind.
        var user = dir.Users.FirstOrDefault(x => string.Equals(x.User.Upn, name, StringComparison.OrdinalIgnoreCase)).User;
        string? data = user == null || user.Password != password ? "52e"
            : user.Locked ? "775" : user.Disabled ? "533" : user.PasswordExpired ? "532" : null;
        Console.WriteLine($"[{peer}] bind '{name}': {(data == null ? "success" : "invalidCredentials, data " + data)}");
        if (data != null) { await Send(Result(id, 1, RC.InvalidCredentials, string.Format(Ad52e, data))); return; }
        bound = user;
        await Send(Result(id, 1, RC.Success, ""));
    }

    async Task Search(int id, AsnReader q)
    {
        var baseDn = Utf8(q.ReadOctetString());
        var scope = q.ReadEnumeratedValue<Scope>();
        q.ReadEnumeratedBytes(); // derefAliases
        q.TryReadInt32(out var sizeLimit);
        q.TryReadInt32(out _);   // timeLimit
        var typesOnly = q.ReadBoolean();
        var filter = q.ReadEncodedValue();
        var wanted = new List<string>();
        var attrSeq = q.ReadSequence();
        while (attrSeq.HasData) wanted.Add(Utf8(attrSeq.ReadOctetString()));

        // The bind check comes before the scope and base checks, so even an anonymous base-scope
        // read of the rootDSE is refused here, which Active Directory permits.
        if (bound == null)
        {
            Console.WriteLine($"[{peer}] search '{baseDn}' refused: not bound");
            await Send(Result(id, 5, RC.OperationsError, "000004DC: LdapErr: DSID-0C090A5C, comment: In order to perform this operation a successful bind must be completed on the connection., data 0, v4563"));
            return;
        }
        // Active Directory also serves base and one-level searches, but the stub refuses both.
        if (scope != Scope.Sub)
        {
            await Send(Result(id, 5, RC.UnwillingToPerform, "Only subtree searches are supported."));
            return;
        }
        var nb = UserDirectory.Norm(baseDn);
        if (nb.Length > 0 && !dir.NamingContexts.Any(nc => nb == UserDirectory.Norm(nc) || nb.EndsWith("," + UserDirectory.Norm(nc))))
        {
            await Send(Result(id, 5, RC.NoSuchObject, "0000208D: NameErr: DSID-0310021B, problem 2001 (NO_OBJECT), data 0, best match of:\n\t''\n"));
            return;
        }
        var candidates = dir.Users.Select(x => x.Entry).Where(e =>
        {
            var n = UserDirectory.Norm(e.Dn);
            return nb.Length == 0 || n == nb || n.EndsWith("," + nb);
        }).ToList();
        int count = 0;
        foreach (var e in candidates.Where(e => Matches(filter, e)))
        {
            if (sizeLimit > 0 && count == sizeLimit) { await Send(Result(id, 5, RC.SizeLimitExceeded, "")); return; }
            await Send(EntryMessage(id, e, wanted, typesOnly));
            count++;
        }
        Console.WriteLine($"[{peer}] search base '{baseDn}' [{string.Join(",", wanted)}]: {count} entr{(count == 1 ? "y" : "ies")}");
        await Send(Result(id, 5, RC.Success, ""));
    }

    static bool Matches(ReadOnlyMemory<byte> filter, Entry e)
    {
        var r = new AsnReader(filter, AsnEncodingRules.BER);
        var tag = r.PeekTag();
        if (tag.TagClass != TagClass.ContextSpecific) throw new AsnContentException("bad filter");
        switch (tag.TagValue)
        {
            case 3: // equality
            {
                var ava = r.ReadSequence(tag);
                var attr = Utf8(ava.ReadOctetString());
                var s = Utf8(ava.ReadOctetString());
                return e.Attrs.TryGetValue(attr, out var vals) && vals.Any(v => string.Equals(Utf8(v), s, StringComparison.OrdinalIgnoreCase));
            }
            // Only equality filters are evaluated here, so and, or, not, substring, presence and
            // range filters match no entry, whereas Active Directory evaluates them.
            default: return false; // other filters: treated as undefined
        }
    }

    static byte[] EntryMessage(int id, Entry e, List<string> wanted, bool typesOnly)
    {
        bool all = wanted.Count == 0 || wanted.Contains("*");
        var w = new AsnWriter(AsnEncodingRules.BER);
        using (w.PushSequence())
        {
            w.WriteInteger(id);
            using (w.PushSequence(App(4)))
            {
                w.WriteOctetString(Encoding.UTF8.GetBytes(e.Dn));
                using (w.PushSequence())
                    foreach (var (name, vals) in e.Attrs)
                    {
                        if (!all && !wanted.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                        using (w.PushSequence())
                        {
                            w.WriteOctetString(Encoding.UTF8.GetBytes(name));
                            using (w.PushSetOf())
                                if (!typesOnly) foreach (var v in vals) w.WriteOctetString(v);
                        }
                    }
            }
        }
        return w.Encode();
    }

    static byte[] Result(int id, int op, RC code, string diagnostic, Action<AsnWriter>? extra = null)
    {
        var w = new AsnWriter(AsnEncodingRules.BER);
        using (w.PushSequence())
        {
            w.WriteInteger(id);
            using (w.PushSequence(App(op)))
            {
                w.WriteEnumeratedValue(code);
                w.WriteOctetString([]); // matchedDN
                w.WriteOctetString(Encoding.UTF8.GetBytes(diagnostic));
                extra?.Invoke(w);
            }
        }
        return w.Encode();
    }

    async Task Send(byte[] message)
    {
        await stream.WriteAsync(message);
        await stream.FlushAsync();
    }

    // Reads one whole BER-encoded LDAPMessage (definite length), or null at end of stream.
    async Task<byte[]?> ReadMessage()
    {
        var head = new byte[2];
        if (!await Fill(head)) return null;
        if (head[0] != 0x30) throw new IOException($"not an LDAP message (first byte 0x{head[0]:x2})");
        int len = head[1], lenBytes = 0;
        if ((len & 0x80) != 0)
        {
            lenBytes = len & 0x7f;
            if (lenBytes is 0 or > 3) throw new IOException("unsupported BER length");
            var lb = new byte[lenBytes];
            if (!await Fill(lb)) return null;
            len = lb.Aggregate(0, (a, x) => (a << 8) | x);
        }
        var msg = new byte[2 + lenBytes + len];
        msg[0] = head[0]; msg[1] = head[1];
        if (lenBytes > 0) { var lb = BitConverterBigEndian(len, lenBytes); lb.CopyTo(msg, 2); }
        return await Fill(msg.AsMemory(2 + lenBytes)) ? msg : null;
    }

    static byte[] BitConverterBigEndian(int value, int bytes) =>
        Enumerable.Range(0, bytes).Select(i => (byte)(value >> (8 * (bytes - 1 - i)))).ToArray();

    async Task<bool> Fill(Memory<byte> buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }
}
