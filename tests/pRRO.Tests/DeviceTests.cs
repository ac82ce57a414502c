using System.Linq;
using Resto.Front.Api.Data.Device;
using Xunit;

namespace pRRO.Tests
{
    [Collection("host")]
    public class DeviceTests
    {
        [Fact]
        public void StartedDeviceReachesTheTaxServerAndStopsAtTheLicence()
        {
            using (var d = new TestDevice(working: false))
            {
                var info = d.Device.GetDeviceInfo();
                Assert.Equal(State.Error, info.State);
                Assert.Contains("Не вірна ліцензія", info.Comment);
                Assert.Contains(d.Host.Log.Lines, l => l.Contains("GetPrroInfoAsync success"));
            }
        }
    }
}
