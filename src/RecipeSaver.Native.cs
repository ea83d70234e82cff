/*
 * Connects the browser extension's native messages to the running desktop app and keeps imports
 * from repeating. The host process reads one length-prefixed JSON message from standard input. It
 * answers capability probes itself, validates import requests, and relays them over a named pipe
 * to the app, launching the app when no pipe server answers. The app side runs a one-at-a-time
 * pipe server that checks the connecting process before parsing anything. A journal file pairs
 * each request id with a payload hash, so a repeated request finds the earlier receipt or its
 * pending state, and both sides share one framing, one set of size limits and one receipt check.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

/// <summary>Message protocol for the Recipe Saver browser extension.</summary>
internal static class RecipeSaverProtocol
{
    internal const string HostName = "com.caldevo.ai.recipe_saver";
    internal const string ExtensionOrigin = "chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/";
    /// <summary>
    /// Limits the extension's request, the payload inside it and the host's forwarded copy of it.
    /// </summary>
    internal const int MaxInput = 12 * 1024 * 1024;
    /// <summary>
    /// Limits every reply, both from the app to the host and from the host to the extension.
    /// </summary>
    internal const int MaxOutput = 1024 * 1024;

    internal static bool IsNativeInvocation(string[] args)
    {
        return args.Length > 0
            && ((!args[0].StartsWith("--", StringComparison.Ordinal))
                || args.Any(value => value.StartsWith("chrome-extension", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Accepts exactly the extension origin, optionally followed by a parent-window switch of 1 to
    /// 20 digits. Any third argument, other switch or origin with a different case is rejected.
    /// </summary>
    internal static bool ValidOrigin(string[] args)
    {
        return args.Length is >= 1 and <= 2
            && args[0] == ExtensionOrigin
            && (args.Length == 1 || Regex.IsMatch(args[1], @"\A--parent-window=[0-9]{1,20}\z", RegexOptions.CultureInvariant));
    }

    internal static object Error(string message) => new { ok = false, error = message };

    internal static object Success(string requestId, string recipeId) =>
        new { ok = true, protocol = 1, edition = "ai", requestId, recipeId };

    /// <summary>
    /// Demands exactly two properties, type and protocol. A probe carrying any extra field falls
    /// through to Parse, which then rejects it.
    /// </summary>
    internal static bool Capability(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object
        && value.TryGetProperty("type", out var type)
        && type.GetString() == "capabilities"
        && Protocol(value)
        && value.EnumerateObject().Count() == 2;

    private static bool Protocol(JsonElement value)
    {
        return value.TryGetProperty("protocol", out var protocol)
            && protocol.ValueKind == JsonValueKind.Number
            && protocol.TryGetInt32(out var number)
            && number == 1;
    }

    /// <summary>
    /// Requires exactly four top-level properties: type, protocol, requestId and payload. Inside
    /// the payload only sourceType and sourceUrl are checked, and every other field is passed on
    /// untouched.
    /// </summary>
    internal static RecipeSaverRequest Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !Protocol(value)
            || value.EnumerateObject().Count() != 4
            || !value.TryGetProperty("type", out var type)
            || type.GetString() != "importRecipe"
            || !value.TryGetProperty("requestId", out var requestId)
            || requestId.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(requestId.GetString(), "D", out var id)
            || !value.TryGetProperty("payload", out var payload)
            || payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("sourceType", out var source)
            || source.ValueKind != JsonValueKind.String
            || source.GetString() is not ("website" or "youtube")
            || !payload.TryGetProperty("sourceUrl", out var sourceUrl)
            || sourceUrl.ValueKind != JsonValueKind.String
            || !PublicSource(sourceUrl.GetString()))
        {
            throw new InvalidDataException("The Recipe Saver request is invalid. Capture the recipe again.");
        }
        // The raw payload text is both measured here and hashed below, so two captures differing
        // only in whitespace get different hashes.
        var payloadText = payload.GetRawText();
        if (Encoding.UTF8.GetByteCount(payloadText) > MaxInput)
        {
            throw new InvalidDataException("The recipe capture is too large.");
        }
        // Re-formatting the parsed Guid makes the id lower-case, so an upper-case id and its
        // lower-case form match in the journal. Convert.ToHexString yields upper-case hex, which
        // is what the journal's 64-character pattern expects.
        return new RecipeSaverRequest(
            id.ToString("D"),
            payload.Clone(),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadText))));
    }

    /// <summary>
    /// Rejects empty text and text over 8192 characters, non-absolute and non-http(s) addresses,
    /// addresses with embedded user info, an empty host, and loopback hosts.
    /// </summary>
    private static bool PublicSource(string? value) =>
        value?.Length is > 0 and <= 8192
        && Uri.TryCreate(value, UriKind.Absolute, out var url)
        && url.Scheme is "http" or "https"
        && url.UserInfo.Length == 0
        && url.Host.Length > 0
        && !url.IsLoopback;

    /// <summary>
    /// Only a literal JSON true in ok is accepted; a string "true" or the number 1 fails.
    /// </summary>
    internal static RecipeSaverReceipt Receipt(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("ok", out var ok)
            || ok.ValueKind != JsonValueKind.True
            || !response.TryGetProperty("recipeId", out var recipeId)
            || recipeId.ValueKind != JsonValueKind.String
            || !response.TryGetProperty("frameworkEditUrl", out var editUrl)
            || editUrl.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("CyreMex did not return a valid recipe review.");
        }
        var id = recipeId.GetString()!;
        var path = editUrl.GetString()!;
        // The path must be the exact escaped form of the id. For id "abc:1", EscapeDataString
        // gives "abc%3A1", so only "/framework/?importRecipeId=abc%3A1" passes.
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9._:-]{1,200}\z", RegexOptions.CultureInvariant)
            || path != "/framework/?importRecipeId=" + Uri.EscapeDataString(id))
        {
            throw new InvalidDataException("CyreMex did not return a valid recipe review address.");
        }
        return new RecipeSaverReceipt(id, path);
    }

    /// <summary>
    /// Compares full absolute addresses resolved against AppConfiguration.AppOrigin: either this
    /// receipt's review page or the plain framework/ page.
    /// </summary>
    internal static bool ReviewDocument(string current, RecipeSaverReceipt receipt) =>
        current == new Uri(AppConfiguration.AppOrigin, receipt.FrameworkEditUrl).AbsoluteUri
        || current == new Uri(AppConfiguration.AppOrigin, "framework/").AbsoluteUri;

    /// <summary>
    /// Extends ReviewDocument with the slashless framework page and the help screen. It also
    /// accepts mainAddress, but only when current equals it, NavigationPolicy trusts it, and its
    /// path is /framework or /framework/.
    /// </summary>
    internal static bool MainReviewDocument(string current, RecipeSaverReceipt receipt, string mainAddress)
    {
        return ReviewDocument(current, receipt)
            || current == new Uri(AppConfiguration.AppOrigin, "framework").AbsoluteUri
            || MainHelpDocument(current)
            || (current == mainAddress
                && NavigationPolicy.IsTrusted(mainAddress)
                && Uri.TryCreate(mainAddress, UriKind.Absolute, out var uri)
                && uri.AbsolutePath is "/framework" or "/framework/");
    }

    /// <summary>
    /// The help chapter is an optional lower-case slug, and helpTopic is allowed only after a
    /// chapter. So "...?screen=help&amp;helpChapter=basics&amp;helpTopic=help-import" matches,
    /// while "...?screen=help&amp;helpTopic=help-import" does not.
    /// </summary>
    private static bool MainHelpDocument(string current)
    {
        return Regex.IsMatch(
            current,
            @"\A" + Regex.Escape(new Uri(AppConfiguration.AppOrigin, "framework/?screen=help").AbsoluteUri)
                + @"(?:&helpChapter=[a-z0-9][a-z0-9-]{0,63}(?:&helpTopic=help-[a-z0-9][a-z0-9-]{0,255})?)?\z",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Frame format: a 4-byte little-endian length followed by that many bytes of UTF-8 JSON. A
    /// zero length or one above maximum is rejected before the buffer is allocated.
    /// </summary>
    internal static async Task<JsonElement> ReadAsync(Stream stream, int maximum, CancellationToken cancellation)
    {
        var prefix = new byte[4];
        // ReadExactlyAsync throws if the stream ends before all the requested bytes arrive, so a
        // truncated frame never reaches the parser.
        await stream.ReadExactlyAsync(prefix, cancellation);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        if (length == 0 || length > maximum)
        {
            throw new InvalidDataException("The Recipe Saver message size is invalid.");
        }
        var data = new byte[checked((int)length)];
        await stream.ReadExactlyAsync(data, cancellation);
        using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 64 });
        // The clone detaches the element so it stays usable after the document is disposed at the
        // end of this method.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Serializes first and checks the size before writing anything, so an oversized reply throws
    /// without sending a partial frame.
    /// </summary>
    internal static async Task WriteAsync(Stream stream, object value, int maximum, CancellationToken cancellation)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        if (data.Length == 0 || data.Length > maximum)
        {
            throw new InvalidDataException("The Recipe Saver response is too large.");
        }
        var prefix = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(prefix, checked((uint)data.Length));
        await stream.WriteAsync(prefix, cancellation);
        await stream.WriteAsync(data, cancellation);
        await stream.FlushAsync(cancellation);
    }

    /// <summary>
    /// Capability probes are answered here without contacting the app. Anything else must parse as
    /// an import, or Parse throws.
    /// </summary>
    internal static async Task<object> DispatchAsync(
        JsonElement message,
        Func<RecipeSaverRequest, CancellationToken, Task<object>> import,
        CancellationToken cancellation,
        Func<string>? liteStatus = null)
    {
        if (Capability(message))
        {
            return new
            {
                ok = true,
                protocol = 1,
                edition = "ai",
                installed = true,
                installations = new
                {
                    lite = (liteStatus ?? RecipeSaverInstalledEditions.LiteStatus)(),
                    ai = "present",
                },
            };
        }
        return await import(Parse(message), cancellation);
    }
}

/// <summary>
/// Handles exactly one request per process. It always tries to write a reply, even when the origin
/// or the request is rejected.
/// </summary>
internal static class RecipeSaverNativeHost
{
    internal static async Task<int> RunAsync(
        string[] args,
        AppConfiguration? installation)
    {
        // Bounds the whole run, including writing the reply. The app's per-request limit of 160
        // seconds is shorter, so the app's own error reply can arrive before this deadline.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(175));
        object response;
        try
        {
            // An unauthorized origin never has its standard input read.
            if (!RecipeSaverProtocol.ValidOrigin(args))
            {
                response = RecipeSaverProtocol.Error(
                    "This Recipe Saver extension is not authorized.");
            }
            else
            {
                using var input = Console.OpenStandardInput();
                // Reading the request gets only 5 seconds; after that, WaitAsync throws a
                // TimeoutException, which the catch below turns into an error reply.
                response = await RecipeSaverProtocol.DispatchAsync(
                    await RecipeSaverProtocol.ReadAsync(
                        input,
                        RecipeSaverProtocol.MaxInput,
                        deadline.Token).WaitAsync(TimeSpan.FromSeconds(5), deadline.Token),
                    (request, token) => SendToAppAsync(request, token, installation),
                    deadline.Token,
                    installation is null ? null : () => "unknown");
            }
        }
        catch
        {
            // Every failure, including a timeout, malformed input, a parse rejection or an
            // unreachable app, becomes this one message, so no exception details reach the
            // extension.
            response = RecipeSaverProtocol.Error(
                "CyreMex could not complete the transfer. The capture is kept in Recipe Saver. Open or update CyreMex and try again.");
        }
        // Writing is kept apart from processing: the method returns 0 once a reply is written and
        // 20 when even writing fails.
        try
        {
            using var output = Console.OpenStandardOutput();
            await RecipeSaverProtocol.WriteAsync(
                output,
                response,
                RecipeSaverProtocol.MaxOutput,
                deadline.Token);
            return 0;
        }
        catch
        {
            return 20;
        }
    }

    /// <summary>
    /// The pipe opened by the probe is captured in connected, and the finally block disposes it
    /// whether the exchange succeeds or not.
    /// </summary>
    private static async Task<object> SendToAppAsync(
        RecipeSaverRequest request,
        CancellationToken cancellation,
        AppConfiguration? installation)
    {
        NamedPipeClientStream? connected = null;
        try
        {
            await RecipeSaverStartup.ConnectAsync(
                async token =>
                {
                    var candidate = new NamedPipeClientStream(
                        ".",
                        RecipeSaverPipe.Name,
                        PipeDirection.InOut,
                        PipeOptions.Asynchronous);
                    try
                    {
                        // A 400 ms timeout reports that no server is listening yet. Any other
                        // connection error disposes the candidate and propagates.
                        await candidate.ConnectAsync(400, token);
                        connected = candidate;
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        candidate.Dispose();
                        return false;
                    }
                    catch
                    {
                        candidate.Dispose();
                        throw;
                    }
                },
                () =>
                {
                    // The launcher proceeds only when the running executable is named
                    // CyreMex.exe, and it starts that same file as the app.
                    var path = Environment.ProcessPath
                        ?? throw new InvalidOperationException();
                    if (!string.Equals(
                        Path.GetFileName(path),
                        "CyreMex.exe",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException();
                    }
                    // Without an installation, the app is started with no arguments from the base
                    // directory; otherwise ContentUpdateActivation.Launch supplies the start
                    // information.
                    var start = installation is null
                        ? new ProcessStartInfo(path)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = AppContext.BaseDirectory
                        }
                        : ContentUpdateActivation.Launch(installation);
                    // The process handle is released at once, and nothing here waits for the new
                    // process.
                    using var _ = Process.Start(start);
                },
                cancellation);
            // The server side of the pipe must pass the same process, session, executable and user
            // checks that the app applies to its clients.
            if (connected is null || !RecipeSaverPipe.TrustedPeer(connected, true))
            {
                throw new InvalidOperationException();
            }
            // Forwards the normalized id and the cloned payload, not the extension's raw message.
            await RecipeSaverProtocol.WriteAsync(connected, new
            {
                type = "importRecipe",
                protocol = 1,
                requestId = request.RequestId,
                payload = request.Payload,
            }, RecipeSaverProtocol.MaxInput, cancellation);
            // The app's reply is returned unchanged and becomes the host's response to the
            // extension.
            return await RecipeSaverProtocol.ReadAsync(
                connected,
                RecipeSaverProtocol.MaxOutput,
                cancellation);
        }
        finally
        {
            connected?.Dispose();
        }
    }
}

/// <summary>Fixed per-user, per-login-session app-owned mutation pipe.</summary>
internal static class RecipeSaverPipe
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Embeds the user's SID and the login session id, so different users and sessions get distinct
    /// pipe names. The name is recomputed on every access.
    /// </summary>
    internal static string Name
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            using var process = Process.GetCurrentProcess();
            return "CyreMex.RecipeSaver.v1."
                + identity.User!.Value
                + "."
                + process.SessionId;
        }
    }

    /// <summary>
    /// .NET Framework's form of PipeOptions.CurrentUserOnly for a pipe server: only the current
    /// user may open it. A client checks the server's user through TrustedPeer instead.
    /// </summary>
    internal static PipeSecurity CurrentUserOnly()
    {
        var security = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(
            identity.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// When server is true the peer is the pipe's server process; otherwise it is the client. Any
    /// exception counts as untrusted.
    /// </summary>
    internal static bool TrustedPeer(PipeStream pipe, bool server)
    {
        try
        {
            var result = server
                ? GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var processId)
                : GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out processId);
            if (!result)
            {
                return false;
            }
            // The checked cast throws for ids above int.MaxValue, and the catch below turns that
            // into false.
            using var peer = Process.GetProcessById(checked((int)processId));
            using var current = WindowsIdentity.GetCurrent();
            if (peer.HasExited
                || peer.SessionId != Process.GetCurrentProcess().SessionId
                || !string.Equals(
                    Path.GetFullPath(peer.MainModule?.FileName ?? string.Empty),
                    Path.GetFullPath(Environment.ProcessPath!),
                    StringComparison.OrdinalIgnoreCase)
                || !OpenProcessToken(peer.Handle, 0x0008, out var token))
            {
                return false;
            }
            // The peer is trusted only if its token user equals the current user, and the token
            // handle is closed either way.
            try { using var peerIdentity = new WindowsIdentity(token); return peerIdentity.User == current.User; }
            finally { CloseHandle(token); }
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Serial, bounded app-side mutation server.</summary>
internal sealed class RecipeSaverServer : IDisposable
{
    /// <summary>
    /// Cancelled only by Dispose, which ends the listen loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal RecipeSaverServer(Func<RecipeSaverRequest, CancellationToken, Task<object>> accept)
    {
        // The loop runs in the background from construction until Dispose; its task is never
        // awaited.
        _ = ListenAsync(accept);
    }

    private async Task ListenAsync(Func<RecipeSaverRequest, CancellationToken, Task<object>> accept)
    {
        while (!this.lifetime.IsCancellationRequested)
        {
            try
            {
                // A maximum of one instance serves a single client at a time, and each pass
                // creates a fresh pipe.
                using var pipe = new NamedPipeServerStream(
                    RecipeSaverPipe.Name,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    16 * 1024,
                    16 * 1024,
                    RecipeSaverPipe.CurrentUserOnly());
                await pipe.WaitForConnectionAsync(this.lifetime.Token);
                // An untrusted client gets no reply at all, and using disposes the pipe as
                // the loop continues.
                if (!RecipeSaverPipe.TrustedPeer(pipe, false))
                {
                    continue;
                }
                using var operation = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token);
                operation.CancelAfter(TimeSpan.FromSeconds(160));
                object response;
                try
                {
                    // The request must arrive within 5 seconds of connecting.
                    var message = await RecipeSaverProtocol.ReadAsync(
                        pipe,
                        RecipeSaverProtocol.MaxInput,
                        operation.Token).WaitAsync(TimeSpan.FromSeconds(5), operation.Token);
                    response = await accept(
                        RecipeSaverProtocol.Parse(message),
                        operation.Token);
                }
                catch
                {
                    // Parse and accept failures become this fixed reply, so the client always
                    // receives a framed answer.
                    response = RecipeSaverProtocol.Error(
                        "CyreMex could not open this review. Your Recipe Saver capture is kept. Try again after checking CyreMex.");
                }
                // A failed write escapes to the outer catch, which waits and then opens a new
                // pipe.
                await RecipeSaverProtocol.WriteAsync(
                    pipe,
                    response,
                    RecipeSaverProtocol.MaxOutput,
                    operation.Token);
            }
            catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                try
                {
                    // The 250 ms pause keeps repeated failures from spinning the loop.
                    await Task.Delay(250, this.lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    public void Dispose()
    {
        this.lifetime.Cancel();
    }
}

/// <summary>Durable non-secret idempotency for Recipe Saver transfers.</summary>
internal sealed class RecipeSaverJournal
{
    private readonly string path;
    private readonly List<Entry> entries;

    /// <summary>
    /// A missing file starts an empty journal. A file over 256 KiB, null JSON, more than 256
    /// entries, a non-Guid id or a malformed hash throws, so a damaged journal blocks construction
    /// instead of being reset.
    /// </summary>
    internal RecipeSaverJournal(string profile)
    {
        RecipeSaverPaths.RequireSafeDirectory(profile);
        this.path = Path.Combine(profile, "recipe-saver-receipts.v1.json");
        RecipeSaverPaths.RequireSafeFile(this.path);
        if (!File.Exists(this.path))
        {
            this.entries = [];
            return;
        }
        if (new FileInfo(this.path).Length > 256 * 1024)
        {
            throw new InvalidDataException();
        }
        this.entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(this.path))
            ?? throw new InvalidDataException();
        if (this.entries.Count > 256
            || this.entries.Any(entry => !Guid.TryParseExact(entry.RequestId, "D", out _)
                || !Regex.IsMatch(entry.PayloadHash, @"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant)))
        {
            throw new InvalidDataException();
        }
        // Stored receipts must satisfy the same id and address rules as live app replies.
        foreach (var entry in this.entries.Where(entry => entry.Receipt is not null))
        {
            Validate(entry.Receipt!);
        }
    }

    private static RecipeSaverReceipt Validate(RecipeSaverReceipt receipt)
    {
        // The native response validator gives one definition for id/path shape.
        return RecipeSaverProtocol.Receipt(JsonSerializer.SerializeToElement(new
        {
            ok = true,
            recipeId = receipt.RecipeId,
            frameworkEditUrl = receipt.FrameworkEditUrl,
        }));
    }

    /// <summary>
    /// Returns the receipt when the request is complete. When the entry has started but has no
    /// receipt, it returns null with pending true; when no entry exists, it returns null with
    /// pending false. An id reused with another payload hash throws, and SingleOrDefault throws if
    /// the id occurs twice.
    /// </summary>
    internal RecipeSaverReceipt? Find(RecipeSaverRequest request, out bool pending)
    {
        var entry = this.entries.SingleOrDefault(e => e.RequestId == request.RequestId);
        pending = entry is not null && entry.Receipt is null;
        if (entry is not null && entry.PayloadHash != request.PayloadHash)
        {
            throw new InvalidDataException(
                "This transfer number was already used for a different capture. Capture the recipe again.");
        }
        return entry?.Receipt;
    }

    /// <summary>
    /// Records the request as pending and saves it before any import result exists, so Find can
    /// report it later.
    /// </summary>
    internal void Begin(RecipeSaverRequest request)
    {
        if (this.entries.Any(entry => entry.RequestId == request.RequestId))
        {
            throw new InvalidOperationException();
        }
        // Evicts completed entries oldest-first until there is room. With 256 entries of which 255
        // are complete, the oldest completed one goes and the new entry brings the count back to
        // 256. If all 256 are pending, this throws.
        while (this.entries.Count >= 256)
        {
            var evicted = this.entries
                .Where(entry => entry.Receipt is not null)
                .OrderBy(entry => entry.Created)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Recipe Saver needs its pending transfers checked in CyreMex.");
            this.entries.Remove(evicted);
        }
        this.entries.Add(new Entry(request.RequestId, request.PayloadHash, null, DateTimeOffset.UtcNow));
        Save();
    }

    /// <summary>
    /// Checks the receipt first, then requires an entry whose id and hash both match before storing
    /// the receipt.
    /// </summary>
    internal void Complete(RecipeSaverRequest request, RecipeSaverReceipt receipt)
    {
        Validate(receipt);
        var index = this.entries.FindIndex(entry => entry.RequestId == request.RequestId
            && entry.PayloadHash == request.PayloadHash);
        if (index < 0)
        {
            throw new InvalidOperationException();
        }
        this.entries[index] = this.entries[index] with { Receipt = receipt };
        Save();
    }

    /// <summary>
    /// The journal file is replaced only after its new contents are fully written and flushed to
    /// disk in the .new file.
    /// </summary>
    private void Save()
    {
        var directory = Path.GetDirectoryName(this.path)!;
        RecipeSaverPaths.RequireSafeDirectory(directory);
        Directory.CreateDirectory(directory);
        RecipeSaverPaths.RequireSafeFile(this.path);
        var temporary = this.path + ".new";
        RecipeSaverPaths.RequireSafeFile(temporary);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, this.entries);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, this.path, overwrite: true);
    }

    /// <summary>
    /// A null Receipt marks a pending transfer, and Created orders completed entries for eviction.
    /// </summary>
    private sealed record Entry(string RequestId, string PayloadHash, RecipeSaverReceipt? Receipt, DateTimeOffset Created);
}
