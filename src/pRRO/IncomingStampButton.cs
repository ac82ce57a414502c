/*
 * Adds a plug-ins menu button that registers a scanned or typed bottle stamp as received. Text
 * that is not an excise stamp is only logged. An unknown stamp is created together with its
 * incoming record. A known stamp that already has one gets a popup with the earlier date, and any
 * other known stamp is passed to OnStampScannedInDocument as an invoice scan.
 */
using Resto.Front.Api;
using System;
using Resto.Front.Api.pRRO;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.View;
using pRRO.StampsModels;
using System.Data.Entity;
using System.Linq;

namespace pRRO
{
	public class IncomingStampButton : IPluginMenuButton
	{
		public string ButtonName
		{
			get => "Вхідна акцизна марка";
		}
		public Action<(IViewManager viewManager, IReceiptPrinter print)> ButtonCallback
		{
			get => (x) =>
			{
				var inputResult =  x.viewManager.ShowExtendedKeyboardDialog("Проскануйте марку на пляшці приходу");
				if(inputResult == null) return;
				// A barcode result supplies its Barcode, and any other result is read as typed
				// text.
				String stamp = inputResult is BarcodeInputDialogResult ? ((BarcodeInputDialogResult)inputResult).Barcode : ((StringInputDialogResult)inputResult).Result;
				Logger.GetLogger().Info("Проскановано вхідну марку");
				if (stamp.IsExciseStamp())
				{
					using (var db = new StampContext())
					{
						// Stamp id is the key, so this reveals an earlier registration; the incoming
						// record is not virtual and loads only with Include.
						Stamp entry = db.Stamps.Include(s => s.IncomingMark).FirstOrDefault(s => s.Id == stamp);
						if (entry == null)
						{
							db.Stamps.Add(new Stamp
							{
								Id = stamp,
								IncomingMark = new IncomingMark
								{
									StampId = stamp,
									IncomingDate = DateTime.Now
								}
							});
							// The stamp and its incoming record are saved together in one
							// SaveChanges.
							db.SaveChanges();
						}
						else
						{
							if (entry.IncomingMark != null)
							{
								x.viewManager.ShowOkPopup("Марка існує", $"Марка {stamp} уже була на приході {entry.IncomingMark.IncomingDate}");
								return;
							}
							// Wait blocks the button callback until the document write finishes.
							db.OnStampScannedInDocument(entry.Id, DocumentType.Invoice, null).Wait();
						}
					}
				}
				else
				{
					// Rejected input shows nothing to the user, only a log line.
					Logger.GetLogger().Info(stamp + " is not excise stamp");
				}
			};
		}
	}
}
