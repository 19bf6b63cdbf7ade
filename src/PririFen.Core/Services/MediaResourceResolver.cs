namespace PririFen.Services;

public static class MediaResourceResolver
{
    /// <summary>
    /// Resolves a library-relative path to a full path that stays inside the library root.
    /// </summary>
    /// <returns>False, with an empty path, when the relative path is empty or leads outside the root.</returns>
    public static bool TryResolvePath(string libraryRoot, string relativePath, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(libraryRoot) || string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var root = Path.GetFullPath(libraryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }
}
