/*
 * Keeps incoming stamps and stamp scans in two in-memory lists, each stamped with the current
 * local time, and filters them by inclusive time ranges. Incoming stamps are unique by id, while
 * scans may repeat.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Runtime.ExceptionServices;

namespace ExciseStampProcessing
{
	public class ExciseStampDatabase
	{
		private List<StampAccounting> stampAccountings = new List<StampAccounting>();
		private List<StampInOrder> stampScans = new List<StampInOrder>();
		/// <summary>
		/// A stamp id already present is ignored, so the first registration time is kept.
		/// </summary>
		public void WriteIncomingStamp (string stamp) { if (!stampAccountings.Any(x => x.StampId == stamp)) stampAccountings.Add(new StampAccounting { StampId = stamp, ScanDate = DateTime.Now }); }
		/// <summary>
		/// The same stamp may be added again on every scan. An order number of 42 is stored as
		/// "42", and a null number stays null.
		/// </summary>
		public void WriteStampScan (string stamp, string orderId, int? orderNumber) { stampScans.Add(new StampInOrder { StampId = stamp, ScanDate = DateTime.Now, OrderId = orderId, OrderNumber = orderNumber?.ToString() }); }
		public void WriteStampClose (string stamp, string orderId, int? orderNumber) { }
		/// <summary>
		/// Both bounds are inclusive: a record at exactly 'to' is returned.
		/// </summary>
		public List<StampAccounting> GetStampAccountings (DateTime from, DateTime to) { return stampAccountings.Where(x => x.ScanDate >= from && x.ScanDate <= to).ToList();}
		public List<StampInOrder> GetStampScans (DateTime from, DateTime to) { return stampScans.Where(x => x.ScanDate >= from && x.ScanDate <= to).ToList(); }
		public bool IsStampScanned (string stamp) { return stampScans.Any(x => x.StampId == stamp); }
	}
}
