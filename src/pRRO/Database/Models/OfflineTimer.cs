/*
 * Entity for the OfflineTimer table keyed by an int Id. It holds two monthly counters, the last
 * offline and online start times, an OfflineCount and the date that count was reset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.Database.Models
{
    [Table("OfflineTimer")]
    public class OfflineTimer
    {
        [Key]
        [Required]
        public int Id { get; set; }

        public int MonthlyToOfflineTimer { get; set; }
        public int MonthlyToOfflineSendTimer { get; set; }
        public DateTime LastOfflineStart { get; set; }
        public DateTime LastOnlineStart { get; set; }
        public int OfflineCount { get; set; }
        public DateTime ResetCounterDate { get; set; }
    }
}
