/*
 * Moves payment transaction data between an order's external payment and a cheque's
 * TextAfterCheque, and logs whatever it reads.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.pRRO;
using System.Linq;

namespace pRRO.Helpers
{
    internal static class TransactionDataHelper
    {
        /// <summary>
        /// Returns null if the task is null or the order is not found. It also returns null if the
        /// first payment carrying AdditionalData is not ExternalPaymentItemAdditionalData; later
        /// payments are not checked.
        /// </summary>
        public static string GetTransactionDataFromPayment(ChequeTask chequeTask, ChequePayment chequePayment = null)
        {
            if (chequeTask is null)
            {
                return null;
            }
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            if (order is null)
            {
                return null;
            }
            var data = order.Payments.FirstOrDefault(p => p != null && p.AdditionalData != null)?.AdditionalData;
            if (data is ExternalPaymentItemAdditionalData)
            {
                var transactionData = (data as ExternalPaymentItemAdditionalData).CustomData;
                Logger.GetLogger().Info("Дані транзакції у платежі: " + transactionData);
                return transactionData;
            }
            return null;
        }

        /// <summary>
        /// Overwrites any existing TextAfterCheque, and chequeTask must not be null.
        /// </summary>
        public static void SetTransactionDataToAfterChequeText(ref ChequeTask chequeTask, string transactionData)
        {
            chequeTask.TextAfterCheque = transactionData;
        }

        /// <summary>
        /// Returns TextAfterCheque unchanged, which may be null or empty, after logging it.
        /// </summary>
        public static string GetTransactionDataFromAfterChequeText(ChequeTask chequeTask)
        {
            if (chequeTask is null)
            {
                return null;
            }
            var transactionData = chequeTask.TextAfterCheque;
            Logger.GetLogger().Info("Дані транзакції у замовленні: " + transactionData);

            return transactionData;
        }
    }
}
