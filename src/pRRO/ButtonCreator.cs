/*
 * Logs a button's name and then registers its callback with PluginContext.Operations, either in
 * the plug-ins menu or on the order edit screen. It returns the handle that the API gives back.
 */
using Resto.Front.Api;
using Resto.Front.Api.pRRO;
using System;

namespace pRRO
{
	public static class ButtonCreator
	{
		public static IDisposable CreateButtonInMenu(IPluginMenuButton button)
		{
			Logger
				.GetLogger()
				.Info("Create plugin menu button: " + button.ButtonName);

			return PluginContext
				  .Operations
				  .AddButtonToPluginsMenu(button.ButtonName, button.ButtonCallback);
		}
		public static IDisposable CreateButtonInOrderEditScreen(IOrderScreenButton button)
		{
			Logger
				.GetLogger()
				.Info("Create order edit screen button: " + button.ButtonName);

			return PluginContext
				   .Operations
				   .AddButtonToOrderEditScreen(button.ButtonName, button.ButtonCallback);				   
		}

	}
}
