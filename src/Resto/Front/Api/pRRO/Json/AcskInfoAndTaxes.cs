using System;
using System.Collections.Generic;

namespace Resto.Front.Api.pRRO.Json
{
    /// <summary>
    /// Settings for one certification authority as read from JSON; property names are kept in
    /// lowercase to match the JSON keys.
    /// </summary>
    class ACSK_Info
    {
        /// <summary>
        /// ЦСК
        /// </summary>
        public IList<string> issuerCNs { get; set; }

        /// <summary>
        /// Адреса CSK Директории.
        /// </summary>
        public string address { get; set; }

        /// <summary>
        /// Адрес сервера OCSP.
        /// </summary>
        public string ocspAccessPointAddress { get; set; }

        /// <summary>
        /// Порт сервера OCSP.
        /// </summary>
        public string ocspAccessPointPort { get; set; }

        /// <summary>
        /// Адрес сервера CSK CMP-RA.
        /// </summary>
        public string cmpAddress { get; set; }

        /// <summary>
        /// Адрес сервера TSP.
        /// </summary>
        public string tspAddress { get; set; }

        /// <summary>
        /// Порт сервера TSP.
        /// </summary>
        public string tspAddressPort { get; set; }

        /// <summary>
        /// Прямое обращение.
        /// </summary>
        public bool directAccess { get; set; }
    }

    /// <summary>
    /// One tax entry from JSON; taxLetter is the letter printed next to amounts on the receipt.
    /// </summary>
    public class Taxes
    {
        public string taxName { get; set; }

        public string taxId { get; set; }

        public string taxLetter { get; set; }

        public bool isIncluded { get; set; }

        public string taxAlgorithm { get; set; }

        public decimal basicTax { get; set; }

        public decimal additionalFee { get; set; }

        /// <summary>
        /// Nullable, so an entry without a date still deserializes.
        /// </summary>
        public DateTime? createdDate { get; set; }
    }
}
