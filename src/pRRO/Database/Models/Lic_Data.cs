/*
 * EF entity keyed by a string Id that holds a Cert and its Signature, with creation and exchange
 * dates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Lic_Data
    {
        [Key]
        public string Id { get; set; }
        public string Cert { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ExchangeDate { get; set; }
        public string Signature { get; set; }
    }
}
