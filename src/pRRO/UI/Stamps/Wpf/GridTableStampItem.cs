/*
 * Holds one row of the stamps grid: a stamp id, its incoming mark and at most one order in which
 * it was closed, with a row color derived from them.
 */
using pRRO.StampsModels;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.UI.Stamps.Wpf
{
    public class GridTableStampItem
    {
       public string Id { get; set; }
        public string SyrveOrderNumber { get; set; }
        public string FiscalCashregisterNumber { get; set; }
        public string Barcode { get; set; }
        public DateTime? WhenClosedInOrderDate { get; set; }
        public IncomingMark IncomingMark { get; set; }

        public DateTime? IncomingDate { get { return IncomingMark?.IncomingDate; } }
        public string InvoiceNumber { get { return IncomingMark?.InvoiceNumber; } }
        [NotMapped]
        public string ColorSet 
        {
            get
            {
                // The row is Red when there is no incoming mark, Green when there is one and a
                // close date, and White when there is an incoming mark but no close in an order.
                if(IncomingMark == null)
                {
                    return "Red";
                }
                if(IncomingMark != null)
                {
                    if(WhenClosedInOrderDate.HasValue)
                    {
                        return "Green";
                    }
                }
                return "White";
            }
        }
    }
}
