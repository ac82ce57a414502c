/*
 * EF entity for queued documents keyed by an int Id, with Xml, cheque number, an int Type, hash
 * and offline, order and cancel ids. QueueElement has a constructor that converts one of its rows.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Documents_queue
    {
        [Key]
        [Required]
        public int Id { get; set; }
        public string Xml { get; set; }
        public int Cheque_number { get; set; }
        public int Type { get; set; }
        public string Hash_sum { get; set; }
        public string OfflineId { get; set; }
        public string OrderId { get; set; }
        public string CancelId { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
