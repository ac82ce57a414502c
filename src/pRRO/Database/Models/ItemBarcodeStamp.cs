/*
 * EF entity keyed by ItemId that links an item's Barcode and ExciseStump to its name, order, guest
 * and position. Amount and IndexInOrder are nullable, so a row may lack them.
 */
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class ItemBarcodeStamp
    {
        [Key]
        public string ItemId { get; set; }
        public string Barcode { get; set; }
        public string ExciseStump { get; set; }
        public string ItemName { get; set; }
        public string OrderId { get; set; }
        public decimal? Amount { get; set; }
        public string GuestId { get; set; }
        public int? IndexInOrder { get; set; }
    }
}
