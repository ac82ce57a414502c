using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

// Card-slip data of a payment terminal (ChequeTask.TextAfterCheque or the CustomData of an external
// payment): one field a line, "key: value" (or "key=value"); keys are case-insensitive, spaces
// around key and value are ignored, and an absent field or an empty value gives null.
//   GetRRN             RRN | КОД ТРАНЗ. | Код транзакції
//   PaymentSystemName  Платіжна система | Payment system
//   BankId             Еквайр | Еквайер | Acquirer
//   PaymentTerminalId  Термінал | Ідентифікатор платіжного пристрою | Terminal | TID
//   CreditCardNUmber   Картка | ЕПЗ | Card | PAN
//   ConfirmationCode   Код авторизації | Auth code | Approval code
//   Commission         Комісія | Commission (the first number, e.g. "1,50 грн" gives 1.50 in the
//                      current culture's decimal separator)
namespace StringExtensions.PaymentTransaction
{
    public static class PaymentTransactionExtension
    {
        private static readonly string[] RrnKeys = { "RRN", "КОД ТРАНЗ.", "Код транзакції" };

        /// <summary>True when the text has an RRN line, even one with an empty value.</summary>
        public static bool ContainRRN(this string data) => Find(data, RrnKeys) != null;

        public static string GetRRN(this string data) => Value(data, RrnKeys);

        public static string PaymentSystemName(this string data) => Value(data, "Платіжна система", "Payment system");

        public static string BankId(this string data) => Value(data, "Еквайр", "Еквайер", "Acquirer");

        public static string PaymentTerminalId(this string data) => Value(data, "Термінал", "Ідентифікатор платіжного пристрою", "Terminal", "TID");

        public static string CreditCardNUmber(this string data) => Value(data, "Картка", "ЕПЗ", "Card", "PAN");

        public static string ConfirmationCode(this string data) => Value(data, "Код авторизації", "Auth code", "Approval code");

        public static string Commission(this string data)
        {
            string value = Value(data, "Комісія", "Commission");
            Match number = value == null ? Match.Empty : Regex.Match(value.Replace(" ", "").Replace("\u00A0", ""), @"-?\d+([.,]\d+)?");
            return number.Success
                ? Regex.Replace(number.Value, "[.,]", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                : null;
        }

        /// <summary>The value after the first key found (trimmed, possibly empty), or null.</summary>
        private static string Find(string data, string[] keys)
        {
            if (data == null)
                return null;
            foreach (string line in data.Split('\n'))
            {
                int sep = line.IndexOfAny(new[] { ':', '=' });
                if (sep > 0 && keys.Any(k => string.Equals(line.Substring(0, sep).Trim(), k, StringComparison.OrdinalIgnoreCase)))
                    return line.Substring(sep + 1).Trim();
            }
            return null;
        }

        private static string Value(string data, params string[] keys)
        {
            string value = Find(data, keys);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
