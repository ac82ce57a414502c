using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using pRRO.Database.Models;
using pRRO.Sync;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Backups to the backup server stand-in: Z reports (BackupClient) and archived documents
    /// (Synchronizer), read back from the files the stand-in stored in $BACKUP_DATA_DIR.
    /// </summary>
    [Collection("host")]
    public class BackupTests
    {
        static readonly string Dir = Environment.GetEnvironmentVariable("BACKUP_DATA_DIR") ?? "/tmp/prro-standins/backup";

        static string Stored(TestDevice d, string kind, object id) => Path.Combine(Dir, $"{kind}_{d.FN}_{id}.json");

        /// <summary>
        /// This is the same direct-I/O command a host would send to start a backup exchange at
        /// once.
        /// </summary>
        static void ArchiveDb(TestDevice d) => d.Device.DirectIo(new CommandExecute { Name = "ArchiveDB" });

        /// <summary>
        /// Each number becomes one Z report whose CreatedDate is n − 10 minutes from now, so higher
        /// numbers are newer: n = 1 is nine minutes ago and n = 3 seven. SaveChanges' count is
        /// returned only so the lambda passed to Db has a result.
        /// </summary>
        static void SeedZReports(TestDevice d, params int[] numbers) => d.Db(db =>
        {
            foreach (var n in numbers)
                db.ZReports.Add(new Z_Reports { Number = n, Report = $"<Z NO=\"{n}\"/>", Fiscal_Id = d.FN + "-" + n, CreatedDate = DateTime.Now.AddMinutes(n - 10) });
            return db.SaveChanges();
        });

        /// <summary>Runs with the client's static port pointed at a closed loopback port (server down).</summary>
        static void ServerDown(Type client, Action run)
        {
            // The field is static, so while run executes every instance of that client type uses
            // the changed port, not just one.
            var port = client.GetField("port", BindingFlags.NonPublic | BindingFlags.Static);
            // A connection to port 1 on loopback is refused, so every exchange attempted inside
            // run fails.
            port.SetValue(null, 1);
            try { run(); }
            finally { port.SetValue(null, 8877); }
        }

        /// <summary>
        /// Reports 1 and 2 are sent first. Their stored files are then deleted and report 3 is
        /// added. The second exchange must store 3 but must not store 1 or 2 again.
        /// </summary>
        [Fact]
        public void ArchiveDbSendsTheReportsTheServerLacksAndRetriesWhenItIsDown()
        {
            using (var d = new TestDevice())
            {
                SeedZReports(d, 1, 2);
                ArchiveDb(d);
                TestHost.Until(() => File.Exists(Stored(d, "report", 1)) && File.Exists(Stored(d, "report", 2)));

                SeedZReports(d, 3);
                File.Delete(Stored(d, "report", 1));
                File.Delete(Stored(d, "report", 2));
                ArchiveDb(d);
                TestHost.Until(() => File.Exists(Stored(d, "report", 3)));
                Assert.False(File.Exists(Stored(d, "report", 1)) || File.Exists(Stored(d, "report", 2)));

                // A finished exchange removes the timer; a failed one schedules the next try in 30 s, then hourly.
                TestHost.Until(() => TestHost.Logged(d.Host).Last(l => l.Contains("Prepare reports for sending") || l.Contains("Delete backup timer")).Contains("Delete"));
                // Only log lines after the last "Delete backup timer" are searched, so a timer
                // line from an earlier exchange cannot satisfy the wait.
                ServerDown(typeof(BackupClient), () => { ArchiveDb(d); TestHost.Until(() => TestHost.Logged(d.Host).Reverse().TakeWhile(l => !l.Contains("Delete backup timer")).Any(l => l.Contains("Set backup timer: start 30 sec, repeat 3600 sec"))); });
            }
        }

        [Fact]
        public void ZReportIsBackedUpRightAfterIt()
        {
            using (var d = new TestDevice())
            {
                // The test proceeds only once more than eight offline ids are stored.
                TestHost.Until(() => d.Db(db => db.OfflineIds.Count()) > 8);
                // An exchange before the first Z report leaves the server with no report for this FN.
                ArchiveDb(d);
                // Waiting for the first exchange to finish means the report file checked below
                // comes from the Z report itself and not from this exchange.
                TestHost.Until(() => TestHost.Logged(d.Host).Any(l => l.Contains("Delete backup timer")));
                d.Device.DoOpenSession("Касир", "", d.View);
                d.Device.DoZReport("Касир", "", false, d.View);
                // Single also asserts that DoZReport stored exactly one Z report.
                var z = d.Db(db => db.ZReports.Single());
                TestHost.Until(() => File.Exists(Stored(d, "report", z.Number)), 10);
                // The stored JSON must carry the report's Fiscal_Id under "FiscalId".
                Assert.Equal(z.Fiscal_Id, (string)JObject.Parse(File.ReadAllText(Stored(d, "report", z.Number)))["FiscalId"]);
            }
        }

        [Fact]
        public void SynchronizerSendsArchivedDocumentsAndKeepsTheServersRevision()
        {
            using (var d = new TestDevice())
            {
                // Reads the handler's private field, so the test drives the same Synchronizer
                // instance the device uses.
                var sync = (Synchronizer)typeof(DocumentHandler).GetField("synchronizer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d.Handler);
                // Stores the xml as an archived fmtCheckDoc element and returns its new Id, which
                // names the stored document file.
                Func<string, int> archive = xml => d.Db(db =>
                {
                    var a = db.ArchivedDocuments.Add(new ArchivedQueueElement(new QueueElement(xml, DFS.PacketFormat.fmtCheckDoc)));
                    db.SaveChanges();
                    return a.Id;
                });
                Func<Synchronization> local = () => d.Db(db => db.Synchronization.Single());
                // The server's revision is read from the sync file named by the local DatabaseId.
                Func<int> serverRevision = () => (int)JObject.Parse(File.ReadAllText(Stored(d, "sync", local().DatabaseId)))["revision"];

                int first = archive("<CHECK>1</CHECK>");
                ServerDown(typeof(Synchronizer), () => sync.SynchronizeAsync().Wait());
                Assert.False(File.Exists(Stored(d, "document", first)));

                // The next run after a failure sends what the failed one did not.
                sync.SynchronizeAsync().Wait();
                Assert.True(File.Exists(Stored(d, "document", first)));
                // After a successful run the synchronizer's TcpClient is left disconnected.
                Assert.False(((TcpClient)typeof(Synchronizer).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sync)).Connected);
                Assert.Equal(serverRevision(), local().Revision);

                int second = archive("<CHECK>2</CHECK>");
                sync.SynchronizeAsync().Wait();
                Assert.True(File.Exists(Stored(d, "document", second)));
                // Revision 2 after two successful runs shows that the failed run did not advance
                // it on either side.
                Assert.Equal(2, serverRevision());
                Assert.Equal(2, local().Revision);
            }
        }
    }
}
