/*
 * Two records carry a preparation run's progress and its finished attempt; Percent uses byte
 * counts when any are known, otherwise file counts.
 */
using System;

namespace CyreMex.Windows;

internal sealed record ContentProgress(ContentProgressPhase Phase, int FilesRemaining, int FilesTotal,
    long BytesRemaining, long BytesTotal)
{
    internal int FilesCompleted => FilesTotal - FilesRemaining;

    /// <summary>
    /// Only reaches 100 once no files remain; for example, 30 of 200 bytes left gives 85, capped at
    /// 99.
    /// </summary>
    internal int Percent => FilesRemaining == 0
        ? 100
        : BytesTotal > 0
            ? (int)Math.Clamp((BytesTotal - BytesRemaining) * 100 / BytesTotal, 0, 99)
            : FilesCompleted * 100 / FilesTotal;
}

internal sealed record ContentPrepared(string Attempt, ContentManifest Target);
