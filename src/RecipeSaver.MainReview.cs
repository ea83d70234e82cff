using System.Diagnostics;
using System.Text.Json;

namespace CyreMex.Windows;

internal static class RecipeSaverMainReview
{
    // Acknowledges only this exact loaded import receipt and its branded surface.
    internal static string ReceiptQuery(RecipeSaverReceipt receipt)
    {
        return "(()=>{const e=document.querySelector('[data-caldevo-recipe-review-id]');"
            + "if(!e||e.getAttribute('data-caldevo-recipe-review-id')!==" + JsonSerializer.Serialize(receipt.RecipeId) + ")return false;"
            + "const r=e.getBoundingClientRect();return document.readyState==='complete'&&document.visibilityState==='visible'&&r.width>20&&r.height>20&&r.bottom>0&&r.right>0&&r.top<innerHeight&&r.left<innerWidth&&getComputedStyle(e).visibility!=='hidden';})()";
    }

    internal static async Task<bool> AcceptAsync(
        Func<bool> current,
        Action dispatch,
        Func<CancellationToken, Task<bool>> accepted,
        CancellationToken cancellation,
        TimeSpan? timeout = null,
        TimeSpan? poll = null,
        TimeSpan? resend = null)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        operation.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        var clock = Stopwatch.StartNew();
        var nextDispatch = TimeSpan.Zero;
        try
        {
            while (current())
            {
                operation.Token.ThrowIfCancellationRequested();
                var visible = false;
                try
                {
                    visible = await accepted(operation.Token).WaitAsync(operation.Token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    visible = false;
                }
                operation.Token.ThrowIfCancellationRequested();
                if (visible && current()) return true;
                if (!current()) return false;
                if (clock.Elapsed >= nextDispatch)
                {
                    dispatch();
                    nextDispatch = clock.Elapsed + (resend ?? TimeSpan.FromSeconds(1));
                }
                await Task.Delay(poll ?? TimeSpan.FromMilliseconds(150), operation.Token);
            }
            return false;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return false;
        }
    }
}
/// <summary>Checks of the main review script, run by RecipeSaverNativeTests.</summary>
internal static class RecipeSaverMainReviewTests
{
    internal static async Task Run(Action<bool, string> check, CancellationToken token)
    {
        Task<bool> Accept(Func<bool> current, Action dispatch, Func<CancellationToken, Task<bool>> accepted, CancellationToken cancellation = default, int timeout = 100)
            => RecipeSaverMainReview.AcceptAsync(current, dispatch, accepted, cancellation == default ? token : cancellation,
                TimeSpan.FromMilliseconds(timeout), TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(3));

        var receipt = new RecipeSaverReceipt("recipe.test-main-1", "/framework/?importRecipeId=recipe.test-main-1");
        var launchAddress = AppConfiguration.LaunchAddress("main-review-test");
        check(RecipeSaverProtocol.MainReviewDocument(launchAddress, receipt, launchAddress), "main review accepts exact native launch metadata without navigating");
        check(RecipeSaverProtocol.MainReviewDocument(new Uri(AppConfiguration.AppOrigin, "framework").AbsoluteUri, receipt, launchAddress), "main review accepts canonical framework without trailing slash");
        check(RecipeSaverProtocol.MainReviewDocument(new Uri(AppConfiguration.AppOrigin, "framework/").AbsoluteUri, receipt, launchAddress), "main review accepts canonical framework after history cleanup");
        check(RecipeSaverProtocol.MainReviewDocument(new Uri(AppConfiguration.AppOrigin, receipt.FrameworkEditUrl).AbsoluteUri, receipt, launchAddress), "main review accepts its exact import receipt URL");
        const string helpBase = "framework/?screen=help";
        var absoluteHelpBase = new Uri(AppConfiguration.AppOrigin, helpBase).AbsoluteUri;
        foreach (var helpUrl in new[] { absoluteHelpBase, absoluteHelpBase + "&helpChapter=connections", absoluteHelpBase + "&helpChapter=connections&helpTopic=help-connections-process-gemini-on-android-full-guide" })
        {
            check(RecipeSaverProtocol.MainReviewDocument(helpUrl, receipt, launchAddress), "main review accepts shell-owned canonical Help chapter or search-result URL " + helpUrl.Length);
        }
        check(RecipeSaverProtocol.MainReviewDocument(absoluteHelpBase + "&helpChapter=future-content-chapter", receipt, launchAddress), "future safe Help chapter remains in owned document and uses existing fallback without native whitelist");
        check(RecipeSaverProtocol.MainReviewDocument(absoluteHelpBase + "&helpChapter=connections&helpTopic=help-recipes-future-topic", receipt, launchAddress), "safe unmatched Help topic remains an owned document without weakening exact loaded receipt requirement");
        foreach (var bad in new[] { absoluteHelpBase + "&next=https://evil.test", absoluteHelpBase + "&screen=help", absoluteHelpBase + "#other", absoluteHelpBase + "&helpTopic=help-connections-top", absoluteHelpBase + "&helpChapter=", absoluteHelpBase + "&helpChapter=connections&helpChapter=home", absoluteHelpBase + "&helpChapter=connections&helpTopic=", absoluteHelpBase + "&helpChapter=connections&helpTopic=javascript:alert(1)", absoluteHelpBase + "&helpChapter=connections&helpTopic=help-connections-top&command=evil", absoluteHelpBase + "&helpChapter=" + new string('a', 65), absoluteHelpBase + "&helpChapter=connections&helpTopic=help-" + new string('a', 257), absoluteHelpBase.Replace("127.0.0.1", "localhost"), absoluteHelpBase.Replace("http:", "https:"), absoluteHelpBase.Replace("/framework/", "/settings/"), absoluteHelpBase.Replace("screen=help", "screen=shop"), absoluteHelpBase + "&caldevoWindowsVersion=evil", launchAddress + "&screen=help" })
        {
            check(!RecipeSaverProtocol.MainReviewDocument(bad, receipt, launchAddress), "main review rejects malformed mixed or expanded Help query " + bad.Length);
        }
        foreach (var bad in new[] { "https://evil.test/framework", new Uri(AppConfiguration.AppOrigin, "framework?command=evil").AbsoluteUri, new Uri(AppConfiguration.AppOrigin, "framework/?importRecipeId=other").AbsoluteUri, new Uri(AppConfiguration.AppOrigin, "settings").AbsoluteUri, launchAddress + "&command=evil", launchAddress.Replace("main-review-test", "other-build"), launchAddress.Replace("127.0.0.1", "localhost"), launchAddress.Replace("http:", "https:"), launchAddress + "#other" })
        {
            check(!RecipeSaverProtocol.MainReviewDocument(bad, receipt, launchAddress), "main review rejects changed origin path query or build " + bad.Length);
        }
        var posts = 0;
        check(await Accept(() => true, () => posts++, _ => Task.FromResult(true), default, 100) && posts == 0,
            "exact loaded current review is acknowledged without redispatch or reset");
        posts = 0;
        var queries = 0;
        check(await Accept(() => true, () => posts++, _ => Task.FromResult(++queries >= 3), default, 100)
            && posts >= 1,
            "main review waits for exact loaded receipt rather than posted message");
        posts = 0;
        check(await Accept(() => true, () => posts++, _ => Task.FromResult(posts >= 2), default, 100)
            && posts == 2,
            "listener hydration race safely retries same receipt message");
        posts = 0;
        check(!await Accept(() => true, () => posts++, _ => Task.FromResult(false), default, 15)
            && posts > 0,
            "unconfirmed or dirty guarded review times out without delivery success");
        posts = 0;
        var current = true;
        check(!await Accept(() => current, () => posts++, _ => { current = false; return Task.FromResult(true); }, default, 100) && posts == 0,
            "late DOM success after document runtime or lifetime replacement is rejected");
        posts = 0;
        check(!await Accept(() => false, () => posts++, _ => throw new InvalidOperationException(), default, 100) && posts == 0,
            "untrusted or inactive main document receives no recipe message");
        posts = 0;
        queries = 0;
        check(await Accept(() => true, () => posts++, _ => { if (++queries == 1) throw new InvalidOperationException(); return Task.FromResult(posts > 0); }, default, 100)
            && posts >= 1,
            "transient WebView receipt query failure remains bounded and recoverable");
        posts = 0;
        check(!await Accept(() => true, () => posts++, _ => new TaskCompletionSource<bool>().Task, default, 15)
            && posts == 0,
            "stalled script acknowledgement obeys deadline without unconfirmed success");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        try
        { await Accept(() => true, () => posts++, _ => Task.FromResult(false), cancelled.Token, 100); throw new InvalidOperationException("cancel accepted"); }
        catch (OperationCanceledException) { check(posts == 0, "caller cancellation prevents all later dispatch and delivery acknowledgement"); }
        using var cancelledDuringQuery = new CancellationTokenSource();
        try
        {
            await Accept(() => true, () => posts++, _ => { cancelledDuringQuery.Cancel(); return Task.FromResult(true); }, cancelledDuringQuery.Token, 100);
            throw new InvalidOperationException("late cancellation accepted");
        }
        catch (OperationCanceledException)
        { check(posts == 0, "cancellation during completed DOM query cannot report late success"); }
        var script = RecipeSaverMainReview.ReceiptQuery(receipt);
        check(script.Contains("querySelector('[data-caldevo-recipe-review-id]')", StringComparison.Ordinal)
            && script.Contains(receipt.RecipeId, StringComparison.Ordinal)
            && script.Contains("document.visibilityState==='visible'", StringComparison.Ordinal),
            "main DOM acknowledgement preserves retained document and div receipts with exact loaded ID visibility checks");
    }
}
