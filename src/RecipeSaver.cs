/*
 * Records pairing an import request with the receipt that review screens confirm.
 */
using System.Text.Json;

namespace CyreMex.Windows;

internal sealed record RecipeSaverRequest(string RequestId, JsonElement Payload, string PayloadHash);

/// <summary>
/// RecipeId must equal the review element's id attribute.
/// </summary>
internal sealed record RecipeSaverReceipt(string RecipeId, string FrameworkEditUrl);
