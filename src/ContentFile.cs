/*
 * Describes one runtime file by path, size and SHA-256 hash.
 */
namespace CyreMex.Windows;

internal sealed record ContentFile(string Path, long Bytes, string Sha256);
