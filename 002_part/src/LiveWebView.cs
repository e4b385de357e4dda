/*
 * Embeds a WebView2 player page inside another process's window and exchanges one JSON object per
 * line with that process over standard input and output. Main reads the host window handle, assets
 * folder and profile folder, builds the form, and starts a background reader that hands each input
 * line to Command on the UI thread. Start runs when the form is shown: it parents the form into
 * the host, creates the browser, maps the virtual host onto the assets folder and blocks
 * navigation, downloads and off-host requests unless the network flag is set. A 200 ms timer keeps
 * the form sized to the host and exits once the host window is gone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class LiveWebView : Form
{
    /// <summary>
    /// The navigation target in Start is built from this, so it must keep the host and port that
    /// Trusted accepts.
    /// </summary>
    private const string Origin = "https://lorrilix-live.local";
    private readonly Label loading;
    private readonly IntPtr parent;
    private readonly string assets;
    private readonly string profile;
    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// The 2097152 limit equals the input line cap in Main. This instance is also the lock object
    /// in Emit.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
    private readonly Timer watch = new Timer { Interval = 200 };
    /// <summary>
    /// Set while the page shows a fullscreen element, and Fit stops resizing during that time.
    /// </summary>
    private bool full;
    private bool closing;
    /// <summary>
    /// Stays false until the host sends a network command with enabled true. It gates off-host
    /// requests and camera and microphone permissions, and media-stop or close clears it.
    /// </summary>
    private bool network;
    private IntPtr job;
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr a, IntPtr b);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr a);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr a, out Rect r);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr a, IntPtr b, int x, int y, int w, int h, uint f);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetStyle(IntPtr h, int n, IntPtr v);
    [DllImport("kernel32.dll")] static extern IntPtr CreateJobObject(IntPtr p, string n);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr h, int c, IntPtr p, uint l);
    [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr j, IntPtr p);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetWindowDpiAwarenessContext(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr h);
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int L,T,R,B; }

    private void Emit(object value)
    {
        // Serialization and flushing happen under the lock so that each event reaches the reading
        // host as one whole line.
        lock (json) { Console.WriteLine(json.Serialize(value)); Console.Out.Flush(); }
    }
    private LiveWebView(IntPtr hostWindow, string assetsFolder, string profileFolder)
    {
        loading = new Label { Text = "赛事直播 · 功能预览\n正在加载播放器…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(223,193,125), BackColor = Color.FromArgb(16,19,20) };
        parent = hostWindow; assets = assetsFolder; profile = profileFolder;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        BackColor = Color.FromArgb(16,19,20); Controls.Add(web);
        web.Dock = DockStyle.Fill; web.Visible = false;
        Controls.Add(loading); loading.BringToFront();
        watch.Tick += (s, e) => Fit(); Shown += async (s, e) => await Start();
        // Exiting the process also ends the reader task, which may be blocked in ReadLine.
        FormClosing += (s, e) => { closing = true; watch.Stop(); Environment.Exit(0); };
    }
    /// <summary>
    /// Puts this process in a job that kills its processes when the job handle closes, which
    /// happens at process exit. Browser processes started later inherit the job.
    /// </summary>
    private void Job()
    {
        job = CreateJobObject(IntPtr.Zero, null);
        IntPtr buffer = Marshal.AllocHGlobal(144);
        try {
            for (int i = 0; i < 144; i++) Marshal.WriteByte(buffer, i, 0);
            // For info class 9, the extended limit structure, offset 16 holds LimitFlags, and
            // 0x2000 is the kill-on-job-close flag.
            Marshal.WriteInt32(buffer, 16, 0x2000);
            if (!SetInformationJobObject(job, 9, buffer, 144) || !AssignProcessToJobObject(job, GetCurrentProcess())) throw new Exception("job_unavailable");
        } finally { Marshal.FreeHGlobal(buffer); }
    }
    private void Fit()
    {
        if (closing) return;
        if (!IsWindow(parent)) { Environment.Exit(0); return; }
        // The client rect's left and top are zero, so R and B are its width and height. A 1280x720
        // host gives a 1280x720 form at 0,0. Max(1) avoids a zero size, and the flags keep
        // activation and z-order unchanged.
        Rect r; if (!full && GetClientRect(parent, out r)) SetWindowPos(Handle, IntPtr.Zero, 0, 0, Math.Max(1, r.R), Math.Max(1, r.B), 0x010 | 0x0004);
    }
    private void Full(bool on)
    {
        if (on == full) return; full = on;
        if (on) {
            // Becomes a top-level popup (style index -16) and covers the monitor showing the host,
            // topmost (-1), with its frame refreshed and shown.
            SetParent(Handle, IntPtr.Zero); SetStyle(Handle, -16, new IntPtr(0x90000000L));
            Rectangle b = Screen.FromHandle(parent).Bounds;
            SetWindowPos(Handle, new IntPtr(-1), b.X, b.Y, b.Width, b.Height, 0x020 | 0x040);
            Activate(); web.Focus();
        } else {
            // Returns as a visible child of the host. It takes a 1x1 placeholder size, and Fit
            // then applies the real size because full is already false.
            SetParent(Handle, parent); SetStyle(Handle, -16, new IntPtr(0x50000000));
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 1, 1, 0x020 | 0x010 | 0x0004);
            Fit();
        }
        Emit(new { state = "fullscreen", enabled = on });
    }
    private bool Trusted(string value)
    {
        // The port check means an explicit port such as 8443 fails, while a plain https URI
        // reports 443.
        Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == "https" && u.Host == "lorrilix-live.local" && u.Port == 443;
    }
    private async Task Start()
    {
        try {
            Job();
            // The form is parented before the browser is created, so the browser starts inside the
            // host window.
            SetParent(Handle, parent); SetStyle(Handle, -16, new IntPtr(0x50000000));
            Fit(); watch.Start();
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, new CoreWebView2EnvironmentOptions());
            CoreWebView2ControllerOptions options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await web.EnsureCoreWebView2Async(env, options);
            CoreWebView2 core = web.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping("lorrilix-live.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.NavigationStarting += (s, e) => { if (!Trusted(e.Uri)) e.Cancel = true; };
            core.NewWindowRequested += (s, e) => { e.Handled = true; if (e.IsUserInitiated) Emit(new { state = "external", url = e.Uri }); };
            core.DownloadStarting += (s, e) => e.Cancel = true;
            // A request is denied unless network is on, the origin passes Trusted, the user
            // initiated it and it asks for the camera or microphone. Otherwise the state is left
            // unchanged.
            core.PermissionRequested += (s, e) => { if (!network || !Trusted(e.Uri) || !e.IsUserInitiated || (e.PermissionKind != CoreWebView2PermissionKind.Camera && e.PermissionKind != CoreWebView2PermissionKind.Microphone)) e.State = CoreWebView2PermissionState.Deny; };
            core.ContainsFullScreenElementChanged += delegate { Full(core.ContainsFullScreenElement); };
            core.ProcessFailed += (s, e) => Emit(new { state = "failed", stage = "webview_process_failed" });
            // The wildcard filter over all contexts sends every request through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                // With network off, anything other than the mapped host, data: or blob: gets an
                // empty 403. With network on, every request passes.
                if (!network && !Trusted(e.Request.Uri) && !e.Request.Uri.StartsWith("data:") && !e.Request.Uri.StartsWith("blob:"))
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Preview closed", "Content-Type: text/plain");
            };
            core.WebMessageReceived += (s, e) => {
                if (!Trusted(e.Source)) return;
                // Messages carrying both id and route are relayed to stdout as they are. Malformed
                // JSON is ignored.
                try { Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); if (value.ContainsKey("id") && value.ContainsKey("route")) Emit(value); else if (value.ContainsKey("action") && Convert.ToString(value["action"]) == "media-stop") network = false; } catch {}
            };
            core.NavigationCompleted += (s, e) => {
                // The loading label is swapped for the browser only after a successful load of a
                // page that passes Trusted.
                if (e.IsSuccess && web.Source != null && Trusted(web.Source.AbsoluteUri)) { loading.Visible = false; web.Visible = true; web.BringToFront(); Fit(); Emit(new { state = "ready" }); }
                else Emit(new { state = "failed", stage = "navigation_failed" });
            };
            web.Source = new Uri(Origin + "/live/index.html");
        } catch (Exception ex) {
            // A missing WebView2 runtime is reported separately from other start failures before
            // the form closes.
            Emit(new { state = "failed", stage = ex is WebView2RuntimeNotFoundException ? "runtime_missing" : "webview_start_failed" });
            Close();
        }
    }
    private void Command(string raw)
    {
        try {
            Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(raw);
            object action;
            if (value.TryGetValue("action", out action)) {
                // Only close and network are handled here. Any other line is forwarded to the
                // page, so it must be valid JSON.
                if ((string)action == "close") { network = false; Environment.Exit(0); return; }
                if ((string)action == "network") { network = value.ContainsKey("enabled") && (bool)value["enabled"]; return; }
            }
            // Commands that arrive before the browser is initialised are dropped.
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(raw);
        } catch {}
    }
    [STAThread]
    private static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        try {
            if (args.Length != 3) return;
            // args[0] is the host window handle as a decimal number. A bad value throws, and the
            // outer catch ends the process silently.
            IntPtr parent = new IntPtr(long.Parse(args[0])); if (!IsWindow(parent)) return;
            // Taking the host window's DPI awareness keeps the pixel sizes from GetClientRect and
            // SetWindowPos consistent between host and form.
            SetThreadDpiAwarenessContext(GetWindowDpiAwarenessContext(parent));
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            LiveWebView form = new LiveWebView(parent, Path.GetFullPath(args[1]), Path.GetFullPath(args[2]));
            Task.Run(delegate() {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    // An oversized line stops the reading loop, which leads to exit.
                    if (line.Length > 2097152) break;
                    try { form.BeginInvoke(new Action<string>(form.Command), line); } catch {}
                }
                // End of input means the host has closed the pipe, so the process exits through
                // the UI thread.
                try { form.BeginInvoke(new Action(delegate() { Environment.Exit(0); })); } catch {}
            });
            Application.Run(form);
        } catch {
        }
    }
}
