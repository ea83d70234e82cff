/*
 * Hosts the local kitchen app in a WebView2 window and filters everything the page can reach or
 * trigger. StartAsync starts a LocalRuntime, creates a WebView2 environment pinned to the
 * configured profile folder, installs document scripts and handlers, then navigates to the launch
 * address. From then on, a 2-second health timer, the startup cover and a 45-second readiness wait
 * decide when ShowFailure tears everything down through StopApp. Navigations, popups, permissions
 * and web messages are each checked against the current page, runtime health and any active
 * sign-in. Phone linking, quiet update checks and Recipe Saver imports capture documentGeneration
 * and object references at their start, and drop their result if either has changed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreMex.Windows;

/// <summary>
/// State is changed on the UI thread, and callbacks from other threads are moved there with
/// BeginInvoke. Async handlers recheck closed and object identity after each await, because StopApp
/// or a new startup attempt may have replaced the runtime, browser or LAN connection in the
/// meantime.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Marks this window's handle so a second launch can find it; WndProc hands its messages to
    /// Receive, which restores this window.
    /// </summary>
    private readonly SingleInstanceActivation activation;
    private readonly AppConfiguration configuration;
    /// <summary>
    /// Cancelled only in OnFormClosed. Runtime start, the readiness wait, quiet update checks and
    /// Recipe Saver transfers link to it, so they all stop with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label message = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Padding = new System.Windows.Forms.Padding(30), Font = new("Segoe UI", 12F) };
    private readonly Button retry = new() { Text = "Try again", AutoSize = true };
    private readonly Button installWebView = new() { Text = "Install Microsoft WebView2", AutoSize = true, Visible = false };
    /// <summary>
    /// Started only at the end of a successful StartAsync and stopped by StopApp; each tick
    /// refreshes the cleanup notice, reacts to a stopped runtime or an expired sign-in, restarts a
    /// changed LAN listener and retries the automatic invitation.
    /// </summary>
    private readonly System.Windows.Forms.Timer healthTimer = new() { Interval = 2000 };
    /// <summary>
    /// Full-window message panel holding the Try again and install buttons. While it is visible the
    /// kitchen counts as unusable, which both KitchenWindowReady and the Recipe Saver wait loop
    /// check.
    /// </summary>
    private readonly Panel status = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Row 0 receives the browser in ShowKitchen; row 1 holds the cleanup notice.
    /// </summary>
    private readonly TableLayoutPanel kitchen = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty, Visible = false };
    private readonly Label cleanupNotice = new()
    {
        Dock = DockStyle.Fill,
        Height = 32,
        MinimumSize = new System.Drawing.Size(0, 32),
        Margin = Padding.Empty,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        BackColor = System.Drawing.Color.FromArgb(235, 247, 239),
        ForeColor = System.Drawing.Color.FromArgb(30, 110, 69),
        Visible = false,
    };
    /// <summary>
    /// Sign-in to an AI provider that began from the app page. While it is Active, navigation is
    /// limited to provider pages and the matching callback, and phone, update and Recipe Saver
    /// actions are refused.
    /// </summary>
    private readonly AuthorizationSession authorization = new();
    private readonly Panel authorizationBanner = new() { Dock = DockStyle.Top, Height = 52, BackColor = System.Drawing.Color.FromArgb(255, 245, 207), Visible = false };
    private readonly Label authorizationOrigin = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(15, 0, 0, 0) };
    private WebView2? browser;
    private LocalRuntime? runtime;
    private LanConnection? lan;
    private readonly NotifyIcon tray = new() { Text = "CyreMex" };
    /// <summary>
    /// Kept so OnHandleDestroyed unmarks the same handle that OnHandleCreated marked.
    /// </summary>
    private nint activationHandle;
    /// <summary>
    /// Holds the single background update check the page may request; navigations and StopApp end
    /// it.
    /// </summary>
    private readonly NativeQuietUpdateRequests quietUpdateRequests = new();
    /// <summary>
    /// False when activationTestOnly or isolatedNormalWindow was passed, so only the ordinary
    /// window starts the Recipe Saver server.
    /// </summary>
    private readonly bool recipeSaverEnabled;
    /// <summary>
    /// Passed negated to LocalRuntime.StartAsync.
    /// </summary>
    private readonly bool reopeningAfterUpdate;
    /// <summary>
    /// Connect requests already shown as automatic prompts, keyed by requestId and capped at four
    /// entries. It is cleared on navigation, hiding, sign-in and StopApp, so an old request cannot
    /// reopen the dialog.
    /// </summary>
    private readonly Dictionary<string, JsonElement> automaticPromptRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Makes the first healthy, trusted NavigationCompleted restore the window once; later
    /// completions only raise KitchenReady.
    /// </summary>
    private bool initialKitchenRestored;
    /// <summary>
    /// Build string the page last reported through content-ready, cleared on every allowed
    /// navigation.
    /// </summary>
    private string? contentReadyBuild;
    private bool explicitExit;
    private bool trayNoticeShown;
    private bool starting;
    private bool closed;
    /// <summary>
    /// Set when a sign-in ends without its callback. The next trusted, healthy NavigationCompleted
    /// then removes the stored PKCE entry from sessionStorage and clears this flag.
    /// </summary>
    private bool clearPkceOnReturn;
    private bool updateWindowOpen;
    private bool phoneWindowOpen;
    private LanConnectionForm? phoneDialog;
    /// <summary>
    /// Incremented for every allowed app navigation. Async work saves it as frame and discards its
    /// result when the page has changed since.
    /// </summary>
    private long documentGeneration;
    /// <summary>
    /// Re-entrancy guard, because both Activated and the health timer call
    /// PrepareAutomaticConnectionAsync.
    /// </summary>
    private bool preparingAutomaticConnection;
    /// <summary>
    /// automaticFirewallRead makes the scoped-rule lookup run once per window.
    /// automaticFirewallAttempted limits the Windows approval request to one, through
    /// MayAskFirewall. automaticFirewallAllowed holds the latest answer.
    /// </summary>
    private bool automaticFirewallAttempted;
    private bool automaticFirewallAllowed;
    private bool automaticFirewallRead;
    private RecipeSaverServer? recipeSaver;
    private RecipeSaverJournal? recipeSaverJournal;
    /// <summary>
    /// Allows one Recipe Saver transfer at a time to drive the main window.
    /// </summary>
    private readonly SemaphoreSlim recipeSaverMainTransfers = new(1, 1);
    /// <summary>
    /// Launch animation laid over the kitchen. While it is non-null the kitchen is disabled and
    /// KitchenWindowReady is false; only EndStartupCover clears it.
    /// </summary>
    private LaunchAnimationControl? startupCover;
    /// <summary>
    /// True once the cover animation actually started; only then is the startup marker script
    /// installed.
    /// </summary>
    private bool nativeStartupPlayed;
    /// <summary>
    /// Host and script id of the startup marker, kept so RemoveStartupMarker unregisters it from
    /// the same CoreWebView2.
    /// </summary>
    private CoreWebView2? startupMarkerHost;
    private string? startupMarkerScript;
    /// <summary>
    /// State of one startup attempt: the source behind the 45-second wait, the launch address, and
    /// the id of the first navigation to that address.
    /// </summary>
    private CancellationTokenSource? startupReadinessTimeout;
    private string? startupLaunchAddress;
    private ulong? startupNavigationId;

    /// <summary>
    /// Raised after a second launch reached this window and restored it.
    /// </summary>
    internal event Action? SecondaryLaunchActivated;
    /// <summary>
    /// Raised on every completed navigation to a trusted page while the runtime is healthy.
    /// </summary>
    internal event Action? KitchenReady;

    /// <summary>
    /// True when at least 80 by 40 pixels of the window fall inside one screen's working area. A
    /// 1280×850 window dragged so that only a 60-pixel-wide strip remains on a monitor counts as
    /// off screen.
    /// </summary>
    internal bool KitchenOnScreen => Screen.AllScreens.Any(screen =>
    {
        var visible = Rectangle.Intersect(screen.WorkingArea, Bounds);
        return visible.Width >= 80 && visible.Height >= 40;
    });

    /// <summary>
    /// Every condition for a usable kitchen, used by the Recipe Saver review and the page-level
    /// checks below: shown, not minimized, on screen, healthy runtime, trusted page, no failure
    /// panel and no startup cover.
    /// </summary>
    internal bool KitchenWindowReady => Visible && SingleInstanceActivation.VisibleWindow(this) && KitchenOnScreen && WindowState != FormWindowState.Minimized
        && (runtime?.IsHealthy ?? false) && browser?.CoreWebView2 is { } core && NavigationPolicy.IsTrusted(core.Source)
        && !status.Visible && startupCover is null;
    /// <summary>
    /// True only after the page reported content-ready for the exact build ValidateRuntime returns
    /// now.
    /// </summary>
    internal bool ContentBuildReady => contentReadyBuild == configuration.ValidateRuntime();
    /// <summary>
    /// Set by ContentUpdateActivation.Attach once this window reported the updated kitchen ready.
    /// </summary>
    internal bool ContentUpdateCompleted { get; set; }
    /// <summary>
    /// The completion notice: a message box owned by this window, skipped once it has closed.
    /// </summary>
    internal void ShowDialog(string title, string text) { if (!closed) MessageBox.Show(this, text, title); }

    /// <summary>
    /// Builds the controls and wires the handlers; the real startup waits for Shown. With
    /// activationTestOnly or isolatedNormalWindow, a caller-supplied activation is required, and
    /// without one an ArgumentException is thrown.
    /// </summary>
    internal MainForm(
        AppConfiguration appConfiguration,
        bool activationTestOnly = false,
        SingleInstanceActivation? testActivation = null,
        bool isolatedNormalWindow = false,
        bool reopeningAfterUpdate = false)
    {
        activation = activationTestOnly || isolatedNormalWindow
            ? testActivation ?? throw new ArgumentException("A test activation scope is required.")
            : new SingleInstanceActivation();
        configuration = appConfiguration;
        this.reopeningAfterUpdate = reopeningAfterUpdate;
        recipeSaverEnabled = !activationTestOnly && !isolatedNormalWindow;
        Text = "CyreMex"; Width = 1280; Height = 850; MinimumSize = new System.Drawing.Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        var icon = Path.Combine(configuration.BaseDirectory, "Assets", "CyreMex.ico");
        if (File.Exists(icon)) Icon = new System.Drawing.Icon(icon);
        tray.Icon = Icon ?? System.Drawing.SystemIcons.Application;
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Open CyreMex", null, (_, _) => RestoreWindow());
        trayMenu.Items.Add("Exit CyreMex", null, (_, _) => { explicitExit = true; Close(); });
        tray.ContextMenuStrip = trayMenu; tray.DoubleClick += (_, _) => RestoreWindow();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(20, 8, 0, 0) };
        buttons.Controls.Add(retry); buttons.Controls.Add(installWebView);
        status.Controls.Add(message); status.Controls.Add(buttons);
        Controls.Add(status);
        // Row 0 takes all remaining height, and row 1 sizes itself to the notice.
        kitchen.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        kitchen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        kitchen.Controls.Add(cleanupNotice, 0, 1);
        Controls.Add(kitchen);
        var cancelAuth = new Button { Text = "Cancel sign-in", Dock = DockStyle.Right, Width = 130 };
        authorizationBanner.Controls.Add(authorizationOrigin); authorizationBanner.Controls.Add(cancelAuth);
        Controls.Add(authorizationBanner);
        cancelAuth.Click += (_, _) => CancelAuthorization();
        // With activationTestOnly the runtime is never started. Otherwise the cover is added
        // before the first paint, and the startup begins from Shown.
        if (!activationTestOnly)
        {
            PrepareStartupCover();
            Shown += async (_, _) =>
            {
                StartStartupCover();
                RestoreWindow();
                // Lets the Shown handler return first, so the restored window and the cover paint
                // before the long startup runs.
                await Task.Yield();
                await StartAsync();
            };
        }
        retry.Click += async (_, _) => { await RetryStartupAsync(); };
        installWebView.Click += (_, _) => OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        // Retried on every activation because MayAskFirewall depends on this window being the
        // active form.
        Activated += async (_, _) => { if (!activationTestOnly) await PrepareAutomaticConnectionAsync(); };
        // Hiding, for example to the tray, drops pending automatic prompts and the current
        // invitation.
        VisibleChanged += (_, _) => { if (!Visible) { automaticPromptRequests.Clear(); _ = lan?.CancelInvitationAsync(); } };
        healthTimer.Tick += async (_, _) =>
        {
            try
            {
                cleanupNotice.Text = runtime?.CleanupNotice ?? "";
                cleanupNotice.Visible = cleanupNotice.Text.Length > 0 && runtime?.IsHealthy == true;
                // A dead runtime is handled first. ShowFailure cancels any sign-in through StopApp
                // anyway, so the expiry check matters only while the runtime is running.
                if (runtime is not null && !runtime.IsHealthy) ShowFailure("CyreMex's local service stopped. Your saved kitchen is kept. Try again.");
                else if (authorization.IsExpired(DateTimeOffset.UtcNow)) CancelAuthorization();
                // A listener that stopped, or whose network changed, is stopped and started again.
                // A failed restart is ignored and retried on the next tick.
                if (lan?.Enabled == true && (!lan.Running || !lan.NetworkUnchanged()))
                {
                    lan.Stop();
                    try { await lan.StartAsync(); } catch { }
                }
                await PrepareAutomaticConnectionAsync();
            }
            catch { ShowFailure("CyreMex lost its local connection. Try again."); }
        };
    }

    /// <summary>
    /// Runs one startup attempt. starting blocks re-entry from Shown and Try again, and after each
    /// await the attempt checks closed and whether it still owns runtime and browser.
    /// </summary>
    private async Task StartAsync()
    {
        if (starting || closed) return;
        starting = true;
        retry.Enabled = false;
        installWebView.Visible = false;
        // Disposes the previous runtime, browser and LAN connection first, so each attempt starts
        // from nothing.
        StopApp();
        status.Visible = true;
        message.Text = "Opening CyreMex…";
        // The local ownRuntime is compared with the field later, so a callback from a replaced
        // attempt does nothing.
        var ownRuntime = new LocalRuntime();
        runtime = ownRuntime;
        try
        {
            // Throws WebView2RuntimeNotFoundException when no WebView2 runtime is installed,
            // before the local service is started; the catch below then offers the install button.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            // The callback swaps the cover for a still-opening message while startup keeps
            // waiting. It is ignored once closed, or when a newer attempt owns runtime.
            await ownRuntime.StartAsync(configuration, lifetime.Token, !reopeningAfterUpdate, () =>
            {
                if (closed || !ReferenceEquals(runtime, ownRuntime)) return;
                message.Text = "Still opening your kitchen. Caldevo will continue automatically.";
                EndStartupCover();
                status.BringToFront();
            });
            if (closed) return;
            Directory.CreateDirectory(configuration.BrowserProfile);
            // The environment uses the configured profile folder, so cookies and storage stay
            // apart from other WebView2 hosts.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: configuration.BrowserProfile);
            if (closed) return;
            // Compares full paths case-insensitively with trailing separators trimmed, so the same
            // folder given as C:\p and C:\p\ matches. A different folder stops startup instead of
            // running in a shared profile.
            if (!Path.GetFullPath(environment.UserDataFolder).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(configuration.BrowserProfile).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A Windows WebView2 setting is overriding CyreMex's separate profile. Remove that override before opening the app.");

            // The browser is placed in the kitchen before its CoreWebView2 exists; the banner and
            // cover are raised above it.
            var ownBrowser = browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.White };
            ShowKitchen(ownBrowser);
            authorizationBanner.BringToFront();
            startupCover?.BringToFront();
            await ownBrowser.EnsureCoreWebView2Async(environment);
            if (closed || !ReferenceEquals(browser, ownBrowser)) return;
            var core = ownBrowser.CoreWebView2;
            // For a D drive installation, downloads go to a Downloads folder inside the profile
            // directory. ContentUpdateStore.Safe is called on that path before the folder is
            // created.
            if (configuration.IsDDriveInstallation)
            {
                var downloads = Path.Combine(configuration.ProfileDirectory, "Downloads");
                ContentUpdateStore.Safe(downloads);
                Directory.CreateDirectory(downloads);
                core.Profile.DefaultDownloadFolderPath = downloads;
            }
            // Routes every request from every context through WebResourceRequested.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                // Requests that PrivateApiPolicy.BlockExternal flags get a synthetic 403 JSON
                // response in place of a real one.
                if (!PrivateApiPolicy.BlockExternal(args.Request.Uri)) return;
                args.Response = core.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"Use this CyreMex household connection. Private kitchen records are kept off other websites.\"}")),
                    403, "Forbidden", "Content-Type: application/json\r\nCache-Control: no-store");
            };
            // Only messages that TrustedMessage accepts, from the current browser, are handled.
            // They are tried in order: content-ready, quiet update status, update dialog, then
            // capture, phone and connect messages.
            core.WebMessageReceived += async (_, args) =>
            {
                if (!closed && ReferenceEquals(browser, ownBrowser)
                    && NativeConnectionPolicy.TrustedMessage(args.Source, core.Source, runtime?.IsHealthy ?? false, authorization.Active, closed))
                {
                    // A content-ready message is consumed here and never reaches the other
                    // handlers.
                    if (AcceptContentReady(args.WebMessageAsJson, args.Source, core.Source)) return;
                    if (NativeUpdateBridge.StatusAllowed(args.Source, core.Source, runtime?.IsHealthy ?? false, authorization.Active, closed, Visible, args.WebMessageAsJson))
                    {
                        await SendQuietUpdateStatusAsync(ownBrowser, args.Source);
                    }
                    else if (NativeUpdateBridge.Allowed(args.Source, core.Source, runtime?.IsHealthy ?? false, authorization.Active, closed, Visible, ActiveForm == this, args.WebMessageAsJson))
                    {
                        OpenUpdateSettings(NativeUpdateBridge.InstallRequested(args.WebMessageAsJson));
                    }
                    else if (!NativeNormalReopenTests.ScopeVerified)
                    {
                        try
                        {
                            var messageText = args.TryGetWebMessageAsString();
                            // The capture script posts capture-ready once installed. Replying with
                            // the current visibility releases the media calls it holds back until
                            // then.
                            if (messageText == "capture-ready") SetCaptureVisibility(Visible);
                            else if (messageText == "connect-phone" && Visible && ActiveForm == this && args.Source == core.Source) OpenPhoneSettings();
                            else if (Visible && args.Source == core.Source && NativeConnectV2.TryPacket(messageText, out var packet))
                            {
                                var type = NativeConnectV2.Text(packet, "type");
                                // && binds tighter than ||. A connect message therefore needs this
                                // window to be active, a provide-household message passes while
                                // this window is active or the phone dialog is open, and a
                                // descriptor always passes.
                                if (type is "connect" && ActiveForm != this || type is "provide-household" && ActiveForm != this && !phoneWindowOpen)
                                {
                                    return;
                                }
                                EnsureLan();
                                // A descriptor only primes the LAN connection for an automatic
                                // invitation; connect also opens the phone dialog.
                                if (type is "connect" or "descriptor")
                                {
                                    await lan!.SetDescriptorAsync(NativeConnectV2.Descriptor(packet));
                                    if (type == "connect") OpenPhoneSettings();
                                    else await PrepareAutomaticConnectionAsync();
                                }
                                else if (type == "provide-household") await lan!.ProvideHouseholdAsync(packet);
                            }
                        }
                        catch { EmitConnection(new { v = 2, type = "failed", message = "The phone connection changed. Your saved kitchen is kept. Choose Connect again." }); }
                    }
                }
            };
            // Defines frozen, non-configurable connection globals, only in the top frame whose
            // origin matches the script's. The postMessage wrapper forwards strings of up to 2048
            // characters that are either connect-phone or version-2 JSON of type connect,
            // descriptor or provide-household; anything else is dropped in the page.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(NativeNormalReopenTests.ScopeVerified
                ? NativeConnectionPolicy.Script.Replace("http://127.0.0.1:3093", AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority))
                : NativeConnectionPolicy.Script);
            // Registered before the first navigation, so every document gets the update bridge.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(NativeUpdateBridge.Script);
            // Wraps getUserMedia, getDisplayMedia and speech recognition so they wait for the
            // first visibility message and refuse while hidden. Each visibility change bumps
            // generation, so a stream that finishes opening after the window hid is stopped and
            // rejected with AbortError. Hiding stops every tracked stream, every media element
            // source and every recognition.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("""
(() => {
  if (location.origin !== 'http://127.0.0.1:3093') return;
  let visible = false, generation = 0, initialized = false, resolveReady;
  const ready = new Promise(resolve => { resolveReady = resolve; });
  const streams = new Set(), recognitions = new Set();
  const stop = stream => { try { stream.getTracks().forEach(track => track.stop()); } catch {} };
  const unavailable = () => new DOMException('Open the Caldevo window to capture.', 'NotAllowedError');
  for (const name of ['getUserMedia', 'getDisplayMedia']) {
    if (!navigator.mediaDevices || typeof navigator.mediaDevices[name] !== 'function') continue;
    const original = navigator.mediaDevices[name].bind(navigator.mediaDevices);
    navigator.mediaDevices[name] = async (...args) => {
      await ready; if (!visible) throw unavailable();
      const started = generation, stream = await original(...args);
      if (!visible || generation !== started) { stop(stream); throw new DOMException('Capture cancelled when the window closed.', 'AbortError'); }
      streams.add(stream); return stream;
    };
  }
  for (const name of ['SpeechRecognition', 'webkitSpeechRecognition']) {
    const Original = window[name]; if (typeof Original !== 'function') continue;
    const Wrapped = function(...args) { const recognition = new Original(...args), start = recognition.start.bind(recognition); recognition.start = () => { if (!visible) throw unavailable(); recognitions.add(recognition); return start(); }; return recognition; };
    Wrapped.prototype = Original.prototype; try { window[name] = Wrapped; } catch {}
  }
  chrome.webview.addEventListener('message', event => {
    if (!event.data || event.data.type !== 'caldevo-capture-visibility' || typeof event.data.visible !== 'boolean') return;
    const next = event.data.visible; if (visible !== next) generation++; visible = next;
    if (!initialized) { initialized = true; resolveReady(); }
    if (!visible) {
      streams.forEach(stop); streams.clear();
      document.querySelectorAll('video,audio').forEach(element => { if (element.srcObject && typeof element.srcObject.getTracks === 'function') stop(element.srcObject); });
      recognitions.forEach(recognition => { try { recognition.abort(); } catch {} }); recognitions.clear();
    }
  });
  chrome.webview.postMessage('capture-ready');
})();
""");
            // Camera and microphone permissions for the app origin are reset to Default on every
            // start, so no earlier grant carries over; PermissionRequested decides each request
            // instead.
            await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority), CoreWebView2PermissionState.Default);
            await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority), CoreWebView2PermissionState.Default);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultScriptDialogsEnabled = true;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.UserAgent += $" CaldevoWindows/{AppConfiguration.NativeVersion} CyreMexWindows/{AppConfiguration.NativeVersion}";
            // Decides every navigation in the main view. A callback outside a sign-in is refused.
            // During a sign-in, provider pages load, reaching a trusted app page ends the session,
            // and everything else is refused. Outside a sign-in, TryBegin may start a session;
            // otherwise only the allowed targets below load, and the rest are cancelled and
            // perhaps opened outside.
            core.NavigationStarting += (_, args) =>
            {
                var now = DateTimeOffset.UtcNow;
                // callback is true only for the trusted app's /openrouter/callback path.
                var callback = NavigationPolicy.IsTrusted(args.Uri) && Uri.TryCreate(args.Uri, UriKind.Absolute, out var returned) && returned.AbsolutePath == "/openrouter/callback";
                if (callback && !authorization.Active)
                {
                    args.Cancel = true;
                    return;
                }
                // An expired session refuses this navigation and sends the view back to the app
                // through CancelAuthorization.
                if (authorization.IsExpired(now)) { args.Cancel = true; CancelAuthorization(); return; }
                if (authorization.Active)
                {
                    if (NavigationPolicy.IsTrusted(args.Uri))
                    {
                        // A callback that IsMatchingCallback rejects is refused, and the session
                        // stays open.
                        if (callback && !authorization.IsMatchingCallback(args.Uri, now)) { args.Cancel = true; return; }
                        // Returning to the app any way other than the callback leaves a stored
                        // PKCE entry behind, so its removal is scheduled for after the load.
                        if (!callback) clearPkceOnReturn = true;
                        // After the session ends, control falls through to the checks below, which
                        // allow this trusted page.
                        authorization.Cancel();
                        authorizationBanner.Visible = false;
                        Text = "CyreMex";
                    }
                    else if (AuthorizationSession.IsProviderNavigation(args.Uri))
                    {
                        // Provider pages load without bumping documentGeneration;
                        // quietUpdateRequests is still told that a navigation happened.
                        quietUpdateRequests.Navigation(true);
                        ShowAuthorizationOrigin(args.Uri);
                        return;
                    }
                    else
                    {
                        args.Cancel = true;
                        return;
                    }
                }
                // TryBegin judges, from the target and the current page, whether this navigation
                // starts a sign-in; a healthy runtime is required.
                if ((runtime?.IsHealthy ?? false) && authorization.TryBegin(args.Uri, core.Source, now))
                {
                    quietUpdateRequests.Navigation(true);
                    automaticPromptRequests.Clear();
                    _ = lan?.CancelInvitationAsync();
                    ShowAuthorizationOrigin(args.Uri);
                }
                else if (NavigationPolicy.IsTrusted(args.Uri) && runtime?.IsHealthy == true || NavigationPolicy.IsTrusted(core.Source) && NavigationPolicy.CanOpenPhoto(args.Uri) || args.Uri == "about:blank")
                {
                    // A new document voids the previous content-ready report, the cover's ready
                    // state, pending prompts and the LAN invitation.
                    contentReadyBuild = null;
                    startupCover?.SetKitchenReady(false);
                    // Records the id only for the first navigation to the launch address, for
                    // RejectFailedStartupNavigation.
                    TrackStartupNavigation(args.Uri, args.NavigationId);
                    quietUpdateRequests.Navigation(true);
                    documentGeneration++;
                    automaticPromptRequests.Clear();
                    _ = lan?.CancelInvitationAsync();
                }
                else
                {
                    args.Cancel = true;
                    // Blocked links that the user clicked open in the default browser when
                    // IsSafeExternal accepts them.
                    if (args.IsUserInitiated && NavigationPolicy.IsSafeExternal(args.Uri)) OpenExternal(args.Uri);
                }
            };
            core.NavigationCompleted += async (_, args) =>
            {
                // A failed startup navigation has already shown the failure panel, so nothing else
                // runs.
                if (RejectFailedStartupNavigation(ownBrowser, args.NavigationId, args.IsSuccess, args.WebErrorStatus)) return;
                // Each finished document receives the current visibility, so its capture script is
                // released.
                SetCaptureVisibility(Visible);
                if ((runtime?.IsHealthy ?? false) && NavigationPolicy.IsTrusted(core.Source))
                {
                    if (!initialKitchenRestored)
                    {
                        initialKitchenRestored = true;
                        RestoreWindow();
                    }
                    KitchenReady?.Invoke();
                }
                // Runs after the returned document has loaded, so the removal reaches that page's
                // sessionStorage.
                if (clearPkceOnReturn && NavigationPolicy.IsTrusted(core.Source) && runtime?.IsHealthy == true)
                {
                    clearPkceOnReturn = false;
                    try { await core.ExecuteScriptAsync("sessionStorage.removeItem('cyremex.openrouter.pkce.v1');"); } catch { }
                }
            };
            // No popup window is ever created. Handled is set first; then the address loads in
            // this view, goes to the default browser, opens in the photo viewer, or is dropped.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (authorization.Active)
                {
                    // During a sign-in, only provider pages or the matching callback load, and
                    // they load in the main view, so NavigationStarting checks them again.
                    if (!authorization.IsExpired(DateTimeOffset.UtcNow) && (AuthorizationSession.IsProviderNavigation(args.Uri) || authorization.IsMatchingCallback(args.Uri, DateTimeOffset.UtcNow))) core.Navigate(args.Uri);
                }
                else if (NavigationPolicy.IsTrusted(args.Uri) && runtime?.IsHealthy == true) core.Navigate(args.Uri);
                else if (NavigationPolicy.IsSafeExternal(args.Uri) && args.IsUserInitiated) OpenExternal(args.Uri);
                else if (NavigationPolicy.IsTrusted(core.Source) && NavigationPolicy.CanOpenPhoto(args.Uri)) OpenPhoto(environment, args.Uri);
            };
            core.PermissionRequested += (_, args) =>
            {
                // Camera and microphone decisions are never saved, so NativeCaptureGuard judges
                // each request against the current visibility and sign-in state.
                if (args.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone) args.SavesInProfile = false;
                args.State = NativeCaptureGuard.Permission(core.Source, args.Uri, runtime?.IsHealthy ?? false, authorization.Active, Visible, args.PermissionKind);
            };
            // A failed browser process ends the whole attempt, like any other failure.
            core.ProcessFailed += (_, failed) => ShowFailure("CyreMex's window stopped responding. Try again; your saved kitchen is kept.");
            // The marker script and the readiness wait are set up before navigating, so the marker
            // runs in the launch document and a quick failure is already tracked.
            var startupAddress = AppAddress();
            await InstallStartupMarkerAsync(core, startupAddress);
            if (closed || !ReferenceEquals(browser, ownBrowser)) return;
            ObserveStartupReadiness(ownBrowser, startupAddress);
            core.Navigate(startupAddress);
            // The status panel hides as soon as navigation is requested. The cover and the
            // 45-second wait still decide how startup ends.
            status.Visible = false;
            healthTimer.Start();
            // LAN start errors are ignored here; the health timer restarts the listener while the
            // connection stays enabled.
            if (!NativeNormalReopenTests.ScopeVerified)
            {
                try { EnsureLan(); if (lan!.Enabled) await lan.StartAsync(); } catch { }
            }
        }
        catch (OperationCanceledException) when (closed) { }
        catch (WebView2RuntimeNotFoundException)
        {
            // The install button is shown only for this case and hidden again at the next
            // StartAsync.
            ShowFailure("Microsoft WebView2 is needed to display CyreMex. Install it once, then try again.");
            installWebView.Visible = true;
        }
        catch (Exception exception)
        {
            // InvalidOperationException messages here, such as the profile override, are written
            // for users and shown as is; every other error gets the generic text.
            if (!closed) ShowFailure(exception is InvalidOperationException ? exception.Message : "CyreMex could not start. Try again; if this repeats, reinstall this development build.");
        }
        finally
        {
            // Runs on every exit path, including the early returns after closing, so a later retry
            // is never locked out.
            starting = false;
            if (!closed) retry.Enabled = true;
        }
    }

    /// <summary>
    /// async void because it is started from a popup handler. Shows a modal viewer that shares the
    /// main environment, denies every permission, drops popups, and limits navigation to
    /// CanOpenPhoto addresses and about:blank. The using declarations dispose the window and the
    /// view after the dialog closes or fails.
    /// </summary>
    private async void OpenPhoto(CoreWebView2Environment environment, string address)
    {
        using var window = new Form { Text = "Original photo — CyreMex", Width = 900, Height = 750, Icon = Icon };
        using var view = new WebView2 { Dock = DockStyle.Fill };
        window.Controls.Add(view);
        try
        {
            await view.EnsureCoreWebView2Async(environment);
            if (closed) return;
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            view.CoreWebView2.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            view.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            view.CoreWebView2.NavigationStarting += (_, args) =>
            {
                if (!NavigationPolicy.CanOpenPhoto(args.Uri) && args.Uri != "about:blank") args.Cancel = true;
            };
            view.CoreWebView2.Navigate(address);
            window.ShowDialog(this);
        }
        catch { if (!closed) MessageBox.Show(this, "This original photo could not be displayed. Try opening it again.", "CyreMex"); }
    }

    /// <summary>
    /// The address is checked here as well as by callers; errors from launching the shell are
    /// ignored.
    /// </summary>
    private static void OpenExternal(string address)
    {
        if (!NavigationPolicy.IsSafeExternal(address)) return;
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Depends on the current build from ValidateRuntime, so the launch address follows content
    /// updates.
    /// </summary>
    private string AppAddress() => AppConfiguration.LaunchAddress(configuration.ValidateRuntime());

    private void ShowKitchen(Control content)
    {
        // The content goes into row 0, above the cleanup notice; the banner is raised again so the
        // kitchen never covers it.
        kitchen.Controls.Add(content, 0, 0);
        kitchen.Visible = true;
        kitchen.BringToFront();
        authorizationBanner.BringToFront();
    }

    /// <summary>
    /// The banner and title show only the provider's scheme, host and port, never its path or
    /// query.
    /// </summary>
    private void ShowAuthorizationOrigin(string address)
    {
        authorizationOrigin.Text = "Connect your AI account: " + new Uri(address).GetLeftPart(UriPartial.Authority);
        authorizationBanner.Visible = true;
        authorizationBanner.BringToFront();
        Text = "Connect AI account — CyreMex";
    }

    /// <summary>
    /// Ends the sign-in and, when the runtime is healthy, loads the app's launch page; the stored
    /// PKCE entry is removed once that page completes.
    /// </summary>
    private void CancelAuthorization()
    {
        clearPkceOnReturn = true; authorization.Cancel(); authorizationBanner.Visible = false; Text = "CyreMex";
        if (browser?.CoreWebView2 is not null && runtime?.IsHealthy == true) browser.CoreWebView2.Navigate(AppAddress());
    }

    /// <summary>
    /// Every failure goes through here: the cover is removed, everything is stopped and the message
    /// panel is raised. Ignored once closed.
    /// </summary>
    private void ShowFailure(string text)
    {
        if (closed) return;
        EndStartupCover();
        StopApp();
        message.Text = text;
        status.Visible = true;
        status.BringToFront();
    }

    /// <summary>
    /// Each field is set to null after disposal, so identity checks against captured references
    /// fail and EnsureLan later builds a fresh connection.
    /// </summary>
    private void StopApp()
    {
        CancelStartupReadiness();
        CancelQuietUpdateCheck();
        healthTimer.Stop();
        authorization.Cancel();
        authorizationBanner.Visible = false;
        automaticPromptRequests.Clear();
        lan?.Dispose();
        lan = null;
        browser?.Dispose();
        browser = null;
        runtime?.Dispose();
        runtime = null;
    }

    /// <summary>
    /// Creates the LAN connection lazily, bound to the current runtime's health and bridge secret.
    /// StopApp disposes it, so a restart gets a new one.
    /// </summary>
    private void EnsureLan()
    {
        if (lan is not null) return;
        lan = new LanConnection(configuration, () => runtime?.IsHealthy == true, null, runtime?.ConnectBridgeSecret);
        lan.Changed += data => ConnectionChanged(data);
    }

    /// <summary>
    /// Keeps one ready phone invitation while the trusted app page is visible and no sign-in is
    /// active; otherwise it cancels a ready invitation unless the phone dialog is using it.
    /// StillRelevant is checked again after each await, so a navigation, a new LAN connection or a
    /// change of state stops the work.
    /// </summary>
    private async Task PrepareAutomaticConnectionAsync()
    {
        if (NativeNormalReopenTests.ScopeVerified) return;
        if (closed || authorization.Active || !Visible || browser?.CoreWebView2 is not { } core || !NavigationPolicy.IsTrusted(core.Source))
        {
            if (!phoneWindowOpen && lan?.InvitationReady == true) { automaticPromptRequests.Clear(); await lan.CancelInvitationAsync(); }
            return;
        }
        if (preparingAutomaticConnection || !NativeInvitationPolicy.Ready(Visible, runtime?.IsHealthy == true, NavigationPolicy.IsTrusted(core.Source), authorization.Active, closed, phoneWindowOpen, updateWindowOpen)) return;
        EnsureLan();
        var owner = lan!;
        // Nothing is prepared until the page has sent a descriptor.
        if (!owner.HasDescriptor) return;
        preparingAutomaticConnection = true;
        var frame = documentGeneration;
        bool StillRelevant() => ReferenceEquals(owner, lan) && frame == documentGeneration && browser?.CoreWebView2 is { } current
            && NativeInvitationPolicy.Ready(Visible, runtime?.IsHealthy == true, NavigationPolicy.IsTrusted(current.Source), authorization.Active, closed, phoneWindowOpen, updateWindowOpen);
        try
        {
            // The existing scoped firewall rule is looked up once per window; the approval request
            // follows only when MayAskFirewall permits.
            if (!automaticFirewallRead)
            {
                automaticFirewallRead = true;
                automaticFirewallAllowed = await LanFirewall.HasScopedRuleAsync();
            }
            if (!automaticFirewallAllowed && NativeInvitationPolicy.MayAskFirewall(ActiveForm == this, automaticFirewallAttempted) && StillRelevant())
            {
                automaticFirewallAttempted = true;
                automaticFirewallAllowed = await LanFirewall.RequestAsync();
                // A refusal is reported to the page only while the request is still relevant.
                if (!automaticFirewallAllowed && StillRelevant()) EmitConnection(new { v = 2, type = "failed", message = "Windows home-network approval is needed before another device can connect. Your kitchen is kept." });
            }
            if (!automaticFirewallAllowed || !StillRelevant()) return;
            // The listener is enabled only after approval, and the invitation is cancelled if the
            // page changed during that await.
            if (!owner.Enabled || !owner.Running) await owner.EnableAsync();
            if (!StillRelevant()) { await owner.CancelInvitationAsync(); return; }
            await owner.EnsureReadyInvitationAsync();
        }
        catch { }
        finally { preparingAutomaticConnection = false; }
    }

    /// <summary>
    /// Captures the LAN connection, its relay generation and the page generation now. The handler
    /// runs later on the UI thread through BeginInvoke and drops events from an older connection,
    /// relay or page.
    /// </summary>
    private void ConnectionChanged(JsonElement data)
    {
        if (closed || !IsHandleCreated) return;
        var owner = lan;
        var relayGeneration = owner?.Generation ?? -1;
        var frame = documentGeneration;
        BeginInvoke(() =>
        {
            if (closed || !ReferenceEquals(owner, lan) || relayGeneration != lan?.Generation || frame != documentGeneration) return;
            var eventName = NativeConnectV2.Text(data, "event");
            // ReleasePrompts receives every event before any new prompt is considered.
            NativeInvitationPolicy.ReleasePrompts(automaticPromptRequests, data);
            if (eventName == "invitation" && !phoneWindowOpen) automaticPromptRequests.Clear();
            // A connect request opens the phone dialog only under these conditions: no dialog,
            // sign-in or failure is in the way; the request is current; fewer than four prompts
            // were shown; and its requestId is new. A repeated requestId is therefore prompted
            // once.
            if (eventName == "connect-request" && !phoneWindowOpen && !updateWindowOpen && !authorization.Active && Visible
                && (runtime?.IsHealthy ?? false) && browser?.CoreWebView2 is { } core && NavigationPolicy.IsTrusted(core.Source))
            {
                if ((owner?.IsCurrentRequest(data) ?? false)
                    && automaticPromptRequests.Count < 4
                    && automaticPromptRequests.TryAdd(NativeConnectV2.Text(data, "requestId"), data.Clone()))
                {
                    RestoreWindow();
                    OpenPhoneSettings(data);
                    return;
                }
            }
            if (eventName == "household-needed" || eventName == "membership-committed")
            {
                // The event field becomes type, and the other fields are cloned so they no longer
                // depend on the document behind data.
                var wire = data.EnumerateObject().Where(p => p.Name != "event").ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
                wire["type"] = eventName; EmitConnection(wire);
            }
            else if (eventName == "error" && phoneWindowOpen) EmitConnection(new { v = 2, type = "failed", message = "This connection could not finish. Your saved kitchen is kept. Choose Connect again." });
        });
    }

    /// <summary>
    /// Fires a cyremex-connect event in the visible, trusted app page. The value is
    /// serialized to JSON and embedded directly as the detail literal, and script errors are
    /// ignored.
    /// </summary>
    private async void EmitConnection(object value)
    {
        if (closed || !Visible || authorization.Active || runtime?.IsHealthy != true || browser?.CoreWebView2 is not { } core || !NavigationPolicy.IsTrusted(core.Source)) return;
        try { await core.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('cyremex-connect',{detail:" + JsonSerializer.Serialize(value) + "}));"); } catch { }
    }

    /// <summary>
    /// Opens the modal phone dialog, never twice. Its notices reach the page only while this
    /// dialog, the LAN connection, the relay generation and the page are all still current; the
    /// finally block resets phoneDialog and phoneWindowOpen even when the dialog fails.
    /// </summary>
    private void OpenPhoneSettings(JsonElement? existingRequest = null)
    {
        if (phoneWindowOpen || runtime?.IsHealthy != true || authorization.Active || closed || !Visible) return;
        phoneWindowOpen = true;
        try
        {
            EnsureLan();
            var owner = lan!;
            var frame = documentGeneration;
            // dialog is declared before construction so the notice callback, which the constructor
            // may already hold, can check that it is this live dialog.
            LanConnectionForm? dialog = null;
            using var view = dialog = new LanConnectionForm(owner, false, (notice, generation) =>
            {
                if (!closed && phoneWindowOpen && ReferenceEquals(owner, lan) && generation == owner.Generation && frame == documentGeneration && dialog is not null && !dialog.IsDisposed && ReferenceEquals(phoneDialog, dialog)) EmitConnection(notice.Wire);
            }, existingRequest);
            phoneDialog = view;
            view.ShowDialog(this);
        }
        catch { EmitConnection(NativeConnectionFeedback.Failed().Wire); MessageBox.Show(this, "Phone connection settings could not be opened. Your kitchen is kept.", Text); }
        finally
        {
            phoneDialog = null;
            phoneWindowOpen = false;
        }
    }

    /// <summary>
    /// Opens the update dialog only while idle and active. After OK, prepared content starts
    /// content activation, or a native package and installer start the installer handoff; in either
    /// case the window then exits. Any other result returns with the window kept.
    /// </summary>
    private void OpenUpdateSettings(bool autoInstall = false)
    {
        if (updateWindowOpen || runtime?.IsHealthy != true || authorization.Active || closed || !Visible || ActiveForm != this) return;
        updateWindowOpen = true;
        try
        {
            CancelQuietUpdateCheck();
            using var form = new NativeUpdateForm(configuration, () => runtime?.IsHealthy == true && !closed, autoInstall,
                () =>
                {
                    // The dialog uses this to withdraw the automatic invitation, unless the phone
                    // dialog currently holds it.
                    if (phoneWindowOpen || lan is null) return Task.CompletedTask;
                    automaticPromptRequests.Clear();
                    return lan.CancelInvitationAsync();
                });
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // The runtime may have stopped while the dialog was open; this throw becomes the
            // message below.
            if (closed || runtime?.IsHealthy != true) throw new InvalidOperationException("The app's local service changed. Please check for updates again.");
            if (form.PreparedContent is { } preparedContent) ContentUpdateActivation.Start(configuration, preparedContent);
            else if (form.PreparedNativePackage is { } nativePackage && form.PreparedNativeInstaller is { } installer) new NativeUpdateInstaller(configuration, () => runtime?.IsHealthy == true && !closed).StartHandoff(nativePackage, installer);
            else return;
            // explicitExit makes OnFormClosing exit instead of hiding in the tray.
            explicitExit = true;
            Close();
        }
        catch
        {
            if (!closed) MessageBox.Show(this, "The update could not start. Your installed app and kitchen are kept. Check for updates and try again.", "CyreMex updates");
        }
        finally { updateWindowOpen = false; }
    }

    private void CancelQuietUpdateCheck() => quietUpdateRequests.Cancel();

    /// <summary>
    /// Answers the page's background update query with posted states: checking first, then
    /// update-available, up-to-date, native-update-required or offline. Begin returns null when no
    /// check can start, and Current drops every post once the operation, page, browser, runtime or
    /// sign-in state has changed.
    /// </summary>
    private async Task SendQuietUpdateStatusAsync(WebView2 ownBrowser, string source)
    {
        if (updateWindowOpen) return;
        var frame = documentGeneration;
        var operation = quietUpdateRequests.Begin(frame, lifetime.Token);
        if (operation is null) return;
        bool Current() => quietUpdateRequests.Current(operation, documentGeneration)
            && !closed && Visible && !authorization.Active
            && ReferenceEquals(browser, ownBrowser) && frame == documentGeneration
            && (runtime?.IsHealthy ?? false) && ownBrowser.CoreWebView2?.Source == source;
        void Send(string state, string? available = null)
        {
            if (!Current()) return;
            ownBrowser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "cyremex-update-status",
                state,
                currentVersion = AppConfiguration.NativeVersion,
                availableVersion = available,
                platform = "windows",
            }));
        }
        try
        {
            Send("checking");
            using var client = NativeOnlineUpdates.Client();
            var cancellation = operation.Cancellation.Token;
            // A content update, checked on the thread pool, is reported first and ends the check.
            var contentUpdate = await Task.Run(() => new ContentUpdateStore(configuration).CheckAsync(client, cancellation, true), cancellation);
            if (contentUpdate is not null)
            {
                Send("update-available", contentUpdate.ReleaseVersion);
                return;
            }
            // A D drive installation stops after the content check and reports up-to-date.
            if (configuration.IsDDriveInstallation)
            {
                Send("up-to-date");
                return;
            }
            var nativeUpdate = await new NativeUpdateInstaller(configuration, () => Current()).CheckAsync(cancellation, true);
            if (nativeUpdate is not null && NativeUpdateBridge.UpdateAvailable(nativeUpdate, AppConfiguration.NativeVersion, configuration.ValidateRuntime()))
            {
                Send("native-update-required", nativeUpdate.NativeVersion);
                return;
            }
            // A native check that could not reach the network reports offline rather than
            // up-to-date.
            Send(nativeUpdate?.OnlineCheckFailed == true ? "offline" : "up-to-date");
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Network, cancellation, file, state and JSON errors all report offline; other
            // exception types are not caught here.
            Send("offline");
        }
        finally { quietUpdateRequests.Complete(operation); }
    }

    /// <summary>
    /// Checks the kitchen from both sides. First the native conditions; then a page script that
    /// requires a hydrated main page, no visible overlay or startup or hydration status, a visible
    /// screen at least 40 by 40 pixels within the viewport whose centre hit-test lands inside it,
    /// and the Home, Pantry and Recipes labels.
    /// </summary>
    internal async Task<bool> VisibleKitchenLoadedAsync()
    {
        if (!KitchenWindowReady || browser?.CoreWebView2 is not { } core) return false;
        var source = core.Source;
        const string script = """
(() => {
  const main=document.querySelector('main.fr-page[data-caldevo-hydrated="true"]');
  if(document.readyState!=='complete'||!main)return false;
  const visible=el=>{if(!el)return false;const r=el.getBoundingClientRect();if(r.width<2||r.height<2)return false;for(let p=el;p;p=p.parentElement){const s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden'||Number(s.opacity)===0)return false;}return true;};
  if([...document.querySelectorAll('[data-fr-dialog-overlay],.fr-android-startup,.fr-hydration-status')].some(visible))return false;
  const screen=[...main.querySelectorAll('.fr-mobile-surface .fr-screen')].find(visible);if(!screen)return false;
  const r=screen.getBoundingClientRect(),left=Math.max(r.left,0),right=Math.min(r.right,innerWidth),top=Math.max(r.top,0),bottom=Math.min(r.bottom,innerHeight);
  if(right-left<40||bottom-top<40)return false;
  const hit=document.elementFromPoint((left+right)/2,(top+bottom)/2);
  return !!hit&&screen.contains(hit)&&['Home','Pantry','Recipes'].every(t=>document.body.innerText.includes(t));
})();
""";
        // ExecuteScriptAsync returns the script result as JSON, so only the text true counts. The
        // window conditions and the page source are checked again because the page may have
        // changed while the script ran.
        return await core.ExecuteScriptAsync(script) == "true" && KitchenWindowReady && core.Source == source
            && KitchenOnScreen;
    }

    /// <summary>
    /// Only while ScopeVerified is set; it also requires the dashboard screen to be displayed and
    /// larger than 40 by 40 pixels.
    /// </summary>
    internal async Task<bool> IsolatedHomeLoadedAsync()
    {
        if (!NativeNormalReopenTests.ScopeVerified || !await VisibleKitchenLoadedAsync()) return false;
        if (browser?.CoreWebView2 is not { } core) return false;
        const string readyScript = "(()=>{const el=document.querySelector('.fr-dashboard-screen');if(!el)return false;const r=el.getBoundingClientRect(),s=getComputedStyle(el);return r.width>40&&r.height>40&&s.display!=='none'&&s.visibility!=='hidden'&&Number(s.opacity)>0;})();";
        return await core.ExecuteScriptAsync(readyScript) == "true" && KitchenWindowReady;
    }

    /// <summary>
    /// Adds a full-window element marked as a dialog overlay and expects VisibleKitchenLoadedAsync
    /// to report false. The finally block removes the element if the page has not changed. Throws
    /// if the element already exists or could not be added.
    /// </summary>
    internal async Task<bool> VerifyIsolatedBlockingOverlayAsync()
    {
        if (!NativeNormalReopenTests.ScopeVerified || browser?.CoreWebView2 is not { } core) throw new InvalidOperationException();
        var source = core.Source;
        if (await core.ExecuteScriptAsync("(()=>{if(document.getElementById('fr-native-isolated-blocker'))return false;const el=document.createElement('div');el.id='fr-native-isolated-blocker';el.setAttribute('data-fr-dialog-overlay','true');el.style.cssText='position:fixed;inset:0;z-index:2147483647;background:white';document.body.appendChild(el);return true})()") != "true") throw new InvalidOperationException();
        try { return !await VisibleKitchenLoadedAsync() && core.Source == source; }
        finally { if (core.Source == source) await core.ExecuteScriptAsync("document.getElementById('fr-native-isolated-blocker')?.remove()"); }
    }

    /// <summary>
    /// CreateNew makes the capture fail rather than overwrite an existing file.
    /// </summary>
    internal async Task CaptureIsolatedKitchenAsync(string path)
    {
        if (!NativeNormalReopenTests.ScopeVerified || browser?.CoreWebView2 is not { } core) throw new InvalidOperationException("An isolated fixture is required.");
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
    }

    /// <summary>
    /// Posts the visibility flag that the capture script reads, only to a trusted page; errors are
    /// ignored.
    /// </summary>
    private void SetCaptureVisibility(bool visible)
    {
        try
        {
            if (browser?.CoreWebView2 is { } core && NavigationPolicy.IsTrusted(core.Source))
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "caldevo-capture-visibility", visible }));
        }
        catch { }
    }

    /// <summary>
    /// Hides the tray icon, brings the window back through SingleInstanceActivation and re-enables
    /// capture in the page.
    /// </summary>
    private void RestoreWindow() { if (closed) return; tray.Visible = false; SingleInstanceActivation.Restore(this); SetCaptureVisibility(true); }

    /// <summary>
    /// The Recipe Saver server starts only once the handle exists, because its callback posts work
    /// with BeginInvoke.
    /// </summary>
    protected override void OnHandleCreated(EventArgs args)
    {
        base.OnHandleCreated(args);
        activationHandle = Handle;
        activation.Mark(activationHandle);
        if (recipeSaverEnabled)
        {
            StartRecipeSaver();
        }
    }

    protected override void OnHandleDestroyed(EventArgs args)
    {
        activation.Unmark(activationHandle);
        activationHandle = IntPtr.Zero;
        base.OnHandleDestroyed(args);
    }

    /// <summary>
    /// Second-launch messages are consumed by activation.Receive, and all others reach the base
    /// form.
    /// </summary>
    protected override void WndProc(ref Message value)
    {
        if (!closed && activation.Receive(ref value, () => { RestoreWindow(); SecondaryLaunchActivated?.Invoke(); }))
            return;
        base.WndProc(ref value);
    }

    /// <summary>
    /// LanClosePolicy decides from the close reason, explicitExit and the LAN state whether closing
    /// only hides the window in the tray. Capture stops before hiding, and the balloon is shown
    /// once per window.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        if (LanClosePolicy.HideInsteadOfExit(args.CloseReason, explicitExit, lan?.Enabled == true, lan?.KeepInBackground == true, lan?.Devices.Count ?? 0))
        {
            args.Cancel = true; SetCaptureVisibility(false); Hide(); tray.Visible = true;
            if (!trayNoticeShown)
            {
                trayNoticeShown = true;
                tray.ShowBalloonTip(5000, "CyreMex remains connected", "Your household connection is running in the background. Open the blue tray icon to return, or choose Exit CyreMex to stop it.", ToolTipIcon.Info);
            }
        }
        base.OnFormClosing(args);
    }

    /// <summary>
    /// closed is set first so pending continuations and callbacks stop; lifetime is cancelled to
    /// abort waits before the cover, Recipe Saver server and app are torn down.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        closed = true; lifetime.Cancel(); EndStartupCover(); recipeSaver?.Dispose(); StopApp(); tray.Visible = false; tray.ContextMenuStrip?.Dispose(); tray.Dispose(); healthTimer.Dispose();
        base.OnFormClosed(args);
    }

    /// <summary>
    /// The server calls this delegate for each request, possibly off the UI thread. The work is
    /// marshalled with BeginInvoke, and the result returns through a TaskCompletionSource that
    /// always completes, with an error object on failure; the server can stop waiting through its
    /// own token.
    /// </summary>
    private void StartRecipeSaver()
    {
        recipeSaver ??= new RecipeSaverServer((request, cancellation) =>
        {
            // RunContinuationsAsynchronously keeps the server's continuation from running inline
            // on the UI thread when TrySetResult is called.
            var complete = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (closed || !IsHandleCreated) return Task.FromResult<object>(RecipeSaverProtocol.Error("Open CyreMex and try again."));
            try
            {
                BeginInvoke(async () =>
                {
                    try
                    {
                        complete.TrySetResult(await AcceptRecipeSaverAsync(request, cancellation));
                    }
                    catch
                    {
                        complete.TrySetResult(RecipeSaverProtocol.Error("CyreMex could not finish this transfer. Your capture is kept in Recipe Saver. Check the AI app before retrying."));
                    }
                });
            }
            catch
            {
                complete.TrySetResult(RecipeSaverProtocol.Error("Open CyreMex and try again."));
            }
            return complete.Task.WaitAsync(cancellation);
        });
    }

    /// <summary>
    /// Handles one transfer at a time within 2.5 minutes overall. It restores the window, waits for
    /// startup, refuses while a sign-in, update or phone dialog is open, and then lets
    /// RecipeSaverTransfer import the capture and have the visible main page review it.
    /// </summary>
    private async Task<object> AcceptRecipeSaverAsync(RecipeSaverRequest request, CancellationToken cancellation)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        operation.CancelAfter(TimeSpan.FromMinutes(2.5));
        var token = operation.Token;
        await recipeSaverMainTransfers.WaitAsync(token);
        try
        {
            RestoreWindow();
            // Example: a request arriving 10 seconds into startup checks every 150 ms for up to 55
            // seconds for a healthy runtime, a browser and a hidden status panel. If those never
            // appear, it returns the not-ready error.
            var warmupDeadline = DateTime.UtcNow.AddSeconds(55);
            while (DateTime.UtcNow < warmupDeadline && !closed && (starting || runtime?.IsHealthy != true || browser?.CoreWebView2 is null || status.Visible))
                await Task.Delay(150, token);
            if (closed || starting || runtime?.IsHealthy != true || browser?.CoreWebView2 is not { } core || status.Visible)
                return RecipeSaverProtocol.Error("CyreMex is not ready. Open the AI app, finish any startup message, and try again. Your capture is kept.");
            if (authorization.Active || updateWindowOpen || phoneWindowOpen) return RecipeSaverProtocol.Error("Finish the sign-in, update or connection message in CyreMex, then try again. Your capture is kept.");
            var ownRuntime = runtime;
            var ownBrowser = browser;
            var frame = documentGeneration;
            var mainAddress = AppAddress();
            // Ties the review to the runtime, browser, core and page generation captured here,
            // with no dialog or sign-in open, and to a source that MainReviewDocument accepts for
            // this receipt and launch address.
            bool CurrentMainDocument(RecipeSaverReceipt receipt) => !closed && !starting && ReferenceEquals(runtime, ownRuntime)
                && ownRuntime?.IsHealthy == true && ReferenceEquals(browser, ownBrowser) && ReferenceEquals(ownBrowser?.CoreWebView2, core)
                && frame == documentGeneration && !status.Visible && !authorization.Active && !updateWindowOpen && !phoneWindowOpen
                && RecipeSaverProtocol.MainReviewDocument(core.Source, receipt, mainAddress);
            // The journal lives in the profile directory and is created on first use.
            recipeSaverJournal ??= new RecipeSaverJournal(configuration.ProfileDirectory);
            return await RecipeSaverTransfer.AcceptAsync(request, recipeSaverJournal, ImportRecipeSaverCaptureAsync, async (receipt, reviewToken) =>
            {
                if (!CurrentMainDocument(receipt)) return false;
                RestoreWindow();
                var importMessage = JsonSerializer.Serialize(new { type = "caldevo-recipe-saver-import", importRecipeId = receipt.RecipeId });
                var query = RecipeSaverMainReview.ReceiptQuery(receipt);
                // The review gets a readiness check, a way to post the import message, and a
                // receipt query whose every run is limited to 3 seconds.
                return await RecipeSaverMainReview.AcceptAsync(
                    () => CurrentMainDocument(receipt) && KitchenWindowReady,
                    () => core.PostWebMessageAsJson(importMessage),
                    async reviewCancellation => await core.ExecuteScriptAsync(query).WaitAsync(TimeSpan.FromSeconds(3), reviewCancellation) == "true",
                    reviewToken);
            }, token);
        }
        finally
        {
            // Released on every path so the next transfer can go ahead.
            recipeSaverMainTransfers.Release();
        }
    }

    /// <summary>
    /// Posts the raw capture JSON to the local app's import endpoint and parses the reply into a
    /// receipt. It throws if the runtime was replaced or stopped at any point, if the status is not
    /// a success, or if the body exceeds 1 MiB.
    /// </summary>
    private async Task<RecipeSaverReceipt> ImportRecipeSaverCaptureAsync(JsonElement payload, CancellationToken cancellation)
    {
        var ownedRuntime = runtime;
        bool OwnedImportCurrent() => !closed && ReferenceEquals(runtime, ownedRuntime)
            && (ownedRuntime?.IsHealthy ?? false);
        if (!OwnedImportCurrent()) throw new InvalidOperationException();
        // With redirects and the proxy disabled, the request goes straight to the local origin.
        // The 65-second timeout fits inside the transfer's 2.5-minute limit.
        using var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
        }) { Timeout = TimeSpan.FromSeconds(65) };
        using var http = new HttpRequestMessage(HttpMethod.Post, new Uri(AppConfiguration.AppOrigin, "api/import/recipe-source"));
        http.Headers.TryAddWithoutValidation("Origin", AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority));
        http.Content = new StringContent(payload.GetRawText(), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(http, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!OwnedImportCurrent() || !response.IsSuccessStatusCode) throw new InvalidOperationException();
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0)
        {
            // Example: with 1,045,000 bytes buffered, an 8,192-byte chunk would make 1,053,192,
            // which is over 1,048,576, so the read stops with InvalidDataException before that
            // chunk is written.
            if (!OwnedImportCurrent() || buffer.Length + read > 1024 * 1024) throw new InvalidDataException();
            buffer.Write(chunk, 0, read);
        }
        // App work (including a future server shutdown) may occur after any
        // in-flight HTTP completion. Never persist that stale import receipt.
        if (!OwnedImportCurrent()) throw new InvalidOperationException();
        using var json = JsonDocument.Parse(buffer.ToArray());
        return RecipeSaverProtocol.Receipt(json.RootElement);
    }

    /// <summary>
    /// Adds the animation cover and disables the kitchen beneath it. When motion is disabled no
    /// cover is made, nativeStartupPlayed stays false and no startup marker is installed.
    /// </summary>
    private void PrepareStartupCover()
    {
        if (startupCover is not null) return;
        nativeStartupPlayed = false;
        if (LaunchAnimationControl.MotionDisabled) return;
        var cover = new LaunchAnimationControl();
        startupCover = cover;
        kitchen.Enabled = false;
        Controls.Add(cover);
        cover.AnimationCompleted += (_, _) => EndStartupCover();
        cover.Visible = true;
        cover.BringToFront();
    }

    /// <summary>
    /// Marks the animation as played, which InstallStartupMarkerAsync requires, and repaints at
    /// once so the first frame appears before startup work blocks.
    /// </summary>
    private void StartStartupCover()
    {
        if (startupCover is not { } cover) return;
        nativeStartupPlayed = true;
        cover.StartAnimation();
        cover.Refresh();
    }

    /// <summary>
    /// Try again replays the cover before a new StartAsync; it is ignored while starting or after
    /// close.
    /// </summary>
    private Task RetryStartupAsync()
    {
        if (starting || closed) return Task.CompletedTask;
        PrepareStartupCover();
        StartStartupCover();
        return StartAsync();
    }

    /// <summary>
    /// Runs only when the cover animation played. It registers a script that sets a sessionStorage
    /// marker on the exact launch document (top frame, same origin, /framework path and same
    /// query), and throws for any other launch address. The script id is kept for
    /// RemoveStartupMarker.
    /// </summary>
    private async Task InstallStartupMarkerAsync(CoreWebView2 core, string address)
    {
        if (!nativeStartupPlayed) return;
        var uri = new Uri(address);
        if (!NavigationPolicy.IsTrusted(address) || uri.AbsolutePath != "/framework") throw new InvalidOperationException("CyreMex could not verify its startup page.");
        // Origin and query are inserted as JSON strings, so they become JavaScript string literals
        // that cannot break the script.
        var script = $$"""
if (window.top === window.self && location.origin === {{JsonSerializer.Serialize(uri.GetLeftPart(UriPartial.Authority))}}
    && location.pathname === "/framework" && location.search === {{JsonSerializer.Serialize(uri.Query)}}) {
    try {
        const marker = "caldevo:windows-startup-seen";
        if (!sessionStorage.getItem(marker)) sessionStorage.setItem(marker, "1");
    } catch { /* Some WebView storage failures prevent both kinds of launch marker. */ }
}
""";
        var id = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        // A closed window or replaced browser keeps nothing, so no stale host is remembered.
        if (closed || !ReferenceEquals(browser?.CoreWebView2, core)) return;
        startupMarkerHost = core;
        startupMarkerScript = id;
    }

    private void ObserveStartupReadiness(WebView2 ownBrowser, string address)
    {
        // Ends any previous wait first, so only one timeout is ever pending.
        CancelStartupReadiness();
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        startupReadinessTimeout = timeout;
        startupLaunchAddress = address;
        _ = WaitForStartupReadinessAsync(ownBrowser, timeout);
    }

    private void TrackStartupNavigation(string address, ulong navigationId)
    {
        // ??= keeps the first id; later navigations to the same address leave it unchanged.
        if (startupLaunchAddress == address) startupNavigationId ??= navigationId;
    }

    private bool RejectFailedStartupNavigation(WebView2 ownBrowser, ulong navigationId, bool succeeded, CoreWebView2WebErrorStatus error)
    {
        // Returns true, after showing the failure panel, only for a failed, non-cancelled
        // completion of the recorded startup navigation in the current browser.
        if (closed || !ReferenceEquals(browser, ownBrowser) || startupNavigationId != navigationId || succeeded || error == CoreWebView2WebErrorStatus.OperationCanceled) return false;
        ShowFailure("CyreMex could not start. Try again; if this repeats, reinstall this development build.");
        return true;
    }

    private async Task WaitForStartupReadinessAsync(WebView2 ownBrowser, CancellationTokenSource timeout)
    {
        // AcceptContentReady, a new attempt, StopApp or closing cancel this wait, which then ends
        // silently.
        try { await Task.Delay(TimeSpan.FromSeconds(45), timeout.Token); }
        catch (OperationCanceledException) { return; }
        // After 45 seconds, a timeout failure is shown only if this wait still belongs to the
        // current attempt and browser.
        if (!closed && ReferenceEquals(startupReadinessTimeout, timeout) && ReferenceEquals(browser, ownBrowser))
            ShowFailure("CyreMex took too long to start. Try again; if this repeats, reinstall this development build.");
    }

    /// <summary>
    /// Accepts only a JSON string shorter than 300 characters, from the current page source, equal
    /// to content-ready: plus the current build. Example: when ValidateRuntime gives b7, the text
    /// content-ready:b7 is accepted, while content-ready:b6 returns false and the 45-second wait
    /// keeps running.
    /// </summary>
    private bool AcceptContentReady(string json, string messageSource, string currentSource)
    {
        if (json.Length >= 300 || messageSource != currentSource) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.String) return false;
            var value = document.RootElement.GetString();
            if (value is null || !value.StartsWith("content-ready:", StringComparison.Ordinal)) return false;
            var build = configuration.ValidateRuntime();
            if (value != "content-ready:" + build) return false;
            contentReadyBuild = build;
            CancelStartupReadiness();
            startupCover?.SetKitchenReady(true);
            // Without a cover the marker is removed now; with a cover, EndStartupCover removes it
            // later.
            if (startupCover is null) RemoveStartupMarker();
            return true;
        }
        catch (JsonException) { return false; }
    }

    private void RemoveStartupMarker()
    {
        // The fields are cleared before removal, so a second call finds nothing to remove.
        var ownHost = startupMarkerHost;
        var script = startupMarkerScript;
        startupMarkerHost = null;
        startupMarkerScript = null;
        if (ownHost is not null && script is not null)
        {
            // Failures from a host that can no longer remove scripts are ignored.
            try { ownHost.RemoveScriptToExecuteOnDocumentCreated(script); }
            catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
        }
    }

    private void CancelStartupReadiness()
    {
        // Cancelling wakes WaitForStartupReadinessAsync, which then returns without showing a
        // failure.
        startupReadinessTimeout?.Cancel();
        startupReadinessTimeout?.Dispose();
        startupReadinessTimeout = null;
        startupLaunchAddress = null;
        startupNavigationId = null;
    }

    private void EndStartupCover()
    {
        // Also ends the readiness wait and removes the marker; once the cover is gone, repeat
        // calls only do those two steps.
        CancelStartupReadiness();
        RemoveStartupMarker();
        if (startupCover is not { } cover) return;
        startupCover = null;
        Controls.Remove(cover);
        kitchen.Enabled = true;
        cover.Dispose();
    }
}
