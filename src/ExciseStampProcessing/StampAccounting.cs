/*
 * Record of a registered stamp, keyed by its id, with the time it was written.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ExciseStampProcessing
{
	public class StampAccounting : StampBaseEntity, StampEvent
	{
		[Key]
		public String StampId { get; set; }
		public DateTime ScanDate { get; set; }
	}
}
