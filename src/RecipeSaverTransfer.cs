/*
 * Imports a transfer at most once by consulting the journal, then opens the resulting draft for
 * review and returns a success or error protocol response.
 */
using System.Text.Json;

namespace CyreMex.Windows;

internal static class RecipeSaverTransfer
{
    internal static async Task<object> AcceptAsync(RecipeSaverRequest request, RecipeSaverJournal journal, Func<JsonElement, CancellationToken, Task<RecipeSaverReceipt>> import, Func<RecipeSaverReceipt, CancellationToken, Task<bool>> openReview, CancellationToken cancellation)
    {
        var receipt = journal.Find(request, out var unknownCommit);
        // When the journal cannot confirm an earlier outcome, the request is refused rather than
        // imported again.
        if (unknownCommit) return RecipeSaverProtocol.Error("An earlier transfer could not be confirmed. Check CyreMex for its draft before capturing it again. The source capture is kept.");
        if (receipt is null)
        {
            // Begin is written before the import and Complete only after it returns; if import
            // throws, Complete is skipped and the exception propagates.
            journal.Begin(request);
            receipt = await import(request.Payload, cancellation);
            journal.Complete(request, receipt);
        }
        // Review runs for both fresh and already-journaled receipts, so a retry after a failed
        // open reopens the same draft without importing again.
        if (!await openReview(receipt, cancellation))
            return RecipeSaverProtocol.Error("The recipe draft is kept in CyreMex, but its review did not finish opening. Try again to reopen that same draft. Your Recipe Saver capture is kept.");
        return RecipeSaverProtocol.Success(request.RequestId, receipt.RecipeId);
    }
}
