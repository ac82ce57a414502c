/*
 * Entity for the Queue table: a document waiting to be sent. It is built either from XML and a
 * PacketFormat or from a Documents_queue row.
 */
using DFS;
using Resto.Front.Api.pRRO;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;

namespace pRRO.Database.Models
{
    [Table("Queue")]
    public class QueueElement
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

        /// <summary>
        /// Entity Framework uses this constructor when loading rows, and the CreatedDate set here
        /// is then replaced by the stored value.
        /// </summary>
        protected QueueElement()
        {
            CreatedDate = DateTime.Now;
        }

        /// <summary>
        /// Only Xml, Type and CreatedDate are set here; Hash_sum, Document_number and the other ids
        /// keep their defaults, and CancelId stays empty.
        /// </summary>
        public QueueElement(string xml, PacketFormat type)
        {
            CreatedDate = DateTime.Now;
            Xml = xml;
            Type = type;
        }

        public QueueElement(Documents_queue oldElement)
        {
            Xml = oldElement.Xml;
            // Type is parsed from the XML rather than taken from the row's int Type, and Hash_sum
            // is recomputed from the XML's UTF-8 bytes. PreviousHashSum stays unset.
            Type = XMLCreator.getTypeFromXml(oldElement.Xml);
            CreatedDate = oldElement.CreatedDate;
            CancelId = oldElement.CancelId;
            Hash_sum = DFSconnector.getHash(Encoding.UTF8.GetBytes(oldElement.Xml));
            OfflineId = oldElement.OfflineId;
            OrderId = oldElement.OrderId;
            Document_number = oldElement.Cheque_number;
        }
    }
}
