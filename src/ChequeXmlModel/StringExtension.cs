/*
 * Turns the stored RQ cheque text into the ChequeXmlModel read model in one pass over the XML
 * tree. DeserializeString reads the subtotal from RQ/DAT/C/E, then maps each P, D, S, M and L
 * child of C to a row. Every numeric attribute goes through Num, which yields zero when the
 * attribute is absent or empty, and Money scales that value by 0.01.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ChequeXmlModel.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// Parses the RQ text as stored (the windows-1251 declaration is ignored, Cyrillic comes as
        /// character references). Kopecks become hryvnias (×0.01) and thousandths units (×0.001);
        /// absent attributes give null strings and zero numbers.
        /// </summary>
        public static ChequeXmlModel DeserializeString(this string xml)
        {
            // DAT, C and E must exist: Element returns null for a missing one, and the next member
            // access on it, or Num on it, throws NullReferenceException.
            XElement rq = XDocument.Parse(xml).Root;
            XElement dat = rq.Element("DAT");
            XElement c = dat.Element("C");
            XElement e = c.Element("E");
            // When E has TX children, each one becomes a Tax; otherwise E itself is read as the
            // single Tax. TXPR and DTPR are taken unscaled, while TXSM and DTSM go through Money.
            var cheque = new ChequeEntity
            {
                ChequeType = (int)Num(c, "T"),
                SubTotal = new SubTotal
                {
                    SM = Money(e, "SM"),
                    Taxes = (e.Elements("TX").Any() ? e.Elements("TX") : new[] { e }).Select(t => new Tax
                    {
                        TX = (int)Num(t, "TX"),
                        TXAL = (int)Num(t, "TXAL"),
                        TXPR = Num(t, "TXPR"),
                        DTPR = Num(t, "DTPR"),
                        TXSM = Money(t, "TXSM"),
                        DTSM = Money(t, "DTSM"),
                    }).ToList(),
                },
            };
            // Rows named anything else, E included, leave item null and are skipped below, so
            // ChequeItemsUniversal keeps the XML order of the rows it knows.
            foreach (XElement row in c.Elements())
            {
                ChequeRowItem item = null;
                switch (row.Name.LocalName)
                {
                    case "P":
                        // Q counts thousandths and PRC kopecks: Q="1500" gives Quantity 1.5 and
                        // PRC="2500" gives 25.00.
                        item = new SaleProduct
                        {
                            Name = (string)row.Attribute("NM"),
                            CZD = (string)row.Attribute("CZD"),
                            PRC = Money(row, "PRC"),
                            Quantity = Num(row, "Q") * 0.001m,
                            TX = (int)Num(row, "TX"),
                            ExciseStamps = row.Elements("CA").Select(ca => new ExciseMark { CA = (string)ca.Attribute("CA") }).ToList(),
                        };
                        break;
                    case "D": item = new Discount { Sum = Money(row, "SM") }; break;
                    case "S": item = new Increase { Sum = Money(row, "SM") }; break;
                    case "M":
                        // PF stays null when the attribute is absent; otherwise its kopecks become
                        // invariant hryvnia text, so PF="250" gives "2.50".
                        string pf = (string)row.Attribute("PF");
                        item = new Payment
                        {
                            PaymentType = (int)Num(row, "T"),
                            NM = (string)row.Attribute("NM"),
                            Sum = Money(row, "SM"),
                            RRN = (string)row.Attribute("RRN"),
                            PA = (string)row.Attribute("PA"),
                            PB = (string)row.Attribute("PB"),
                            PD = (string)row.Attribute("PD"),
                            PE = (string)row.Attribute("PE"),
                            PF = pf == null ? null : Money(row, "PF").ToString(CultureInfo.InvariantCulture),
                            SMM = Money(row, "SMM"),
                            RM = Money(row, "RM"),
                        };
                        break;
                    // Value joins all the text inside L, including the text of nested elements.
                    case "L": item = new Comment { Text = row.Value }; break;
                }
                if (item != null)
                    cheque.ChequeItemsUniversal.Add(item);
            }
            // CreateDateTime keeps the raw TS text, and ToDateTimeXmlFormat converts it on demand.
            // A missing MAC element gives a MacInfo with a null ID rather than a null MAC.
            return new ChequeXmlModel
            {
                ChequeData = new ChequeData
                {
                    TN = (string)dat.Attribute("TN"),
                    FN = (string)dat.Attribute("FN"),
                    CreateDateTime = (string)dat.Element("TS"),
                    Cheque = cheque,
                },
                MAC = new MacInfo { ID = (string)rq.Element("MAC")?.Attribute("ID") },
            };
        }

        /// <summary>The DAT/TS format yyyyMMddHHmmss.</summary>
        public static DateTime ToDateTimeXmlFormat(this string ts) => Resto.Front.Api.pRRO.XMLCreator.getDateTimeFromTSstring(ts);

        /// <summary>
        /// NumberStyles.Number accepts a sign, a '.' decimal point and ',' group separators; any
        /// other text throws FormatException. The (int) casts at the callers truncate fractions
        /// toward zero.
        /// </summary>
        private static decimal Num(XElement x, string name)
        {
            string v = (string)x.Attribute(name);
            return string.IsNullOrEmpty(v) ? 0m : decimal.Parse(v, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>Kopecks to hryvnias, keeping two decimals (1500 gives 15.00).</summary>
        private static decimal Money(XElement x, string name) => Num(x, name) * 0.01m;
    }
}
