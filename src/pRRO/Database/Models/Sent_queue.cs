/*
 * EF entity for a sent document keyed by an int Id: its Xml, cheque number, int Type, hash,
 * FiscalId, CancelId and SendDate.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Sent_queue
    {
        [Key]
        [Required]
        public int Id { get; set; }
        public string Xml { get; set; }
        public int Cheque_number { get; set; }
        public int Type { get; set; }
        public string Hash_sum { get; set; }
        public string FiscalId { get; set; }
        public string CancelId { get; set; }
        public DateTime SendDate { get; set; }
    }
}
