/*
 * Tests rules of the plug-in that need no device: cash rounding, integer formatting of sums and
 * quantities, recognising excise stamps, product codes, database names and licence keys, and
 * reading a version from text. It also covers the XMLCreator helpers that rewrite a queued
 * document's MAC, offline ID, DI and formation time. The constructor installs the test host before
 * each test.
 */
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Rules a cheque and the document queue rest on, without a device.
    /// </summary>
    [Collection("host")]
    public class RulesTests
    {
        /// <summary>
        /// A minimal queued document: a cheque of type 1 with one element, a TS element and a MAC.
        /// TN holds character references that must survive the rewriting below.
        /// </summary>
        const string Doc = "<?xml version=\"1.0\" encoding=\"windows-1251\"?><RQ V=\"1\"><DAT FN=\"4000123456\" TN=\"&#1055;&#1053; 1\" DI=\"5\" V=\"1\"><C T=\"1\"><E N=\"1\" TS=\"20240101120000\" /></C><TS>20240101120000</TS></DAT><MAC>aa</MAC></RQ>";

        public RulesTests() => TestHost.Install();

        [Fact]
        public void CashSumsNeedRoundingBelowTenKopecks()
        {
            // Rounding is the part below ten kopecks: 12.34 splits into 12.30 and 0.04. A sum
            // already on tens, or zero, has none.
            Assert.True(12.34m.HaveRounding());
            Assert.False(12.30m.HaveRounding());
            Assert.False(0m.HaveRounding());
            Assert.Equal(0.04m, 12.34m.RoundSum());
            Assert.Equal(12.30m, 12.34m.SumWithOutRounding());
            // 45.5 gives "4550", so sums are written in kopecks. 1.5 gives "1500", so quantities
            // are written in thousandths.
            Assert.Equal(("4550", "0", "1500"), (45.5m.getRoundSumFromDecimal(), 0m.getRoundSumFromDecimal(), 1.5m.getRoundQuantity()));
        }

        [Fact]
        public void RecognisesStampsCodesAndLicenceKeys()
        {
            Assert.True("ABCD123456".IsExciseStamp());
            // Spaces inside the stamp are dropped and Cyrillic letters are kept, so four letters
            // and six digits are found in free text.
            Assert.Equal("АБВГ123456", "марка АБВГ 123 456".FindExciseStamp());
            Assert.False("AB12".IsExciseStamp());
            // Two five-digit groups join into one ten-digit code. A code ended by '#' is removed
            // from the name together with the following space.
            Assert.Equal("1234567890", "12345 67890 Пиво".FindCodeInString());
            Assert.Equal("Пиво", "1234567890# Пиво".DeleteCodeFromName());
            Assert.True("4000123456.db".IsPrroDb());
            Assert.False("stamps.db".IsPrroDb());
            Assert.Null("not a key".Decrypt());
        }

        [Fact]
        public void ReadsAThreePartVersionInText()
        {
            // "0.011.02" gives 0.11.2: each part is read as a number, so leading zeros go, and the
            // text around it is ignored.
            Assert.Equal(new System.Version(0, 11, 2), " Tax Office v:0.011.02 ".ParseVersionInPartString());
        }

        [Fact]
        public void RewritesQueuedDocuments()
        {
            // The MAC text is replaced and an ID attribute is added to MAC. Once that ID is
            // deleted, GetOfflineIdFromXML returns an empty string, not null.
            string xml = XMLCreator.SetOfflineIdForXML(XMLCreator.UpdateMacForXML(Doc, "bb"), "777");
            Assert.Contains("<MAC ID=\"777\">bb</MAC>", xml);
            Assert.Equal("777", XMLCreator.GetOfflineIdFromXML(xml));
            Assert.Equal("", XMLCreator.GetOfflineIdFromXML(XMLCreator.DeleteOfflineIdFromXML(xml)));
            Assert.Contains("DI=\"9\"", XMLCreator.UpdateDIForXML(xml, 9));
            Assert.Contains("&#1055;&#1053; 1", xml);

            // Only the TS element moves. The TS attribute on E keeps the old time.
            string moved = XMLCreator.SetXmlFormationTime(xml, "20240102130000");
            Assert.Equal(new System.DateTime(2024, 1, 2, 13, 0, 0), XMLCreator.GetFormationDateTimeFromXml(moved));
            Assert.Contains("TS=\"20240101120000\"", moved);

            Assert.Equal(1, (int)XMLCreator.getTypeFromXml(xml));
            // A document with no C element gives 777.
            Assert.Equal(777, (int)XMLCreator.getTypeFromXml("<RQ><DAT><Z NO=\"1\" /></DAT></RQ>"));
        }
    }
}
