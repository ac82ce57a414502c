// Stand-in for the plug-in update server that Updater asks: https://prro.updates.example:8990/Update/ on
// 127.0.0.1:8990 with stubs/tls/server.crt (the name maps there through /etc/hosts).
// Usage: UpdateServer --files DIR. DIR holds the updater program pRROUpdater.exe and update archives
// named <anything>_<version>.zip (e.g. pRRO_1.2.3.4.zip); the newest archive is the version offered.
//   POST /Update/        JSON UpdateRequest -> JSON UpdateResponse for the newest archive (404 if none)
//   GET  /Update/        the updater program
//   GET  /Update/<name>  a file of DIR (the archive named by partUriForUpdate)
// While DIR holds a file named "unreachable", every connection is dropped as soon as it is accepted (an outage).
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

int at = Array.IndexOf(args, "--files");
if (at < 0 || at + 1 >= args.Length)
{
    Console.Error.WriteLine("Usage: UpdateServer --files DIR");
    return 2;
}
string filesDir = Path.GetFullPath(args[at + 1]);
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "server.crt"), Path.Combine(AppContext.BaseDirectory, "server.key"));

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 8990, l =>
{
    l.Use(next => connection =>
    {
        if (!File.Exists(Path.Combine(filesDir, "unreachable")))
            return next(connection);
        connection.Abort();
        return Task.CompletedTask;
    });
    l.UseHttps(cert);
}));
var app = builder.Build();

app.MapPost("/Update/", (UpdateRequest request) =>
{
    var newest = Directory.GetFiles(filesDir, "*.zip")
        .Select(path => (path, match: Regex.Match(Path.GetFileName(path), @"_(\d+(\.\d+){1,3})\.zip$")))
        .Where(x => x.match.Success)
        .Select(x => (name: Path.GetFileName(x.path), version: Version.Parse(x.match.Groups[1].Value)))
        .OrderBy(x => x.version).LastOrDefault();
    if (newest.name == null)
        return Results.NotFound("No update archive for " + request.productName);
    if (!Version.TryParse(request.currentPluginVersion, out var current))
        return Results.BadRequest("Bad plug-in version " + request.currentPluginVersion);
    bool isUpdate = newest.version > current;
    Console.WriteLine($"Version request from {request.name} ({request.productName} {current}, host {request.iikoVersion}): offered {newest.version}");
    return Results.Json(new UpdateResponse(newest.name, isUpdate, newest.version.ToString(),
        isUpdate ? $"{request.productName} {newest.version} is available" : $"{request.productName} {current} is up to date"));
});
app.MapGet("/Update/{name?}", (string name) =>
{
    name ??= "pRROUpdater.exe";
    string path = Path.Combine(filesDir, name);
    Console.WriteLine("Download " + name);
    return Path.GetFileName(name) == name && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound("No file " + name);
});
app.Run();
return 0;

record UpdateRequest(string productName, string iikoVersion, string currentPluginVersion, string name, int CRMID);
record UpdateResponse(string partUriForUpdate, bool isUpdate, string newPluginVersion, string message);
