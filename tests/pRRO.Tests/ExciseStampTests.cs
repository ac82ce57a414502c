/*
 * Tests excise stamp handling through the stub host. It covers the menu button that records
 * incoming stamps and the order button that attaches, lists and clears stamps on dishes. It also
 * covers the processor that moves stamps from dish names and comments into cheque sale lines, the
 * stamps report and ExciseStampAccounting. The constructor gives each test a fresh directory for
 * the host, the stamp database and the settings, and registers both buttons. Answers to choosers,
 * keyboards and dialogs are queued on the ViewManager before a press, in the order the button asks
 * for them, and every popup shown collects in vm.Popups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExciseStampProcessing;
using Newtonsoft.Json;
using pRRO.GlobalConfig;
using pRRO.StampsModels;
using pRRO.UI.Stamps.Wpf;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.pRRO;
using StubHost;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Excise stamps: the two stamp buttons pressed through the stand-in host, stamps carried into a
    /// cheque, the stamps report, and ExciseStampAccounting. Each test has its own stamps.db.
    /// </summary>
    [Collection("host")]
    public class ExciseStampTests
    {
        /// <summary>
        /// Vodka is the dish name the assertions build on. Order is the name PressOrderButton uses
        /// to find the order-screen button.
        /// </summary>
        const string Vodka = "Горілка 0,5", Order = "Акцизні марки пРРО";
        readonly Host host;
        readonly ViewManager vm = new ViewManager();
        readonly StubProduct vodka = new StubProduct(), wine = new StubProduct();
        readonly StubOrder order;

        public ExciseStampTests()
        {
            // xUnit makes a new instance for each test, so every test gets its own directory and
            // stamps.db and nothing carries over.
            var dir = Path.Combine(Path.GetTempPath(), "prro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            host = Host.Install(dir);
            host.Log.Echo = false;
            // The stamp database and the settings point at the test directory before the buttons
            // are created and pressed.
            StampContext.InitConnection(dir, null, null, 0);
            ConfigHandler.InitSettings(dir);
            // Order 5 holds the vodka at index 0 and the wine at index 1; these are the indices
            // the dish chooser answers refer to.
            order = NewOrder(5);
            ButtonCreator.CreateButtonInMenu(new IncomingStampButton());
            ButtonCreator.CreateButtonInOrderEditScreen(new ExciseStampsInOrderButton());
        }

        /// <summary>
        /// Every new order shares the same two product objects, so sales matched by product id can
        /// reach dishes in any of them.
        /// </summary>
        StubOrder NewOrder(int number) => new StubOrder
        {
            Number = number,
            Items = { new StubOrderItem { Name = Vodka, Product = vodka }, new StubOrderItem { Name = "Вино", Product = wine } }
        };

        /// <summary>
        /// Tests set properties on the object returned here and expect the next button press or
        /// processor call to see the change.
        /// </summary>
        static ConfigModel Settings => ConfigHandler.GetSettings();

        /// <summary>
        /// Each query opens its own short-lived context, so it reads what earlier presses have
        /// saved.
        /// </summary>
        static T Db<T>(Func<StampContext, T> query)
        {
            using (var db = new StampContext()) return query(db);
        }

        static void Run(Func<StampContext, System.Threading.Tasks.Task> job)
        {
            // Waits for the asynchronous job, so its write has finished before the next assertion.
            using (var db = new StampContext()) job(db).Wait();
        }

        /// <summary>Presses the order button: its chooser, then the keyboard text and the dish, if given.</summary>
        void Press(StubOrder o, int choice, string typed = null, int? dish = null)
        {
            // Chooser answers are taken first in, first out: the action first, then the dish index
            // once the keyboard text has been read. As the tests use it, 0 lists, 1 attaches, 2
            // clears and -1 leaves without a change.
            vm.ChooserAnswers.Enqueue(choice);
            if (typed != null) vm.KeyboardAnswers.Enqueue(typed);
            if (dish != null) vm.ChooserAnswers.Enqueue(dish.Value);
            host.PressOrderButton(Order, o, vm);
        }

        /// <summary>
        /// The latest popup's title and message joined with ": ", the form the message assertions
        /// compare against.
        /// </summary>
        string LastPopup => vm.Popups.Last().Title + ": " + vm.Popups.Last().Message;

        [Fact]
        public void IncomingStampButtonRecordsNewStampsOnly()
        {
            // Each scan queues one dialog answer and then presses the menu button.
            void Scan(InputDialogResult r) { vm.DialogAnswers.Enqueue(r); host.PressMenuButton("Вхідна акцизна марка", vm); }

            Scan(new StringInputDialogResult("ABCD123456"));
            Scan(new StringInputDialogResult("не марка"));
            Scan(null);
            Assert.Equal(new[] { "ABCD123456" }, Db(db => db.IncomingMarks.Select(m => m.StampId).ToList()));
            // A valid stamp, plain text and a null answer: only the stamp is stored, but each of
            // the three presses shows one popup.
            Assert.Equal(3, vm.Popups.Count);

            // A barcode result carrying an already received stamp is refused with a message saying
            // so.
            Scan(new BarcodeInputDialogResult("ABCD123456"));
            Assert.StartsWith("Марка існує: Марка ABCD123456 уже була на приході", LastPopup);

            // A stamp first seen in an order gets its incoming record when it is scanned in.
            Run(db => db.OnStampScannedInOrder("EFGH654321", "o", "1"));
            Scan(new BarcodeInputDialogResult("EFGH654321"));
            // A stamp first recorded in an order gets its incoming record at the scan, which gives
            // two incoming records over two stamps.
            Assert.Equal(2, Db(db => db.IncomingMarks.Count()));
            Assert.Equal(2, Db(db => db.Stamps.Count()));
        }

        [Fact]
        public void DocumentScanKeepsTheInvoiceNumberOfANewStamp()
        {
            // The invoice number passed with a document scan stays on the stamp's incoming record.
            Run(db => db.OnStampScannedInDocument("ABCD123456", DocumentType.Invoice, "ПН-1"));
            Assert.Equal("ПН-1", Db(db => db.IncomingMarks.Single().InvoiceNumber));
        }

        [Fact]
        public void OrderButtonAttachesListsAndClearsStamps()
        {
            // The space typed inside the stamp is dropped, so ABCD123456 is appended to the
            // vodka's name.
            Press(order, 1, "ABCD 123456", dish: 0);
            // With StampsInDishName off, the next stamp goes into the dish comment instead of the
            // name.
            Settings.StampsInDishName = false;
            Press(order, 1, "EFGH654321", dish: 1);
            // Three digits are not a stamp: a warning appears and no dish is asked for, so none is
            // queued.
            Press(order, 1, "123", dish: null);
            Assert.Equal("Увага: Це не акцизна марка, не можливо додати", LastPopup);
            // A null keyboard answer stops the attach after the action has been chosen.
            vm.KeyboardAnswers.Enqueue(null);
            Press(order, 1);
            Press(order, -1);
            Assert.Equal((Vodka + " ABCD123456", null), (order.Items[0].Name, order.Items[0].Comment));
            Assert.Equal(("Вино", "EFGH654321"), (order.Items[1].Name, order.Items[1].Comment));
            // Each attached stamp is recorded against the order's id and its number 5, in the
            // order they were attached.
            Assert.Equal(new[] { ("ABCD123456", order.Id.ToString(), "5"), ("EFGH654321", order.Id.ToString(), "5") },
                Db(db => db.ScannedInOrderMarks.OrderBy(m => m.Id).ToList()).Select(m => (m.StampId, m.SyrveOrderId, m.SyrveOrderNumber)));

            Press(order, 0);
            Assert.Equal("Акцизні марки у замовленні", vm.Popups.Last().Title);
            // The list popup's message is JSON of ExciseStampsEntry items, one per dish, with its
            // stamps.
            var shown = JsonConvert.DeserializeObject<List<ExciseStampsEntry>>(vm.Popups.Last().Message);
            Assert.Equal(new[] { Vodka + ": ABCD123456", "Вино: EFGH654321" }, shown.Select(e => e.ItemName + ": " + string.Join(",", e.ExciseStamps)));

            // Clearing the wine leaves an empty comment and clearing the vodka strips the stamp
            // from its name. After that the list reports no stamps.
            Press(order, 2, dish: 1);
            Assert.Equal(("Вино", ""), (order.Items[1].Name, order.Items[1].Comment));
            Press(order, 2, dish: 0);
            Assert.Equal(Vodka, order.Items[0].Name);
            Press(order, 2);
            Press(order, 0);
            Assert.Equal("Акцизні марки у замовленні: У замовленні немає акцизних марок", LastPopup);
        }

        [Fact]
        public void RepeatedStampIsAllowedWarnedOrRefusedAsSet()
        {
            // Attach and clear on the vodka, so the stamp has a history in this order before the
            // ban is turned on.
            Press(order, 1, "ABCD123456", dish: 0);
            Press(order, 2, dish: 0);
            Settings.StampRepeatBan = true;
            int popups = vm.Popups.Count;
            Press(order, 1, "ABCD123456", dish: 1);   // cleared and attached again in the same order: not a repeat
            Assert.Equal(popups + 3, vm.Popups.Count);
            Assert.EndsWith("ABCD123456", order.Items[1].Name);

            var other = NewOrder(6);
            Press(other, 1, "ABCD123456");           // scanned into another order: refused
            Assert.Equal("Повторна марка: Марка ABCD123456 вже використана, додати її не можна", LastPopup);
            Press(order, 1, "ABCD123456");           // already on a dish of this order: refused
            // Neither refusal changed a dish name in either order.
            Assert.Equal(Vodka, order.Items[0].Name);
            Assert.Equal(Vodka, other.Items[0].Name);

            Settings.StampRepeatBan = false;
            Settings.StampRepeatWarning = true;
            // With the ban off and the warning on, the repeat is announced and then attached
            // anyway.
            Press(other, 1, "ABCD123456", dish: 0);   // warned, then attached
            Assert.Equal(Vodka + " ABCD123456", other.Items[0].Name);
            Assert.Contains(("Повторна марка", "Марка ABCD123456 вже використана"), vm.Popups);

            Settings.StampRepeatWarning = null;
            // Nothing is set for repeats: two attaches of one stamp to the wine add six popups
            // between them, and the stamp appears twice in the name.
            popups = vm.Popups.Count;
            Press(other, 1, "EFGH654321", dish: 1);
            Press(other, 1, "EFGH654321", dish: 1);   // no setting: a repeat goes in silently
            Assert.Equal(popups + 6, vm.Popups.Count);
            Assert.Equal("Вино EFGH654321 EFGH654321", other.Items[1].Name);

            // Processing a cheque whose sale name is the stamp closes that stamp, so under the ban
            // a new order treats it as used.
            ExciseStampProcessor.ProccessExciseStumps(new ChequeTask { OrderId = Guid.NewGuid(), Sales = { new ChequeSale { Name = "ЙЦУК111111" } } }, "1");
            var third = NewOrder(7);
            Settings.StampRepeatBan = true;
            Press(third, 1, "ЙЦУК111111");            // closed by a cheque: refused
            Assert.Equal("Повторна марка: Марка ЙЦУК111111 вже використана, додати її не можна", LastPopup);
        }

        [Fact]
        public void SaleCarriesOrderStampsIntoTheChequeAndClosesThem()
        {
            // The order registered with the host is where the processor finds the dishes and their
            // comments.
            host.Orders[order.Id] = order;
            order.Items[0].Name = Vodka + " ABCD123456";
            // A second vodka dish whose comment starts with a stamp and goes on with other words,
            // which must not reach the mark.
            order.Items.Add(new StubOrderItem { Name = Vodka, Comment = "EFGH654321 холодна", Product = vodka });
            // Incoming record with a product code; the sale that carries this stamp takes that
            // code as CommodityCode.
            Run(db => db.OnStampScannedInDocument("ABCD123456", DocumentType.Invoice, "4820000000017", "ПН-1"));
            // Sale 0 has a stamp in its name and another in its comment. Sale 1 is the wine with
            // none.
            ChequeTask Cheque(bool refund) => new ChequeTask
            {
                OrderId = order.Id, OrderNumber = 5, IsRefund = refund,
                Sales = { new ChequeSale { ProductId = vodka.Id, Name = Vodka + " ABCD123456", Comment = "ЙЦУК111111" }, new ChequeSale { ProductId = wine.Id, Name = "Вино" } }
            };

            var cheque = Cheque(false);
            // The register number passed here is stored on each stamp the call closes.
            ExciseStampProcessor.ProccessExciseStumps(cheque, "4000123456");
            var (sale, plain) = (cheque.Sales[0], cheque.Sales[1]);
            // The name loses its stamp, and the marks join with ';': the name's stamp, then the
            // comment's, then the one from the second vodka dish. The trailing word is dropped.
            Assert.Equal((Vodka, "ABCD123456;ЙЦУК111111;EFGH654321", "4820000000017"), (sale.Name, sale.CommodityMark, sale.CommodityCode));
            Assert.Equal(("Вино", null, null), (plain.Name, plain.CommodityMark, plain.CommodityCode));
            // Three closed stamps, each tied to order 5 and to the register number.
            var closed = Db(db => db.ClosedInOrderMarks.OrderBy(m => m.StampId).ToList());
            Assert.Equal(new[] { "ABCD123456", "EFGH654321", "ЙЦУК111111" }, closed.Select(m => m.StampId));
            Assert.All(closed, m => Assert.Equal((order.Id.ToString(), "5", "4000123456"), (m.SyrveOrderId, m.SyrveOrderNumber, m.FiscalCashregisterNumber)));

            // Two sales of one product: each takes its own dish's stamps. A refund carries them, closes nothing.
            var refund = Cheque(true);
            refund.Sales.Add(new ChequeSale { ProductId = vodka.Id, Name = Vodka });
            ExciseStampProcessor.ProccessExciseStumps(refund, "4000123456");
            // The first vodka sale keeps its own name and comment stamps. The added vodka sale
            // takes EFGH654321 from the second dish, and the wine gets null.
            Assert.Equal(new[] { "ABCD123456;ЙЦУК111111", null, "EFGH654321" }, refund.Sales.Select(s => s.CommodityMark));
            // Still 3 closed stamps: the refund closed none.
            Assert.Equal(3, Db(db => db.ClosedInOrderMarks.Count()));
        }

        [Fact]
        public void StampsReportPrintsRowsByDay()
        {
            host.PrintWidth = 80;
            // A stamp closed in an order is listed under its closing day with order number and
            // close time. One never closed goes under its incoming day with a dash. One with
            // neither date is left out.
            PrintTemplateCreator.PrintStampsReportByDays(new[]
            {
                new GridTableStampItem { Id = "EFGH654321", SyrveOrderNumber = "12", WhenClosedInOrderDate = new DateTime(2024, 3, 2, 10, 5, 0),
                    IncomingMark = new IncomingMark { IncomingDate = new DateTime(2024, 3, 1, 9, 0, 0) } },
                new GridTableStampItem { Id = "ABCD123456", IncomingMark = new IncomingMark { IncomingDate = new DateTime(2024, 3, 1, 8, 0, 0) } },
                new GridTableStampItem { Id = "NONE000000" },
            });
            // Runs of spaces are collapsed so that the column padding at this width does not
            // matter to the comparison.
            var lines = host.Printed.Single().Split('\n').Select(l => string.Join(" ", l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))).ToList();
            Assert.Equal("Звіт відсканованих акцизних марок", lines[0]);
            Assert.Equal(new[] { "2024.03.01", "ABCD123456 03.01 08:00 -", "2024.03.02", "EFGH654321 03.01 09:00 12 03.02 10:05" },
                lines.SkipWhile(l => !l.StartsWith("2024")).ToArray());
        }

        [Fact]
        public void AccountingKeepsIncomingAndScannedStampsByDate()
        {
            var accounting = new ExciseStampAccounting();
            DateTime from = DateTime.Now.AddMinutes(-1), to = DateTime.Now.AddMinutes(1);
            // Adding the same incoming stamp twice keeps one entry.
            accounting.AddIncomingStamp("ABCD123456");
            accounting.AddIncomingStamp("ABCD123456");
            accounting.StampScanned("EFGH654321");
            Assert.Equal(new[] { "ABCD123456" }, accounting.IncomingStamps(from, to));
            Assert.Equal(new[] { "EFGH654321" }, accounting.ScannedStamps(from, to));
            // Lists are filtered by the time a stamp was added, so a window ending before the test
            // started is empty.
            Assert.Empty(accounting.IncomingStamps(from.AddDays(-1), from.AddSeconds(-1)));
            Assert.True(accounting.IsStampScanned("EFGH654321"));
            Assert.False(accounting.IsStampScanned("ABCD123456"));
            // A new ExciseStampAccounting does not see a stamp scanned through another instance.
            Assert.False(new ExciseStampAccounting().IsStampScanned("EFGH654321"));
        }
    }
}
