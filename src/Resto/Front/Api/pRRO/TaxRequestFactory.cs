/*
 * Builds TaxRequestData objects and stamps the fiscal number given at construction onto every
 * request it creates.
 */
using DFS;
using System;
using pRRO.Database.Models;

namespace Resto.Front.Api.pRRO
{
    public class TaxRequestFactory
    {
        string FN;

        public TaxRequestFactory(string fiscalNum) => FN = fiscalNum;


        public TaxRequestData CreateTaxRequest(PacketFormat packetFormat) => new TaxRequestData(FN, packetFormat);
        public TaxRequestData CreateTaxRequest(PacketFormat packetFormat, byte[] signedData) => new TaxRequestData(FN, packetFormat, signedData);

        /// <summary>
        /// The packet type comes from element.Type. Offline id, XML, document number and cancel id
        /// come from the queued element, and a null offline id or cancel id is sent as an empty
        /// string.
        /// </summary>
        public TaxRequestData CreateTaxRequest(PacketFormat packetFormat, byte[] signedData, string date, QueueElement element)
        {
            return new TaxRequestData(FN, element.Type, signedData, date, element.OfflineId ?? "", element.Xml, element.Document_number, element.CancelId ?? "");
        }

        public TaxRequestData CreateTaxPingRequest(byte[] signedData, string date) => new TaxRequestData(FN, PacketFormat.Ping, signedData, date, "");
    }
}
