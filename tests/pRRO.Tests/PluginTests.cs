/*
 * Starts the plug-in against the test host with the stamps order button enabled in
 * prro_config.json. Constructing it must register exactly one cash register factory and only that
 * order button, and must create the plug-in data folder. Dispose must remove both registrations.
 * The shared config text is written back in finally.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    [Collection("host")]
    public class PluginTests
    {
        [Fact]
        public void StartsRegistersAndReleasesWhatTheConfigEnables()
        {
            var configPath = Path.Combine(TestHost.ConfigsDir, "prro_config.json");
            var defaults = File.ReadAllText(configPath);
            var host = TestHost.Install();
            try
            {
                var config = JObject.Parse(defaults);
                config["StampsButtonInOrderIsEnable"] = true;
                // Written before the plug-in is constructed, because the order button asserted
                // below comes from this setting.
                File.WriteAllText(configPath, config.ToString());

                var plugin = new PrroPlugin();
                Assert.Equal("пРРО Україна", host.CashRegisterFactories.Single().CodeName);
                Assert.Equal(new[] { "Акцизні марки пРРО" }, host.OrderButtons.Select(b => b.Caption));
                Assert.Empty(host.MenuButtons);
                Assert.True(Directory.Exists(PrroPlugin.newPathToPluginData));

                plugin.Dispose();
                Assert.Empty(host.CashRegisterFactories);
                Assert.Empty(host.OrderButtons);
            }
            finally
            {
                File.WriteAllText(configPath, defaults);
            }
        }
    }
}
