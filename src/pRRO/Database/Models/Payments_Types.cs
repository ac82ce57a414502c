/*
 * EF entity keyed by payment Name, with its Form code and its SumIn and SumOut totals.
 */
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Payments_Types
    {
        [Key]

        public string Name { get; set; }

        public int Form { get; set; }

        public decimal SumIn { get; set; }

        public decimal SumOut { get; set; }
    }
}
