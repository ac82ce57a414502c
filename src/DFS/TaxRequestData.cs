using System.Xml;

namespace DFS
{
    /// <summary>
    /// Packet types. Document types equal the document's C@T code (the Z report, which has no C,
    /// is 777); the aliases name the same packets as the queue logic sees them. The offline-ids
    /// request is also OfflineZRep, so that it never takes an offline id itself. fmtInfoRequest and
    /// fmtOutOfflineIdRetailRQ are commands (the signed fiscal number), not documents.
    /// </summary>
    public enum PacketFormat
    {
        fmtCheckDoc = 0,
        fmtPayInDoc = 2,
        fmtPayOutDoc = 7,
        fmtOpenShiftDoc = 108,
        OfflineBegin = 109,
        GoingOffline = OfflineBegin,
        fmtStartShiftOfflineRetailRQ = 110,
        ToOffline = fmtStartShiftOfflineRetailRQ,
        Ping = 111,
        fmtOfflineIdRetailRQ = 112,
        OfflineZRep = fmtOfflineIdRetailRQ,
        fmtZReportDoc = 777,
        Z = fmtZReportDoc,
        fmtInfoRequest = 1001,
        fmtOutOfflineIdRetailRQ = 1002
    }

    public class TaxRequestData
    {
        public string FN;
        public PacketFormat format;
        public byte[] signedData;
        public string date;
        public string id_offline;
        public string xml;
        public int documentNumber;
        public string cancelId;

        public TaxRequestData(string FN, PacketFormat format)
        {
            this.FN = FN;
            this.format = format;
        }

        public TaxRequestData(string FN, PacketFormat format, byte[] signedData) : this(FN, format)
            => this.signedData = signedData;

        public TaxRequestData(string FN, PacketFormat format, byte[] signedData, string date, string offlineId)
            : this(FN, format, signedData)
        {
            this.date = date;
            id_offline = offlineId;
        }

        public TaxRequestData(string FN, PacketFormat format, byte[] signedData, string date, string offlineId,
            string xml, int documentNumber, string cancelId) : this(FN, format, signedData, date, offlineId)
        {
            this.xml = xml;
            this.documentNumber = documentNumber;
            this.cancelId = cancelId;
        }

        /// <summary>The text of the document's MAC element (the previous hash), empty if there is none.</summary>
        public string MAC
        {
            get
            {
                if (string.IsNullOrEmpty(xml))
                {
                    return "";
                }
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.GetElementsByTagName("MAC").Item(0)?.InnerText ?? "";
            }
        }
    }

    public class TaxResponse
    {
        /// <summary>The fiscal id the server gave the document (for commands and pings, its last one).</summary>
        public string id;
        /// <summary>The server's signed answer: a ticket, the offline ids (RS), the last document or the device info.</summary>
        public byte[] signData;
        public string errorMessage;
        public RroInfoResponse RroInfo;
    }

    public class RroInfoResponse
    {
        public bool Online { get; set; }
        public bool OpenShift { get; set; }
        public string StatusRro { get; set; }
        /// <summary>Key id of the last document's signer.</summary>
        public string LastSigner { get; set; }
    }
}
