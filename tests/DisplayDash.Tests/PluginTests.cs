/*
 * Checks the plugin as SimHub loads it: it gets a PluginManager, runs Init and publishes
 * properties that the tests read back from the host. Settings come from a JSON file at
 * DisplayDashPlugin.SettingsPath. The tests rewrite that file and then wait for the plugin to pick
 * it up. LED colours are chosen by the game named in DataCorePlugin.CurrentGame. Idle patterns are
 * built from the idleLeds block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuareDex.DisplayDash;
using SimHub.Plugins;
using Xunit;

namespace DisplayDash.Tests
{
    /// <summary>The plugin as SimHub joins it: PluginManager set, Init, properties read.</summary>
    public class PluginTests
    {
        readonly PluginManager host = new PluginManager();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own host and a freshly
        /// initialised plugin. Only the host is kept, because every check reads the properties the
        /// plugin published into it.
        /// </summary>
        public PluginTests()
        {
            var plugin = new DisplayDashPlugin();
            plugin.PluginManager = host;
            plugin.Init(host);
        }

        /// <summary>
        /// Published names carry the plugin's prefix, so Get("Version") reads
        /// DisplayDashPlugin.Version.
        /// </summary>
        object Get(string name) { return host.GetPropertyValue("DisplayDashPlugin." + name); }

        /// <summary>Writes the settings file; the plugin re-reads it at most once a second.</summary>
        static void WriteSettings(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DisplayDashPlugin.SettingsPath));
            // Single quotes become double quotes, so the tests can write JSON inside C# strings
            // without escapes. The 1100 ms sleep waits just past the one-second re-read window.
            File.WriteAllText(DisplayDashPlugin.SettingsPath, json.Replace('\'', '"'));
            Thread.Sleep(1100);
        }

        /// <summary>
        /// Builds a single-quoted array, so List("a","b") gives ['a','b'], which WriteSettings then
        /// turns into valid JSON.
        /// </summary>
        static string List(params string[] colours) { return "['" + string.Join("','", colours) + "']"; }

        static string[] Repeat(string colour, int n) { return Enumerable.Repeat(colour, n).ToArray(); }

        [Fact]
        public void StartPublishesSettingsFileAndVersion()
        {
            // Deleting the file first makes SettingsFound start false; after that, even an empty
            // object counts as found.
            File.Delete(DisplayDashPlugin.SettingsPath);
            Assert.Equal(DisplayDashPlugin.SettingsPath, Get("SettingsFile"));
            Assert.Equal(false, Get("SettingsFound"));
            Assert.Equal("v1.1", Get("Version"));
            WriteSettings("{}");
            Assert.Equal(true, Get("SettingsFound"));
        }

        [Fact]
        public void LedColoursFollowTheCurrentGameElseDefault()
        {
            string[] own = Repeat("#00ff00", 17);
            own[0] = "red";
            own[1] = "Red";   // colour words are case-sensitive: off
            WriteSettings("{'leds':{"
                + "'GameA':{'main':" + List(own) + ",'fn':" + List(Repeat("#123456", 17)) + "},"
                + "'_default':{'main':" + List(Repeat("blue", 17)) + "},"
                + "'Short':{'main':" + List(Repeat("#FFFFFF", 5)) + "}}}");

            host.SetPropertyValue("DataCorePlugin.CurrentGame", "GameA");
            // The joined string writes hex in upper case and shows the unknown word "Red" as
            // #000000, while the single-LED properties keep each colour as written.
            Assert.Equal("#FF0000,#000000," + string.Join(",", Repeat("#00FF00", 15)), Get("LedsMain"));
            Assert.Equal(string.Join(",", Repeat("#123456", 17)), Get("LedsFn"));
            Assert.Equal("red", Get("LedMain01"));
            Assert.Equal("#00ff00", Get("LedMain17"));

            // Another game, and no game: _default, whose fn borrows main.
            foreach (string game in new[] { "GameB", null })
            {
                host.SetPropertyValue("DataCorePlugin.CurrentGame", game);
                // The word "blue" from _default shows up in the joined fn string as #0020FF.
                Assert.Equal(string.Join(",", Repeat("#0020FF", 17)), Get("LedsFn"));
            }

            host.SetPropertyValue("DataCorePlugin.CurrentGame", "Short");
            // A profile with only 5 of the 17 colours publishes no joined string, only the single
            // LEDs it has.
            Assert.Null(Get("LedsMain"));
            Assert.Equal("#FFFFFF", Get("LedMain05"));
            Assert.Null(Get("LedMain06"));
        }

        [Fact]
        public void IdleShowFixedPatterns()
        {
            WriteSettings("{'idleLeds':{'pattern':'solid','color':'#FF8040','color2':'off','brightness':50}}");
            // Brightness 50 halves each channel of color, so FF8040 becomes 804020 on all 17 LEDs.
            Assert.Equal(string.Join(",", Repeat("#804020", 17)), Get("LedsIdle"));

            WriteSettings("{'idleLeds':{'pattern':'off','color':'#FF8040','color2':'#00FF00'}}");
            // With pattern off, the expected colour takes its green from color2, not color, and at
            // a lower level than FF.
            Assert.Equal(string.Join(",", Repeat("#005900", 17)), Get("LedsIdle"));
        }
    }
}
