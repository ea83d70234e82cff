/*
 * Finds, fetches and checks a development installer, then hands installation to a detached
 * PowerShell helper. A caller first obtains a package from CheckAsync (online, or from the app's
 * local endpoint) or from ReadFolderAsync (a chosen folder). It then passes that package to
 * PrepareAsync, which copies or downloads the installer into a fresh attempt folder, verifies it
 * and returns its path. Last, StartHandoff takes that path and writes a helper script, a
 * progress-window script and handoff.json into the same attempt folder, then launches the helper.
 * The helper waits for this process to exit, installs silently, reopens the app and waits for it
 * to confirm it is ready.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CyreMex.Windows;

/// <summary>
/// Holds only the configuration and a health probe; each operation builds its own HttpClient and
/// keeps no state between calls.
/// </summary>
internal sealed class NativeUpdateInstaller
{
    private readonly AppConfiguration configuration;
    /// <summary>
    /// Health probe supplied by the caller; it is polled before and after network work, so a change
    /// during a check or download turns into an exception rather than a stale result.
    /// </summary>
    private readonly Func<bool> healthy;

    public NativeUpdateInstaller(AppConfiguration configuration, Func<bool> healthy)
    {
        this.configuration = configuration;
        this.healthy = healthy;
    }

    /// <summary>
    /// Both health checks bracket the network call: the first refuses to start, the second discards
    /// a result obtained while the service changed. The quiet flag is passed straight through to
    /// NativeOnlineUpdates.CheckAsync.
    /// </summary>
    internal async Task<NativeUpdatePackage?> CheckAsync(CancellationToken cancellationToken, bool quiet = false)
    {
        if (!healthy()) throw new InvalidOperationException("The app must be running before checking its update package.");
        using HttpClient client = NativeOnlineUpdates.Client();
        // CheckLocalAsync is handed over as a delegate; whether and when it runs is decided inside
        // NativeOnlineUpdates.CheckAsync.
        NativeUpdatePackage? package = await NativeOnlineUpdates.CheckAsync(client, CheckLocalAsync, cancellationToken, quiet);
        if (!healthy()) throw new InvalidOperationException("The app's update service changed. Please try again.");
        return package;
    }

    /// <summary>
    /// Asks the app's own origin for a manifest, using the no-redirect, no-proxy client built by
    /// Client.
    /// </summary>
    private async Task<NativeUpdatePackage?> CheckLocalAsync(CancellationToken cancellationToken)
    {
        using HttpClient client = Client();
        using HttpResponseMessage response = await client.GetAsync(
            new Uri(AppConfiguration.AppOrigin, "api/ai-updates/manifest"), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 means the local endpoint has no package, which is reported as null rather than as
        // an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (response.StatusCode != HttpStatusCode.OK)
            throw new InvalidOperationException("The update check could not finish. Your kitchen is kept. Please try again.");
        // The manifest body is capped at 64 KiB before it is decoded as UTF-8 and parsed.
        byte[] bytes = await ReadLimitedAsync(response, 64 * 1024, cancellationToken);
        return NativeUpdatePackage.Parse(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// Returns the parsed package together with the full folder path, which PrepareAsync later uses
    /// to find the installer beside the metadata.
    /// </summary>
    internal async Task<(NativeUpdatePackage Package, string SourceFolder)> ReadFolderAsync(string directory, CancellationToken cancellationToken)
    {
        string folder = Path.GetFullPath(directory);
        // The folder and then the metadata file each pass UpdatePaths.RequireRealAncestors before
        // the file is opened.
        UpdatePaths.RequireRealAncestors(folder);
        string metadata = Path.Combine(folder, "cyremex-update.json");
        UpdatePaths.RequireRealAncestors(metadata);
        using FileStream stream = new(metadata, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked from the stream length before anything is read, so an oversized file
        // is refused without being loaded.
        if (stream.Length > 65536) throw new InvalidOperationException("The update information is too large.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        NativeUpdatePackage package = NativeUpdatePackage.Parse(await reader.ReadToEndAsync(cancellationToken));
        // The installer named by the metadata must already pass the package's own verification in
        // that folder, before anything is published.
        await package.VerifyAsync(Path.Combine(folder, package.FileName), cancellationToken);
        // Publishing runs only after a successful parse and verify, so a folder that fails either
        // step is never published.
        await NativeSelectedRelease.PublishAsync(configuration, folder, package, cancellationToken);
        return (package, folder);
    }

    /// <summary>
    /// RequireNewer runs both before and after the transfer, so the package is still checked
    /// against the configuration if that changed while the download ran.
    /// </summary>
    internal async Task<string> PrepareAsync(NativeUpdatePackage package, string? sourceFolder, IProgress<int> progress, CancellationToken cancellationToken)
    {
        package.RequireNewer(configuration);
        // Each preparation gets a new attempt folder from UpdatePaths; the installer is written
        // there under the package's file name.
        string attempt = UpdatePaths.CreateAttempt(configuration);
        string path = Path.Combine(attempt, package.FileName);
        try
        {
            // A non-null sourceFolder means the package came from ReadFolderAsync; the installer
            // is copied from that folder and the network is not used.
            if (sourceFolder is not null)
            {
                string source = Path.Combine(sourceFolder, package.FileName);
                UpdatePaths.RequireRealAncestors(source);
                using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 64, true);
                // CopyAsync enforces the exact declared byte count during the copy, not only
                // afterwards.
                await CopyAsync(input, path, package.Bytes, progress, cancellationToken);
            }
            else
            {
                if (!healthy()) throw new InvalidOperationException("The app's update service is unavailable.");
                using HttpClient client = package.Online ? NativeOnlineUpdates.Client() : Client();
                Uri downloadUri = package.Online
                    ? NativeOnlineUpdates.Download(package)
                    : new Uri(AppConfiguration.AppOrigin, "api/ai-updates/download/windows");
                using HttpResponseMessage response = await client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // The && binds tighter than ||, so this refuses a non-200 status, or a
                // Content-Length that is present and differs from package.Bytes. A missing length
                // header passes here and is caught by CopyAsync's byte count.
                if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is long length && length != package.Bytes)
                    throw new InvalidOperationException("The development update package changed. Check for updates again.");
                using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await CopyAsync(input, path, package.Bytes, progress, cancellationToken);
                if (!healthy()) throw new InvalidOperationException("The app's update service changed while downloading.");
            }
            // Hash and identity verification runs on the finished file on disk, after the stream
            // is flushed and closed.
            await package.VerifyAsync(path, cancellationToken);
            package.RequireNewer(configuration);
            return path;
        }
        catch
        {
            // On any failure the partial installer is deleted on a best-effort basis. Only IO,
            // access and InvalidOperation errors from that cleanup are swallowed, so the original
            // exception is the one rethrown.
            try
            {
                UpdatePaths.RequireRealAncestors(path);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            throw;
        }
    }

    /// <summary>
    /// Shared by the local check and local download: redirects and the system proxy are both
    /// disabled, so every request goes only to the exact address given.
    /// </summary>
    internal static HttpClient Client()
    {
        HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
        // The long timeout covers whole installer downloads, since the same client shape is used
        // for those.
        client.Timeout = TimeSpan.FromMinutes(30);
        return client;
    }

    /// <summary>
    /// Reads a response body into memory but never past maximum bytes, checking both the declared
    /// length and the bytes actually received.
    /// </summary>
    internal static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int maximum, CancellationToken cancellationToken)
    {
        // When Content-Length is absent, the lifted comparison with null is false, so only the
        // loop below enforces the limit.
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidOperationException("The update information is too large.");
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // With maximum 65536 and 8192-byte reads, eight full reads reach exactly 65536 and are
            // accepted; one more byte of any read throws.
            if (output.Length + read > maximum) throw new InvalidOperationException("The update information is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Streams source into a new file and reports whole-percent progress. The file must end at
    /// exactly bytes long.
    /// </summary>
    internal static async Task CopyAsync(Stream source, string destination, long bytes, IProgress<int> progress, CancellationToken cancellationToken)
    {
        // CreateNew makes the copy fail if a file already exists at destination, so an existing
        // file is never overwritten or appended to.
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 64, true);
        byte[] buffer = new byte[1024 * 64];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            received += read;
            // Two ceilings apply: the declared size, and a fixed upper bound that holds even if
            // the declared size is larger.
            if (received > bytes || received > NativeUpdatePackage.MaximumBytes)
                throw new InvalidOperationException("The update file exceeds its verified size.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Percent is received * 100 / bytes in long arithmetic: 32768 of 131072 bytes reports
            // 25. A zero declared size never reaches this line, because any byte read already
            // exceeds it and throws above.
            progress.Report((int)(received * 100 / bytes));
        }
        // A stream that ends early is refused here, so a truncated download never reaches
        // verification.
        if (received != bytes) throw new InvalidOperationException("The update file is incomplete. Please try again.");
        await output.FlushAsync(cancellationToken);
        // Flush(true) also flushes the operating system's buffers to disk before the file is
        // hashed or handed to the helper.
        output.Flush(true);
    }

    /// <summary>
    /// Requires the app to be running from the per-user install and profile folders under
    /// LocalApplicationData, writes three files into the installer's attempt folder, and starts the
    /// helper. This process then has to exit: the helper waits up to 90 seconds for it before
    /// installing.
    /// </summary>
    internal void StartHandoff(NativeUpdatePackage package, string installer)
    {
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyreMex");
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreMex");
        // Trailing separators are trimmed and the comparison ignores case, so a configured path of
        // "...\Programs\CyreMex\" still matches.
        if (!Path.GetFullPath(configuration.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(installed, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFullPath(configuration.ProfileDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(profile, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Install this development edition before using its automatic updater.");
        string marker = Path.Combine(installed, ".cyremex-install");
        UpdatePaths.RequireRealAncestors(marker);
        // The install marker must exist and its text must start with the setup prefix; otherwise
        // the install folder is not treated as this app's installation.
        if (!File.Exists(marker) || !File.ReadAllText(marker).StartsWith("CyreMex Windows Setup - ", StringComparison.Ordinal))
            throw new InvalidOperationException("The AI installation ownership check failed.");
        UpdatePaths.RequireRealAncestors(installer);
        // The attempt folder is taken from the installer's own location, which is why
        // PrepareAsync's return value must be passed in unchanged.
        string attempt = Path.GetDirectoryName(installer)!;
        string helper = Path.Combine(attempt, "install-and-reopen.ps1");
        string metadata = Path.Combine(attempt, "handoff.json");
        using Process current = Process.GetCurrentProcess();
        // Ownership of the attempt folder is checked again before each of the three file writes,
        // not just once.
        UpdatePaths.RequireOwnedAttempt(configuration, attempt);
        UpdatePaths.RequireRealAncestors(helper);
        // The helper script re-validates everything itself: the attempt folder's location, name
        // and marker file, handoff field formats, the install directory and the install marker. It
        // then waits for the old process and refuses a version that is older, or equal with a
        // build stamp that is not later. It hashes the installer while holding it open, checks its
        // version resources and runs it silently. Finally it confirms the installed files match,
        // reopens the app with --complete-update and polls reopen-ready.json for up to 60 seconds.
        // On any failure it writes a failed result, shows a message box only when no progress
        // window is running, and exits with 20.
        File.WriteAllText(helper, """
param([Parameter(Mandatory=$true)][string]$Metadata)
$ErrorActionPreference='Stop'
$attempt=[IO.Path]::GetDirectoryName([IO.Path]::GetFullPath($Metadata))
function RequireReal([string]$candidate) {
  $current=[IO.Path]::GetFullPath($candidate)
  while($current) {
    if(Test-Path -LiteralPath $current) { if(((Get-Item -LiteralPath $current -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){throw 'Redirected update folder refused'} }
    $next=[IO.Directory]::GetParent($current);if($null -eq $next){break};$current=$next.FullName
  }
}
$progress=$null;$helperStartedTicks=[Diagnostics.Process]::GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString()
function ProgressState([string]$state) {
  try {
    $progressFile=Join-Path $attempt 'update-progress.json';RequireReal $progressFile
    $notice=@{state=$state;product='CyreMex';nativeVersion=$data.nativeVersion;buildId=$data.buildId;helperProcessId=$PID;helperStartedTicks=$helperStartedTicks;observedUtc=[DateTime]::UtcNow.ToString('o')}|ConvertTo-Json -Compress
    [IO.File]::WriteAllText($progressFile,$notice,[Text.UTF8Encoding]::new($false))
  }catch { } # UI feedback never changes verified install/reopen decisions.
}
function StartProgress {
  try {
    $progressScript=Join-Path $attempt 'update-progress.ps1';RequireReal $progressScript
    if(-not(Test-Path -LiteralPath $progressScript -PathType Leaf)){return}
    $powershell=Join-Path $PSHOME 'powershell.exe'
    $arguments='-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "'+$progressScript+'" -Metadata "'+$Metadata+'" -HelperId '+$PID+' -HelperStartedTicks '+$helperStartedTicks
    $progressStart=[Diagnostics.ProcessStartInfo]::new($powershell)
    $progressStart.UseShellExecute=$false;$progressStart.CreateNoWindow=$true;$progressStart.WorkingDirectory=$attempt;$progressStart.Arguments=$arguments
    $script:progress=[Diagnostics.Process]::Start($progressStart)
  }catch { } # Installation still uses the existing error dialog if UI cannot start.
}
function WriteResult([string]$result) {
  $expectedAttempts=Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'CyreMex\Updates\Attempts'
  if(([IO.Directory]::GetParent($attempt).FullName -ine $expectedAttempts) -or ([IO.Path]::GetFileName($attempt) -notmatch '^[a-f0-9]{32}$')){return}
  RequireReal $attempt
  $owned=Join-Path $attempt '.cyremex-update-attempt';RequireReal $owned
  if(-not(Test-Path -LiteralPath $owned -PathType Leaf) -or (Get-Content -LiteralPath $owned -Raw) -cne 'CyreMex update attempt v1'){return}
  $resultPath=Join-Path $attempt 'result.json';RequireReal $resultPath
  [IO.File]::WriteAllText($resultPath,$result,[Text.UTF8Encoding]::new($true))
}
try {
  RequireReal $Metadata
  $data=Get-Content -LiteralPath $Metadata -Raw | ConvertFrom-Json
  $expectedAttempts=Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'CyreMex\Updates\Attempts'
  if(([IO.Directory]::GetParent($attempt).FullName -ine $expectedAttempts) -or ([IO.Path]::GetFileName($attempt) -notmatch '^[a-f0-9]{32}$')){throw 'Unknown update attempt'}
  if($data.product -cne 'CyreMex' -or $data.sha256 -notmatch '^[A-F0-9]{64}$' -or $data.installerFile -notmatch '^CyreMex-[A-Za-z0-9._-]{1,180}\.exe$' -or $data.nativeVersion -notmatch '^\d{1,5}\.\d{1,5}\.\d{1,5}$' -or $data.buildId -notmatch '^0\.2\.0-ai-preview-\d{14}-[a-f0-9]{8}$'){throw 'Invalid AI update attempt'}
  $installed=Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs\CyreMex'
  if([IO.Path]::GetFullPath($data.installDirectory).TrimEnd('\') -ine $installed){throw 'Unknown AI installation'}
  RequireReal $installed
  $marker=Join-Path $installed '.cyremex-install'
  if(-not(Test-Path -LiteralPath $marker -PathType Leaf) -or (Get-Content -LiteralPath $marker -Raw) -notmatch '^CyreMex Windows Setup - '){throw 'AI installation ownership missing'}
  ProgressState 'installing';StartProgress
  $old=Get-Process -Id ([int]$data.parentProcessId) -ErrorAction SilentlyContinue
  if($null -ne $old -and $old.StartTime.ToUniversalTime().Ticks.ToString() -ceq [string]$data.parentStartedTicks){if(-not $old.WaitForExit(90000)){throw 'CyreMex did not close; installation was stopped'}}
  $oldApp=Join-Path $installed 'CyreMex.exe';RequireReal $oldApp
  $oldInfo=[Diagnostics.FileVersionInfo]::GetVersionInfo($oldApp)
  if($oldInfo.ProductName -cne 'CyreMex'){throw 'Installed product changed'}
  $oldVersion=[Version](([Version]$oldInfo.FileVersion).ToString(3))
  $availableVersion=[Version]$data.nativeVersion
  $oldBuildFile=Join-Path $installed 'runtime\.next\BUILD_ID';RequireReal $oldBuildFile
  $oldBuild=(Get-Content -LiteralPath $oldBuildFile -Raw).Trim()
  $oldStamp=[regex]::Match($oldBuild,'^0\.2\.0-ai-preview-(\d{14})-[a-f0-9]{8}$')
  $newStamp=[regex]::Match([string]$data.buildId,'^0\.2\.0-ai-preview-(\d{14})-[a-f0-9]{8}$')
  if($availableVersion -lt $oldVersion -or ($availableVersion -eq $oldVersion -and (-not $oldStamp.Success -or [string]::CompareOrdinal($newStamp.Groups[1].Value,$oldStamp.Groups[1].Value) -le 0))){throw 'Older or already-installed update refused'}
  $setup=Join-Path $attempt $data.installerFile
  RequireReal $setup
  $held=[IO.File]::Open($setup,[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read)
  try {
    $hasher=[Security.Cryptography.SHA256]::Create()
    try {$actual=([BitConverter]::ToString($hasher.ComputeHash($held))).Replace('-','')}finally{$hasher.Dispose()}
    if($held.Length -ne [long]$data.bytes -or $actual -cne $data.sha256){throw 'AI update integrity changed'}
    $info=[Diagnostics.FileVersionInfo]::GetVersionInfo($setup)
    if($info.ProductName -cne 'CyreMex' -or $info.FileDescription -cne 'CyreMex Windows Setup' -or $info.FileVersion -cne $data.nativeVersion -or $info.ProductVersion -cne $data.nativeVersion -or [string](Get-AuthenticodeSignature -LiteralPath $setup).Status -cne 'NotSigned'){throw 'AI update identity/signing check failed'}
    Add-Type -TypeDefinition @'
using System;using System.Runtime.InteropServices;
public static class AiUpdateVersion {
  [DllImport("version.dll",CharSet=CharSet.Unicode)] static extern uint GetFileVersionInfoSize(string f,out uint h);
  [DllImport("version.dll",CharSet=CharSet.Unicode)] static extern bool GetFileVersionInfo(string f,uint h,uint n,byte[] b);
  [DllImport("version.dll",CharSet=CharSet.Unicode)] static extern bool VerQueryValue(byte[] b,string q,out IntPtr p,out uint n);
  public static string Read(string f,string k){uint h,n=GetFileVersionInfoSize(f,out h);if(n==0||n>1048576)return "";byte[]b=new byte[n];GCHandle held=GCHandle.Alloc(b,GCHandleType.Pinned);try{IntPtr p;uint len;if(!GetFileVersionInfo(f,0,n,b)||!VerQueryValue(b,"\\VarFileInfo\\Translation",out p,out len)||len>4096||len%4!=0)return "";for(int i=0;i<len;i+=4){string t=((ushort)Marshal.ReadInt16(p,i)).ToString("x4")+((ushort)Marshal.ReadInt16(p,i+2)).ToString("x4");IntPtr s;uint l;if(VerQueryValue(b,"\\StringFileInfo\\"+t+"\\"+k,out s,out l)&&l>0&&l<4096)return Marshal.PtrToStringUni(s,(int)l-1);}return "";}finally{held.Free();}}
}
'@
    if([AiUpdateVersion]::Read($setup,'BuildId') -cne $data.buildId -or [AiUpdateVersion]::Read($setup,'ReleaseChannel') -cne 'development'){throw 'AI update build/channel check failed'}
    if([AiUpdateVersion]::Read($setup,'IsolatedTestOnly') -ceq '1'){throw 'Test-only Setup refused'}
    $setupProcess=Start-Process -FilePath $setup -ArgumentList '/S' -WindowStyle Hidden -Wait -PassThru
    if($setupProcess.ExitCode -ne 0){throw 'AI Setup did not finish successfully'}
  } finally {$held.Dispose()}
  RequireReal $installed
  $app=Join-Path $installed 'CyreMex.exe'
  $webBuild=Join-Path $installed 'runtime\.next\BUILD_ID'
  RequireReal $app;RequireReal $webBuild
  $appInfo=[Diagnostics.FileVersionInfo]::GetVersionInfo($app)
  if($appInfo.ProductName -cne 'CyreMex' -or $appInfo.FileVersion -cne ($data.nativeVersion+'.0') -or (Get-Content -LiteralPath $webBuild -Raw).Trim() -cne $data.buildId){throw 'Installed AI update did not match'}
  ProgressState 'opening'
  $opened=Start-Process -FilePath $app -WorkingDirectory $installed -WindowStyle Normal -ArgumentList ('--complete-update "'+$Metadata+'"') -PassThru
  $ready=Join-Path $attempt 'reopen-ready.json';$deadline=[DateTime]::UtcNow.AddSeconds(60);$confirmed=$false
  while([DateTime]::UtcNow -lt $deadline){
    RequireReal $ready
    if(Test-Path -LiteralPath $ready -PathType Leaf){
      if((Get-Item -LiteralPath $ready).Length -gt 4096){throw 'Updated app readiness exceeded its limit'}
      $ack=Get-Content -LiteralPath $ready -Raw|ConvertFrom-Json
      if($ack.passed -eq $true -and $ack.processId -eq $opened.Id -and $ack.startedTicks -ceq $opened.StartTime.ToUniversalTime().Ticks.ToString() -and $ack.nativeVersion -ceq $data.nativeVersion -and $ack.buildId -ceq $data.buildId -and $ack.visible -eq $true -and $ack.onScreen -eq $true -and $ack.kitchenReady -eq $true){$confirmed=$true;break}
      throw 'Updated app readiness did not match'
    }
    $opened.Refresh();if($opened.HasExited){throw 'Updated app stopped before its kitchen was ready'}
    Start-Sleep -Milliseconds 150
  }
  if(-not $confirmed){throw 'Updated app did not open its kitchen in time'}
  ProgressState 'ready'
  WriteResult '{"passed":true,"state":"installed"}'
} catch {
  ProgressState 'failed'
  try { WriteResult '{"passed":false,"state":"stopped-safely"}' } catch { }
  Add-Type -AssemblyName System.Windows.Forms
  if($null -eq $progress -or $progress.HasExited){
  [Windows.Forms.MessageBox]::Show('CyreMex could not finish this update. Your saved kitchen is kept. Open CyreMex again and check for updates.','CyreMex update') | Out-Null
  }
  exit 20
}
""", new UTF8Encoding(true));
        // The progress script must be written before the helper starts, because the helper's
        // StartProgress silently skips the window when this file is missing.
        string progressScript = Path.Combine(attempt, "update-progress.ps1");
        UpdatePaths.RequireOwnedAttempt(configuration, attempt);
        UpdatePaths.RequireRealAncestors(progressScript);
        // The progress window refuses to run unless the metadata is handoff.json inside an owned
        // attempt folder, and unless the helper process still matches its ID, start ticks and
        // powershell name. It polls update-progress.json every 200 ms for up to 35 minutes. A
        // 'ready' state closes the window; 'failed', an unknown state or a mismatched record shows
        // the stopped-safely message with a Close button. The window cannot be closed until one of
        // these ends is reached, and any setup error exits with 90.
        File.WriteAllText(progressScript, """
param([Parameter(Mandatory=$true)][string]$Metadata,[Parameter(Mandatory=$true)][int]$HelperId,[Parameter(Mandatory=$true)][string]$HelperStartedTicks)
$ErrorActionPreference='Stop'
function RequireReal([string]$candidate) {
  $current=[IO.Path]::GetFullPath($candidate)
  while($current) {
    if(Test-Path -LiteralPath $current){if(((Get-Item -LiteralPath $current -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){throw 'Redirected progress folder refused'}}
    $next=[IO.Directory]::GetParent($current);if($null -eq $next){break};$current=$next.FullName
  }
}
try {
  $file=[IO.Path]::GetFullPath($Metadata);RequireReal $file
  $attempt=[IO.Path]::GetDirectoryName($file)
  $expectedAttempts=Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'CyreMex\Updates\Attempts'
  if([IO.Path]::GetFileName($file) -cne 'handoff.json' -or [IO.Directory]::GetParent($attempt).FullName -ine $expectedAttempts -or [IO.Path]::GetFileName($attempt) -cnotmatch '^[a-f0-9]{32}$'){throw 'Unknown progress attempt'}
  $marker=Join-Path $attempt '.cyremex-update-attempt';RequireReal $marker
  if(-not(Test-Path -LiteralPath $marker -PathType Leaf) -or (Get-Content -LiteralPath $marker -Raw) -cne 'CyreMex update attempt v1'){throw 'Unowned progress attempt'}
  if((Get-Item -LiteralPath $file).Length -gt 4096){throw 'Oversized progress request'}
  $record=Get-Content -LiteralPath $file -Raw|ConvertFrom-Json
  if($record.product -cne 'CyreMex' -or $record.nativeVersion -cnotmatch '^\d{1,5}\.\d{1,5}\.\d{1,5}$' -or $record.buildId -cnotmatch '^0\.2\.0-ai-preview-\d{14}-[a-f0-9]{8}$'){throw 'Unknown progress product'}
  $owner=Get-Process -Id $HelperId -ErrorAction Stop
  if($owner.StartTime.ToUniversalTime().Ticks.ToString() -cne $HelperStartedTicks -or $owner.ProcessName -ine 'powershell'){throw 'Progress helper identity changed'}
  $stageFile=Join-Path $attempt 'update-progress.json';RequireReal $stageFile
  Add-Type -AssemblyName System.Windows.Forms;Add-Type -AssemblyName System.Drawing
  [Windows.Forms.Application]::EnableVisualStyles()
  $form=[Windows.Forms.Form]::new();$form.Text='CyreMex update';$form.ClientSize=[Drawing.Size]::new(420,160);$form.FormBorderStyle='FixedDialog';$form.MaximizeBox=$false;$form.MinimizeBox=$false;$form.ControlBox=$false;$form.StartPosition='CenterScreen'
  $status=[Windows.Forms.Label]::new();$status.Text='Updating CyreMex…';$status.Location=[Drawing.Point]::new(20,20);$status.Size=[Drawing.Size]::new(380,32);$status.Font=[Drawing.Font]::new('Segoe UI',12,[Drawing.FontStyle]::Bold);$form.Controls.Add($status)
  $detail=[Windows.Forms.Label]::new();$detail.Text='Your kitchen is kept. The app will reopen automatically.';$detail.Location=[Drawing.Point]::new(20,58);$detail.Size=[Drawing.Size]::new(380,40);$detail.Font=[Drawing.Font]::new('Segoe UI',10);$form.Controls.Add($detail)
  $bar=[Windows.Forms.ProgressBar]::new();$bar.Style='Marquee';$bar.MarqueeAnimationSpeed=30;$bar.Location=[Drawing.Point]::new(20,116);$bar.Size=[Drawing.Size]::new(380,14);$form.Controls.Add($bar)
  $close=[Windows.Forms.Button]::new();$close.Text='Close';$close.Location=[Drawing.Point]::new(310,110);$close.Size=[Drawing.Size]::new(90,30);$close.Visible=$false;$close.Add_Click({$form.Close()});$form.Controls.Add($close)
  $timer=[Windows.Forms.Timer]::new();$timer.Interval=200;$deadline=[DateTime]::UtcNow.AddMinutes(35);$script:terminal=$false
  function Failed {
    $script:terminal=$true;$status.Text='The update stopped safely.';$detail.Text='Your kitchen is kept. Open CyreMex again.';$bar.Visible=$false;$close.Visible=$true;$form.ControlBox=$true;$timer.Stop()
  }
  $timer.Add_Tick({
    try {
      if([DateTime]::UtcNow -ge $deadline){Failed;return}
      RequireReal $stageFile
      if(Test-Path -LiteralPath $stageFile -PathType Leaf){
        if((Get-Item -LiteralPath $stageFile).Length -gt 4096){Failed;return}
        $stage=Get-Content -LiteralPath $stageFile -Raw|ConvertFrom-Json
        if($stage.helperProcessId -ne $HelperId -or $stage.helperStartedTicks -cne $HelperStartedTicks -or $stage.product -cne 'CyreMex' -or $stage.nativeVersion -cne $record.nativeVersion -or $stage.buildId -cne $record.buildId){Failed;return}
        switch -CaseSensitive ($stage.state){
          'installing' {$status.Text='Updating CyreMex…'}
          'opening' {$status.Text='Opening CyreMex…'}
          'ready' {$script:terminal=$true;$form.Close();return}
          'failed' {Failed;return}
          default {Failed;return}
        }
      }
      $owner=Get-Process -Id $HelperId -ErrorAction SilentlyContinue
      if($null -eq $owner -or $owner.StartTime.ToUniversalTime().Ticks.ToString() -cne $HelperStartedTicks){Failed}
    } catch [System.ArgumentException] {Failed} catch [System.UnauthorizedAccessException] {Failed} catch { }
    finally {
      if(-not $script:terminal){$owner=Get-Process -Id $HelperId -ErrorAction SilentlyContinue;if($null -eq $owner -or $owner.StartTime.ToUniversalTime().Ticks.ToString() -cne $HelperStartedTicks){Failed}}
    }
  })
  $form.Add_FormClosing({param($closeSender,$closeArgs);if(-not $script:terminal){$closeArgs.Cancel=$true}})
  $form.Add_FormClosed({$timer.Stop();$timer.Dispose()});$timer.Start();[Windows.Forms.Application]::Run($form);$form.Dispose()
} catch {exit 90}
""", new UTF8Encoding(true));
        // handoff.json is written last, so the helper is started only after both scripts and the
        // record it validates already exist.
        UpdatePaths.RequireOwnedAttempt(configuration, attempt);
        UpdatePaths.RequireRealAncestors(metadata);
        // The start ticks are formatted with the invariant culture, because the helper compares
        // them as exact strings against its own reading of the process start time.
        File.WriteAllText(metadata, JsonSerializer.Serialize(new
        {
            product = "CyreMex",
            parentProcessId = current.Id,
            parentStartedTicks = current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            installerFile = Path.GetFileName(installer),
            sha256 = package.Sha256,
            bytes = package.Bytes,
            nativeVersion = package.NativeVersion,
            buildId = package.BuildId,
            installDirectory = configuration.BaseDirectory
        }), new UTF8Encoding(true));
        // No shell and no window: the helper runs hidden with the attempt folder as its working
        // directory, and it shows its own progress form and error dialog.
        ProcessStartInfo start = new(UpdateSignature.PowerShell) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = attempt };
        // Keys selected by LocalSecurity.IsPrivateOrOverride are removed from the child's
        // environment. ToArray takes a snapshot first, so the dictionary is not changed while it
        // is being enumerated.
        foreach (string key in start.Environment.Keys.Where(LocalSecurity.IsPrivateOrOverride).ToArray()) start.Environment.Remove(key);
        // PSModulePath is replaced with the Modules folder next to the chosen powershell.exe, so
        // module auto-loading in the helper looks only there.
        start.Environment["PSModulePath"] = Path.Combine(Path.GetDirectoryName(UpdateSignature.PowerShell)!, "Modules");
        // ArgumentList quotes each element separately, so attempt paths containing spaces reach
        // the script intact. Disposing the Process object afterwards only releases its handle; the
        // helper keeps running on its own.
        foreach (string argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", helper, "-Metadata", metadata }) start.ArgumentList.Add(argument);
        using Process helperStart = Process.Start(start) ?? throw new InvalidOperationException("Windows could not start the update helper. Nothing was installed.");
    }
}
