/*
 * Acts as a thin front over one in-memory ExciseStampDatabase owned by each instance. Incoming
 * stamps and scans are written through to it, and queries return only stamp ids within an
 * inclusive date range.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExciseStampProcessing
{
	public class ExciseStampAccounting : IExciseStampAccounting
	{
		private ExciseStampDatabase exciseStampDatabase = new ExciseStampDatabase();

		public ExciseStampAccounting ()
		{
		}

		public void AddIncomingStamp(string stamp)
		{
			exciseStampDatabase.WriteIncomingStamp(stamp);
		}

		public IEnumerable<string> IncomingStamps(System.DateTime from, System.DateTime to)
		{
			return exciseStampDatabase
				.GetStampAccountings(from, to)
				.Select(x => x.StampId);
		}

		public void StampScanned(string stamp)
		{
			// Scans made here carry no order id or order number.
			exciseStampDatabase.WriteStampScan(stamp, null, null);
		}

		public IEnumerable<string> ScannedStamps(System.DateTime from, System.DateTime to)
		{
			return exciseStampDatabase
				.GetStampScans(from, to)
				.Select(x => x.StampId);
		}

		public bool IsStampScanned(string stamp)
		{
			return exciseStampDatabase.IsStampScanned(stamp);
		}
	}
}
