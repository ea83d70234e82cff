/*
 * Self-test checks of the phone invitation policy: when the automatic invitation may be prepared,
 * which relay invitations and connect requests belong to the page's descriptor, when an idle
 * invitation is renewed, and which pending prompts a relay event releases.
 */
using System.Text.Json;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    /// <summary>
    /// Checks NativeInvitationPolicy's decisions on valid relay events built as JsonElements, then
    /// on copies with one field changed through With, so each refusal points at one field. It also
    /// runs NativeConnectV2Tests and checks the firewall script's quoting. The last part sends a
    /// series of relay events to ReleasePrompts against one prompt dictionary, so each later check
    /// depends on what earlier events removed. Nothing is awaited, so it returns a completed task.
    /// </summary>
    private static Task LanChecks(string folder) {
        // Round-trips a value through the serializer; Clone gives an element that does not depend
        // on its document.
        static JsonElement Json(object value) => JsonDocument.Parse(JsonSerializer.Serialize(value)).RootElement.Clone();
        // Copies every property and sets one by name, adding it when absent, so an unknown name
        // such as port or extra yields an extended event.
        static Dictionary<string, object?> With(JsonElement value, string name, object? changed) {
            var fields = value.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
            fields[name] = changed;
            return fields;
        }
        Check(!Throws<Exception>(() => NativeConnectV2Tests.Run()), "NativeConnectV2Tests: the connect rules, records, script and launch address");
        // Ready holds only for this pattern; the loop flips each of the seven flags in turn and
        // expects false every time, so every argument is needed.
        bool[] ready = [true, true, true, false, false, false, false];
        Check(NativeInvitationPolicy.Ready(ready[0], ready[1], ready[2], ready[3], ready[4], ready[5], ready[6]) &&
            Enumerable.Range(0, 7).All(i => {
                var flags = ready.ToArray();
                flags[i] = !flags[i];
                return !NativeInvitationPolicy.Ready(flags[0], flags[1], flags[2], flags[3], flags[4], flags[5], flags[6]);
            }) &&
            NativeInvitationPolicy.MayAskFirewall(true, false) && !NativeInvitationPolicy.MayAskFirewall(true, true) &&
            !NativeInvitationPolicy.MayAskFirewall(false, false),
            "Ready needs a visible healthy trusted idle page; the firewall is asked once, while active");
        // The path holds both a typographic and a plain apostrophe; the expected literal doubles
        // each of them inside the single-quoted program string.
        Check(LanFirewall.RuleScript(@"C:\Users\O’Brien's\AppData\Local\Programs\CyreMex\runtime-tools\node.exe")
            .Contains(@"$program='C:\Users\O’’Brien''s\AppData\Local\Programs\CyreMex\runtime-tools\node.exe'; ", StringComparison.Ordinal),
            "the firewall script keeps an install path with typographic and plain quotes inside its literal");

        var peer = new LanDescriptor("Kitchen PC", "windows-browser");
        string session = Guid.NewGuid().ToString(), hash = new string('d', 64), requestId = Guid.NewGuid().ToString();
        // Times are Unix milliseconds; the invitation expires 180000 ms, three minutes, after now.
        long now = 1_800_000_000_000, expires = now + 180000;
        var invitation = Json(new { @event = "invitation", v = 2, friendlyName = peer.DeviceName, browserDeviceId = peer.BrowserDeviceId,
            wordlistId = "words-en", sessionId = session, expiresAt = expires });
        var request = Json(new { @event = "connect-request", v = 2, sessionId = session, requestId, sessionHash = hash,
            peerName = "Phone", windowsBrowserDeviceId = peer.BrowserDeviceId, androidBrowserDeviceId = "android-browser",
            expiresAt = expires, phrase = "oak pear moss tide" });
        // Accepted at expires - 1 and refused at expires below, so expiry is exclusive;
        // startRequested true is accepted while false is refused.
        Check(NativeInvitationPolicy.Invitation(invitation, peer, expires - 1) &&
            NativeInvitationPolicy.Invitation(Json(With(invitation, "startRequested", true)), peer, now) &&
            NativeInvitationPolicy.Request(request, invitation, peer, now),
            "an invitation for the descriptor and its connect request are accepted until expiry");
        Check(!NativeInvitationPolicy.Invitation(invitation, peer, expires) &&
            !NativeInvitationPolicy.Invitation(invitation, null, now) &&
            !NativeInvitationPolicy.Invitation(invitation, peer with { DeviceName = "Other PC" }, now) &&
            !NativeInvitationPolicy.Invitation(Json(With(invitation, "startRequested", false)), peer, now) &&
            !NativeInvitationPolicy.Invitation(Json(With(invitation, "sessionId", "not-a-uuid")), peer, now) &&
            !NativeInvitationPolicy.Invitation(Json(With(invitation, "port", 1)), peer, now),
            "an expired, foreign, cancelling, malformed or extended invitation is refused");
        // Each tuple changes one field of an otherwise accepted request, such as a non-UUID
        // requestId, a bidirectional override in peerName, or a phrase that is short, capitalized
        // or ends in a newline.
        Check(new (string, object?)[] {
            ("event", "invitation"), ("v", 1), ("sessionId", Guid.NewGuid().ToString()), ("requestId", "request-1"),
            ("sessionHash", "broken"), ("peerName", "Bad\u202Ename"), ("windowsBrowserDeviceId", "other-windows"),
            ("androidBrowserDeviceId", peer.BrowserDeviceId), ("expiresAt", expires - 1), ("phrase", "oak pear moss"),
            ("phrase", "oak pear moss tide\n"), ("phrase", "Oak pear moss tide"), ("extra", true) }
            .All(change => !NativeInvitationPolicy.Request(Json(With(request, change.Item1, change.Item2)), invitation, peer, now)) &&
            !NativeInvitationPolicy.Request(request, invitation, peer with { BrowserDeviceId = "changed" }, now),
            "a connect request with any one field off is refused");
        // With expiresAt 180000 ms after now, now + 59999 leaves 120001 ms and is not renewed, now
        // + 60000 leaves 120000 ms and is.
        Check(!NativeInvitationPolicy.IdleRefresh(invitation, peer, now + 59999) &&
            NativeInvitationPolicy.IdleRefresh(invitation, peer, now + 60000) &&
            !NativeInvitationPolicy.IdleRefresh(Json(With(invitation, "startRequested", true)), peer, now + 60000) &&
            !NativeInvitationPolicy.IdleRefresh(invitation, peer, expires),
            "an idle invitation is renewed from one minute on, a started or expired one is not");

        var other = Guid.NewGuid().ToString();
        var prompts = new Dictionary<string, JsonElement> { [requestId] = request,
            [other] = Json(With(request, "requestId", other)) };
        // None of these three events releases anything: a cancellation from another session, a
        // receipt with another session hash, and an invitation event.
        NativeInvitationPolicy.ReleasePrompts(prompts, Json(new { @event = "request-cancelled", v = 2, sessionId = Guid.NewGuid().ToString(), requestId, sessionHash = hash }));
        NativeInvitationPolicy.ReleasePrompts(prompts, Json(new { @event = "membership-committed", receipt = new { sessionId = session, sessionHash = new string('e', 64) } }));
        NativeInvitationPolicy.ReleasePrompts(prompts, Json(new { @event = "invitation", sessionId = session, sessionHash = hash }));
        var kept = prompts.Count;
        // A matching cancellation releases only its own requestId, leaving the other prompt.
        NativeInvitationPolicy.ReleasePrompts(prompts, Json(new { @event = "request-cancelled", v = 2, sessionId = session, requestId, sessionHash = hash }));
        var cancelled = prompts.Keys.SequenceEqual([other]);
        // A binding with this session and hash releases every remaining prompt of the session.
        NativeInvitationPolicy.ReleasePrompts(prompts, Json(new { @event = "household-needed", binding = new { sessionId = session, sessionHash = hash } }));
        Check(kept == 2 && cancelled && prompts.Count == 0,
            "a cancellation releases its own prompt, a session binding all of the session's, foreign events none");
        return Task.CompletedTask;
    }
}
