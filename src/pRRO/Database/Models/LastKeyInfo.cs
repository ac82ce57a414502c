/*
 * Entity for the LastKeyInfo table, keyed by KeyId, that stores a key's file path and its
 * expiration date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pRRO.Database.Models
{
    [Table("LastKeyInfo")]
    public class LastKeyInfo
    {
        [Key]
        [Required]
        public string KeyId { get; set; }
        public string KeyPath { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
