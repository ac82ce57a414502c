// Stand-in for the backup server that BackupClient (Z reports) and Synchronizer (archived documents)
// talk to: TLS on 127.0.0.1:8877 with stubs/tls/server.crt (host names backup-server.example and
// backup.example map there through /etc/hosts), messages framed by SerializeModels.SerializeHelpers.
// Usage: BackupServer [--data DIR]. It keeps in memory, per fiscal number, the Z reports received and,
// per fiscal number and database id, the documents backup state. With --data every stored item is also
// written there: report_<FN>_<number>.json (Report), document_<FN>_<Id>.json (Document) and
// sync_<FN>_<databaseId>.json (the state last sent to the device).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BackupServer.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SerializeModels;
using SerializeModels.CommonBackup.Model;

int at = Array.IndexOf(args, "--data");
string dataDir = at >= 0 && at + 1 < args.Length ? Path.GetFullPath(args[at + 1]) : null;
if (dataDir != null)
    Directory.CreateDirectory(dataDir);
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "server.crt"), Path.Combine(AppContext.BaseDirectory, "server.key"));
var reports = new Dictionary<string, Dictionary<int, Report>>();   // FN -> number -> report
var syncStates = new Dictionary<string, ExchangeMessage>();         // FN_databaseId -> state
var gate = new object();

var listener = new TcpListener(IPAddress.Loopback, 8877);
listener.Start();
Console.WriteLine("Backup server stand-in on 127.0.0.1:8877, data " + (dataDir ?? "in memory only"));
while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(tcp));
}

void Serve(TcpClient tcp)
{
    using (tcp)
    using (var ssl = new SslStream(tcp.GetStream(), false))
    {
        try
        {
            ssl.AuthenticateAsServer(cert);
            // Both clients open with one message: the Synchronizer's hello carries databaseId, BackupClient's request currentDI.
            var first = SerializeHelpers.DeserializeFromStream<JObject>(ssl);
            if (first.ContainsKey("databaseId"))
                SyncDocuments(ssl, first.ToObject<ExchangeMessage>());
            else
                BackupReports(ssl, first.ToObject<RequestExchange>());
        }
        catch (Exception e)
        {
            Console.WriteLine("Exchange failed: " + e.Message);
        }
    }
}

// BackupClient: answers with the newest report held for the FN, then stores the reports that follow.
void BackupReports(Stream stream, RequestExchange request)
{
    Report last;
    lock (gate)
        last = reports.TryGetValue(request.FN, out var held) && held.Count > 0 ? held.Values.OrderBy(r => r.CreatedDate).ThenBy(r => r.Number).Last() : null;
    SerializeHelpers.SerializeAndSend(stream, new RequestAnswer { lastReportId = last?.FiscalId, lastReportNumber = last?.Number ?? 0 });
    var received = SerializeHelpers.DeserializeFromStream<List<Report>>(stream);
    lock (gate)
    {
        if (!reports.TryGetValue(request.FN, out var held))
            reports[request.FN] = held = new Dictionary<int, Report>();
        foreach (var report in received)
        {
            held[report.Number] = report;
            Save($"report_{request.FN}_{report.Number}.json", report);
        }
    }
    Console.WriteLine($"Reports {request.FN} (DI {request.currentDI}): server had {last?.Number.ToString() ?? "none"}, stored {received.Count}");
}

// Synchronizer: answers the hello with the state held for that database (revision 0 and last document -1
// when it holds none); if documents follow, stores them and answers with the next revision.
void SyncDocuments(Stream stream, ExchangeMessage hello)
{
    string key = hello.FN + "_" + hello.databaseId;
    ExchangeMessage state;
    lock (gate)
        if (!syncStates.TryGetValue(key, out state))
            state = new ExchangeMessage { databaseId = hello.databaseId, FN = hello.FN, lastDocumentId = -1 };
    SerializeHelpers.SerializeAndSend(stream, state);
    List<Document> documents;
    try
    {
        documents = SerializeHelpers.DeserializeFromStream<List<Document>>(stream);
    }
    catch (IOException)
    {
        Console.WriteLine($"Documents {key}: device closed after the handshake (revision {hello.revision}, server {state.revision})");
        return;
    }
    lock (gate)
    {
        foreach (var document in documents)
            Save($"document_{hello.FN}_{document.Id}.json", document);
        state = new ExchangeMessage
        {
            databaseId = hello.databaseId,
            FN = hello.FN,
            revision = state.revision + 1,
            revisionId = Guid.NewGuid().ToString(),
            lastDocumentId = documents.Select(d => d.Id).Append(state.lastDocumentId).Max(),
        };
        syncStates[key] = state;
        Save($"sync_{key}.json", state);
    }
    SerializeHelpers.SerializeAndSend(stream, state);
    Console.WriteLine($"Documents {key}: stored {documents.Count}, revision {state.revision}, last document {state.lastDocumentId}");
}

void Save(string name, object item)
{
    if (dataDir == null)
        return;
    if (Path.GetFileName(name) != name)
        throw new InvalidDataException("Bad name " + name);
    File.WriteAllText(Path.Combine(dataDir, name), JsonConvert.SerializeObject(item, Formatting.Indented));
}
