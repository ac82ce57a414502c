/*
 * EF entity that stores an issued offline Id, its key, together with its Issue_date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Offline_Ids
    {
        [Key]        
        public string Id { get; set; }
        public DateTime Issue_date { get; set; }
    }
}
