/*
 * The four phases of preparing a changes-only update, in the order PrepareAsync runs and reports
 * them.
 */
namespace CyreMex.Windows;

internal enum ContentProgressPhase
{
    CheckCurrentFiles,
    CopyUnchangedFiles,
    DownloadChangedFiles,
    CheckUpdatedFiles
}
