using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

// The update module shared by the VALSARIX tools: reads the update feed, keeps the user's
// choices (skipped version, automatic check), downloads and installs. It knows nothing of the
// tool that uses it; DirtyUpdateBanner is its bar.

namespace Valsarix.Updater {
    public static class DirtyUpdate {
        public enum Result { UpToDate, UpdateAvailable, Skipped, Failed, NotChecked }

        public class CheckResult {
            public Result Result;
            public UpdateInfo Info;
            public string Error = "";
        }

        /// <summary>
        /// The feed's address is a setting: the environment variable VALSARIX_UPDATE_FEED, read at
        /// each check, else the built-in address.
        /// </summary>
        private static string FeedUrl {
            get { return Environment.GetEnvironmentVariable("VALSARIX_UPDATE_FEED") ?? "https://updates.valsarix.example/updates.json"; }
        }

        // ---- versions ----

        /// <summary>
        /// "v1.1", "1.1" and "1.1.0" give the same Version: a leading v is dropped and missing parts
        /// are 0. Text that doesn't parse gives 0.0.0; this never throws.
        /// </summary>
        public static Version ParseVersion(string s) {
            string t = (s ?? "").Trim().TrimStart('v', 'V');
            Version v;
            if (!Version.TryParse(t.IndexOf('.') < 0 ? t + ".0" : t, out v)) return new Version(0, 0, 0);
            return v.Revision > 0 ? v : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        /// <summary>The declared version ("v1.1"); when it doesn't parse, the assembly's.</summary>
        public static Version PluginVersion(string declared, Assembly asm) {
            Version v = ParseVersion(declared);
            return v > new Version(0, 0, 0) ? v : CurrentVersion(asm);
        }

        /// <summary>The assembly's version; no assembly (GetEntryAssembly can give none) is 0.0.0.</summary>
        public static Version CurrentVersion(Assembly asm) {
            return asm == null ? new Version(0, 0, 0) : asm.GetName().Version;
        }

        // ---- the check ----

        /// <summary>
        /// Reads the feed and compares the tool's version with current. An automatic check reads
        /// nothing while the automatic-check setting is off, and reports a skipped version as
        /// Skipped; a manual check ignores both. Never throws: a feed that can't be read is Failed.
        /// </summary>
        public static async Task<CheckResult> CheckAsync(string toolId, Version current, bool manual = false) {
            if (!manual && !AutoCheck(toolId)) return new CheckResult { Result = Result.NotChecked };
            try {
                UpdateFeed feed;
                using (WebClient web = new WebClient())
                using (MemoryStream json = new MemoryStream(await web.DownloadDataTaskAsync(FeedUrl)))
                    feed = (UpdateFeed)new DataContractJsonSerializer(typeof(UpdateFeed)).ReadObject(json);
                UpdateInfo info = feed.Tools == null ? null : feed.Tools.Find(t => t.Id == toolId);
                if (info == null || info.Parsed <= current) return new CheckResult { Result = Result.UpToDate, Info = info };
                bool skipped = !manual && ParseVersion(Pref(toolId + ".skip")) == info.Parsed;
                return new CheckResult { Result = skipped ? Result.Skipped : Result.UpdateAvailable, Info = info };
            } catch (Exception e) {
                return new CheckResult { Result = Result.Failed, Error = e.Message };
            }
        }

        // ---- the user's choices: one small key=value file per user ----

        private static readonly object prefsGate = new object();

        private static string PrefsPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALSARIX", "updates.ini"); }
        }

        private static string Pref(string key) {
            lock (prefsGate) {
                if (!File.Exists(PrefsPath)) return null;
                foreach (string line in File.ReadAllLines(PrefsPath))
                    if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
                return null;
            }
        }

        private static void SetPref(string key, string value) {
            lock (prefsGate) {
                List<string> lines = new List<string>(File.Exists(PrefsPath) ? File.ReadAllLines(PrefsPath) : new string[0]);
                lines.RemoveAll(l => l.StartsWith(key + "="));
                lines.Add(key + "=" + value);
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
                File.WriteAllLines(PrefsPath, lines);
            }
        }

        public static void Skip(string toolId, string version) { SetPref(toolId + ".skip", version); }

        /// <summary>True until the user turns it off.</summary>
        public static bool AutoCheck(string toolId) { return Pref(toolId + ".auto") != "false"; }

        public static void SetAutoCheck(string toolId, bool on) { SetPref(toolId + ".auto", on ? "true" : "false"); }

        // ---- download ----

        /// <summary>Downloads into a new temp folder under fileName, reporting 0..1; returns the file's path.</summary>
        public static async Task<string> DownloadAsync(string url, string fileName, IProgress<double> progress) {
            string dir = Path.Combine(Path.GetTempPath(), "VALSARIX-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, fileName);
            await DownloadTo(url, file, progress);
            return file;
        }

        private static async Task DownloadTo(string url, string file, IProgress<double> progress) {
            progress.Report(0);
            using (WebClient web = new WebClient()) {
                web.DownloadProgressChanged += (s, e) => { if (e.TotalBytesToReceive > 0) progress.Report((double)e.BytesReceived / e.TotalBytesToReceive); };
                await web.DownloadFileTaskAsync(url, file);
            }
            progress.Report(1);
        }

        // ---- install ----

        /// <summary>
        /// A file that is replaced is first moved aside as &lt;name&gt;.old, since a running program
        /// keeps its own files open; CleanupSimHub or the next update removes it.
        /// </summary>
        private static void MoveAside(string path) {
            if (!File.Exists(path)) return;
            if (File.Exists(path + ".old")) File.Delete(path + ".old");
            File.Move(path, path + ".old");
        }

        /// <summary>Extracts every file entry of the zip to the path dest gives it (null: left out).</summary>
        private static void Unpack(string zip, Func<ZipArchiveEntry, string> dest) {
            using (ZipArchive pack = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in pack.Entries) {
                    string path = e.Name == "" ? null : dest(e);   // an empty name is a folder
                    if (path == null) continue;
                    MoveAside(path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    e.ExtractToFile(path);
                }
        }

        /// <summary>
        /// Installs a SimHub plugin pack: entries under the pack's top folder Extras/ go into
        /// extrasDir, all others into simHubDir at their own path. An existing settingsFileName is
        /// kept. UnauthorizedAccessException goes out to the caller.
        /// </summary>
        public static void InstallSimHubPack(string zip, string simHubDir, string extrasDir, string settingsFileName) {
            Unpack(zip, e => {
                string rel = e.FullName.Replace('\\', '/');
                string path = rel.StartsWith("Extras/", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(extrasDir, rel.Substring("Extras/".Length)) : Path.Combine(simHubDir, rel);
                return e.Name.Equals(settingsFileName, StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? null : path;
            });
        }

        /// <summary>
        /// Deletes the .old files an install left in simHubDir and in each DashTemplates/&lt;folder&gt;.
        /// A file that can't be deleted yet stays for the next start.
        /// </summary>
        public static void CleanupSimHub(string simHubDir, string[] dashFolders) {
            List<string> dirs = new List<string> { simHubDir };
            foreach (string f in dashFolders) dirs.Add(Path.Combine(simHubDir, "DashTemplates", f));
            foreach (string dir in dirs) {
                if (!Directory.Exists(dir)) continue;
                foreach (string old in Directory.GetFiles(dir, "*.old"))
                    try { File.Delete(old); } catch { }
            }
        }

        /// <summary>Opens the address in the user's browser; a failure is swallowed.</summary>
        public static void OpenUrl(string url) {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ---- the other update types, for the other VALSARIX tools ----

        public static string DefaultAppRoot(string type) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALSARIX", type);
        }

        /// <summary>
        /// "simple": copies the downloaded file into folder (null: the running program's), the old
        /// one aside as .old, and starts info.Exe from there when set. Returns the bar's message.
        /// </summary>
        public static string InstallApp(UpdateInfo info, string file, string folder) {
            folder = folder ?? AppDomain.CurrentDomain.BaseDirectory;
            string dest = Path.Combine(folder, Path.GetFileName(file));
            MoveAside(dest);
            File.Copy(file, dest);
            string exe = Launch(info, folder);
            return exe == "" ? "v" + info.Version + " installed to:  " + folder : "v" + info.Version + " installed, app restarted:  " + exe;
        }

        /// <summary>Starts info.Exe from folder when set; returns its path, else "".</summary>
        private static string Launch(UpdateInfo info, string folder) {
            if (string.IsNullOrEmpty(info.Exe)) return "";
            string exe = Path.Combine(folder, info.Exe);
            Process.Start(exe);
            return exe;
        }

        /// <summary>
        /// Downloads info.Url and extracts the zip into folder (null: DefaultAppRoot(info.Type)),
        /// then starts info.Exe when set. Returns the started program's path, else "".
        /// </summary>
        public static async Task<string> InstallAppAsync(UpdateInfo info, string folder, IProgress<double> progress) {
            string zip = await DownloadAsync(info.Url, info.FileName, progress);
            folder = folder ?? DefaultAppRoot(info.Type);
            Unpack(zip, e => Path.Combine(folder, e.FullName));
            return Launch(info, folder);
        }

        /// <summary>"archive-hub": downloads the zip into DefaultAppRoot(info.Type)/Updates/Local, where the Hub picks it up; returns that folder.</summary>
        public static async Task<string> InstallHubAsync(UpdateInfo info, IProgress<double> progress) {
            string dest = Path.Combine(DefaultAppRoot(info.Type), "Updates", "Local");
            Directory.CreateDirectory(dest);
            await DownloadTo(info.Url, Path.Combine(dest, info.FileName), progress);
            return dest;
        }
    }
}
