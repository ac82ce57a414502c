using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DFS;
using pRRO.Database.Models;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    [Collection("host")]
    public class DeviceTests
    {
        /// <summary>
        /// With working: false the device must still reach the tax server and create its database
        /// before it ends in Error with the licence message.
        /// </summary>
        [Fact]
        public void StartedDeviceReachesTheTaxServerAndStopsAtTheLicence()
        {
            using (var d = new TestDevice(working: false))
            {
                var info = d.Device.GetDeviceInfo();
                Assert.Equal(State.Error, info.State);
                Assert.Contains("Не вірна ліцензія", info.Comment);
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("GetPrroInfoAsync success"));
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("Status RRO: new")); // the stand-in's answer
                // The device's database is created and the key is loaded into it.
                Assert.True(File.Exists(d.Handler.pathToDb));
                Assert.NotEmpty(d.Db(db => db.LastKeyInfo.Single().KeyId));
                // Stop on an errored device still moves its comment to "Зупинено".
                d.Device.Stop();
                Assert.Equal("Зупинено", d.Device.GetDeviceInfo().Comment);
            }
        }

        [Fact]
        public void DeviceWithoutKeyOrWithBadFiscalNumberReportsThat()
        {
            using (var d = new TestDevice(working: false))
            {
                // Replaces the ListKeys setting with a single default value "nokey"; every other
                // setting is kept.
                var noKey = Create(d, s => s.Name == "ListKeys" ? new DeviceCustomEnumSetting { Name = s.Name, Values = new List<DeviceCustomEnumSettingValue> { new DeviceCustomEnumSettingValue { Name = "nokey", IsDefault = true } } } : s);
                // The count is taken before Start so the test can show that a device without a key
                // never calls GetPrroInfoAsync.
                int before = TestHost.Logged(d.Host).Count(l => l.Contains("GetPrroInfoAsync()"));
                noKey.Start();
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("Ключ не завантажено"));
                Assert.Equal(before, TestHost.Logged(d.Host).Count(l => l.Contains("GetPrroInfoAsync()")));
                // Behind the licence the first restriction check refuses every operation.
                noKey.stateObject.state = State.Online;
                Assert.Contains("ключа", Assert.Throws<DeviceException>(() => noKey.DoOpenSession("Касир", "", d.View)).Message);
                // Each extra device is removed before the next is created, so only one device per
                // setting variant exists at a time.
                noKey.RemoveDevice();

                // A FiscalNumber of "12" is refused with "Не вірний ФН" instead of starting.
                var badNumber = Create(d, s => s.Name == "FiscalNumber" ? new DeviceStringSetting { Name = s.Name, Value = "12" } : s);
                badNumber.Start();
                Assert.Equal("Не вірний ФН", badNumber.GetDeviceInfo().Comment);
                badNumber.RemoveDevice();

                // No database can be opened for this number: the device has no handler and is still removed.
                var noHandler = Create(d, s => s.Name == "FiscalNumber" ? new DeviceStringSetting { Name = s.Name, Value = "no/such" } : s);
                // Even without a handler, GetDeviceInfo still answers and reports Error.
                Assert.Equal(State.Error, noHandler.GetDeviceInfo().State);
                noHandler.RemoveDevice();
            }
        }

        [Fact]
        public void StatusForTheHostAndStateChangesReachObservers()
        {
            using (var d = new TestDevice())
            {
                // The observer is attached before Stop so it records both state changes that Stop
                // reports.
                var observer = new Observer();
                d.Device.AttachObserver(observer);
                Assert.Equal(State.Online, d.Device.GetDeviceInfo().State);
                // GetDeviceInfo returns the device's own FR_settings object, not a copy.
                Assert.Same(d.Device.FR_settings, d.Device.GetDeviceInfo().Settings);
                var data = d.Device.GetCashRegisterData();
                Assert.True(data.Success);
                // The session number is 0 because no session has been opened on this device.
                Assert.Equal((d.FN, 0), (data.SerialNumber, data.SessionNumber));
                Assert.Equal("ФР працює", d.Device.GetCashRegisterStatus(new CashRegisterStatusField[0]).ExtendedStatus);
                Assert.Equal(44, d.Device.GetCashRegisterDriverParameters().Font0Width);
                Assert.Contains(d.Device.GetQueryInfo().SupportedCommands, c => c.Name == "ToOnline");
                d.Device.Stop();
                // Stop must report Stopping and then Error, in that order, with these two
                // comments.
                Assert.Equal(new[] { (State.Stopping, "Зупинка"), (State.Error, "Зупинено") }, observer.Seen);
            }
        }

        [Fact]
        public void FirstPingGetsOfflineIdsAndQueuedDocumentsGoOutInOrderThroughOfflineMode()
        {
            using (var d = new TestDevice())
            {
                Idle(d);
                // After the first ping, the only archived document is the offline id request.
                Assert.Equal(PacketFormat.fmtOfflineIdRetailRQ, d.Db(db => db.ArchivedDocuments.Single().Type));
                int ids = d.Db(db => db.OfflineIds.Count());
                // The first ping must leave more than 500 offline ids in the database.
                Assert.True(ids > 500);

                d.Device.DoOpenSession("Касир", "", d.View);
                Idle(d);
                // Each batch runs in offline mode: the offline-begin document and the documents take
                // offline ids, the to-online document ends it; all chained and accepted in order.
                var archived = d.Db(db => db.ArchivedDocuments.OrderBy(a => a.Id).ToList());
                Assert.Equal(new[] { PacketFormat.fmtOfflineIdRetailRQ, PacketFormat.OfflineBegin, PacketFormat.fmtOpenShiftDoc, PacketFormat.fmtStartShiftOfflineRetailRQ }, archived.Select(a => a.Type).ToArray());
                // Each archived document's PreviousHashSum must equal the Hash_sum of the document
                // archived before it, so the chain has no gap.
                Assert.All(archived.Skip(1), a => Assert.Equal(a.PreviousHashSum, archived[archived.IndexOf(a) - 1].Hash_sum));
                // Only the offline-begin and open-shift documents carry an offline id, which is
                // why exactly two ids are used up below.
                Assert.Equal(new[] { false, true, true, false }, archived.Select(a => a.OfflineId != null));
                Assert.Equal(ids - 2, d.Db(db => db.OfflineIds.Count()));
                AssertChainMatchesServer(d);

                // Marked offline with nothing to send, the device asks the server and comes back online.
                Change(d, db => db.PRRO_Info.First().OfflineIsActive = true);
                d.Device.DirectIo(new CommandExecute { Name = "ToOnline" });
                Idle(d);
            }
        }

        [Fact]
        public void RestrictionChecksRefuseOperations()
        {
            using (var d = new TestDevice())
            {
                Idle(d);
                // Refused applies change, expects DoOpenSession to throw a DeviceException
                // containing message, then applies undo so the next check starts from a passing
                // state.
                void Refused(string message, Action<Database_Context> change, Action<Database_Context> undo)
                {
                    Change(d, change);
                    Assert.Contains(message, Assert.Throws<DeviceException>(() => d.Device.DoOpenSession("Касир", "", d.View)).Message);
                    Change(d, undo);
                }
                // A LastDocumentDate one hour in the future must refuse the open.
                Refused("пізніші поточного", db => db.PRRO_Info.First().LastDocumentDate = DateTime.Now.AddHours(1), db => db.PRRO_Info.First().LastDocumentDate = DateTime.Now);
                Refused("аварійний режим", db => db.PRRO_Info.First().CriticalError = true, db => db.PRRO_Info.First().CriticalError = false);
                // Offline since 37 hours ago must refuse the open. The undo is empty because
                // IgnoreOfflineTime on the next line lifts this check while offline stays active.
                Refused("36 годин", db => { var p = db.PRRO_Info.First(); p.OfflineIsActive = true; p.OfflineEnabledDate = DateTime.Now.AddHours(-37); }, db => { });
                d.Device.DirectIo(new CommandExecute { Name = "IgnoreOfflineTime" });
                // Keeps the first five ids in list order and deletes the rest. The undo ends
                // offline mode.
                Refused("немає offlineId", db => db.OfflineIds.RemoveRange(db.OfflineIds.ToList().Skip(5)), db => db.PRRO_Info.First().OfflineIsActive = false);
                // One added id gives six, which is still refused as too few. The undo adds five
                // more, bringing the count to eleven.
                Refused("мало офлайн ід", db => db.OfflineIds.Add(new Offline_Ids { Id = "extra", Issue_date = DateTime.Now }),
                    db => db.OfflineIds.AddRange(Enumerable.Range(1, 5).Select(i => new Offline_Ids { Id = "extra" + i, Issue_date = DateTime.Now })));
                // A key expiring in 20 hours must refuse the open. IgnoreKeyLimitRemain then lets
                // it through, though a popup still warns.
                Refused("менше 24 годин", db => db.LastKeyInfo.First().ExpirationDate = DateTime.Now.AddHours(20), db => { });
                d.Device.DirectIo(new CommandExecute { Name = "IgnoreKeyLimitRemain" });
                d.Device.DoOpenSession("Касир", "", d.View);
                Assert.Contains(d.View.Popups, p => p.Message.Contains("172 годин"));
                Idle(d);
            }
        }

        [Fact]
        public void WrongPreviousHashReChainsTheQueue()
        {
            using (var d = new TestDevice())
            {
                Idle(d);
                // Both the session's chain head and the last sent hash are wrong: the ping is refused
                // with the server's hash, the queue built on the wrong hash is re-chained and sent.
                Change(d, db => { db.Sessions.First().Last_MAC = "00ff"; db.PRRO_Info.First().LastMacBeforeOffline = "00ff"; });
                d.Device.DoOpenSession("Касир", "", d.View);
                Idle(d);
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("Не вірний хеш попереднього документу"));
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("Циклічно замінюємо хешсуми в черзі"));
                Assert.Contains(d.Db(db => db.ArchivedDocuments.ToList()), a => a.Type == PacketFormat.fmtOpenShiftDoc);
                AssertChainMatchesServer(d);
            }
        }

        /// <summary>
        /// working: false keeps the device from pinging, so only the direct ExceptionHandle call
        /// touches the queue.
        /// </summary>
        [Fact]
        public void AcceptedDocumentStillQueuedIsDroppedOnTheServersHash()
        {
            using (var d = new TestDevice(working: false))
            {
                // Computes the queued element's hash the same way DFSconnector does for a sent
                // document.
                string hash = DFSconnector.getHash(Encoding.UTF8.GetBytes("<RQ />"));
                Change(d, db => db.OfflineQueues.Add(new QueueElement("<RQ />", PacketFormat.fmtCheckDoc) { Hash_sum = hash }));
                var handler = (TaxExceptionHandler)typeof(DocumentHandler).GetField("exceptionHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d.Handler);
                var ping = new TaxRequestData(d.FN, PacketFormat.Ping, new byte[0]);
                // A BadHashException carrying the queued document's own hash is answered with
                // BadHash. The element then leaves the queue and is archived with that hash.
                Assert.Equal(ResultTaxType.BadHash, handler.ExceptionHandle(() => throw new ExceptionsLibrary.BadHashException("", hash), ping).Result.resultType);
                Assert.Equal(0, d.Db(db => db.OfflineQueues.Count()));
                Assert.Equal(hash, d.Db(db => db.ArchivedDocuments.Single().Hash_sum));
            }
        }

        [Fact]
        public void DocumentRefusedAgainAndAgainWaitsForTheNextPing()
        {
            using (var d = new TestDevice())
            {
                Idle(d);
                // Rewrites every offline id to 'unknown' followed by its rowid, so every document
                // using an offline id is refused.
                Change(d, db => db.Database.ExecuteSqlCommand("UPDATE Offline_Ids SET Id = 'unknown' || rowid"));
                d.Device.DoOpenSession("Касир", "", d.View);
                Func<int> tries = () => TestHost.Logged(d.Host).Count(l => l.Contains("Спроба відправки документа"));
                // Waits for at least one send attempt and for the ping to end.
                TestHost.Until(() => tries() > 0 && !d.PingRunning);
                // Attempts stop after at most ten. The documents stay queued for the next ping
                // rather than being dropped.
                Assert.InRange(tries(), 1, 10);
                Assert.NotEqual(0, d.Db(db => db.OfflineQueues.Count()));
            }
        }

        [Fact]
        public void MonthlyOfflineCountersAreResetOnceAMonth()
        {
            using (var d = new TestDevice(working: false))
            {
                // Sets the counters to 3 and 100, with the last reset 40 days ago, so the next
                // opening of the database must reset both.
                Change(d, db => { var t = db.OfflineTimer.First(); t.OfflineCount = 3; t.MonthlyToOfflineTimer = 100; t.ResetCounterDate = DateTime.Now.AddDays(-40); });
                // Another device of this fiscal number opens the database again.
                Create(d, s => s).RemoveDevice();
                // Both counters are zero after the second device has opened the same database.
                Assert.Equal((0, 0), d.Db(db => (db.OfflineTimer.First().OfflineCount, db.OfflineTimer.First().MonthlyToOfflineTimer)));
            }
        }

        [Fact]
        public void RemovedDeviceIsNotFinalizedAgain()
        {
            // The device is created and disposed in a separate method, so no local on this frame
            // refers to it when GC.Collect runs.
            var (host, fn) = RemovedDevice();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.DoesNotContain(TestHost.Logged(host), l => l.Contains("Starting destruct DocHandler " + fn));
        }

        /// <summary>
        /// NoInlining keeps the TestDevice local in this frame, so it cannot stay live in the
        /// caller's frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static (StubHost.Host, string) RemovedDevice()
        {
            using (var d = new TestDevice())
                return (d.Host, d.FN);
        }

        [Fact]
        public void UnknownOfflineIdIsReplaced()
        {
            using (var d = new TestDevice())
            {
                Idle(d);
                Change(d, db => db.Database.ExecuteSqlCommand("UPDATE Offline_Ids SET Id = 'unknown' WHERE rowid = (SELECT min(rowid) FROM Offline_Ids)"));
                d.Device.DoOpenSession("Касир", "", d.View);
                Idle(d);
                Assert.Contains(TestHost.Logged(d.Host), l => l.Contains("Замінюємо на новий offline id"));
                var begin = d.Db(db => db.ArchivedDocuments.Single(a => a.Type == PacketFormat.OfflineBegin));
                Assert.NotEqual("unknown", begin.OfflineId);
                AssertChainMatchesServer(d);
            }
        }

        /// <summary>
        /// Records every UpdateState call in order; SetStateObject is ignored.
        /// </summary>
        class Observer : IObserver
        {
            public readonly List<(State, string)> Seen = new List<(State, string)>();
            public void UpdateState(State state, string message) => Seen.Add((state, message));
            public void SetStateObject(PrroState state) { }
        }

        /// <summary>
        /// Copies the code, payment types and tax items from the running device and passes each
        /// setting through change. It then builds the device with the host's only factory and calls
        /// Setup with the same settings.
        /// </summary>
        static PrroCashRegister Create(TestDevice d, Func<DeviceSetting, DeviceSetting> change)
        {
            var s = d.Device.FR_settings;
            var settings = new CashRegisterSettings { Code = s.Code, FiscalRegisterPaymentTypes = s.FiscalRegisterPaymentTypes, FiscalRegisterTaxItems = s.FiscalRegisterTaxItems, Settings = s.Settings.Select(change).ToList() };
            var device = (PrroCashRegister)d.Host.CashRegisterFactories.Single().Create(Guid.NewGuid(), settings);
            device.Setup(settings);
            return device;
        }

        /// <summary>
        /// SaveChanges runs inside SetChangesToDb, so the change is written before Change returns.
        /// </summary>
        static void Change(TestDevice d, Action<Database_Context> change) =>
            d.Handler.db_connection.SetChangesToDb(db => { change(db); db.SaveChanges(); });

        /// <summary>Waits until the queue is sent, the device is online and no ping runs.</summary>
        static void Idle(TestDevice d)
        {
            // Polls every 100 ms for up to 30 s; on timeout the failure message includes the
            // device's comment.
            var watch = Stopwatch.StartNew();
            // Idle needs all of these together: some offline ids, an empty queue, online mode and
            // no ping running.
            while (!(d.Db(db => db.OfflineIds.Count() > 0 && db.OfflineQueues.Count() == 0 && !db.PRRO_Info.First().OfflineIsActive) && !d.PingRunning))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the queue was not sent: " + d.Device.GetDeviceInfo().Comment);
                Thread.Sleep(100);
            }
            // After the queue is sent, the device must also report itself Online.
            Assert.Equal(State.Online, d.Device.GetDeviceInfo().State);
        }

        /// <summary>The device's chain head is the hash of the last document the server accepted.</summary>
        static void AssertChainMatchesServer(TestDevice d) =>
            Assert.Equal(DFSconnector.getHash(Encoding.UTF8.GetBytes(d.Handler.ReadLastDocumentFromTaxAnswer())), d.Db(db => db.Sessions.First().Last_MAC));
    }
}
