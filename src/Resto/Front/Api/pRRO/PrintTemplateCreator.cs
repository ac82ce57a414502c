/*
 * Builds printer markup for a Ukrainian-language fiscal cash register. It produces sales cheques,
 * live X and Z reports, reprints of a stored Z-report, service cash in/out slips, period summaries
 * over stored Z-reports and a list of scanned excise marks. Each builder assembles an XElement
 * tree of layout tags (center, pair, line, table, np, cut) and returns it for printing; the stamp
 * report is printed directly. Every document except the stamp report starts with the same header
 * from documentHandler.fr_settings, and tax letters and names come from
 * documentHandler.taxes_list. Live reports read amounts already in currency units, while stored
 * Z-report XML holds amounts in hundredths that are divided by 100 before printing.
 */
using pRRO;
using pRRO.Database.Models;
using pRRO.GlobalConfig;
using pRRO.Helpers;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Exceptions;
using StringExtensions;
using StringExtensions.PaymentTransaction;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using DFS;
using pRRO.UI.Stamps.Wpf;
using Resto.Front.Api;


namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// One instance is tied to one DocumentHandler; the static members hold labels and footer data
    /// shared across all instances.
    /// </summary>
    public  class PrintTemplateCreator
    {
        /// <summary>
        /// Supplies everything the instance builders read: fr_settings for header and fiscal
        /// numbers, db_connection for report queries, taxes_list for tax metadata and
        /// TaxTurnOverForCheck for cheque tax lines. The constructor is the only place it is
        /// assigned.
        /// </summary>
        private DocumentHandler documentHandler;

        /// <summary>
        /// Built once from the plugin configs directory. The footer is optional, and a missing file
        /// only switches the cheque footer off.
        /// </summary>
        private static string pathToFooter;
        private static string prroVendor;
        /// <summary>
        /// Set only when the footer file exists. haveFooter guards every use, so a null here never
        /// reaches the cheque.
        /// </summary>
        private static string footerText;
        private static bool haveFooter;
        /// <summary>
        /// Left-hand labels for payment rows. The cash label replaces the payment name whenever a
        /// payment form equals 0, and the non-cash label is used for card payments and for non-cash
        /// forms in stored Z-reports.
        /// </summary>
        public static string cashPaymentName;
        public static string nonCashPaymentName;
        public static string otherPaymentName;

        private static string test_mode;

        /// <summary>
        /// The constructor always overwrites this initial value. The label printed before the tax
        /// number therefore comes from PnTypeName, or from the constructor's fallback.
        /// </summary>
        private string pnOrId = "ІД";


        /// <summary>
        /// Runs once per process before the first use of the type, so PluginContext.Integration and
        /// the settings must already be available. If reading the footer or the settings throws,
        /// the type fails to initialise and every later use of the class fails too.
        /// </summary>
        static PrintTemplateCreator()
        {
            pathToFooter = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "footer.txt");
            prroVendor = ConfigHandler.GetSettings().VendorSign;
            haveFooter = false;
            cashPaymentName = "ГОТІВКА";
            nonCashPaymentName = "БЕЗГОТІВКОВА";
            otherPaymentName = "ІНШЕ";
            test_mode = "ТЕСТОВИЙ РЕЖИМ";

            // The footer is read only here, once. Edits to the file made while the plugin is
            // running are not picked up by cheques printed afterwards.
            if (File.Exists(pathToFooter))
            {
                haveFooter = true;
                footerText = File.ReadAllText(pathToFooter);
            }
        }

        public PrintTemplateCreator(DocumentHandler docHandle)
        {
            this.documentHandler = docHandle;

            // PnTypeName may itself be null, which the null-conditional access handles. A null or
            // empty value falls back to the constructor's literal label, so the header line is
            // never just a bare tax number.
            this.pnOrId = !string.IsNullOrEmpty(this.documentHandler.fr_settings.PnTypeName?.Value) ? this.documentHandler.fr_settings.PnTypeName.Value : "ПН";
        }

        /// <summary>
        /// Builds an X or Z report from the live session tables inside one database call.
        /// fiscal_number is printed only for a Z-report, and an X-report gets an empty centred line
        /// in its place. The tax, received and refund blocks are built first because the final
        /// document references them and the totals they accumulate.
        /// </summary>
        public Document GetReportForPrint(ReportType reportType, string fiscal_number)
        {
            return this.documentHandler.db_connection.GetEntityFromDb<XElement>(db_context =>
            {
                XElement taxesBlock = new XElement("center");
                // TaxId is compared as a string elsewhere, so this ordering is textual: for
                // example "10" sorts before "2".
                foreach (Taxes_Circulation taxes_ob in db_context.TaxesCirculation.OrderBy(i => i.TaxId))
                {
                    // Turnover rows are joined to tax metadata by comparing the numeric TaxId as
                    // text. The code assumes every turnover row has a matching entry in
                    // taxes_list, because the result is dereferenced immediately.
                    Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == taxes_ob.TaxId);
                    // Each tax gets a name line and three pairs. The turnover pair shows sales
                    // minus returns, and the tax-sum pair shows (fee + basic) minus (fee returns +
                    // basic returns). For example, sales 120.00 and returns 20.00 give a turnover
                    // of 100.00.
                    taxesBlock.Add(new XElement("left", (taxes.TaxLetter + " - " + taxes.TaxName)), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Діє з:"),
            new XAttribute("right", (taxes.CreatedDate.ToString() ?? "")),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Обіг по податку"),
            new XAttribute("right", ((taxes_ob.SalesSumForTax - taxes_ob.ReturnsSumForTax).getDecimalWithTwoZero())),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Сума податку"),
            new XAttribute("right", ((taxes_ob.AdditionalFeeSum + taxes_ob.BasicTaxSum - taxes_ob.AdditionalFeeReturnSum - taxes_ob.BasicTaxReturnSum).getDecimalWithTwoZero())),
            new XElement("line")
                    }));
                    // Extra lines depend on the tax. When TaxAlgorithm is 3, only the
                    // additional-fee line is added. When there is no additional-fee percent, the
                    // VAT line is added, preceded by a base line when the basic percent is
                    // non-zero. Otherwise the base, VAT and additional-fee lines are all added.
                    // The base is sales − returns − fee + fee returns: 120 − 20 − 5 + 1 = 96.00. A
                    // null passed to Add is ignored by LINQ to XML, which is how the base line is
                    // dropped.
                    if (taxes.TaxAlgorithm == 3)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum).getDecimalWithTwoZero())),
              new XElement("line")
                        }));
                    else if (taxes.AdditionalFeePercent == Decimal.Zero)
                        taxesBlock.Add((taxes.BasicTaxPercent != Decimal.Zero ? new XElement("pair", new object[3]
                        {
                new XAttribute("left", "База нарахування ПДВ"),
                new XAttribute("right", ((taxes_ob.SalesSumForTax - taxes_ob.ReturnsSumForTax - taxes_ob.AdditionalFeeSum + taxes_ob.AdditionalFeeReturnSum).getDecimalWithTwoZero())),
                new XElement("line")
                        }) : null), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum).getDecimalWithTwoZero())),
              new XElement("line")
                        }));
                    else
                        taxesBlock.Add((taxes.BasicTaxPercent != Decimal.Zero ? new XElement("pair", new object[3]
                        {
                new XAttribute("left", "База нарахування ПДВ"),
                new XAttribute("right", ((taxes_ob.SalesSumForTax - taxes_ob.ReturnsSumForTax - taxes_ob.AdditionalFeeSum + taxes_ob.AdditionalFeeReturnSum).getDecimalWithTwoZero())),
                new XElement("line")
                        }) : null), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum).getDecimalWithTwoZero())),
              new XElement("line")
                        }), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum).getDecimalWithTwoZero())),
              new XElement("line")
                        }));
                }
                // Per-payment-form rows go into two separate blocks. Refund rows appear only for
                // forms that have refunds, while received rows appear for every form.
                XElement receivedBlock = new XElement("center");
                XElement refundsBlock = new XElement("center");
                Decimal totalSumIn = 0.00M;
                Decimal totalSumOut = 0.00M;
                Decimal cashRevenue = 0.00M;
                Decimal nonCashRevenue = 0.00M;
                foreach (Payments_Types pay in db_context.PaymentsTypes)
                {
                    receivedBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", (pay.Form == 0 ? PrintTemplateCreator.cashPaymentName : pay.Name)),
            new XAttribute("right", pay.SumIn.getDecimalWithTwoZero())
                    }));
                    // Rounding data is matched to a payment form by name. When no match is found,
                    // both rounding rows for that form are skipped.
                    Rounds rounding = db_context.Rounds.FirstOrDefault(x => x.PaymentName == pay.Name);
                    // A refund row is added only when SumOut is non-zero. The refund rounding row
                    // additionally needs a non-zero up or down value, and it prints up minus down:
                    // up 0.03 and down 0.01 print 0.02.
                    if (pay.SumOut != Decimal.Zero)
                    {
                        refundsBlock.Add(new XElement("pair", new object[2]
                        {
              new XAttribute("left", (pay.Form == 0 ? PrintTemplateCreator.cashPaymentName : pay.Name)),
              new XAttribute("right", pay.SumOut.getDecimalWithTwoZero())
                        }));
                        if (rounding != null && (rounding.RefundRoundingUp != Decimal.Zero || rounding.RefundRoundingDown != Decimal.Zero))
                            refundsBlock.Add(new XElement("pair", new object[2]
                            {
                new XAttribute("left", "Заокруглення"),
                new XAttribute("right", (-rounding.RefundRoundingDown + rounding.RefundRoundingUp))
                            }));
                    }
                    // Totals include every form, including forms with zero sums, so the
                    // grand-total lines always reflect the whole table.
                    totalSumIn += pay.SumIn;
                    totalSumOut += pay.SumOut;
                    // Revenue is net of refunds and split by form, with form 0 counted as cash.
                    // For example, a cash form with 500.00 in and 50.00 out adds 450.00 to
                    // cashRevenue.
                    if (pay.Form == 0)
                        cashRevenue += pay.SumIn - pay.SumOut;
                    else
                        nonCashRevenue += pay.SumIn - pay.SumOut;
                    // Unlike the refund rounding row, this one is added whenever a rounding record
                    // exists, even if both of its values are zero. It shows up minus down.
                    if (rounding != null)
                        receivedBlock.Add(new XElement("pair", new object[2]
                        {
              new XAttribute("left", "Заокруглення"),
              new XAttribute("right", (-rounding.RoundingDown + rounding.RoundingUp))
                        }));
                }
                // The grand totals are appended after the loop, so they always print as the last
                // row of each block.
                receivedBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", totalSumIn.getDecimalWithTwoZero())
                }));
                refundsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", totalSumOut.getDecimalWithTwoZero())
                }));
                // The session data comes from the first Sessions row and the first PRRO_Info row,
                // queried again for each field. Both tables must contain a row, because the
                // results are dereferenced without a null check. A MinValue date or a zero cheque
                // number prints "-". For a Z-report, the fiscal number and the fiscal-document
                // line are added; for an X-report, the null entry is dropped and an empty line is
                // printed instead.
                return new XElement("doc", new object[41]
                {
          this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value),
          new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
          this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value),
          new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
          reportType == ReportType.Xreport ? new XElement("center", "X-звіт") : new XElement("center", "Z-звіт"),
          new XElement("center", string.Format("№ {0} за {1}", db_context.Sessions.FirstOrDefault().Number, DateTime.Now.ToShortDateString())),
          new XElement("line"),
          new XElement("pair", new object[3]
          {
            new XAttribute("left", "Зміна відкрита"),
            new XAttribute("right", (db_context.Sessions.FirstOrDefault().OpenTime == DateTime.MinValue ? "-" : (db_context.Sessions.FirstOrDefault().OpenTime.ToString() ?? ""))),
            null
          }),
          new XElement("pair", new object[3]
          {
            new XAttribute("left", "Останній фіскальний чек"),
            new XAttribute("right", (db_context.PRRO_Info.FirstOrDefault().LastChequeDate == DateTime.MinValue ? "-" : (db_context.PRRO_Info.FirstOrDefault().LastChequeDate.ToString() ?? ""))),
            null
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Номер останнього чеку"),
            new XAttribute("right", (db_context.PRRO_Info.FirstOrDefault().GeneralChequeNumber == 0 ? "-" : string.Format("{0}", db_context.PRRO_Info.FirstOrDefault().GeneralChequeNumber)))
          }),
          new XElement("pair", new object[2]
            {
            new XAttribute("left", "Фіскальний номер чеку"),
            new XAttribute("right", (db_context.Sessions.FirstOrDefault().Last_cheque_id ?? ""))
          }), new XElement("pair", new object[2]
        {
          new XAttribute("left", "Валюта звіту"),
          new XAttribute("right", "Гривня")
        }),
          new XElement("line"),
          new XElement("center", "Реалізація"),
          taxesBlock,
          new XElement("line"),
          new XElement("center", "Одержано за формами оплати"),
          receivedBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().ChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Повернення"),
          refundsBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().ReturnedChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Готівкові кошти в касі"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Початковий залишок"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().StartCashSum.getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Службове внесення"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().PayIn.getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Службове вилучення"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().PayOut.getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кінцевий залишок"),
            new XAttribute("right", db_context.Sessions.FirstOrDefault().CashSum.getDecimalWithTwoZero())
          }),
          new XElement("line"),
          new XElement("center", "Виручка"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Готівкою"),
            new XAttribute("right", cashRevenue)
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Безготівкова"),
            new XAttribute("right", nonCashRevenue)
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Всього"),
            new XAttribute("right", (nonCashRevenue + cashRevenue))
          }),
          new XElement("line"),
          reportType == ReportType.Xreport ? new XElement("center", "") : new XElement("center", fiscal_number),
          new XElement("center", ("ФН " + this.documentHandler.fr_settings.FiscalNumber.Value)),
          reportType == ReportType.Xreport ? null : new XElement("center", "Фіскальний документ"),
          new XElement("center", DateTime.Now.ToString()),
          new XElement("np"),
          new XElement("cut")
                });
            });
        }

        /// <summary>
        /// Builds a sales or refund cheque. The blocks are built in a fixed order: tax lines, then
        /// card and cash payment rows with change, then product table, then the order-number
        /// element, and finally the whole document. hashSum feeds both the QR code and the
        /// control-number line, and isOfflineMode adds an offline marker.
        /// </summary>
        public Document GetCheckForPrint(in ChequeTask chequeTask, string fiscal_number, bool isOfflineMode, string hashSum)
        {
            PluginContext.Log.Info("Prepare cheque template");
            XElement taxesBlock = new XElement("center");
            PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            // Tax lines come from the handler's per-cheque turnover, not from the session tables.
            // Each tax uses the same three-way split as the reports, but prints the rate next to
            // the tax letter. The zero-basic-percent case uses the "without VAT" label instead of
            // the VAT label.
            foreach (Taxes_Circulation taxes_ob in this.documentHandler.TaxTurnOverForCheck(in chequeTask))
            {
                Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == taxes_ob.TaxId);
                if (taxes.TaxAlgorithm == 3)
                    taxesBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", string.Format("Акцизний податок {0}  {1}%", taxes.TaxLetter, taxes.AdditionalFeePercent.getDecimalWithTwoZero())),
            new XAttribute("right", taxes_ob.AdditionalFeeSum.getDecimalWithTwoZero())
                    }));
                else if (taxes.AdditionalFeePercent == Decimal.Zero)
                    taxesBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", string.Format("{0} {1}  {2}%", (taxes.BasicTaxPercent == Decimal.Zero ? "Без ПДВ" : "ПДВ"), taxes.TaxLetter, taxes.BasicTaxPercent.getDecimalWithTwoZero())),
            new XAttribute("right", taxes_ob.BasicTaxSum.getDecimalWithTwoZero())
                    }));
                else
                {
                    taxesBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", string.Format("{0} {1}  {2}%", (taxes.BasicTaxPercent == Decimal.Zero ? "Без ПДВ" : "ПДВ"), taxes.TaxLetter, taxes.BasicTaxPercent.getDecimalWithTwoZero())),
            new XAttribute("right", taxes_ob.BasicTaxSum.getDecimalWithTwoZero())
                    }));
                    taxesBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", string.Format("Акцизний податок {0}  {1}%", taxes.TaxLetter, taxes.AdditionalFeePercent.getDecimalWithTwoZero())),
            new XAttribute("right", taxes_ob.AdditionalFeeSum.getDecimalWithTwoZero())
                    }));
                }
            }

            // All payment rows and transaction details share one left-aligned autowidth block that
            // is placed just before the total.
            XElement paymentsBlock = new XElement("left", new object[1]
            {
        new XAttribute("autowidth", "")
            });
            // The card total must be complete before the cash branch runs, because the change
            // calculation subtracts it. That is why this loop comes first.
            Decimal cardPaymentsSum = new Decimal();
            foreach (ChequePayment cardPayment in chequeTask.CardPayments)
            {
                cardPaymentsSum  += cardPayment.Sum;
                // Transaction data is first taken from the cheque's after-text. If that text has
                // no RRN, the data is read from the payment itself, so the payment-specific source
                // is used only as a fallback.
                string transactionData = TransactionDataHelper.GetTransactionDataFromAfterChequeText(chequeTask);
                if (!transactionData.ContainRRN())
                    transactionData = TransactionDataHelper.GetTransactionDataFromPayment(chequeTask, cardPayment);
                // Acquirer details print only when an RRN was found. Each detail line is preceded
                // by an f0 element, and any field that returns null is skipped. The payment pair
                // and the payment name below print in every case.
                if (transactionData.ContainRRN())
                {
                    string RRN = transactionData.GetRRN();
                    string bankId = transactionData.BankId();
                    if (bankId != null)
                        paymentsBlock.Add(new XElement("f0"), ("Еквайер: " + bankId));
                    string terminalId = transactionData.PaymentTerminalId();
                    if (terminalId != null)
                        paymentsBlock.Add(new XElement("f0"), ("Ідентифікатор платіжного пристрою: " + terminalId));
                    string commission = transactionData.Commission();
                    if (commission != null)
                        paymentsBlock.Add(new XElement("f0"), ("Комісія: " + commission + " грн"));
                    paymentsBlock.Add(new XElement("f0"), "Вид операції: Оплата");
                    string cardNumber = transactionData.CreditCardNUmber();
                    if (cardNumber != null)
                        paymentsBlock.Add(new XElement("f0"), ("ЕПЗ: " + cardNumber));
                    string paymentSystemName = transactionData.PaymentSystemName();
                    if (paymentSystemName != null)
                        paymentsBlock.Add(new XElement("f0"), ("ПЛАТІЖНА СИСТЕМА: " + paymentSystemName));
                    if (RRN != null)
                        paymentsBlock.Add(new XElement("f0"), ("КОД ТРАНЗ. " + RRN));
                    string confirmationCode = transactionData.ConfirmationCode();
                    if (confirmationCode != null)
                        paymentsBlock.Add(new XElement("f0"), ("Код авторизації: " + confirmationCode));
                }
                paymentsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", PrintTemplateCreator.nonCashPaymentName),
          new XAttribute("right", (cardPayment.Sum.getDecimalWithTwoZero().ToString() + " ГРН"))
                }));
                paymentsBlock.Add(new XElement("right", cardPayment.Name));
            }
            XElement changeSumElement;
            // Change is computed as cash minus the part of the result not covered by cards. For
            // example, ResultSum 250.00, cards 100.00 and cash 200.00 give 200 − 150 = 50.00. With
            // no cash, changeSumElement stays null and drops out of the document.
            if (chequeTask.CashPayment != Decimal.Zero)
            {
                paymentsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", PrintTemplateCreator.cashPaymentName),
          new XAttribute("right", (chequeTask.CashPayment.getDecimalWithTwoZero().ToString() + " ГРН"))
                }));
                paymentsBlock.Add(new XElement("right", "Готівка"));
                Decimal changeSum = (chequeTask.CashPayment - (chequeTask.ResultSum - cardPaymentsSum)).getDecimalWithTwoZero();
                changeSumElement = new XElement("pair", new object[2]
                {
          new XAttribute("left", "Решта"),
          new XAttribute("right", (changeSum.ToString() + " ГРН"))
                });
            }
            else
                changeSumElement = null;
            // The product table has three columns, so every row added here is exactly three ct
            // cells, padded with empty cells where needed. Adding a different number of cells
            // would shift every following row.
            XElement products = new XElement("cells");
            foreach (ChequeSale sale_line in chequeTask.Sales)
            {
                IProduct product = PluginContext.Operations.TryGetProductById(sale_line.ProductId);
                string productName = null;
                bool haveCode = false;
                string uktzedCode = null;
                // The product-classification code is looked up in a fixed order: the TARIC code
                // field, then the sale name, then the product's foreign description. The product
                // lookup can return null, and the code handles that case by skipping to the plain
                // name.
                if (!string.IsNullOrWhiteSpace(sale_line.TaricCode) && sale_line.TaricCode.IsCodeInString())
                {
                    haveCode = true;
                    uktzedCode = sale_line.TaricCode.FindCodeInString();
                }
                else if (sale_line.Name.IsCodeInName())
                {
                    haveCode = true;
                    uktzedCode = sale_line.Name.FindCodeInString();
                }
                else if (product != null && product.DescriptionForeign.IsCodeInString())
                {
                    haveCode = true;
                    uktzedCode = product.DescriptionForeign.FindCodeInString();
                }
                else
                    productName = sale_line.Name;
                // The code is stripped from the printed name only when it was embedded in the
                // name. A code found in the TARIC field or the description leaves the name
                // untouched.
                if (haveCode)
                    productName = sale_line.Name.IsCodeInName() ? sale_line.Name.DeleteCodeFromName() : sale_line.Name;
                // The first row shows amount × price, followed by the code row when one was found,
                // then stamp or barcode rows, and finally the name row with the line total.
                products.Add(new XElement("ct", string.Format("{0} x {1}", sale_line.Amount.Value.getDecimalWithThreeZero(), sale_line.Price.Value.getDecimalWithTwoZero())), new XElement("ct", ""), new XElement("ct", ""));
                if (haveCode)
                    products.Add(new XElement("ct", ("КОД УКТЗЕД: " + uktzedCode)), new XElement("ct", ""), new XElement("ct", ""));
                // Multiple commodity marks are separated by ';', and blank pieces are skipped. For
                // example, "A;;B" prints two mark rows.
                if (!string.IsNullOrEmpty(sale_line.CommodityMark))
                {
                    foreach (string stamp in sale_line.CommodityMark.Split(new char[1] { ';' }))
                    {
                        if (!string.IsNullOrWhiteSpace(stamp))
                        {
                            products.Add(new XElement("ct", ("Акцизна марка: " + stamp)), new XElement("ct", ""), new XElement("ct", ""));
                        }
                    }

                    // Barcodes print only inside the commodity-mark branch. A sale that has a
                    // commodity code but no commodity mark prints no barcode rows.
                    if (!string.IsNullOrEmpty(sale_line.CommodityCode))
                        foreach (string barcode in sale_line.CommodityCode.Split(new char[1] { ';' }))
                        {
                            if (!string.IsNullOrWhiteSpace(barcode))
                            {
                                products.Add(new XElement("ct", ("Штрихкод: " + barcode)), new XElement("ct", ""), new XElement("ct", ""));
                            }
                        }
                }
                else if (!string.IsNullOrEmpty(sale_line.Comment) && sale_line.Comment.IsExciseStamp())
                    products.Add(new XElement("ct", ("Акцизна марка: " + sale_line.Comment.FindExciseStamp())), new XElement("ct", ""), new XElement("ct", ""));
                // The line total is Price × Amount, shown before any discount or increase,
                // followed by the tax letter. For example, 2 × 45.50 prints 91.00 and the letter.
                // The tax must exist in taxes_list, because its letter is read without a null
                // check.
                Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == sale_line.TaxId);
                products.Add(new XElement("ct", productName), new XElement("ct", ""), new XElement("ct", string.Format("{0} {1}", (sale_line.Price.Value * sale_line.Amount.Value).getDecimalWithTwoZero(), taxes.TaxLetter)));
                // A discount row is added only for a non-null, non-zero discount sum. Its percent
                // cell stays empty when Discount equals zero, and the sum is printed with a
                // leading minus.
                if (sale_line.DiscountSum.GetValueOrDefault() != 0M)
                {
                    string discountPercent;
                    if (sale_line.Discount == 0M)
                    {
                        discountPercent = "";
                    }
                    else
                    {
                        discountPercent = string.Format("-{0}%", sale_line.Discount.Value.getDecimalWithTwoZero());
                    }
                    products.Add(new XElement("ct", "Знижка"), new XElement("ct", discountPercent), new XElement("ct", string.Format("-{0}", sale_line.DiscountSum.Value.getDecimalWithTwoZero())));
                }
                // The increase row mirrors the discount row, with a plus sign on both the percent
                // and the sum.
                if (sale_line.IncreaseSum.GetValueOrDefault() != 0M)
                {
                    products.Add(new XElement("ct", "Надбавка"), new XElement("ct", string.Format("+{0}%", sale_line.Increase.Value.getDecimalWithTwoZero())), new XElement("ct", string.Format("+{0}", sale_line.IncreaseSum.Value.getDecimalWithTwoZero())));
                }
            }

            // Three columns match the three-cell rows above. Only the first column lacks
            // autowidth, and the right-aligned third column holds the amounts.
            XElement table = new XElement("table", new object[2]
            {
        new XElement("columns", new object[3]
        {
          new XElement("column", new object[2]
          {
            new XAttribute("align", "left"),
            new XAttribute("formatter", "split")
          }),
          new XElement("column", new object[3]
          {
            new XAttribute("align", "left"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          }),
          new XElement("column", new object[3]
          {
            new XAttribute("align", "right"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          })
                }),
        products
            });
            // Built only for a non-zero order number. The LargeOrderNumber setting selects the f2
            // tag instead of right alignment, and a null setting counts as false.
            XElement orderNumberElement = chequeTask.OrderNumber != 0 ? new XElement((ConfigHandler.GetSettings().LargeOrderNumber ?? false ? "f2" : "right"), string.Format("Замовлення: {0}", chequeTask.OrderNumber)) : null;
            // Null entries (logo off, no rounding, no change, no order number, online mode, no
            // footer) are dropped by LINQ to XML. The total line is ResultSum + RoundSum, the
            // rounding line shows −RoundSum, and the amount-due line is ResultSum: 99.50 + 0.02
            // prints 99.52, then −0.02, then 99.50. The QR payload carries the hash, the current
            // date and time, the fiscal number, that same total formatted with the en-GB culture
            // so the decimal separator is a dot, and the register's fiscal number. The bell and
            // formatter attributes are placed on the doc element itself.
            XElement doc = new XElement("doc", new object[32]
            {
        this.documentHandler.fr_settings.PrintLogo.Value ? new XElement("logo", "1") : null,
        new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value)),
        new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
        new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value)),
        new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
        chequeTask.IsRefund ? new XElement("center", new XElement("center", "ПОВЕРНЕННЯ")) : new XElement("center"),
        new XElement("line"),
        table,
        new XElement("line"),

        paymentsBlock,
        new XElement("pair", new object[3]
        {
          new XAttribute("left", "СУМА"),
          new XAttribute("right", (chequeTask.ResultSum + chequeTask.RoundSum.GetValueOrDefault()).getDecimalWithTwoZero().ToString() + " ГРН"),
          new XAttribute("fit", "right")
        }),
        new XElement("line"),
        taxesBlock,
        chequeTask.RoundSum.GetValueOrDefault() != Decimal.Zero ? new XElement("pair", new object[3]
        {
          new XAttribute("left", "Заокруглення"),
          new XAttribute("right", (chequeTask.RoundSum.Value * Decimal.MinusOne).getDecimalWithTwoZero()),
          new XAttribute("fit", "right")
        }) : null,
        new XElement("pair", new object[3]
        {
          new XAttribute("left", "До сплати"),
          new XAttribute("right", (chequeTask.ResultSum.getDecimalWithTwoZero().ToString() + " ГРН")),
          new XAttribute("fit", "right")
        }),
        changeSumElement,
        (chequeTask.OrderNumber != 0 ? new XElement("line") : null),
        (chequeTask.OrderNumber != 0 ? new XElement("center", "Службова інформація") : null),
        (chequeTask.OrderNumber != 0 ? orderNumberElement : null),
        new XElement("line"),
        new XElement("center", ("ЧЕК № " + fiscal_number)),
        new XElement("pair", new object[3]
        {
          new XAttribute("left", DateTime.Now.ToShortDateString()),
          new XAttribute("right", DateTime.Now.ToLongTimeString()),
          new XAttribute("fit", "right")
        }),
        new XElement("center", new XElement("qrcode", ("https://cabinet.tax.gov.ua/cashregs/check?mac=" + hashSum + "&date=" + DateTime.Now.ToString("yyyyMMdd") + "&time=" + DateTime.Now.ToString("HHmm") + "&id=" + fiscal_number + "&sm=" + (chequeTask.ResultSum + chequeTask.RoundSum.GetValueOrDefault(0.00M)).getDecimalWithTwoZero().ToString(CultureInfo.CreateSpecificCulture("en-GB")) + "&fn=" + this.documentHandler.fr_settings.FiscalNumber.Value))),
        new XElement("center", ("ФН ПРРО " + this.documentHandler.fr_settings.FiscalNumber.Value)),
        isOfflineMode ? new XElement("center", "ОФЛАЙН") : null,
        new XElement("center", this.ControlNumber(hashSum)),
        new XElement("center", "ФІСКАЛЬНИЙ ЧЕК"),
        new XElement("center", (PrintTemplateCreator.prroVendor ?? "ПРРО «BradeRix»")),
        new XElement("np"),
        new XAttribute("bell", ""),
        new XAttribute("formatter", "split"),
        PrintTemplateCreator.haveFooter ? new XElement("center", PrintTemplateCreator.footerText) : null
            });
            PluginContext.Log.Info("Template done, printing...");
            return doc;
        }

        /// <summary>
        /// Reprints a Z-report stored as XML by its report number, rebuilding the layout from the
        /// deserialized XML. Session and cash-register fields are not available here, so the
        /// printed result differs from the live Z-report.
        /// </summary>
        public Document GetReportFromDB(int number)
        {
            return this.documentHandler.db_connection.GetEntityFromDb<XElement>(db_context =>
            {
                PluginContext.Log.Info(string.Format("Start finding Zreport {0}", number));
                // The match is a substring search on the stored XML. The closing quote in the
                // pattern keeps number 5 from matching NO="15", but it depends on the attribute
                // being written exactly this way. If no row matches, a DeviceException is thrown.
                Z_Reports reportFromDb = db_context.ZReports.FirstOrDefault(z => z.Report.Contains("<Z NO=\"" + number.ToString() + "\">"));
                if (reportFromDb == null)
                    throw new DeviceException("Такого звіту не знайдено", new object[0]);
                PluginContext.Log.Info("Finding done " + reportFromDb.Report);
                XMLFormat.RQ rq = this.Load<XMLFormat.RQ>(reportFromDb.Report);
                XElement taxesBlock = new XElement("center");
                // TXS and M may be absent in a stored report. Each is checked for null so that a
                // report without taxes or payments still prints its empty blocks and zero totals.
                XMLFormat.RQDATZTXS[] txs = rq.DAT.Z.TXS;
                if (txs != null)
                {
                    foreach (XMLFormat.RQDATZTXS taxes_ob in txs)
                    {
                        // TX is matched to taxes_list the same way as in the live report. Amounts
                        // are in hundredths: an SMI of 12345 and an SMO of 345 print a turnover of
                        // 120.00.
                        Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == taxes_ob.TX.ToString());
                        taxesBlock.Add(new XElement("left", (taxes.TaxLetter + " - " + taxes.TaxName)), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Діє з:"),
              new XAttribute("right", (taxes.CreatedDate.ToString() ?? "")),
              new XElement("line")
                        }), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Обіг по податку"),
              new XAttribute("right", ((Decimal)(taxes_ob.SMI - taxes_ob.SMO) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Сума податку"),
              new XAttribute("right", ((Decimal)(taxes_ob.DTI + taxes_ob.TXI - taxes_ob.DTO - taxes_ob.TXO) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                        // Apart from the TaxAlgorithm 3 case, the second condition reduces to "no
                        // additional-fee percent", whatever the basic percent is. Unlike the live
                        // report, no VAT-base line is printed here.
                        if (taxes.TaxAlgorithm == 3)
                            taxesBlock.Add(new XElement("pair", new object[3]
                            {
                new XAttribute("left", "Акцизний податок"),
                new XAttribute("right", ((Decimal)(taxes_ob.DTI - taxes_ob.DTO) / new Decimal(100)).getDecimalWithTwoZero()),
                new XElement("line")
                            }));
                        else if (taxes.BasicTaxPercent != Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero || taxes.BasicTaxPercent == Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero)
                            taxesBlock.Add(new XElement("pair", new object[3]
                            {
                new XAttribute("left", "ПДВ"),
                new XAttribute("right", ((Decimal)(taxes_ob.TXI - taxes_ob.TXO) / new Decimal(100)).getDecimalWithTwoZero()),
                new XElement("line")
                            }));
                        else
                            taxesBlock.Add(new XElement("pair", new object[3]
                            {
                new XAttribute("left", "ПДВ"),
                new XAttribute("right", ((Decimal)(taxes_ob.TXI - taxes_ob.TXO) / new Decimal(100)).getDecimalWithTwoZero()),
                new XElement("line")
                            }), new XElement("pair", new object[3]
                            {
                new XAttribute("left", "Акцизний податок"),
                new XAttribute("right", ((Decimal)(taxes_ob.DTI - taxes_ob.DTO) / new Decimal(100)).getDecimalWithTwoZero()),
                new XElement("line")
                            }));
                    }
                }
                XElement receivedBlock = new XElement("center");
                XElement refundsBlock = new XElement("center");
                Decimal totalSumIn = 0.00M;
                Decimal totalSumOut = 0.00M;
                Decimal cashRevenue = 0.00M;
                Decimal nonCashRevenue = 0.00M;
                // Stored payment forms are labelled only cash or non-cash by their type T, not by
                // name. Two non-cash forms therefore print as two rows with the same label.
                XMLFormat.RQDATZM[] paymentForms = rq.DAT.Z.M;
                if (paymentForms != null)
                {
                    foreach (XMLFormat.RQDATZM paymentForm in paymentForms)
                    {
                        receivedBlock.Add(new XElement("pair", new object[2]
                        {
              new XAttribute("left", (paymentForm.T == 0 ? PrintTemplateCreator.cashPaymentName : PrintTemplateCreator.nonCashPaymentName)),
              new XAttribute("right", ((Decimal)paymentForm.SMI / new Decimal(100)).getDecimalWithTwoZero())
                        }));
                        if (paymentForm.SMO != Decimal.Zero)
                        {
                            refundsBlock.Add(new XElement("pair", new object[2]
                            {
                new XAttribute("left", (paymentForm.T == 0 ? PrintTemplateCreator.cashPaymentName : PrintTemplateCreator.nonCashPaymentName)),
                new XAttribute("right", ((Decimal)paymentForm.SMO / new Decimal(100)).getDecimalWithTwoZero())
                            }));
                            // The refund rounding row prints plus minus minus in currency units: a
                            // SMOP of 3 and a SMOM of 1 print 0.02. It appears only when either
                            // value is non-zero.
                            if (paymentForm.SMOP != 0UL || paymentForm.SMOM != 0UL)
                                refundsBlock.Add(new XElement("pair", new object[2]
                                {
                  new XAttribute("left", "Заокруглення"),
                  new XAttribute("right", (((Decimal)paymentForm.SMOP - (Decimal)paymentForm.SMOM) / new Decimal(100)).getDecimalWithTwoZero())
                                }));
                        }
                        // The totals and revenue are converted to currency units as they are
                        // accumulated. The later printing therefore uses them without dividing by
                        // 100.
                        totalSumIn += (Decimal)paymentForm.SMI / new Decimal(100);
                        totalSumOut += (Decimal)paymentForm.SMO / new Decimal(100);
                        if (paymentForm.T == 0)
                            cashRevenue += (Decimal)(paymentForm.SMI - paymentForm.SMO) / new Decimal(100);
                        else
                            nonCashRevenue += (Decimal)(paymentForm.SMI - paymentForm.SMO) / new Decimal(100);
                        // The received-side rounding row is printed only when it is non-zero,
                        // unlike the live report, which prints it whenever a rounding record
                        // exists.
                        if (paymentForm.SMIM != 0UL || paymentForm.SMIP != 0UL)
                            receivedBlock.Add(new XElement("pair", new object[2]
                            {
                new XAttribute("left", "Заокруглення"),
                new XAttribute("right", (((Decimal)paymentForm.SMIP - (Decimal)paymentForm.SMIM) / new Decimal(100)).getDecimalWithTwoZero())
                            }));
                    }
                }
                receivedBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", totalSumIn.getDecimalWithTwoZero())
                }));
                refundsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", totalSumOut.getDecimalWithTwoZero())
                }));
                // The date and the fiscal id come from the stored row rather than the current
                // time. The closing cash balance is always printed as "-", and the offline marker
                // is always included. The control number is the hash of the stored XML encoded as
                // UTF-8, so the same stored report always prints the same value.
                return new XElement("doc", new object[38]
                {
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value)),
          new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value)),
          new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
          new XElement("center", "Z-звіт"),
          new XElement("center", string.Format("№ {0} за {1}", rq.DAT.Z.NO, reportFromDb.CreatedDate.ToShortDateString())),
          new XElement("line"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Валюта звіту"),
            new XAttribute("right", "Гривня")
          }),
          new XElement("line"),
          new XElement("center", "Реалізація"),
          taxesBlock,
          new XElement("line"),
          new XElement("center", "Одержано за формами оплати"),
          receivedBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", (rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NI))
          }),
          new XElement("line"),
          new XElement("center", "Повернення"),
          refundsBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", (rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NO))
          }),
          new XElement("line"),
          new XElement("center", "Готівкові кошти в касі"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Службове внесення"),
            new XAttribute("right", (rq.DAT.Z.IO == null ? 0.00M : ((Decimal)rq.DAT.Z.IO.SMI / new Decimal(100)).getDecimalWithTwoZero()))
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Службове вилучення"),
            new XAttribute("right", (rq.DAT.Z.IO == null ? 0.00M : ((Decimal)rq.DAT.Z.IO.SMO / new Decimal(100)).getDecimalWithTwoZero()))
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кінцевий залишок"),
            new XAttribute("right", "-")
          }),
          new XElement("line"),
          new XElement("center", "Виручка"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Готівкою"),
            new XAttribute("right", cashRevenue)
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Безготівкова"),
            new XAttribute("right", nonCashRevenue)
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Всього"),
            new XAttribute("right", (nonCashRevenue + cashRevenue))
          }),
          new XElement("line"),
          new XElement("center", reportFromDb.Fiscal_Id),
          new XElement("center", ("ФН " + this.documentHandler.fr_settings.FiscalNumber.Value)),
          new XElement("center", "ОФЛАЙН"),
          new XElement("center", this.ControlNumber(DFS.DFSconnector.getHash(Encoding.UTF8.GetBytes(reportFromDb.Report)))),
          new XElement("center", "Фіскальний документ"),
          new XElement("center", reportFromDb.CreatedDate.ToString()),
          new XElement("np"),
          new XElement("cut")
                });
            });
        }

        /// <summary>
        /// Builds a single-amount service slip for cash put into or taken out of the register.
        /// PayIn selects the deposit title and any other PayType selects the withdrawal title. The
        /// slip always carries the offline marker and the service-document line, and it ends with a
        /// cut without an np.
        /// </summary>
        public Document GetPayIOForPrint(PayType type, Decimal sum, string fiscal_number)
        {
            return new XElement("doc", new object[16]
            {
        new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value)),
        new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
        new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value)),
        new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
        new XElement("line"),
        type == PayType.PayIn ? new XElement("center", "Службове внесення коштів") : new XElement("center", "Службова видача коштів"),
        new XElement("line"),
        new XElement("pair", new object[2]
        {
          new XAttribute("left", "Сума"),
          new XAttribute("right", sum.getDecimalWithTwoZero())
        }),
        new XElement("line"),
        new XElement("center", "Всі суми вказані у гривнях"),
        new XElement("pair", new object[2]
        {
          new XAttribute("left", DateTime.Now.ToShortDateString()),
          new XAttribute("right", DateTime.Now.ToLongTimeString())
        }),
        new XElement("center", ("Номер документу: " + fiscal_number)),
        new XElement("center", ("ФН " + this.documentHandler.fr_settings.FiscalNumber.Value)),
        new XElement("center", "ОФЛАЙН"),
        new XElement("center", "Службовий документ"),
        new XElement("cut")
            });
        }

        /// <summary>
        /// Sums every stored Z-report whose creation date falls in the range into one report. The
        /// lists declared here are filled inside the database callback and then read back within
        /// it. All amounts stay in hundredths until display, where each one is divided by 100.
        /// </summary>
        public Document GetPeriodReportTemplate(DateTime start, DateTime end)
        {
            List<Taxes_Circulation> list_turnovers = new List<Taxes_Circulation>();
            List<Payments_Types> list_payments = new List<Payments_Types>();

            return this.documentHandler.db_connection.GetEntityFromDb<XElement>(db_context =>
            {
                // The upper bound is the day after end, written as a date-only string, so reports
                // created during the end day are included. For example, start 2 and end 5 query
                // from day 2 to day 6.
                IEnumerable<Z_Reports> z_reports = db_context.ZReports.SqlQuery("SELECT * FROM 'Z_Reports' WHERE CreatedDate BETWEEN @p0 AND @p1", start.ToString("yyyy-MM-dd"), end.AddDays(1.0).ToString("yyyy-MM-dd"));
                PluginContext.Log.Info("Zreports count: " + z_reports.Count().ToString());
                XElement taxesBlock = new XElement("center");
                int salesChequeCount = 0;
                int refundChequeCount = 0;
                foreach (Z_Reports z_Reports in z_reports)
                {
                    Logger.GetLogger().Info(String.Format("Parse Z-report number: {0}", z_Reports.Number));
                    XMLFormat.RQ rq = this.Load<XMLFormat.RQ>(z_Reports.Report);
                    if (rq.DAT.Z.TXS != null)
                        foreach (XMLFormat.RQDATZTXS zTax in rq.DAT.Z.TXS)
                        {
                            // Tax entries are merged by the TX id text across all Z-reports. For
                            // example, two reports with SMI 10000 and 5000 for the same tax give
                            // 15000, which prints as 150.00.
                            Taxes_Circulation taxes_ob = list_turnovers.Find(x => x.TaxId == zTax.TX.ToString());
                            if (taxes_ob != null)
                            {
                                taxes_ob.SalesSumForTax += zTax.SMI;
                                taxes_ob.ReturnsSumForTax += zTax.SMO;
                                taxes_ob.BasicTaxSum += zTax.TXI;
                                taxes_ob.BasicTaxReturnSum += zTax.TXO;
                                taxes_ob.AdditionalFeeSum += zTax.DTI;
                                taxes_ob.AdditionalFeeReturnSum += zTax.DTO;
                            }
                            else
                                list_turnovers.Add(new Taxes_Circulation()
                                {
                                    TaxId = zTax.TX.ToString(),
                                    SalesSumForTax = zTax.SMI,
                                    ReturnsSumForTax = zTax.SMO,
                                    BasicTaxSum = zTax.TXI,
                                    BasicTaxReturnSum = zTax.TXO,
                                    AdditionalFeeSum = zTax.DTI,
                                    AdditionalFeeReturnSum = zTax.DTO
                                });
                        }
                    if (rq.DAT.Z.M != null)
                        foreach (XMLFormat.RQDATZM zPayment in rq.DAT.Z.M)
                        {
                            // Payment forms are merged by name, and the form type is taken from
                            // the first report where the name appears. Two forms with the same
                            // name but different types therefore end up in one row.
                            Payments_Types pay = list_payments.Find(p => p.Name == zPayment.NM);
                            if (pay != null)
                            {
                                pay.SumIn += zPayment.SMI;
                                pay.SumOut += zPayment.SMO;
                            }
                            else
                                list_payments.Add(new Payments_Types()
                                {
                                    Form = zPayment.T,
                                    Name = zPayment.NM,
                                    SumIn = zPayment.SMI,
                                    SumOut = zPayment.SMO
                                });
                        }
                    // A report without an NC section adds nothing to either count.
                    salesChequeCount += rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NI;
                    refundChequeCount += rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NO;
                }
                foreach (Taxes_Circulation taxes_ob in list_turnovers.OrderBy(i => i.TaxId))
                {
                    Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == taxes_ob.TaxId);
                    taxesBlock.Add(new XElement("left", (taxes.TaxLetter + " - " + taxes.TaxName)), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Діє з:"),
            new XAttribute("right", (taxes.CreatedDate.ToString() ?? "")),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Обіг по податку"),
            new XAttribute("right", ((taxes_ob.SalesSumForTax - taxes_ob.ReturnsSumForTax) / new Decimal(100)).getDecimalWithTwoZero()),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Сума податку"),
            new XAttribute("right", ((taxes_ob.AdditionalFeeSum + taxes_ob.BasicTaxSum - taxes_ob.AdditionalFeeReturnSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
            new XElement("line")
                    }));
                    // This row repeats the tax-sum value, and it is added only when the fee or
                    // basic-tax total is non-zero.
                    if (taxes_ob.AdditionalFeeSum != Decimal.Zero || taxes_ob.BasicTaxSum != Decimal.Zero)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Сума податку від обігу"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum + taxes_ob.BasicTaxSum - taxes_ob.AdditionalFeeReturnSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                    if (taxes.TaxAlgorithm == 3)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                    else if (taxes.BasicTaxPercent != Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero || taxes.BasicTaxPercent == Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                    else
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                }
                XElement receivedBlock = new XElement("center");
                XElement refundsBlock = new XElement("center");
                Decimal totalSumIn = new Decimal();
                Decimal totalSumOut = new Decimal();
                Decimal cashRevenue = new Decimal();
                Decimal nonCashRevenue = new Decimal();
                // Payment rows are labelled with the stored name rather than the cash and non-cash
                // labels. Refund rows are added only for forms with a non-zero refund sum, and no
                // rounding rows are printed.
                foreach (Payments_Types payments_Types in list_payments)
                {
                    receivedBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", payments_Types.Name),
            new XAttribute("right", (payments_Types.SumIn / new Decimal(100)).getDecimalWithTwoZero())
                    }));
                    if (payments_Types.SumOut != Decimal.Zero)
                        refundsBlock.Add(new XElement("pair", new object[2]
                        {
              new XAttribute("left", payments_Types.Name),
              new XAttribute("right", (payments_Types.SumOut / new Decimal(100)).getDecimalWithTwoZero())
                        }));
                    totalSumIn += payments_Types.SumIn;
                    totalSumOut += payments_Types.SumOut;
                    if (payments_Types.Form == 0)
                        cashRevenue += payments_Types.SumIn - payments_Types.SumOut;
                    else
                        nonCashRevenue += payments_Types.SumIn - payments_Types.SumOut;
                }
                receivedBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", (totalSumIn / new Decimal(100)).getDecimalWithTwoZero())
                }));
                refundsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", (totalSumOut / new Decimal(100)).getDecimalWithTwoZero())
                }));
                // Unlike the Z-reports, this layout has no cash-in-register section and no
                // fiscal-document line. It prints the register's fiscal number and the time it was
                // printed.
                return new XElement("doc", new object[29]
                {
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value)),
          new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value)),
          new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
          new XElement("center", "Періодичний звіт"),
          new XElement("center", ("від " + start.ToShortDateString() + " до " + end.ToShortDateString())),
          new XElement("line"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Валюта звіту"),
            new XAttribute("right", "Гривня")
          }),
          new XElement("line"),
          new XElement("center", "Реалізація"),
          taxesBlock,
          new XElement("line"),
          new XElement("center", "Одержано за формами оплати"),
          receivedBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", salesChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Повернення"),
          refundsBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", refundChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Виручка"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Готівкою"),
            new XAttribute("right", (cashRevenue / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Безготівкова"),
            new XAttribute("right", (nonCashRevenue / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Всього"),
            new XAttribute("right", ((nonCashRevenue + cashRevenue) / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("line"),
          new XElement("center", ("ФН " + this.documentHandler.fr_settings.FiscalNumber.Value)),
          new XElement("center", DateTime.Now.ToString()),
          new XElement("np"),
          new XElement("cut")
                });
            });
        }



        /// <summary>
        /// Runs the same whole-range aggregation as GetPeriodReportTemplate and produces one set of
        /// totals, not one per day. It differs only in the title and in lacking the repeated
        /// tax-from-turnover row, so a change to the aggregation in one is not carried over to the
        /// other.
        /// </summary>
        public Document GetPeriodReportByDayTemplate(DateTime start, DateTime end)
        {
            List<Taxes_Circulation> list_turnovers = new List<Taxes_Circulation>();
            List<Payments_Types> list_payments = new List<Payments_Types>();

            return this.documentHandler.db_connection.GetEntityFromDb<XElement>(db_context =>
            {
                // The upper bound is the day after end, so reports created on the end date itself
                // are included.
                IEnumerable<Z_Reports> z_reports = db_context.ZReports.SqlQuery("SELECT * FROM 'Z_Reports' WHERE CreatedDate BETWEEN @p0 AND @p1", start.ToString("yyyy-MM-dd"), end.AddDays(1.0).ToString("yyyy-MM-dd"));
                PluginContext.Log.Info("Zreports count: " + z_reports.Count().ToString());
                XElement taxesBlock = new XElement("center");
                int salesChequeCount = 0;
                int refundChequeCount = 0;
                foreach (Z_Reports z_Reports in z_reports)
                {
                    Logger.GetLogger().Info(String.Format("Parse Z-report number: {0}", z_Reports.Number));
                    XMLFormat.RQ rq = this.Load<XMLFormat.RQ>(z_Reports.Report);
                    if (rq.DAT.Z.TXS != null)
                        foreach (XMLFormat.RQDATZTXS zTax in rq.DAT.Z.TXS)
                        {
                            // Tax totals are merged by the TX id text and kept in hundredths until
                            // they are displayed.
                            Taxes_Circulation taxes_ob = list_turnovers.Find(x => x.TaxId == zTax.TX.ToString());
                            if (taxes_ob != null)
                            {
                                taxes_ob.SalesSumForTax += zTax.SMI;
                                taxes_ob.ReturnsSumForTax += zTax.SMO;
                                taxes_ob.BasicTaxSum += zTax.TXI;
                                taxes_ob.BasicTaxReturnSum += zTax.TXO;
                                taxes_ob.AdditionalFeeSum += zTax.DTI;
                                taxes_ob.AdditionalFeeReturnSum += zTax.DTO;
                            }
                            else
                                list_turnovers.Add(new Taxes_Circulation()
                                {
                                    TaxId = zTax.TX.ToString(),
                                    SalesSumForTax = zTax.SMI,
                                    ReturnsSumForTax = zTax.SMO,
                                    BasicTaxSum = zTax.TXI,
                                    BasicTaxReturnSum = zTax.TXO,
                                    AdditionalFeeSum = zTax.DTI,
                                    AdditionalFeeReturnSum = zTax.DTO
                                });
                        }
                    if (rq.DAT.Z.M != null)
                        foreach (XMLFormat.RQDATZM zPayment in rq.DAT.Z.M)
                        {
                            // Payments are merged by name, and the type comes from the first
                            // report in which the name appears.
                            Payments_Types pay = list_payments.Find(p => p.Name == zPayment.NM);
                            if (pay != null)
                            {
                                pay.SumIn += zPayment.SMI;
                                pay.SumOut += zPayment.SMO;
                            }
                            else
                                list_payments.Add(new Payments_Types()
                                {
                                    Form = zPayment.T,
                                    Name = zPayment.NM,
                                    SumIn = zPayment.SMI,
                                    SumOut = zPayment.SMO
                                });
                        }
                    salesChequeCount += rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NI;
                    refundChequeCount += rq.DAT.Z.NC == null ? 0 : rq.DAT.Z.NC.NO;
                }
                foreach (Taxes_Circulation taxes_ob in list_turnovers.OrderBy(i => i.TaxId))
                {
                    Taxes_List taxes = this.documentHandler.taxes_list.Find(t => t.TaxId.ToString() == taxes_ob.TaxId);
                    taxesBlock.Add(new XElement("left", (taxes.TaxLetter + " - " + taxes.TaxName)), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Діє з:"),
            new XAttribute("right", (taxes.CreatedDate.ToString() ?? "")),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Обіг по податку"),
            new XAttribute("right", ((taxes_ob.SalesSumForTax - taxes_ob.ReturnsSumForTax) / new Decimal(100)).getDecimalWithTwoZero()),
            new XElement("line")
                    }), new XElement("pair", new object[3]
                    {
            new XAttribute("left", "Сума податку"),
            new XAttribute("right", ((taxes_ob.AdditionalFeeSum + taxes_ob.BasicTaxSum - taxes_ob.AdditionalFeeReturnSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
            new XElement("line")
                    }));
                    // The same three-way split as the other stored-report paths: TaxAlgorithm 3
                    // prints only the fee line, no fee percent prints only the VAT line, and
                    // otherwise both lines print.
                    if (taxes.TaxAlgorithm == 3)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                    else if (taxes.BasicTaxPercent != Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero || taxes.BasicTaxPercent == Decimal.Zero && taxes.AdditionalFeePercent == Decimal.Zero)
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                    else
                        taxesBlock.Add(new XElement("pair", new object[3]
                        {
              new XAttribute("left", "ПДВ"),
              new XAttribute("right", ((taxes_ob.BasicTaxSum - taxes_ob.BasicTaxReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }), new XElement("pair", new object[3]
                        {
              new XAttribute("left", "Акцизний податок"),
              new XAttribute("right", ((taxes_ob.AdditionalFeeSum - taxes_ob.AdditionalFeeReturnSum) / new Decimal(100)).getDecimalWithTwoZero()),
              new XElement("line")
                        }));
                }
                XElement receivedBlock = new XElement("center");
                XElement refundsBlock = new XElement("center");
                Decimal totalSumIn = new Decimal();
                Decimal totalSumOut = new Decimal();
                Decimal cashRevenue = new Decimal();
                Decimal nonCashRevenue = new Decimal();
                foreach (Payments_Types payments_Types in list_payments)
                {
                    receivedBlock.Add(new XElement("pair", new object[2]
                    {
            new XAttribute("left", payments_Types.Name),
            new XAttribute("right", (payments_Types.SumIn / new Decimal(100)).getDecimalWithTwoZero())
                    }));
                    if (payments_Types.SumOut != Decimal.Zero)
                        refundsBlock.Add(new XElement("pair", new object[2]
                        {
              new XAttribute("left", payments_Types.Name),
              new XAttribute("right", (payments_Types.SumOut / new Decimal(100)).getDecimalWithTwoZero())
                        }));
                    totalSumIn += payments_Types.SumIn;
                    totalSumOut += payments_Types.SumOut;
                    if (payments_Types.Form == 0)
                        cashRevenue += payments_Types.SumIn - payments_Types.SumOut;
                    else
                        nonCashRevenue += payments_Types.SumIn - payments_Types.SumOut;
                }
                receivedBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", (totalSumIn / new Decimal(100)).getDecimalWithTwoZero())
                }));
                refundsBlock.Add(new XElement("pair", new object[2]
                {
          new XAttribute("left", "Загальний Обіг"),
          new XAttribute("right", (totalSumOut / new Decimal(100)).getDecimalWithTwoZero())
                }));
                return new XElement("doc", new object[29]
                {
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.FOP.Value)),
          new XElement("center", this.documentHandler.fr_settings.Restaurant.Value),
          new XElement("center", this.SplitByRowsAndGetCentered(this.documentHandler.fr_settings.Address.Value)),
          new XElement("center", (this.pnOrId + " " + this.documentHandler.fr_settings.TaxNumber.Value)),
          new XElement("center", "Періодичний звіт (повний)"),
          new XElement("center", ("від " + start.ToShortDateString() + " до " + end.ToShortDateString())),
          new XElement("line"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Валюта звіту"),
            new XAttribute("right", "Гривня")
          }),
          new XElement("line"),
          new XElement("center", "Реалізація"),
          taxesBlock,
          new XElement("line"),
          new XElement("center", "Одержано за формами оплати"),
          receivedBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", salesChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Повернення"),
          refundsBlock,
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Кількість чеків"),
            new XAttribute("right", refundChequeCount)
          }),
          new XElement("line"),
          new XElement("center", "Виручка"),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Готівкою"),
            new XAttribute("right", (cashRevenue / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Безготівкова"),
            new XAttribute("right", (nonCashRevenue / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("pair", new object[2]
          {
            new XAttribute("left", "Всього"),
            new XAttribute("right", ((nonCashRevenue + cashRevenue) / new Decimal(100)).getDecimalWithTwoZero())
          }),
          new XElement("line"),
          new XElement("center", ("ФН " + this.documentHandler.fr_settings.FiscalNumber.Value)),
          new XElement("center", DateTime.Now.ToString()),
          new XElement("np"),
          new XElement("cut")
                });
            });
        }

        /// <summary>
        /// Deserializes stored XML text into T with XmlSerializer. Malformed XML or XML that does
        /// not match T makes Deserialize throw, and the exception reaches the calling report
        /// builder.
        /// </summary>
        public T Load<T>(string xml_text)
        {
            StringReader stringReader = new StringReader(xml_text);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stringReader);
        }

        /// <summary>
        /// Returns its input unchanged, so the printed control line is the full hash string passed
        /// in.
        /// </summary>
        public string ControlNumber(string hash)
        {
            return hash;
        }

        /// <summary>
        /// Prints stamps grouped under date headers straight to the report printer and returns
        /// nothing. Items with neither date are skipped, and each remaining item is placed on its
        /// closing date, or on its incoming date when it has not been closed.
        /// </summary>
        public static void PrintStampsReportByDays(IEnumerable<GridTableStampItem> stamps)
        {
            string format = "MM.dd HH:mm";
            XElement cells = new XElement("cells");
            cells.Add(new XElement("ct", "Марка"), new XElement("ct", "Дата приходу"), new XElement("ct", "Номер чеку"), new XElement("ct", "Дата продажу"));
            // Starts at the default DateTime, so the first listed item always gets a date header.
            DateTime previousDay = new DateTime();
            // An item is kept if it has an incoming date, or failing that a closed-in-order date,
            // so the Value reads further down cannot hit a missing date.
            foreach (GridTableStampItem stampItem in stamps.Where(stamp =>
            {
                if (!stamp.IncomingDate.HasValue)
                    return stamp.WhenClosedInOrderDate.HasValue;
                return true;
            }).OrderBy(y =>
            {
                // Sorting uses the same date that picks the item's day, so all items for one day
                // are next to each other, and each day then gets exactly one header.
                if (!y.WhenClosedInOrderDate.HasValue)
                    return y.IncomingDate;
                return new DateTime?(y.WhenClosedInOrderDate.Value);
            }))
            {
                DateTime day;
                if (stampItem.WhenClosedInOrderDate.HasValue)
                {
                    day = stampItem.WhenClosedInOrderDate.Value.Date;
                }
                else
                {
                    day = stampItem.IncomingDate.Value.Date;
                }
                // A date header row is inserted whenever the day changes from the previous item.
                // The whole date is compared. The header fills four cells so the four-column
                // grid stays aligned.
                if (day != previousDay)
                    cells.Add(new XElement("ct", ("  " + day.ToString("yyyy.MM.dd"))), new XElement("ct", ""), new XElement("ct", ""), new XElement("ct", ""));
                // Each stamp row has four cells: id, incoming time, order number and sale time. A
                // missing date prints "-". The time format has no year, which is why the day
                // headers carry the full date.
                cells.Add(new XElement("ct", stampItem.Id), new XElement("ct", (stampItem.IncomingDate.HasValue ? ((DateTime)stampItem.IncomingDate).ToString(format) : "-")), new XElement("ct", stampItem.SyrveOrderNumber), new XElement("ct", (stampItem.WhenClosedInOrderDate.HasValue ? ((DateTime)stampItem.WhenClosedInOrderDate).ToString(format) : "-")));
                previousDay = day;
            }
            XElement table = new XElement("table", new object[2]
            {
        new XElement("columns", new object[4]
        {
          new XElement("column", new object[3]
          {
            new XAttribute("align", "left"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          }),
          new XElement("column", new object[3]
          {
            new XAttribute("align", "left"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          }),
          new XElement("column", new object[3]
          {
            new XAttribute("align", "left"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          }),
          new XElement("column", new object[3]
          {
            new XAttribute("align", "right"),
            new XAttribute("autowidth", ""),
            new XAttribute("formatter", "split")
          })
                }),
        cells
            });
            XElement doc = new XElement("doc", new object[3]
            {
        new XElement("center", "Звіт відсканованих акцизних марок"),
        new XElement("line"),
        table
            });
            // The document goes to the printer returned by GetReportPrinter.
            IPrinterRef printer = PluginContext.Operations.GetReportPrinter();
            PluginContext.Operations.Print(printer, doc, false);
        }

        /// <summary>
        /// Turns a multi-line settings value into one centred element with np breaks between lines.
        /// Null or empty input returns null, which the callers' XElement constructors then ignore.
        /// </summary>
        private XElement SplitByRowsAndGetCentered(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;
            // Three separators are accepted: a literal np tag, its XML-escaped form, and the four
            // characters backslash, r, backslash, n written as text. Empty pieces are removed, so
            // "A<np><np>B" yields the two rows A and B.
            string[] rows = input.Split(new string[3]
            {
        "<np>",
        "&lt;np&gt;",
        "\\r\\n"
            }, StringSplitOptions.RemoveEmptyEntries);
            XElement element = new XElement("center");
            int count = 0;
            foreach (string str in rows)
            {
                element.Add(str);
                // The np is added only between rows, never after the last one. "A<np>B" therefore
                // becomes A, np, B.
                if (++count != rows.Length)
                    element.Add(new XElement("np"));
            }
            return element;
        }
    }
}
