using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.ExceptionServices;

namespace ExciseStampProcessing
{
	public class ExciseStampDatabase
	{
		/// <summary>
		/// Held in memory only; each ExciseStampDatabase instance starts with an empty list of its
		/// own.
		/// </summary>
		private List<StampAccounting> stampAccountings = new List<StampAccounting>();
		public void WriteIncomingStamp (string stamp) { }
		public void WriteStampScan (string stamp, string orderId, int? orderNumber) { }
		public void WriteStampClose (string stamp, string orderId, int? orderNumber) { }
		public List<StampAccounting> GetStampAccountings (DateTime from, DateTime to) { return stampAccountings;}
	}
}
