// The stand-in host: installs itself into PluginContext and records what the plug-in asks of the POS.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace StubHost
{
    public sealed class Host : IOperationService, IIntegrationService, ILicensingService
    {
        /// <summary>Creates a host and makes it the one PluginContext answers with.</summary>
        public static Host Install(string configsDirectory, string applicationVersion = "8.5.0.0")
        {
            var host = new Host { ConfigsDirectory = configsDirectory, ApplicationVersion = applicationVersion };
            PluginContext.Log = host.Log;
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Licensing = host;
            return host;
        }

        public HostLog Log { get; } = new HostLog();
        public string ConfigsDirectory { get; set; }
        public string ApplicationVersion { get; set; }

        /// <summary>Characters per printed line.</summary>
        public int PrintWidth { get; set; } = 44;
        /// <summary>Every printed document as text, lines joined by '\n'.</summary>
        public List<string> Printed { get; } = new List<string>();
        /// <summary>Null means no report printer: printing to it fails.</summary>
        public StubPrinter ReportPrinter { get; set; } = new StubPrinter("report");
        /// <summary>Null means no bill printer (TryGetBillPrinter returns null).</summary>
        public StubPrinter BillPrinter { get; set; } = new StubPrinter("bill");

        public Dictionary<Guid, IProduct> Products { get; set; } = new Dictionary<Guid, IProduct>();
        public Dictionary<Guid, IOrder> Orders { get; set; } = new Dictionary<Guid, IOrder>();
        public StubRestaurant Restaurant { get; } = new StubRestaurant();
        public List<(string Message, string Source)> Notifications { get; } = new List<(string, string)>();
        public List<HostButton<(IViewManager, IReceiptPrinter)>> MenuButtons { get; } = new List<HostButton<(IViewManager, IReceiptPrinter)>>();
        public List<HostButton<(IOrder, IOperationService, IViewManager)>> OrderButtons { get; } = new List<HostButton<(IOrder, IOperationService, IViewManager)>>();
        public List<ICashRegisterFactory> CashRegisterFactories { get; } = new List<ICashRegisterFactory>();

        /// <summary>The document as the host prints it: plain text, lines joined by '\n'.</summary>
        public static string Render(Document document, int width = 44) => PrintRenderer.Render(document.Markup, width);

        public void PressMenuButton(string caption, IViewManager viewManager) =>
            Find(MenuButtons, caption).Callback((viewManager, new StubReceiptPrinter()));

        public void PressOrderButton(string caption, IOrder order, IViewManager viewManager) =>
            Find(OrderButtons, caption).Callback((order, this, viewManager));

        /// <summary>
        /// Only a null printer or document is checked; the printer's identity is otherwise ignored,
        /// and every document is rendered into Printed as text rather than sent to a device.
        /// </summary>
        public bool Print(IPrinterRef printer, Document document, bool throwOnError)
        {
            if (printer == null || document == null)
            {
                if (throwOnError) throw new InvalidOperationException("Принтер недоступний");
                return false;
            }
            var text = Render(document, PrintWidth);
            lock (Printed) Printed.Add(text);
            return true;
        }

        public IPrinterRef GetReportPrinter() => ReportPrinter;
        /// <summary>
        /// The section and useDefault arguments are ignored: every call gives the same BillPrinter,
        /// or null when it is unset.
        /// </summary>
        public IPrinterRef TryGetBillPrinter(IRestaurantSection section, bool useDefault) => BillPrinter;
        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var o) ? o : null;
        /// <summary>
        /// Only dishes of a StubOrder can be changed; any other IOrder, or an item whose Id is not
        /// in the order, throws InvalidOperationException.
        /// </summary>
        public void ChangeOrderItem(IOrder order, IOrderItem item, string name, string comment)
        {
            var dish = (order as StubOrder)?.Items.FirstOrDefault(i => i.Id == item?.Id)
                ?? throw new InvalidOperationException("No such dish in the order");
            dish.Name = name;
            dish.Comment = comment;
        }

        public IProduct TryGetProductById(Guid productId) => Products.TryGetValue(productId, out var p) ? p : null;
        public IProduct GetProductById(Guid productId) =>
            TryGetProductById(productId) ?? throw new KeyNotFoundException("Product " + productId + " not found");
        public IRestaurant GetHostRestaurant() => Restaurant;

        public void AddNotificationMessage(string message, string source)
        {
            lock (Notifications) Notifications.Add((message, source));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            Keep(MenuButtons, new HostButton<(IViewManager, IReceiptPrinter)>(caption, callback));

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            Keep(OrderButtons, new HostButton<(IOrder, IOperationService, IViewManager)>(caption, callback));

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) => Keep(CashRegisterFactories, factory);

        public string GetConfigsDirectoryPath() => ConfigsDirectory;
        public string GetApplicationVersion() => ApplicationVersion;

        /// <summary>
        /// Never grants a slot: every call throws InsufficientLicenseException, whatever the module
        /// or slot id.
        /// </summary>
        public IDisposable AcquireSlot(int moduleId, Guid slotId) =>
            throw new InsufficientLicenseException("Ліцензія відсутня: модуль " + moduleId);

        static HostButton<T> Find<T>(List<HostButton<T>> buttons, string caption)
        {
            lock (buttons)
                return buttons.FirstOrDefault(b => b.Caption == caption)
                    ?? throw new InvalidOperationException("No button \"" + caption + "\"");
        }

        static IDisposable Keep<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
            return new Registration(() => { lock (list) list.Remove(item); });
        }

        sealed class Registration : IDisposable
        {
            Action remove;
            public Registration(Action remove) { this.remove = remove; }
            public void Dispose() { remove?.Invoke(); remove = null; }
        }
    }

    public sealed class HostButton<T>
    {
        public HostButton(string caption, Action<T> callback) { Caption = caption; Callback = callback; }
        public string Caption { get; }
        public Action<T> Callback { get; }
    }

    public sealed class HostLog : ILog
    {
        /// <summary>Every line logged, prefixed with INFO, WARN or ERROR.</summary>
        public List<string> Lines { get; } = new List<string>();
        /// <summary>Also write each line to Console.Error.</summary>
        public bool Echo { get; set; } = true;

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) =>
            Write("INFO", args == null || args.Length == 0 ? format : string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        void Write(string level, string message)
        {
            var line = level + " " + message;
            lock (Lines) Lines.Add(line);
            if (Echo) Console.Error.WriteLine(line);
        }
    }
}
