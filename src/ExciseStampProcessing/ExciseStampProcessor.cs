using Newtonsoft.Json;
using pRRO.StampsModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StampText = Resto.Front.Api.pRRO.StringExtension;

namespace ExciseStampProcessing
{
	/// <summary>
	/// The stamps of an order live on its dishes: each one a separate word appended to the dish
	/// name (setting StampsInDishName) or to the dish comment. The stamps database records every
	/// stamp scanned into an order and every stamp closed by a sale cheque.
	/// </summary>
	public static class ExciseStampProcessor
	{
		private static readonly char[] separators = { ' ', ';' };

		/// <summary>
		/// Called before the cheque XML is built. The stamps of the order's dishes (the n-th dish of a
		/// product goes to the n-th sale of it, any further dishes to its last sale), and stamps found
		/// in a sale's own name or comment, go ';'-joined into the sale's CommodityMark, their
		/// barcodes known to the stamps database into CommodityCode; a sale name loses its stamps. A
		/// sale (not a refund) records the stamps as closed in the order with the fiscal number.
		/// Stamps database failures are logged and never stop the cheque.
		/// </summary>
		public static void ProccessExciseStumps(ChequeTask chequeTask, string fiscalNumber)
		{
			var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
			var found = chequeTask.Sales.ToDictionary(s => s, s => FindStamps(s.Name).Concat(FindStamps(s.Comment)).ToList());
			foreach (var dishes in (order?.Items ?? new IOrderItem[0]).Where(i => i.Product != null).GroupBy(i => i.Product.Id))
			{
				var sales = chequeTask.Sales.Where(s => s.ProductId == dishes.Key).ToList();
				int n = 0;
				if (sales.Count > 0)
					foreach (var dish in dishes) found[sales[Math.Min(n++, sales.Count - 1)]].AddRange(StampsOf(dish));
			}
			var all = new List<string>();
			foreach (var sale in chequeTask.Sales)
			{
				var marks = Split(sale.CommodityMark).Concat(found[sale]).Distinct().ToList();
				if (marks.Count == 0) continue;
				sale.Name = Strip(sale.Name);
				sale.CommodityMark = string.Join(";", marks);
				all.AddRange(marks);
			}
			if (all.Count == 0) return;
			try
			{
				var barcodes = Barcodes(all);
				foreach (var sale in chequeTask.Sales.Where(s => !string.IsNullOrEmpty(s.CommodityMark)))
				{
					var codes = Split(sale.CommodityMark).Where(barcodes.ContainsKey).Select(m => barcodes[m]).Distinct().ToList();
					if (codes.Count > 0) sale.CommodityCode = string.Join(";", codes);
				}
				if (!chequeTask.IsRefund)
					Save(db => db.OnStampsPayment(all.Distinct().ToList(), chequeTask.OrderId.ToString(), chequeTask.OrderNumber.ToString(), fiscalNumber));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Warn("Excise stamps of order " + chequeTask.OrderNumber + ": " + ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// The stamps of each dish as indented JSON of ExciseStampsEntry (dish name without stamps,
		/// barcodes known to the stamps database, stamps).
		/// </summary>
		public static string GetItemsExciseStampsDescriptionInOrder(IOrder order)
		{
			var dishes = order.Items.Where(i => StampsOf(i).Count > 0).ToList();
			if (dishes.Count == 0) return "У замовленні немає акцизних марок";
			var barcodes = Barcodes(dishes.SelectMany(StampsOf).ToList());
			var entries = dishes.Select(i => new ExciseStampsEntry
			{
				ItemName = Strip(i.Name),
				ExciseStamps = StampsOf(i),
				Barcodes = StampsOf(i).Where(barcodes.ContainsKey).Select(m => barcodes[m]).Distinct().ToList()
			});
			return JsonConvert.SerializeObject(entries, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
		}

		/// <summary>
		/// Attaches the stamp to the dish the cashier picks by appending it to the dish name.
		/// </summary>
		public static void OnStampScanAndAddInDishName(string stamp, IOrder order, IOperationService operation, IViewManager manager, bool? showPopup, bool? banStamp)
		{
			Attach(stamp, order, operation, manager, showPopup, banStamp, true);
		}

		/// <summary>
		/// Attaches the stamp to the dish the cashier picks by appending it to the dish comment.
		/// </summary>
		public static void OnStampScan(string stamp, IOrder order, IOperationService operation, IViewManager manager, bool? showPopup, bool? banStamp)
		{
			Attach(stamp, order, operation, manager, showPopup, banStamp, false);
		}

		/// <summary>
		/// Removes every stamp from the name and the comment of the dish the cashier picks.
		/// </summary>
		public static void ClearExciseStampsToItem(IOrder order, IOperationService operation, IViewManager manager)
		{
			var dish = Choose(manager, order.Items.Where(i => StampsOf(i).Count > 0).ToList(), "Оберіть страву, марки якої очистити", "У замовленні немає акцизних марок");
			if (dish != null) operation.ChangeOrderItem(order, dish, Strip(dish.Name), Strip(dish.Comment));
		}

		/// <summary>
		/// A stamp is repeated when a dish of this order already has it, a cheque closed it, or it was
		/// scanned into another order. A repeated stamp is refused when banStamp is true, otherwise
		/// announced when showPopup is true. The stamp is recorded as scanned into the order.
		/// </summary>
		private static void Attach(string stamp, IOrder order, IOperationService operation, IViewManager manager, bool? showPopup, bool? banStamp, bool inName)
		{
			string mark = StampText.FindExciseStamp(stamp);
			if (string.IsNullOrEmpty(mark)) return;
			string orderId = order.Id.ToString();
			bool repeated = order.Items.Any(i => StampsOf(i).Contains(mark))
				|| Read(db => db.ClosedInOrderMarks.Any(m => m.StampId == mark) || db.ScannedInOrderMarks.Any(m => m.StampId == mark && m.SyrveOrderId != orderId));
			if (repeated && banStamp == true)
			{
				manager.ShowOkPopup("Повторна марка", $"Марка {mark} вже використана, додати її не можна");
				return;
			}
			if (repeated && showPopup == true) manager.ShowOkPopup("Повторна марка", $"Марка {mark} вже використана");
			var dish = Choose(manager, order.Items.ToList(), "Оберіть страву для марки " + mark, "У замовленні немає страв");
			if (dish == null) return;
			if (inName) operation.ChangeOrderItem(order, dish, Append(dish.Name, mark), dish.Comment);
			else operation.ChangeOrderItem(order, dish, dish.Name, Append(dish.Comment, mark));
			Save(db => db.OnStampScannedInOrder(mark, orderId, order.Number.ToString()));
		}

		private static IOrderItem Choose(IViewManager manager, List<IOrderItem> dishes, string title, string none)
		{
			if (dishes.Count == 0)
			{
				manager.ShowOkPopup("Акцизні марки", none);
				return null;
			}
			int index = manager.ShowChooserPopup(title, dishes.Select(i => i.Name).ToList());
			return index >= 0 && index < dishes.Count ? dishes[index] : null;
		}

		private static List<string> StampsOf(IOrderItem dish) => FindStamps(dish.Name).Concat(FindStamps(dish.Comment)).Distinct().ToList();

		private static IEnumerable<string> Split(string text) => (text ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>A word is a stamp when the whole word is what FindExciseStamp finds in it.</summary>
		private static bool IsStamp(string word) => StampText.IsExciseStamp(word) && StampText.FindExciseStamp(word) == word;

		private static List<string> FindStamps(string text) => Split(text).Where(IsStamp).ToList();

		private static string Strip(string text) => FindStamps(text).Count == 0 ? text : string.Join(" ", Split(text).Where(w => !IsStamp(w)));

		private static string Append(string text, string mark) => string.IsNullOrWhiteSpace(text) ? mark : text.TrimEnd() + " " + mark;

		private static Dictionary<string, string> Barcodes(List<string> marks) =>
			Read(db => db.Stamps.Where(s => marks.Contains(s.Id) && s.Barcode != null && s.Barcode != "").ToDictionary(s => s.Id, s => s.Barcode));

		private static T Read<T>(Func<StampContext, T> query)
		{
			using (var db = new StampContext()) return query(db);
		}

		/// <summary>
		/// Runs off the caller's thread, so waiting cannot deadlock on the host's UI context.
		/// </summary>
		private static void Save(Func<StampContext, Task> job)
		{
			Task.Run(async () => { using (var db = new StampContext()) await job(db); }).Wait();
		}
	}
}
