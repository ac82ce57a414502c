/*
 * Entity for the PrroInfo table, keyed by the required FN column. It holds the certificate expiry,
 * the general cheque counter, the first start, last document and last cheque dates, whether
 * offline mode is active and since when, a CriticalError flag, the MAC saved before going offline
 * and an IgnoreOfflineTime switch.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.Database.Models
{
    [Table("PrroInfo")]
    public class PrroInfo
    {
        [Required]
        [Key]
        public string FN { get; set; }

        public string TN { get; set; }

        public string ID { get; set; }

        public string KeyInfo { get; set; }

        public DateTime CertExpDate { get; set; }

        [DefaultValue(1)]
        public int DI { get; set; }

        public int GeneralChequeNumber { get; set; }
        public DateTime FirstStartDate { get; set; }
        public DateTime LastDocumentDate { get; set; }
        public DateTime LastChequeDate { get; set; }
        public bool OfflineIsActive { get; set; }
        public DateTime OfflineEnabledDate { get; set; }
        public bool CriticalError { get; set; }
        public string LastMacBeforeOffline { get; set; }
        public bool IgnoreOfflineTime { get; set; }
    }
}
