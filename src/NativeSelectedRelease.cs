/*
 * Publishes a verified Windows and Android development release into the profile's Updates folder,
 * screens update messages from the embedded web page, and runs the update dialog. PublishAsync
 * re-reads the source manifest and confirms it still matches the Windows package the caller
 * already verified. It checks the Android entry, copies both files with size and SHA-256 checks
 * into a uniquely named staging folder, and writes a new manifest. It then swaps the staging
 * folder in for Releases, moving the old one aside, and only touches folders that carry the marker
 * file. NativeUpdateForm checks on show and prefers a changes-only content update, offering the
 * full installer only when signed content is current and no content update exists. After closing
 * with OK it hands its prepared result to the caller through its properties.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyreMex.Windows;

internal static class NativeSelectedRelease
{
    /// <summary>
    /// Name of the marker file written into every release folder this code creates; RequireOwned
    /// accepts a folder only when this file holds exactly MarkerText.
    /// </summary>
    internal const string Marker = ".cyremex-update-release";
    internal const string MarkerText = "CyreMex development release v1";
    /// <summary>
    /// Expected Android certificate digest; the manifest value is lowercased before it is compared,
    /// and this constant is written into the new manifest.
    /// </summary>
    internal const string AndroidCertificate = "3ffa6e45424cecf49df682baeeeb267832d535826002b269a133f6af70cfb132";

    /// <summary>
    /// The caller must pass the Windows package already parsed from this same source folder. Any
    /// failure after staging starts removes the staged files and rethrows, leaving Releases either
    /// untouched or restored.
    /// </summary>
    internal static async Task PublishAsync(AppConfiguration configuration, string source, NativeUpdatePackage windows, CancellationToken cancellationToken)
    {
        var info = Path.Combine(source, "cyremex-update.json");
        UpdatePaths.RequireRealAncestors(info);
        // Caps the manifest at 65,536 bytes before the whole file is read into memory.
        if (new FileInfo(info).Length > 65_536) throw new InvalidOperationException("The update information is too large.");
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(info, cancellationToken));
        var manifest = document.RootElement;
        // Parsing the raw JSON again and comparing it with the caller's package rejects a manifest
        // that was edited between the caller's verification and this copy.
        if (NativeUpdatePackage.Parse(manifest.GetRawText()) != windows) throw new InvalidOperationException("The update folder changed during verification.");
        var android = manifest.GetProperty("downloads").GetProperty("android");
        var androidFile = android.GetProperty("fileName").GetString() ?? "";
        var androidHash = android.GetProperty("sha256").GetString() ?? "";
        // GetProperty, GetInt64 and GetInt32 throw on missing or wrongly typed fields, so a
        // malformed Android entry fails here with a JSON exception rather than the message below.
        var androidBytes = android.GetProperty("bytes").GetInt64();
        var androidCode = android.GetProperty("versionCode").GetInt32();
        // Every Android field must match fixed expectations tied to the Windows version. For
        // native version V, versionName must be "V-development" and the file name must end in
        // "-V.apk". The hash must be 64 hex digits and the size from 1 to 536,870,912 bytes (512
        // MiB).
        if (android.GetProperty("url").GetString() != "/api/ai-updates/download/android" ||
            android.GetProperty("packageId").GetString() != "com.caldevo.ai" ||
            android.GetProperty("versionName").GetString() != windows.NativeVersion + "-development" ||
            androidCode <= 0 ||
            android.GetProperty("certificateSha256").GetString()?.ToLowerInvariant() != AndroidCertificate ||
            androidFile != "CyreMex-Android-INDEPENDENT-DEVELOPMENT-" + windows.NativeVersion + ".apk" ||
            !Regex.IsMatch(androidHash, "^[a-fA-F0-9]{64}$") || androidBytes <= 0 || androidBytes > 512L * 1024 * 1024)
            throw new InvalidOperationException("This folder does not contain the matching CyreMex Android development release.");
        // The ancestor check runs again after CreateDirectory, because the folder may not have
        // existed when the first check ran.
        var updates = Path.Combine(configuration.ProfileDirectory, "Updates");
        UpdatePaths.RequireRealAncestors(updates);
        Directory.CreateDirectory(updates);
        UpdatePaths.RequireRealAncestors(updates);
        var active = Path.Combine(updates, "Releases");
        // GUID suffixes in "N" format (32 hex digits) make the staging and previous names unique,
        // so leftover folders from earlier runs never collide.
        var staged = Path.Combine(updates, "Releases.importing-" + Guid.NewGuid().ToString("N"));
        var previous = Path.Combine(updates, "Releases.previous-" + Guid.NewGuid().ToString("N"));
        // An existing Releases folder without the marker stops publishing before anything is
        // staged, so its files are left alone.
        if (Directory.Exists(active)) RequireOwned(active);
        Directory.CreateDirectory(staged);
        UpdatePaths.RequireRealAncestors(staged);
        // The marker is written first so the staging folder counts as owned; the RequireOwned
        // calls before the swap and during cleanup depend on it.
        File.WriteAllText(Path.Combine(staged, Marker), MarkerText);
        // Records whether Releases was renamed aside, so the inner catch restores it only when
        // there is something to restore.
        var movedOld = false;
        try
        {
            await CopyVerified(source, staged, windows.FileName, windows.Bytes, windows.Sha256, cancellationToken);
            // The Windows file gets the package's own verification in addition to the hash check
            // done while copying.
            await windows.VerifyAsync(Path.Combine(staged, windows.FileName), cancellationToken);
            await CopyVerified(source, staged, androidFile, androidBytes, androidHash, cancellationToken);
            // The published manifest is rebuilt from validated values rather than copied, so only
            // these fields appear. The Android hash is uppercased to match Convert.ToHexString
            // output.
            var updateManifest = new
            {
                schemaVersion = 1, product = "CyreMex", channel = "development", customerReady = false,
                nativeVersion = windows.NativeVersion, buildId = windows.BuildId,
                downloads = new
                {
                    windows = new { url = "/api/ai-updates/download/windows", fileName = windows.FileName, sha256 = windows.Sha256, bytes = windows.Bytes, nativeVersion = windows.NativeVersion, buildId = windows.BuildId, unsignedDevelopment = true },
                    android = new { url = "/api/ai-updates/download/android", fileName = androidFile, sha256 = androidHash.ToUpperInvariant(), bytes = androidBytes, packageId = "com.caldevo.ai", versionName = windows.NativeVersion + "-development", versionCode = androidCode, certificateSha256 = AndroidCertificate }
                }
            };
            var manifestPath = Path.Combine(staged, "cyremex-update.json");
            UpdatePaths.RequireRealAncestors(manifestPath);
            // UTF8Encoding(false) writes the JSON without a byte order mark.
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(updateManifest), new UTF8Encoding(false), cancellationToken);
            // Last cancellation point: the renames below never observe the token, so a
            // cancellation cannot stop them halfway.
            cancellationToken.ThrowIfCancellationRequested();
            RequireOwned(staged);
            UpdatePaths.RequireRealAncestors(active);
            // The swap takes two renames, Releases to previous and then staged to Releases.
            // Between them no Releases folder exists, which is the state the inner catch repairs.
            if (Directory.Exists(active))
            {
                RequireOwned(active);
                Directory.Move(active, previous);
                movedOld = true;
            }
            try
            {
                UpdatePaths.RequireRealAncestors(active);
                Directory.Move(staged, active);
            }
            catch
            {
                // Restores the old folder only if it was moved aside and nothing has taken the
                // Releases name, checking its marker again first; this method never deletes the
                // previous folder.
                if (movedOld && !Directory.Exists(active))
                {
                    RequireOwned(previous);
                    UpdatePaths.RequireRealAncestors(active);
                    Directory.Move(previous, active);
                }
                throw;
            }
        }
        catch
        {
            // Deletes only the four names this method may have written, then removes the folder
            // non-recursively, so any other file makes the delete fail. Cleanup errors are
            // swallowed so the original exception is the one rethrown.
            try
            {
                RequireOwned(staged);
                foreach (var name in new[] { windows.FileName, androidFile, "cyremex-update.json", Marker })
                {
                    var path = Path.Combine(staged, name);
                    UpdatePaths.RequireRealAncestors(path);
                    if (File.Exists(path)) File.Delete(path);
                }
                UpdatePaths.RequireRealAncestors(staged);
                Directory.Delete(staged, false);
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Checks the source length against the expected size before copying, then hashes the written
    /// copy rather than the source, so the file left in staging is the one verified. The digest
    /// comparison ignores case because ToHexString yields uppercase.
    /// </summary>
    private static async Task CopyVerified(string source, string staged, string file, long bytes, string digest, CancellationToken cancellationToken)
    {
        var selected = Path.Combine(source, file);
        var output = Path.Combine(staged, file);
        UpdatePaths.RequireRealAncestors(selected);
        UpdatePaths.RequireRealAncestors(output);
        // Uses a 65,536-byte buffer with asynchronous I/O; FileShare.Read keeps writers out of the
        // source until the copy has been hashed.
        using (var stream = new FileStream(selected, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true))
        {
            if (stream.Length != bytes) throw new InvalidOperationException("A selected update file has the wrong size.");
            // The Progress instance has no handler, so copy progress reports are discarded.
            await NativeUpdateInstaller.CopyAsync(stream, output, bytes, new Progress<int>(), cancellationToken);
            using var verification = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(verification, cancellationToken)).Equals(digest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A selected update file failed its integrity check.");
        }
    }

    /// <summary>
    /// Throws unless the folder contains the marker with exactly MarkerText; the comparison is
    /// exact, so a trailing newline also fails.
    /// </summary>
    internal static void RequireOwned(string directory)
    {
        UpdatePaths.RequireRealAncestors(directory);
        var marker = Path.Combine(directory, Marker);
        UpdatePaths.RequireRealAncestors(marker);
        if (!File.Exists(marker) || File.ReadAllText(marker) != MarkerText)
            throw new InvalidOperationException("The update release folder ownership could not be verified. Its existing files were kept.");
    }
}

internal static class NativeUpdateBridge
{
    /// <summary>
    /// Runs only in the top-level frame at the app origin. It forwards Windows status messages as a
    /// "cyremex-update-status" event carrying just four fields. It defines a frozen, non-writable,
    /// non-configurable CyreMexUpdates object that maps three command strings to native messages
    /// and ignores any others.
    /// </summary>
    private const string BridgeScript = """
(() => {
  if(window.top !== window || location.origin !== 'http://127.0.0.1:3093') return;
  chrome.webview.addEventListener('message',event=>{const p=event.data;if(!p||p.type!=='cyremex-update-status'||p.platform!=='windows') return;const {state,currentVersion,availableVersion,platform}=p;window.dispatchEvent(new CustomEvent('cyremex-update-status',{detail:{state,currentVersion,availableVersion,platform}}));});
  Object.defineProperty(window,'CyreMexUpdates',{value:Object.freeze({postMessage(command){if(command === 'check-updates') chrome.webview.postMessage({type:'cyremex-check-updates'});else if(command === 'get-update-status') chrome.webview.postMessage({type:'cyremex-get-update-status'});else if(command === 'install-update') chrome.webview.postMessage({type:'cyremex-install-update'});}}),writable:false,configurable:false});
})();
""";
    /// <summary>
    /// Gates check and install requests. The window must be visible and in the foreground, the
    /// connection policy must trust the message, and source and current must parse as equal
    /// absolute URIs. The JSON must be at most 256 characters. A null json passes the length test
    /// but fails to parse, so it returns false.
    /// </summary>
    internal static bool Allowed(string source, string? current, bool healthy, bool authorizing, bool closed, bool visible, bool foreground, string? json)
    {
        if (!visible || !foreground || !NativeConnectionPolicy.TrustedMessage(source, current, healthy, authorizing, closed) ||
            !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) || !Uri.TryCreate(current, UriKind.Absolute, out var currentUri) ||
            sourceUri != currentUri || json?.Length > 256) return false;
        try
        {
            using var document = JsonDocument.Parse(json!);
            // A count of one rejects extra fields; if that one field is not "type", GetProperty
            // throws and the catch returns false.
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.EnumerateObject().Count() == 1 &&
                document.RootElement.GetProperty("type").GetString() is "cyremex-check-updates" or "cyremex-install-update";
        }
        catch { return false; }
    }
    /// <summary>
    /// A null candidate makes the conditional expression null, which is not true, so the result is
    /// false.
    /// </summary>
    internal static bool UpdateAvailable(NativeUpdatePackage? candidate, string currentVersion, string currentBuild) => candidate?.NewerThan(currentVersion, currentBuild) == true;
    /// <summary>
    /// A full installer is offered only when signed content is current, no content update is
    /// pending and the native package is newer.
    /// </summary>
    internal static bool NativeReviewAllowed(bool signedContentCurrent, ContentManifest? content, NativeUpdatePackage? native, string version, string build) =>
        signedContentCurrent && content == null && UpdateAvailable(native, version, build);

    internal static async Task<string> PrepareNativeApprovedAsync(
        bool signedContentCurrent,
        ContentManifest? content,
        NativeUpdatePackage? native,
        string version,
        string build,
        bool explicitlyApproved,
        Func<NativeUpdatePackage, CancellationToken, Task<string>> prepare,
        CancellationToken token)
    {
        // Both approval and the review conditions are checked again at call time, so a stale offer
        // cannot start a download.
        if (!explicitlyApproved || !NativeReviewAllowed(signedContentCurrent, content, native, version, build))
            throw new InvalidOperationException("Review and explicitly approve the full Windows installer before downloading it.");
        // The token is checked before and after prepare, so a path prepared during cancellation is
        // never returned.
        token.ThrowIfCancellationRequested();
        var path = await prepare(native!, token);
        token.ThrowIfCancellationRequested();
        return path;
    }
    /// <summary>
    /// Does not check where the message came from; any parse failure or missing "type" counts as no
    /// install request.
    /// </summary>
    internal static bool InstallRequested(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.GetProperty("type").GetString() == "cyremex-install-update";
        }
        catch { return false; }
    }
    /// <summary>
    /// Unlike Allowed, this requires no foreground window and compares source and current as plain
    /// ordinal strings.
    /// </summary>
    internal static bool StatusAllowed(string source, string? current, bool healthy, bool authorizing, bool closed, bool visible, string? json)
    {
        if (!visible || !NativeConnectionPolicy.TrustedMessage(source, current, healthy, authorizing, closed) || source != current || json?.Length > 256) return false;
        try
        {
            using var document = JsonDocument.Parse(json!);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.EnumerateObject().Count() == 1 &&
                document.RootElement.GetProperty("type").GetString() == "cyremex-get-update-status";
        }
        catch { return false; }
    }
    /// <summary>
    /// GetLeftPart(UriPartial.Authority) yields scheme, host and port without a trailing slash,
    /// matching the format of location.origin that the script compares.
    /// </summary>
    internal static string Script => BridgeScript.Replace("http://127.0.0.1:3093", AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal);
}

internal sealed class NativeUpdateForm : Form
{
    private readonly AppConfiguration configuration;
    private readonly NativeUpdateInstaller updater;
    private readonly ContentUpdateStore contentStore;
    /// <summary>
    /// One token source serves the whole dialog. A user close during work cancels it, OnFormClosed
    /// always cancels and disposes it, and the dialog cannot be reused afterward.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private ContentManifest? contentPackage;
    private NativeUpdatePackage? nativePackage;
    /// <summary>
    /// True only when the content check found nothing and the installation is not on the D drive;
    /// the native offer depends on it.
    /// </summary>
    private bool signedContentCurrent;
    private readonly Label status = new() { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(18), Font = new("Segoe UI", 11), Text = "Checking the development update package…" };
    private readonly Button install = new() { Text = "Install update", AutoSize = true, Enabled = false };
    private readonly Button refresh = new() { Text = "Check again", AutoSize = true };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Height = 16, Visible = false };
    /// <summary>
    /// working blocks a second check or prepare from starting; prepared stops progress updates and
    /// close-time cancellation once preparation has succeeded.
    /// </summary>
    private bool working;
    private bool prepared;
    /// <summary>
    /// Read by the caller after DialogResult.OK: either PreparedContent or the native pair is set,
    /// and Error clears all three.
    /// </summary>
    internal ContentPrepared? PreparedContent { get; private set; }
    internal NativeUpdatePackage? PreparedNativePackage { get; private set; }
    internal string? PreparedNativeInstaller { get; private set; }
    internal NativeUpdateForm(AppConfiguration appConfiguration, Func<bool> healthy, bool autoInstall = false, Func<Task>? beforeFirstCheck = null)
    {
        configuration = appConfiguration;
        updater = new(configuration, healthy);
        contentStore = new(configuration);
        Text = "CyreMex updates";
        Width = 610; Height = 395; MinimumSize = new(560, 360);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
        var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(12), FlowDirection = FlowDirection.LeftToRight };
        buttonPanel.Controls.Add(install); buttonPanel.Controls.Add(refresh);
        Controls.Add(status); Controls.Add(progress); Controls.Add(buttonPanel);
        // The Install button passes true as explicit approval; exceptions are caught inside
        // CheckAsync and PrepareAsync, so these async handlers do not throw.
        install.Click += async (_, _) => await PrepareAsync(true);
        refresh.Click += async (_, _) => await CheckAsync();
        Shown += async (_, _) =>
        {
            await CheckAsync(beforeFirstCheck);
            // Auto-install applies only to content updates, because PrepareAsync defaults to no
            // explicit approval and so never downloads the full installer here.
            if (autoInstall && !IsDisposed && contentPackage is not null && !cancellation.IsCancellationRequested) await PrepareAsync();
        };
    }
    /// <summary>
    /// Recomputed on each read; a runtime validation failure counts as not ready rather than
    /// surfacing an error.
    /// </summary>
    private bool NativeReviewReady
    {
        get
        {
            if (!signedContentCurrent || contentPackage is not null || nativePackage is null) return false;
            try { return NativeUpdateBridge.UpdateAvailable(nativePackage, AppConfiguration.NativeVersion, configuration.ValidateRuntime()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return false; }
        }
    }
    private void Busy(bool value)
    {
        working = value;
        refresh.Enabled = !value;
        install.Text = nativePackage is null ? "Install update" : "Download and install full update";
        // Install is enabled only when idle and a content update or a ready native review exists.
        install.Enabled = !value && (contentPackage is not null || NativeReviewReady);
    }
    private async Task CheckAsync(Func<Task>? beforeCheck = null)
    {
        if (working) return;
        // Offers are cleared before checking, so a failed check leaves nothing installable.
        Busy(true); contentPackage = null; nativePackage = null; signedContentCurrent = false;
        status.Text = "Checking for verified changes-only updates…";
        try
        {
            var token = cancellation.Token;
            if (beforeCheck is not null) await beforeCheck();
            // Runs on the thread pool, and the development host requirement is awaited before any
            // HTTP request.
            contentPackage = await Task.Run(async () =>
            {
                await DevelopmentUpdateHost.RequireAsync(token);
                using var http = NativeOnlineUpdates.Client();
                return await contentStore.CheckAsync(http, token, false);
            }, token);
            // The dialog may have closed or been cancelled during the await, so the result is not
            // shown.
            if (IsDisposed || token.IsCancellationRequested) return;
            if (contentPackage is { } content)
            {
                status.Text = $"Update {content.ReleaseVersion} is available.\n\nOnly changed application files will download. The app will check the files, reopen automatically and keep the previous version for recovery.\n\nYour saved kitchen stays in its existing profile. This is a development release.";
            }
            else if (configuration.IsDDriveInstallation)
            {
                status.Text = "No newer changes-only update is available. Your saved kitchen is ready to use.";
            }
            else
            {
                // Only reached when there is no content update and the installation is not on the
                // D drive.
                signedContentCurrent = true;
                var native = await updater.CheckAsync(cancellation.Token, false);
                if (NativeUpdateBridge.NativeReviewAllowed(signedContentCurrent, contentPackage, native, AppConfiguration.NativeVersion, configuration.ValidateRuntime()))
                {
                    nativePackage = native;
                    status.Text = $"A newer Windows application package is required: {native!.NativeVersion}, build {native.BuildId}.\n\nChanges-only updates cannot replace these native program files. This is a FULL unsigned development installer ({native.Bytes:N0} bytes), not a changes-only download.\n\nNothing has been downloaded. Choose ‘Download and install full update’ only if you approve this complete application replacement. Your saved kitchen stays in its existing profile.";
                }
                else
                {
                    // Separates a failed online installer check from a completed check that found
                    // nothing newer.
                    status.Text = native?.OnlineCheckFailed == true
                        ? "Your signed content is current. The Windows installer check is unavailable. Your current app and kitchen are kept."
                        : "No newer changes-only update is available. Your saved kitchen is ready to use.";
                }
            }
        }
        catch (Exception ex) { Error(ex); }
        finally { if (!IsDisposed) Busy(false); }
    }
    private async Task PrepareAsync(bool explicitNativeApproval = false)
    {
        // Without a content update, preparation proceeds only with explicit approval and a ready
        // native review.
        if (working || cancellation.IsCancellationRequested || (contentPackage is null && (!explicitNativeApproval || !NativeReviewReady))) return;
        Busy(true); progress.Value = 0; progress.Visible = true;
        status.Text = "Preparing and checking the update. Please wait…";
        try
        {
            var content = contentPackage;
            if (content is not null)
            {
                var token = cancellation.Token;
                var updates = new Progress<ContentProgress>(ShowContentProgress);
                status.Text = "Checking current files on this PC…";
                PreparedContent = await Task.Run(async () =>
                {
                    using var http = NativeOnlineUpdates.Client();
                    return await contentStore.PrepareAsync(content, http, updates, token);
                }, token);
                // Returns without closing as OK when the dialog was closed or cancelled during
                // preparation.
                if (IsDisposed || token.IsCancellationRequested) return;
            }
            else
            {
                var native = nativePackage!;
                status.Text = "Downloading the explicitly approved full Windows installer. Your current app and kitchen are kept until verification finishes…";
                // Progress values are clamped to 0–100 because ProgressBar throws on values
                // outside its range.
                PreparedNativeInstaller = await NativeUpdateBridge.PrepareNativeApprovedAsync(
                    signedContentCurrent,
                    contentPackage,
                    native,
                    AppConfiguration.NativeVersion,
                    configuration.ValidateRuntime(),
                    explicitNativeApproval,
                    (package, token) => updater.PrepareAsync(package, null, new Progress<int>(value =>
                    {
                        if (!IsDisposed) progress.Value = Math.Clamp(value, 0, 100);
                    }), token),
                    cancellation.Token);
                PreparedNativePackage = native;
            }
            // Set before Close, so OnFormClosing does not cancel the token while working is still
            // true.
            prepared = true;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { Error(ex); progress.Visible = false; Busy(false); }
    }
    private void ShowContentProgress(ContentProgress value)
    {
        // Ignores reports that arrive after the dialog closed, the work ended or preparation
        // succeeded.
        if (IsDisposed || !working || prepared) return;
        progress.Value = value.Percent;
        // N0 adds group separators without decimals, for example 1200 of 3400 becomes "1,200 of
        // 3,400 files" under an English culture.
        var files = $"{value.FilesCompleted:N0} of {value.FilesTotal:N0} files";
        status.Text = value.Phase switch
        {
            ContentProgressPhase.CheckCurrentFiles => "Checking current files on this PC…\n\n" + files + " checked.",
            ContentProgressPhase.CopyUnchangedFiles => "Copying and checking unchanged files on this PC…\n\n" + files + " copied. The download starts after this step.",
            ContentProgressPhase.DownloadChangedFiles => $"Downloading changed files…\n\n{files} downloaded. {value.BytesRemaining:N0} bytes remaining.",
            _ => "Checking the updated app before restarting…\n\n" + files + " checked."
        };
    }
    private void Error(Exception error)
    {
        if (IsDisposed) return;
        // Clears every offer and prepared result; the Busy(false) call that follows then disables
        // Install.
        contentPackage = null; nativePackage = null; signedContentCurrent = false;
        PreparedContent = null; PreparedNativePackage = null; PreparedNativeInstaller = null;
        status.Text = ErrorText(error, cancellation.IsCancellationRequested);
    }
    /// <summary>
    /// Order matters: a cancellation counts as user-made only when the form's token was cancelled,
    /// and any other OperationCanceledException is reported as a timeout. InvalidOperationException
    /// and HttpRequestException messages are shown as written; anything else gets a generic
    /// message.
    /// </summary>
    internal static string ErrorText(Exception error, bool userCancelled) =>
        error is OperationCanceledException && userCancelled ? "Update cancelled. Your installed app and kitchen are kept." :
        error is TimeoutException ? error.Message :
        error is OperationCanceledException ? "Checking for updates timed out. Check your connection and choose Check again. Your installed app and kitchen are kept." :
        error is InvalidOperationException or HttpRequestException ? error.Message : "The update could not be prepared. Your installed app and kitchen are kept. Check the package and try again.";
    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        // Only a user close during unfinished work cancels; other close reasons leave the token
        // for OnFormClosed.
        if (working && !prepared && args.CloseReason == CloseReason.UserClosing) cancellation.Cancel();
        base.OnFormClosing(args);
    }
    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        // Cancelling before disposing stops any task still holding the token before the source
        // goes away.
        cancellation.Cancel();
        cancellation.Dispose();
        base.OnFormClosed(args);
    }
}
