/*
 * Checks that DeserializeString turns a cheque's XML into the ChequeXmlModel object tree, keeping
 * the rows, sums and taxes. Cheque fills one fixed template with three pieces: the cheque type T,
 * the tail of the E element, and the MAC attributes. The E tail either holds tax attributes on E
 * or closes E and adds TX children. The XML holds amounts in kopecks and quantities in
 * thousandths, and the model is expected to hold hryvnias and units: PRC 4550 becomes 45.50 and Q
 * 1500 becomes 1.5.
 */
using System;
using System.Linq;
using ChequeXmlModel;
using ChequeXmlModel.Extensions;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Unlike the device tests, this class has no Collection attribute; it only parses strings and
    /// uses no host.
    /// </summary>
    public class ChequeXmlModelTests
    {
        // Laid out as XMLCreator.createRQ_Check writes a cheque (XmlTextWriter, no indentation,
        // Cyrillic turned into &#N; by GetPartEncodedString); MAC@ID is what QueueHandler adds.
        private static string Cheque(string t, string eTaxes, string mac) => (
            "<?xml version=\"1.0\" encoding=\"windows-1251\"?>" +
            "<RQ V=\"1\"><DAT FN=\"4000123456\" TN=\"ПН 1234567890\" ZN=\"\" DI=\"17\" V=\"1\" DT=\"0\"><C T=\"" + t + "\">" +
            "<P N=\"1\" C=\"101\" CZD=\"2203000000\" NM=\"Пиво\" PRC=\"4550\" Q=\"1500\" SM=\"6825\" TX=\"1\"><CA CA=\"ABC1234567\" /></P>" +
            "<D N=\"2\" NI=\"1\" SM=\"500\" TY=\"0\" TR=\"0\" TX=\"1\" />" +
            "<P N=\"3\" C=\"102\" NM=\"Борщ\" PRC=\"12000\" Q=\"1000\" SM=\"12000\" TX=\"2\" />" +
            "<S N=\"4\" NI=\"3\" SM=\"100\" TY=\"0\" TR=\"0\" TX=\"2\" />" +
            "<M N=\"5\" T=\"1\" NM=\"Картка\" SM=\"10000\" RRN=\"123456789012\" PC=\"ОПЛАТА\" PSNM=\"VISA\" PA=\"Банк\" PB=\"T001\" PD=\"****1234\" PE=\"A1B2\" PF=\"150\" />" +
            "<M N=\"6\" T=\"0\" NM=\"ГОТІВКА\" SM=\"10000\" RM=\"1575\" SMM=\"3\" SMB=\"18425\" />" +
            "<E N=\"7\" NO=\"42\" SM=\"18425\" FN=\"4000123456\" TS=\"20240131235958\"" + eTaxes + "</E>" +
            "<L N=\"8\">Замовлення: 12</L></C><TS>20240131235958</TS></DAT><MAC" + mac + ">0a1b2c</MAC></RQ>").GetPartEncodedString();

        [Fact]
        public void ReadsRowsInOrderInHryvniasAndUnits()
        {
            // The E tail begins with a space and ends with ">", so the taxes are attributes of E
            // itself. The MAC gets ID 987654.
            var model = Cheque("0", " TX=\"1\" TXPR=\"20\" TXSM=\"3071\" TXTY=\"0\" TXAL=\"0\" DTPR=\"5\" DTSM=\"877\">", " ID=\"987654\"").DeserializeString();

            Assert.Equal("987654", model.MAC.ID);
            var data = model.ChequeData;
            // TS 20240131235958 is read as year, month, day, hour, minute, second, giving 31
            // January 2024 23:59:58.
            Assert.Equal(("ПН 1234567890", "4000123456", new DateTime(2024, 1, 31, 23, 59, 58)), (data.TN, data.FN, data.CreateDateTime.ToDateTimeXmlFormat()));
            var rows = data.Cheque.ChequeItemsUniversal;
            // Rows keep document order: P, D, P, S, M, M and L map to SaleProduct, Discount,
            // SaleProduct, Increase, Payment, Payment and Comment.
            Assert.Equal(new[] { typeof(SaleProduct), typeof(Discount), typeof(SaleProduct), typeof(Increase), typeof(Payment), typeof(Payment), typeof(Comment) }, rows.Select(r => r.GetType()));
            var beer = (SaleProduct)rows[0];
            // PRC 4550 gives 45.50 and Q 1500 gives 1.5. The single CA child becomes one excise
            // stamp.
            Assert.Equal(("Пиво", "2203000000", 45.50m, 1.5m, 1, "ABC1234567"), (beer.Name, beer.CZD, beer.PRC, beer.Quantity, beer.TX, beer.ExciseStamps.Single().CA));
            // A product without a CA child gets an empty stamp list, not null.
            Assert.Empty(((SaleProduct)rows[2]).ExciseStamps);
            // D with SM 500 gives a discount of 5, and S with SM 100 gives an increase of 1.
            Assert.Equal((5m, 1m), (((Discount)rows[1]).Sum, ((Increase)rows[3]).Sum));
            var card = (Payment)rows[4];
            // SM 10000 gives 100. PF 150 comes back as the string "1.50", not as a number.
            Assert.Equal((1, 100m, "123456789012", "Банк", "T001", "****1234", "A1B2", "1.50"), (card.PaymentType, card.Sum, card.RRN, card.PA, card.PB, card.PD, card.PE, card.PF));
            var cash = (Payment)rows[5];
            // RM 1575 gives 15.75 and SMM 3 gives 0.03. Without an RRN attribute, RRN stays null.
            Assert.Equal((0, "ГОТІВКА", 15.75m, 0.03m, null), (cash.PaymentType, cash.NM, cash.RM, cash.SMM, cash.RRN));
            Assert.Equal("Замовлення: 12", ((Comment)rows[6]).Text);
            // E's SM 18425 gives 184.25, formatted with the invariant culture so the separator is
            // always a dot.
            Assert.Equal("184.25", data.Cheque.SubTotal.SM.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tax = data.Cheque.SubTotal.Taxes.Single();
            // TXSM 3071 gives 30.71 and DTSM 877 gives 8.77, while the percentages TXPR 20 and
            // DTPR 5 are kept as given.
            Assert.Equal((1, 0, 20m, 30.71m, 5m, 8.77m), (tax.TX, tax.TXAL, tax.TXPR, tax.TXSM, tax.DTPR, tax.DTSM));
        }

        [Fact]
        public void ReadsOneTaxPerTxChildAndKeepsMacWithoutId()
        {
            // Here the E tail starts with ">", so E is closed and two TX children follow. The
            // empty mac leaves MAC without an ID attribute.
            var model = Cheque("1", "><TX TX=\"1\" TXPR=\"20\" TXSM=\"1055\" TXTY=\"0\" TXAL=\"0\" DTPR=\"5\" DTSM=\"302\" />" +
                "<TX TX=\"2\" TXPR=\"0\" TXSM=\"0\" TXTY=\"0\" TXAL=\"3\" DTPR=\"0\" DTSM=\"0\" />", "").DeserializeString();

            Assert.NotNull(model.MAC);
            Assert.Null(model.MAC.ID);
            // T="1" in the template is read as ChequeType 1.
            Assert.Equal(1, model.ChequeData.Cheque.ChequeType);
            // Each TX child gives one tax, in document order: 1055 becomes 10.55 and 302 becomes
            // 3.02. The second child, with TXAL 3 and zero amounts, is kept rather than skipped.
            Assert.Equal(new[] { (1, 0, 20m, 10.55m, 5m, 3.02m), (2, 3, 0m, 0m, 0m, 0m) },
                model.ChequeData.Cheque.SubTotal.Taxes.Select(t => (t.TX, t.TXAL, t.TXPR, t.TXSM, t.DTPR, t.DTSM)));
        }
    }
}
