/*
 * Finds .srt subtitle files that sit next to a media file: files in the same folder whose name,
 * ignoring case, equals the media file's name or starts with it followed by a dot. Exact-name
 * matches come first, then the rest by full path, with at most eight returned. Blank or folderless
 * input, a missing folder, or an I/O or access error all yield an empty list.
 */
namespace PririFen.Services.MediaServer;

public static class ExternalSubtitleResolver
{
    private const int MaximumSubtitleFiles = 8;

    public static IReadOnlyList<string> FindForMedia(string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
        {
            return [];
        }

        var directory = Path.GetDirectoryName(mediaPath);
        var mediaName = Path.GetFileNameWithoutExtension(mediaPath);
        if (string.IsNullOrWhiteSpace(directory) ||
            string.IsNullOrWhiteSpace(mediaName) ||
            !Directory.Exists(directory))
        {
            return [];
        }

        try
        {
            // For movie.mkv, movie.srt sorts before movie.en.srt, while movies.srt is skipped
            // because no dot follows the media name.
            return Directory
                .EnumerateFiles(directory, "*.srt", SearchOption.TopDirectoryOnly)
                .Where(path => IsMatchingSidecar(Path.GetFileNameWithoutExtension(path), mediaName))
                .OrderBy(path => GetPriority(Path.GetFileNameWithoutExtension(path), mediaName))
                .ThenBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaximumSubtitleFiles)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static bool IsMatchingSidecar(string subtitleName, string mediaName)
    {
        return subtitleName.Equals(mediaName, StringComparison.OrdinalIgnoreCase) ||
            subtitleName.StartsWith(mediaName + ".", StringComparison.OrdinalIgnoreCase);
    }

    private static int GetPriority(string subtitleName, string mediaName)
    {
        return subtitleName.Equals(mediaName, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }
}
