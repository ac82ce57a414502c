/*
 * Stamp scan record that adds the order id and order number as strings.
 */
using System;
namespace ExciseStampProcessing
{
	public class StampInOrder : StampAccounting, StampRelations
	{
		public String OrderId { get; set; }
		public String OrderNumber { get; set; }
	}
}
