/*
 * Tests the plug-in's Updater against a local update server that serves the folder named by
 * UPDATE_FILES_DIR. Each test copies the files in data/update into that folder under a versioned
 * archive name, then starts an Updater on a short timer. It waits, through TestHost.Until, for a
 * log line or a host notification. Then it checks the Update folder beside the plug-in and the
 * host's notifications. The constructor and Dispose empty the served folder, and the constructor
 * also deletes the Update folder, so no test sees another's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.pRRO;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// Updater against the update server stand-in (stubs/UpdateServer), which serves the folder named by
    /// UPDATE_FILES_DIR and re-reads it on every request. The tests put data/update/* there under the names
    /// the server offers, and read the Update folder beside the plug-in and the host's notifications.
    /// </summary>
    [Collection("host")]
    public class UpdaterTests : IDisposable
    {
        static int offers;
        static readonly string data = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "data", "update");
        static readonly string updateDir = Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location), "Update");
        static readonly Version current = typeof(Updater).Assembly.GetName().Version;
        /// <summary>
        /// If the variable is unset, creating the class throws, so each test fails before it
        /// touches any files.
        /// </summary>
        readonly string files = Environment.GetEnvironmentVariable("UPDATE_FILES_DIR")
            ?? throw new InvalidOperationException("UPDATE_FILES_DIR is not set: start stubs/UpdateServer with --files DIR and export DIR");
        readonly StubHost.Host host = TestHost.Install();
        Updater updater;

        public UpdaterTests()
        {
            Clean();
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
        }

        public void Dispose()
        {
            // Stops polling so this Updater cannot download or notify while a later test in the
            // same host collection runs.
            updater?.DeleteTimer();
            Clean();
        }

        [Fact]
        public void NewerVersionIsDownloadedUnpackedAndAnnounced()
        {
            string archive = Offer(Newer());
            Run(60000, () => Notifications() > 0);

            Assert.True(updater.isNeedUpdate());
            Assert.Equal(("Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування", "пРРО"), host.Notifications.Single());
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pRROUpdater.exe")), File.ReadAllBytes(Path.Combine(updateDir, "pRROUpdater.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "update.zip")), File.ReadAllBytes(Path.Combine(updateDir, archive)));
            Assert.Equal("pRRO update payload\n", File.ReadAllText(Path.Combine(updateDir, "update.txt")));
        }

        [Fact]
        public void SameOrOlderVersionDownloadsNothing()
        {
            Offer(current);
            Run(300, () => Logged($"version on server: {current},") > 0);
            // The same Updater keeps polling, so the older offer below is checked by the timer
            // started above, with no new instance.
            Clean();
            var older = new Version(current.Major - 1, 9);
            Offer(older);
            TestHost.Until(() => Logged($"version on server: {older},") > 0);

            Assert.False(Directory.Exists(updateDir));
            Assert.Equal(0, Notifications());
        }

        [Fact]
        public void UnreachableServerIsLoggedAndRetried()
        {
            File.WriteAllText(Path.Combine(files, "unreachable"), "");
            Offer(Newer());
            // Waiting for two logged exceptions shows that the check ran again after the first
            // failure.
            Run(1500, () => Logged("Check update ecxeption") >= 2);
            Assert.Equal(0, Notifications());
            Assert.False(Directory.Exists(updateDir));

            File.Delete(Path.Combine(files, "unreachable"));
            // With the marker file gone, the timer already running must reach the server and
            // finish the download, with no restart.
            TestHost.Until(() => Notifications() > 0);
            Assert.Equal("pRRO update payload\n", File.ReadAllText(Path.Combine(updateDir, "update.txt")));
        }

        [Fact]
        public void FailedArchiveDownloadIsRetried()
        {
            string archive = Path.Combine(files, Offer(Newer())), held = Path.Combine(files, "held");
            File.Move(archive, held);
            Process.Start("ln", $"-s missing {archive}").WaitForExit(); // offered, but its download fails
            Run(500, () => Logged("Error download") > 0);

            // Removes the symlink before moving the real archive back under the offered name.
            File.Delete(archive);
            File.Move(held, archive);
            TestHost.Until(() => Notifications() > 0);
        }

        /// <summary>Each newer offer is above every earlier one: Updater remembers the last downloaded version per process.</summary>
        static Version Newer() => new Version(current.Major + 1, 0, 0, Interlocked.Increment(ref offers));

        string Offer(Version version)
        {
            string archive = $"pRRO_{version}.zip";
            File.Copy(Path.Combine(data, "pRROUpdater.exe"), Path.Combine(files, "pRROUpdater.exe"), true);
            File.Copy(Path.Combine(data, "update.zip"), Path.Combine(files, archive), true);
            return archive;
        }

        void Clean()
        {
            foreach (var file in Directory.GetFiles(files)) File.Delete(file);
        }

        void Run(int period, Func<bool> until)
        {
            // Each call starts a fresh Updater, and the field keeps it so that Dispose can stop
            // its timer.
            updater = new Updater();
            updater.SetTimer(period, 0);
            TestHost.Until(until);
        }


        /// <summary>
        /// Counts matching lines, not occurrences, so a line with the text twice counts once.
        /// </summary>
        int Logged(string text) => TestHost.Logged(host).Count(line => line.Contains(text));

        int Notifications()
        {
            // Reads the count under the list's lock because the updater may add a notification
            // from its timer while the test polls.
            lock (host.Notifications) return host.Notifications.Count;
        }
    }
}
