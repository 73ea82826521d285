/*
 * Hosts an embedded HTML configurator inside a WPF control, with a version bar, an update banner
 * and a "Check for updates" button above it. When the control loads, Start brings up WebView2
 * once, loads the page from an assembly resource and routes the page's web messages to OnMessage.
 * OnMessage uses the small Field reader to get the message's "type". A "load" message is answered
 * with the settings file text, wrapped by Quote. A "save" message writes the page's json through a
 * temporary file and replies with a "saved" result. Replies go out through Post, and web links are
 * handed to the system browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using static SimHub.Logging;
using SimHub.Plugins;
using Valsarix.Updater;

namespace QuareDex.DisplayDash {
  /// <summary>
  /// The Designer window. It hosts the embedded configurator page in WebView2
  /// and answers the web messages the page sends:
  ///
  ///   load          -&gt; &lt;the settings file, or null&gt;
  ///   save          -&gt; that same file, replaced, + &quot;saved&quot;
  /// </summary>
  public class ConfiguratorView : UserControl
  {
    /// <summary>
    /// The CoreWebView2 behind this control exists only after Start's EnsureCoreWebView2Async
    /// completes, and until then Post's swallowed exception drops any reply.
    /// </summary>
    private readonly WebView2 web;
    private readonly TextBlock status;
    private readonly DirtyUpdateBanner banner;
    /// <summary>
    /// WPF can raise Loaded more than once, for example when the control is re-added to the visual
    /// tree, so this flag keeps Start from creating a second environment.
    /// </summary>
    private bool started;

    public ConfiguratorView()
    {
      Background = new SolidColorBrush(Color.FromRgb( 5,  7, 12));
      MinHeight  = 760;

      var holder = new Grid();

      status = new TextBlock {
        Text       = "Loading the VALSARIX configurator…",
        Foreground = new SolidColorBrush(Color.FromRgb(95, 122, 138)),
        Margin     = new Thickness(16), TextWrapping = TextWrapping.Wrap
      };
      // The status text shares the grid cell with the web view, which draws on top of it. Start
      // collapses the text on success, and on failure the text is replaced with the error.
      holder.Children.Add(status);

      web = new WebView2();
      holder.Children.Add(web);

      banner = new DirtyUpdateBanner(DisplayDashPlugin.UpdateId, "DisplayDash");
      banner.CurrentVersion = () => DisplayDashPlugin.RunningVersion;
      // The returned text is the success message. The LED re-import hint is added only when the
      // release notes contain "LED profile", in any letter case.
      banner.Installer = (info, zip) => {
        DirtyUpdate.InstallSimHubPack(zip, DisplayDashPlugin.SimHubDir, DisplayDashPlugin.ExtrasDir,
                                      DisplayDashPlugin.SettingsFileName);
        bool newLeds = (info.Notes ?? "").IndexOf("LED profile",
                                                  StringComparison.OrdinalIgnoreCase) >= 0;
        return "Updated to v" + info.Version
             + ". Close SimHub and start it again to finish."
             + (newLeds
                 ? "\nThe LED profile changed too: after the restart, import it again"
                   + " in Devices > DisplayDash > LEDs from " + DisplayDashPlugin.ExtrasDir
                 : "")
             + "\nYour knob and colour settings are kept.";
      };
      banner.AccessDeniedText = "Windows didn't allow DisplayDash to replace its files" +
        " in the SimHub folder. Download the update from the Changelog page and copy the" +
        " files in by hand (SimHub closed).";
      banner.Margin = new Thickness(14, 10, 14, 4);

      var check = new Button
      { Content = "Check for updates", Padding = new Thickness(10, 3, 10, 3), FontSize = 12,
        Cursor = Cursors.Hand,
        Background = new SolidColorBrush(Color.FromRgb(20, 26, 34)),
        Foreground = new SolidColorBrush(Color.FromRgb(200, 210, 220)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(42, 52, 64)),
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(14, 8, 14, 0) };
      // A manual check resets the banner first and passes true, where the automatic check on load
      // passes false.
      check.Click += async (s, ev) =>
      {
        banner.Reset();
        await banner.CheckAsync(true);
      };

      var ver = new TextBlock { Text = "VALSARIX DisplayDash " + DisplayDashPlugin.Version,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromRgb(95, 122, 138)),
        Margin = new Thickness(14, 8, 0, 0) };

      var versionBar = new DockPanel();
      // The button docks right, and the version text is the last child, so it fills the remaining
      // width to its left.
      DockPanel.SetDock(check, Dock.Right);
      versionBar.Children.Add(check);
      versionBar.Children.Add(ver);

      // The version bar and banner stack at the top in the order they are added, and holder, as
      // the last child, fills the rest.
      var root = new DockPanel();
      DockPanel.SetDock(versionBar, Dock.Top);
      DockPanel.SetDock(banner, Dock.Top);
      root.Children.Add(versionBar);
      root.Children.Add(banner);
      root.Children.Add(holder);

      Content = root;
      Loaded += (s, e) => Start();
      // A failed check keeps whatever the banner already knew.
      Loaded += async (s, e) => { try { await banner.CheckAsync(false); } catch { } };
    }

    /// <summary>Opens a link in the user's own browser; a failure is only logged.</summary>
    private static void OpenExternal(string uri)
    {
      // UseShellExecute makes the URI open with its registered handler rather than being run as a
      // program.
      try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
      catch (Exception ex) { Current.Error("VALSARIX DisplayDash: could not open " + uri, ex); }
    }

    private static string LoadPage()
    {
      var asm = Assembly.GetExecutingAssembly();
      // The resource name is the default namespace plus the file name. If the resource is missing,
      // the stream is null and the reader throws, which Start's catch reports in the status text.
      using (var stream = asm.GetManifestResourceStream("QuareDex.DisplayDash.configurator.html"))
      using (var reader = new StreamReader(stream, Encoding.UTF8))
        return reader.ReadToEnd();
    }

    private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
      string msg;
      // A message posted as something other than a string makes this call throw, and such messages
      // are ignored without a reply.
      try { msg = e.TryGetWebMessageAsString(); } catch { return; }

      // A missing or unknown type yields null or an unmatched value, and then nothing is answered.
      string type = Field(msg, "type");

      if (type == "load")
      {
        string json = null;
        try { if (File.Exists(DisplayDashPlugin.SettingsPath)) json = File.ReadAllText(DisplayDashPlugin.SettingsPath, Encoding.UTF8); }
        catch (Exception ex) { Current.Error("VALSARIX DisplayDash: read failed", ex); }
        // The file text is sent as a JSON string, not as an object. For example, a file containing
        // {"a":1} becomes {"type":"load","json":"{\"a\":1}"}, and the page has to parse it itself.
        Post("{\"type\":\"load\",\"json\":" + (json == null ? "null" : Quote(json)) + "}");
        return;
      }
      if (type == "save")
      {
        string json = Field(msg, "json");
        try
        {
          string path = DisplayDashPlugin.SettingsPath;
          Directory.CreateDirectory(Path.GetDirectoryName(path));

          // Writing to ".tmp" first means a failed write leaves the existing settings untouched.
          // The old file is deleted before the move because File.Move does not overwrite.
          string tmp = path + ".tmp";
          // new UTF8Encoding(false) writes no byte-order mark.
          File.WriteAllText(tmp, json, new UTF8Encoding(false));
          if (File.Exists(path)) File.Delete(path);
          File.Move(tmp, path);
          Post("{\"type\":\"saved\",\"ok\":true}");
        }
        catch (Exception ex)      { Current.Error("VALSARIX DisplayDash: save failed", ex);
                                    // The exception message is quoted into the reply, so the page
                                    // can show why the save failed.
                                    Post("{\"type\":\"saved\",\"ok\":false,\"error\":" + Quote(ex.Message) + "}"); }
      }
    }

    private void Post(string json)
    {
      // The send is queued on the UI thread. Any failure, such as CoreWebView2 not existing yet,
      // is swallowed.
      Dispatcher.BeginInvoke(new Action(() => { try { web.CoreWebView2.PostWebMessageAsString(json); } catch { } }));
    }

    /// <summary>A tiny reader for the page's own little messages. Not a general
    /// JSON parser, on purpose: the messages it has to read are one-level
    /// objects this page wrote itself, with string values.</summary>
    private static string Field(string obj, string name)
    {
      // Matches the first occurrence of the quoted name. For example, with
      // {"type":"save","json":"{\"a\":1}"} and name "json", it finds the tag, skips the colon and
      // spaces, steps past the opening quote, turns \" into " and stops at the next bare quote,
      // returning {"a":1}.
      string tag = "\"" + name + "\"";
      int k = obj.IndexOf(tag, StringComparison.Ordinal);
      if (k < 0) return null;

      k = obj.IndexOf(':', k + tag.Length) + 1;
      while (k < obj.Length && char.IsWhiteSpace(obj[k])) k++;
      // Values that are not strings, such as numbers, null or nested objects, give null.
      if (k >= obj.Length || obj[k] != '"') return null;

      var sb = new StringBuilder();
      for (k++; k < obj.Length; k++)
      {
        char c = obj[k];
        if (c == '"') break;
        if (c == '\\' && k + 1 < obj.Length)
        {
          char n = obj[++k];
          switch (n)
          {
            case 'n': sb.Append('\n'); break;
            case 'r': sb.Append('\r'); break;
            case 't': sb.Append('\t'); break;
            case 'b': sb.Append('\b'); break;
            case 'f': sb.Append('\f'); break;
            case 'u': sb.Append((char)Convert.ToInt32(obj.Substring(k + 1, 4), 16)); k += 4; break;
            // This covers \", \\ and \/, each of which stands for the character itself.
            default:  sb.Append(n); break;
          }
        }
        else sb.Append(c);
      }
      return sb.ToString();
    }

    private static string Quote(string s)
    {
      var sb = new StringBuilder("\"");
      foreach (char c in s)
      {
        switch (c)
        {
          case '"':  sb.Append("\\\""); break;
          case '\\': sb.Append("\\\\"); break;
          case '\n': sb.Append("\\n");  break;
          case '\r': sb.Append("\\r");  break;
          case '\t': sb.Append("\\t");  break;
          default:   if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                     else         sb.Append(c);
                     break;
        }
      }
      return sb.Append('"').ToString();
    }

    private async void Start()
    {
      // Exactly once.
      if (started) return;
      started = true;

      try
      {
        // Gives WebView2 its own writable user data folder under the local application data
        // folder.
        string root = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "VALSARIX", "DisplayDash", "WebView2");
        Directory.CreateDirectory(root);

        // A null first argument makes WebView2 use the installed runtime.
        var env = await CoreWebView2Environment.CreateAsync(null, root, null);
        await web.EnsureCoreWebView2Async(env);

        // This is the same colour as the control's background, so the area does not show a
        // different colour before the page paints.
        web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 5, 7, 12);
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.IsStatusBarEnabled = false;

        // Subscribing before NavigateToString ensures the page's first "load" message is not
        // missed.
        web.CoreWebView2.WebMessageReceived += OnMessage;

        // Never let the control wander off to another page: new windows and
        // web links open in the user's browser instead.
        web.CoreWebView2.NewWindowRequested += (s, a) => { a.Handled = true; OpenExternal(a.Uri); };
        web.CoreWebView2.NavigationStarting += (s, a) =>
        {
          // Only http and https navigations are cancelled, and other schemes go ahead, which lets
          // the string-loaded page itself load.
          if (a.Uri != null && (a.Uri.StartsWith("http://") || a.Uri.StartsWith("https://")))
          {
            a.Cancel = true;
            OpenExternal(a.Uri);
          }
        };

        web.CoreWebView2.NavigateToString(LoadPage());

        status.Visibility = Visibility.Collapsed;
      }
      catch (Exception ex)
      {
        // On failure the status text stays visible and shows the exception message.
        status.Text = "The configurator needs the Microsoft Edge WebView2 Runtime, which comes"
                    + " with Windows 10/11.\n\n" + ex.Message;
        Current.Error("VALSARIX DisplayDash: WebView2 failed to start", ex);
      }
    }
  }
}
