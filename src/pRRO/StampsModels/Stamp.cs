/*
 * EF entity for an excise stamp keyed by its mark string. It has an optional single IncomingMark
 * and lists of the marks from orders in which it was scanned or closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.StampsModels
{
    public class Stamp
    {
        [Key]
        public string Id { get; set; }
        public IncomingMark IncomingMark { get; set; }
        /// <summary>
        /// Not stored in the database, and null when the stamp has no IncomingMark.
        /// </summary>
        [NotMapped]
        public Nullable<DateTime> FirstIncomeDate
        {
            get => IncomingMark?.IncomingDate;
        }
        public string Barcode { get; set; }
        public List<ScannedInOrderMark> ScannedInOrderMarks { get; set; }
        public List<ClosedInOrderMark> ClosedInOrderMarks { get; set; }
    }
}
