/*
 * Tests the update module against TestFeed: version checks with skip and auto-check settings,
 * failure on a missing feed, and the check the plugin starts at Init. It also covers downloads
 * with progress and installing a zip pack into a temporary SimHub tree, followed by cleanup. Skip
 * and auto-check state is shared between tests, so each test restores what it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using QuareDex.DisplayDash;
using SimHub.Plugins;
using Valsarix.Updater;
using Xunit;

namespace DisplayDash.Tests
{
    /// <summary>The update module as the plugin and the bar call it, against TestFeed.</summary>
    public class UpdateTests
    {
        /// <summary>Reports on the caller's thread, so the last value is in before the await ends.</summary>
        class Reports : IProgress<double>
        {
            public readonly List<double> Values = new List<double>();
            public void Report(double value) { Values.Add(value); }
        }

        static string TempDir()
        {
            // A new Guid in each name keeps the directories of separate calls apart.
            string dir = Path.Combine(Path.GetTempPath(), "DisplayDash.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public async Task CheckComparesTheFeedWithTheRunningVersion()
        {
            // The running version "v1.1" compares as 1.1.0, so test-same is up to date and
            // test-newer at 1.2.0 is newer.
            TestFeed.Serve("test-newer", "1.2.0", "test-same", "1.1.0");
            Version running = DirtyUpdate.ParseVersion("v1.1");
            // An empty version clears any skip another test may have left.
            DirtyUpdate.Skip("test-newer", "");
            DirtyUpdate.SetAutoCheck("test-newer", true);

            var r = await DirtyUpdate.CheckAsync("test-newer", running);
            Assert.Equal(DirtyUpdate.Result.UpdateAvailable, r.Result);
            Assert.Equal("1.2.0", r.Info.Version);
            Assert.Equal(DirtyUpdate.Result.UpToDate, (await DirtyUpdate.CheckAsync("test-same", running)).Result);

            // A skipped version keeps an automatic check quiet, not a manual one.
            DirtyUpdate.Skip("test-newer", "1.2.0");
            Assert.Equal(DirtyUpdate.Result.Skipped, (await DirtyUpdate.CheckAsync("test-newer", running)).Result);
            // The third argument marks the check as manual, which ignores the skip.
            Assert.Equal(DirtyUpdate.Result.UpdateAvailable, (await DirtyUpdate.CheckAsync("test-newer", running, true)).Result);
            // Clears the skip again so the shared state is back to normal.
            DirtyUpdate.Skip("test-newer", "");

            // With the automatic check off, only a manual check reads the feed.
            DirtyUpdate.SetAutoCheck("test-newer", false);
            // An automatic check with auto-check off returns no Info at all.
            Assert.Null((await DirtyUpdate.CheckAsync("test-newer", running)).Info);
            Assert.Equal(DirtyUpdate.Result.UpdateAvailable, (await DirtyUpdate.CheckAsync("test-newer", running, true)).Result);
            DirtyUpdate.SetAutoCheck("test-newer", true);
        }

        [Fact]
        public async Task CheckFailsWithoutThrowingWhenTheFeedCantBeRead()
        {
            // The feed server answers 404 for this path, and CheckAsync turns that into a Failed
            // result whose error text includes the status.
            Environment.SetEnvironmentVariable("VALSARIX_UPDATE_FEED", TestFeed.Url + "missing.json");
            var r = await DirtyUpdate.CheckAsync("test-newer", new Version(1, 1, 0), true);
            Assert.Equal(DirtyUpdate.Result.Failed, r.Result);
            Assert.Contains("404", r.Error);
        }

        [Fact]
        public async Task PluginStartPublishesTheFeedsAnswer()
        {
            TestFeed.Serve("displaydash", "1.3.0");
            var host = new PluginManager();
            new DisplayDashPlugin { PluginManager = host }.Init(host);
            // The plugin checks in the background after Init, so the test polls up to 50 times at
            // 100 ms, about 5 s, for the answer.
            for (int i = 0; i < 50 && !Equals(host.GetPropertyValue("DisplayDashPlugin.LatestVersion"), "1.3.0"); i++)
                await Task.Delay(100);
            Assert.Equal("1.3.0", host.GetPropertyValue("DisplayDashPlugin.LatestVersion"));
            // The plugin runs v1.1, so 1.3.0 counts as an update.
            Assert.Equal(true, host.GetPropertyValue("DisplayDashPlugin.UpdateAvailable"));
        }

        [Fact]
        public async Task DownloadEndsAtFullProgress()
        {
            var body = new byte[300000];
            // A fixed seed keeps the 300000-byte body the same on every run.
            new Random(1).NextBytes(body);
            lock (TestFeed.Files) TestFeed.Files["/pack.zip"] = body;
            var progress = new Reports();
            string file = await DirtyUpdate.DownloadAsync(TestFeed.Url + "pack.zip", "pack.zip", progress);
            Assert.Equal("pack.zip", Path.GetFileName(file));
            Assert.Equal(body, File.ReadAllBytes(file));
            // The last progress report must be exactly 1.0.
            Assert.Equal(1.0, progress.Values[progress.Values.Count - 1]);
        }

        [Fact]
        public void InstallKeepsSettingsAndMovesReplacedFilesAsideForCleanup()
        {
            // Builds a fake SimHub folder holding an old plugin, the user's settings and an old
            // layout. The pack holds new versions of all three plus an Extras entry.
            string simHub = TempDir(), extras = TempDir(), zip = Path.Combine(TempDir(), "pack.zip");
            string dash = Path.Combine(simHub, "DashTemplates", DisplayDashPlugin.DashFolders[1]);
            Write(Path.Combine(simHub, "QuareDex.DisplayDash.dll"), "old plugin");
            Write(Path.Combine(dash, DisplayDashPlugin.SettingsFileName), "users settings");
            Write(Path.Combine(dash, "layout.json"), "old layout");
            using (ZipArchive pack = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string name in new[] { "QuareDex.DisplayDash.dll", "Extras/DisplayDash.ledsprofile",
                    "DashTemplates/" + DisplayDashPlugin.DashFolders[1] + "/" + DisplayDashPlugin.SettingsFileName,
                    "DashTemplates/" + DisplayDashPlugin.DashFolders[1] + "/layout.json" })
                    using (var w = new StreamWriter(pack.CreateEntry(name).Open())) w.Write("new " + name);

            // Passing the settings file name makes the install leave the user's copy untouched.
            DirtyUpdate.InstallSimHubPack(zip, simHub, extras, DisplayDashPlugin.SettingsFileName);
            Assert.Equal("new QuareDex.DisplayDash.dll", File.ReadAllText(Path.Combine(simHub, "QuareDex.DisplayDash.dll")));
            // The replaced plugin is renamed with a .old suffix rather than deleted.
            Assert.Equal("old plugin", File.ReadAllText(Path.Combine(simHub, "QuareDex.DisplayDash.dll.old")));
            Assert.Equal("users settings", File.ReadAllText(Path.Combine(dash, DisplayDashPlugin.SettingsFileName)));
            Assert.True(File.Exists(Path.Combine(dash, "layout.json.old")));
            Assert.True(File.Exists(Path.Combine(extras, "DisplayDash.ledsprofile")));
            // Entries under Extras/ go into the extras directory without that prefix, and no
            // Extras folder is made inside SimHub.
            Assert.False(Directory.Exists(Path.Combine(simHub, "Extras")));

            // Cleanup deletes the .old files the install left, and the new files stay.
            DirtyUpdate.CleanupSimHub(simHub, DisplayDashPlugin.DashFolders);
            Assert.Empty(Directory.GetFiles(simHub, "*.old", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(dash, "layout.json")));
        }
    }
}
