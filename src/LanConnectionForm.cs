/*
 * Runs the desktop side of pairing a phone or tablet: Begin prepares the firewall and connection
 * and opens an invitation, and LanConnection's Changed events are marshalled onto the UI thread to
 * draw a QR, queue incoming requests or update status text. ShowNext shows one queued request at a
 * time with its safety words, and Decide sends the user's answer back through the connection.
 * attemptGeneration and connection.Generation are captured before each await or posted callback so
 * that work from a superseded attempt or a closed form is dropped. The busy flag keeps the async
 * button handlers from overlapping. VerifyIsolatedConsent drives a hidden copy of the form on its
 * own STA thread and clicks Connect or Cancel to test the consent path end to end.
 */
using System.Text.Json;
using System.Drawing.Imaging;
#pragma warning disable WFO5001

namespace CyreMex.Windows;

sealed class LanConnectionForm : Form
{
    private readonly LanConnection connection;
    /// <summary>
    /// Receives each feedback value with connection.Generation read at the moment it is reported,
    /// so the receiver can match it to a connection state.
    /// </summary>
    private readonly Action<NativeConnectionFeedback, long>? feedback;
    /// <summary>
    /// Session id and hash of the request on screen; Begin clears them, ShowNext uses them to decide
    /// whether to report the "confirming" step, and Session matches the relay's session events.
    /// </summary>
    private string? feedbackSession;
    private string? feedbackHash;
    private readonly PictureBox qr = new() { Width = 340, Height = 340, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private readonly Label message = new() { Width = 590, Height = 84, Text = "Finding a phone or tablet to connect on home Wi-Fi…" };
    private readonly Label phrase = new() { Width = 590, Height = 65, Font = new Font("Segoe UI", 17, FontStyle.Bold), Visible = false };
    private readonly Button approve = new() { Text = "Connect", AutoSize = true, Visible = false }, reject = new() { Text = "Cancel", AutoSize = true, Visible = false }, retry = new() { Text = "Try connecting again", AutoSize = true, Visible = false };
    private readonly ListBox phones = new() { Width = 590, Height = 70, DisplayMember = nameof(LanDevice.DeviceName) };
    private readonly System.Windows.Forms.Timer expiry = new() { Interval = 1000 };
    /// <summary>
    /// Pending requests wait here while current holds the one on screen; a null current means
    /// nothing is awaiting a decision.
    /// </summary>
    private readonly Queue<JsonElement> requests = [];
    private JsonElement? current;
    /// <summary>
    /// Unix milliseconds after which the shown invitation or QR is treated as expired; 0 means no
    /// deadline, and the expiry timer checks it once a second.
    /// </summary>
    private long expiresAt;
    private bool busy;
    private bool finished;
    /// <summary>
    /// Incremented by each Begin and on close; async steps compare a captured copy against it and
    /// stop if another attempt has started since.
    /// </summary>
    private long attemptGeneration;
    private readonly bool isolatedConsentTest;
    private TaskCompletionSource<bool>? consentResult;

    internal LanConnectionForm(LanConnection lan, bool isolatedNativeConsentTest = false, Action<NativeConnectionFeedback, long>? onFeedback = null, JsonElement? existingRequest = null)
    {
        // The hidden consent mode is allowed only with a controller that reports itself as an
        // isolated test.
        if (isolatedNativeConsentTest && !lan.IsolatedTest) throw new InvalidOperationException("Native consent tests require an isolated controller.");
        isolatedConsentTest = isolatedNativeConsentTest;
        connection = lan;
        feedback = onFeedback;
        Text = "Connect phone — CyreMex";
        ClientSize = new Size(640, 490);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        FlowLayoutPanel layout = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(22, 15, 0, 0) };
        layout.Controls.Add(message);
        layout.Controls.Add(phrase);
        FlowLayoutPanel confirmation = new() { Width = 590, Height = 42 };
        confirmation.Controls.Add(approve);
        confirmation.Controls.Add(reject);
        confirmation.Controls.Add(retry);
        layout.Controls.Add(confirmation);
        // Starts from the stored setting; if saving a change fails, only the message changes and
        // the box keeps the new state.
        CheckBox keep = new() { Text = "Keep connected when I close the Windows window", AutoSize = true, Checked = connection.KeepInBackground };
        layout.Controls.Add(keep);
        layout.Controls.Add(new Label { Width = 590, Height = 45, Text = "Exit from the blue tray icon stops the connection. The PC must remain on. Your saved kitchen is kept." });
        keep.CheckedChanged += (_, _) => { try { connection.SetBackground(keep.Checked); } catch { message.Text = "The background setting could not be saved. Try again."; } };
        LinkLabel generate = new() { Text = "Use a connection QR instead", AutoSize = true };
        layout.Controls.Add(generate);
        layout.Controls.Add(qr);
        layout.Controls.Add(new Label { Text = "Remembered phones", AutoSize = true });
        layout.Controls.Add(phones);
        FlowLayoutPanel row = new() { Width = 590, Height = 42 };
        Button forget = new() { Text = "Forget selected phone", AutoSize = true }, disable = new() { Text = "Turn off phone connection", AutoSize = true };
        row.Controls.Add(forget); row.Controls.Add(disable);
        layout.Controls.Add(row);
        Controls.Add(layout);
        // Everything except the status text, safety words and buttons starts hidden, giving a
        // compact window; the settings link is added after this array is built, so it stays
        // visible.
        Control[] settingsRows = layout.Controls.Cast<Control>().Where(child => child != message && child != phrase && child != confirmation).ToArray();
        foreach (Control child in settingsRows) child.Visible = false;
        ClientSize = new Size(640, existingRequest.HasValue ? 265 : 285);
        layout.AutoScroll = false;
        // When the form is opened for an existing request there is no settings link, and the
        // window stays 265 pixels tall.
        if (!existingRequest.HasValue)
        {
            LinkLabel settings = new() { Text = "Connection settings", AutoSize = true };
            layout.Controls.Add(settings);
            settings.LinkClicked += (_, _) =>
            {
                foreach (Control child in settingsRows)
                    if (child != qr) child.Visible = true;
                settings.Visible = false;
                ClientSize = new Size(640, 490);
                layout.AutoScroll = true;
            };
        }
        // A supplied request must still be the controller's current one when the form is built; it
        // is checked again when the form is shown, because it can change in between.
        if (existingRequest.HasValue && !lan.IsCurrentRequest(existingRequest.Value)) throw new InvalidOperationException("This connection request expired or changed.");
        // In the isolated test without a supplied request, nothing starts on Shown; otherwise a
        // supplied request is shown directly and no new invitation is opened.
        if (existingRequest.HasValue || !isolatedConsentTest) Shown += async (_, _) =>
        {
            if (existingRequest is { } supplied)
            {
                if (!connection.IsCurrentRequest(supplied)) { Failed("This connection changed. Choose Connect again on your other device."); return; }
                expiresAt = supplied.GetProperty("expiresAt").GetInt64();
                // Clone gives an element that does not depend on the lifetime of the JsonDocument
                // it came from.
                requests.Enqueue(supplied.Clone());
                ShowNext();
                return;
            }
            await Begin();
        };
        retry.Click += async (_, _) => await Begin();
        approve.Click += async (_, _) => await Decide(true);
        reject.Click += async (_, _) => await Decide(false);
        generate.LinkClicked += async (_, _) =>
        {
            // Switching to the QR cancels the automatic invitation and discards pending requests
            // first; the image itself is drawn when a "qr" change arrives.
            if (busy) return;
            busy = true;
            try
            {
                await connection.CancelInvitationAsync();
                requests.Clear();
                current = null;
                approve.Visible = reject.Visible = phrase.Visible = false;
                await connection.CreateCodeAsync();
                qr.Visible = true;
                ClientSize = new Size(640, 850);
                message.Text = "Use this QR only if your other CyreMex app cannot find Windows automatically. Scan it on that phone.";
            }
            catch { Failed(); }
            finally { busy = false; }
        };
        disable.Click += (_, _) => { try { connection.Disable(); ClearQr(); message.Text = "Phone connection is off. Your remembered phones and saved kitchen remain."; retry.Visible = true; } catch { Failed("The connection stopped, but its setting could not be saved. Your kitchen is kept."); } };
        forget.Click += async (_, _) => { if (phones.SelectedItem is LanDevice device) try { await connection.RevokeAsync(device.DeviceId); if (!IsDisposed) ReloadPhones(); } catch { Failed(); } };
        connection.Changed += Changed;
        ReloadPhones();
        // Once the deadline passes, pending requests, buttons and QR are cleared and the
        // invitation is cancelled, ignoring errors; the form can close during that await, so the
        // controls are touched only if it still exists.
        expiry.Tick += async (_, _) => { if (expiresAt != 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= expiresAt) { expiresAt = 0; requests.Clear(); current = null; approve.Visible = reject.Visible = phrase.Visible = false; ClearQr(); try { await connection.CancelInvitationAsync(); } catch { } if (!IsDisposed) { message.Text = "This connection invitation expired. Choose Try connecting again."; retry.Visible = true; } } };
        expiry.Start();
    }

    /// <summary>
    /// Resets all request state and then enables and invites step by step, checking after every
    /// await that the form is open and that this is still the latest attempt.
    /// </summary>
    private async Task Begin()
    {
        if (busy || IsDisposed) return;
        long attempt = ++attemptGeneration;
        busy = true;
        retry.Visible = false;
        current = null;
        feedbackSession = feedbackHash = null;
        requests.Clear(); approve.Visible = reject.Visible = phrase.Visible = false;
        finished = false;
        try
        {
            Feedback(NativeConnectionFeedback.Started());
            Feedback(NativeConnectionFeedback.Progress("searching", "Preparing your home Wi-Fi connection…"));
            // In the isolated test the firewall step counts as not granted, so a retry there stops
            // with the permission message.
            if (await (isolatedConsentTest ? Task.FromResult(false) : LanFirewall.EnsureAsync()) is false)
            {
                if (!IsDisposed && attempt == attemptGeneration) Failed("Windows home-network permission was not granted. Choose Try connecting again if you want to allow it.");
                return;
            }
            if (IsDisposed || attempt != attemptGeneration) return;
            await connection.EnableAsync();
            if (IsDisposed || attempt != attemptGeneration) return;
            await connection.BeginInvitationAsync();
            // An invitation opened for an attempt that was superseded or closed meanwhile is
            // cancelled, so it does not stay open with no form watching it.
            if (IsDisposed || attempt != attemptGeneration) { await connection.CancelInvitationAsync(); return; }
            Feedback(NativeConnectionFeedback.Progress("searching", "Looking for your open Android app…"));
            message.Text = "Finding a phone or tablet to connect. Keep CyreMex open on both devices on home Wi-Fi. Existing household devices reconnect automatically.";
        }
        catch (Exception exception) { Failed(exception is InvalidOperationException ? exception.Message : null); }
        finally { busy = false; }
    }

    /// <summary>
    /// Sends the decision for the request that was on screen when the button was pressed; the
    /// buttons stay disabled until the call ends, whether it succeeds or fails.
    /// </summary>
    private async Task Decide(bool accepted)
    {
        if (busy || current is null) return;
        var request = current.Value;
        busy = true;
        approve.Enabled = reject.Enabled = false;
        try
        {
            if (accepted) Feedback(NativeConnectionFeedback.Progress("connecting", "Connecting…"));
            await connection.DecisionAsync(request, accepted);
            // Completes the isolated test's wait as soon as the decision has been delivered.
            consentResult?.TrySetResult(true);
            // If the form closed or a different requestId is now on screen, the UI is left as it
            // is so that newer state is not overwritten.
            if (finished || IsDisposed || current is not { } active || NativeConnectV2.Text(active, "requestId") != NativeConnectV2.Text(request, "requestId")) return;
            if (!accepted) Feedback(NativeConnectionFeedback.Cancelled());
            message.Text = accepted ? "Connecting… Choose Connect on your other device too." : "That connection was cancelled. Your saved kitchen is kept.";
            current = null;
            phrase.Visible = approve.Visible = reject.Visible = false;
            ShowNext();
        }
        catch { consentResult?.TrySetResult(false); Failed(); }
        finally { busy = false; approve.Enabled = reject.Enabled = true; }
    }

    /// <summary>
    /// Shows the next unexpired queued request; expired ones are skipped recursively, e.g. with now
    /// at 10 000 and a queued expiresAt of 9 000, that request is dropped and the following one is
    /// tried.
    /// </summary>
    private void ShowNext()
    {
        if (current is not null || requests.Count == 0) return;
        current = requests.Dequeue();
        JsonElement next = current.Value;
        if (next.GetProperty("expiresAt").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { current = null; ShowNext(); return; }
        message.Text = $"Connect to “{next.GetProperty("peerName").GetString()}”? Check these words match on both devices.";
        feedbackSession = NativeConnectV2.Text(next, "sessionId"); feedbackHash = NativeConnectV2.Text(next, "sessionHash");
        // The "confirming" progress is reported only when NativeConnectV2.Uuid and Hash accept the
        // session id and hash.
        if (NativeConnectV2.Uuid(feedbackSession) && NativeConnectV2.Hash(feedbackHash)) Feedback(NativeConnectionFeedback.Progress("confirming", "Check these words match on both devices, then choose Connect."));
        phrase.Text = next.GetProperty("phrase").GetString();
        phrase.Visible = approve.Visible = reject.Visible = true;
    }

    /// <summary>
    /// Generations are read where the event is raised and compared again on the UI thread, so
    /// events that arrive after a new attempt or a controller change are ignored; without a window
    /// handle BeginInvoke cannot be used, so those events are dropped.
    /// </summary>
    private void Changed(JsonElement data) { if (IsDisposed || !IsHandleCreated) return; long generation = connection.Generation; long attempt = attemptGeneration; BeginInvoke(() => { if (IsDisposed || generation != connection.Generation || attempt != attemptGeneration) return; switch (NativeConnectV2.Text(data, "event")) { case "qr": DrawQr(data); break; case "invitation": expiresAt = data.GetProperty("expiresAt").GetInt64(); break; case "connect-request": message.Text = $"{data.GetProperty("peerName").GetString()} wants to connect. Do not connect to people you do not know."; reject.Visible = true; requests.Enqueue(data.Clone()); ShowNext(); break; case "household-needed": case "membership-committed": case "request-cancelled": Session(data); break; case "error": Failed(data.GetProperty("message").GetString()); break; } }); }
    /// <summary>
    /// Session events count only for the session of the request last shown: a household-needed
    /// binding reports syncing, a membership-committed receipt finishes the attempt, and a
    /// request-cancelled for the request on screen withdraws it. Other sessions are ignored.
    /// </summary>
    private void Session(JsonElement data)
    {
        if (!NativeConnectionFeedback.MatchesSession(data, feedbackSession!, feedbackHash!)) return;
        switch (NativeConnectV2.Text(data, "event"))
        {
            case "household-needed":
                Feedback(NativeConnectionFeedback.Progress("syncing", "Sharing your kitchen with the other device…"));
                message.Text = "Sharing your kitchen with the other device…";
                break;
            case "membership-committed":
                finished = true; expiresAt = 0; ClearQr(); ReloadPhones(); retry.Visible = false;
                message.Text = "The other device joined this kitchen. You can close this window.";
                break;
            case "request-cancelled":
                if (current is not { } shown || NativeConnectV2.Text(shown, "requestId") != NativeConnectV2.Text(data, "requestId")) return;
                Feedback(NativeConnectionFeedback.Cancelled());
                current = null; phrase.Visible = approve.Visible = reject.Visible = false;
                message.Text = "That connection was cancelled on the other device. Your saved kitchen is kept.";
                ShowNext();
                break;
        }
    }
    /// <summary>
    /// Draws each matrix cell as a 4×4 pixel square, black where the value is 1; a 25-cell matrix
    /// gives a 100×100 bitmap that the picture box zooms to 340 pixels. Sizes outside 21–185 are
    /// ignored, and a row of the wrong length discards the partial image.
    /// </summary>
    private void DrawQr(JsonElement data)
    {
        // The QR's deadline replaces any earlier one, so the expiry timer clears the QR when it
        // runs out.
        expiresAt = data.GetProperty("expiresAt").GetInt64();
        JsonElement matrix = data.GetProperty("matrix");
        int size = matrix.GetArrayLength();
        if (size is < 21 or > 185) return;
        Bitmap image = new(size * 4, size * 4);
        using Graphics graphics = Graphics.FromImage(image);
        graphics.Clear(Color.White);
        for (int y = 0; y < size; y++)
        {
            JsonElement row = matrix[y];
            if (row.GetArrayLength() != size) { image.Dispose(); return; }
            for (int x = 0; x < size; x++) if (row[x].GetInt32() == 1) graphics.FillRectangle(Brushes.Black, x * 4, y * 4, 4, 4);
        }
        // The previous bitmap is disposed before the new one takes its place.
        qr.Image?.Dispose(); qr.Image = image;
    }
    /// <summary>
    /// Nothing is reported after the form is disposed or once the attempt is marked finished.
    /// </summary>
    private void Feedback(NativeConnectionFeedback value) { if (!IsDisposed && !finished) feedback?.Invoke(value, connection.Generation); }
    private void Failed(string? text = null) { Feedback(NativeConnectionFeedback.Failed()); message.Text = text ?? "This connection could not finish. Your saved kitchen is kept. Try connecting again."; retry.Visible = true; }
    /// <summary>
    /// Lists devices that have no ConnectVersion, or that do have one and are in the "active"
    /// state.
    /// </summary>
    private void ReloadPhones() { phones.Items.Clear(); phones.Items.AddRange(connection.Devices.Where(device => device.ConnectVersion is null || device.State == "active").Cast<object>().ToArray()); }
    private void ClearQr() { qr.Image?.Dispose(); qr.Image = null; }
    /// <summary>
    /// Reports a cancellation only when the user closes the form and no handler cancelled the
    /// close.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { base.OnFormClosing(e); if (!e.Cancel && !finished && e.CloseReason == CloseReason.UserClosing) Feedback(NativeConnectionFeedback.Cancelled()); }
    /// <summary>
    /// Bumping attemptGeneration makes pending continuations and posted Changed callbacks bail out;
    /// the cancel calls are started but not awaited, and the isolated test skips them.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { attemptGeneration++; connection.Changed -= Changed; expiry.Stop(); expiry.Dispose(); requests.Clear(); current = null; ClearQr(); if (!isolatedConsentTest) { connection.CancelCodeAsync(); if (!finished) connection.CancelInvitationAsync(); } base.OnFormClosed(e); }

    /// <summary>
    /// Checks that the expected fixture has exactly these keys, the "native-confirmation" type and
    /// a boolean "approved", and that the actual request matches it on all five identifying fields.
    /// It then answers the request on a hidden form and returns whether the decision was delivered.
    /// </summary>
    internal static Task<bool> VerifyIsolatedConsent(LanConnection connection, JsonElement actual, JsonElement expected)
    {
        bool validFixture = connection.IsolatedTest && NativeConnectV2.Exact(expected, ["type", "sessionId", "requestId", "sessionHash", "peerName", "phrase", "approved"]) && NativeConnectV2.Text(expected, "type") == "native-confirmation" && expected.GetProperty("approved").ValueKind is JsonValueKind.True or JsonValueKind.False;
        if (!validFixture) throw new InvalidOperationException("Invalid isolated consent fixture.");
        foreach (string field in new[] { "sessionId", "requestId", "sessionHash", "peerName", "phrase" }) if (NativeConnectV2.Text(actual, field) != NativeConnectV2.Text(expected, field)) throw new InvalidOperationException("The native peer or safety words do not match.");
        // Continuations run asynchronously so that a caller awaiting the result does not resume on
        // the form's thread.
        TaskCompletionSource<bool> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                using LanConnectionForm form = new(connection, true, null, actual) { ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000) };
                // Set before the form is shown so that Decide has a completion source to resolve.
                form.consentResult = new(TaskCreationOptions.RunContinuationsAsynchronously);
                using System.Windows.Forms.Timer timer = new() { Interval = 100 };
                int ticks = 0;
                bool clicked = false;
                form.Shown += (_, _) => timer.Start();
                timer.Tick += (_, _) =>
                {
                    // Polls every 100 ms and gives up with false after 100 ticks, about ten
                    // seconds.
                    if (++ticks > 100) { result.TrySetResult(false); form.Close(); return; }
                    if (!clicked && form.current is JsonElement displayed && form.phrase.Visible && form.approve.Visible)
                    {
                        // The displayed words must equal the fixture's phrase, and the message
                        // must contain the expected peer name, before any button is clicked.
                        if (form.phrase.Text != NativeConnectV2.Text(expected, "phrase") || !form.message.Text.Contains(NativeConnectV2.Text(expected, "peerName"), StringComparison.Ordinal)) { result.TrySetResult(false); form.Close(); return; }
                        clicked = true;
                        if (expected.GetProperty("approved").GetBoolean()) form.approve.PerformClick(); else form.reject.PerformClick();
                    }
                    if (clicked && form.consentResult.Task.IsCompleted) { result.TrySetResult(form.consentResult.Task.Result); form.Close(); }
                };
                Application.Run(form);
            }
            catch { result.TrySetResult(false); }
            finally { result.TrySetResult(false); }
        }) { IsBackground = true, Name = "CyreMex isolated native consent" };
        // Windows Forms needs a single-threaded apartment thread for its message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }
}
