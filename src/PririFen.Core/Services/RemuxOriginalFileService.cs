/*
 * Moves an original media file into a backup folder under the library root, keeping its path
 * relative to that root, and returns where it went. MoveToQuarantine checks that the file exists
 * and lies inside the root before building the target path. GetAvailableDestinationPath then
 * avoids an existing file, and missing folders are created before the move.
 */
namespace PririFen.Services;

/// <summary>
/// Moves the original media file after a successful ReMux conversion.
/// </summary>
public sealed class RemuxOriginalFileService
{
    public const string KeepAction = "Keep";
    public const string AskAction = "Ask";
    public const string QuarantineAction = "Quarantine";
    public const string QuarantineDirectoryName = "originals_backup";

    public string MoveToQuarantine(string sourcePath, string libraryRoot)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            !File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "The original media file was not found.",
                sourcePath);
        }

        // Trailing separators are stripped so that exactly one separator is appended. The
        // separator in the prefix check stops a sibling folder such as C:\Lib2 from passing as
        // inside C:\Lib. The comparison ignores case.
        var root = Path.GetFullPath(libraryRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        var fullSource = Path.GetFullPath(sourcePath);

        if (!fullSource.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The original media file is outside the library root.");
        }

        var relativePath = Path.GetRelativePath(rootWithSeparator, fullSource);
        // A second guard rejects relative paths that climb out of the root or come back rooted.
        if (relativePath.StartsWith("..", StringComparison.Ordinal) ||
            Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException(
                "A safe relative path for the original file could not be created.");
        }

        // For root C:\Lib and source C:\Lib\Show\ep.mkv, the target is
        // C:\Lib\originals_backup\Show\ep.mkv.
        var destination = GetAvailableDestinationPath(Path.Combine(
            rootWithSeparator,
            QuarantineDirectoryName,
            relativePath));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(fullSource, destination);

        return destination;
    }

    /// <summary>
    /// If the preferred path is free, it is returned unchanged. Otherwise a local-time stamp with
    /// milliseconds is inserted before the extension, so ep.mkv becomes ep-yyyyMMdd-HHmmssfff.mkv
    /// in the same folder.
    /// </summary>
    internal static string GetAvailableDestinationPath(string preferredPath)
    {
        if (!File.Exists(preferredPath))
        {
            return preferredPath;
        }

        var directory = Path.GetDirectoryName(preferredPath) ?? "";
        var fileName = Path.GetFileNameWithoutExtension(preferredPath);
        var extension = Path.GetExtension(preferredPath);
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");

        return Path.Combine(directory, $"{fileName}-{timestamp}{extension}");
    }
}
