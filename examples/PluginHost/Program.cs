// The host's part, and no more: plugs the stand-in host in, starts the plug-in, creates one device
// through the registered factory from a settings file, sets it up and starts it as the POS does,
// prints its state and what was printed, and disposes the plug-in.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.pRRO;

class Program
{
    static void Main(string[] args)
    {
        string configs = Path.GetFullPath(args.Length > 0 ? args[0] : "configs");
        var host = StubHost.Host.Install(configs);
        host.Log.Echo = false;
        using (var plugin = new PrroPlugin())
        {
            var factory = host.CashRegisterFactories.Single();
            Console.WriteLine($"Plug-in started on host {PrroPlugin.currentFrontVersion}: device type \"{factory.CodeName}\", buttons {host.MenuButtons.Count + host.OrderButtons.Count}");

            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
            foreach (var value in JObject.Parse(File.ReadAllText(Path.Combine(configs, "device.json"))))
            {
                var setting = settings.Settings.First(s => s.Name == value.Key);
                if (setting is DeviceStringSetting text) text.Value = (string)value.Value;
                if (setting is DeviceCustomEnumSetting list) list.Values.ForEach(v => v.IsDefault = v.Name == (string)value.Value);
            }
            var device = factory.Create(Guid.NewGuid(), settings);
            Console.WriteLine($"Device created: {device.DeviceName}");
            device.Setup(settings);
            device.Start();
            var info = device.GetDeviceInfo();
            Console.WriteLine($"Device state: {info.State}, comment: {info.Comment}");
            foreach (var document in host.Printed)
                Console.WriteLine(document);
        }
        Console.WriteLine("Plug-in disposed");
    }
}
