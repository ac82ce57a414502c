using pRRO.GlobalConfig;
using pRRO.StampsModels;
using pRRO.UI;
using pRRO.UI.Stamps;
using pRRO.UI.Stamps.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.pRRO;
using Resto.Front.Api.UI;
using System;
using System.Data.Entity;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;


namespace pRRO
{
	public class StampsListButton : IPluginMenuButton
	{
		private static StampsUserControl stampsControl;
		private static ScaningMarkUserControl scaningMarkControl;
		public string ButtonName { get => "Список акцизних марок"; }
		private static Window window { get; set; } = null;
		private static Thread thread;
		public Action<(IViewManager viewManager, IReceiptPrinter print)> ButtonCallback
		{
			get => (x) =>
			{				
				// Only one list window at a time; pressing the button while its thread runs does
				// nothing.
				if (thread != null && thread.IsAlive) return;
				else
				{
					// WPF windows need an STA thread with its own dispatcher. ShowDialog in Entry
					// keeps this thread alive until the window closes.
					thread = 	new Thread(()=> Entry());
					thread.SetApartmentState(ApartmentState.STA);
					thread.Start();
					return;
				}
			};
		}

		private void Entry()
		{
			window = new Window();
			window.SizeToContent = SizeToContent.WidthAndHeight;
			window.ResizeMode = ResizeMode.NoResize;
			stampsControl = new StampsUserControl(CloseWindow, ChangeUserControl, PrintTemplateCreator.PrintStampsReportByDays);
			scaningMarkControl = null;
			window.Content = stampsControl;
			window.Title = "Test";
			window.WindowStyle = WindowStyle.None;
			window.Effect = new DropShadowEffect
			{
				BlurRadius = 50,
				Direction = -90,
				ShadowDepth = 2,
				Color = System.Windows.Media.Colors.Black,
				RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
			};
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			window.Topmost = true;
			window.ShowDialog();
		}

		private static void CloseWindow()
		{
			// Closing runs on the window's own thread. Shutting down its dispatcher lets that
			// thread end, which allows a new one to open.
			window.Dispatcher.Invoke(() =>
			{
				window.Close();
				window.Dispatcher.InvokeShutdown();
				window = null;
				return;
			});
		}

		private static void ChangeUserControl()
		{
			// Toggles between the list and invoice input views; the input control is created once
			// per window, on its thread, and then reused.
			if(window == null) throw new InvalidOperationException("Window is not open.");
			if (window.Content.GetType() == typeof(StampsUserControl))
			{
				if(scaningMarkControl == null) scaningMarkControl = new ScaningMarkUserControl(ChangeUserControl);
				window.Content = scaningMarkControl;
			}
			else if (window.Content.GetType() == typeof(ScaningMarkUserControl))
			{
				window.Content = stampsControl;
			}
		}
	}
}
