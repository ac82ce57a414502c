/*
 * Runs fiscal operations end to end through a TestDevice: opening a shift, cheques and refunds,
 * pay-in and pay-out, X and Z reports. Each test checks the printed text, the device database rows
 * and the XML archived once the tax server accepted the document. Documents go into a queue first.
 * WaitFor calls PingTrigger every 200 ms, up to 150 times, until a database predicate holds, and
 * Accepted uses it to wait for an empty queue before reading the newest archived document of a
 * type. Sums in the XML are in kopecks, so 130.00 appears as 13000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.pRRO;
using StubHost;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Fiscal documents through the device as the host calls it: the printed text, the rows of the
    /// device database and the document the tax server stand-in accepted.
    /// </summary>
    [Collection("host")]
    public class FiscalDocumentTests
    {
        static void WaitFor(TestDevice d, Func<Database_Context, bool> done)
        {
            // The condition is checked before each trigger, so one that already holds costs no
            // cycle. The whole wait is about 150 × 200 ms = 30 seconds before the assertion fails.
            for (int i = 0; i < 150 && !d.Db(done); i++)
            {
                d.Handler.PingTrigger();
                Thread.Sleep(200);
            }
            Assert.True(d.Db(done), "the ping cycle did not get there");
        }

        /// <summary>A device with offline ids fetched from the stand-in and a shift opened.</summary>
        static TestDevice Opened()
        {
            var d = new TestDevice();
            // More than 8 offline ids means the first cycle has fetched them; the shift is opened
            // only after that.
            WaitFor(d, db => db.OfflineIds.Count() > 8);
            d.Device.DoOpenSession(new StubUser { Name = "Касир" }, d.View);
            return d;
        }

        /// <summary>Waits until the queue is empty and returns the newest archived document of a type.</summary>
        static XElement Accepted(TestDevice d, DFS.PacketFormat type)
        {
            WaitFor(d, db => !db.OfflineQueues.Any());
            // The newest row of the type by Id is taken as the document just sent, which holds
            // only while nothing else of that type was queued after it.
            return XElement.Parse(d.Db(db => db.ArchivedDocuments.Where(a => a.Type == type).OrderByDescending(a => a.Id).First().Xml));
        }


        [Fact]
        public void OpenShiftIsQueuedSentAndTheRepeatIsAsked()
        {
            using (var d = Opened())
            {
                Assert.True(d.Db(db => db.Sessions.First().IsOpened));
                Assert.Equal("108", Accepted(d, DFS.PacketFormat.fmtOpenShiftDoc).Descendants("C").Single().Attribute("T").Value);
                // The repeat opening asks a yes/no question; answering no shows a popup and leaves
                // shift number 1.
                d.View.YesNoAnswers.Enqueue(false);
                d.Device.DoOpenSession("Касир", "", d.View);
                Assert.Contains(d.View.Popups, p => p.Title == "Зміна уже відкрита!");
                Assert.Equal(1, d.Db(db => db.Sessions.First().Number));
            }
        }

        [Fact]
        public void SaleCarriesGoodsDiscountPaymentsTaxesAndRounding()
        {
            using (var d = Opened())
            {
                var settings = d.Device.FR_settings.Settings;
                // DefaultTax 6 applies to a line whose tax is null, so the coffee lands in group
                // 6.
                settings[settings.FindIndex(s => s.Name == "DefaultTax")] = new DeviceNumberSetting { Name = "DefaultTax", Value = 6 };
                var task = TestHost.Sale(250m, ("Кава", 120m, null), ("Пиво", 105m, "1"));
                // Price 130 less a discount of 10 (10 / 130 = 7.69%) gives 120. P SM carries the
                // price before the discount, 13000, and D SM carries the 1000 discount.
                task.Sales[0].DiscountSum = 10m;
                task.Sales[0].Discount = 7.69m;
                task.Sales[0].Price = 130m;
                // With 0.03 rounding the total E SM is 22503, that is 225.00 + 0.03. Cash of 250
                // leaves 25.00 change (RM 2500), and SMM carries 3.
                task.RoundSum = 0.03m;
                d.Device.DoCheque(task, d.View);

                var cheque = d.Db(db => db.ClosedCheques.Single());
                var c = Accepted(d, DFS.PacketFormat.fmtCheckDoc).Descendants("C").Single();
                Assert.Equal(XElement.Parse(cheque.Xml).Descendants("C").Single().ToString(), c.ToString());
                Assert.Equal(new[] { "Кава|13000|6", "Пиво|10500|1" }, c.Elements("P").Select(p => (string)p.Attribute("NM") + "|" + (string)p.Attribute("SM") + "|" + (string)p.Attribute("TX")));
                Assert.Equal("1000", (string)c.Element("D").Attribute("SM"));
                var cash = c.Element("M");
                Assert.Equal(("0", "25000", "2500", "3"), ((string)cash.Attribute("T"), (string)cash.Attribute("SM"), (string)cash.Attribute("RM"), (string)cash.Attribute("SMM")));
                var e = c.Element("E");
                Assert.Equal("22503", (string)e.Attribute("SM"));
                // Group 6 gets 20.00 tax on 120 (120 × 20 / 120). Group 1 records 5.00 in DTSM and
                // in AdditionalFeeSum, not as tax.
                Assert.Equal(new[] { "6|2000|0", "1|0|500" }, e.Elements("TX").Select(t => (string)t.Attribute("TX") + "|" + (string)t.Attribute("TXSM") + "|" + (string)t.Attribute("DTSM")));
                // The L row carries the order number.
                Assert.Equal("Замовлення: 7", c.Element("L").Value);

                Assert.Equal(("Готівка", 225m), d.Db(db => db.PaymentsTypes.Select(p => new { p.Name, p.SumIn }).ToList().Select(p => (p.Name, p.SumIn)).Single()));
                // The shift's cash sum is 225, the amount without rounding, and the cheque count
                // is one. The 0.03 is kept separately under cash in Rounds.
                Assert.Equal((225m, 1), d.Db(db => db.Sessions.Select(s => new { s.CashSum, s.ChequeCount }).ToList().Select(s => (s.CashSum, s.ChequeCount)).Single()));
                Assert.Equal(new[] { "1|105|5|0", "6|120|0|20" }, d.Db(db => db.TaxesCirculation.OrderBy(t => t.TaxId).ToList()).Select(t => $"{t.TaxId}|{t.SalesSumForTax:0}|{t.AdditionalFeeSum:0}|{t.BasicTaxSum:0}"));
                Assert.Equal(0.03m, d.Db(db => db.Rounds.Single(r => r.PaymentName == "Готівка").RoundingDown));

                var receipt = d.Host.Printed.Last();
                Assert.Contains("ЧЕК № " + cheque.Fiscal_id, receipt);
                // The receipt carries the archived document's hash after mac= and the total
                // including rounding, 225.03.
                Assert.Contains("mac=" + d.Db(db => db.ArchivedDocuments.Single(a => a.Type == DFS.PacketFormat.fmtCheckDoc).Hash_sum), receipt);
                Assert.Contains("ОФЛАЙН", receipt);
                Assert.Contains("ПДВ Е  20.00%", receipt);
                Assert.Contains("&sm=225.03&", receipt);
            }
        }

        [Fact]
        public void SaleLineWithoutDiscountAndIncreaseSumsIsSentAndPrinted()
        {
            using (var d = Opened())
            {
                var task = TestHost.Sale(40m, ("Кава", 40m, "6"));
                (task.Sales[0].DiscountSum, task.Sales[0].IncreaseSum) = (null, null);
                d.Device.DoCheque(task, d.View);
                Assert.Equal("4000", (string)XElement.Parse(d.Db(db => db.ClosedCheques.Single().Xml)).Descendants("P").Single().Attribute("SM"));
                Assert.Contains("ФІСКАЛЬНИЙ ЧЕК", d.Host.Printed.Last());
            }
        }

        [Fact]
        public void ChequeWithoutRoundingSumIsFormedAndPrinted()
        {
            using (var d = new TestDevice())
            {
                var task = TestHost.Sale(40m, ("Кава", 40m, "6"));
                // Builds the cheque XML without going through the device. No rounding is set on
                // the task, so E SM equals the sale, 4000.
                var xml = d.Handler.xml_handler.createRQ_Check(d.Handler.xml_handler.createCheque_node, task, XMLCreator.getCurrentDateTime(), "");
                Assert.Equal("4000", (string)XElement.Parse(xml).Descendants("E").Single().Attribute("SM"));
                Assert.Contains("СУМА", Host.Render(d.Handler.printTemplateCreator.GetCheckForPrint(in task, "1", true, "h")));
            }
        }

        [Fact]
        public void OnlineReceiptIsNotMarkedOffline()
        {
            using (var d = new TestDevice())
            {
                var task = TestHost.Sale(40m, ("Кава", 40m, "6"));
                // The boolean passed to GetCheckForPrint is true in the test before and false
                // here, and with false the ОФЛАЙН mark is absent.
                Assert.DoesNotContain("ОФЛАЙН", Host.Render(d.Handler.printTemplateCreator.GetCheckForPrint(in task, "1", false, "h")));
            }
        }

        [Fact]
        public void CreateChequeRefusesKopecksInCashRepeatsAndAStaleShift()
        {
            using (var d = Opened())
            {
                // A cash total of 10.05 is refused because of its kopecks.
                Assert.Contains("копійки", Assert.Throws<DeviceException>(() => d.Device.DoCheque(TestHost.Sale(10.05m, ("Кава", 10.05m, "6")), d.View)).Message);

                var task = TestHost.Sale(50m, ("Кава", 50m, "6"));
                d.Device.DoCheque(task, d.View);
                int printed = d.Host.Printed.Count;
                // The same task again: a popup with no title reports that the cheque exists, with
                // no second row and nothing more printed.
                d.Device.DoCheque(task, d.View);
                Assert.Contains(d.View.Popups, p => p.Title == null && p.Message.Contains("Такий чек уже існує"));
                Assert.Equal(1, d.Db(db => db.ClosedCheques.Count()));
                Assert.Equal(printed, d.Host.Printed.Count);

                // A shift opened 25 hours ago is over 24 hours, so the next cheque is refused and
                // nothing is stored.
                d.Db(db => { db.Sessions.First().OpenTime = DateTime.Now.AddHours(-25); return db.SaveChanges(); });
                Assert.Contains("більше 24 годин", Assert.Throws<DeviceException>(() => d.Device.DoCheque(TestHost.Sale(50m, ("Кава", 50m, "6")), d.View)).Message);
                Assert.Equal(1, d.Db(db => db.ClosedCheques.Count()));
            }
        }

        [Fact]
        public void RefundCancelsTheOriginalOrAsksTheCashier()
        {
            using (var d = Opened())
            {
                var sale = TestHost.Sale(100m, ("Кава", 100m, "6"));
                d.Device.DoCheque(sale, d.View);
                var refund = TestHost.Sale(100m, ("Кава", 100m, "6"));
                // The shared OrderId ties the refund to the sale. The original is marked canceled,
                // and its fiscal id becomes the CancelId of the refund that was sent.
                refund.OrderId = sale.OrderId;
                refund.IsRefund = true;
                d.Device.DoCheque(refund, d.View);

                var original = d.Db(db => db.ClosedCheques.Single());
                Assert.True(original.IsCanceled);
                Assert.Contains("ПОВЕРНЕННЯ", d.Host.Printed.Last());
                Accepted(d, DFS.PacketFormat.fmtCheckDoc);
                var sent = d.Db(db => db.ArchivedDocuments.Where(a => a.Type == DFS.PacketFormat.fmtCheckDoc).OrderByDescending(a => a.Id).First());
                Assert.Equal(original.Fiscal_id, sent.CancelId);
                Assert.Equal("1", (string)XElement.Parse(sent.Xml).Descendants("C").Single().Attribute("T"));
                // Shift cash drops from 100 to 0, the cash payment's SumOut holds 100, and group 6
                // records 100 in returns.
                Assert.Equal((0m, 100m), d.Db(db => db.Sessions.ToList().Select(s => (s.CashSum, db.PaymentsTypes.Find("Готівка").SumOut)).Single()));
                Assert.Equal(100m, d.Db(db => db.TaxesCirculation.Find("6").ReturnsSumForTax));

                var unknown = TestHost.Sale(30m, ("Кава", 30m, "6"));
                unknown.IsRefund = true;
                // A refund with no matching sale asks the cashier; no cancels it and yes goes
                // ahead. Both refunds end up in CanceledCheques, two rows in all.
                d.View.YesNoAnswers.Enqueue(false);
                Assert.Equal("Операцію відмінено", Assert.Throws<DeviceException>(() => d.Device.DoCheque(unknown, d.View)).Message);
                d.View.YesNoAnswers.Enqueue(true);
                d.Device.DoCheque(unknown, d.View);
                Assert.Equal(2, d.Db(db => db.CanceledCheques.Count()));
            }
        }

        [Fact]
        public void PayInAndPayOutAreSentAndPrintedAndAPayOutAboveTheCashIsRefused()
        {
            using (var d = Opened())
            {
                var user = new StubUser { Name = "Касир" };
                // A pay-in of 500 returns cash of 500. A pay-out of 600 is more than that and is
                // refused, and 200 leaves 300.
                Assert.Equal(500m, d.Device.DoPayIn(500m, user, d.View).CashSum);
                Assert.Contains("Службове внесення коштів", d.Host.Printed.Last());
                Assert.Equal("50000", (string)Accepted(d, DFS.PacketFormat.fmtPayInDoc).Descendants("I").Single().Attribute("SM"));

                Assert.Equal("У касі недостатньо коштів", Assert.Throws<DeviceException>(() => d.Device.DoPayOut(600m, user, d.View)).Message);
                Assert.Equal(300m, d.Device.DoPayOut(200m, user, d.View).CashSum);
                Assert.Contains("Службова видача коштів", d.Host.Printed.Last());
                Assert.Equal("20000", (string)Accepted(d, DFS.PacketFormat.fmtPayOutDoc).Descendants("O").Single().Attribute("SM"));
                Assert.Equal((500m, 200m), d.Db(db => db.Sessions.ToList().Select(s => (s.PayIn, s.PayOut)).Single()));
            }
        }

        [Fact]
        public void XReportIsPrintedFromTheShiftTablesInBothForms()
        {
            using (var d = Opened())
            {
                d.Device.DoCheque(TestHost.Sale(120m, ("Кава", 120m, "6")), d.View);
                d.Device.DoXReport(new StubUser(), d.View);
                d.Device.DoXReport("Касир", "", d.View);
                var x = d.Host.Printed.Last();
                // Both overloads print an X report; the count starts after the first printed
                // document. 120.00 is the turnover and 20.00 the group 6 VAT (120 × 20 / 120).
                Assert.Equal(2, d.Host.Printed.Skip(1).Count(p => p.Contains("X-звіт")));
                Assert.Contains("120.00", x);
                Assert.Contains("20.00", x);
            }
        }

        [Fact]
        public void XReportIsPrintedWithoutOwnerAndAddress()
        {
            using (var d = Opened())
            {
                var settings = d.Device.FR_settings.Settings;
                foreach (var name in new[] { "FOP", "Address" })
                    settings[settings.FindIndex(s => s.Name == name)] = new DeviceStringSetting { Name = name, Value = "" };
                d.Device.DoXReport("Касир", "", d.View);
                Assert.Contains("X-звіт", d.Host.Printed.Last());
            }
        }

        [Fact]
        public void ZReportIsSentPrintedStoredAndResetsTheShiftInBothForms()
        {
            using (var d = Opened())
            {
                var user = new StubUser { Name = "Касир" };
                d.Device.DoPayIn(50m, user, d.View);
                d.Device.DoCheque(TestHost.Sale(120m, ("Кава", 120m, "6")), d.View);
                var card = TestHost.Sale(0m, ("Пиво", 105m, "1"));
                // The card cheque has no cash: sale sum 0 and a card payment of 105.
                card.CardPayments.Add(new ChequePayment { Sum = 105m, Name = "Картка", PaymentRegisterId = "0" });
                d.Device.DoCheque(card, d.View);
                d.Device.DoZReport(new StubCafeSession(), user, false, d.View);

                var stored = d.Db(db => db.ZReports.Single());
                var z = Accepted(d, DFS.PacketFormat.fmtZReportDoc).Descendants("Z").Single();
                Assert.Equal(XElement.Parse(stored.Report).Descendants("Z").Single().ToString(), z.ToString());
                Assert.Equal((1, "1"), (stored.Number, (string)z.Attribute("NO")));
                // Group 6 has 12000 turnover and 2000 tax. Group 1 has 10500 with 500 in DTI. A
                // missing attribute shows as an empty field.
                Assert.Equal(new[] { "6|12000|2000|", "1|10500||500" }, z.Elements("TXS").Select(t => $"{t.Attribute("TX")?.Value}|{t.Attribute("SMI")?.Value}|{t.Attribute("TXI")?.Value}|{t.Attribute("DTI")?.Value}"));
                // One M row per payment type, cash and card, and IO carries the 50.00 pay-in as
                // 5000.
                Assert.Equal(new[] { "0|Готівка|12000", "1|Картка|10500" }, z.Elements("M").Select(m => $"{m.Attribute("T").Value}|{m.Attribute("NM").Value}|{m.Attribute("SMI").Value}"));
                Assert.Equal("5000", (string)z.Element("IO").Attribute("SMI"));
                Assert.Contains("Z-звіт", d.Host.Printed.Last());
                Assert.Contains(stored.Fiscal_Id, d.Host.Printed.Last());
                // After the Z report the shift is closed with its sums zeroed, and the payment,
                // tax and rounding tables are empty.
                Assert.Equal((false, 0m, 0m, 0), d.Db(db => db.Sessions.ToList().Select(s => (s.IsOpened, s.PayIn, s.BankSum, s.ChequeCount)).Single()));
                Assert.Equal(0, d.Db(db => db.PaymentsTypes.Count() + db.TaxesCirculation.Count() + db.Rounds.Count()));

                // A second shift gives Z report number 2.
                d.Device.DoOpenSession("Касир", "", d.View);
                d.Device.DoZReport("Касир", "", false, d.View);
                Assert.Equal(new[] { 1, 2 }, d.Db(db => db.ZReports.Select(r => r.Number).OrderBy(n => n).ToList()));
                Accepted(d, DFS.PacketFormat.fmtZReportDoc);
            }
        }

        [Fact]
        public void CardTransactionDataGoesIntoTheMRowAndOntoTheReceipt()
        {
            using (var d = Opened())
            {
                var slip = TestHost.Sale(0m, ("Кава", 100m, "6"));
                slip.CardPayments.Add(new ChequePayment { Sum = 100m, Name = "Visa", PaymentRegisterId = "9" });
                // The slip text is read by its labels into the M row's attributes and into receipt
                // lines. A commission of 1,50 becomes PF 150.
                slip.TextAfterCheque = "RRN: 123456789012\nПлатіжна система: MasterCard\nЕквайр: ПриватБанк\nТермінал: T0001\nКартка: 5168****1234\nКод авторизації: A1B2C3\nКомісія: 1,50 грн";
                d.Device.DoCheque(slip, d.View);
                var receipt = d.Host.Printed.Last();
                foreach (var line in new[] { "КОД ТРАНЗ. 123456789012", "ПЛАТІЖНА СИСТЕМА: MasterCard", "Еквайер: ПриватБанк", "Ідентифікатор платіжного пристрою: T0001", "ЕПЗ: 5168****1234", "Код авторизації: A1B2C3", "Комісія: 1", "Банківська картка" })
                    Assert.Contains(line, receipt);
                var m = XElement.Parse(d.Db(db => db.ClosedCheques.Single().Xml)).Descendants("M").Single();
                // The payment's own name is replaced by Банківська картка, and SumIn is recorded
                // under that name.
                Assert.Equal("1|Банківська картка|10000|123456789012|ОПЛАТА|MasterCard|ПриватБанк|T0001|5168****1234|A1B2C3|150",
                    string.Join("|", new[] { "T", "NM", "SM", "RRN", "PC", "PSNM", "PA", "PB", "PD", "PE", "PF" }.Select(a => (string)m.Attribute(a))));
                Assert.Equal(100m, d.Db(db => db.PaymentsTypes.Find("Банківська картка").SumIn));

                var external = TestHost.Sale(0m, ("Кава", 40m, "6"));
                external.CardPayments.Add(new ChequePayment { Sum = 40m, Name = "Картка" });
                // A card payment with no slip text takes RRN and TID from the additional data of
                // the order's external payment, found by OrderId; TID goes into PB.
                d.Host.Orders[external.OrderId] = new StubOrder { Id = external.OrderId, Payments = { new StubPaymentItem { AdditionalData = new Resto.Front.Api.Data.Payments.ExternalPaymentItemAdditionalData { CustomData = "RRN=999\nTID=T2" } } } };
                d.Device.DoCheque(external, d.View);
                Assert.Contains("КОД ТРАНЗ. 999", d.Host.Printed.Last());
                m = Accepted(d, DFS.PacketFormat.fmtCheckDoc).Descendants("M").Single();
                Assert.Equal(("999", "T2"), ((string)m.Attribute("RRN"), (string)m.Attribute("PB")));
            }
        }

        [Fact]
        public void ChequesAndZReportsAreSavedAsFilesWhenSet()
        {
            using (var d = Opened())
            {
                // The setting sits on the shared settings object and is set back to null after the
                // using block.
                global::pRRO.GlobalConfig.ConfigHandler.GetSettings().SaveChequesAsFiles = true;
                d.Device.DoCheque(TestHost.Sale(60m, ("Кава", 60m, "6")), d.View);
                d.Device.DoZReport("Касир", "", false, d.View);
                var backup = System.IO.Path.Combine(PrroPlugin.newPathToPluginData, "BackUp");
                var cheque = d.Db(db => db.ClosedCheques.Single().Fiscal_id);
                var z = d.Db(db => db.ZReports.Single().Fiscal_Id);
                string Saved(string folder, string id)
                {
                    var path = System.IO.Path.Combine(backup, folder);
                    // The file can appear after the call returns, so this polls up to 50 × 100 ms
                    // for a name ending in _<fiscal id>.xml.
                    for (int i = 0; i < 50 && !System.IO.Directory.GetFiles(path, "*_" + id + ".xml").Any(); i++) Thread.Sleep(100);
                    return System.IO.File.ReadAllText(System.IO.Directory.GetFiles(path, "*_" + id + ".xml").Single());
                }
                Assert.Contains("<C T=\"0\">", Saved("Cheques", cheque));
                Assert.Contains("<Z NO=\"1\">", Saved("Reports", z));
            }
            global::pRRO.GlobalConfig.ConfigHandler.GetSettings().SaveChequesAsFiles = null;
        }

        [Fact]
        public void SaleOptionsReplaceForeignNamedGoodsWithinTheirTime()
        {
            var options = System.IO.Path.Combine(TestHost.ConfigsDir, "SaleOptions.json");
            try
            {
                using (var d = Opened())
                {
                    // Sale options valid from one hour before now to one hour after, with default
                    // tax 5. Rerunning SaleReplacement's static initializer sets it up again now
                    // that the file exists.
                    System.IO.File.WriteAllText(options, Newtonsoft.Json.JsonConvert.SerializeObject(new { StartTime = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"), StopTime = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"), DefaultTax = "5" }));
                    typeof(ExciseStampProcessing.SaleReplacement).TypeInitializer.Invoke(null, null);
                    var task = TestHost.Sale(80m, ("Горілка", 50m, "1"), ("Кава", 30m, "6"));
                    // Only the product with a ForeignName is replaced: it is sent as Напій under
                    // tax 5, while the coffee keeps its name and tax 6.
                    d.Host.Products[task.Sales[0].ProductId] = new StubProduct { Id = task.Sales[0].ProductId, ForeignName = "Напій" };
                    d.Host.Products[task.Sales[1].ProductId] = new StubProduct { Id = task.Sales[1].ProductId };
                    d.Device.DoCheque(task, d.View);
                    var rows = Accepted(d, DFS.PacketFormat.fmtCheckDoc).Descendants("P").Select(p => (string)p.Attribute("NM") + "|" + (string)p.Attribute("TX"));
                    Assert.Equal(new[] { "Напій|5", "Кава|6" }, rows);
                    Assert.Contains("Напій", d.Host.Printed.Last());
                }
            }
            finally
            {
                // Deleting the file and rerunning the initializer leaves later tests with no sale
                // options.
                System.IO.File.Delete(options);
                typeof(ExciseStampProcessing.SaleReplacement).TypeInitializer.Invoke(null, null);
            }
        }
    }
}
