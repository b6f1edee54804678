/*
 * Runs a tray icon for a local dye-controller gateway on port 8878, and also acts as an elevated
 * command-line helper. Main sends connect, disconnect and reconnect arguments to Command, which
 * returns a numeric exit code. Any other accepted argument starts a single tray instance guarded
 * by a session mutex and builds the menu. Every ten seconds that instance polls the gateway status
 * through TrayStatusPoller and checks active.json for a newer copy of itself to hand over to.
 * TrayStyle themes the menu from a preferences file or the Windows setting, and TrayOptions keeps
 * the per-user start-at-login choice in the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using PrireZo.Desktop;

internal static class DyeTray
{
    /// <summary>
    /// Shared base folder: Command reads Data\control.key from it, and refresh reads active.json
    /// and limits hand-off targets to its Versions subfolder.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoDyeController");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string Dashboard = "http://localhost:8878/";
    /// <summary>
    /// Assigned only inside Main's tray block, so Balloon works only while the tray is running.
    /// </summary>
    private static NotifyIcon icon;
    /// <summary>
    /// Single-flight flag for Control, so a second menu click is ignored until the elevated child
    /// has finished and the completion handler has reset it.
    /// </summary>
    private static bool busy;

    private static void Open(string view)
    {
        string desktop = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrireZo-Dye-Desktop.exe");
        if (File.Exists(desktop) && view == "machines") { Process.Start(new ProcessStartInfo(desktop) { UseShellExecute = true }); return; }
        // Mono 6.8 fails every URL started with UseShellExecute, so on Unix the URL goes to xdg-open.
        string url = Dashboard + "?view=" + view;
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true });
    }
    private static void Balloon(string message)
    {
        icon.ShowBalloonTip(4000, "PrireZo Dye Controller", message, ToolTipIcon.Info);
    }
    /// <summary>
    /// The proxy is disabled so loopback traffic is never sent through a system proxy. Redirects
    /// are off so a response can only come from this address. Both timeouts are 3.5 seconds.
    /// </summary>
    private static HttpWebRequest Request(string path, string method)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8878" + path);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 3500;
        request.ReadWriteTimeout = 3500;
        request.Method = method;
        return request;
    }
    /// <summary>
    /// Exit codes: 3 when not elevated, 2 for an unknown action, 4 when the session probe lacks the
    /// gateway header, 0 for HTTP 200, and 5 for any other response GetResponse returns without
    /// throwing. Any exception, including a missing key file or an error status, gives 1.
    /// </summary>
    private static int Command(string action)
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 3;
        if (action != "connect" && action != "disconnect" && action != "reconnect") return 2;
        try
        {
            // Checks that the listener answers with the gateway header before the control key is
            // read and sent to it.
            using (HttpWebResponse response = (HttpWebResponse)Request("/api/session", "GET").GetResponse())
                if (response.Headers["X-PrireZo-Dye-Gateway"] != "1") return 4;
            HttpWebRequest request = Request("/api/internal/" + action, "POST");
            // The POST has no body, so its length is declared as zero.
            request.ContentLength = 0;
            // Trim drops the trailing newline or spaces that a key file usually has.
            request.Headers["X-PrireZo-Control"] = File.ReadAllText(Path.Combine(Root, "Data\\control.key")).Trim();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return response.StatusCode == HttpStatusCode.OK ? 0 : 5;
        }
        catch { return 1; }
    }
    /// <summary>
    /// Relaunches this executable with the runas verb and "--action", so the elevated child goes
    /// through Main into Command. If the UAC prompt is declined, Process.Start throws, e.Error is
    /// set and the Administrator message is shown.
    /// </summary>
    private static void Control(string action)
    {
        if (busy) return;
        busy = true;
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += (sender, e) =>
        {
            using (Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--" + action) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
            {
                process.WaitForExit();
                e.Result = process.ExitCode;
            }
        };
        worker.RunWorkerCompleted += (sender, e) =>
        {
            busy = false;
            // Exit code 0 shows one message for disconnect and a shared one for connect and
            // reconnect. Any nonzero code points the user to the dashboard.
            Balloon(e.Error != null ? "Tindakan belum dijalankan. Izin Administrator diperlukan." : (int)e.Result == 0 ? (action == "disconnect" ? "Pengumpulan mesin dijeda. Antrean cloud tetap dikirim." : "Gateway disambungkan kembali.") : "Buka dashboard untuk memeriksa penghubung.");
            worker.Dispose();
        };
        worker.RunWorkerAsync();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // No argument means "--startup". More than one argument is rejected with exit code 2.
        if (args.Length > 1) return 2;
        string action = args.Length == 1 ? args[0] : "--startup";
        if (action == "--connect" || action == "--disconnect" || action == "--reconnect") return Command(action.Substring(2));
        if (action != "--startup" && action != "--open" && action != "--show-tray") return 2;
        // Only "--startup" respects the saved preference. "--open" and "--show-tray" always start
        // the tray.
        if (!TrayOptions.ShouldStart(action != "--startup", TrayOptions.StartupEnabled("Dyeing"))) return 0;
        bool owner = false;
        // The Local\ prefix scopes the mutex to the current session. The 2.5-second wait gives an
        // instance that is handing over time to exit and release the mutex.
        using (Mutex guard = new Mutex(false, "Local\\PrireZo-DyeController-Tray"))
        {
            try
            {
                try { owner = guard.WaitOne(2500); }
                catch (AbandonedMutexException) { owner = true; }
                // A second instance exits quietly unless it was asked to open, in which case it
                // only opens the machines view.
                if (!owner) { if (action == "--open") Open("machines"); return 0; }
                Application.EnableVisualStyles();
                using (ContextMenuStrip menu = new ContextMenuStrip())
                using (icon = new NotifyIcon())
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                {
                    // Disabled label whose text the update delegate rewrites after each poll.
                    ToolStripItem status = menu.Items.Add("Memeriksa penghubung lokal"); status.Enabled = false;
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add("Buka aplikasi", null, delegate { Open("machines"); });
                    menu.Items.Add("Periksa pembaruan", null, delegate { Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrireZo-Dye-Controller-Update.exe"), "--manual") { UseShellExecute = true }); });
                    ToolStripMenuItem tools = new ToolStripMenuItem("Alat aplikasi"); menu.Items.Add(tools);
                    tools.DropDownItems.Add("Semua mesin", null, delegate { Open("machines"); });
                    tools.DropDownItems.Add("Lihat batch", null, delegate { Open("batch"); });
                    tools.DropDownItems.Add("Control panel", null, delegate { Open("control"); });
                    tools.DropDownItems.Add("Log MES", null, delegate { Open("meslog"); });
                    tools.DropDownItems.Add("Histori", null, delegate { Open("history"); });
                    tools.DropDownItems.Add("Pengaturan", null, delegate { Open("settings"); });
                    tools.DropDownItems.Add(new ToolStripSeparator());
                    tools.DropDownItems.Add("Mesin utama · Sambungkan", null, delegate { Control("connect"); });
                    tools.DropDownItems.Add("Mesin utama · Putuskan", null, delegate { Control("disconnect"); });
                    tools.DropDownItems.Add("Mesin utama · Sambung ulang", null, delegate { Control("reconnect"); });
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(TrayOptions.StartupItem(delegate { return TrayOptions.StartupEnabled("Dyeing"); }, delegate(bool value) { TrayOptions.SaveStartup("Dyeing", value); }, delegate(Exception ex) { Balloon("Pengaturan startup belum tersimpan. Silakan coba kembali."); }));
                    menu.Items.Add(new ToolStripSeparator());
                    // ExitThread ends Application.Run below. The icon is then hidden and the mutex
                    // released in finally.
                    ToolStripItem quit = menu.Items.Add("Keluar dari tray", null, delegate { Application.ExitThread(); });
                    quit.ToolTipText = "Tutup ikon saja. Layanan lokal tetap berjalan.";
                    TrayStyle.Apply(menu);
                    icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    icon.Text = "PrireZo Dye Central Monitoring";
                    icon.ContextMenuStrip = menu;
                    icon.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Open("machines"); };
                    icon.Visible = true;
                    // Runs on the UI thread through the poller. Any failure, including a null
                    // body, leaves active false. If the three fields match but "cloud" is missing,
                    // active is already true and cloud stays "unknown", which gives the "belum
                    // diperiksa" status.
                    Action<string> update = delegate(string body)
                    {
                        bool active = false;
                        string cloud = "unknown";
                        try
                        {
                            Dictionary<string, object> value = Json.Deserialize<Dictionary<string, object>>(body);
                            active = (string)value["schema"] == "prirezo.tray.status.v1" && (string)value["product"] == "dyeing" && (string)value["local"] == "active";
                            cloud = (string)value["cloud"];
                        }
                        catch { }
                        status.Text = TrayOptions.Status(active, cloud);
                        string text = "PrireZo Dye | " + status.Text;
                        // NotifyIcon rejects tooltip text longer than 63 characters, so longer
                        // text is cut to that length.
                        icon.Text = text.Length <= 63 ? text : text.Substring(0, 63);
                    };
                    using (TrayStatusPoller poller = new TrayStatusPoller(menu, "http://127.0.0.1:8878/api/tray/status", update))
                    {
                        // Starts a status poll, then tries a version hand-off. The "app" folder
                        // from active.json plus this executable's file name must resolve under
                        // Root\Versions\. The trailing separator keeps a sibling such as
                        // "Versions2" out. The path must also differ from the running executable
                        // and exist.
                        Action refresh = delegate
                        {
                            poller.Refresh();
                            try
                            {
                                Dictionary<string, object> current = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "active.json")));
                                string next = Path.GetFullPath(Path.Combine((string)current["app"], Path.GetFileName(Application.ExecutablePath)));
                                string versions = Path.GetFullPath(Path.Combine(Root, "Versions")) + Path.DirectorySeparatorChar;
                                if (next.StartsWith(versions, StringComparison.OrdinalIgnoreCase) && !next.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) && File.Exists(next))
                                {
                                    // "--show-tray" makes the new copy start even when
                                    // start-at-login is off. It then waits on the mutex this
                                    // instance releases after ExitThread.
                                    Process.Start(new ProcessStartInfo(next, "--show-tray") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                                    Application.ExitThread();
                                }
                            }
                            catch { }
                        };
                        timer.Interval = 10000; timer.Tick += delegate { refresh(); };
                        // The first refresh runs at once rather than after the first ten-second
                        // tick.
                        refresh(); timer.Start();
                        if (action == "--open") Open("machines");
                        // A message loop with no form. It runs until ExitThread is called from the
                        // quit item or a hand-off.
                        Application.Run();
                        icon.Visible = false;
                    }
                }
            }
            finally
            {
                // Released only when acquired, because releasing an unowned mutex throws.
                if (owner) guard.ReleaseMutex();
            }
        }
        return 0;
    }
}

namespace PrireZo.Desktop
{
    /// <summary>
    /// Gives the tray menu light or dark colours. The choice is evaluated again each time the menu
    /// opens, so a theme change shows up without restarting.
    /// </summary>
    public static class TrayStyle
    {
        /// <summary>
        /// Image-margin gradients are flattened to the background colour, separators reuse the
        /// border colour, and check backgrounds reuse the selection colour.
        /// </summary>
        private sealed class Palette : ProfessionalColorTable
        {
            private readonly bool light;
            public Palette(bool value) { light = value; }
            public override Color ToolStripDropDownBackground { get { return light ? Color.White : Color.FromArgb(20, 35, 48); } }
            public override Color ImageMarginGradientBegin { get { return ToolStripDropDownBackground; } }
            public override Color ImageMarginGradientMiddle { get { return ToolStripDropDownBackground; } }
            public override Color ImageMarginGradientEnd { get { return ToolStripDropDownBackground; } }
            public override Color MenuItemSelected { get { return light ? Color.FromArgb(214, 239, 237) : Color.FromArgb(16, 92, 99); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(16, 125, 128); } }
            public override Color MenuBorder { get { return light ? Color.FromArgb(198, 212, 224) : Color.FromArgb(42, 61, 77); } }
            public override Color SeparatorDark { get { return MenuBorder; } }
            public override Color SeparatorLight { get { return MenuBorder; } }
            public override Color CheckBackground { get { return MenuItemSelected; } }
            public override Color CheckSelectedBackground { get { return MenuItemSelected; } }
            public override Color CheckPressedBackground { get { return MenuItemSelected; } }
        }
        private sealed class Renderer : ToolStripProfessionalRenderer
        {
            private readonly bool light;
            /// <summary>
            /// RoundedEdges is turned off so the menu has square corners.
            /// </summary>
            public Renderer(bool value) : base(new Palette(value)) { light = value; RoundedEdges = false; }
            /// <summary>
            /// Text colour depends on Enabled, so the disabled status line draws dimmer than the
            /// clickable items.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? (light ? Color.FromArgb(20, 35, 48) : Color.FromArgb(237, 245, 251)) : (light ? Color.FromArgb(82, 103, 122) : Color.FromArgb(157, 176, 193)); base.OnRenderItemText(e); }
            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { e.ArrowColor = light ? Color.FromArgb(8, 102, 107) : Color.FromArgb(99, 216, 205); base.OnRenderArrow(e); }
            /// <summary>
            /// Draws a tick through three points in place of the default check glyph. For a 16x16
            /// area at the origin, the points are (2,8), (7,13) and (14,3).
            /// </summary>
            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { Rectangle area = e.ImageRectangle; Color color = light ? Color.FromArgb(8, 102, 107) : Color.FromArgb(99, 216, 205); using (Pen pen = new Pen(color, 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) e.Graphics.DrawLines(pen, new[] { new Point(area.Left + 2, area.Top + area.Height / 2), new Point(area.Left + area.Width / 2 - 1, area.Bottom - 3), new Point(area.Right - 2, area.Top + 3) }); }
        }
        public static void Apply(ContextMenuStrip menu)
        {
            menu.Font = new Font("Segoe UI", 10f);
            menu.ShowImageMargin = false;
            // The check margin is kept so the start-at-login item can show its tick.
            menu.ShowCheckMargin = true;
            menu.Padding = new Padding(5);
            Refresh(menu);
            // Each opening builds a new Renderer from the current theme.
            menu.Opening += delegate { Refresh(menu); };
        }
        /// <summary>
        /// Reads "Theme" from preferences.json only when the file is under 1 MiB. An explicit light
        /// or dark value decides. "system", no match or no file falls back to AppsUseLightTheme
        /// equal to 1. A missing key or any exception means dark.
        /// </summary>
        private static bool Light()
        {
            try
            {
                string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireZo\\Station\\preferences.json");
                if (File.Exists(settings) && new FileInfo(settings).Length < 1048576)
                {
                    string theme = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(settings), "\"Theme\"\\s*:\\s*\"(light|dark|system)\"").Groups[1].Value;
                    if (theme == "light") return true; if (theme == "dark") return false;
                }
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize")) return key != null && Equals(key.GetValue("AppsUseLightTheme"), 1);
            }
            catch { return false; }
        }
        private static void Refresh(ContextMenuStrip menu)
        {
            bool light = Light();
            menu.Renderer = new Renderer(light);
            ApplyItems(menu, light);
        }
        /// <summary>
        /// Walks submenus recursively and gives each drop-down the parent's font and renderer, so
        /// nested items match the top level.
        /// </summary>
        private static void ApplyItems(ToolStrip menu, bool light)
        {
            menu.BackColor = light ? Color.White : Color.FromArgb(20, 35, 48);
            menu.ForeColor = light ? Color.FromArgb(20, 35, 48) : Color.FromArgb(237, 245, 251);
            foreach (ToolStripItem item in menu.Items)
            {
                item.Padding = new Padding(10, 5, 10, 5);
                ToolStripMenuItem child = item as ToolStripMenuItem;
                if (child != null && child.HasDropDownItems) { child.DropDown.Font = menu.Font; child.DropDown.Renderer = menu.Renderer; ToolStripDropDownMenu drop = child.DropDown as ToolStripDropDownMenu; if (drop != null) { drop.ShowImageMargin = false; drop.ShowCheckMargin = true; } ApplyItems(child.DropDown, light); }
            }
        }
    }
    public static class TrayOptions
    {
        public const string StartupLabel = "Jalankan tray saat masuk Windows";
        /// <summary>
        /// Only "Dyeing" and "Stanter" are accepted. StartupEnabled turns the exception into false,
        /// while SaveStartup lets it reach the caller.
        /// </summary>
        private static string PreferencePath(string product)
        {
            if (product != "Dyeing" && product != "Stanter") throw new ArgumentException("Produk tray tidak dikenal");
            return "Software\\IxvoNor\\PrireZo\\Tray\\" + product;
        }
        public static bool StartupEnabled(string product)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PreferencePath(product)))
                {
                    object value = key == null ? null : key.GetValue("StartAtLogin");
                    // A missing key or value counts as enabled. Only the value 1 counts as enabled
                    // otherwise.
                    return value == null || Equals(value, 1);
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Writes a DWORD of 1 or 0. Registry errors propagate to StartupItem's click handler.
        /// </summary>
        public static void SaveStartup(string product, bool enabled)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PreferencePath(product)))
                key.SetValue("StartAtLogin", enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
        public static bool ShouldStart(bool explicitLaunch, bool startupEnabled)
        {
            return explicitLaunch || startupEnabled;
        }
        public static ToolStripMenuItem StartupItem(Func<bool> read, Action<bool> write, Action<Exception> error)
        {
            // CheckOnClick flips Checked before Click runs, so the handler saves the new state.
            ToolStripMenuItem item = new ToolStripMenuItem(StartupLabel) { CheckOnClick = true, Checked = read(), ToolTipText = "Pengaturan ikon untuk akun Windows ini. Layanan lokal tetap berjalan." };
            item.Click += delegate
            {
                try { write(item.Checked); }
                catch (Exception ex)
                {
                    // When saving fails, the check mark is restored from the stored value before
                    // the error callback runs.
                    item.Checked = read();
                    if (error != null) error(ex);
                }
            };
            return item;
        }
        public static string Status(bool localActive, string cloud)
        {
            // An inactive gateway hides the cloud state. A cloud value not in the list, including
            // null, gives the plain active text.
            if (!localActive) return "Lokal tidak merespons";
            switch (cloud)
            {
                case "connected": return "Lokal aktif · Cloud tersambung";
                case "pending": return "Lokal aktif · Cloud menunggu";
                case "partial": return "Lokal aktif · Cloud perlu diperiksa";
                case "unknown": return "Lokal aktif · Cloud belum diperiksa";
                default: return "Lokal aktif";
            }
        }
    }
    /// <summary>
    /// Keeps at most one status request in flight. The body it reads is passed to the callback on
    /// the menu's UI thread.
    /// </summary>
    public sealed class TrayStatusPoller : IDisposable
    {
        private readonly ContextMenuStrip owner;
        private readonly string url;
        private readonly Action<string> complete;
        private readonly object gate = new object();
        private bool busy;
        private bool disposed;
        private HttpWebRequest pending;

        public TrayStatusPoller(ContextMenuStrip menu, string endpoint, Action<string> callback)
        {
            owner = menu;
            url = endpoint;
            complete = callback;
            // Reading Handle creates the menu's window handle, so BeginInvoke from a pool thread
            // works before the menu has ever been shown.
            IntPtr handle = owner.Handle;
        }

        public void Refresh()
        {
            lock (gate)
            {
                // busy stays set until the UI-thread callback clears it, so timer ticks during a
                // slow request are skipped.
                if (disposed || busy) return;
                busy = true;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                string body = null;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Proxy = null;
                    request.AllowAutoRedirect = false;
                    request.Timeout = 1800;
                    request.ReadWriteTimeout = 1800;
                    lock (gate)
                    {
                        if (disposed) return;
                        // Stored so Dispose can abort the request while it is blocked.
                        pending = request;
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Status tray belum tersedia");
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // Reads up to 2049 characters. Filling the whole buffer means the
                            // reply is longer than 2048, so body stays null. A 3000-character
                            // reply stops at 2049 and is dropped.
                            char[] block = new char[2049]; int total = 0, read;
                            while (total < block.Length && (read = reader.Read(block, total, block.Length - total)) > 0) total += read;
                            if (total <= 2048) body = new string(block, 0, total);
                        }
                    }
                }
                catch { }
                finally { lock (gate) pending = null; }
                lock (gate) if (disposed) return;
                // busy is cleared on the UI thread just before the callback, which receives null
                // after any failure. If the handle is gone, BeginInvoke throws and busy is cleared
                // here instead.
                try { owner.BeginInvoke((Action)delegate { lock (gate) { busy = false; if (disposed) return; } complete(body); }); }
                catch (InvalidOperationException) { lock (gate) busy = false; }
            });
        }
        public void Dispose()
        {
            // Aborts any in-flight request. Queued work and callbacks then see disposed and skip
            // the callback.
            lock (gate) { disposed = true; if (pending != null) pending.Abort(); }
        }
    }
}
