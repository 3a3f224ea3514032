/*
 * Runs a borderless WPF setup window that gets a browser package and then runs that package
 * silently. The package is either cut out of this executable's own tail or downloaded from a
 * release manifest and checked against its SHA-256. The constructor parses command-line switches,
 * loads the themed XAML and wires the buttons, and on Loaded starts Prepare in the background so
 * the package is often ready before Install is pressed. StartInstall, Prepare and RunInstall
 * coordinate through the payload, ready, wantInstall and installStarted fields: whichever finds
 * the package present while an install is wanted starts RunInstall, which its guard lets run only
 * once at a time. Status marshals progress updates to the dispatcher, so worker threads call it
 * freely, and Finish and RunInstall meet through finishing and installed so the result page
 * appears whichever ends last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace WebfaringSetup
{
    // ────────────────────────────────────────────────────────────────
    // The setup window.
    // ────────────────────────────────────────────────────────────────
    class SetupWindow : Window
    {
        /// <summary>
        /// Sent in the User-Agent header of both the manifest request and the package request.
        /// </summary>
        const string Version = "0.4.6";

        /// <summary>
        /// Command-line switches keyed without their leading dashes; a switch with no value maps to
        /// "1".
        /// </summary>
        readonly Dictionary<string, string> opts = new Dictionary<string, string>();
        /// <summary>
        /// Windows' app light setting as read at startup; Colours lets --light or --dark override
        /// it.
        /// </summary>
        readonly bool light;
        FrameworkElement root;
        /// <summary>
        /// Cancelled by TryClose; only the download loop checks it.
        /// </summary>
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Release release;
        /// <summary>
        /// Full path of the package executable once unpacked or downloaded; null before that, or
        /// again after Try again finds the file gone.
        /// </summary>
        string payload;
        /// <summary>
        /// The running or finished Prepare task; StartInstall starts a new one only when this one
        /// is null or completed.
        /// </summary>
        Task<string> ready;
        /// <summary>
        /// installStarted keeps RunInstall from running twice and is cleared on failure;
        /// wantInstall tells a still-running Prepare to go straight on to RunInstall.
        /// </summary>
        bool installStarted, installed, wantInstall;
        /// <summary>
        /// installDir stays null unless the user picks a folder, and then no /D= argument is passed
        /// to the installer.
        /// </summary>
        string installDir, installedExe, lastError;
        /// <summary>
        /// resultOk decides what the primary result button does; finishing records that Finish was
        /// pressed before the install completed.
        /// </summary>
        bool resultOk, finishing;
        /// <summary>
        /// Static because the static FindInstalledExe sets it; true when the copy found is
        /// registered under HKLM, which selects the all-users installer arguments.
        /// </summary>
        static bool machineWide;

        public SetupWindow(string[] args)
        {
            // For example "--manifest feed.json --light" gives opts["manifest"] = "feed.json" and
            // opts["light"] = "1"; the next argument is taken as the value only when it doesn't
            // start with "--".
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--"))
                    opts[args[i].Substring(2)] =
                        i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "1";

            light = WindowsUsesLight();

            Title = "Webfaring Setup";
            Width = 852;
            Height = 592;
            ResizeMode = ResizeMode.CanMinimize;
            // With no system frame the title bar and buttons come from the XAML, so dragging,
            // minimise and close are wired by hand below.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            try
            {
                var icon = new IconBitmapDecoder(Res("icon.ico"),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Keeps the widest frame in the icon; any decode failure leaves the default window
                // icon.
                BitmapFrame best = icon.Frames[0];
                foreach (var f in icon.Frames) if (f.PixelWidth > best.PixelWidth) best = f;
                Icon = best;
            }
            catch { }

            // Colours fills the placeholders before parsing, so the light or dark palette is fixed
            // for the window's lifetime.
            root = (FrameworkElement)XamlReader.Parse(Colours(ReadText("Setup.xaml")));
            Content = root;

            var logo = new BitmapImage();
            logo.BeginInit();
            logo.StreamSource = Res("logo-lockup.png");
            logo.CacheOption = BitmapCacheOption.OnLoad;
            logo.EndInit();
            El<Image>("Logo").Source = logo;
            El<TextBlock>("By").Margin = new Thickness(42, 0, 0, 0);

            // ── Wire up ──
            El<FrameworkElement>("TitleBar").MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
            El<Button>("MinBtn").Click += (s, e) => WindowState = WindowState.Minimized;
            El<Button>("CloseBtn").Click += (s, e) => TryClose();
            El<Button>("OptionsBtn").Click += (s, e) =>
            {
                var o = El<FrameworkElement>("Options");
                // The Options and Features panels share one spot: showing one collapses the other,
                // and the button label follows.
                bool show = o.Visibility != Visibility.Visible;
                o.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                El<FrameworkElement>("Features").Visibility = show ? Visibility.Collapsed : Visibility.Visible;
                El<Button>("OptionsBtn").Content = show ? "Hide options" : "Options";
            };
            El<Button>("ChangeDir").Click += (s, e) => PickDir();
            El<Button>("InstallBtn").Click += (s, e) => StartInstall();
            El<Button>("FinishBtn").Click += (s, e) => Finish();
            El<Button>("ResultPrimary").Click += (s, e) =>
            {
                // On success this opens the browser and closes. On failure it retries:
                // installStarted is cleared so RunInstall can run again, and payload is dropped if
                // its file has vanished, so StartInstall fetches it anew.
                if (resultOk) { OpenWebfaring(); Close(); }
                else { installStarted = false;
                       if (payload != null && !File.Exists(payload)) payload = null;
                       StartInstall(); }
            };
            El<Button>("ResultSecondary").Click += (s, e) => Close();
            El<Button>("ResultLink").Click += (s, e) => Open("https://downloads.example/webfaring/");
            KeyDown += (s, e) => { if (e.Key == Key.Escape) TryClose(); };

            // ── Choices made last time, and a copy already installed ──
            var saved = ReadSettings();
            // Missing keys fall back to system mode and the classic theme; any unrecognised mode
            // value also selects ModeSystem.
            string mode = saved.ContainsKey("mode") ? saved["mode"] as string : "system";
            string theme = saved.ContainsKey("theme") ? saved["theme"] as string : "classic";
            El<RadioButton>(mode == "light" ? "ModeLight" : mode == "dark" ? "ModeDark" : "ModeSystem").IsChecked = true;
            El<RadioButton>(theme == "glass" ? "ThemeGlass" : "ThemeClassic").IsChecked = true;
            // FindInstalledExe also sets machineWide here. A found copy switches the welcome page
            // to update wording and pins its folder by disabling ChangeDir.
            installedExe = FindInstalledExe();
            El<TextBlock>("DirText").Text = installedExe != null ? Path.GetDirectoryName(installedExe) : DefaultDir();
            if (installedExe != null)
            {
                El<TextBlock>("WelcomeTitle").Text = "Update Webfaring";
                El<Button>("InstallBtn").Content = "Update Webfaring";
                El<Button>("ChangeDir").IsEnabled = false;
                if (machineWide)
                    El<TextBlock>("Note").Text = "Webfaring is installed for everyone on this PC, so Windows asks for permission to update it. Your bookmarks and settings are kept.";
            }

            // Start getting things ready straight away.
            Loaded += (s, e) =>
            {
                // The progress area starts Hidden, so it keeps its space, and Prepare's download
                // path turns it on.
                ShowProgress(false);
                // Development: drive any page and screenshot it without doing anything.
                if (opts.ContainsKey("shot")) { DevShot(); return; }
                if (opts.ContainsKey("download-only")) { DevDownload(); return; }
                // Started from the Loaded handler on the UI thread, so Prepare's code after each
                // await resumes on the UI thread and can touch elements directly.
                ready = Prepare();
            };
        }

        // ── Where the installer gets Webfaring from ──
        // Inside this file: a package bundled in (offline install).
        // Otherwise: the newest release, downloaded and verified.
        async Task<string> Prepare()
        {
            try
            {
                long len;
                // A bundled package skips the network entirely; HasPayload returns its stored
                // length in len.
                if (HasPayload(out len))
                {
                    Status("Getting Webfaring ready", "", 0);
                    payload = await Task.Run(() => Unpack(len));
                    Status("Ready to install", "", 1);
                    // If Install was pressed while this was still working, StartInstall left the
                    // start of the install to this point.
                    if (wantInstall) RunInstall();
                    return payload;
                }
                Status("Checking for the newest Webfaring", "", 0);
                release = await Task.Run(() => FetchRelease());
                El<TextBlock>("WelcomeTitle").Text = installedExe != null
                    ? "Update Webfaring to " + release.Version
                    : "The browser for every screen.";
                ShowProgress(true);
                payload = await Task.Run(() => Download(release));
                Status("Downloaded and checked", MB(release.Size) + " MB", 1);
                if (wantInstall) RunInstall();
                return payload;
            }
            catch (Exception ex)
            {
                // When no install has been requested yet, a failure only shows a status line;
                // ready is then completed, so the next StartInstall runs Prepare again.
                lastError = ex.Message;
                if (wantInstall) Fail(ex.Message);
                else Status("Couldn't get Webfaring yet", "Install tries again", 0);
                return null;
            }
        }

        static long ContentEnd(FileStream f)
        {
            // Where this executable's own content ends: where its certificate
            // starts if it is signed (the PE certificate table's position and
            // length are kept in the optional header), else the end of the file.
            try
            {
                var r = new BinaryReader(f);
                // Offset 0x3C holds the file position of the PE header, and the optional header
                // begins 24 bytes after it.
                f.Seek(0x3C, SeekOrigin.Begin);
                int pe = r.ReadInt32();
                f.Seek(pe + 24, SeekOrigin.Begin);
                ushort magic = r.ReadUInt16();
                // 0x20B marks a PE32+ optional header, whose data directories start at offset 112
                // rather than 96; entry 4, at 8 bytes per entry, is the certificate table.
                long dataDirs = pe + 24 + (magic == 0x20B ? 112 : 96);
                f.Seek(dataDirs + 4 * 8, SeekOrigin.Begin);
                uint certAddr = r.ReadUInt32(), certLen = r.ReadUInt32();
                // For this table the address is a file offset, which is where the signature
                // begins; an entry reaching past the file, or any read error, falls back to the
                // file length.
                if (certAddr > 0 && certLen > 0 && certAddr + certLen <= f.Length)
                    return certAddr;
            }
            catch { }
            return f.Length;
        }

        bool HasPayload(out long len)
        {
            len = 0;
            using (var f = File.OpenRead(Assembly.GetExecutingAssembly().Location))
            {
                long entryEnd = ContentEnd(f);
                if (entryEnd < 16) return false;
                // The 16 bytes just before the content end form a trailer: an Int64 payload length
                // in the first 8 and an 8-character ASCII mark in the last 8.
                f.Seek(entryEnd - 16, SeekOrigin.Begin);
                byte[] tail = new byte[16];
                f.Read(tail, 0, 16);
                if (Encoding.ASCII.GetString(tail, 8, 8) != Info.PayloadMark) return false;
                len = BitConverter.ToInt64(tail, 0);
                // The length must be positive and smaller than the content end; otherwise the
                // executable is treated as having no bundled package.
                return len > 0 && len < entryEnd;
            }
        }

        string Unpack(long len)
        {
            string dir = WorkDir();
            string package = Path.Combine(dir, "Webfaring-package.exe");
            using (var src = File.OpenRead(Assembly.GetExecutingAssembly().Location))
            using (var dst = File.Create(package))
            {
                // The package lies just before the trailer: with a content end of 5000 and len
                // 3000, copying starts at 5000 - 16 - 3000 = 1984.
                src.Seek(ContentEnd(src) - 16 - len, SeekOrigin.Begin);
                byte[] buf = new byte[1 << 20];
                long left = len;
                while (left > 0)
                {
                    // Copies in 1 MiB chunks; a read that returns nothing before len bytes arrive
                    // means the file is truncated.
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) throw new IOException("This installer file is incomplete. Download it again.");
                    dst.Write(buf, 0, n);
                    left -= n;
                }
            }
            return package;
        }

        Release FetchRelease()
        {
            string manifest = opts.ContainsKey("manifest") ? opts["manifest"] :
                "https://downloads.example/webfaring/latest.json";
            string text;
            // A --manifest value naming an existing file is read locally; anything else is fetched
            // as a URL.
            if (File.Exists(manifest)) text = File.ReadAllText(manifest);
            else
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = "WebfaringSetup/" + Version;
                        // The tick-count parameter makes every request URL distinct; "&" or "?" is
                        // chosen by whether the URL already has a query.
                        text = wc.DownloadString(manifest + (manifest.Contains("?") ? "&" : "?") +
                            "t=" + DateTime.UtcNow.Ticks);
                    }
                }
                catch (WebException) { throw new Exception(
                    "This PC isn't connected to the internet, or downloads.example can't be reached."); }
            var m = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            Dictionary<string, object> files = (Dictionary<string, object>)m["files"];
            // PROCESSOR_ARCHITEW6432 holds the real architecture when the process runs under
            // WOW64, so ARM64 in either variable selects the arm64 entry; a manifest without that
            // entry falls back to x64.
            string name = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "ARM64" ||
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "ARM64"
                    ? "arm64" : "x64";
            if (!files.ContainsKey(name)) name = "x64";
            var f = (Dictionary<string, object>)files[name];
            // The hash is lower-cased to match the lowercase hex that Sha returns.
            return new Release { Version = (string)m["version"], Url = (string)f["url"],
                Sha256 = ((string)f["sha256"]).ToLowerInvariant(), Size = Convert.ToInt64(f["size"]) };
        }

        string Download(Release r)
        {
            string dir = WorkDir();
            string dest = Path.Combine(dir, "Webfaring-" + r.Version + ".exe");
            // A finished file from an earlier run is reused only if its hash still matches.
            if (File.Exists(dest) && Sha(dest) == r.Sha256) return dest;   // downloaded already
            string part = dest + ".part";
            // A flaky connection mustn't make the user start over - keep what has
            // arrived, reconnect, ask only for the rest.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A part file larger than the expected size can't be resumed and is discarded;
                    // one of exactly that size skips the request and goes to the hash check.
                    if (have > r.Size) { File.Delete(part); have = 0; }
                    if (have < r.Size)
                    {
                        var req = (HttpWebRequest)WebRequest.Create(r.Url);
                        req.UserAgent = "WebfaringSetup/" + Version;
                        req.ReadWriteTimeout = 30000;
                        // Asks only for the bytes from offset have onward.
                        if (have > 0) req.AddRange(have);
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // A server that ignores the range sends the whole file, so have drops
                            // to 0 and the part file is recreated instead of appended to.
                            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                            using (var input = resp.GetResponseStream())
                            using (var output = new FileStream(part,
                                have > 0 ? FileMode.Append : FileMode.Create))
                            {
                                byte[] buf = new byte[64 * 1024];
                                var sw = Stopwatch.StartNew();
                                long first = have, readSoFar = have; double shown = 0;
                                int n;
                                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                                {
                                    // Checked on each chunk; after TryClose the
                                    // OperationCanceledException is rethrown past the retry
                                    // handler.
                                    cancel.Token.ThrowIfCancellationRequested();
                                    output.Write(buf, 0, n);
                                    readSoFar += n;
                                    double t = sw.Elapsed.TotalSeconds;
                                    // Refreshes the status at most about five times a second.
                                    if (t - shown > 0.2)
                                    {
                                        shown = t;
                                        // Speed counts only bytes from this connection, over at
                                        // least half a second: 12 MiB in 2 s is 6 MiB/s, and 60
                                        // MiB still to come gives TimeLeft(10).
                                        double speed = (readSoFar - first) / Math.Max(0.5, t);
                                        string left = speed > 0 ? TimeLeft((r.Size - readSoFar) / speed) : "";
                                        // The bar fills to 90% during the transfer; later steps
                                        // set it to 92, 94, 95 and 100%.
                                        Status("Downloading Webfaring " + r.Version,
                                            MB(readSoFar) + " of " + MB(r.Size) + " MB  ·  " +
                                            (speed / 1048576.0).ToString("0.0") + " MB/s" +
                                            (left != "" ? "  ·  " + left : ""),
                                            0.90 * readSoFar / r.Size);
                                    }
                                }
                            }
                        }
                    }
                    Status("Checking the download", "", 0.92);
                    // A mismatched file is deleted so the next attempt starts from zero, and its
                    // message is matched below to stop retrying.
                    if (Sha(part) != r.Sha256)
                    { File.Delete(part);
                        throw new Exception("The download didn't match Webfaring's published fingerprint, so it was thrown away."); }
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                    return dest;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Only a hash mismatch or the fourth failure stops retrying; a WebException at
                    // that point becomes a message saying progress is kept, since the part file
                    // stays.
                    if (attempt >= 4 || ex.Message.StartsWith("The download didn't match"))
                        throw new Exception(ex is WebException
                            ? "The connection dropped while downloading. Your progress is kept: try again to continue."
                            : ex.Message);
                    Status("Connection interrupted, trying again", "", -1);
                    // Waits grow with each attempt: 1.5 s, then 3 s, then 4.5 s.
                    Thread.Sleep(1500 * attempt);
                }
            }
        }

        // ── Installing ──
        void StartInstall()
        {
            wantInstall = true;
            ShowPage("Personalise");
            ShowProgress(true);
            // With a package at hand the install starts now. Otherwise a new Prepare starts if the
            // last one ended, and a running one calls RunInstall itself once it sees wantInstall.
            if (payload != null) { RunInstall(); return; }
            if (ready == null || ready.IsCompleted) ready = Prepare();
            else Status("Downloading Webfaring", "", -1);
        }

        void RunInstall()
        {
            // Second and later calls return at once until a failure clears the flag.
            if (installStarted) return;
            installStarted = true;
            // This runs off the UI thread, so UI state is read through OnUi and updates go through
            // Status or the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    // A copy still running is asked to close first, and stopped if it doesn't.
                    var open = Process.GetProcessesByName("Webfaring");
                    // Each running process gets a close request first, then each gets up to 8 s to
                    // exit before it is killed; errors for a single process are ignored.
                    if (open.Length > 0)
                    {
                        Status("Closing Webfaring to update it", "Your tabs come back when it opens", 0.94);
                        foreach (var p in open) try { p.CloseMainWindow(); } catch { }
                        foreach (var p in open) try { if (!p.WaitForExit(8000)) p.Kill(); } catch { }
                    }
                    Status("Installing Webfaring", "", 0.95);
                    // OnUi reads the checkbox synchronously on the UI thread, since this code runs
                    // on a worker.
                    string args = (machineWide ? "/S /allusers" : "/S /currentuser") +
                        (OnUi(() => El<CheckBox>("DesktopBox").IsChecked == true) ? "" : " /nodesktop");
                    if (installDir != null) args += " /D=" + installDir;
                    var p2 = Process.Start(new ProcessStartInfo(payload, args) { UseShellExecute = false });
                    p2.WaitForExit();
                    // Any nonzero exit code from the silent installer fails the install and is
                    // shown with its code.
                    if (p2.ExitCode != 0)
                        throw new Exception("Windows stopped the installation (code " + p2.ExitCode + "). Restart the PC and try again.");
                    // Success is confirmed by re-reading the uninstall registry entries, which
                    // also refreshes the path that OpenWebfaring launches.
                    installedExe = FindInstalledExe();
                    if (installedExe == null)
                        throw new Exception("Webfaring installed, but Windows didn't record where. Try again.");
                    installed = true;
                    Status("Webfaring is installed", "", 1);
                    Dispatcher.Invoke(() => El<Button>("FinishBtn").Content = "Open Webfaring");
                    // If Finish was pressed during the install, its waiting state is resolved here
                    // by calling Done.
                    if (OnUi(() => finishing)) Dispatcher.Invoke((Action)Done);
                }
                catch (Exception ex)
                {
                    // Clearing the flag lets Try again run RunInstall once more.
                    installStarted = false;
                    Dispatcher.Invoke(() => Fail(ex.Message));
                }
            });
        }

        void Finish()
        {
            finishing = true;
            // Before the install completes, the button is only disabled; RunInstall calls Done
            // once it sees finishing, or Fail replaces the page with an error.
            if (installed) { Done(); return; }
            var b = El<Button>("FinishBtn");
            b.IsEnabled = false;
            b.Content = "Finishing";
        }

        void Done()
        {
            SaveChoices();
            bool launch = El<CheckBox>("LaunchBox").IsChecked == true;
            bool makeDefault = El<CheckBox>("DefaultBox").IsChecked == true;
            ShowProgress(false);
            ShowResult(true, "Webfaring is ready.",
                "Find it in the Start menu" + (El<CheckBox>("DesktopBox").IsChecked == true ? " and on your desktop" : "") + "." +
                (makeDefault ? " Windows is asking you to choose Webfaring as your default browser." : ""));
            // Opens the Windows default-apps settings page rather than setting the default itself.
            if (makeDefault) Open("ms-settings:defaultapps?registeredAppUser=Webfaring");
            if (launch)
            {
                OpenWebfaring();
                // Closes the window 2.5 s after launching the browser; without launch the result
                // page stays until the user closes it.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                t.Tick += (s, e) => { t.Stop(); Close(); };
                t.Start();
            }
        }

        void Fail(string message)
        {
            ShowProgress(false);
            ShowResult(false, "Webfaring couldn't be installed", message);
        }

        // ── Result page ──
        void ShowResult(bool ok, string title, string text)
        {
            ShowPage("Result");
            El<TextBlock>("ResultTitle").Text = title;
            El<TextBlock>("ResultText").Text = text;
            El<TextBlock>("ResultIcon").Text = ok ? "\uE73E" : "\uE7BA";
            El<TextBlock>("ResultIcon").Foreground = ok ? Brush("#0B92F1") : Brush("#F5A524");
            El<Border>("ResultBadge").Background = ok ? Brush("#1A0B92F1") : Brush("#1AF5A524");
            // Read by the primary result button to choose between opening the browser and trying
            // again.
            resultOk = ok;
            El<Button>("ResultPrimary").Content = ok ? "Open Webfaring" : "Try again";
            // The download-page link is shown only on failure.
            El<Button>("ResultLink").Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        }

        void SaveChoices()
        {
            try
            {
                // Starts from the existing settings so that keys this installer doesn't set are
                // written back unchanged; any error is swallowed.
                var main = ReadSettings();
                main["mode"] = El<RadioButton>("ModeLight").IsChecked == true ? "light"
                             : El<RadioButton>("ModeDark").IsChecked == true ? "dark" : "system";
                main["theme"] = El<RadioButton>("ThemeGlass").IsChecked == true ? "glass" : "classic";
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Webfaring");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "settings.json"), new JavaScriptSerializer().Serialize(main));
            }
            catch { }
        }

        static Dictionary<string, object> ReadSettings()
        {
            try
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Webfaring", "settings.json");
                // A missing file, malformed JSON or non-object content all give an empty
                // dictionary.
                if (File.Exists(f)) return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(f));
            }
            catch { }
            return new Dictionary<string, object>();
        }

        void OpenWebfaring()
        {
            if (installedExe != null && File.Exists(installedExe)) Open(installedExe);
        }

        // ── Where Webfaring lives ──
        // Windows records an installed copy for uninstalling, per user or for the
        // whole PC; the icon it lists is the browser's own executable.
        static string FindInstalledExe()
        {
            // HKCU is searched before HKLM, so a per-user copy wins; the first matching entry
            // whose icon file exists is returned.
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (key == null) continue;
                foreach (string sub in key.GetSubKeyNames())
                using (var k = key.OpenSubKey(sub))
                {
                    if (k == null || (k.GetValue("DisplayName") as string) != "Webfaring") continue;
                    string icon = k.GetValue("DisplayIcon") as string;
                    if (string.IsNullOrEmpty(icon)) continue;
                    // DisplayIcon has the form path,index and may be quoted; only the path is
                    // kept.
                    string exe = icon.Split(',')[0].Trim('"');
                    if (File.Exists(exe)) { machineWide = root == Registry.LocalMachine; return exe; }
                }
            }
            return null;
        }

        static string DefaultDir()
        {
            // No admin rights needed; per user, off the profile, like any app.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Webfaring");
        }

        void PickDir()
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose where to install Webfaring",
                ShowNewFolderButton = true,
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The product-named subfolder is appended, so the install never goes straight into
                // the chosen folder.
                installDir = Path.Combine(dlg.SelectedPath, "Webfaring");
                El<TextBlock>("DirText").Text = installDir;
            }
        }

        void TryClose()
        {
            // While an install runs, close and Escape only show a wait message; otherwise the
            // download is cancelled before closing.
            if (installStarted && !installed) { Status("Installing Webfaring: please wait a moment", "", -1); return; }
            cancel.Cancel();
            Close();
        }

        // ── Small bits of UI ──
        void ShowPage(string page)
        {
            // Exactly one of the three pages is visible after each call.
            foreach (var p in new[] { "Welcome", "Personalise", "Result" })
                El<FrameworkElement>(p).Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        }

        void ShowProgress(bool on)
        {
            El<FrameworkElement>("ProgressArea").Visibility = on ? Visibility.Visible : Visibility.Hidden;
        }

        void Status(string text, string detail, double fraction)
        {
            // BeginInvoke queues the update without blocking, so any thread may call this. A
            // negative fraction leaves the bar as it is; otherwise the width is taken from the
            // track's current ActualWidth, so 0.4 of a 500-pixel track gives 200.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                El<TextBlock>("ProgressText").Text = text;
                El<TextBlock>("ProgressDetail").Text = detail;
                if (fraction >= 0)
                {
                    var fill = El<Border>("ProgressFill");
                    var track = (FrameworkElement)fill.Parent;
                    fill.Width = Math.Max(0, track.ActualWidth * Math.Min(1, fraction));
                }
            }));
        }

        /// <summary>
        /// Looks up a named element in the parsed XAML; a name that isn't found gives null.
        /// </summary>
        T El<T>(string name) where T : class { return (T)root.FindName(name); }
        /// <summary>
        /// Blocks the calling thread until f has run on the UI thread, and returns its result.
        /// </summary>
        T OnUi<T>(Func<T> f) { return Dispatcher.Invoke(f); }

        static SolidColorBrush Brush(string hex)
        { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }

        static void Open(string target)
        {
            // Shell-executes paths and URIs alike; failures are ignored.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch { }
        }

        static string WorkDir()
        {
            // Not the Downloads folder.
            string d = Path.Combine(Path.GetTempPath(), "WebfaringSetup");
            Directory.CreateDirectory(d);
            return d;
        }

        static string Sha(string file)
        {
            // Turns the hyphenated uppercase hex from BitConverter into plain lowercase hex to
            // compare with the manifest.
            using (var fs = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Mebibytes to one decimal: 1048576 bytes gives "1.0", 1572864 gives "1.5".
        /// </summary>
        static string MB(long bytes) { return (bytes / 1048576.0).ToString("0.0"); }

        static string TimeLeft(double s)
        {
            if (s < 5) return "a few seconds left";
            // Rounds up to 5 s steps under a minute, then to whole minutes: 23 s gives "about 25 s
            // left", 130 s gives "about 3 min left".
            if (s < 60) return "about " + ((int)Math.Ceiling(s / 5.0)) * 5 + " s left";
            return "about " + (int)Math.Ceiling(s / 60.0) + " min left";
        }

        static bool WindowsUsesLight()
        {
            try
            {
                // A missing key or value counts as dark.
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return k != null && Convert.ToInt32(k.GetValue("AppsUseLightTheme", 0)) == 1;
            }
            catch { return false; }
        }

        string Colours(string xaml)
        {
            // Follows Windows' light or dark setting; --light or --dark force one.
            bool l = light;
            if (opts.ContainsKey("light")) l = true;
            // Checked after --light, so --dark wins when both are given.
            if (opts.ContainsKey("dark")) l = false;
            var c = l ? new Dictionary<string, string>
            {
                ["BG"] = "#FAF8FAFD", ["EDGE"] = "#FFFFFFFF", ["PANEL"] = "#B3FFFFFF", ["LINE"] = "#1A0F172A",
                ["HOVER"] = "#0D0F172A", ["TEXT"] = "#0F172A", ["SEGBG"] = "#0F0F172A", ["DIM"] = "#475569",
                ["MUTE"] = "#7C8AA0", ["TRACK"] = "#260F172A", ["SEGON"] = "#FFFFFFFF",
                ["FOOT"] = "#08FFFFFF", ["SHADOW"] = "0.18", ["GLOW1"] = "#1A0B92F1", ["GLOW2"] = "#107C3AED",
                ["PREV_BG"] = "#EEF1F6", ["PREV_TILE"] = "#FFFFFF", ["PREV_GLASS"] = "#B3FFFFFF",
                ["PREV_EDGE"] = "#FFFFFF",
            }
            : new Dictionary<string, string>
            {
                ["BG"] = "#FA0A0F1C", ["EDGE"] = "#29FFFFFF", ["PANEL"] = "#0DFFFFFF", ["LINE"] = "#1AFFFFFF",
                ["HOVER"] = "#14FFFFFF", ["TEXT"] = "#EEF2FF", ["SEGBG"] = "#0DFFFFFF", ["DIM"] = "#A3ADC2",
                ["MUTE"] = "#6B7489", ["TRACK"] = "#24FFFFFF", ["SEGON"] = "#24FFFFFF",
                ["FOOT"] = "#08FFFFFF", ["SHADOW"] = "0.5", ["GLOW1"] = "#1F0B92F1", ["GLOW2"] = "#147C3AED",
                ["PREV_BG"] = "#05070D", ["PREV_TILE"] = "#1A2333", ["PREV_GLASS"] = "#1FFFFFFF",
                ["PREV_EDGE"] = "#61FFFFFF",
            };
            // Replaces every {{KEY}} placeholder with its palette value.
            foreach (var kv in c) xaml = xaml.Replace("{{" + kv.Key + "}}", kv.Value);
            return xaml;
        }

        static Stream Res(string name)
        { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

        /// <summary>
        /// The resource name must match an embedded manifest resource.
        /// </summary>
        static string ReadText(string name)
        { using (var r = new StreamReader(Res(name))) return r.ReadToEnd(); }

        // Download-only mode: unpacks or downloads the package, writes the
        // outcome to the file given, then exits.
        async void DevDownload()
        {
            string answer;
            try
            {
                long len;
                if (HasPayload(out len))
                    answer = "ok unpacked " + await Task.Run(() => Unpack(len));
                else
                {
                    Release r = await Task.Run(() => FetchRelease());
                    answer = "ok " + await Task.Run(() => Download(r));
                }
            }
            catch (Exception ex) { answer = "error " + ex.Message; }
            // Writes "ok unpacked <path>", "ok <path>" or "error <message>" to the file named by
            // the switch, then closes without installing.
            File.WriteAllText(opts["download-only"], answer);
            Close();
        }

        void DevShot()
        {
            // Drives any page to a state and writes it out as a PNG. Without
            // --page, the window is captured exactly as it opens.
            string page = opts.ContainsKey("page") ? opts["page"] : "welcome";
            // The options view is reached by raising the button's Click, so it goes through the
            // same toggle as a real click.
            if (page == "options") El<Button>("OptionsBtn").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (page == "personalise")
            {
                ShowPage("Personalise");
                ShowProgress(true);
                Status("Downloading Webfaring 0.4.4", "41.3 of 96.8 MB  ·  6.2 MB/s  ·  about 10 s left", 0.4);
            }
            if (page == "done") ShowResult(true, "Webfaring is ready.",
                "Find it in the Start menu and on your desktop.");
            if (page == "error") ShowResult(false, "Webfaring couldn't be installed",
                "This PC isn't connected to the internet, or downloads.example can't be reached.");
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                // Status is sent again after 700 ms because the fill width comes from the track's
                // ActualWidth, which may still be zero before the first layout.
                if (page == "personalise")
                    Status("Downloading Webfaring 0.4.4", "41.3 of 96.8 MB  ·  6.2 MB/s  ·  about 10 s left", 0.4);
                var t2 = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                t2.Tick += (f, r) =>
                {
                    t2.Stop();
                    // Renders the whole window at its current size and 96 DPI to the PNG path
                    // given by --shot, then closes.
                    var rtb = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(root);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    using (var fs = File.Create(opts["shot"])) enc.Save(fs);
                    Close();
                };
                t2.Start();
            };
            t.Start();
        }
    }
}
