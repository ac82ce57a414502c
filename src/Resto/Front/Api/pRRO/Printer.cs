/*
 * Picks a printer reference from a stored list of enum setting values, choosing the report printer
 * or the bill printer.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Barcodes;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.UI;
using System.Collections.Generic;

namespace Resto.Front.Api.pRRO
{
    public class Printer
    {
        private List<DeviceCustomEnumSettingValue> printers;

        public Printer(List<DeviceCustomEnumSettingValue> printersList)
        {
            printers = printersList;
        }

        public IPrinterRef GetPrinter()
        {
            // Only a default entry at index 0 selects the report printer; a default elsewhere, or
            // none (FindIndex gives -1), asks for the bill printer.
            var printer = printers.FindIndex(prnt => prnt.IsDefault == true) == 0 ? PluginContext.Operations.GetReportPrinter() : PluginContext.Operations.TryGetBillPrinter(null, false);

            // A null bill-printer result falls back to the report printer.
            if (printer == null)
            {
                printer = PluginContext.Operations.GetReportPrinter();
            }

            return printer;
        }
    }
}
