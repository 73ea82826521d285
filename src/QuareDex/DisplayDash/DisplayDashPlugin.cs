using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Threading;
using SimHub;
using SimHub.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valsarix.Updater;

namespace QuareDex.DisplayDash
{
    /// SimHub plugin - publishes the properties the DisplayDash profile reads: the settings
    /// file's location, the version and update state, the per-game LED colours (with a generic
    /// "_default") and the idle light show, all read back from the settings file the console writes.
    [PluginDescription("Pick what every DisplayDash knob and button shows, and its tile + LED colour, per game. By VALSARIX.")]
    [PluginAuthor("VALSARIX")]
    [PluginName("VALSARIX DisplayDash")]
    public class DisplayDashPlugin : IPlugin, IWPFSettingsV2
    {
        public const string Version = "v1.1";

        // ---------------------------------------------------------------- identity & paths

        ///<summary>The settings file name.</summary>
        public const string SettingsFileName = "VALSARIX-DisplayDash-settings.json";

        /// <summary>The id this product is checked for updates under.</summary>
        public const string UpdateId         = "displaydash";

        /// <summary>The SimHub process root - where the profile's data lives.</summary>
        public static string SimHubDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>Where the settings live: in the Controls dash template's folder under
        /// SimHub's DashTemplates.</summary>
        public static string SettingsPath
        {
            get { return Path.Combine(SimHubDir, "DashTemplates", "VALSARIX DisplayDash - Controls", SettingsFileName); }
        }

        /// <summary>The data folder kept outside SimHub's install folder, in the user's
        /// Documents.</summary>
        public static string ExtrasDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VALSARIX", "DisplayDash"); }
        }

        /// <summary>This plugin's own version.</summary>
        public static Version RunningVersion
        {
            get { return DirtyUpdate.PluginVersion(Version, typeof(DisplayDashPlugin).Assembly); }
        }

        /// <summary>
        /// Written by the background update check and read by the property delegates.
        /// </summary>
        static volatile bool updateAvailable;
        static volatile string latestVersion = "";

        /// <summary>Remember a check's answer for the SimHub properties below.</summary>
        public static void NoteCheck(DirtyUpdate.CheckResult r)
        {
            // A check without info leaves the previous answer in place.
            if (r == null || r.Info == null) return;
            latestVersion   = r.Info.Version;
            // A skipped version still counts as an available update for the properties.
            updateAvailable = r.Result == DirtyUpdate.Result.UpdateAvailable
                           || r.Result == DirtyUpdate.Result.Skipped;
        }

        // The dash template folders cleaned up in the SimHub folder on startup - the
        // telemetry profile and the hardware-control profile.
        public static readonly string[] DashFolders = new string[]
        {
            "VALSARIX DisplayDash - Telemetry",
            "VALSARIX DisplayDash - Controls"
        };

        public PluginManager PluginManager { get; set; }
        public string LeftMenuTitle { get { return "DisplayDash"; } }
        public ImageSource PictureIcon { get { return MakeIcon(); } }

        public void Init(PluginManager pluginManager)
        {
            Logging.Current.Info("VALSARIX DisplayDash " + Version + " loaded. Settings file: " + SettingsPath);

            pluginManager.AttachDelegate("SettingsFile", GetType(), () => SettingsPath);
            pluginManager.AttachDelegate("SettingsFound", GetType(), () => File.Exists(SettingsPath));
            pluginManager.AttachDelegate("Version", GetType(), () => Version);
            pluginManager.AttachDelegate("UpdateAvailable", GetType(), () => updateAvailable);
            pluginManager.AttachDelegate("LatestVersion", GetType(), () => latestVersion);

            DirtyUpdate.CleanupSimHub(SimHubDir, DashFolders);
            // Check for an update in the background, so the properties above can report it.
            Task.Run(async () =>
            {
                // Errors are logged here because nothing awaits this task.
                try { NoteCheck(await DirtyUpdate.CheckAsync(UpdateId, RunningVersion)); }
                catch (Exception e) { Logging.Current.Info("VALSARIX DisplayDash: update check failed: " + e.Message); }
            });

            // The LED colours: the full list strings per layer, the idle show, and one
            // property per LED and layer. They follow the current game's map, else _default.
            pluginManager.AttachDelegate("LedsMain", GetType(), () => LedString("main"));
            pluginManager.AttachDelegate("LedsFn", GetType(), () => LedString("fn"));
            pluginManager.AttachDelegate("LedsIdle", GetType(), () => IdleString());
            for (int i = 0; i < 17; i++)
            {
                // A for-loop variable is shared by all iterations, so without this copy every
                // delegate would read 17.
                int idx = i;
                pluginManager.AttachDelegate("LedMain" + (i + 1).ToString("00"), GetType(), () => LedColor("main", idx));
                pluginManager.AttachDelegate("LedFn" + (i + 1).ToString("00"), GetType(), () => LedColor("fn", idx));
            }
        }

        static readonly object gate = new object();

        static DateTime cacheStamp = DateTime.MinValue;  // last write time already parsed - re-parse only on change
        static DateTime lastCheck  = DateTime.MinValue;  // throttles even the stat below
        static JObject cache;                            // the parsed settings file (or null)
        static JObject Settings()
        {
            // Keeps lastCheck, cacheStamp and cache consistent when several property delegates
            // read at once.
            lock (gate)
            {
                var now = DateTime.UtcNow;  // the LED strings below are recomputed on EVERY SimHub cycle - stat once a second, not every time
                // Cached for up to a second, so edits to the file show up about one second late at
                // most.
                if ((now - lastCheck).TotalMilliseconds < 1000)
                    return cache;
                lastCheck = now;
                try
                {
                    string path = SettingsPath;
                    if (!File.Exists(path)) { cache = null; return null; }
                    DateTime stamp = File.GetLastWriteTimeUtc(path);
                    if (stamp != cacheStamp)
                    {
                        // The stamp is only recorded after a successful parse, so a half-written
                        // or bad file is retried on the next second.
                        cache = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                        cacheStamp = stamp;
                    }
                }
                catch { /* mid-write, bad file, absent - keep the last good copy (or nothing) */ }
                return cache;
            }
        }

        // ---------------------------------------------------------------- LEDs

        static readonly Dictionary<string, string> LedHex = new Dictionary<string, string>
        {
            { "orange", "#FF5000" }, { "red", "#FF0000" }, { "yellow", "#FFB000" },
            { "green", "#00FF00" }, { "cyan", "#00E0FF" }, { "blue", "#0020FF" },
            { "purple", "#9000FF" }, { "pink", "#FF0070" }, { "white", "#FFFFFF" },
            { "grey", "#202020" }, { "off", "#000000" }
        };

        static string ToLed(string c)  // hex in the settings, or a legacy colour word
        {
            if (string.IsNullOrEmpty(c)) return "#000000";
            // Any 7-character '#' string passes unchecked, apart from upper-casing. Colour words
            // are matched case-sensitively, so "Red" gives off.
            if (c[0] == '#' && c.Length == 7) return c.ToUpperInvariant();
            string hex;
            return LedHex.TryGetValue(c, out hex) ? hex : "#000000";   // anything else is off rather than a wrong colour
        }

        // The full list string of one layer's LED colours. Nothing when any LED has no
        // colour - then the profile keeps its own current colours.
        private string LedString(string layer)
        {
            var parts = new string[17];
            for (int i = 0; i < 17; i++)
            {
                string c = LedColor(layer, i);
                // All or nothing: a single missing position makes the whole list null, not a
                // partial string.
                if (c == null) return null;  // no map for this game and no _default - leave them alone
                parts[i] = ToLed(c);
            }
            return string.Join(",", parts);
        }

        // One LED colour: the current game's map, else _default; the layer's list, else
        // the "main" list; nothing when the position is beyond the list.
        string LedColor(string layer, int i)
        {
            JObject s = Settings();
            JObject leds = s == null ? null : s["leds"] as JObject;
            if (leds == null) return null;
            string game = null;
            // A failed lookup counts as no game, which falls through to _default.
            try { game = PluginManager.GetPropertyValue("DataCorePlugin.CurrentGame") as string; }
            catch { }
            JObject map = game != null ? leds[game] as JObject : null;
            if (map == null) { map = leds["_default"] as JObject; }
            if (map == null) return null;
            // A layer with no list of its own borrows "main". A list shorter than 17 yields null
            // past its end, which blanks LedString too.
            JArray list = map[layer] as JArray ?? map["main"] as JArray;
            return list == null || i >= list.Count ? null : (string)list[i];
        }

        // ---------------------------------------------------------------- LED patterns

        private string IdleString()
        {
            JObject s = Settings();
            JObject c = s == null ? null : s["idleLeds"] as JObject;
            string pattern = Str(c, "pattern", "scanner");
            string c1 = ToLed(Str(c, "color", "orange"));
            string c2 = ToLed(Str(c, "color2", "off"));
            // Speed is clamped to 1..10. Brightness is clamped to 5..100 percent and becomes a
            // 0.05..1.0 factor.
            double speed = Math.Max(1, Math.Min(10, Num(c, "speed", 5)));
            double bri = Math.Max(5, Math.Min(100, Num(c, "brightness", 100))) / 100.0;
            double r1, g1, b1, r2, g2, b2;
            Rgb(c1, out r1, out g1, out b1);
            Rgb(c2, out r2, out g2, out b2);
            // Seconds since UTC midnight, so every animation restarts at midnight. For example,
            // 01:00:00.500 UTC gives t = 3600.5.
            double t = (DateTime.UtcNow - DateTime.UtcNow.Date).TotalMilliseconds / 1000.0;
            // Cycle rate in Hz, growing 38% per speed step: speed 1 gives 0.25, speed 5 about
            // 0.91, speed 10 about 4.5.
            double f = 0.25 * Math.Pow(1.38, speed - 1);
            var parts = new string[17];  // idle show
            for (int i = 0; i < 17; i++)
            {
                double b = 0, mix = 0;
                string hex = null;
                double x = PosX(i);
                switch (pattern)
                {
                    case "off":     b = 0; break;
                    case "solid":   b = 1; break;
                    // Never fully dark: b runs 0.08..1, one breath every 1/f seconds.
                    case "breathe": b = 0.08 + 0.92 * (0.5 - 0.5 * Math.Cos(t * f * 2 * Math.PI)); break;
                    // The hue spans 0.8 across a row and shifts 0.05 per row, drifting at half the
                    // cycle rate.
                    case "rainbow": hex = HueHex(x * 0.8 + Row(i) * 0.05 - t * f * 0.5, bri); break;
                    case "chase":
                    {
                        // d is how far an LED trails the head, wrapped into 0..1. It is full
                        // within 0.12, then fades by 3.2 per unit down to 0.04; d = 0.2 gives
                        // 0.36.
                        double p = (t * f) % 1.0, d = p - x;
                        if (d < 0) d += 1;
                        b = d < 0.12 ? 1 : Math.Max(0.04, 1 - d * 3.2);
                        break;
                    }
                    case "twinkle":
                    {
                        long step = (long)Math.Floor(t * f * 2);
                        double ph = (t * f * 2) % 1.0;
                        // Roughly one LED in five is lit per step, and step*13 moves which ones.
                        // Each lit LED rises and falls through a half sine within its step.
                        b = (((i * 7 + step * 13) % 5) == 0) ? Math.Sin(ph * Math.PI) : 0.06;
                        break;
                    }
                    case "alternate":
                    {
                        // Checkerboard on the grid (column plus row parity) and plain alternation
                        // on the bottom row. The phase flips twice per cycle, swapping the two
                        // colours.
                        bool odd = (i < 12 ? i % 4 + Row(i) : i - 12) % 2 == 1, phase = ((long)Math.Floor(t * f * 2) % 2) == 1;
                        b = 1;
                        mix = odd ^ phase ? 1 : 0;
                        break;
                    }
                    default:  // scanner - Knight Rider eye
                    {
                        // Triangle wave: p runs 0→1→0 once every 2/f seconds. Within 1.3/4 ≈ 0.33
                        // of the eye an LED tapers from full; all others sit at the 0.06 floor.
                        double p = (t * f) % 2.0;
                        if (p > 1) p = 2 - p;
                        double d = Math.Abs(x - p) * 4;
                        b = d < 1.3 ? Math.Max(0.06, 1 - d / 1.3) : 0.06;
                        break;
                    }
                }
                // Rainbow already applied brightness inside HueHex, so it skips the colour mixing.
                if (hex != null) { parts[i] = hex; continue; }
                if (pattern == "alternate")
                    parts[i] = Hex((r1 + (r2 - r1) * mix) * bri, (g1 + (g2 - g1) * mix) * bri, (b1 + (b2 - b1) * mix) * bri);
                else
                {
                    // A non-off second colour acts as a background glow that fades as the first
                    // colour brightens. At b = 0.06, k is about 0.33; at b = 1 it is 0.
                    double k = c2 != "#000000" ? 0.35 * (1 - b) : 0;
                    parts[i] = Hex((r1 * b + r2 * k) * bri, (g1 * b + g2 * k) * bri, (b1 * b + b2 * k) * bri);
                }
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// LEDs 0-11 form three rows of four (x = 0, 1/3, 2/3, 1) and LEDs 12-16 a fourth row of
        /// five (x = 0, 0.25 … 1). Row() must agree with this, and both assume the 17 LEDs used
        /// above.
        /// </summary>
        private static double PosX(int i) { return i < 12 ? (i % 4) / 3.0 : (i - 12) / 4.0; }
        private static int Row(int i) { return i < 12 ? i / 4 : 3; }

        private static void Rgb(string hex, out double r, out double g, out double b)
        {
            // A channel that fails to parse, and every one after it, stays 0.
            r = g = b = 0;
            try
            {
                r = Convert.ToInt32(hex.Substring(1, 2), 16);
                g = Convert.ToInt32(hex.Substring(3, 2), 16);
                b = Convert.ToInt32(hex.Substring(5, 2), 16);
            }
            catch { }
        }

        private static string Hex(double r, double g, double b)
        {
            // Clamps each channel to 0..255 after rounding, so overshoot from mixing cannot
            // produce an invalid hex string.
            Func<double, int> p = v => (int)Math.Max(0, Math.Min(255, Math.Round(v)));
            return "#" + p(r).ToString("X2") + p(g).ToString("X2") + p(b).ToString("X2");
        }

        private static string HueHex(double h, double f)
        {
            // Wraps any hue, including the negative ones the rainbow drift produces, into 0..1.
            // For example, h = 0.25 is sector 1, half way: r = 0.5, g = 1, giving #80FF00 at full
            // brightness.
            h -= Math.Floor(h);
            double s = h * 6, i = (int)s, fr = s - i, r = 0, g = 0, b = 0;
            switch ((int)i % 6)
            {
                case 0: r = 1; g = fr; break;
                case 1: r = 1 - fr; g = 1; break;
                case 2: g = 1; b = fr; break;
                case 3: g = 1 - fr; b = 1; break;
                case 4: r = fr; b = 1; break;
                default: r = 1; b = 1 - fr; break;
            }
            return Hex(r * 255 * f, g * 255 * f, b * 255 * f);
        }

        private static string Str(JObject o, string k, string d)
        {
            JToken v = o == null ? null : o[k];
            return v != null && v.Type == JTokenType.String && ((string)v).Length > 0 ? (string)v : d;
        }

        private static double Num(JObject o, string k, double d)
        {
            JToken v = o == null ? null : o[k];
            try { return v == null ? d : (double)v; } catch { return d; }
        }

        // ---------------------------------------------------------------- settings console window

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new ConfiguratorView();
        }

        public void End(PluginManager pluginManager) { }

        // ---------------------------------------------------------------- icon

        private static ImageSource MakeIcon()
        {
            var drawing = new DrawingGroup();
            var orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x43));
            var dim = new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xF3));
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    drawing.Children.Add(new GeometryDrawing(row == 0 && col == 0 ? orange : dim, null,
                        new EllipseGeometry(new Point(5 + col * 7, 5 + row * 7), 2.6, 2.6)));
            var img = new DrawingImage(drawing);
            // Frozen, so WPF can share the image across threads. PictureIcon builds a new one on
            // every read.
            img.Freeze();
            return img;
        }
    }
}
