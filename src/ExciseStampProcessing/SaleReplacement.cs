/*
 * Holds sale-replacement settings read once, in the static constructor, from SaleOptions.json in
 * the plug-in config directory. If the settings are absent or unreadable, IsWorkNow returns false
 * and GetDefaultTax returns null. IsWorkNow is true only while the current time lies strictly
 * between StartTime and StopTime and DefaultTax is an integer string. ReplaceSales rewrites each
 * sale whose product has a non-empty ForeignName to that name and the given tax id, and strips its
 * marking data.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.IO;

namespace ExciseStampProcessing
{
	public class SaleReplacement
	{
		private static string pathToFileSaleReplacment = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "SaleOptions.json");
		private static SaleReplacement   _saleReplacement;
		public  string   StartTime { get; set; }
		public  string   StopTime  { get; set; }
		public  string   DefaultTax  { get; set; }

		static SaleReplacement ()
		{            
			if (_saleReplacement == null)
			{
				if (File.Exists(pathToFileSaleReplacment)==false)
				{
					_saleReplacement = null;
				}
				// A missing file makes ReadAllText throw, and invalid JSON makes deserialization
				// throw; either lands in the catch and leaves the settings null.
				try
				{
					_saleReplacement = JsonConvert.DeserializeObject<SaleReplacement>(File.ReadAllText(pathToFileSaleReplacment));
				}
				catch (Exception)
				{
					_saleReplacement = null;
				}
			}
		}

		public static bool IsWorkNow(string fn)
		{
			if (_saleReplacement == null) return false;
			if ( !DateTime.TryParse(_saleReplacement.StartTime, out DateTime startTime)  
			||   !DateTime.TryParse(_saleReplacement.StopTime ,  out DateTime stopTime)) return false;

			// The comparison is strict, so a now equal to StartTime or StopTime is outside the
			// window.
			if (startTime < DateTime.Now && DateTime.Now < stopTime) if (GetDefaultTax(fn) != null) return true;
			return false;
		}

		public static string GetDefaultTax(string fn)
		{
			// For example, DefaultTax "20" is returned as "20", while "abc" or an empty value
			// gives null.
			if (_saleReplacement == null
			|| string.IsNullOrEmpty(_saleReplacement.DefaultTax)
			|| int.TryParse(_saleReplacement.DefaultTax, out var result) == false) return null;
			return _saleReplacement.DefaultTax;
		}

		public static void ReplaceSales (ChequeTask chequeTask, string taxId)
		{
			foreach (var sale in chequeTask.Sales)
			{
				var product = PluginContext.Operations.GetProductById(sale.ProductId);
				// Sales whose product is not found or has no ForeignName are left unchanged.
				if (product != null && string.IsNullOrEmpty(product.ForeignName) == false)
				{
					sale.Name = product.ForeignName;
					sale.TaxId = taxId;
					sale.TaricCode = "";
					sale.CommodityMark = null;
					sale.UkraineChequeSaleData.MarkingCodes.Clear();
				}
			}
		}
	}
}
