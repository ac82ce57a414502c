/*
 * Carries the outcome of one tax-server request, including whether a second request is needed and
 * which packet format it should use.
 */
using DFS;
using EDS;
using System;

namespace Resto.Front.Api.pRRO
{
    public class RequestTaxResult
    {
        public RequestTaxResult() { }
        /// <summary>
        /// Only success and criticality are copied from the signing result; every other field keeps
        /// its default until the caller fills it.
        /// </summary>
        public RequestTaxResult(SignResult signResult)
        {
            isSucces = signResult.IsSucces;
            isCritical = signResult.IsCritical;
        }
        public bool isSucces;
        public bool needSecondRequest;
        public ResultTaxType resultType;
        public bool isCritical;
        public string responseId;
        public TaxResponse taxResponse;
        public Exception operationException;
        public PacketFormat nextNeededPacketFormat = (PacketFormat)(-1);
    }
}
