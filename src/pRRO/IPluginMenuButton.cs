using System;

namespace pRRO
{
    /// <summary>
    /// A button in the plugin menu; its callback gets the view manager and the receipt printer.
    /// </summary>
    public interface IPluginMenuButton: IButton
    {
        /// <summary>
        /// Очікувані типи данних:
        /// Resto.Front.Api.UI.IViewManager,
        /// Resto.Front.Api.IReceiptPrinter
        /// </summary>
        Action<(Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IReceiptPrinter print)> ButtonCallback { get; }
    }
}
