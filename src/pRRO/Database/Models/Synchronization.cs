/*
 * Entity for the Synchronization table, one row per SyncType key, recording the revision number
 * and id, last document number, last exchange time and DatabaseId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.Database.Models
{
    [Table("Synchronization")]
    public class Synchronization
    {
        [Key]
        [Required]
        public string SyncType { get; set; }
        public int Revision { get; set; }
        public string RevisionId { get; set; }
        public int LastDocumentNumber { get; set; }
        public DateTime LastExchange { get; set; }
        public string DatabaseId { get; set; }
    }
}
