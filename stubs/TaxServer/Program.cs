// Stand-in for the tax service's fiscal server (ДФС) that DFS.DFSconnector talks to, on loopback HTTP.
// Usage: TaxServer [--urls http://127.0.0.1:8609] (only loopback addresses are accepted).
// Every request body is a CMS SignedData with attached content; its signature is verified against the
// certificate it carries. Answers are CMS signed with server-key.p12 (password "test"), the fiscal id
// in the X-Fiscal-Id header.
//   POST /doc          a fiscal document (RQ XML) or a ping -> ticket; the offline-ids request -> RS ids
//   POST /cmd/info     the signed fiscal number -> JSON {Online, OpenShift, StatusRro, LastSigner}
//   POST /cmd/lastdoc  the signed fiscal number -> the last accepted document as received
// Refusals are 400 with the text "Code: message" (BadHash also sends the chain head in X-Last-Hash).
// Kept in memory per fiscal number: the chain head (GOST 34.311 hex of the last accepted document),
// the last document, offline mode, the open shift and its signer, the issued unused offline ids.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

var builder = WebApplication.CreateBuilder(args);
string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:8609";
foreach (var url in urls.Split(';'))
{
    string host = new Uri(url).Host;
    if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
        throw new ArgumentException("Only loopback addresses are allowed: " + url);
}
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var store = new Pkcs12StoreBuilder().Build();
using (var keyFile = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "server-key.p12")))
    store.Load(keyFile, "test".ToCharArray());
string alias = store.Aliases.First(store.IsKeyEntry);
AsymmetricKeyParameter serverKey = store.GetKey(alias).Key;
X509Certificate serverCert = store.GetCertificate(alias).Certificate;

// All device state lives only in this process, so a restart forgets every chain head, open shift
// and issued offline id.
var devices = new Dictionary<string, Device>();
long lastFiscalId = 0;
var gate = new object();

app.MapPost("/doc", ctx => Answer(ctx, Document));
app.MapPost("/cmd/info", ctx => Answer(ctx, body =>
{
    var (fn, d) = Command(body);
    var info = new { Online = !d.Offline, OpenShift = d.ShiftOpen, StatusRro = d.LastDoc == null ? "new" : "registered", d.LastSigner };
    return (d.LastId, JsonSerializer.SerializeToUtf8Bytes(info));
}));
app.MapPost("/cmd/lastdoc", ctx => Answer(ctx, body =>
{
    var (fn, d) = Command(body);
    return (d.LastId, d.LastDoc ?? throw new Refused("ErrorUnknown", $"no documents for fiscal number {fn}"));
}));
Console.WriteLine("Tax server stand-in on " + urls);
app.Run();

async Task Answer(HttpContext ctx, Func<byte[], (string Id, byte[] Content)> job)
{
    using var buffer = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(buffer);
    try
    {
        (string id, byte[] content) = Locked(() => job(buffer.ToArray()));
        ctx.Response.Headers["X-Fiscal-Id"] = id;
        ctx.Response.ContentType = "application/pkcs7-mime";
        await ctx.Response.Body.WriteAsync(Sign(content));
    }
    catch (Exception e)
    {
        var refused = e as Refused ?? new Refused("ErrorUnknown", e.Message);
        Console.WriteLine($"{ctx.Request.Path}: {refused.Code}: {refused.Message}");
        ctx.Response.StatusCode = 400;
        if (refused.LastHash != null)
            ctx.Response.Headers["X-Last-Hash"] = refused.LastHash;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync($"{refused.Code}: {refused.Message}", Encoding.UTF8);
    }
}

(string, Device) Command(byte[] body)
{
    var (content, _) = Verify(body);
    string fn = Encoding.UTF8.GetString(content).Trim();
    if (fn.Length == 0)
        throw new Refused("ErrorXml", "no fiscal number");
    return (fn, DeviceOf(fn));
}

(string, byte[]) Document(byte[] body)
{
    var (content, key) = Verify(body);
    var doc = new XmlDocument();
    try { doc.LoadXml(Encoding.UTF8.GetString(content)); }
    catch (XmlException e) { throw new Refused("ErrorXml", e.Message); }
    char bad = doc.DocumentElement.OuterXml.FirstOrDefault(ch => ch >= 50000);
    if (bad != default)
        throw new Refused("ErrorXml", $"unsupported character &#{(int)bad};");
    var dat = doc.DocumentElement["DAT"];
    string fn = dat?.GetAttribute("FN") ?? "";
    if (fn.Length == 0)
        throw new Refused("ErrorXml", "no DAT/@FN");
    var macNode = doc.DocumentElement["MAC"];
    string mac = macNode?.InnerText ?? "";
    string offlineId = macNode?.Attributes?["ID"]?.Value;
    var c = dat["C"];
    int type = c != null ? (int.TryParse(c.GetAttribute("T"), out int t) ? t : -1) : dat["Z"] != null ? 777 : -1;
    if (type >= 8 && type <= 11)
        type += 100; // the codes in force before the three-digit ones

    var d = DeviceOf(fn);
    if (mac != d.Head)
        throw new Refused("BadHash", $"previous document hash '{mac}' is not the last hash '{d.Head}'", d.Head);
    if (type == 111)
    {
        if (d.Offline)
            throw new Refused("ErrorOfflineId", "ping in offline mode carries no offline id");
        return (d.LastId, Ticket(fn, d.LastId, d.Head));
    }
    if (!DateTime.TryParseExact(dat["TS"]?.InnerText, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
        throw new Refused("ErrorXmlDate", "no valid DAT/TS");
    // Only the future is bounded, at five minutes past local time; a timestamp of any earlier date
    // passes.
    if (ts > DateTime.Now.AddMinutes(5))
        throw new Refused("ErrorXmlDate", $"date should be before sysdate: {ts:yyyyMMddHHmmss} is after sysdate");
    if (type == 109 && d.Offline)
        throw new Refused("ErrorType", "go offline in offline mode");
    if (offlineId != null)
    {
        if (type != 109 && !d.Offline)
            throw new Refused("ErrorType", $"offline id in online mode: {offlineId}");
        if (!d.OfflineIds.Contains(offlineId))
            throw new Refused("ErrorOfflineId", $"offline id '{offlineId}' was not issued or is already used");
    }
    else if (d.Offline && type != 110 && type != 112)
        throw new Refused("ErrorXmlChk", "not correct MAC ID: a document in offline mode needs an offline id");

    switch (type)
    {
        case 108:
            if (d.ShiftOpen)
                throw new Refused("ErrorCheck", "shift is already open");
            break;
        case 0: case 1: case 2: case 7: case 777:
            if (!d.ShiftOpen)
                throw new Refused("ErrorNotOpenShift", "the shift is not open");
            if (d.ShiftSigner != key)
                throw new Refused("ErrorCheck", "there can be only one signatory within a shift");
            if (type == 777 && !ushort.TryParse(dat["Z"].GetAttribute("NO"), out _))
                throw new Refused("ErrorXmlZreport", "Z/@NO is not a report number");
            break;
        case 109: case 110: case 112:
            break;
        default:
            throw new Refused("ErrorType", $"unknown document type {type}");
    }

    d.Head = Hash(content);
    d.LastDoc = content;
    // One counter serves every fiscal number and restarts at 1 with the process, so ids are unique
    // only within a run.
    d.LastId = (++lastFiscalId).ToString();
    d.LastSigner = key;
    if (offlineId != null)
        d.OfflineIds.Remove(offlineId);
    if (type == 108 || type == 777)
        (d.ShiftOpen, d.ShiftSigner) = (type == 108, type == 108 ? key : null);
    if (type == 109 || type == 110)
        d.Offline = type == 109;
    Console.WriteLine($"{fn}: accepted type {type} as {d.LastId}{(offlineId != null ? " offline id " + offlineId : "")}");
    if (type != 112)
        return (d.LastId, Ticket(fn, d.LastId, d.Head));

    // The pool of unused ids is topped up to the requested size and sent whole, so ids already
    // given to documents still in the device's queue stay valid.
    int size = int.TryParse(c["H"]?.GetAttribute("SIZE"), out int s) ? Math.Clamp(s, 1, 2000) : 100;
    while (d.OfflineIds.Count < size)
        d.OfflineIds.Add($"{fn}.{++d.OfflineCounter}");
    var ids = string.Concat(d.OfflineIds.Take(size).Select(id => $"<ID>{id}</ID>"));
    return (d.LastId, Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"windows-1251\"?><RS><IDS>{ids}</IDS><NUM>{d.LastId}</NUM></RS>"));
}

(string, byte[]) Locked(Func<(string, byte[])> job)
{
    lock (gate)
        return job();
}

Device DeviceOf(string fn) => devices.TryGetValue(fn, out var d) ? d : devices[fn] = new Device();

byte[] Ticket(string fn, string id, string head) =>
    Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"windows-1251\"?><TICKET><FN>{fn}</FN><NUM>{id}</NUM><MAC>{head}</MAC></TICKET>");

// Verifies the signature with the certificate the CMS carries; returns the content and the signer's key id.
(byte[], string) Verify(byte[] body)
{
    CmsSignedData cms;
    try { cms = new CmsSignedData(body); }
    catch (Exception e) { throw new Refused("ErrorVerefy", "not a signed document: " + e.Message); }
    var signer = cms.GetSignerInfos().GetSigners().FirstOrDefault();
    var cert = signer == null ? null : cms.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault(x => Verifies(signer, x));
    if (cert == null || cms.SignedContent == null)
        throw new Refused("ErrorVerefy", "the signature does not verify");
    // Any certificate inside its validity period is accepted; no list of registered signers is
    // consulted.
    if (!cert.IsValidNow)
        throw new Refused("ErrorNotRegisteredSigner", $"the signer's certificate is valid from {cert.NotBefore:yyyy-MM-dd} to {cert.NotAfter:yyyy-MM-dd}");
    var ski = cert.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
    byte[] keyId = ski != null
        ? Asn1OctetString.GetInstance(ski.GetOctets()).GetOctets()
        : DigestUtilities.CalculateDigest("SHA-1", cert.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes());
    using var content = new MemoryStream();
    cms.SignedContent.Write(content);
    return (content.ToArray(), Hex.ToHexString(keyId));
}

static bool Verifies(SignerInformation signer, X509Certificate cert)
{
    try { return signer.Verify(cert.GetPublicKey()); }
    catch (Exception) { return false; }
}

static string Hash(byte[] data)
{
    var digest = new Gost3411Digest();
    digest.BlockUpdate(data, 0, data.Length);
    var hash = new byte[digest.GetDigestSize()];
    digest.DoFinal(hash, 0);
    return Hex.ToHexString(hash);
}

byte[] Sign(byte[] content)
{
    var generator = new CmsSignedDataGenerator();
    // Answers are signed with ECDSA over SHA-256 using the key and certificate loaded from
    // server-key.p12.
    generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new Asn1SignatureFactory("SHA256WITHECDSA", serverKey), serverCert));
    generator.AddCertificates(CollectionUtilities.CreateStore(new[] { serverCert }));
    return generator.Generate(new CmsProcessableByteArray(content), true).GetEncoded();
}

class Device
{
    public string Head = "";
    public byte[] LastDoc;
    public string LastId = "";
    public string LastSigner;
    public bool Offline;
    public bool ShiftOpen;
    public string ShiftSigner;
    public long OfflineCounter;
    public List<string> OfflineIds = new();
}

class Refused(string code, string message, string lastHash = null) : Exception(message)
{
    public string Code { get; } = code;
    public string LastHash { get; } = lastHash;
}
