/*
 * EF entity keyed by OperationId for a canceled cheque: its order and prepayments ids, Xml, cheque
 * number, Fiscal_id, a Queued flag and its creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Canceled_cheques
    {
        [Key]
        public string OperationId { get; set; }
        public string OrderId { get; set; }
        public string PrepaymentsId { get; set; }
        public string Xml { get; set; }
        public int Cheque_number { get; set; }
        public string Fiscal_id { get; set; }
        public bool Queued { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
