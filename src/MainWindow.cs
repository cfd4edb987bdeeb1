using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace VelocityPDF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pages load from this virtual host, mapped to the "web" folder beside the executable. Only a
    /// page whose URI has this host gets the microphone.
    /// </summary>
    const string AppHost = "app.velocitypdf";
    /// <summary>
    /// This host is never mapped to a folder. Every request to it goes through ServeFile's token
    /// lookup, so the page can reach only paths the host has handed out.
    /// </summary>
    const string FileHost = "files.velocitypdf";
    /// <summary>
    /// SuppressKeyMenu tests against these two values, and the "altmenu" self-test feeds them back
    /// in.
    /// </summary>
    const int WM_SYSCOMMAND = 0x0112;
    const int SC_KEYMENU = 0xF100;
    /// <summary>Files up to this size are served from memory, larger ones are streamed.</summary>
    const long MemoryServeLimit = 256L * 1024 * 1024;
    /// <summary>
    /// DefaultAppState and the settings URI compare the registry against these names. If either
    /// changes, an existing registration reads as neither default nor registered.
    /// </summary>
    internal const string PdfProgId = "Eldano.VelocityPDF";
    internal const string RegisteredName = "Velocity PDF";

    /// <summary>
    /// Where history, settings and the trial clock live. VELOCITYPDF_DATA moves it
    /// to another folder.
    /// </summary>
    static readonly string Data = Environment.GetEnvironmentVariable("VELOCITYPDF_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelocityPDF");

    /// <summary>
    /// The page picks a filter by key. Open falls back to "pdf" for a key that is not here. Each
    /// value alternates label and pattern, and the first pair is the one the dialog selects.
    /// </summary>
    static readonly Dictionary<string, string> Filters = new()
    {
        ["pdf"] = "PDF documents (*.pdf)|*.pdf",
        ["image"] = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        ["any"] = "All supported files|*.pdf;*.png;*.jpg;*.jpeg;*.doc;*.docx;*.rtf;" +
                  "*.odt;*.xls;*.xlsx;*.csv;*.ods;*.ppt;*.pptx;*.odp;*.html;*.htm;*.txt;*.md|" +
                  "PDF documents (*.pdf)|*.pdf|Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|" +
                  "Office files|*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ods;*.ppt;*.pptx;*.odp|" +
                  "Web pages and text|*.html;*.htm;*.txt;*.md",
        ["all"] = "All files (*.*)|*.*",
        ["xfdf"] = "Comment files (*.xfdf;*.xml)|*.xfdf;*.xml",
        ["formdata"] = "Form data (*.xfdf;*.fdf;*.csv;*.json;*.xml)|*.xfdf;*.fdf;*.csv;*.json;*.xml",
        ["pfx"] = "Digital ID files (*.pfx;*.p12)|*.pfx;*.p12",
        ["create"] = "Files to turn into PDF|*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ods;" +
                     "*.ppt;*.pptx;*.odp;*.html;*.htm;*.txt;*.md;*.png;*.jpg;*.jpeg|" +
                     "Word|*.doc;*.docx;*.rtf;*.odt|Excel|*.xls;*.xlsx;*.csv;*.ods|" +
                     "PowerPoint|*.ppt;*.pptx;*.odp|Web pages and text|*.html;*.htm;*.txt;*.md"
    };

    /// <summary>
    /// This is the file named on the command line. It is opened once the page has finished
    /// navigating, and only when it still exists then.
    /// </summary>
    readonly string _startFile;
    readonly bool _selfTest;
    /// <summary>
    /// Only the page sets this, through the "dirty" message. OnClosing reads it to decide whether
    /// to ask before closing.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Once set, OnClosing lets the window close without asking. UpdateRun and a confirmed close
    /// prompt set it.
    /// </summary>
    bool _closingConfirmed;
    /// <summary>
    /// FinishSelfTest runs its body once. Later calls, such as the ten-minute timeout after the
    /// page already reported, return at once.
    /// </summary>
    bool _finished;

    /// <summary>
    /// This holds until Init decides the real state. It is reassigned only on the UI thread, or
    /// from continuations marshalled back to it.
    /// </summary>
    LicenceState _licence = LicenceState.Unpackaged;
    AgentPipe _agentPipe;
    /// <summary>
    /// This is null, or a finished task, when no licence answer is outstanding. WhenMaySave holds
    /// saves back while it is still running.
    /// </summary>
    Task _licenceLoad;
    ShopLicence _shop;
    Updater _updater;
    string _lastBuyUrl;
    bool _keyMenuHooked;

    /// <summary>
    /// The key is a random token and the value a full path. Entries are only ever added, so a URL
    /// handed to the page keeps working while this window lives.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _served = new();
    /// <summary>
    /// The key is the page's request id. The entry is removed when that request's stream ends,
    /// however it ends.
    /// </summary>
    readonly ConcurrentDictionary<string, CancellationTokenSource> _aiCalls = new();
    readonly TaskCompletionSource<bool> _viewDone = new();
    /// <summary>
    /// Continuations run asynchronously so that TrySetResult, called on the UI thread from
    /// OnMessage, does not carry waiting agent calls on that thread.
    /// </summary>
    readonly TaskCompletionSource<bool> _agentReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The key is the call id sent to the page. The entry is removed by the answer or by the
    /// timeout, whichever comes first.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _agentCalls = new();
    /// <summary>
    /// Only OnMessage appends to this, on the UI thread, and it is never cleared during a run.
    /// </summary>
    readonly List<string> _jsErrors = new();
    /// <summary>How many open streams each served file has, by path.</summary>
    readonly ConcurrentDictionary<string, int> _streaming = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file that keeps whether AI apps may work with the window, as switched in the page.
    /// </summary>
    static string AgentFile => Path.Combine(Data, "ai-apps.json");
    /// <summary>
    /// A missing file, an unreadable one, broken JSON, or an "allow" that is not a JSON boolean all
    /// read as not allowed.
    /// </summary>
    static bool AgentAllowed()
    {
        try
        {
            return File.Exists(AgentFile) &&
                JsonNode.Parse(File.ReadAllText(AgentFile))?["allow"]?.GetValue<bool>() == true;
        }
        catch { return false; }
    }
    /// <summary>
    /// This rewrites the whole file with the single "allow" field.
    /// </summary>
    static void SetAgentAllowed(bool on)
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(AgentFile,
            new JsonObject { ["allow"] = on }.ToJsonString());
    }

    /// <summary>
    /// A secret the page saved, which only this Windows user on this PC can read back.
    /// </summary>
    string ReadSecret(string name)
    {
        // Characters not allowed in a file name are dropped, not replaced. "a/b" becomes "ab.bin"
        // and a null name becomes ".bin". The "secretSet" case must build the name the same way or
        // it writes a file this never reads.
        string file = Path.Combine(Data, "secrets",
            string.Concat((name ?? "").Split(Path.GetInvalidFileNameChars())) + ".bin");
        // A missing file and one that fails to decrypt both give null. The page cannot tell the
        // two apart.
        if (!File.Exists(file)) return null;
        try
        {
            // CurrentUser scope means only the same Windows user on this PC can decrypt the file.
            // Copied to another account or machine, Unprotect throws and this returns null.
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(file), null,
                                        DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>
    /// Only the exact value "1" counts. Any other value of VELOCITYPDF_OFFSCREEN is an ordinary
    /// run.
    /// </summary>
    bool TestRun => _selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_OFFSCREEN") == "1";

    /// <summary>
    /// This is IntPtr.Zero until SourceInitialized has run, so anything that needs the real handle
    /// has to come after that event.
    /// </summary>
    IntPtr Hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    public MainWindow(string startFile, bool selfTest)
    {
        _startFile = startFile;
        _selfTest = selfTest;
        InitializeComponent();
        if (selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_OFFSCREEN") == "1")
        {
            // off-screen, never seen and never in the way of the person at this PC
            WindowStartupLocation = WindowStartupLocation.Manual;
            // These coordinates are far outside any monitor, so the window is never visible, yet
            // it still renders for screen captures.
            Left = -30000;
            Top = -30000;
            ShowInTaskbar = false;
        }
        else
        {
            // On a screen smaller than the designed size the window would come out
            // bigger than the screen. SystemParameters.WorkArea is in
            // device-independent units, so it lines up with Width and Height at any zoom.
            var area = SystemParameters.WorkArea;
            (double width, double height, bool full) = FitWindow(Width, Height, area.Width, area.Height);
            // Example: the designed 1360 x 880 on a 1280 x 720 work area asks for 1280 x 720 and
            // opens maximised. On a 1920 x 1040 area it stays 1360 x 880.
            Width = width;
            Height = height;
            // The minimums are lowered to the fitted size. Otherwise WPF would enforce a minimum
            // larger than the screen and undo the fit.
            MinWidth = Math.Min(MinWidth, width);
            MinHeight = Math.Min(MinHeight, height);
            if (full) WindowState = WindowState.Maximized;
        }
        // SourceInitialized is the first point at which the HWND exists. Both the DWM calls and
        // the message hook need it.
        SourceInitialized += (_, _) =>
        {
            DarkTitleBar();
            // Pressing Alt on its own makes Windows run the frame's default, which
            // opens nothing useful here. That one command is intercepted; everything
            // else on the frame, Close included, goes through.
            var source = System.Windows.Interop.HwndSource.FromHwnd(Hwnd);
            // A null source leaves the hook off. The "altmenu" test reports this flag so that case
            // shows up.
            if (source != null) { source.AddHook(KeyMenuHook); _keyMenuHooked = true; }
        };
        // Init is awaited inside an async void handler. An exception it throws surfaces on the
        // dispatcher, not here.
        Loaded += async (_, _) => await Init();
        Closing += OnClosing;
    }

    /// <summary>
    /// Keeps a press of the Alt key from doing anything. Alt and then some other
    /// key goes through untouched, which is what menus use it for. The default
    /// frame behaviour for a lone Alt press is to treat the menu as pressed, and it
    /// does that even when there is no menu to open.
    /// </summary>
    internal static bool SuppressKeyMenu(int msg, IntPtr wParam, IntPtr lParam)
        => msg == WM_SYSCOMMAND && ((int)wParam & 0xfff0) == SC_KEYMENU && lParam == IntPtr.Zero;

    /// <summary>
    /// Marking the message handled keeps it from both WPF and the default window procedure. Every
    /// other message passes with handled left false.
    /// </summary>
    IntPtr KeyMenuHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (SuppressKeyMenu(msg, wParam, lParam)) handled = true;
        return IntPtr.Zero;
    }

    /// <summary>
    /// The size the window should ask for, never more than the screen it will be on,
    /// and whether that means filling it.
    /// </summary>
    internal static (double w, double h, bool full) FitWindow(double w, double h, double areaW, double areaH)
    {
        // Written as !(x > 0) so that NaN fails too, along with zero and negatives. An unusable
        // work area leaves the requested size untouched.
        if (!(areaW > 0) || !(areaH > 0)) return (w, h, false);
        // The window fills the screen when either side is too big, even if only one of them was
        // cut down.
        bool full = w > areaW || h > areaH;
        return (Math.Min(w, areaW), Math.Min(h, areaH), full);
    }

    async Task Init()
    {
        // This folder must exist before the WebView2 environment is created, because its user data
        // folder is placed inside it.
        Directory.CreateDirectory(Data);
        //
        // Licensing runs alongside, so the window shows at once and the real
        // state takes over when the Store's answer lands.
        //
        if (StoreLicence.IsPackaged())
        {
            // Saves made while the Store answer is outstanding wait on _licenceLoad in
            // WhenMaySave, not on this placeholder state.
            _licence = LicenceState.Checking;
            _licenceLoad = RefreshLicence();
            // The Store callback can arrive on another thread, so the refresh is marshalled to the
            // dispatcher. The task it returns is not awaited.
            StoreLicence.OnChanged(Hwnd, () =>
                Dispatcher.Invoke(() => RefreshLicence()));
            // This throws WebView2RuntimeNotFoundException when no WebView2 runtime is installed.
            // Init stops here, before CreateAsync would fail.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException)
            {
                if (System.Windows.MessageBox.Show(this,
                    "Eldano PDF needs Microsoft Edge WebView2, a free part of Windows that is " +
                    "missing on this PC.\n\nOpen Microsoft's download page now? After installing " +
                    "it, start Eldano PDF again.", "Eldano PDF",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // _dirty is still false at this point, so OnClosing lets the window close without
                // a prompt.
                Close();
                return;
            }
        }
        else if (TestRun && !_selfTest)
        {
            // An off-screen window shows a fixed licence state that never saves,
            // instead of this PC's real licence.
            _licence = OffscreenLicence();
        }
        else if (!TestRun)
        {
            //
            // The copy from the shop, with its own key and trial.
            //
            try
            {
                // A failure while building or reading the shop licence falls back to Unpackaged
                // below and is logged, so the window still opens.
                _shop = new ShopLicence(Data, "Software\\Eldano\\VelocityPDF\\Licence",
                                        null, null, null, null, null, null);
                _licence = _shop.State();
                if (_shop.NeedsAnswer())
                {
                    // This continuation runs whether the recheck succeeded or failed. ShopChanged
                    // then rereads whatever state the shop ended up with.
                    _licenceLoad = Task.Run(() => _shop.Recheck(true)).ContinueWith(_ =>
                        Dispatcher.Invoke(ShopChanged));
                }
                // The task is not awaited. ShopLoop catches its own errors on each pass.
                _ = ShopLoop();
            }
            catch (Exception ex)
            {
                _shop = null;
                _licence = LicenceState.Unpackaged;
                LogHost("licence: " + ex.Message);
            }
            // Only a non-Store copy outside test runs gets an updater. Everywhere else _updater
            // stays null, and the update commands report that.
            _updater = new Updater();
            _ = UpdateLoop();
        }

        //
        // The connection for AI apps. A self-test run only listens when
        // VELOCITYPDF_PIPE is set.
        //
        if (!_selfTest || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELOCITYPDF_PIPE")))
        {
            _agentPipe = new AgentPipe(RunAgentCall);
            _ = Task.Run(_agentPipe.ServeAsync);
        }

        //
        // WebView2 keeps its data in a folder this user can write to. A test
        // window off-screen gets no background throttling and is never treated
        // as occluded, or its rendering would sit unfinished.
        //
        bool shot = _selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_OFFSCREEN") == "1";
        // A null browser folder means the installed WebView2 runtime is used. The user data folder
        // sits under Data, so VELOCITYPDF_DATA moves it too.
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(Data, "WebView2"),
            shot ? new CoreWebView2EnvironmentOptions(
                "--disable-background-timer-throttling " +
                "--disable-backgrounding-occluded-windows " +
                "--disable-renderer-backgrounding " +
                "--disable-features=CalculateNativeWinOcclusion,UseEcoQoSForBackgroundProcess") : null);
        // CoreWebView2 is null until this completes. Post does nothing before then.
        await Web.EnsureCoreWebView2Async(env);

        CoreWebView2 core = Web.CoreWebView2;
        core.Settings.AreDevToolsEnabled =
            _selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_DEV") == "1";
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        // Allow lets pages on the app host load these local files without restriction.
        core.SetVirtualHostNameToFolderMapping(AppHost,
            Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.Allow);
        // Requests this pattern does not cover never reach ServeFile.
        core.AddWebResourceRequestedFilter($"https://{FileHost}/*",
            CoreWebView2WebResourceContext.All);

        core.WebResourceRequested += ServeFile;
        core.WebMessageReceived += OnMessage;
        // Only the microphone, and only for the app's own pages, is granted here. Any other
        // request is left in the state WebView2 gave it.
        core.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone &&
                Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host == AppHost)
                e.State = CoreWebView2PermissionState.Allow;
        };
        // The self-test argument goes through JsonSerializer, so any value of VELOCITYPDF_TESTONLY
        // becomes a valid script string literal. Unset, it is "".
        core.NavigationCompleted += (_, _) =>
        {
            if (_selfTest)
                _ = core.ExecuteScriptAsync("window.__selfTest && window.__selfTest(" +
                    JsonSerializer.Serialize(
                        Environment.GetEnvironmentVariable("VELOCITYPDF_TESTONLY") ?? "") + ")");
            else if (!string.IsNullOrEmpty(_startFile) && File.Exists(_startFile))
                _ = OpenPaths("main", [_startFile]);
        };
        // Pages never open a window inside the app. The address goes to OpenExternal, which drops
        // anything that is not http, https or mailto.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        // This is registered before Navigate, so the first page already reports its script errors
        // and rejected promises as "jserror" messages.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.addEventListener('error',e=>chrome.webview.postMessage(" +
            "{cmd:'jserror',message:String(e.message)+' @'+e.filename+':'+e.lineno}));" +
            "window.addEventListener('unhandledrejection',e=>chrome.webview.postMessage(" +
            "{cmd:'jserror',message:'unhandled: '+String(e.reason&&e.reason.stack||e.reason)}));");

        if (_selfTest)
        {
            // 600000 ms is ten minutes. If the page has already finished, FinishSelfTest ignores
            // this late failure.
            _ = Task.Delay(600000).ContinueWith(_ => Dispatcher.Invoke(() =>
                FinishSelfTest(JsonNode.Parse(
                    "{\"result\":{\"ok\":false,\"error\":\"timed out\"}}"))));
        }
        // HTTPS so the page behaves like a real web application (service worker,
        // secure context) while files are still mapped from the local folder.
        core.Navigate($"https://{AppHost}/index.html");
    }

    /// <summary>
    /// Closing the program ends the listener, so a second copy does not find the
    /// port still taken by the one that is going away.
    /// </summary>
    void StopAgentPipe(object sender, EventArgs e) => _agentPipe?.Stop();

    /// <summary>
    /// One call from an AI app: refused unless AI apps are allowed, otherwise handed
    /// to the page once it is ready, and its answer brought back.
    /// </summary>
    async Task<JsonNode> RunAgentCall(JsonObject req)
    {
        // The setting is read from disk on every call, so switching it in the page takes effect
        // from the next call, with no restart.
        if (!AgentAllowed())
            return new JsonObject { ["error"] = "Eldano PDF does not accept AI apps yet. In " +
                "Eldano PDF, open File > Connect AI apps and switch \"Let AI apps work " +
                "with Eldano PDF\" on." };
        // A copy started for this very call is asked before the page is listening,
        // so wait for the page, but not for ever.
        var anyway = await Task.WhenAny(_agentReady.Task, Task.Delay(TimeSpan.FromSeconds(30)));
        if (anyway != _agentReady.Task)
            return new JsonObject { ["error"] =
                "Eldano PDF is still starting. Try again in a moment." };
        // A call without an id gets a fresh one. A reused id replaces the earlier waiter, which is
        // then answered only by its own timeout.
        string id = (string)req["id"] ?? Guid.NewGuid().ToString("N");
        // TrySetResult is called on the UI thread in OnMessage. Asynchronous continuations keep
        // the rest of this method off that thread.
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        _agentCalls[id] = tcs;
        // RunAgentCall is called from the pipe's thread, and WebView2 accepts posts only on the UI
        // thread.
        await Dispatcher.InvokeAsync(() => Post(new JsonObject
        {
            ["type"] = "agent", ["id"] = id, ["tool"] = (string)req["tool"],
            ["args"] = req["args"]?.DeepClone(), ["from"] = (string)req["from"] ?? "An AI app"
        }));
        // Writing a page to PDF is what keeps going longest, on a long document.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(4)));
        // The entry is removed on both paths. An "agentResult" that arrives after the timeout
        // finds nothing and is dropped.
        _agentCalls.TryRemove(id, out _);
        // The winning task has already completed, so reading Result does not block.
        return done == tcs.Task ? tcs.Task.Result
            : new JsonObject { ["error"] = "Eldano PDF did not finish in time." };
    }

    /// <summary>
    /// This is an async void event handler. The deferral keeps the request open across the awaits
    /// below.
    /// </summary>
    async void ServeFile(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var env = Web.CoreWebView2?.Environment;
        if (env == null) return;
        string id = new Uri(e.Request.Uri).AbsolutePath.Trim('/');
        // An unknown token, or a file deleted since it was handed out, gets an immediate 404
        // without taking a deferral.
        if (!_served.TryGetValue(id, out string path) || !File.Exists(path))
        {
            e.Response = env.CreateWebResourceResponse(null, 404, "Not found", "");
            return;
        }
        CoreWebView2Deferral deferral;
        // GetDeferral can throw once the request has gone away. There is then nobody left to
        // answer.
        try { deferral = e.GetDeferral(); }
        catch { return; }
        try
        {
            System.IO.Stream stream;
            try
            {
                // The limit is inclusive. A file of exactly 268,435,456 bytes (256 x 1024 x 1024)
                // is read whole, and one byte more is streamed.
                bool small = new FileInfo(path).Length <= MemoryServeLimit;
                // While a ReleasingStream is open its path counts up in _streaming, and on release
                // it counts down, never below zero. BeingServed reads that count.
                stream = small
                    ? new MemoryStream(await File.ReadAllBytesAsync(path), writable: false)
                    : new ReleasingStream(path, () => _streaming.AddOrUpdate(path, 1, (_, n) => n + 1),
                                                () => _streaming.AddOrUpdate(path, 0,
                                                       (_, n) => Math.Max(0, n - 1)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 403 is an access problem, masking it as "does not exist" sends
                // somebody looking for a file that is fine.
                e.Response = env.CreateWebResourceResponse(null, 403, "Cannot read", "");
                return;
            }
            try
            {
                // The page lives on AppHost, a different origin from FileHost. Without the CORS
                // header a fetch from the page could not read this response.
                e.Response = env.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: application/octet-stream\r\n" +
                    "Access-Control-Allow-Origin: *"
                );
            }
            catch
            {
                // The stream exists to be disposed with the response. If CoreWebView2
                // refuses the response, nobody else will let it go.
                stream.Dispose();
                // The rethrow reaches the outer catch, which logs it. The finally block still
                // completes the deferral.
                throw;
            }
        }
        catch (Exception ex)
        {
            LogHost("serve file: " + ex.Message);
        }
        finally
        {
            // Release the event even if serving failed. An unfinished deferral
            // stalls WebView on every later file request.
            try { deferral.Complete(); } catch { /* already done or reclaimed */ }
        }
    }

    /// <summary>
    /// Whether somebody is still receiving this file at this moment. A download
    /// holds it open only while it is actually being read, so a file that is not being
    /// read reports nothing held at all.
    /// </summary>
    bool BeingServed(string path) => path != null && _streaming.TryGetValue(path, out int n) && n > 0;

    /// <summary>
    /// Every call issues fresh tokens, even for a path sent before. FileInfo.Length throws for a
    /// file that vanished, and that surfaces as an error in OnMessage.
    /// </summary>
    void SendFiles(string purpose, IEnumerable<string> paths, ISet<string> converted = null)
    {
        var arr = new JsonArray();
        foreach (string path in paths)
        {
            string token = Guid.NewGuid().ToString("N");
            _served[token] = path;
            arr.Add(new JsonObject
            {
                ["path"] = path,
                ["name"] = Path.GetFileName(path),
                ["converted"] = converted != null && converted.Contains(path),
                ["size"] = new FileInfo(path).Length,
                ["url"] = $"https://{FileHost}/{token}"
            });
        }
        // One message carries the whole batch, so the page receives every file for a purpose
        // together.
        Post(new JsonObject { ["type"] = "files", ["purpose"] = purpose, ["files"] = arr });
    }

    /// <summary>
    /// WebView2 posts are accepted only on the UI thread. Callers off that thread go through the
    /// Dispatcher first.
    /// </summary>
    void Post(JsonObject msg) => Web.CoreWebView2?.PostWebMessageAsJson(msg.ToJsonString());

    // ---------------------------------------------------------------- messages

    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode m;
        // A message that is not valid JSON is ignored, with no reply.
        try { m = JsonNode.Parse(e.WebMessageAsJson); }
        catch { return; }
        // A message with no "cmd", or one that is not an object, gives null here and matches no
        // case.
        string cmd = (string)m?["cmd"];

        // An exception from any case is turned into a message to the page below, so a request that
        // fails still gets an answer.
        try
        {
            switch (cmd)
            {
                case "open":
                    // Missing fields fall back to the main viewer, the PDF filter and single
                    // selection.
                    Open((string)m["purpose"] ?? "main", (string)m["filter"] ?? "pdf",
                         (bool?)m["multi"] == true);
                    break;
                case "save":
                    WhenMaySave(m, "save", () => Save(m));
                    break;
                case "saveMany":
                    WhenMaySave(m, "saveMany", () => SaveMany(m));
                    break;
                case "storeLicence":
                    // The state is reread on every request, so a trial that ran out since the last
                    // check shows up straight away.
                    if (_shop != null) _licence = _shop.State();
                    Post(_licence.ToJson("storeLicence"));
                    break;
                case "storeBuy":
                    _ = Buy();
                    break;
                case "teststore":
                    // Every "test..." command is ignored unless the program was started as a
                    // self-test.
                    if (_selfTest) TestStore(m.AsObject());
                    break;
                case "shopActivate":
                    // ShopAction checks for a missing shop before calling the lambda, so _shop is
                    // not dereferenced when it is null.
                    _ = ShopAction((string)m["id"], () => _shop.Activate((string)m["key"] ?? ""),
                                   "Thank you! Eldano PDF is activated on this PC.");
                    break;
                case "shopRelease":
                    _ = ShopAction((string)m["id"], () => _shop.Release(),
                                   "The key was removed from this PC, and its place on your licence is free again.");
                    break;
                case "shopRecheck":
                    _ = ShopRecheck((string)m["id"]);
                    break;
                case "shopWindow":
                    // A null result means no retry was started, and nothing more is sent.
                    var again = _shop?.RetrySoon(true);
                    if (again != null) again.ContinueWith(_ =>
                        Dispatcher.Invoke(ShopChanged));
                    break;
                case "testshop":
                    if (_selfTest) _ = TestShop(m.AsObject());
                    break;
                case "testsave":
                    if (_selfTest) Post(TestSave(m.AsObject()));
                    break;
                case "testview":
                    if (_selfTest) Post(TestView(m.AsObject()));
                    break;
                case "testshot":
                    if (_selfTest) _ = TestShot((string)m["id"], (string)m["name"]);
                    break;
                case "testmouse":
                    if (_selfTest) _ = TestMouse(m.AsObject());
                    break;
                case "updateInfo":
                    Post(new JsonObject
                    {
                        ["type"] = "updateInfo",
                        ["enabled"] = _updater != null,
                        ["current"] = Updater.CurrentAppVersion()
                    });
                    break;
                case "updateCheck":
                    _ = UpdateCheck((string)m["id"]);
                    break;
                case "updateInstall":
                    _ = UpdateInstall((string)m["id"]);
                    break;
                case "updateRun":
                    UpdateRun((string)m["id"]);
                    break;
                case "testupdate":
                    if (_selfTest) _ = TestUpdate(m.AsObject());
                    break;
                case "title":
                    Title = (string)m["text"] ?? "Eldano PDF";
                    break;
                case "dirty":
                    // Only a JSON true marks the document dirty. A missing value clears the flag.
                    _dirty = m["value"]?.GetValue<bool>() == true;
                    break;
                case "link":
                    OpenExternal((string)m["url"]);
                    break;
                case "reveal":
                    Reveal((string)m["path"]);
                    break;
                case "defaultApp":
                    Post(DefaultAppState((string)m["id"]));
                    break;
                case "openDefaultApps":
                    Post(OpenDefaultApps((string)m["id"]));
                    break;
                case "font":
                    SendFont((string)m["name"]);
                    break;
                case "selftest":
                    FinishSelfTest(m);
                    break;
                case "secretSet":
                {
                    // The name is stripped the same way ReadSecret strips it. The two must stay in
                    // step or a saved secret can never be read back.
                    string folder = Path.Combine(Data, "secrets");
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder,
                        string.Concat(((string)m["name"]).Split(Path.GetInvalidFileNameChars())) + ".bin");
                    string value = (string)m["value"] ?? "";
                    // An empty value deletes the stored secret. File.Delete does not throw when
                    // the file is already gone.
                    if (value.Length == 0) File.Delete(file);
                    else File.WriteAllBytes(file, ProtectedData.Protect(
                             Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
                    // The confirmation goes out only after the write or delete, so the page can
                    // read the secret back straight after.
                    Post(new JsonObject { ["type"] = "secretSaved", ["id"] = (string)m["id"] });
                    break;
                }
                case "secretGet":
                    // The value is null when nothing is stored or the file cannot be decrypted.
                    Post(new JsonObject { ["type"] = "secret", ["id"] = (string)m["id"],
                                          ["value"] = ReadSecret((string)m["name"]) });
                    break;
                case "aiRequest":
                {
                    string rid = (string)m["id"];
                    // The token lets "aiCancel" stop this request. A second request with the same
                    // id replaces the entry, so only the newer one can be cancelled.
                    var cts = new CancellationTokenSource();
                    _aiCalls[rid] = cts;
                    // Results are posted through the Dispatcher because the stream reports from
                    // whatever thread it runs on.
                    _ = AiProxy.Stream(m, ReadSecret, o => Dispatcher.Invoke(() => Post(o)),
                                       cts.Token).ContinueWith(done => { _aiCalls.TryRemove(rid, out _); });
                    break;
                }
                case "aiCancel":
                    // Cancelling an id that is unknown or already finished does nothing.
                    if (_aiCalls.TryGetValue((string)m["id"], out var c)) c.Cancel();
                    break;
                case "scan":
                    Scan();
                    break;
                case "printers":
                    Post(Print.Printers());
                    break;
                case "voiceStatus":
                    Post(Voice.Status());
                    break;
                case "agentReady":
                    // The page is listening, so a call in now has somewhere to go.
                    _agentReady.TrySetResult(true);
                    break;
                case "agentResult":
                    // A missing id becomes "" because ConcurrentDictionary throws on a null key.
                    // An answer with no result is turned into an error for the caller.
                    if (_agentCalls.TryRemove((string)m["id"] ?? "", out var ag))
                        ag.TrySetResult(m["result"]?.DeepClone() ?? new JsonObject { ["error"] = "No answer." });
                    break;
                case "aiApps":
                {
                    var info = McpClients.Info();
                    info["type"] = "aiApps";
                    info["allow"] = AgentAllowed();
                    // This only reports whether VELOCITYPDF_TESTHOME is set.
                    info["testHome"] = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELOCITYPDF_TESTHOME"));
                    Post(info);
                    break;
                }
                case "aiAppsAllow":
                    // Only a JSON true allows AI apps. Anything else, including a missing value,
                    // turns them off.
                    SetAgentAllowed((bool?)m["value"] == true);
                    Post(new JsonObject { ["type"] = "aiAppsDone", ["id"] = (string)m["id"] });
                    break;
                case "aiAppsAdd":
                {
                    // A null result means the app was added. Any other value is the error text
                    // passed on to the page.
                    var result = McpClients.Add((string)m["app"]);
                    // Adding an app successfully also allows AI apps.
                    if (result == null) SetAgentAllowed(true);
                    Post(new JsonObject { ["type"] = "aiAppsDone", ["id"] = (string)m["id"], ["error"] = result });
                    break;
                }
                case "voiceSetup":
                    // Progress comes back from another thread, so each update is posted through
                    // the Dispatcher.
                    Voice.Setup((string)m["model"], o =>
                        Dispatcher.Invoke(() => Post(o)));
                    break;
                case "transcribe":
                    Voice.Transcribe(m).ContinueWith(t =>
                        Dispatcher.Invoke(() => Post(t.Result)));
                    break;
                case "print":
                    Print.Run(Web.CoreWebView2, m).ContinueWith(t =>
                        Dispatcher.Invoke(() => Post(t.Result)));
                    break;
                case "theme":
                    // The frame follows the page's theme.
                    SetFrameTheme((bool?)m["dark"] ?? true);
                    break;
                case "spell":
                    // A missing id becomes "", a missing language becomes "en-US", and a missing
                    // list becomes empty, so Spell.Check always gets non-null arguments.
                    Post(Spell.Check((string)m["id"] ?? "", (string)m["lang"] ?? "en-US",
                                     m["texts"] as JsonArray ?? new JsonArray()));
                    break;
                case "clipboard":
                    Post(Spell.Clipboard());
                    break;
                case "icc":
                {
                    // The system sRGB profile, handed out by token so the page
                    // reads this one file and nothing else.
                    string sp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "spool", "drivers", "color", "sRGB Color Space Profile.icm");
                    string u = null;
                    if (File.Exists(sp))
                    {
                        // A fresh token is issued per request, so two requests get two URLs for
                        // the same file.
                        string id = Guid.NewGuid().ToString("N");
                        _served[id] = sp;
                        u = $"https://{FileHost}/{id}";
                    }
                    // The url is null when the profile is not on this PC, and the page has to cope
                    // with having none.
                    Post(new JsonObject { ["type"] = "icc", ["url"] = u });
                    break;
                }
                case "sigList":
                    Post(new JsonObject { ["type"] = "sigList", ["ids"] = Signer.List() });
                    break;
                case "sigCreate":
                    Post(new JsonObject { ["type"] = "sigCreated",
                        ["ident"] = Signer.CreateId((string)m["name"], (string)m["email"],
                                                    (string)m["org"], m["keep"]?.GetValue<bool>() == true) });
                    break;
                case "sigPfxOpen":
                    Post(new JsonObject { ["type"] = "sigCreated",
                        ["ident"] = Signer.OpenPfx((string)m["path"], (string)m["password"] ?? "") });
                    break;
                case "sign":
                case "addLtv":
                {
                    string id = (string)m["id"];
                    bool isSign = cmd == "sign";
                    // Bad base64 throws here, before any work starts, and is reported through the
                    // outer catch with this cmd.
                    byte[] data = Convert.FromBase64String((string)m["data"]);
                    string thumb = (string)m["thumb"];
                    string tsa = (string)m["tsa"];
                    bool ltv = (bool?)m["ltv"] == true;
                    string type = isSign ? "signed" : "ltvAdded";
                    // Signing with a time stamp talks to the time stamp server, which
                    // can take seconds on a bad connection. Off the UI thread.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            var result = isSign
                                ? Signer.Sign(data, thumb, tsa, ltv)
                                : Signer.AddValidation(data);
                            var reply = result.ToJson();
                            reply["type"] = type;
                            reply["id"] = id;
                            reply["data"] = Convert.ToBase64String(result.Pdf);
                            return reply;
                        }
                        catch (Exception ex)
                        {
                            return new JsonObject { ["type"] = type, ["id"] = id,
                                ["error"] = ex.Message, ["offline"] = ex is NetworkException };
                        }
                    }).ContinueWith(t => Dispatcher.Invoke(() => Post(t.Result)));
                    break;
                }
                case "verify":
                {
                    string id = (string)m["id"];
                    byte[] data = Convert.FromBase64String((string)m["data"]);
                    // The clone gives the worker thread a node not tied to this message's tree.
                    var dss = m["dss"]?.DeepClone() as JsonObject;
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            return new JsonObject { ["type"] = "verified", ["id"] = id,
                                ["list"] = Signer.Verify(data, dss) };
                        }
                        catch (Exception ex)
                        {
                            return new JsonObject { ["type"] = "verified", ["id"] = id,
                                ["list"] = new JsonArray(), ["error"] = ex.Message };
                        }
                    }).ContinueWith(t => Dispatcher.Invoke(() => Post(t.Result)));
                    break;
                }
                case "testpki":
                    if (_selfTest) Post(TestPki.Command(m.AsObject()));
                    break;
                case "testdir":
                    if (!_selfTest) break;
                    // Every PDF in a folder, for checking they all open.
                    string dir = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTDIR");
                    if (Directory.Exists(dir))
                        SendFiles("testdir", Directory.GetFiles(dir, "*.pdf").OrderBy(f => f).ToArray());
                    else Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "testdir" });
                    break;
                case "testvoice":
                    // An offline transcription test.
                    if (!_selfTest) break;
                    // File.Exists(null) is false, so an unset variable ends in "cancel".
                    string v = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTVOICE");
                    if (File.Exists(v)) SendFiles("testvoice", [v]);
                    else Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "testvoice" });
                    break;
                case "testinput":
                {
                    // A given input file, handed to the page as is.
                    if (!_selfTest) break;
                    string path = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTIN");
                    // With no such file, nothing is sent back at all.
                    if (!File.Exists(path)) break;
                    SendFiles("testinput", [path]);
                    break;
                }
                case "viewdone":
                    if (_selfTest) _viewDone.TrySetResult(true);
                    break;
                case "testfile":
                    if (_selfTest)
                        File.WriteAllBytes(Path.Combine(Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data,
                                                        Path.GetFileName((string)m["name"])),
                            Convert.FromBase64String((string)m["data"]));
                    break;
                case "convertUrl":
                    _ = ConvertUrl((string)m["purpose"] ?? "main", (string)m["url"]);
                    break;
                case "testconvert":
                    // Every listed input that exists on this machine, converted. The
                    // page is told how many to expect and which were skipped.
                    if (!_selfTest) break;
                    // Example: "a.docx;;b.xlsx" where only a.docx exists gives expected = 1. The
                    // empty entry and the missing file both drop out.
                    var available = (Environment.GetEnvironmentVariable("VELOCITYPDF_TESTCONVERT") ?? "")
                        .Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Where(File.Exists).ToArray();
                    Post(new JsonObject
                    {
                        ["type"] = "testconvertInfo",
                        ["expected"] = available.Length,
                        ["skipped"] = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTCONVERT_SKIPPED") ?? ""
                    });
                    // With nothing to convert, "cancel" is sent straight away, so the page does
                    // not wait for files that will never come.
                    if (available.Length == 0)
                        Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "testconvert" });
                    else OpenPaths("testconvert", available);
                    break;
                case "openPath":
                {
                    string p = (string)m["path"];
                    // A file named in an earlier message may no longer be there;
                    // say so rather than doing nothing.
                    if (File.Exists(p))
                        OpenPaths("main", [p]);
                    else
                        Post(new JsonObject { ["type"] = "error", ["message"] = "That file has moved or been deleted." });
                    break;
                }
                case "jserror":
                    // Every script error is kept for the rest of the run, and FinishSelfTest puts
                    // them in the result.
                    _jsErrors.Add((string)m["message"]);
                    // A SyntaxError can stop the test script from ever reporting, so the run is
                    // ended here rather than left to the ten-minute timeout.
                    if (_selfTest && ((string)m["message"])?.Contains("SyntaxError") == true)
                        FinishSelfTest(JsonNode.Parse(
                            "{\"result\":{\"ok\":false,\"error\":\"script error\"}}"));
                    // Also kept in a file, which survives the page going away.
                    if (_selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_DEV") == "1")
                        File.AppendAllText(Path.Combine(Data, "jserrors.log"),
                            DateTime.Now.ToString("s") + " " + (string)m["message"] + Environment.NewLine);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failed save is answered in the same "saveFailed" form Save itself uses, so the
            // page handles both alike.
            if (cmd == "save")
                Post(SaveFailed((string)m["id"], (string)m["path"], ex));
            else
            {
                Post(new JsonObject { ["type"] = "error", ["cmd"] = cmd, ["message"] = ex.Message });
                // saveMany also gets a cancel, or the page would keep waiting on the folder
                // dialog's outcome.
                if (cmd == "saveMany")
                    Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "saveMany" });
            }
        }
    }

    // ----------------------------------------------------------------- licence

    async Task RefreshLicence()
    {
        // LoadAsync needs the window handle, so this cannot run before SourceInitialized.
        _licence = await StoreLicence.LoadAsync(Hwnd);
        Post(_licence.ToJson("storeLicence"));
    }

    /// <summary>
    /// A save is paused until the licence call has finished, so the state handed
    /// to it is the real one and not the placeholder from before the answer came.
    /// </summary>
    void WhenMaySave(JsonNode m, string purpose, Action save)
    {
        // The pending task is read once, so a refresh started after this point does not hold up
        // this save.
        var pending = _licenceLoad;
        if (pending != null && !pending.IsCompleted)
        {
            // The continuation runs even when the licence load failed. MaySave then decides on
            // whatever state is in place.
            pending.ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                try { if (MaySave(m, purpose)) save(); }
                catch (Exception ex)
                {
                    // Reported the same way a failure in the message itself would be.
                    if (purpose == "save") Post(SaveFailed((string)m["id"], (string)m["path"], ex));
                    else
                    {
                        Post(new JsonObject
                            { ["type"] = "error", ["cmd"] = purpose, ["message"] = ex.Message });
                        Post(new JsonObject
                            { ["type"] = "cancel", ["purpose"] = purpose, ["id"] = (string)m["id"] });
                    }
                }
            }));
        }
        else if (MaySave(m, purpose)) save();
    }

    /// <summary>
    /// Whether this save goes through. A refusal tells the page the licence state
    /// ("storeLimit") and cancels the save.
    /// </summary>
    bool MaySave(JsonNode m, string purpose)
    {
        //
        // A refused save with a shop licence asks the shop again soon, rather than
        // waiting for the next hourly check.
        //
        if (_shop != null)
        {
            // Each save reads the shop state afresh, so a trial that has run out since the last
            // hourly check is refused now.
            _licence = _shop.State();
            if (!_licence.CanSave)
            {
                var retry = _shop.RetrySoon(false);
                if (retry != null) retry.ContinueWith(_ =>
                    Dispatcher.Invoke(ShopChanged));
            }
        }
        // For Store and unpackaged copies this is the state last set by Init, RefreshLicence or a
        // test.
        if (_licence.CanSave) return true;
        // The page gets the state first, then the cancel for this save's id, so it can explain the
        // refusal before clearing its wait.
        Post(_licence.ToJson("storeLimit"));
        Post(new JsonObject { ["type"] = "cancel", ["purpose"] = purpose, ["id"] = (string)m["id"] });
        return false;
    }

    async Task Buy()
    {
        // A shop copy cannot buy inside the app. "ok" is false because nothing was bought yet, and
        // "opened" says a page was offered.
        if (_licence.IsShop)
        {
            _lastBuyUrl = "https://eldano.com/pricing.html#pdf";
            // A self-test records the address in _lastBuyUrl and never opens a browser.
            if (!_selfTest) OpenExternal(_lastBuyUrl);
            Post(new JsonObject { ["type"] = "storeBought", ["ok"] = false, ["opened"] = true,
                                  ["url"] = _lastBuyUrl, ["message"] = "",
                                  ["state"] = _licence.ToJson("storeLicence") });
            return;
        }
        // A non-null result is the reason the purchase did not happen. Null means it did.
        string why = _licence.Mode == LicenceMode.Unpackaged
            ? "This copy of Eldano PDF did not come from the Microsoft Store."
            : await StoreLicence.BuyAsync(Hwnd);
        // The state is refreshed only after a purchase, so the reply carries the new licence.
        if (why == null) await RefreshLicence();
        Post(new JsonObject { ["type"] = "storeBought", ["ok"] = why == null,
            ["message"] = why ?? "", ["state"] = _licence.ToJson("storeLicence") });
    }

    // ---- Self-test hooks ------------------------------------------------------

    /// <summary>
    /// Fake licence outcomes for the self-test, since Store trial minutes cannot
    /// be driven from a test. Only a non-Store copy accepts these.
    /// </summary>
    void TestStore(JsonObject m)
    {
        string action = (string)m["action"] ?? "decide";
        string testPath = Path.Combine(
            Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data, "store-blocked.pdf");
        // Fake outcomes are refused in a Store copy, so a test can never change a real Store
        // licence.
        if (action == "fake" && !StoreLicence.IsPackaged())
        {
            // A previous run's file would make "refused without creating a file"
            // say yes when the code ignored the refusal.
            if (File.Exists(testPath)) File.Delete(testPath);
            // A missing "hoursLeft" is zero hours.
            _licence = StoreLicence.Decide(new LicenceFacts(
                (bool?)m["active"] == true, (bool?)m["trial"] == true,
                TimeSpan.FromHours((double?)m["hoursLeft"] ?? 0)));
        }
        else if (action == "reset" && !StoreLicence.IsPackaged())
            _licence = LicenceState.Unpackaged;

        var reply = StoreLicence.TestCommand(m);
        reply["id"] = (string)m["id"];
        reply["state"] = _licence.ToJson("storeLicence");
        reply["testPath"] = testPath;
        reply["testPathExists"] = File.Exists(testPath);
        Post(reply);
    }

    /// <summary>
    /// Keep the window in step after a recheck.
    /// </summary>
    void ShopChanged()
    {
        if (_shop == null) return;
        _licence = _shop.State();
        Post(_licence.ToJson("storeLicence"));
    }

    void LogHost(string text)
    {
        try
        {
            File.AppendAllText(Path.Combine(Data, "host.log"),
                DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }
        catch { /* a log that cannot be written must never stop the work going on */ }
    }

    /// <summary>
    /// The loop runs until _shop is cleared, which the self-test's teardown does.
    /// </summary>
    async Task ShopLoop()
    {
        // Not straight away, the window is already showing from the saved answer.
        await Task.Delay(TimeSpan.FromSeconds(20));
        while (_shop != null)
        {
            try
            {
                // The local copy keeps every step of one pass on the same shop object, even if
                // _shop is replaced meanwhile.
                var shop = _shop;
                await shop.Recheck(false);
                if (shop.RenewDue()) await shop.MaybeRenew(false);
                await Dispatcher.InvokeAsync(ShopChanged);
            }
            catch (Exception ex) { LogHost("licence check: " + ex.Message); }
            // The delay is outside the try, so a failing check still waits an hour before the next
            // attempt instead of retrying at once.
            await Task.Delay(TimeSpan.FromHours(1));
        }
    }

    /// <summary>
    /// The licence an off-screen test window shows: locked, with a reason that
    /// says it never saves.
    /// </summary>
    static LicenceState OffscreenLicence() => new(LicenceMode.ShopLocked, 0, false)
    {
        Shop = new JsonObject
        {
            ["reason"] = OffscreenNoSave,
            ["retry"] = false,
            ["hasKey"] = false,
            ["testWindow"] = true
        }
    };

    /// <summary>
    /// Runs a licence action and reports its outcome with the new state, then the
    /// new state on its own.
    /// </summary>
    async Task ShopAction(string id, Func<Task> act, string done)
    {
        string error = null;
        // The action itself is never run without a shop, and the page gets this text as the
        // failure.
        if (_shop == null) error = "Licence keys are for the copy of Eldano PDF from eldano.com. " +
            "This copy is licensed another way.";
        else
        {
            try { await act(); }
            catch (LicenceError ex) { error = ex.Message; }
            catch (Exception ex) { error = "Something went wrong: " + ex.Message; }
        }
        // The state is reread whether the action succeeded or not, since a failed activation can
        // still change it.
        if (_shop != null) _licence = _shop.State();
        // The reply for this request id comes first, then the plain state that every other
        // listener follows.
        Post(new JsonObject { ["type"] = "shopResult", ["id"] = id, ["ok"] = error == null,
            ["message"] = error ?? done, ["state"] = _licence.ToJson("storeLicence") });
        Post(_licence.ToJson("storeLicence"));
    }

    async Task ShopRecheck(string id)
    {
        // With no shop, ShopAction supplies the "licensed another way" reply.
        if (_shop == null) { await ShopAction(id, () => Task.CompletedTask, ""); return; }
        // A failed check is only logged. The reply still reports whatever state the shop now
        // holds, with its reason.
        try { await _shop.CheckAgain(); }
        catch (Exception ex) { LogHost("licence check: " + ex.Message); }
        _licence = _shop.State();
        bool licensed = _licence.Mode == LicenceMode.ShopLicensed;
        string message = licensed
            ? "Your licence is confirmed. Thank you!"
            : (string)_licence.Shop?["reason"] ?? "Your licence could not be confirmed yet.";
        Post(new JsonObject { ["type"] = "shopResult", ["id"] = id, ["ok"] = licensed,
            ["message"] = message, ["state"] = _licence.ToJson("storeLicence") });
        Post(_licence.ToJson("storeLicence"));
    }

    async Task UpdateLoop()
    {
        // The first check waits a minute after start. Stale downloads are cleaned once per run,
        // before the first check.
        await Task.Delay(TimeSpan.FromMinutes(1));
        Updater.CleanupDownloads();
        while (_updater != null)
        {
            try
            {
                var offer = await _updater.Check();
                // Nothing is posted when there is no newer version.
                if (offer != null) await Dispatcher.InvokeAsync(() =>
                    Post(new JsonObject { ["type"] = "updateAvailable", ["version"] = offer.Version, ["notes"] = offer.Notes }));
            }
            catch (Exception ex) { LogHost("update check: " + ex.Message); }
            // The delay is outside the try, so a failed check waits a full day like a successful
            // one.
            await Task.Delay(TimeSpan.FromHours(24));
        }
    }

    /// <summary>
    /// Checks for an update when the page asks, and answers with what was found.
    /// </summary>
    async Task UpdateCheck(string id)
    {
        var o = new JsonObject { ["type"] = "updateChecked", ["id"] = id,
                                 ["current"] = _updater?.CurrentVersion ?? Updater.CurrentAppVersion() };
        if (_updater == null)
            o["error"] = StoreLicence.IsPackaged()
                ? "The Microsoft Store keeps this copy of Eldano PDF up to date."
                : "Updates are not looked for in this copy of Eldano PDF.";
        else
            try
            {
                var offer = await _updater.Check();
                o["available"] = offer != null;
                o["version"] = offer?.Version;
                o["notes"] = offer?.Notes;
            }
            catch (UpdateError ex) { o["error"] = ex.Message; }
            catch (Exception) { o["error"] = "Eldano PDF couldn't check for updates right now. Please try again later."; }
        Post(o);
    }

    async Task UpdateInstall(string id)
    {
        var o = new JsonObject { ["type"] = "updateVerified", ["id"] = id };
        if (_updater == null) o["error"] = "There is no update to install right now.";
        else
        {
            // The busy text is cleared after both success and failure, since the failure is caught
            // before that line.
            Post(new JsonObject { ["type"] = "busy", ["text"] = "Downloading the update" });
            try
            {
                await _updater.Download();
                o["ok"] = true;
                o["version"] = _updater.Offer?.Version;
            }
            catch (UpdateError ex) { o["error"] = ex.Message; }
            catch (Exception) { o["error"] = "Eldano PDF couldn't download or check the update. Check the internet connection and try again."; }
            Post(new JsonObject { ["type"] = "busy", ["text"] = null });
        }
        Post(o);
    }

    /// <summary>
    /// Starts the downloaded installer. The reply goes before the program closes,
    /// or it would be sent to a window that is gone.
    /// </summary>
    void UpdateRun(string id)
    {
        try
        {
            if (_updater == null) throw new UpdateError("There is no update to install right now.");
            // The arguments go back to the page before the program shuts down.
            string[] args = _updater.Run();
            Post(new JsonObject { ["type"] = "updateRan", ["id"] = id, ["ok"] = true,
                                  ["args"] = new JsonArray(args.Select(a => (JsonNode)a).ToArray()) });
            // A self-test keeps running after the launch so the page can check the recorded
            // launch.
            if (_selfTest) return;
            // Without this flag, OnClosing could ask about unsaved changes and hold the window
            // open while the installer runs.
            _closingConfirmed = true;
            Application.Current.Shutdown();
        }
        catch (UpdateError ex) { Post(new JsonObject { ["type"] = "updateRan", ["id"] = id, ["ok"] = false, ["error"] = ex.Message }); }
        catch (Exception) { Post(new JsonObject { ["type"] = "updateRan", ["id"] = id, ["ok"] = false,
            ["error"] = "Eldano PDF couldn't start the update. Please try again later." }); }
    }

    // ------------------------------------------------------------- file dialogs
    //
    // Dialogs are opened from here when the page asks by message, and the chosen
    // files, or a cancel, go back to the page the same way.

    void Open(string purpose, string filter, bool multi)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Filters.GetValueOrDefault(filter, Filters["pdf"]),
            Multiselect = multi,
        };
        if (!dlg.ShowDialog(this).GetValueOrDefault())
        {
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = purpose });
            return;
        }
        // The task is not awaited. OpenPaths reports its own results and errors to the page.
        OpenPaths(purpose, dlg.FileNames);
    }

    /// <summary>
    /// Hands files to the page, turning those that are not PDFs into PDFs first,
    /// except where the purpose needs the file itself.
    /// </summary>
    async Task OpenPaths(string purpose, IEnumerable<string> paths)
    {
        var ready = new List<string>();
        var converted = new HashSet<string>();
        var errors = new List<string>();
        foreach (string path in paths)
        {
            // These purposes need the chosen file as it is, such as a digital ID, an attachment or
            // form data, so nothing is converted for them.
            if (!Converter.CanConvert(path) || purpose == "pfx" || purpose == "attach" ||
                purpose == "xfdf" || purpose == "formdata")
                ready.Add(path);
            else
            {
                Post(new JsonObject { ["type"] = "busy", ["text"] = "Creating PDF from " + Path.GetFileName(path) });
                try
                {
                    // Files are converted one after another. One that fails is reported in the
                    // error list and the rest still go through.
                    string pdf = await Converter.FileToPdf(path, Web.CoreWebView2.Environment, Hwnd);
                    ready.Add(pdf);
                    // The set holds the output PDF path, because that is the path SendFiles
                    // checks.
                    converted.Add(pdf);
                }
                catch (Exception ex) { errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
            }
        }
        Post(new JsonObject { ["type"] = "busy", ["text"] = null }); // clear
        // All conversion failures go out in one message, joined with "; ".
        if (errors.Count > 0)
            Post(new JsonObject { ["type"] = "error",
                ["message"] = string.Join("; ", errors) +
                              " (Microsoft Office or LibreOffice is needed for Office files.)" });
        // If nothing could be opened, the page gets a cancel rather than an empty file list.
        if (ready.Count > 0) SendFiles(purpose, ready, converted);
        else Post(new JsonObject { ["type"] = "cancel", ["purpose"] = purpose });
    }

    void Scan()
    {
        // The WIA dialog does the scanning itself, including choosing the scanner,
        // through late binding. Each scan is saved as a PNG in a temp folder of its own.
        try
        {
            // GetTypeFromProgID returns null when WIA is not registered, and that becomes the "not
            // available" message.
            Type wia = Type.GetTypeFromProgID("WIA.CommonDialog")
                ?? throw new InvalidOperationException("Scanning is not available on this PC.");
            dynamic dlg = Activator.CreateInstance(wia);
            dynamic image = dlg.ShowAcquireImage(1, 1, 0,
                "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}" /* PNG */,
                false, true, false);
            // A null image means the person closed the scan dialog.
            if (image == null) { Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "scan" }); return; }
            string dir = Path.Combine(Path.GetTempPath(), "VelocityPDF", "scan");
            Directory.CreateDirectory(dir);
            // The name goes down to the second, so two scans in the same second would share one
            // file name.
            string path = Path.Combine(dir, $"scan-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            image.SaveFile(path);
            // The scan is marked as converted because the page receives a picture produced by the
            // program, not a file the person chose.
            SendFiles("scan", [path], new HashSet<string> { path });
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80210015))
        {
            Post(new JsonObject { ["type"] = "error", ["message"] = "No scanner was found. Check it is connected and switched on." });
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "scan" });
        }
        catch (Exception ex)
        {
            Post(new JsonObject { ["type"] = "error", ["message"] = "Scanning failed: " + ex.Message });
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "scan" });
        }
    }

    async Task ConvertUrl(string purpose, string url)
    {
        // Only http and https addresses are converted. Anything else is refused before any work
        // starts.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
        {
            Post(new JsonObject { ["type"] = "error", ["message"] = "That is not a web address." });
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = purpose });
            return;
        }
        Post(new JsonObject { ["type"] = "busy", ["text"] = "Creating PDF from " + uri.Host });
        try
        {
            string pdf = await Converter.WebToPdf(Web.CoreWebView2.Environment, Hwnd,
                                                  uri.AbsoluteUri, uri.Host + ".pdf");
            // Busy is cleared before the files are sent, so the page is not showing "busy" while
            // it opens the result.
            Post(new JsonObject { ["type"] = "busy", ["text"] = null });
            SendFiles(purpose, [pdf], new HashSet<string> { pdf });
        }
        catch (Exception ex)
        {
            Post(new JsonObject { ["type"] = "busy", ["text"] = null });
            Post(new JsonObject { ["type"] = "error", ["message"] = ex.Message });
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = purpose });
        }
    }

    /// <summary>
    /// Drives each scenario in a file, so "lock the file" is followed by a save and
    /// then an unlock that the test owns.
    /// </summary>
    JsonObject TestSave(JsonObject m)
    {
        string root = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data;
        string dir = Path.Combine(root, "savetest");
        string path = (string)m["path"];
        var reply = new JsonObject
        {
            ["type"] = "testsave", ["id"] = (string)m["id"], ["dir"] = dir
        };
        switch ((string)m["action"])
        {
            case "setup":
            case "cleanup":
                // The held lock is released first, or Directory.Delete would fail on the file it
                // holds open.
                Unlock();
                // Answers left over from an earlier scenario would otherwise answer the next real
                // save dialog.
                _tDialogAnswers.Clear();
                _tDialogSeen = null;
                // Read-only flags are cleared before the folder goes, or
                // Directory.Delete fails on the second run.
                if (Directory.Exists(dir))
                {
                    foreach (string entry in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        File.SetAttributes(entry, FileAttributes.Normal);
                    Directory.Delete(dir, true);
                }
                if ((string)m["action"] == "setup") Directory.CreateDirectory(dir);
                break;
            case "readonly":
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
                break;
            case "lock":
                Unlock();
                // A sharing mode that only excludes writing. Denying reading as well
                // would make the save see "no such file" instead of "in use".
                _tLock = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                break;
            case "unlock":
                Unlock();
                break;
            case "dialog":
                // The answers the save dialog will give, in order. Empty for no.
                var answers = m["answers"]?.AsArray() ?? new JsonArray();
                // A JSON null answer becomes a null string, which Save treats as the dialog being
                // cancelled.
                foreach (JsonNode a in answers) _tDialogAnswers.Enqueue((string)a);
                _tDialogSeen = null;
                break;
            case "seen":
                reply["seen"] = _tDialogSeen?.DeepClone();
                break;
            case "info":
                reply["exists"] = File.Exists(path);
                // A leftover scratch file would make a failed save look like one
                // that succeeded.
                reply["tmpLeft"] = File.Exists(path + ".velocity-tmp");
                if (File.Exists(path))
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    reply["size"] = bytes.Length;
                    // "pdf" is true only when the file is longer than four bytes and starts with
                    // "%PDF".
                    reply["pdf"] = bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'P' &&
                                   bytes[2] == 'D' && bytes[3] == 'F';
                    reply["readOnly"] = File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
                    if ((bool?)m["read"] == true) reply["data"] = Convert.ToBase64String(bytes);
                }
                // This shows whether the page's dirty flag reached the host after the save.
                reply["hostDirty"] = _dirty;
                break;
        }
        return reply;
    }

    /// <summary>
    /// A picture of the window as it is, for checking that strings that overflow a
    /// box are elided rather than written over their neighbours.
    /// </summary>
    async Task TestShot(string id, string name)
    {
        var reply = new JsonObject { ["type"] = "testshot", ["id"] = id };
        try
        {
            string dir = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data;
            // Invalid characters are dropped from the name, and a missing name becomes "shot.png".
            string file = Path.Combine(dir, string.Concat((name ?? "shot").Split(Path.GetInvalidFileNameChars())) + ".png");
            using (var png = File.Create(file))
                await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
            reply["path"] = file;
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        Post(reply);
    }

    /// <summary>
    /// Real clicks. Script can fire a click handler; only these go through the same
    /// hit testing an actual mouse button does. Input.dispatchMouseEvent is the
    /// channel a page cannot tell apart from a person at the machine.
    /// </summary>
    async Task TestMouse(JsonObject m)
    {
        var reply = new JsonObject { ["type"] = "testmouse", ["id"] = (string)m["id"] };
        try
        {
            foreach (JsonNode n in m["events"] as JsonArray ?? new JsonArray())
            {
                if (n is not JsonObject ev) continue;
                // "wait" is in milliseconds and takes the place of an event.
                if (ev["wait"] is JsonNode ms) { await Task.Delay((int)ms); continue; }
                var msg = new JsonObject
                {
                    ["type"] = (string)ev["type"] ?? "mouseMoved",
                    ["x"] = (double)ev["x"], ["y"] = (double)ev["y"],
                    ["button"] = (string)ev["button"] ?? "left",
                    ["clickCount"] = (int?)ev["clickCount"] ?? 1,
                    ["modifiers"] = (int?)ev["modifiers"] ?? 0,
                    ["buttons"] = (int?)ev["buttons"] ?? 0
                };
                // A wheel event needs its own fields. Without deltaY the page scrolls
                // by nothing.
                if (ev["deltaY"] is JsonNode dy)
                {
                    msg["deltaY"] = (double)dy;
                    msg["deltaX"] = (double?)ev["deltaX"] ?? 0;
                }
                await Web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", msg.ToJsonString());
            }
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        Post(reply);
    }

    JsonObject TestView(JsonObject m)
    {
        var reply = new JsonObject { ["type"] = "testview", ["id"] = (string)m["id"] };
        switch ((string)m["action"])
        {
            case "size":
                // The alignment moves off Stretch so that the explicit Width and Height below
                // actually apply.
                Web.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                Web.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                Web.Width = (double)m["width"];
                Web.Height = (double)m["height"];
                Web.ZoomFactor = (double?)m["zoom"] ?? 1.0;
                break;
            case "reset":
                // NaN gives back the automatic size, so the control fills the window again.
                Web.Width = double.NaN;
                Web.Height = double.NaN;
                Web.ZoomFactor = 1.0;
                Web.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                Web.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                break;
            case "fit":
                var fits = new JsonArray();
                foreach (JsonNode a in m["areas"]?.AsArray() ?? new JsonArray())
                {
                    // 1360 x 880 must match the size in MainWindow.xaml, or this test fits a
                    // window the program never asks for.
                    var (fw, fh, fx) = FitWindow(1360, 880, (double)a[0], (double)a[1]);
                    fits.Add(new JsonObject { ["w"] = fw, ["h"] = fh, ["max"] = fx });
                }
                reply["fit"] = fits;
                reply["minWidth"] = MinWidth;
                reply["minHeight"] = MinHeight;
                break;
            case "names":
                // The window title, the assembly's product and title, the exe name,
                // and where the program's own strings still say "Velocity" on its own.
                var asm = typeof(MainWindow).Assembly;
                reply["title"] = Title;
                reply["product"] = asm.GetCustomAttributes(typeof(
                    System.Reflection.AssemblyProductAttribute), false)
                    .OfType<System.Reflection.AssemblyProductAttribute>().FirstOrDefault()?.Product;
                reply["fileTitle"] = asm.GetCustomAttributes(typeof(
                    System.Reflection.AssemblyTitleAttribute), false)
                    .OfType<System.Reflection.AssemblyTitleAttribute>().FirstOrDefault()?.Title;
                reply["exe"] = Path.GetFileName(Environment.ProcessPath);
                // Strings are stored UTF-16, so look for them that way.
                var hits = new JsonArray();
                string code;
                try
                {
                    // The file is read as UTF-16 from byte 0, which matches the strings stored at
                    // even offsets.
                    code = Encoding.Unicode.GetString(File.ReadAllBytes(asm.Location));
                    foreach (System.Text.RegularExpressions.Match mt in
                        System.Text.RegularExpressions.Regex.Matches(code, @"Velocity(?![A-Za-z_\-]| Download Manager| Test )"))
                        if (hits.Count < 20)
                        {
                            int i = Math.Max(0, mt.Index - 30);
                            hits.Add(new string(code.Substring(i, Math.Min(code.Length - i, 80))
                                .Select(ch => ch < 32 || ch > 126 ? '.' : ch).ToArray()));
                        }
                }
                catch (Exception ex) { hits.Add("could not read the program: " + ex.Message); }
                reply["oldName"] = hits;
                break;
            case "altmenu":
                // A lone Alt press, then Alt-Space, then another system command.
                // Only the first may be swallowed; the others must go through.
                reply["plainAlt"] = SuppressKeyMenu(WM_SYSCOMMAND, SC_KEYMENU, IntPtr.Zero);
                reply["altSpace"] = SuppressKeyMenu(WM_SYSCOMMAND, SC_KEYMENU, 32);
                reply["otherCommand"] = SuppressKeyMenu(WM_SYSCOMMAND, 0xF060 /* SC_CLOSE */, IntPtr.Zero);
                reply["hooked"] = _keyMenuHooked;
                break;
            case "stream":
                // A streamed file must be held only while it is being read, and a
                // file changed underneath the stream must be reported, not served.
                // The file sits in a folder of its own beside the other test output.
                string streamDir = Path.Combine(Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data, "savetest");
                Directory.CreateDirectory(streamDir);
                string sp = Path.Combine(streamDir, "stream.bin");
                // Byte i holds i % 251, so byte 9 reads back as 9 in the reopen check below.
                File.WriteAllBytes(sp, Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray());
                int open = 0, opened = 0;
                // An exclusive open succeeds only when no other handle holds the file, so true
                // means the stream has let go.
                bool Freeable() { try { using (new FileStream(sp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
                                  catch (IOException) { return false; } }
                var held = new byte[4096];
                using (var stream = new ReleasingStream(sp, () => { open++; opened++; }, () => open--))
                {
                    reply["length"] = stream.Length;
                    reply["heldAtStart"] = !Freeable() && open == 1;

                    stream.Seek(0, SeekOrigin.End);       // a shift of 0 from the end, still the whole file
                    reply["heldAfterSeekEnd"] = !Freeable() && open == 1;

                    stream.Seek(0, SeekOrigin.Begin);
                    int total = 0, n;
                    while ((n = stream.Read(held, 0, held.Length)) > 0) total += n;
                    reply["read"] = total;
                    reply["freeAfterEnd"] = Freeable() && open == 0;

                    // Reading again opens it again, so Seek can reopen and then keeps it.
                    stream.Seek(0, SeekOrigin.Begin);
                    reply["reopened"] = stream.Read(held, 0, 10) == 10 && held[9] == 9 && open == 1 && opened == 2;
                    stream.Seek(0, SeekOrigin.End);
                    stream.Read(held, 0, 1);             // nothing left: closes instead of reopening
                    reply["freeAgain"] = Freeable() && open == 0;

                    // Changed length between the handshake and the read: whatever
                    // had been sent would not be the file any more.
                    File.WriteAllBytes(sp, new byte[6000]);
                    try { stream.Seek(0, SeekOrigin.Begin); reply["changed"] = "no error"; }
                    catch (IOException ex) { reply["changed"] = ex.Message; }
                    reply["freeAfterChange"] = Freeable() && open == 0 && stream.Read(held, 0, 10) == 0;
                }

                // Same length, touched afterwards: checking length alone would
                // serve changed data without a word.
                File.WriteAllBytes(sp, new byte[5000]);
                using (var stream = new ReleasingStream(sp, () => open++, () => open--))
                {
                    while (stream.Read(held, 0, held.Length) > 0) { }     // held until the end
                    // The size stays the same while the write time moves 5 seconds. Only a check
                    // that includes the time can notice this.
                    File.SetLastWriteTimeUtc(sp, File.GetLastWriteTimeUtc(sp).AddSeconds(5));
                    try { stream.Seek(0, SeekOrigin.Begin); reply["touched"] = "no error"; }
                    catch (IOException ex) { reply["touched"] = ex.Message; }
                }
                // Any value other than 0 means an open was never matched by a release.
                reply["openLeft"] = open;
                File.Delete(sp);
                break;
        }
        return reply;
    }

    internal static (string filter, string ext) SaveFilter(string name)
    {
        // The extension is compared in lower case, so "Scan.PNG" is treated as a PNG.
        string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        string label = ext switch
        {
            ".pdf" or "" => "PDF document",
            ".png" => "PNG image",
            ".jpg" or ".jpeg" => "JPEG image",
            ".txt" => "Text",
            ".docx" => "Word document",
            ".xlsx" => "Excel workbook",
            ".pptx" => "PowerPoint presentation",
            ".csv" => "CSV",
            ".xfdf" => "Comment files",
            ".htm" or ".html" => "Web page",
            ".md" => "Markdown",
            ".json" => "JSON",
            ".xml" => "XML document",
            _ => null
        };
        // A name without an extension is saved as PDF.
        if (ext == "") ext = ".pdf";
        // Unknown extensions get a label built from the extension, so ".odt" becomes "ODT file".
        label ??= ext.TrimStart('.').ToUpperInvariant() + " file";
        // Example: "report.docx" gives ("Word document (*.docx)|*.docx|All files (*.*)|*.*",
        // "docx"), and "a.pdf" gives ("PDF document (*.pdf)|*.pdf", "pdf").
        return (ext == ".pdf" ? label + " (*.pdf)|*.pdf" : $"{label} (*{ext})|*{ext}|All files (*.*)|*.*",
                ext.TrimStart('.'));
    }

    void Save(JsonNode m)
    {
        string id = (string)m["id"];
        string path = (string)m["path"];
        // The dialog appears for a document that has no path yet, or when the page asks for Save
        // As.
        if (string.IsNullOrEmpty(path) || (bool?)m["ask"] == true)
        {
            // The extension comes from the chosen file name rather than being
            // forced, since PNG and JPEG are saved through here too.
            string name = (string)m["name"] ?? "document.pdf";
            var (filter, ext) = SaveFilter(name);
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = name,
                Filter = filter, DefaultExt = ext, AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path)
            };
            bool? chosen;
            // Queued answers stand in for the dialog only in a self-test. An empty queue shows the
            // real dialog even then.
            if (_selfTest && _tDialogAnswers.Count > 0)
            {
                // What the dialog would have offered is recorded, and the queued
                // answer stands in for the user's choice.
                _tDialogSeen = new JsonObject
                {
                    ["fileName"] = dlg.FileName,
                    ["initialDirectory"] = dlg.InitialDirectory,
                    ["filter"] = dlg.Filter,
                    ["defaultExt"] = dlg.DefaultExt
                };
                string answered = _tDialogAnswers.Dequeue();
                // A null answer counts as Cancel.
                chosen = answered != null;
                if (chosen == true) dlg.FileName = answered;
            }
            else chosen = dlg.ShowDialog(this);
            if (chosen != true)
            {
                // The cancel carries the save's id, so the page knows which request ended.
                Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "save", ["id"] = id });
                return;
            }
            path = dlg.FileName;
        }
        try
        {
            // Bad base64 throws FormatException, which this catch does not take. It reaches
            // OnMessage, which answers with SaveFailed as well.
            WriteAtomic(path, Convert.FromBase64String((string)m["data"]));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            var reply = SaveFailed(id, path, ex);
            // A file the program is still giving out cannot be written either;
            // that is a lock, whatever the exception says.
            if (BeingServed(path) && ((string)reply["reason"] is "denied" or "other"))
                reply["reason"] = "locked";
            Post(reply);
            return;
        }
        Post(new JsonObject { ["type"] = "saved", ["id"] = id, ["path"] = path,
                              ["name"] = Path.GetFileName(path) });
    }

    /// <summary>
    /// What to say when a save does not happen: the reason as a word the page can
    /// phrase for the user, rather than how the runtime reported it.
    /// </summary>
    internal static JsonObject SaveFailed(string id, string path, Exception ex)
    {
        // Only the low 16 bits of HResult are used. Example: 0x80070020 gives 0x20 = 32, which the
        // table below reads as "locked".
        int win32 = ex.HResult & 0xffff;

        // Read-only is checked first and directly.
        bool readOnly = false;
        try
        {
            // This check comes first so that a read-only target is reported as such, whatever the
            // exception says.
            readOnly = File.Exists(path) &&
                       File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        }
        catch { /* leave as unknown */ }

        // Access denied may really be another program holding the file. Asking for
        // delete access alone, sharing everything, tells the two apart.
        bool write = false;
        // The probe runs only for error 5 on a file that exists and is not read-only. Other errors
        // already name their cause.
        if (!readOnly && win32 == 5 && File.Exists(path))
        {
            // Asking for delete access while sharing everything fails only when another handle
            // refuses to share.
            IntPtr probe = CreateFileW(path,
                access: 0x10000 /* DELETE */,
                share: 7 /* read, write and delete */, security: IntPtr.Zero,
                disposition: 3 /* OPEN_EXISTING */, flags: 0, template: IntPtr.Zero);
            if (probe == new IntPtr(-1))
            {
                int err = Marshal.GetLastWin32Error();
                // Only these two errors mean another program holds the file. Any other failure
                // leaves "write" false.
                write = err is 32 or 33;
            }
            else CloseHandle(probe);
        }
        // The order decides ties. Read-only beats locked, and a probe-detected lock beats the
        // plain "denied" that error 5 would otherwise give.
        string reason = readOnly ? "readonly"
            : win32 is 32 or 33 || write ? "locked"
            : win32 is 0x27 or 0x70 ? "full"
            : ex is DirectoryNotFoundException ||
                    win32 is 3 or 15 or 21 or 53 or 67 ? "folder"
            : ex is UnauthorizedAccessException || win32 is 5 ? "denied"
            : "other";

        return new JsonObject
        {
            ["type"] = "saveFailed", ["id"] = id, ["path"] = path,
            ["name"] = Path.GetFileName(path), ["reason"] = reason,
            ["message"] = ex.Message
        };
    }

    /// <summary>
    /// SetLastError must stay on, or GetLastWin32Error in SaveFailed reads a stale code.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security,
                                     uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    void SaveMany(JsonNode m)
    {
        // Cancelling the folder dialog sends one cancel for the whole batch.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for the files" };
        if (!dlg.ShowDialog(this).GetValueOrDefault())
        {
            Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "saveMany" });
            return;
        }
        var paths = new JsonArray();
        foreach (JsonNode f in m["files"].AsArray())
        {
            // Invalid file name characters are dropped, so a name cannot point outside the chosen
            // folder.
            string name = string.Concat(((string)f["name"]).Split(Path.GetInvalidFileNameChars()));
            string target = Path.Combine(dlg.FolderName, name);
            // Each file is written atomically on its own. Files already saved stay saved when a
            // later one fails.
            try { WriteAtomic(target, Convert.FromBase64String((string)f["data"])); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The reason applies to the file that failed, not necessarily the
                // first: one read-only file partway through a folder must say so.
                var reply = SaveFailed(null, target, ex);
                reply["type"] = "error";
                reply["message"] = $"{name} could not be saved ({ex.Message}). " +
                    $"{paths.Count} of {m["files"].AsArray().Count} files were saved.";
                Post(reply);
                Post(new JsonObject { ["type"] = "cancel", ["purpose"] = "saveMany" });
                return;
            }
            paths.Add(target);
        }
        Post(new JsonObject { ["type"] = "savedMany", ["folder"] = dlg.FolderName, ["paths"] = paths });
    }

    /// <summary>
    /// Writes to a scratch file then moves it over the target, so a failed write
    /// never leaves a half-written file in its place.
    /// </summary>
    static void WriteAtomic(string path, byte[] bytes)
    {
        // The scratch file sits beside the target, on the same volume, so the move is a rename and
        // the target never holds partial data.
        string tmp = path + ".velocity-tmp";
        try { File.WriteAllBytes(tmp, bytes); File.Move(tmp, path, overwrite: true); }
        catch
        {
            // Left behind, the scratch file would make a failed save look as if
            // it had worked to everything that checks for the target's presence.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            // The original exception is rethrown, so SaveFailed sees the real error and not one
            // from the cleanup.
            throw;
        }
    }

    // ----------------------------------------------------------------- fonts

    /// <summary>
    /// A font's own bytes, for matching a form field to text that already exists
    /// in the document. Only fonts that are actually installed, so the page cannot
    /// read arbitrary files by name.
    /// </summary>
    void SendFont(string name)
    {
        // A failure is logged and answered with no font, so the page is never
        // left waiting.
        try
        {
            // This name exists so the self-test can exercise the failure path below.
            if (_selfTest && name == "test:fail") throw new InvalidOperationException("self-test: the font request fails");
            FindFont(name);
        }
        catch (Exception ex)
        {
            LogHost("font " + name + ": " + ex.Message);
            Post(new JsonObject { ["type"] = "font", ["name"] = name, ["url"] = null });
        }
    }

    void FindFont(string name)
    {
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        // "family:Name:style" asks for an installed family by name, and gets it or
        // nothing, never a substitute.
        if (name != null && name.StartsWith("family:"))
        {
            // Example: "family:Arial:bold" gives family "Arial" and style "bold". A family name
            // containing ':' would be cut at that character.
            var part = name.Split(':');
            string file = FindInstalledFont(part[1], part.Length > 2 ? part[2] : "");
            if (file == null)
            {
                Post(new JsonObject { ["type"] = "font", ["name"] = name, ["url"] = null });
                return;
            }
            string fontToken = Guid.NewGuid().ToString("N");
            // The installed file is served by token, like any other file the page may read.
            _served[fontToken] = file;
            Post(new JsonObject { ["type"] = "font", ["name"] = name,
                                  ["url"] = $"https://{FileHost}/{fontToken}" });
            return;
        }

        // Aliases for the PDF base fonts: "sans" is Helvetica's metrics, which
        // Arial matches closely; "serif" is Times; "mono" is Courier. The suffix
        // picks bold, italic or both.
        var parts = (name ?? "sans").Split('-');
        string variant = parts.Length > 1 ? parts[1] : "";
        var map = new Dictionary<string, string[]>
        {
            ["sans"] = ["arial", "arialbd", "ariali", "arialbi"],
            ["serif"] = ["times", "timesbd", "timesi", "timesbi"],
            ["mono"] = ["cour", "courbd", "couri", "courbi"]
        };
        var fam = map.GetValueOrDefault(parts[0], map["sans"]);
        string preferred = variant switch
        {
            "bold" => fam[1], "italic" => fam[2], "bolditalic" => fam[3], _ => fam[0]
        };

        // The first file that exists wins: the requested style, then the family's regular face,
        // then arial.ttf, then segoeui.ttf.
        string path = new[] { preferred + ".ttf", fam[0] + ".ttf", "arial.ttf", "segoeui.ttf" }
            .Select(f => Path.Combine(fonts, f)).FirstOrDefault(File.Exists);
        // A null url tells the page no font was found, rather than leaving it waiting.
        if (path == null)
        {
            Post(new JsonObject { ["type"] = "font", ["name"] = name, ["url"] = null });
            return;
        }
        string token = Guid.NewGuid().ToString("N");
        _served[token] = path;
        Post(new JsonObject { ["type"] = "font", ["name"] = name,
                              ["url"] = $"https://{FileHost}/{token}" });
    }

    /// <summary>
    /// Looks a font up by its family and style name, in the machine's and then the
    /// user's font list, and returns the installed TrueType file, or null.
    /// </summary>
    static string FindInstalledFont(string family, string style)
    {
        if (string.IsNullOrWhiteSpace(family)) return null;
        // An unknown style is treated as regular.
        string want = style switch
        {
            "bold" => " Bold",
            "italic" => " Italic",
            "bolditalic" => " Bold Italic",
            _ => ""
        };
        string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // The machine list is searched first, so where both lists have a match, the machine's file
        // is used.
        foreach ((RegistryKey hive, string installRoot) in new[]
        {
            // The machine list, with paths relative to Fonts on the machine.
            (Registry.LocalMachine, fontsDir),
            // The per-user list, which stores the full path of each font instead.
            (Registry.CurrentUser, (string)null)
        })
        {
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            if (key == null) continue;
            foreach (string display in key.GetValueNames())
            {
                // "Name1 & Name2 (TrueType)"
                string names = System.Text.RegularExpressions.Regex.Replace(display, @"\s*\((TrueType|OpenType)\)$", "");
                // For the regular style, "Name Regular" matches as well as the bare name.
                if (!names.Split(" & ").Any(n => n.Trim()
                        .Equals(family + want, StringComparison.OrdinalIgnoreCase) ||
                        (want == "" && n.Trim().Equals(family + " Regular", StringComparison.OrdinalIgnoreCase))))
                    continue;
                if (!(key.GetValue(display) is string file) || file.Length == 0) continue;
                // A rooted value is used as it stands. A relative one is taken from the Fonts
                // folder.
                string full = Path.IsPathRooted(file) ? file
                    : Path.Combine(installRoot ?? fontsDir, file);
                if (!File.Exists(full)) continue;
                // Only .ttf and .ttc files are returned. An entry pointing at any other kind of
                // file is skipped, and the search goes on.
                if (!full.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
                    !full.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)) continue;
                return full;
            }
        }
        return null;
    }

    // --------------------------------------------------------------- defaults

    /// <summary>
    /// Whether Eldano PDF is the app Windows will open PDF files with, and how it
    /// knows that.
    /// </summary>
    static JsonObject DefaultAppState(string id)
    {
        var o = new JsonObject { ["type"] = "defaultApp", ["id"] = id,
            ["registeredName"] = RegisteredName, ["progIdOurs"] = PdfProgId };
        try
        {
            string progId = null;
            // The newer per-type record first, then the older one.
            foreach (string path in new[]
            {
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoiceLatest",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice"
            })
            {
                // The first key holding a non-empty ProgId wins. The older key is read only when
                // the newer one has none.
                using var key = Registry.CurrentUser.OpenSubKey(path);
                if (key?.GetValue("ProgId") is string p && p.Length > 0) { progId = p; break; }
            }
            o["progId"] = progId;
            // Either of the two ProgIds this program can be registered under counts as being the
            // default.
            o["isDefault"] = progId != null &&
                (progId.Equals(PdfProgId, StringComparison.OrdinalIgnoreCase) ||
                 progId.Equals(@"Applications\VelocityPDF.exe", StringComparison.OrdinalIgnoreCase));
            // Whether Eldano PDF registered itself under its own name at all.
            using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications"))
            using (var cmd = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + PdfProgId + @"\shell\open\command"))
            using (var caps = Registry.CurrentUser.OpenSubKey(@"Software\Eldano\VelocityPDF\Capabilities\FileAssociations"))
                o["registered"] = reg?.GetValue(RegisteredName) is string && cmd != null && caps?.GetValue(".pdf") is string;
            // Build 22000 is the dividing line DefaultAppsUri uses to open this app's own entry.
            o["win11"] = Environment.OSVersion.Version.Build >= 22000;
            // Named as Windows names it, so the prompt and the settings page agree.
            o["name"] = progId == null ? null : FriendlyNameOf(progId);
        }
        catch (Exception ex) { o["error"] = ex.Message; }
        return o;
    }

    /// <summary>What Windows calls a handler, in the words the settings page uses.</summary>
    static string FriendlyNameOf(string progId)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(progId);
            // A value starting with "@" refers to a resource string, not readable text, so the
            // default value is tried next.
            if (key?.GetValue("FriendlyTypeName") is string f && !f.StartsWith("@")) return f;
            if (key?.GetValue(null) is string d && d.Length > 0) return d;
        }
        catch { /* unreadable registry is display only */ }
        // When no readable name exists, the ProgId itself is shown.
        return progId;
    }

    /// <summary>
    /// The default apps settings page; on Windows 11 opened at this app's own entry.
    /// </summary>
    internal static string DefaultAppsUri(bool win11)
        => win11 ? $"ms-settings:defaultapps?registeredAppUser={Uri.EscapeDataString(RegisteredName)}"
                 : "ms-settings:defaultapps";

    JsonObject OpenDefaultApps(string id)
    {
        bool win11 = Environment.OSVersion.Version.Build >= 22000;
        var o = new JsonObject { ["type"] = "openDefaultApps", ["id"] = id, ["uri"] = DefaultAppsUri(win11) };
        // OpenDefaultApps checks the same two conditions as TestRun.
        if (_selfTest || Environment.GetEnvironmentVariable("VELOCITYPDF_OFFSCREEN") == "1")
        {
            // Never open a settings window from a test run.
            o["opened"] = false;
            o["dry"] = true;
            return o;
        }
        try
        {
            // UseShellExecute is needed for an ms-settings: URI to open the Settings app.
            Process.Start(new ProcessStartInfo((string)o["uri"]) { UseShellExecute = true });
            o["opened"] = true;
        }
        catch (Exception ex) { o["opened"] = false; o["error"] = ex.Message; }
        return o;
    }

    // ------------------------------------------------------------- shell bits

    static void OpenExternal(string url)
    {
        // Only http, https and mailto are opened. Any other scheme, and any address that does not
        // parse, is ignored with no reply.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "https" || uri.Scheme == "http" || uri.Scheme == "mailto"))
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    static void Reveal(string path)
    {
        // A folder path opens the folder itself. A path that is neither a file nor a folder does
        // nothing.
        if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
    }

    void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Removing before adding keeps exactly one handler attached, even when Closing fires again
        // after a cancelled close.
        Closed -= StopAgentPipe;
        Closed += StopAgentPipe;
        if (!_dirty || _closingConfirmed || _selfTest) return;
        // The state is reread so the prompt describes the licence as it stands at this moment.
        if (_shop != null) _licence = _shop.State();
        var r = System.Windows.MessageBox.Show(this,
            _licence.CanSave
                ? "You have changes that are not saved. Close anyway?"
                : _licence.Mode == LicenceMode.ShopTrialEnded
                  ? "You have changes that are not saved. Your free trial has ended, so they can " +
                    "be saved after entering a licence key (File > Licence; buy one at eldano.com)." +
                    "\n\nClose anyway and lose these changes?"
                  : _licence.Mode == LicenceMode.ShopLocked
                  ? "You have changes that are not saved. Your licence needs attention before they " +
                    "can be saved (File > Licence).\n\nClose anyway and lose these changes?"
                  : "You have changes that are not saved. Your free trial has ended, so they " +
                    "can be saved after buying Eldano PDF (File > Licence).\n\n" +
                    "Close anyway and lose these changes?",
            "Eldano PDF", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // No is the default button, and anything other than Yes keeps the window open.
        if (r != MessageBoxResult.Yes) { e.Cancel = true; return; }
        _closingConfirmed = true;
    }

    async void FinishSelfTest(JsonNode m)
    {
        // The flag is set before the first await, so a second report arriving during the awaits
        // below is ignored.
        if (_finished) return;
        _finished = true;

        // Script errors seen during the run go into the result.
        if (_jsErrors.Count > 0 && m["result"] is JsonObject obj)
            obj["jsErrors"] = new JsonArray(_jsErrors.Select(e => (JsonNode)e).ToArray());

        string outDir = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data;
        Directory.CreateDirectory(outDir);
        File.WriteAllText(Path.Combine(outDir, "selftest.json"),
            m["result"]?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "{}");

        string view = Environment.GetEnvironmentVariable("VELOCITYPDF_VIEW");
        if (!string.IsNullOrEmpty(view))
        {
            await Web.CoreWebView2.ExecuteScriptAsync(view);
            // A probe may take long; anything else gets a short wait.
            await Task.WhenAny(_viewDone.Task, Task.Delay(view.Contains("Probe(")
                ? 900000 : 1500));
            // A further half second passes before the capture.
            await Task.Delay(500);
        }

        try
        {
            using var png = File.Create(Path.Combine(outDir, "selftest.png"));
            await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
        }
        catch { /* capture is best effort */ }

        // The program exits unless the page sends "exit": false. A missing value also exits.
        if ((bool?)m["exit"] != false) Application.Current.Shutdown();
    }

    // ------------------------------------------------------------- title bar

    /// <summary>
    /// The frame starts dark.
    /// </summary>
    void DarkTitleBar() => SetFrameTheme(dark: true);

    /// <summary>
    /// The title bar and the window background follow the app's own theme rather
    /// than staying dark under a light page.
    /// </summary>
    void SetFrameTheme(bool dark)
    {
        int on = dark ? 1 : 0;
        DwmSetWindowAttribute(Hwnd, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref on, sizeof(int));
        // COLORREF is 0x00BBGGRR, so RGB(11,15,22) is written 0x160F0B.
        int caption = dark ? 0x160F0B /* RGB(11,15,22) */ : 0xFFFFFF;
        DwmSetWindowAttribute(Hwnd, 35 /* DWMWA_CAPTION_COLOR */, ref caption, sizeof(int));

        var bg = dark ? System.Windows.Media.Color.FromRgb(11, 15, 22) : System.Windows.Media.Color.FromRgb(243, 245, 249);
        Background = new System.Windows.Media.SolidColorBrush(bg);
        // Web.DefaultBackgroundColor takes a System.Drawing.Color. It is set to the same colour so
        // no contrasting flash shows before the page paints.
        if (Web != null) Web.DefaultBackgroundColor = Color.FromArgb(bg.R, bg.G, bg.B);
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Releases the file a self-test scenario locked across messages.
    /// </summary>
    void Unlock()
    {
        // Dispose closes the handle, so the file can be written or deleted again.
        _tLock?.Dispose();
        _tLock = null;
    }

    // ----------------------------------------------------- recorded test hooks
    //
    // Every command below is gated by _selfTest, which is set only when the
    // program is started for a self-test, so none of it is reachable from an
    // ordinary run.

    /// <summary>
    /// Why an off-screen test window never saves, shown in place of a licence reason.
    /// </summary>
    public const string OffscreenNoSave =
        "This is an off-screen test window (VELOCITYPDF_OFFSCREEN), so it never saves. " +
        "Start Eldano PDF normally to save your work.";

    // A fake key and tokens, which only exist while the self-test builds them, so
    // nothing here can forge a licence that the real checks would accept.
    const string TestRegPath = @"Software\Eldano\VelocityPDF-SelfTest";
    ECDsa _tKeyKey, _tTokenKey;
    /// <summary>
    /// _tNow is wall-clock seconds and _tMono a clock that only moves forward. The test shop reads
    /// both through the delegates in NewTestShop.
    /// </summary>
    double _tNow, _tMono;
    string _tServerKey, _tServerKeyOn;
    JsonObject _tLastBody;

    // Installer launches recorded by an armed fake updater.
    JsonArray _tLaunches;
    JsonObject _tDialogSeen;
    readonly Queue<string> _tDialogAnswers = new();

    /// <summary>
    /// How the fake licence server behaves: "online", "offline", "revoked",
    /// "releaseLimit" or one of the token variants.
    /// </summary>
    string _tServer = "online";

    /// <summary>
    /// The file a self-test scenario holds open to simulate a lock.
    /// </summary>
    FileStream _tLock;

    /// <summary>
    /// The shop licence file and trial clock are redirected at a scratch folder, and
    /// the registry at a test key of its own, so a scenario here can leave a trial
    /// running, reinstall, tamper and lose the network without touching this
    /// machine's real licence state. A non-Store copy only.
    /// </summary>
    string TestShopDir => Path.Combine(
        Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data, "shop");

    /// <summary>
    /// Everything the shop touches here is the test's own: folder, registry key, clocks, server and
    /// keys.
    /// </summary>
    ShopLicence NewTestShop() => new(TestShopDir, TestRegPath + @"\Licence",
        () => _tNow, () => _tMono, TestServer,
        new[] { _tKeyKey }, new[] { _tTokenKey },
        "0123456789abcdef0123456789abcdef");

    Task<JsonObject> TestServer(string url, JsonObject body)
    {
        // A copy of every request, with its url, is kept so the test can check what was sent.
        _tLastBody = (JsonObject)body.DeepClone();
        _tLastBody["url"] = url;
        // Offline is simulated with the same exception type a real failed request would throw.
        if (_tServer == "offline") throw new HttpRequestException("no network (self-test)");
        string action = (string)body["action"];
        if (action == "release")
        {
            // A server that limits how often a key moves between PCs.
            if (_tServer == "releaseLimit" && body["nonce"] != null)
                return Task.FromResult<JsonObject>(new JsonObject { ["ok"] = false, ["release_limit"] = true,
                    ["reason"] = "This key has already been removed from 3 PCs in the last 30 days, so this PC " +
                                 "keeps its place for now. To move it, write to admin@eldano.com. (self-test)" });
            return Task.FromResult<JsonObject>(new JsonObject { ["ok"] = true });
        }
        ShopKeyInfo t = null;
        // A key that fails to decode under the test key is treated as invalid, the same as a
        // missing key.
        try { t = ShopLicence.DecodeKey((string)body["key"], new[] { _tKeyKey }); } catch (LicenceError) { }
        if (t == null) return Task.FromResult<JsonObject>(new JsonObject { ["ok"] = false,
            ["reason"] = "This licence key isn't valid." });
        if (_tServer == "revoked") return Task.FromResult<JsonObject>(new JsonObject { ["ok"] = false,
            ["revoked"] = true, ["reason"] = "This licence was switched off. Contact admin@eldano.com." });
        // A different key the server hands out in place of the one sent.
        string overridden = _tServerKey != null && (string)body["key"] != _tServerKey
            ? _tServerKey : null;
        if (action == "renew")
        {
            // Renewal succeeds only when a replacement key is set and is not limited to plain
            // checks.
            if (overridden == null || _tServerKeyOn == "check") return Task.FromResult<JsonObject>(new JsonObject
                { ["ok"] = false, ["pending"] = true });
            return Task.FromResult<JsonObject>(new JsonObject { ["ok"] = true, ["key"] = overridden,
                ["newer"] = false });
        }
        // The stamp is _tNow truncated to whole seconds.
        string token, stamp = ((long)_tNow).ToString(),
               nonce = (string)body["nonce"], machine = (string)body["machine"];
        switch (_tServer)
        {
            case "otherPc":
                token = ShopLicence.MakeTestToken2(_tTokenKey,
                    new[] { "pdf", t.Serial, "ffffffffffffffffffffffffffffffff", stamp, nonce ?? "" });
                break;
            case "dmToken":
                // The token type the download manager uses, pointed at the PDF copy: it
                // names a different product, so it is refused rather than taken.
                token = ShopLicence.MakeTestToken2(_tTokenKey, new[] { t.Serial, machine, stamp, nonce ?? "" });
                break;
            case "vat1":
                // The same token without the nonce this program expects, which is what an
                // older server would sign.
                token = ShopLicence.MakeTestToken(_tTokenKey, new[] { "pdf", t.Serial, machine, stamp });
                break;
            case "wrongNonce":
                // A genuine check-in carrying somebody else's nonce.
                token = ShopLicence.MakeTestToken2(_tTokenKey,
                    new[] { "pdf", t.Serial, machine, stamp, "an-older-nonce-000000" });
                break;
            default:
                token = nonce != null
                    ? ShopLicence.MakeTestToken2(_tTokenKey, new[] { "pdf", t.Serial, machine, stamp, nonce })
                    : ShopLicence.MakeTestToken(_tTokenKey, new[] { "pdf", t.Serial, machine, stamp });
                break;
        }
        var sresult = new JsonObject { ["ok"] = true, ["token"] = token };
        // A replacement key goes out with a plain check unless it is limited to renewals.
        if (overridden != null && _tServerKeyOn != "renew") sresult["key"] = overridden;
        return Task.FromResult<JsonObject>(sresult);
    }

    static void DeleteTestReg()
    {
        // Passing false means a missing key is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(TestRegPath, false); }
        catch { /* likely never existed */ }
    }

    async Task TestShop(JsonObject m)
    {
        var reply = new JsonObject { ["type"] = "testshop", ["id"] = (string)m["id"] };
        string testPath = Path.Combine(
            Environment.GetEnvironmentVariable("VELOCITYPDF_TESTOUT") ?? Data, "shop-blocked.pdf");
        try
        {
            // Any shop scenario in a Store copy fails here before touching anything.
            if (StoreLicence.IsPackaged()) throw new InvalidOperationException("never in a Store copy");
            switch ((string)m["action"])
            {
                case "setup":
                    DeleteTestReg();
                    if (Directory.Exists(TestShopDir)) Directory.Delete(TestShopDir, true);
                    if (File.Exists(testPath)) File.Delete(testPath);
                    // Fresh signing keys for this run only.
                    _tKeyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    _tTokenKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    _tNow = (double?)m["now"] ?? 1_790_000_000;
                    _tMono = 1000;
                    _tServer = "online";
                    _tLastBody = null;
                    _tServerKey = null;
                    _tServerKeyOn = null;
                    _shop = NewTestShop();
                    break;
                case "clock":
                    double newNow = (double)m["now"];
                    // The forward clock advances by "ran" when given, otherwise by how far the
                    // wall clock moved forward. Example: 1000 to 1100 adds 100, while 1100 to 1000
                    // adds nothing.
                    _tMono += (double?)m["ran"] ?? Math.Max(0, newNow - _tNow);
                    _tNow = newNow;
                    break;
                case "restart":
                    if ((bool?)m["deleteFolder"] == true && Directory.Exists(TestShopDir))
                        Directory.Delete(TestShopDir, true);
                    if ((bool?)m["deleteReg"] == true) DeleteTestReg();
                    if ((bool?)m["blockFile"] == true)
                        Directory.CreateDirectory(Path.Combine(TestShopDir, "licence.json"));
                    _shop = NewTestShop();
                    reply["fileIsFolder"] = Directory.Exists(Path.Combine(TestShopDir, "licence.json"));
                    break;
                case "checkAgain":
                    await _shop.CheckAgain();
                    break;
                case "offscreen":
                    reply["offscreen"] = OffscreenLicence().ToJson("storeLicence");
                    break;
                case "clockMessages":
                    // The texts as the program words them, so the scripts compare
                    // against these rather than their own copies.
                    reply["clockWrong"] = string.Format(
                        "Your PC's clock is set about {0} days {1} the real date, so Eldano " +
                        "PDF can't confirm your licence. Set the right date and time (Windows " +
                        "Settings, Time & language), then click Check again in File > Licence.",
                        3, "behind");
                    reply["clockSsl"] =
                        "Eldano PDF couldn't make a secure connection to the activation " +
                        "server, most likely because your PC's date or time is wrong. Set " +
                        "the right date and time (Windows Settings, Time & language), then " +
                        "click Check again in File > Licence.";
                    break;
                case "server":
                    _tServer = (string)m["mode"] ?? "online";
                    break;
                case "serverKey":
                    _tServerKey = (string)m["key"];
                    _tServerKeyOn = (string)m["on"];
                    break;
                case "key":
                    // Expiry is counted in local calendar days from _tNow.
                    DateOnly? expires = m["expiresDays"] is null ? (DateOnly?)null
                        : DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds((long)_tNow)
                            .LocalDateTime).AddDays((int)m["expiresDays"]);
                    reply["key"] = ShopLicence.MakeTestKey(_tKeyKey,
                        (int?)m["product"] ?? 2, (int?)m["plan"] ?? 3,
                        (int?)m["pcs"] ?? 1, expires, (uint?)m["serial"] ?? 0x80000001u);
                    break;
                case "decode":
                    try
                    {
                        var info = ShopLicence.DecodeKey((string)m["key"], new[] { _tKeyKey });
                        reply["info"] = new JsonObject { ["product"] = info.Product, ["plan"] = info.Plan,
                            ["pcs"] = info.Pcs, ["serial"] = info.Serial,
                            ["expires"] = info.Expires?.ToString("yyyy-MM-dd") };
                    }
                    catch (LicenceError ex) { reply["error"] = ex.Message; }
                    // The real keys must be accepted: a test that only checks its own
                    // fixtures never catches a wrong key baked into the program.
                    try
                    {
                        // The same key is tried against the keys built into the program, and the
                        // result is reported separately.
                        ShopLicence.DecodeKey((string)m["key"],
                            new[] { ShopLicence.PublicKey(ShopLicence.MasterKey) }
                                .Concat(ShopLicence.ShopKeys.Select(ShopLicence.PublicKey)));
                        reply["realKeysAccept"] = true;
                    }
                    catch (LicenceError) { reply["realKeysAccept"] = false; }
                    break;
                case "activate":
                    try { await _shop.Activate((string)m["key"]); reply["ok"] = true; }
                    catch (LicenceError ex) { reply["ok"] = false; reply["error"] = ex.Message; }
                    break;
                case "release":
                    try { await _shop.Release(); reply["ok"] = true; }
                    catch (LicenceError ex) { reply["ok"] = false; reply["error"] = ex.Message; }
                    break;
                case "recheck":
                    await _shop.Recheck((bool?)m["force"] == true);
                    break;
                case "buy":
                    _lastBuyUrl = null;
                    _licence = _shop.State();
                    await Buy();
                    reply["url"] = _lastBuyUrl;
                    break;
                case "teardown":
                    _shop = null;
                    _licence = LicenceState.Unpackaged;
                    _tKeyKey = _tTokenKey = null;
                    DeleteTestReg();
                    try { if (Directory.Exists(TestShopDir)) Directory.Delete(TestShopDir, true); }
                    catch { }
                    break;
            }
            // Every action ends by reporting the state, the last request, the blocked file and the
            // registry value together.
            if (_shop != null) _licence = _shop.State();
            reply["state"] = _licence.ToJson("storeLicence");
            reply["lastBody"] = _tLastBody?.DeepClone();
            reply["testPath"] = testPath;
            reply["testPathExists"] = File.Exists(testPath);
            using (var key = Registry.CurrentUser.OpenSubKey(TestRegPath + @"\Licence"))
                reply["regExists"] = key?.GetValue("Install") != null;
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        Post(reply);
    }

    /// <summary>
    /// The update scenarios build a fake key, a fake install file and a fake update
    /// server, all in memory: nothing here can fetch a real download, start a real
    /// installer or be accepted as this program's own key.
    /// </summary>
    async Task TestUpdate(JsonObject m)
    {
        var reply = new JsonObject { ["type"] = "testupdate", ["id"] = (string)m["id"] };
        try
        {
            if (StoreLicence.IsPackaged()) throw new InvalidOperationException("never in a Store copy");
            // A fresh key per call, so no manifest signed in one call verifies in another.
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // 4 KB of random bytes, and what the fake manifests advertise about it.
            byte[] installer = RandomNumberGenerator.GetBytes(4096);
            var launches = new JsonArray();
            // The domain string is signed in front of the canonical bytes. A signature made for
            // one domain fails under another.
            string Sign(JsonObject man, string domain) => Convert.ToBase64String(key.SignData(
                Encoding.ASCII.GetBytes(domain).Concat(Updater.SignedBytes(man)).ToArray(),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            JsonObject Manifest(Action<JsonObject> change = null, string domain = "VELOCITY-PDF-UPDATE-JSON\0", bool sign = true)
            {
                var man = new JsonObject
                {
                    ["version"] = "0.9.0",
                    ["url"] = "https://eldano.com/velocity-pdf/download/VelocityPDF-Setup-0.9.0.exe",
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
                    ["size"] = installer.Length, ["notes"] = "Faster saving (test)",
                    ["product"] = "pdf"
                };
                change?.Invoke(man);
                // The signature is taken after "change" runs, so changed fields are covered.
                // Editing after signing, as with "tampered", breaks it.
                if (sign) man["signature"] = Sign(man, domain);
                return man;
            }
            Updater Install(JsonObject man, string version = "0.9.0",
                            Func<int> others = null) => new Updater
            {
                CurrentVersion = "0.8.0",
                Keys = [key],
                Fetch = (u, lim) =>
                {
                    if (u == Updater.ManifestUrl) return Task.FromResult(
                        Encoding.UTF8.GetBytes(man.ToJsonString()));
                    if (u == "https://eldano.com/velocity-pdf/download/VelocityPDF-Setup-0.9.0.exe")
                    {
                        // An installer bigger than the download limit is refused in the same way a
                        // real oversized download would be.
                        if (installer.Length > lim)
                            throw new UpdateError("The download was much bigger than expected, so Eldano PDF stopped.");
                        return Task.FromResult(installer);
                    }
                    throw new HttpRequestException("not found (self-test)");
                },
                // The version the downloaded file claims to be.
                ReadVersion = _ => version,
                ReadSignature = _ => ("NotSigned", null),
                Launch = (exe, args) => launches.Add(new JsonObject
                {
                    ["exe"] = Path.GetFileName(exe), ["args"] = string.Join(" ", args),
                    ["exists"] = File.Exists(exe)
                }),
                OtherWindows = others ?? (() => 0)
            };

            string action = (string)m["action"];
            if (action == "cases")
            {
                // Each case against its own copy of the fake update server.
                var res = new JsonObject();
                // The temp folders counted now are compared afterwards. Any increase shows
                // downloads that were left behind.
                int before = Directory.GetDirectories(Path.GetTempPath(), Updater.TempPrefix + "*").Length;
                // The result is "none", "ok", "bad file" or the refusal message. The downloaded
                // file and its folder are removed on every path.
                static async Task<string> Outcome(Updater u, bool run = false)
                {
                    string path = null;
                    try
                    {
                        var offer = await u.Check();
                        if (offer == null) return "none";
                        path = await u.Download();
                        bool hashed = File.Exists(path) && Convert.ToHexString(
                            SHA256.HashData(File.ReadAllBytes(path))).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase);
                        if (run) u.Run();
                        return hashed ? "ok" : "bad file";
                    }
                    catch (UpdateError ex) { return ex.Message; }
                    finally { if (path != null) { try { File.Delete(path); Directory.Delete(Path.GetDirectoryName(path)); } catch { } } }
                }
                res["good"] = await Outcome(Install(Manifest(), others: () => 0), run: true);
                res["launch"] = launches.Count == 1
                    ? (string)launches[0]["args"] + ((bool)launches[0]["exists"] ? " (file there)" : " (file missing)")
                    : "launched " + launches.Count;
                res["unsigned"] = await Outcome(Install(Manifest(sign: false)));
                // Signed, then changed: the signature was taken over what was signed.
                var altered = Manifest();
                altered["version"] = "0.9.1";
                res["tampered"] = await Outcome(Install(altered));
                // A manifest signed for a different product must not be taken.
                res["dmDomain"] = await Outcome(Install(Manifest(domain: "VELOCITY-UPDATE-JSON\u0000")));
                res["productDm"] = await Outcome(Install(Manifest(man => man["product"] = "dm")));
                res["noProduct"] = await Outcome(Install(Manifest(man => man.Remove("product"))));
                res["http"] = await Outcome(Install(Manifest(man =>
                    man["url"] = "http://eldano.com/velocity-pdf/download/x.exe")));
                // Lookalike hosts
                res["otherHost"] = await Outcome(Install(Manifest(man => man["url"] = "https://eldano.com.example.net/x.exe")));
                res["otherGithub"] = await Outcome(Install(Manifest(man => man["url"] = "https://github.com/someone/x.exe")));
                res["sha"] = await Outcome(Install(Manifest(man => man["sha256"] = new string('a', 64))));
                // A file smaller or bigger than promised is refused.
                res["size"] = await Outcome(Install(Manifest(x => x["size"] = installer.Length - 1)));
                res["sizeBig"] = await Outcome(Install(Manifest(x => x["size"] = installer.Length + 1)));
                res["noSize"] = await Outcome(Install(Manifest(x => x.Remove("size"))));
                res["version"] = await Outcome(Install(Manifest(), "0.8.9"));
                res["notNewer"] = await Outcome(Install(Manifest(x => x["version"] = "0.8.0")));
                // With another copy of this program still running, how many
                // installers get started.
                launches.Clear();
                res["otherWindow"] = await Outcome(Install(Manifest(), others: () => 1), run: true);
                res["otherWindowLaunched"] = launches.Count;
                // This should be 0 once every case has cleaned up after itself.
                res["tempLeft"] = Directory.GetDirectories(Path.GetTempPath(), Updater.TempPrefix + "*").Length - before;
                // The version check against this process's own file: its own version
                // passes, another is refused.
                string self = Environment.ProcessPath;
                // A real Updater, so the version check runs against this process's own executable.
                var probe = new Updater();
                res["realVersionSame"] = probe.VersionProblem(self, Updater.CurrentAppVersion()) ?? "ok";
                res["realVersionOther"] = probe.VersionProblem(self, "9.9.9") == null ? "accepted" : "refused";
                // The installer signature rule: unsigned passes only when no signer
                // is expected; an untrusted signature or a different signer never does.
                res["sigRules"] =
                    $"{Updater.SignatureProblem(("NotSigned", null), Array.Empty<string>()) == null}|" +
                    $"{Updater.SignatureProblem(("NotTrusted", null), Array.Empty<string>()) != null}|" +
                    $"{Updater.SignatureProblem(("NotSigned", null), new[] { new string('b', 64) }) != null}|" +
                    $"{Updater.SignatureProblem(("Valid", new string('c', 64)), new[] { new string('b', 64) }) != null}";
                // The canonical bytes of a small manifest, for comparing with the
                // signing tool's output.
                res["canonical"] = Encoding.ASCII.GetString(Updater.SignedBytes(new JsonObject
                {
                    ["b"] = 1, ["a"] = "é\n\"/", ["signature"] = "x",
                    ["c"] = new JsonObject { ["z"] = true, ["y"] = null }
                }));
                res["pyVector"] = PythonVector();
                reply["cases"] = res;
            }

            if (action == "arm")
            {
                // The fake updater takes the real one's place, so the page's own
                // update steps can be driven against it.
                _updater = Install(Manifest(), others: () => (int?)m["others"] ?? 0);
                _tLaunches = launches;
            }
            else if (action == "launches") reply["launches"] = _tLaunches?.DeepClone();
            else if (action == "disarm")       // Teardown, so none of it outlives this scenario
            {
                // Disarming removes every folder the fake downloaded, so nothing is left in the
                // temp folder.
                foreach (var f in _updater?.Downloaded ?? [])
                    Updater.RemoveFolder(f);
                _updater = null;
                _tLaunches = null;
            }
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        Post(reply);
    }

    /// <summary>
    /// Checks a manifest from the vector file written by the signing tool: the same
    /// canonical bytes, a signature accepted under the file's own key, a manifest
    /// that parses, and a signature the built-in key refuses.
    /// </summary>
    static string PythonVector()
    {
        string path = Environment.GetEnvironmentVariable("VELOCITYPDF_TESTUPDATEVECTOR");
        // The reply explains how to supply the vector file, rather than failing silently.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return "missing (runtest.ps1 gives pdf\\tests\\update-vector.json)";
        var file = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        var fixture = file?["manifest"] as JsonObject;
        if (fixture == null) return "no manifest in the file";
        string bytes = Encoding.ASCII.GetString(Updater.SignedBytes(fixture));
        // The bytes must match the vector file exactly. On a mismatch, this program's version is
        // returned so the two can be compared.
        if (bytes != (string)file["canonical"]) return "canonical bytes differ: " + bytes;
        // The key comes from the file's own x and y values, not from the program.
        var check = new Updater { Keys = [ShopLicence.PublicKey(((string)file["public_x"], (string)file["public_y"]))] };
        if (!check.IsSigned(fixture)) return "signature refused";
        try
        {
            var parsed = check.Parse(Encoding.UTF8.GetBytes(fixture.ToJsonString()));
            if (parsed.Version != (string)fixture["version"]) return "version differs";
        }
        catch (UpdateError ex) { return "refused: " + ex.Message; }
        // And the same signature means nothing to the key this program actually ships with.
        return new Updater().IsSigned(fixture) ? "the built-in key accepted a test file" : "ok";
    }
}
