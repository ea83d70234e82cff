/*
 * Validates paths before use, rejecting relative paths and any link or reparse point on the way to
 * the root; TestRoot accepts only a GUID-named folder directly under one fixed parent.
 */
namespace CyreMex.Windows;

internal static class RecipeSaverPaths
{
    internal static void RequireSafeDirectory(string folder)
    {
        if (!Path.IsPathFullyQualified(folder)) throw new InvalidDataException("A full folder path is required.");
        // Walks from the folder up to the drive root, so a redirected ancestor is rejected too;
        // folders that do not exist are still checked for a link target.
        for (var item = new DirectoryInfo(Path.GetFullPath(folder)); item is not null; item = item.Parent)
            if (item.LinkTarget is not null || (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0))
                throw new InvalidDataException("The Recipe Saver folder cannot be redirected.");
    }

    internal static void RequireSafeFile(string file)
    {
        RequireSafeDirectory(Path.GetDirectoryName(file)!);
        // A file that does not exist yet, or whose folder is missing, passes; only an existing
        // file marked as a reparse point is rejected.
        try { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The Recipe Saver file cannot be redirected."); }
        catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
    }

    internal static string TestRoot(string supplied)
    {
        if (!Path.IsPathFullyQualified(supplied)) throw new InvalidDataException();
        // Trailing separators are trimmed so the remainder after the parent is just the folder
        // name.
        var root = Path.GetFullPath(supplied).TrimEnd(Path.DirectorySeparatorChar);
        var parent = @"D:\Caldevo Packaging\Recipe-Saver-Choice\tests\";
        // The remainder must be exactly 32 hex digits without hyphens ("N" format), which also
        // rules out deeper subfolders.
        if (!root.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(root[parent.Length..], "N", out _))
            throw new InvalidDataException();
        RequireSafeDirectory(root);
        return root;
    }
}
