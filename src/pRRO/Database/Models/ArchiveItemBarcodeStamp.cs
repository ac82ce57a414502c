/*
 * EF entity keyed by ItemId that keeps an item's Barcode and ExciseStump together with a
 * CreateDate held as a string.
 */
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class ArchiveItemBarcodeStamp
    {
        [Key]
        public string ItemId { get; set; }
        public string Barcode { get; set; }
        public string ExciseStump { get; set; }
        public string CreateDate { get; set; }
    }
}
