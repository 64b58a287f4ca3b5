// Stand-in for the Active Directory LDAP directory that Torridor's LdapProvider binds to.
// A small LDAPv3 server (BER via System.Formats.Asn1) serving the users in users.json:
//   - simple Bind by userPrincipalName, DN or DOMAIN\sAMAccountName; wrong password / unknown user
//     -> invalidCredentials (49) with an AD-style message "..., data 52e, ..."; disabled (533),
//     locked (775) and password-expired (532) accounts likewise. Empty password -> anonymous.
//   - Search (after an authenticated bind; the rootDSE also anonymously) with and/or/not,
//     equality, presence, substrings, >=, <= filters; base/one/subtree scopes; objectGUID as
//     16 raw bytes; SearchResultEntry... then SearchResultDone.
//   - WhoAmI extended operation; Unbind closes; Abandon is ignored; other operations are refused
//     with unwillingToPerform (53), unknown extended operations with protocolError (2).
//   - Plain LDAP on --port (default 3890); optional LDAPS on --tls-port with a self-signed
//     certificate made at start (SAN localhost, host name, 127.0.0.1); its PEM is written to
//     --cert-out (default ldap-stub-cert.pem beside the program) for LDAPTLS_CACERT.
// Users: a JSON array in users.json beside the program (or --users PATH), each
//   { "upn", "password", "displayName", "mail", "sAMAccountName", "objectGUID" (a GUID string, served
//     as the 16 bytes of Guid.ToByteArray()), optional "dn" (default CN=<displayName>,CN=Users,DC=..
//     from the UPN's domain), optional "disabled" / "locked" / "passwordExpired" (true/false) }.
// Usage: LdapStub [--port 3890] [--tls-port 6360] [--users users.json] [--cert-out cert.pem]
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

int port = 3890, tlsPort = 0;
string usersPath = Path.Combine(AppContext.BaseDirectory, "users.json");
string certOut = Path.Combine(AppContext.BaseDirectory, "ldap-stub-cert.pem");
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--tls-port": tlsPort = int.Parse(Next()); break;
        case "--users": usersPath = Path.GetFullPath(Next()); break;
        case "--cert-out": certOut = Path.GetFullPath(Next()); break;
        default:
            Console.Error.WriteLine("usage: LdapStub [--port 3890] [--tls-port 6360] [--users users.json] [--cert-out cert.pem]");
            return 2;
    }
}

var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(usersPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? [];
var directory = new UserDirectory(users);
Console.WriteLine($"LDAP stub: {users.Count} user(s) from {usersPath}; naming contexts: {string.Join("; ", directory.NamingContexts)}");

var listeners = new List<Task> { Listen(port, null) };
if (tlsPort > 0)
{
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    // libldap checks "localhost" against this machine's own host name, so that goes in too.
    foreach (var dns in new[] { "localhost", Dns.GetHostName() }.Distinct()) san.AddDnsName(dns);
    san.AddIpAddress(IPAddress.Loopback);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    File.WriteAllText(certOut, cert.ExportCertificatePem() + "\n");
    Console.WriteLine($"LDAPS certificate (self-signed, CN=localhost, SAN localhost, {Dns.GetHostName()}, 127.0.0.1) written to {certOut}");
    listeners.Add(Listen(tlsPort, cert));
}
await Task.WhenAll(listeners);
return 0;

async Task Listen(int listenPort, X509Certificate2? cert)
{
    var listener = new TcpListener(IPAddress.Loopback, listenPort);
    listener.Start();
    Console.WriteLine($"Listening on {(cert == null ? "ldap" : "ldaps")}://127.0.0.1:{listenPort}");
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            var peer = client.Client.RemoteEndPoint?.ToString();
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (cert != null)
                    {
                        var ssl = new SslStream(stream, false);
                        await ssl.AuthenticateAsServerAsync(cert, false, false);
                        stream = ssl;
                    }
                    await using (stream)
                        await new Session(directory, stream, peer).Run();
                }
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException or ObjectDisposedException)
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
    public readonly Entry RootDse;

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
            attrs["objectClass"] = new[] { "top", "person", "organizationalPerson", "user" }.Select(Encoding.UTF8.GetBytes).ToList();
            Add("cn", cn); Add("distinguishedName", dn); Add("userPrincipalName", u.Upn); Add("sAMAccountName", sam);
            Add("displayName", u.DisplayName); Add("mail", u.Mail);
            Add("userAccountControl", (u.Disabled ? 0x202 : 0x200).ToString());
            if (u.ObjectGUID != null) attrs["objectGUID"] = [Guid.Parse(u.ObjectGUID).ToByteArray()];
            Users.Add((u, new Entry(dn, attrs)));
        }
        var root = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase)
        {
            ["objectClass"] = [Encoding.UTF8.GetBytes("top")],
            ["namingContexts"] = NamingContexts.Select(Encoding.UTF8.GetBytes).ToList(),
            ["supportedLDAPVersion"] = [Encoding.UTF8.GetBytes("3")],
            ["supportedExtension"] = [Encoding.UTF8.GetBytes(Session.WhoAmIOid)],
            ["vendorName"] = [Encoding.UTF8.GetBytes("Torridor LDAP stub (Active Directory stand-in)")],
        };
        if (NamingContexts.Count > 0) root["defaultNamingContext"] = [Encoding.UTF8.GetBytes(NamingContexts[0])];
        RootDse = new Entry("", root);
    }

    public static string Norm(string dn) =>
        string.Join(",", dn.Split(',').Select(rdn => string.Join("=", rdn.Split('=').Select(p => p.Trim())))).ToLowerInvariant();
}

class Session(UserDirectory dir, Stream stream, string? peer)
{
    public const string WhoAmIOid = "1.3.6.1.4.1.4203.1.11.3";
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
                    case 23: await Extended(id, m.ReadSequence(App(23))); break;
                    case 6 or 8 or 10 or 12 or 14:
                        Console.WriteLine($"[{peer}] refused operation {tag.TagValue}");
                        await Send(Result(id, tag.TagValue + 1, RC.UnwillingToPerform, "The directory stand-in is read-only and supports only bind, search and whoami."));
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
        if (password.Length == 0)
        {
            // Like AD: an empty password (with or without a name) is an anonymous bind; it succeeds
            // but authenticates nobody, so searches are refused afterwards.
            Console.WriteLine($"[{peer}] anonymous bind (name '{name}')");
            await Send(Result(id, 1, RC.Success, ""));
            return;
        }
        var user = dir.Users.FirstOrDefault(x =>
            string.Equals(x.User.Upn, name, StringComparison.OrdinalIgnoreCase) ||
            UserDirectory.Norm(x.Entry.Dn) == UserDirectory.Norm(name) ||
            (name.Contains('\\') && string.Equals(Utf8(x.Entry.Attrs["sAMAccountName"][0]), name[(name.IndexOf('\\') + 1)..], StringComparison.OrdinalIgnoreCase))).User;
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

        List<Entry> candidates;
        if (baseDn.Length == 0 && scope == Scope.Base) candidates = [dir.RootDse]; // rootDSE, allowed anonymously as in AD
        else if (bound == null)
        {
            Console.WriteLine($"[{peer}] search '{baseDn}' refused: not bound");
            await Send(Result(id, 5, RC.OperationsError, "000004DC: LdapErr: DSID-0C090A5C, comment: In order to perform this operation a successful bind must be completed on the connection., data 0, v4563"));
            return;
        }
        else
        {
            var nb = UserDirectory.Norm(baseDn);
            if (nb.Length > 0 && !dir.NamingContexts.Any(nc => nb == UserDirectory.Norm(nc) || nb.EndsWith("," + UserDirectory.Norm(nc))))
            {
                await Send(Result(id, 5, RC.NoSuchObject, "0000208D: NameErr: DSID-0310021B, problem 2001 (NO_OBJECT), data 0, best match of:\n\t''\n"));
                return;
            }
            candidates = dir.Users.Select(x => x.Entry).Where(e =>
            {
                var n = UserDirectory.Norm(e.Dn);
                return scope switch
                {
                    Scope.Base => n == nb,
                    Scope.One => n.Length > nb.Length && n.IndexOf(',') is var c and >= 0 && n[(c + 1)..] == nb,
                    _ => nb.Length == 0 || n == nb || n.EndsWith("," + nb),
                };
            }).ToList();
        }
        int count = 0;
        foreach (var e in candidates.Where(e => Matches(filter, e)))
        {
            if (sizeLimit > 0 && count == sizeLimit) { await Send(Result(id, 5, RC.SizeLimitExceeded, "")); return; }
            await Send(EntryMessage(id, e, wanted, typesOnly));
            count++;
        }
        Console.WriteLine($"[{peer}] search base '{baseDn}' scope {scope} [{string.Join(",", wanted)}]: {count} entr{(count == 1 ? "y" : "ies")}");
        await Send(Result(id, 5, RC.Success, ""));
    }

    async Task Extended(int id, AsnReader x)
    {
        var oid = Utf8(x.ReadOctetString(Ctx0));
        if (oid != WhoAmIOid)
        {
            await Send(Result(id, 24, RC.ProtocolError, $"Unsupported extended operation {oid}."));
            return;
        }
        var who = bound == null ? "" : "u:" + bound.Upn;
        await Send(Result(id, 24, RC.Success, "", w => w.WriteOctetString(Encoding.UTF8.GetBytes(who), new Asn1Tag(TagClass.ContextSpecific, 11))));
    }

    static bool Matches(ReadOnlyMemory<byte> filter, Entry e)
    {
        var r = new AsnReader(filter, AsnEncodingRules.BER);
        var tag = r.PeekTag();
        if (tag.TagClass != TagClass.ContextSpecific) throw new AsnContentException("bad filter");
        List<string> Values(string attr) =>
            e.Attrs.TryGetValue(attr, out var v) ? v.Select(Utf8).ToList() : [];
        switch (tag.TagValue)
        {
            case 0 or 1: // and / or
            {
                var set = r.ReadSetOf(tag);
                var results = new List<bool>();
                while (set.HasData) results.Add(Matches(set.ReadEncodedValue(), e));
                return tag.TagValue == 0 ? results.All(b => b) : results.Any(b => b);
            }
            case 2: return !Matches(r.ReadSequence(tag).ReadEncodedValue(), e);
            case 3 or 5 or 6 or 8: // equality, >=, <=, approx
            {
                var ava = r.ReadSequence(tag);
                var attr = Utf8(ava.ReadOctetString());
                var raw = ava.ReadOctetString();
                if (!e.Attrs.TryGetValue(attr, out var vals)) return false;
                var s = Utf8(raw);
                return vals.Any(v => tag.TagValue switch
                {
                    5 => string.Compare(Utf8(v), s, StringComparison.OrdinalIgnoreCase) >= 0,
                    6 => string.Compare(Utf8(v), s, StringComparison.OrdinalIgnoreCase) <= 0,
                    _ => v.AsSpan().SequenceEqual(raw) || string.Equals(Utf8(v), s, StringComparison.OrdinalIgnoreCase),
                });
            }
            case 4: // substrings
            {
                var sub = r.ReadSequence(tag);
                var attr = Utf8(sub.ReadOctetString());
                var parts = new List<(int Kind, string Text)>();
                var seq = sub.ReadSequence();
                while (seq.HasData) { var t = seq.PeekTag(); parts.Add((t.TagValue, Utf8(seq.ReadOctetString(t)).ToLowerInvariant())); }
                return Values(attr).Any(v =>
                {
                    v = v.ToLowerInvariant();
                    int pos = 0;
                    foreach (var (kind, text) in parts)
                    {
                        if (kind == 0) { if (!v.StartsWith(text)) return false; pos = text.Length; }
                        else if (kind == 1) { int i = v.IndexOf(text, pos, StringComparison.Ordinal); if (i < 0) return false; pos = i + text.Length; }
                        else if (!v.EndsWith(text) || v.Length - text.Length < pos) return false;
                    }
                    return true;
                });
            }
            case 7: return e.Attrs.ContainsKey(Utf8(r.ReadOctetString(tag))); // present
            default: return false; // extensibleMatch: treated as undefined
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
