/*
 * Adds an order-screen button that offers a chooser with three actions: list the stamps in the
 * order, type a stamp by hand, or clear the stamps for a dish. A typed stamp is validated first
 * and then handed to ExciseStampProcessor. The StampsInDishName setting decides which handler it
 * goes to, and the repeat-warning and repeat-ban settings are passed along.
 */
using pRRO.GlobalConfig;
using pRRO.StampsModels;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using ExciseStampProcessing;

namespace pRRO
{
	public class ExciseStampsInOrderButton : IOrderScreenButton
	{
		public Action<(Resto.Front.Api.Data.Orders.IOrder order, IOperationService operationService, IViewManager manager)> ButtonCallback
		{
			get => (x) =>
			{

				// The returned index follows the list order: 0 lists stamps, 1 is manual entry and
				// 2 clears.
				var choice = x.manager.ShowChooserPopup("Вибір", new List<String>(new string[] { "Марки у замовленні", "Ввести акцизну марку вручну", "Очистити марки для страви" }));
				switch (choice)
				{
					// An index of -1, or any index not handled below, closes without action.
					case -1:
					default: return;
					case 0:
						String description = ExciseStampProcessor.GetItemsExciseStampsDescriptionInOrder(x.order);
						x.manager.ShowClosePopup(title: "Акцизні марки у замовленні", message: description);
						break;
					case 1:
						String txt = x.manager.ShowKeyboard(headerText: "Введіть акцизну марку", defaultText: "", maskedInput: false);
						// A null keyboard result ends the action with nothing recorded.
						if (txt == null) return;
						// Uses the plug-in's IsExciseStamp (Resto.Front.Api.pRRO), not the ExciseStampProcessing extension.
						if (Resto.Front.Api.pRRO.StringExtension.IsExciseStamp(txt) == false)
						{
							x.manager.ShowClosePopup(title: "Увага", message: "Це не акцизна марка, не можливо додати");
						}
						else if (ConfigHandler.GetSettings().StampsInDishName)
						{
							// Settings are read again for each flag, so every flag comes from a
							// fresh GetSettings call.
							ExciseStampProcessor.OnStampScanAndAddInDishName(stamp: txt, order: x.order, operation: x.operationService, manager: x.manager, showPopup: ConfigHandler.GetSettings().StampRepeatWarning, banStamp: ConfigHandler.GetSettings().StampRepeatBan);
						}
						else
						{
							ExciseStampProcessor.OnStampScan(stamp: txt, order: x.order, operation: x.operationService, manager: x.manager, showPopup: ConfigHandler.GetSettings().StampRepeatWarning, banStamp: ConfigHandler.GetSettings().StampRepeatBan);
						}
						break;
					case 2:
						// Clearing is left entirely to ExciseStampProcessor, which receives the
						// view manager for any prompts.
						ExciseStampProcessor.ClearExciseStampsToItem(x.order, x.operationService, x.manager);
						break;
				}
			};
		}
		public string ButtonName { get => "Акцизні марки пРРО"; }
	}
}
