/*
 * Contracts for excise stamp tracking: register incoming stamps, mark them scanned, list incoming
 * or scanned stamps over a date range and check one stamp. Small shapes carry a scan date, a stamp
 * id and an order link.
 */
using System;
using System.Collections.Generic;

namespace ExciseStampProcessing
{
    public interface IExciseStampAccounting
    {
        void AddIncomingStamp(string stamp);
        void StampScanned(string stamp);
        IEnumerable<string> IncomingStamps(DateTime from, DateTime to);
        IEnumerable<string> ScannedStamps(DateTime from, DateTime to);
        bool IsStampScanned(string stamp);

    }

    public interface StampEvent
    {
        DateTime ScanDate { get; set; }
    }

    public interface StampBaseEntity {
        string StampId { get; set; }
    }

    public interface StampRelations
    {
        string OrderId { get; set; }
        string OrderNumber { get; set; }
    }


}
