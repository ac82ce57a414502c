using System;

namespace SerializeModels.CommonBackup.Model
{
    /// <summary>
    /// Handshake of the documents backup (Synchronizer): the device's hello, the server's answer and
    /// the server's final message after the documents.
    /// </summary>
    public class ExchangeMessage
    {
        public string databaseId { get; set; }
        public string FN { get; set; }
        public int lastDocumentId { get; set; }
        public int revision { get; set; }
        public string revisionId { get; set; }
    }

    /// <summary>
    /// An archived fiscal document as sent to the backup server.
    /// </summary>
    public class Document
    {
        public int Id { get; set; }
        public string Xml { get; set; }
        public int documentNumber { get; set; }
        public string documentHashsum { get; set; }
        public DateTime createdDate { get; set; }
        public int documentType { get; set; }
        public string fiscalNumber { get; set; }
    }
}
