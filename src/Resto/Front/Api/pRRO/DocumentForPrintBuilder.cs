/*
 * Builds a printable receipt from a fiscal cheque model as one XML element tree. It builds a tax
 * block, a payments block with card acquiring details and a three-column product table with excise
 * stamps and per-line discounts or markups. These are then joined with the header, totals, service
 * comments, cheque number, date, a QR link to the tax cabinet and the closing lines. Header
 * strings and the tax letter map come through the constructor and stay fixed for the instance.
 * GetChequeForPrint does the whole build in one pass and calls GetChangeSumElement for the change
 * line.
 */
using ChequeXmlModel;
using ChequeXmlModel.Extensions;
using Resto.Front.Api.Data.Print;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Resto.Front.Api.pRRO
{
    public class DocumentForPrintBuilder
    {
        private string restaurant;
        private string address;
        private string cashier;
        private string fop;
        private bool haveFooter;
        private string footerText;
        /// <summary>
        /// Keyed by the TX value of taxes and products; every TX that occurs in a cheque must be a
        /// key, or the indexer throws KeyNotFoundException and no receipt is built.
        /// </summary>
        private Dictionary<int, string> taxLettersPairs;

        /// <summary>
        /// Gives a four-digit number from 1000 to 9998, as the upper bound of Random.Next is
        /// exclusive.
        /// </summary>
        private static int ControlNumber()
        {
            return new Random().Next(1000, 9999);
        }

        /// <summary>
        /// The tax dictionary is kept by reference, so later changes the caller makes to it show up
        /// in receipts built afterwards.
        /// </summary>
        public DocumentForPrintBuilder(string restaurant, string address, string cashierName, string fop, Dictionary<int, string> taxes)
        {
            this.restaurant = restaurant;
            this.address = address;
            this.cashier = cashierName;
            this.fop = fop;
            this.taxLettersPairs = taxes;
        }

        /// <summary>
        /// fiscal_number feeds the QR id and is the cheque number when MAC.ID is empty; hash is
        /// printed as its own centred line near the end.
        /// </summary>
        public Document GetChequeForPrint(ChequeXmlModel.ChequeXmlModel chequeXmlModel, string fiscal_number, string hash)
        {
            PluginContext.Log.Info("Prepare cheque template");

            XElement taxesBlock = new XElement("center");
            foreach (Tax t in chequeXmlModel.ChequeData.Cheque.SubTotal.Taxes)
            {
                // Taxes with TXAL 3 get only an excise line built from DTPR and DTSM; continue
                // skips the VAT lines below for them.
                if (t.TXAL == 3)
                {
                    taxesBlock.Add(new XElement("pair",
                        new XAttribute("left", string.Format("Акцизний податок {0}  {1}%", taxLettersPairs[t.TX], t.DTPR)),
                        new XAttribute("right", t.DTSM)));
                    continue;
                }
                // With no excise rate only the VAT line is added; a zero TXPR prints "Без ПДВ".
                // For example TXPR 20 with a TX that maps to "А" gives "ПДВ А  20%" with TXSM on
                // the right.
                if (t.DTPR == 0)
                    taxesBlock.Add(new XElement("pair",
                        new XAttribute("left", string.Format("{0} {1}  {2}%", t.TXPR == 0 ? "Без ПДВ" : "ПДВ", taxLettersPairs[t.TX], t.TXPR)),
                        new XAttribute("right", t.TXSM)));
                else
                {
                    // A tax with both a VAT rate and an excise rate produces two lines, VAT first
                    // and excise second.
                    taxesBlock.Add(new XElement("pair",
                        new XAttribute("left", string.Format("{0} {1}  {2}%", t.TXPR == 0 ? "Без ПДВ" : "ПДВ", taxLettersPairs[t.TX], t.TXPR)),
                        new XAttribute("right", t.TXSM)));
                    taxesBlock.Add(new XElement("pair",
                        new XAttribute("left", string.Format("Акцизний податок {0}  {1}%", taxLettersPairs[t.TX], t.DTPR)),
                        new XAttribute("right", t.DTSM)));
                }
            }

            XElement paymentTotal = new XElement("left", new XAttribute("autowidth", ""));
            // Sums only payments whose PaymentType is not 0, which is the value this code treats
            // as cash.
            decimal paymentSum = 0;

            // Блок з оплатами
            foreach (ChequeRowItem item in chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.Where(p => p is Payment))
            {
                // The cast cannot fail, because the Where above keeps only Payment items.
                Payment itemPaym = (Payment)item;
                // Acquiring details are printed only for non-cash payments and, inside, only when
                // an RRN is present.
                if (itemPaym.PaymentType != 0)
                {
                    paymentSum += itemPaym.Sum;

                    if (!string.IsNullOrEmpty(itemPaym.RRN))
                    {
                        // Add with an element and a string puts an empty f0 element followed by a
                        // text node, so each detail text sits after the f0 marker, not inside it.
                        if (!string.IsNullOrEmpty(itemPaym.PA))
                            paymentTotal.Add(new XElement("f0"), "Еквайер: " + itemPaym.PA);

                        if (!string.IsNullOrEmpty(itemPaym.PB))
                            paymentTotal.Add(new XElement("f0"), "Ідентифікатор платіжного пристрою: " + itemPaym.PB);

                        if (!string.IsNullOrEmpty(itemPaym.PF))
                            paymentTotal.Add(new XElement("f0"), "Комісія: " + itemPaym.PF);

                        // The operation type line is printed only for ChequeType 0; a return
                        // cheque (ChequeType 1, see the header) gets none.
                        if (!string.IsNullOrEmpty(itemPaym.RRN) && chequeXmlModel.ChequeData.Cheque.ChequeType == 0)
                            paymentTotal.Add(new XElement("f0"), "Тип операції: Оплата");

                        if (!string.IsNullOrEmpty(itemPaym.PD))
                            paymentTotal.Add(new XElement("f0"), "ЕПЗ: " + itemPaym.PD);

                        if (!string.IsNullOrEmpty(itemPaym.NM))
                            paymentTotal.Add(new XElement("f0"), "Платіжна система: " + itemPaym.NM);

                        if (!string.IsNullOrEmpty(itemPaym.RRN))
                            paymentTotal.Add(new XElement("f0"), "КОД ТРАНЗ. " + itemPaym.RRN);

                        if (!string.IsNullOrEmpty(itemPaym.PE))
                            paymentTotal.Add(new XElement("f0"), "Код авторизації: " + itemPaym.PE);
                    }
                }

                // Every payment, cash or not, gets a pair with the generic cash or non-cash name
                // and its Sum, whether or not details were printed above.
                paymentTotal.Add(new XElement("pair",
                    new XAttribute("left", itemPaym.PaymentType == 0 ? PrintTemplateCreator.cashPaymentName : PrintTemplateCreator.nonCashPaymentName),
                    new XAttribute("right", itemPaym.Sum)));

                // Cash payments with no NM print "Готівка". Otherwise NM is printed as is, and for
                // a card without NM the right line is empty.
                paymentTotal.Add(new XElement(new XElement("right", string.IsNullOrEmpty(itemPaym.NM) && itemPaym.PaymentType == 0 ? "Готівка" : itemPaym.NM)));
            }

            XElement products = new XElement("cells");
            // The table below has three columns, so every row adds exactly three ct cells; empty
            // strings pad the unused ones.
            foreach (SaleProduct product in chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.Where(s => s is SaleProduct))
            {
                // First row shows quantity and unit price, for example "2 x 15.50".
                products.Add(
                    new XElement("ct", string.Format("{0} x {1}", product.Quantity, product.PRC)),
                    new XElement("ct", ""),
                    new XElement("ct", ""));

                if (!string.IsNullOrWhiteSpace(product.CZD))
                {
                    products.Add(
                        new XElement("ct", "КОД УКТЗЕД: " + product.CZD),
                        new XElement("ct", ""),
                        new XElement("ct", ""));
                }

                if (product.ExciseStamps != null && product.ExciseStamps.Count > 0)
                {
                    foreach (var ex_stamp in product.ExciseStamps)
                    {
                        if (!string.IsNullOrWhiteSpace(ex_stamp.CA))
                        {
                            products.Add(
                                new XElement("ct", "Акцизна марка: " + ex_stamp.CA),
                                new XElement("ct", ""),
                                new XElement("ct", ""));
                        }
                    }
                }

                // Line total is rounded to two places with .NET's default to-even midpoint rule.
                // For example 3 x 12.345 = 37.035 gives 37.04, and 0.125 would give 0.12. The
                // product's tax letter follows the total.
                products.Add(
                               new XElement("ct", product.Name),
                               new XElement("ct", ""),
                               new XElement("ct", $"{Math.Round(product.PRC * product.Quantity, 2)} {taxLettersPairs[product.TX]}"));

                // A discount or markup is printed only when it is the item right after the
                // product; IndexOf finds the first occurrence, and Last is compared by reference.
                if (product != chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.Last())
                {
                    var nextItem = chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal[chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.IndexOf(product) + 1];

                    if (nextItem.GetType() == typeof(Discount))
                        products.Add(new XElement("ct", "Знижка"), new XElement("ct", ""), new XElement("ct", $"-{((Discount)nextItem).Sum}"));

                    if (nextItem.GetType() == typeof(Increase))
                        products.Add(new XElement("ct", "Надбавка"), new XElement("ct", ""), new XElement("ct", $"+{((Increase)nextItem).Sum}"));
                }
            }

            // Any Comment item turns on the "Службова інформація" heading and the closing line
            // around the comment texts.
            bool haveService = chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.FirstOrDefault(x => x.GetType() == typeof(Comment)) != null;

            // The first column is left-aligned with split formatting; the second and third size
            // themselves to content, and the third holds the right-aligned amounts.
            XElement table = new XElement("table",
                new XElement("columns",
                    new XElement("column",
                    new XAttribute("align", "left"),
                    new XAttribute("formatter", "split")),
                    new XElement("column",
                        new XAttribute("align", "left"),
                        new XAttribute("autowidth", ""),
                        new XAttribute("formatter", "split")),
                    new XElement("column",
                    new XAttribute("align", "right"),
                    new XAttribute("autowidth", ""),
                    new XAttribute("formatter", "split"))),
                products);

            // createDate gives the printed short date and long time in the current culture, and
            // the QR date and time in yyyyMMdd and HHmm. In the tree below, null items are skipped
            // by XElement, so the rounding, service, footer and change lines appear only when
            // present. The QR sum uses en-GB so its decimal separator is a dot. The rounding line
            // takes SMM from the first payment whose SMM is not zero.
            DateTime createDate = chequeXmlModel.ChequeData.CreateDateTime.ToDateTimeXmlFormat();

            // Структура доку
            XElement doc = new XElement("doc",
                new XElement("center", fop),
                new XElement("center", restaurant),
                new XElement("center", address),
                new XElement("center", chequeXmlModel.ChequeData.TN),
                chequeXmlModel.ChequeData.Cheque.ChequeType == 1 ? new XElement("center", new XElement("center", "ПОВЕРНЕННЯ")) : new XElement("center"),
                new XElement("line"),
                table,
                new XElement("line"),
                paymentTotal,
                new XElement("pair",
                    new XAttribute("left", "СУМА"),
                    new XAttribute("right", chequeXmlModel.ChequeData.Cheque.SubTotal.SM.ToString() + " ГРН"),
                    new XAttribute("fit", "right")),
                new XElement("line"),
                taxesBlock,
                chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.FirstOrDefault(p => p is Payment && ((Payment)p).SMM != 0) != null ?
                new XElement("pair",
                    new XAttribute("left", "Заокруглення"),
                    new XAttribute("right", ((Payment)chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.FirstOrDefault(p => p is Payment && ((Payment)p).SMM != 0)).SMM),
                    new XAttribute("fit", "right")) : null,
                new XElement("pair",
                    new XAttribute("left", "До сплати"),
                    new XAttribute("right", chequeXmlModel.ChequeData.Cheque.SubTotal.SM.ToString() + " ГРН"),
                    new XAttribute("fit", "right")),
                GetChangeSumElement(chequeXmlModel.ChequeData.Cheque),
                new XElement("line"),
                haveService ? new XElement("center", "Службова інформація") : null ,
                chequeXmlModel.ChequeData.Cheque.ChequeItemsUniversal.Where(comment => comment.GetType() == typeof(Comment)).Select(comment => new XElement("right", ((Comment)comment).Text)),
                haveService ? new XElement("line") : null,
                new XElement("center", "Чек № " + (String.IsNullOrEmpty(chequeXmlModel.MAC.ID) ? fiscal_number : chequeXmlModel.MAC.ID)),
                new XElement("pair",
                    new XAttribute("left", createDate.ToShortDateString()),
                    new XAttribute("right", createDate.ToLongTimeString()),
                    new XAttribute("fit", "right")),
                new XElement("center",
                    new XElement("qrcode",
                        "https://cabinet.tax.gov.ua/cashregs/check?date=" + createDate.ToString("yyyyMMdd") + "&time=" + createDate.ToString("HHmm") + "&id=" + fiscal_number + "&sm=" + chequeXmlModel.ChequeData.Cheque.SubTotal.SM.ToString(CultureInfo.CreateSpecificCulture("en-GB")) + "&fn=" + chequeXmlModel.ChequeData.FN)),
                new XElement("center", "ФН ПРРО " + chequeXmlModel.ChequeData.FN),
                new XElement("center", "ОФЛАЙН"),
                new XElement("center", hash),
                new XElement("center", "ФІСКАЛЬНИЙ ЧЕК"),
                new XElement("center", "ПРРО «BradeRix»"),
                new XElement("np"),
                new XAttribute("bell", ""),
                new XAttribute("formatter", "split"),
                haveFooter ? new XElement("center", footerText) : null
                );

            // Reached only once the whole tree is built; a missing tax letter key throws before
            // this point.
            PluginContext.Log.Info("Template done, printing...");

            return doc;
        }

        /// <summary>
        /// Returns null when the cheque has no cash payment (PaymentType 0), so the caller's
        /// XElement drops the change line. Otherwise it shows the RM of the first cash payment;
        /// further cash payments are not read.
        /// </summary>
        private XElement GetChangeSumElement(ChequeEntity cheque)
        {
            XElement changeSumElement = null;

            var paymentItems = cheque.ChequeItemsUniversal.Where(p => p is Payment && (p as Payment).PaymentType == 0);
            if (paymentItems.Count() != 0)
            {
                var changeSum = ((Payment)paymentItems.First()).RM;
                changeSumElement = new XElement("pair",
                        new XAttribute("left", "Решта"),
                        new XAttribute("right", changeSum.getDecimalWithTwoZero().ToString() + " ГРН"));
            }

            return changeSumElement;
        }
    }
}
