using System;
using System.IO;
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
        /// A stand-in host with a fresh configs folder.
        /// </summary>
        public static StubHost.Host Install()
        {
            var dir = Path.Combine(Path.GetTempPath(), "prro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return StubHost.Host.Install(dir);
        }
    }
}
