// Stands in for the host SDK Resto.Front.Api: the plug-in's entry points into the host.
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Every property stays null until Host.Install assigns it; nothing here fills them otherwise.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        public static ILicensingService Licensing { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
    }

    public interface ILicensingService
    {
        /// <summary>Takes a licence slot of the module; disposing the result frees it.</summary>
        IDisposable AcquireSlot(int moduleId, Guid slotId);
    }

    public interface IReceiptPrinter { }

    public interface IOperationService
    {
        bool Print(IPrinterRef printer, Document document, bool throwOnError);
        IPrinterRef GetReportPrinter();
        IPrinterRef TryGetBillPrinter(IRestaurantSection section, bool useDefault);
        IOrder TryGetOrderById(Guid orderId);
        /// <summary>Sets the name and the comment of a dish of the order.</summary>
        void ChangeOrderItem(IOrder order, IOrderItem item, string name, string comment);
        IProduct TryGetProductById(Guid productId);
        IProduct GetProductById(Guid productId);
        IRestaurant GetHostRestaurant();
        void AddNotificationMessage(string message, string source);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
    }
}
