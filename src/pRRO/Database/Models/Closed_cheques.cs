/*
 * EF entity keyed by OperationId for a closed cheque. It holds the same fields as Canceled_cheques
 * plus an IsCanceled flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Closed_cheques
    {
        [Key]
        public string OperationId { get; set; }
        public string OrderId { get; set; }
        public string PrepaymentsId { get; set; }
        public string Xml { get; set; }
        public int Cheque_number { get; set; }
        public string Fiscal_id { get; set; }
        public bool Queued { get; set; }
        public bool IsCanceled { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
