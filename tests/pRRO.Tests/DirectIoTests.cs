/*
 * Drives the device's service commands through DirectIo and checks what the host printed, the
 * exceptions thrown and the device state. Run looks up a command's declared parameters through
 * GetQueryInfo and fills them by position with the given values turned into text, so the argument
 * order must match the declaration. Tests first wait in Ready for the background ping cycle to
 * fetch offline ids and go idle. They then build shifts with Shift and capture output with
 * PrintedBy, which clears the host's shared Printed list under its lock before the command and
 * copies it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Service commands as the host runs them: DirectIo with the parameters GetQueryInfo declares, in
    /// that order, as text. Stored cheques and Z reports come from the real operations.
    /// </summary>
    [Collection("host")]
    public class DirectIoTests
    {
        /// <summary>
        /// Fails the test when the number of values differs from the declared parameter count.
        /// Single throws when the command name is missing or declared twice. Each value passes
        /// through Convert.ToString, so a DateTime becomes text in the current culture's format.
        /// </summary>
        static void Run(TestDevice d, string name, params object[] values)
        {
            var declared = d.Device.GetQueryInfo().SupportedCommands.Single(c => c.Name == name).Parameters;
            Assert.Equal(values.Length, declared.Count);
            d.Device.DirectIo(new CommandExecute
            {
                Name = name,
                Parameters = declared.Select((p, i) => new RequiredParameter(p.Name, p.Id, p.Label, p.Type) { Value = Convert.ToString(values[i]) }).ToList()
            });
        }

        /// <summary>
        /// Counts the offline id rows in the device database, reading them through a fresh context
        /// each time.
        /// </summary>
        static int OfflineIds(TestDevice d) => d.Db(db => db.OfflineIds.Count());

        /// <summary>The first ping cycle has brought offline ids and no cycle is running.</summary>
        static void Ready(TestDevice d)
        {
            // More than 8 ids shows that the first cycle has fetched its ids. Also waiting for
            // PingRunning to be false keeps the test's later database edits and commands from
            // overlapping a cycle that is still in progress.
            TestHost.Until(() => OfflineIds(d) > 8 && !d.PingRunning);
        }

        /// <summary>
        /// One sale line whose price equals the cheque total, put in tax group "6".
        /// </summary>
        static void Sell(TestDevice d, decimal sum) => d.Device.DoCheque(TestHost.Sale(sum, ("Кава", sum, "6")), d.View);

        /// <summary>
        /// Each call leaves one stored cheque and one Z report. Two calls therefore give Z reports
        /// numbered 1 and 2.
        /// </summary>
        static void Shift(TestDevice d, decimal sum)
        {
            d.Device.DoOpenSession("Касир", "", d.View);
            Sell(d, sum);
            d.Device.DoZReport("Касир", "", false, d.View);
        }

        /// <summary>
        /// If the command throws, the list stays cleared and nothing is returned. The refusal test
        /// relies on this when it checks that Printed is empty.
        /// </summary>
        static string[] PrintedBy(TestDevice d, Action command)
        {
            lock (d.Host.Printed) d.Host.Printed.Clear();
            command();
            lock (d.Host.Printed) return d.Host.Printed.ToArray();
        }

        [Fact]
        public void CopiesAndPeriodReportArePrintedFromStoredDocuments()
        {
            using (var d = new TestDevice())
            {
                Ready(d);
                // from and to bracket both shifts with a one-second margin, so the period commands
                // find both cheques and nothing older.
                var from = DateTime.Now.AddSeconds(-1);
                Shift(d, 100);
                Shift(d, 50);
                var to = DateTime.Now.AddSeconds(1);
                // Ordered by creation time, the cheques line up with the sums 100 and then 50, so
                // ids[0] belongs to the 100.00 sale.
                var stored = d.Db(db => db.ClosedCheques.OrderBy(c => c.CreatedDate).ToList());
                var ids = stored.Select(c => c.Fiscal_id).ToList();

                // The creation time of the first cheque selects it for reprinting. Its 100.00 line
                // with 20% VAT shows 16.67, the VAT contained in the price: 100 × 20 / 120 =
                // 16.666…, rounded to 16.67.
                var copy = PrintedBy(d, () => Run(d, "ChequeCopy", stored[0].CreatedDate));
                Assert.Contains(copy, p => p.Contains("ФОП Приклад Олег Петрович") && p.Contains("Кафе") && p.Contains("м. Київ, вулиця Бандери 1")
                    && p.Contains("1.000 x 100.00") && p.Contains("ПДВ Е  20%") && p.Contains("16.67") && p.Contains("Чек № " + ids[0]) && p.Contains("ФІСКАЛЬНИЙ ЧЕК"));
                var copies = PrintedBy(d, () => Run(d, "ChequeCopyArray", from, to));
                // The dish line of each copy is compared after runs of spaces are collapsed,
                // because the template pads its columns. The copies come out in creation order.
                Assert.Equal(new[] { "Кава 100.00 Е", "Кава 50.00 Е" }, copies.Select(p => string.Join(" ", p.Split('\n').Single(l => l.StartsWith("Кава")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))));
                Assert.Equal(ids.Select(id => "Чек № " + id), copies.Select(p => p.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith("Чек №"))));
                // A time five minutes before the shifts matches no cheque, so the command throws
                // instead of printing.
                var noCheque = Assert.Throws<DeviceException>(() => Run(d, "ChequeCopy", from.AddMinutes(-5)));
                Assert.Equal("Чеків за цей час не знайдено", noCheque.Message);

                // Copy 2 prints exactly one report. The range 1..2 prints two reports whose
                // turnover lines match the two sales. Number 3 does not exist and is refused.
                Assert.Contains("№ 2 за", PrintedBy(d, () => Run(d, "ZReportCopy", 2)).Single());
                var zCopies = PrintedBy(d, () => Run(d, "ZReportArrayCopy", 1, 2));
                Assert.Equal(new[] { "100.00", "50.00" }, zCopies.Select(p => p.Split('\n').First(l => l.StartsWith("Загальний Обіг")).Split(' ').Last()));
                Assert.Contains("№ 1 за", zCopies[0]);
                Assert.Throws<DeviceException>(() => Run(d, "ZReportCopy", 3));

                // The period report adds up both shifts: 100 + 50 = 150.00 turnover over 2
                // cheques.
                var period = PrintedBy(d, () => Run(d, "GetPeriodReport", from, to)).Single();
                Assert.Contains("Періодичний звіт", period);
                Assert.Contains(period.Split('\n'), l => l.StartsWith("Загальний Обіг") && l.EndsWith(" 150.00"));
                Assert.Contains(period.Split('\n'), l => l.StartsWith("Кількість чеків") && l.EndsWith(" 2"));
            }
        }

        [Fact]
        public void PeriodReportsTakeAStoredZReportWithoutCheckCounts()
        {
            using (var d = new TestDevice())
            {
                // A Z report inserted straight into the database with no cheques behind it. Its
                // only row is cash with SMI 5000, which the period report shows as 50.00.
                d.Db(db => { db.ZReports.Add(new global::pRRO.Database.Models.Z_Reports { Number = 1, CreatedDate = DateTime.Now, Fiscal_Id = "1", Report = "<RQ><DAT><Z NO=\"1\"><M T=\"0\" NM=\"Готівка\" SMI=\"5000\" /></Z></DAT></RQ>" }); return db.SaveChanges(); });
                var period = PrintedBy(d, () => Run(d, "GetPeriodReport", DateTime.Now.AddDays(-1), DateTime.Now)).Single();
                Assert.Contains(period.Split('\n'), l => l.StartsWith("Загальний Обіг") && l.EndsWith(" 50.00"));
                // Renders the period template directly to read the cheque count. That count is 0
                // because the stored report carries none.
                var full = StubHost.Host.Render(d.Handler.printTemplateCreator.GetPeriodReportByDayTemplate(DateTime.Now.AddDays(-1), DateTime.Now));
                Assert.Contains(full.Split('\n'), l => l.StartsWith("Кількість чеків") && l.EndsWith(" 0"));
            }
        }

        [Fact]
        public void ChequeCopyArrayRefusesMoreThan100Cheques()
        {
            using (var d = new TestDevice())
            {
                Ready(d);
                var from = DateTime.Now.AddSeconds(-1);
                d.Device.DoOpenSession("Касир", "", d.View);
                // 101 sales in one shift go one past the limit of 100. The refusal names the
                // attempted count.
                for (int i = 0; i < 101; i++) Sell(d, 10);
                var e = Assert.Throws<DeviceException>(() => PrintedBy(d, () => Run(d, "ChequeCopyArray", from, DateTime.Now.AddSeconds(1))));
                Assert.Equal("Не більше 100 чеків за один раз! Спроба роздрукувати 101", e.Message);
                // PrintedBy cleared the list before the command threw, so an empty list proves
                // nothing was printed.
                Assert.Empty(d.Host.Printed);
            }
        }

        [Fact]
        public void ToOnlineRunsOnePingAndTransferCycleNow()
        {
            using (var d = new TestDevice())
            {
                Ready(d);
                // With the ids emptied, only a new fetch can push the count above 8 again.
                d.Handler.db_connection.SetChangesToDb(db => { db.OfflineIds.RemoveRange(db.OfflineIds.ToList()); db.SaveChanges(); });
                Run(d, "ToOnline");
                // The background loop sleeps for two minutes: only this cycle can fetch new ids.
                TestHost.Until(() => OfflineIds(d) > 8);
            }
        }

        [Fact]
        public void SwitchesLiftTheKeyExpiryAndOfflineTimeRefusalsOfTheNextOpening()
        {
            using (var d = new TestDevice())
            {
                Ready(d);
                // A key that expires in 12 hours trips the "less than 24 hours" refusal when a
                // shift is opened.
                d.Handler.db_connection.SetChangesToDb(db => { db.LastKeyInfo.First().ExpirationDate = DateTime.Now.AddHours(12); db.SaveChanges(); });
                // One opening each time the switch is given.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Contains("менше 24 годин", Assert.Throws<DeviceException>(() => d.Device.DoOpenSession("Касир", "", d.View)).Message);
                    Run(d, "IgnoreKeyLimitRemain");
                    d.Device.DoOpenSession("Касир", "", d.View);
                    // Closing the shift again lets the next iteration start from a closed shift
                    // and hit the refusal once more.
                    d.Device.DoZReport("Касир", "", false, d.View);
                }

                d.Handler.db_connection.SetChangesToDb(db =>
                {
                    // The key is moved a year ahead so that only the offline-time rule can refuse.
                    // Offline since 37 hours ago goes past the 36-hour limit named in the message.
                    db.LastKeyInfo.First().ExpirationDate = DateTime.Now.AddYears(1);
                    var info = db.PRRO_Info.First();
                    (info.OfflineIsActive, info.OfflineEnabledDate) = (true, DateTime.Now.AddHours(-37));
                    db.SaveChanges();
                });
                Assert.Contains("36 годин", Assert.Throws<DeviceException>(() => d.Device.DoOpenSession("Касир", "", d.View)).Message);
                Run(d, "IgnoreOfflineTime");
                d.Device.DoOpenSession("Касир", "", d.View);
            }
        }

        [Fact]
        public void EgnoreNoSignerExceptionKeepsTheDeviceWorkingWhenTheSignerIsRefused()
        {
            using (var d = new TestDevice())
            {
                Ready(d);
                // The signer is rebuilt from the expired certificate, so the cycle started by
                // ToOnline fails and the state turns to Error.
                d.Handler.signerWrapper = new EDS.SignerWrap(ExpiredKey(), "test");
                Run(d, "ToOnline");
                TestHost.Until(() => d.Device.GetDeviceInfo().State == State.Error);

                // The switch puts the device back Online with a comment about the ignored error. A
                // later cycle keeps it Online and replaces the comment.
                Run(d, "EgnoreNoSignerException");
                Assert.Equal((State.Online, "Працює у режимі ігнорування помилки ДФС"), (d.Device.GetDeviceInfo().State, d.Device.GetDeviceInfo().Comment));
                Run(d, "ToOnline");
                TestHost.Until(() => d.Device.GetDeviceInfo().Comment == "Ігнорування помилки касира");
                Assert.Equal(State.Online, d.Device.GetDeviceInfo().State);
            }
        }

        /// <summary>A key whose certificate expired yesterday: the tax server refuses its signer.</summary>
        static string ExpiredKey()
        {
            // A 256-bit EC key pair and a self-signed certificate valid from ten days ago until
            // one day ago, signed with SHA256withECDSA.
            var keys = new ECKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            var pair = keys.GenerateKeyPair();
            var cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(BigInteger.One);
            cert.SetIssuerDN(new X509Name("CN=Expired"));
            cert.SetSubjectDN(new X509Name("CN=Expired"));
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-10));
            cert.SetNotAfter(DateTime.UtcNow.AddDays(-1));
            cert.SetPublicKey(pair.Public);
            var store = new Pkcs12StoreBuilder().Build();
            // Key and certificate go into one PKCS#12 entry. The password "test" is the same one
            // the test passes to SignerWrap.
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private))) });
            // A unique file name under the temp folder; File.Create does not create the prro-tests
            // directory, so it has to exist already.
            var path = Path.Combine(Path.GetTempPath(), "prro-tests", Guid.NewGuid().ToString("N") + ".p12");
            using (var file = File.Create(path)) store.Save(file, "test".ToCharArray(), new SecureRandom());
            return path;
        }
    }
}
