using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// A ready-made "new version available" bar - the same one DIRTY Hub, PADDOCK and
// the Plugin Manager use. Drop it at the top of a dash app's window and call
// CheckAsync() once, e.g. on startup:
//
//     DirtyUpdateBanner banner = new DirtyUpdateBanner("mydash", "My dash App");
//     rootPanel.Children.Insert(0, banner);
//     banner.CheckAsync(false);   // automatic, quiet check
//
// Needs DirtyUpdate.cs beside it. Everything local (download + install) runs
// automatically with a progress bar. It works in any window style - it is
// a plain Border, not a Window.

namespace Valsarix.Updater {
    /// <summary>
    /// Collapsed until CheckAsync finds a newer version or a manual check has something to report;
    /// a quiet check with no update leaves it hidden.
    /// </summary>
    public class DirtyUpdateBanner : Border {
        private readonly string toolId, toolName;
        private UpdateInfo info;

        private readonly TextBlock title = new TextBlock(), notes = new TextBlock(), status = new TextBlock();
        private readonly Button whatsNew, changelog, update, skip, close;
        private readonly ProgressBar bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        private readonly CheckBox auto;
        /// <summary>
        /// Set only by DoUpdate. It makes CheckAsync and further update clicks return at once, so a
        /// check can't overwrite the bar during a download.
        /// </summary>
        private bool busy;

        // Optional overrides (set these right after construction):
        // current app version, and the installer for locally-run apps.
        // Default: read the version from the running executable.
        public Func<Version> CurrentVersion;
        // Installer for SIMPLE-type tools - the banner already fetches the new
        // file into a temp folder and shows its progress. Override only if your
        // update needs a special treatment (batch helper, config merge, repair...):
        // receives the update info and the downloaded file path, returns the message.
        // Default: DirtyUpdate.InstallApp (also relaunches a Hub/PADDOCK build).
        public Func<UpdateInfo, string, string> Installer;

        // Shown when the update can't replace files (Program Files). Default is
        // Hub-flavoured ("download it from the Changelog"); PADDOCK and single-exe
        // dash apps overwrite this with an archive-based hint.
        public string AccessDeniedText =
            "Windows didn't allow replacing the files in this folder. Move the app to a folder like Documents, or download the update from the Changelog page.";

        public DirtyUpdateBanner(string toolId, string toolName) {
            this.toolId = toolId; this.toolName = toolName;
            Background = B("#3A1416");
            BorderBrush = B("#E03030");
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(12, 8, 12, 8);
            Margin = new Thickness(0, 0, 0, 10);
            // Stays hidden until CheckAsync decides there is something to show.
            Visibility = Visibility.Collapsed;

            StackPanel root = new StackPanel();

            DockPanel head = new DockPanel();
            StackPanel btns = new StackPanel { Orientation = Orientation.Horizontal };
            whatsNew  = Btn("What's new", (s, e) => notes.Visibility = notes.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
            // With no check result or an empty Changelog, a fixed fallback page opens instead.
            changelog = Btn("Changelog",  (s, e) => DirtyUpdate.OpenUrl((info != null && info.Changelog != "") ? info.Changelog : "https://chat.example/invite"));
            update    = Btn("Update now", async (s, e) => await DoUpdate());
            update.Background = B("#E03030");
            update.BorderBrush = B("#FF6060");
            update.FontWeight = FontWeights.SemiBold;
            // Records the skipped version only when a check result exists; the bar hides either
            // way.
            skip      = Btn("Skip this version", (s, e) => { if (info != null) DirtyUpdate.Skip(toolId, info.Version); Hide(); });
            // Only hides; the next check shows the bar again.
            close     = Btn("✕", (s, e) => Hide()); close.ToolTip = "Remind me next time";
            foreach (Button b in new Button[] { whatsNew, changelog, update, skip, close }) btns.Children.Add(b);
            // The buttons must be docked and added before the title, because the DockPanel's last
            // child fills the space that is left.
            DockPanel.SetDock(btns, Dock.Right);
            head.Children.Add(btns);

            title.FontWeight = FontWeights.Bold; title.FontSize = 14; title.Foreground = Brushes.White;
            title.VerticalAlignment = VerticalAlignment.Center; title.TextWrapping = TextWrapping.Wrap;
            head.Children.Add(title);
            root.Children.Add(head);

            notes.Foreground = B("#DDDDDD"); notes.TextWrapping = TextWrapping.Wrap;
            notes.Margin = new Thickness(0, 6, 0, 0);
            notes.Visibility = Visibility.Collapsed;
            root.Children.Add(notes);

            root.Children.Add(bar);

            status.Foreground = B("#BBBBBB"); status.TextWrapping = TextWrapping.Wrap;
            status.Margin = new Thickness(0, 4, 0, 0);
            status.Visibility = Visibility.Collapsed;
            root.Children.Add(status);

            // The initial state is set before the handlers are attached, so loading the setting
            // doesn't write it back.
            auto = new CheckBox { Content = "Check for " + toolName + " updates automatically", IsChecked = DirtyUpdate.AutoCheck(toolId), Foreground = B("#9A9A9A"), Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
            auto.Checked   += (s, e) => DirtyUpdate.SetAutoCheck(toolId, true);
            auto.Unchecked += (s, e) => DirtyUpdate.SetAutoCheck(toolId, false);
            root.Children.Add(auto);

            Child = root;
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared between elements.
        /// </summary>
        private static Brush B(string h) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(h); b.Freeze(); return b; }
        private static Button Btn(string t, RoutedEventHandler h) {
            Button b = new Button(); b.Content = t; b.Margin = new Thickness(6, 0, 0, 0); b.Padding = new Thickness(10, 4, 10, 4);
            b.Background = B("#3A3A3A"); b.Foreground = Brushes.White; b.BorderBrush = B("#555555");
            b.Click += h; return b;
        }
        private void Hide() { Visibility = Visibility.Collapsed; }
        /// <summary>
        /// Puts the bar back as a new one is: hidden, title in its first colour, status empty.
        /// Does nothing while an update runs.
        /// </summary>
        public void Reset() {
            if (busy) return;
            Hide();
            title.Foreground = Brushes.White;
            Say("");
        }
        /// <summary>
        /// Empty text hides the status line; a null colour falls back to the default grey.
        /// </summary>
        private void Say(string text, Brush fg = null) { status.Text = text; status.Foreground = fg ?? B("#BBBBBB"); status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible; }

        // ---- the actual check (never blocks the window; Task lets you await it) ----
        public async Task CheckAsync(bool manual) {
            if (busy) return;
            // GetEntryAssembly is the process's own executable, so a banner hosted inside another
            // program reports that program's version unless CurrentVersion is set.
            Version current = CurrentVersion != null ? CurrentVersion() : DirtyUpdate.CurrentVersion(Assembly.GetEntryAssembly());
            var r = await DirtyUpdate.CheckAsync(toolId, current, manual);

            // Any other result on an automatic check changes nothing, so automatic checks stay
            // silent.
            if (r.Result == DirtyUpdate.Result.UpdateAvailable) {
                info = r.Info;
                title.Text = "Update available: " + toolName + " v" + info.Version + "   (you have v" + current + ")";
                notes.Text = info.Notes;
                whatsNew.Visibility = string.IsNullOrWhiteSpace(info.Notes) ? Visibility.Collapsed : Visibility.Visible;
                // A finished or failed DoUpdate can leave the buttons disabled and the title red, so
                // a later check puts both back.
                update.Visibility = skip.Visibility = Visibility.Visible; update.IsEnabled = skip.IsEnabled = true;
                title.Foreground = Brushes.White;
                Say("");
                Visibility = Visibility.Visible;
            } else if (manual) {
                // Nothing newer (or can't say): report it right here - no window, no popup.
                info = r.Info;
                // Every result except Failed is reported as up to date.
                title.Foreground = Brushes.White;
                title.Text = (r.Result == DirtyUpdate.Result.Failed) ? "Couldn't check for updates" : ("You're up to date – " + toolName + " v" + current);
                notes.Visibility = Visibility.Collapsed;
                whatsNew.Visibility = update.Visibility = skip.Visibility = Visibility.Collapsed;
                Say((r.Result == DirtyUpdate.Result.Failed) ? ("No connection to the VALSARIX website (" + r.Error + "). Try again later.") : "");
                Visibility = Visibility.Visible;
            }
        }

        // Downloads the newest version in the background (progress bar) and
        // installs it - all without leaving the window.
        //   simple       -> background download into a temp folder, then (Installer)
        //   archive-hub  -> zip fetched in the background straight into DIRTY Hub\Updates\Local
        // The window keeps working during the download (Task instead of blocking modal).
        private async Task DoUpdate() {
            if (busy || info == null) return;
            // Disabled before the first await, so a double click can't start a second download.
            busy = true; update.IsEnabled = false; skip.IsEnabled = false;
            bar.Value = 0; bar.Visibility = Visibility.Visible;
            // Progress created on the UI thread posts its callbacks back there. The bar runs from
            // 0 to 1, so 0.25 shows a quarter done.
            Progress<double> progress = new Progress<double>(p => bar.Value = p);
            try {
                string msg;
                // Only "simple" and "archive-hub" are matched here; every other Type, including
                // empty, takes the InstallAppAsync path.
                if (info.Type == "simple") {
                    string file = await DirtyUpdate.DownloadAsync(info.Url, info.FileName, progress);
                    msg = Installer != null ? Installer(info, file) : DirtyUpdate.InstallApp(info, file, null);   // also relaunches a Hub/PADDOCK build
                } else if (info.Type == "archive-hub") {
                    string dest = await DirtyUpdate.InstallHubAsync(info, progress);
                    msg = "v" + info.Version + " installed to:  " + dest + "    (The new Hub restarts automatically - if nothing happened, start it again from Start.)";
                } else {
                    string exe = await DirtyUpdate.InstallAppAsync(info, null, progress);   // also relaunches a Hub/PADDOCK build
                    // An empty exe means nothing was relaunched, so the message shows the default
                    // install folder instead.
                    msg = (exe != "") ? ("v" + info.Version + " installed, app restarted:  " + exe) : ("v" + info.Version + " installed to:  " + DirtyUpdate.DefaultAppRoot(info.Type));
                }
                title.Text = "Updated to " + toolName + " v" + info.Version;
                title.Foreground = Brushes.White;
                bar.Visibility = Visibility.Collapsed;
                whatsNew.Visibility = update.Visibility = skip.Visibility = Visibility.Collapsed;
                // For plugin types, and for an empty Type, this message is replaced just below
                // with one that adds the SimHub restart hint.
                Say(msg, B("#7CCF7C"));
                // plugin updates need a SimHub restart - say so right here
                if (info.Type == "" || info.Type == "plugin-simhub" || info.Type == "plugin-dsu") Say(msg + "    Restart SimHub to use it.", B("#7CCF7C"));
            } catch (UnauthorizedAccessException) {
                // Program Files etc. when the app was NOT started as admin.
                title.Text = "No permission for this folder";
                title.Foreground = B("#E03030");
                bar.Visibility = Visibility.Collapsed;
                Say(AccessDeniedText);
                // Both buttons come back so the user can retry after moving the app, or skip this
                // version.
                update.IsEnabled = skip.IsEnabled = true;
            } catch (Exception ex) {
                title.Text = "Update failed";
                bar.Visibility = Visibility.Collapsed;
                // InnerException has the real cause (e.g. the --update flag an
                // old Hub build doesn't know yet) - show it, not just the wrapper
                Exception e = ex.InnerException != null ? ex.InnerException : ex;
                Say("The new version didn't start. Please install it from the VALSARIX Changelog page.\nDetails: " + e.Message, B("#E08060"));
                update.IsEnabled = skip.IsEnabled = true;   // retry or skip is possible
            } finally {
                // Runs on every path, so a failed install doesn't block later checks or retries.
                busy = false;
            }
        }
    }
}
