/*
 * Checks the string extensions that pull payment-slip fields out of terminal text. A field that is
 * present yields its value whatever the case of its label. An empty or absent field, or a null
 * text, yields null. The commission is checked by parsing the extracted value with decimal.Parse
 * under two cultures.
 */
using System.Globalization;
using System.Threading;
using StringExtensions.PaymentTransaction;
using Xunit;

namespace pRRO.Tests
{
    public class PaymentTransactionTests
    {
        [Fact]
        public void ExtractsSlipFieldsWithCaseInsensitiveKeys()
        {
            // The labels mix cases (rrn, ПЛАТІЖНА СИСТЕМА) and the lines end in CRLF, so
            // extraction can't depend on exact case or a bare LF.
            const string slip = "ОПЛАТА\r\nrrn: 123456789012\r\nПЛАТІЖНА СИСТЕМА: VISA\r\nЕквайр: ПриватБанк\r\n" +
                "Термінал: S1A2B3C4\r\nКартка: ****1234\r\nКод авторизації: 7F3K2Q\r\nКомісія: 1.50 грн\r\n";

            Assert.True(slip.ContainRRN());
            Assert.Equal(("123456789012", "VISA", "ПриватБанк", "S1A2B3C4", "****1234", "7F3K2Q"),
                (slip.GetRRN(), slip.PaymentSystemName(), slip.BankId(), slip.PaymentTerminalId(), slip.CreditCardNUmber(), slip.ConfirmationCode()));

            // The culture is saved here and restored in finally, so later tests on this thread
            // keep their own culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // uk-UA and en-US use different decimal separators. These asserts pass only if
                // Commission gives both "1.50" and "2,25" in the current culture's separator.
                foreach (string name in new[] { "uk-UA", "en-US" })
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
                    Assert.Equal(1.50m, decimal.Parse(slip.Commission()));
                    // A Latin label followed by '=' and a comma must work like the slip's
                    // Ukrainian label followed by ':' and a dot.
                    Assert.Equal(2.25m, decimal.Parse("Commission=2,25".Commission()));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AbsentFieldsAndNullTextGiveNull()
        {
            // ContainRRN is true on the bare label alone, while GetRRN needs a value after it and
            // gives null here.
            const string slip = "RRN:\nКартка: ****1234";
            Assert.True(slip.ContainRRN());
            Assert.Null(slip.GetRRN());
            // new string[6] is six nulls. The card number is left out because this slip has one.
            Assert.Equal(new string[6], new[] { slip.PaymentSystemName(), slip.BankId(), slip.PaymentTerminalId(), slip.ConfirmationCode(), slip.Commission(), "Чек 1".GetRRN() });

            string none = null;
            Assert.False(none.ContainRRN());
            Assert.Equal(new string[7], new[] { none.GetRRN(), none.PaymentSystemName(), none.BankId(), none.PaymentTerminalId(), none.CreditCardNUmber(), none.ConfirmationCode(), none.Commission() });
        }
    }
}
