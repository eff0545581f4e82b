/*
 * Decides whether a file path lies inside an approved folder by comparing resolved full paths.
 * Both paths must be absolute.
 */
namespace MelnoDor.AudioAgent;

public static class AudioScope
{
    public static bool Contains(string approvedRoot, string file)
    {
        if (!Path.IsPathFullyQualified(approvedRoot) || !Path.IsPathFullyQualified(file)) return false;
        var root = Path.GetFullPath(approvedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator keeps a sibling such as /music2 from matching the root /music.
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(rootWithSeparator, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
