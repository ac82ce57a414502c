/*
 * GetSumWithoutRound returns the constant 1 for any ChequeTask, including null, without reading
 * it.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;

namespace pRRO.Extensions
{
    internal class RoundingHelper
    {
        public static decimal GetSumWithoutRound(ChequeTask chequeTask)
        {
            return 1m;
        }
    }
}
