/*
 * Entity for the SendedDocuments table that archives a QueueElement, optionally with the id
 * returned by the tax server. The second constructor chains to the first and adds only IdFromTax.
 */
using DFS;
using Resto.Front.Api.pRRO;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;

namespace pRRO.Database.Models
{
    [Table("SendedDocuments")]
    public class ArchivedQueueElement
    {
        [Key]
        [Required]
        public int Id { get; set; }
        public string Xml { get; set; }
        public string CancelId { get; set; } = "";
        public int Document_number { get; set; }
        public PacketFormat Type { get; set; }
        public string Hash_sum { get; set; }
        public string PreviousHashSum { get; set; }
        public string OfflineId { get; set; }
        public string OrderId { get; set; }
        public DateTime CreatedDate { get; set; }
        public string IdFromTax { get; set; }
        /// <summary>
        /// Parameterless constructor for Entity Framework to materialize rows; it is protected, so
        /// code must build archives from a QueueElement.
        /// </summary>
        protected ArchivedQueueElement() { }

        public ArchivedQueueElement(QueueElement queueElement)
        {
            Xml = queueElement.Xml;
            CancelId = queueElement.CancelId;
            Document_number = queueElement.Document_number;
            // This is the time of archiving, not the queue element's own CreatedDate.
            CreatedDate = DateTime.Now;
            // The hash is recomputed from the UTF-8 bytes of Xml rather than copied from
            // queueElement.Hash_sum, so Xml must be non-null because GetBytes throws on null.
            Hash_sum = DFSconnector.getHash(Encoding.UTF8.GetBytes(queueElement.Xml));
            PreviousHashSum = queueElement.PreviousHashSum;
            OfflineId = queueElement.OfflineId;
            OrderId = queueElement.OrderId;
            Type = queueElement.Type;
        }

        public ArchivedQueueElement(QueueElement queueElement, string idFromServertax):this(queueElement)
        {
            IdFromTax = idFromServertax;
        }
    }
}
