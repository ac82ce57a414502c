using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// PluginContext is static: every test that plugs in the stand-in host runs in this collection.
    /// </summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }

    static class TestHost
    {
        /// <summary>
        /// One configs folder a process (the plug-in reads keysInfo.json and taxes.json once): the
        /// test key and the tax server stand-in's address.
        /// </summary>
        public static readonly string ConfigsDir = CreateConfigs();

        static string CreateConfigs()
        {
            var dir = Path.Combine(Path.GetTempPath(), "prro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var key = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "device-key.p12");
            File.WriteAllText(Path.Combine(dir, "keysInfo.json"), JsonConvert.SerializeObject(new[] { new { keyPath = key, passWord = "test", cashierName = "Касир Тестовий", ACSK = 0 } }));
            File.WriteAllText(Path.Combine(dir, "prro_config.json"), JsonConvert.SerializeObject(new { TaxServerUrl = Environment.GetEnvironmentVariable("TAX_SERVER_URL") ?? "http://127.0.0.1:8609/" }));
            return dir;
        }

        /// <summary>
        /// Waits, bounded, for what a background job does.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(condition(), "timed out");
        }

        /// <summary>The host's log so far, read under its lock (background jobs keep writing to it).</summary>
        public static string[] Logged(StubHost.Host host)
        {
            lock (host.Log.Lines) return host.Log.Lines.ToArray();
        }

        /// <summary>A cheque of one order: a sale line a (name, sum, tax id), cash the cash paid.</summary>
        public static ChequeTask Sale(decimal cash, params (string name, decimal sum, string tax)[] sales) => new ChequeTask
        {
            Id = Guid.NewGuid(),
            OrderId = Guid.NewGuid(),
            OrderNumber = 7,
            ResultSum = sales.Sum(s => s.sum),
            CashPayment = cash,
            Sales = sales.Select(s => new ChequeSale { ProductId = Guid.NewGuid(), Name = s.name, Code = "1", TaxId = s.tax, Price = s.sum, Amount = 1, Sum = s.sum, Discount = 0, DiscountSum = 0, Increase = 0, IncreaseSum = 0 }).ToList()
        };

        public static StubHost.Host Install()
        {
            var host = StubHost.Host.Install(ConfigsDir);
            host.Log.Echo = false;
            return host;
        }
    }

    /// <summary>
    /// A device as the host makes one: the plug-in started, the device created through the registered
    /// factory, set up and started. The start ends at the licence check (no key is made here), so a
    /// working device gets the state a passed start leaves (Online).
    /// </summary>
    sealed class TestDevice : IDisposable
    {
        static long lastNumber = 4000000000 + DateTime.Now.Ticks % 100000000;
        public readonly StubHost.Host Host = TestHost.Install();
        public readonly StubHost.ViewManager View = new StubHost.ViewManager();
        public readonly PrroPlugin Plugin;
        public readonly PrroCashRegister Device;
        public readonly string FN = (++lastNumber).ToString();

        public TestDevice(bool working = true)
        {
            Plugin = new PrroPlugin();
            var factory = Host.CashRegisterFactories.Single();
            var defaults = (CashRegisterSettings)factory.DefaultDeviceSettings;
            var settings = new CashRegisterSettings
            {
                Code = defaults.Code,
                FiscalRegisterPaymentTypes = defaults.FiscalRegisterPaymentTypes,
                FiscalRegisterTaxItems = defaults.FiscalRegisterTaxItems,
                Settings = defaults.Settings.Select(s =>
                    s.Name == "FiscalNumber" ? new DeviceStringSetting { Name = s.Name, Value = FN } :
                    s.Name == "TaxNumber" ? new DeviceStringSetting { Name = s.Name, Value = "1234567890" } :
                    s.Name == "ListKeys" ? new DeviceCustomEnumSetting { Name = s.Name, Values = ((DeviceCustomEnumSetting)s).Values.Select(v => new DeviceCustomEnumSettingValue { Name = v.Name, Label = v.Label, IsDefault = v.Name == "0" }).ToList() } :
                    s).ToList()
            };
            Device = (PrroCashRegister)factory.Create(Guid.NewGuid(), settings);
            Device.Setup(settings);
            Device.Start();
            if (working)
                Device.stateObject.state = Resto.Front.Api.Data.Device.State.Online;
        }

        /// <summary>A ping-and-transfer cycle is running now.</summary>
        public bool PingRunning => (int)typeof(DocumentHandler).GetField("_pingIsRunning", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Handler) != 0;

        public T Db<T>(Func<Database_Context, T> read) => Handler.db_connection.GetEntityFromDb(read);

        public DocumentHandler Handler => (DocumentHandler)typeof(PrroCashRegister).GetField("handlerDoc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Device);

        public void Dispose()
        {
            Device.RemoveDevice();
            Plugin.Dispose();
        }
    }
}
