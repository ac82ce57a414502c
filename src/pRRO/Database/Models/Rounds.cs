/*
 * Entity for the Rounds table keyed by a string Id. It holds rounding-up and rounding-down
 * amounts, kept separately for sales and refunds, with their PaymentName and a ClearDateTime.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.Database.Models
{
    [Table("Rounds")]
    public class Rounds
    {
        [Key]
        public string Id { get; set; }

        public decimal RoundingUp { get; set; }

        public decimal RoundingDown { get; set; }

        public decimal RefundRoundingUp { get; set; }

        public decimal RefundRoundingDown { get; set; }

        public DateTime ClearDateTime { get; set; }

        public string PaymentName { get; set; }
    }
}
