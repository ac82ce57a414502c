/*
 * EF entity with two int timers, Lock_timer and Offline_timer, where Lock_timer serves as the key.
 */
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Offline_timers
    {
        [Key]
        public int Lock_timer
        {
            get; set;
        }

        public int Offline_timer
        {
            get; set;
        }
    }
}
