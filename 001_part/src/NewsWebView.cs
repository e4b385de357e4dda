/*
 * Runs a borderless form that reparents itself into a host window, given by handle on the command
 * line, and shows one web page in an embedded WebView2 control. Main checks the arguments, builds
 * the form and starts a background reader that passes each stdin line to Command on the UI thread,
 * while Emit writes replies to stdout as one JSON object per line. When the form is shown, Start
 * loads an optional cached article, joins the process to a job object, docks the window and
 * creates the browser. Its handlers limit navigation, frames and requests to fixed hosts and
 * paths, and serve three page files from the program folder. A 200 ms timer keeps the window sized
 * to the parent and exits once the parent is gone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
class NewsWebView : Form {
  [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr a, IntPtr b);
  [DllImport("user32.dll")] static extern bool IsWindow(IntPtr a);
  [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr a, out Rect r);
  [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr a, IntPtr b, int x, int y, int w, int h, uint f);
  [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")] static extern IntPtr SetStyle(IntPtr h, int n, IntPtr v);
  [DllImport("kernel32.dll")] static extern IntPtr CreateJobObject(IntPtr p, string n);
  [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr h, int c, IntPtr p, uint l);
  [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr j, IntPtr p);
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  [DllImport("user32.dll")] static extern IntPtr GetWindowDpiAwarenessContext(IntPtr h);
  [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr h);
  readonly IntPtr parent; readonly string target; readonly string profile;
  readonly WebView2 web = new WebView2();
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
  readonly Timer watch = new Timer { Interval = 200 };
  /// <summary>
  /// full is true while the page shows a fullscreen element and the form is detached; fitWidth and
  /// fitHeight hold the last applied size, where -1 forces the next Fit to resize; seed holds
  /// cached article bytes that are served once.
  /// </summary>
  bool full, closing; IntPtr job; int fitWidth = -1, fitHeight = -1; byte[] seed;
  /// <summary>
  /// The lock keeps each serialize-and-write pair whole if called from more than one thread, and
  /// the flush sends each line out at once instead of leaving it buffered.
  /// </summary>
  void Emit(object value) { lock (json) { Console.WriteLine(json.Serialize(value)); Console.Out.Flush(); } }
  NewsWebView(IntPtr hostWindow, string url, string profileFolder) {
    parent = hostWindow; target = url; profile = profileFolder;
    FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
    BackColor = Color.FromArgb(16, 19, 20); web.DefaultBackgroundColor = BackColor;
    web.Visible = false; Controls.Add(web); web.Dock = DockStyle.Fill;
    // Start waits for Shown so that Handle exists before reparenting; closing the form ends the
    // whole process, not just the message loop.
    watch.Tick += (s, e) => Fit(); Shown += async (s, e) => await Start();
    FormClosing += (s, e) => { closing = true; watch.Stop(); Environment.Exit(0); };
  }
  /// <summary>
  /// Creates an unnamed job, sets its limit flag and adds this process, so processes started from
  /// it later are by default in the same job. Any failure throws, which Start reports as
  /// webview_start_failed.
  /// </summary>
  void Job() {
    job = CreateJobObject(IntPtr.Zero, null);
    IntPtr buffer = Marshal.AllocHGlobal(144);
    try {
      // Zeroing first leaves every other limit field unset, so only the flag at offset 16 takes
      // effect.
      for (int i = 0; i < 144; i++) Marshal.WriteByte(buffer, i, 0);
      Marshal.WriteInt32(buffer, 16, 0x2000); // KILL_ON_JOB_CLOSE
      if (!SetInformationJobObject(job, 9, buffer, 144) || !AssignProcessToJobObject(job, GetCurrentProcess())) throw new Exception("job_unavailable");
    } finally { Marshal.FreeHGlobal(buffer); }
  }
  /// <summary>
  /// Order matters: a closing form does nothing, a vanished parent ends the process even in
  /// fullscreen, and fullscreen skips resizing so the screen-sized window is not shrunk.
  /// </summary>
  void Fit() {
    if (closing) return;
    if (!IsWindow(parent)) { Environment.Exit(0); return; }
    if (full) return;
    Rect r;
    if (!GetClientRect(parent, out r)) return;
    // GetClientRect gives left and top as 0, so R and B are the width and height, each clamped to
    // at least 1; a 0 by 0 client area gives a 1 by 1 window. SetWindowPos runs only when the size
    // changes, so the timer does not resize every tick.
    int w = Math.Max(1, r.R), h = Math.Max(1, r.B);
    if (w != fitWidth || h != fitHeight) { SetWindowPos(Handle, IntPtr.Zero, 0, 0, w, h, 0x0014); fitWidth = w; fitHeight = h; }
  }
  /// <summary>
  /// Turning on detaches the window to top level, restyles it and covers the whole monitor holding
  /// the parent. Turning off reparents it with child style and resets the cached size so Fit
  /// resizes immediately. A call with the current state returns early and emits nothing.
  /// </summary>
  void Full(bool on) {
    if (on == full) return;
    full = on;
    if (on) {
      SetParent(Handle, IntPtr.Zero); SetStyle(Handle, -16, new IntPtr(0x90000000L));
      Rectangle bounds = Screen.FromHandle(parent).Bounds;
      SetWindowPos(Handle, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0060);
      Activate(); web.Focus();
    } else {
      SetParent(Handle, parent); SetStyle(Handle, -16, new IntPtr(0x50000000));
      SetWindowPos(Handle, IntPtr.Zero, 0, 0, 1, 1, 0x0034); fitWidth = fitHeight = -1; Fit();
    }
    Emit(new { type = "fullscreen", active = on });
  }
  /// <summary>
  /// Requires an exact scheme, host, port 443 and empty user info; Trusted adds the single page
  /// path, so a query such as ?id=... is allowed but any other path is not.
  /// </summary>
  static bool Origin(Uri u) { return u.Scheme == Uri.UriSchemeHttps && u.Host == "news-portal.example" && u.Port == 443 && u.UserInfo == ""; }
  static bool Trusted(string value) { Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && Origin(u) && u.AbsolutePath == "/news/topic"; }
  static bool YouTube(string host) {
    return host == "www.youtube-nocookie.com" || host == "www.youtube.com" || host.EndsWith(".youtube.com")
      || host == "youtube.com" || host.EndsWith(".youtube-nocookie.com") || host == "i.ytimg.com"
      || host.EndsWith(".ytimg.com") || host.EndsWith(".googlevideo.com") || host == "jnn-pa.googleapis.com"
      || host == "www.gstatic.com" || host == "fonts.gstatic.com" || host == "yt3.ggpht.com";
  }
  /// <summary>
  /// Decides which requests not served locally may go out: blob and data URLs, the origin's /news/
  /// and /api/news/v1/ paths, or HTTPS on port 443 to a listed host. A listed host on port 8443
  /// fails the port check.
  /// </summary>
  bool Resource(string value) {
    Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return false;
    if (value.StartsWith("blob:") || value.StartsWith("data:")) return true;
    if (Origin(u)) return u.AbsolutePath.StartsWith("/news/") || u.AbsolutePath.StartsWith("/api/news/v1/");
    return u.Scheme == Uri.UriSchemeHttps && u.Port == 443 && u.UserInfo == "" && YouTube(u.Host);
  }
  /// <summary>
  /// The file is used only if it exists, is at most 2097152 bytes, was written within the last 15
  /// seconds, and its item.id is 32 lowercase hex characters whose "?id=" form equals the page's
  /// query exactly. Any parse error leaves seed null, so the articles request goes to the network.
  /// </summary>
  void LoadSeed() {
    try {
      string file = Path.Combine(profile, "article.json");
      FileInfo info = new FileInfo(file);
      if (!info.Exists || info.Length > 2097152 || (DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds > 15) return;
      byte[] raw = File.ReadAllBytes(file);
      var value = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
      object item; if (!value.TryGetValue("item", out item)) return;
      object id; var row = item as Dictionary<string, object>; if (row == null || !row.TryGetValue("id", out id)) return;
      string key = Convert.ToString(id);
      if (Regex.IsMatch(key, "^[0-9a-f]{32}$") && new Uri(target).Query == "?id=" + key) seed = raw;
    } catch { }
  }
  /// <summary>
  /// Only GET requests on the origin are handled; the seed answers the first articles request whose
  /// query matches the page's and is then cleared, so later requests reach the network.
  /// </summary>
  bool LocalResource(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e) {
    Uri u; if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u) || !Origin(u) || e.Request.Method != "GET") return false;
    string file = null, type = null;
    if (u.AbsolutePath == "/news/topic") { file = "topic.html"; type = "text/html; charset=utf-8"; }
    else if (u.AbsolutePath == "/news/topic.css") { file = "topic.css"; type = "text/css; charset=utf-8"; }
    else if (u.AbsolutePath == "/news/topic.js") { file = "topic.js"; type = "application/javascript; charset=utf-8"; }
    if (file != null) {
      byte[] bytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
      e.Response = env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff"); return true;
    }
    if (seed != null && u.AbsolutePath == "/api/news/v1/articles" && u.Query == new Uri(target).Query) {
      byte[] bytes = seed; seed = null;
      e.Response = env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store"); return true;
    }
    return false;
  }
  /// <summary>
  /// Seed and job come before any browser process exists, docking and the timer before the browser
  /// is created, and every handler is attached before web.Source starts the first navigation. Any
  /// exception emits a failed message and closes the form, which exits.
  /// </summary>
  async Task Start() {
    try {
      LoadSeed(); Job();
      SetParent(Handle, parent); SetStyle(Handle, -16, new IntPtr(0x50000000)); Fit(); watch.Start();
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, new CoreWebView2EnvironmentOptions());
      var options = env.CreateCoreWebView2ControllerOptions();
      options.IsInPrivateModeEnabled = true;
      await web.EnsureCoreWebView2Async(env, options);
      CoreWebView2 core = web.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsStatusBarEnabled = false;
      core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false;
      core.NavigationStarting += (s, e) => { if (!Trusted(e.Uri)) e.Cancel = true; };
      // Subframes may load only about:blank or HTTPS on port 443 from the single listed embed
      // host.
      core.FrameNavigationStarting += (s, e) => { Uri u; if (e.Uri != "about:blank" && (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || u.Port != 443 || u.Host != "www.youtube-nocookie.com")) e.Cancel = true; };
      // New windows never open here; user-initiated ones are reported to the host as an external
      // URL.
      core.NewWindowRequested += (s, e) => { e.Handled = true; if (e.IsUserInitiated) Emit(new { type = "external", url = e.Uri }); };
      core.DownloadStarting += (s, e) => { e.Cancel = true; };
      core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
      core.ContainsFullScreenElementChanged += (s, e) => Full(core.ContainsFullScreenElement);
      core.ProcessFailed += (s, e) => Emit(new { type = "failed", code = "webview_process_failed", value = e.ProcessFailedKind.ToString(), reason = e.Reason.ToString(), exitCode = e.ExitCode });
      // Every request passes through the handler below; one neither served locally nor allowed by
      // Resource gets an empty 403 reply.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += (s, e) => { if (LocalResource(env, e)) return; if (!Resource(e.Request.Uri)) e.Response = env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Blocked", "Content-Type: text/plain"); };
      core.WebMessageReceived += (s, e) => {
        // Messages longer than 8192 characters or not from the page address are dropped; of the
        // rest, only actions back, reader-ready and reader-state are echoed unchanged.
        if (!Trusted(e.Source) || e.WebMessageAsJson.Length > 8192) return;
        try { var v = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); object a; if (v.TryGetValue("action", out a) && (Convert.ToString(a) == "back" || Convert.ToString(a) == "reader-ready" || Convert.ToString(a) == "reader-state")) Emit(v); } catch { }
      };
      // The control stays hidden until a navigation succeeds, so the form's background color shows
      // while loading.
      core.NavigationCompleted += (s, e) => {
        if (!e.IsSuccess) Emit(new { type = "failed", code = "page_unavailable" });
        else { web.Visible = true; Emit(new { type = "ready" }); }
      };
      web.Source = new Uri(target);
    } catch (Exception e) { Emit(new { type = "failed", code = e is WebView2RuntimeNotFoundException ? "runtime_missing" : "webview_start_failed" }); Close(); }
  }
  /// <summary>
  /// Runs on the UI thread via BeginInvoke. close exits at once; restore and stop are forwarded
  /// verbatim to the page once the browser exists; other actions and malformed lines are ignored.
  /// </summary>
  async void Command(string raw) {
    try {
      var value = json.Deserialize<Dictionary<string, object>>(raw); object action;
      if (value.TryGetValue("action", out action)) {
        if ((string)action == "close") { Environment.Exit(0); return; }
        if (((string)action == "restore" || (string)action == "stop") && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(raw);
      }
    } catch { }
  }
  [STAThread]
  static void Main(string[] args) {
    Console.OutputEncoding = new UTF8Encoding(false); Console.InputEncoding = new UTF8Encoding(false);
    try {
      // Expects the parent handle as a decimal number, a page URL that passes Trusted, and the
      // profile folder; anything else exits quietly.
      if (args.Length != 3 || !Trusted(args[1])) return;
      IntPtr parent = new IntPtr(long.Parse(args[0]));
      if (!IsWindow(parent)) return;
      // Taking the parent's DPI awareness before any window is created keeps this form's
      // coordinates in the same scale as the parent's client rect.
      SetThreadDpiAwarenessContext(GetWindowDpiAwarenessContext(parent));
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      NewsWebView form = new NewsWebView(parent, args[1], Path.GetFullPath(args[2]));
      // The reader stops at end of input or on a line over 16384 characters and then posts an
      // exit, so closing the host's pipe ends this process.
      Task.Run(delegate { string line; while ((line = Console.ReadLine()) != null) { if (line.Length > 16384) break; try { form.BeginInvoke(new Action<string>(form.Command), line); } catch { } } try { form.BeginInvoke(new Action(delegate { Environment.Exit(0); })); } catch { } });
      Application.Run(form);
    } catch { }
  }
  /// <summary>
  /// Field order matches the Win32 RECT layout that GetClientRect fills.
  /// </summary>
  struct Rect { public int L, T, R, B; }
}
