/*
 * Deletes image files under the library root's posters, thumbnails, backdrops and logos folders
 * when no media item in the database refers to them. CleanupUnusedPosters loads every media item
 * and builds a case-insensitive set of full paths for each image kind. It then walks each folder
 * recursively, keeping files that are in the set and deleting the rest. The counts for each kind
 * are written into a PosterCleanupResult through setter callbacks.
 */
using PririFen.Database;

namespace PririFen.Services;

public class PosterCleanupResult
{
    public int FoundPosterFiles { get; set; }

    public int UsedPosterFiles { get; set; }

    public int DeletedPosterFiles { get; set; }

    public int FailedDeletePosterFiles { get; set; }

    public int FoundThumbnailFiles { get; set; }

    public int UsedThumbnailFiles { get; set; }

    public int DeletedThumbnailFiles { get; set; }

    public int FailedDeleteThumbnailFiles { get; set; }

    public int FoundBackdropFiles { get; set; }

    public int UsedBackdropFiles { get; set; }

    public int DeletedBackdropFiles { get; set; }

    public int FailedDeleteBackdropFiles { get; set; }

    public int FoundLogoFiles { get; set; }

    public int UsedLogoFiles { get; set; }

    public int DeletedLogoFiles { get; set; }

    public int FailedDeleteLogoFiles { get; set; }

    /// <summary>
    /// Totals across the four image kinds, computed on read from the per-kind fields.
    /// </summary>
    public int DeletedFiles => DeletedPosterFiles + DeletedThumbnailFiles + DeletedBackdropFiles + DeletedLogoFiles;

    public int FailedDeleteFiles => FailedDeletePosterFiles + FailedDeleteThumbnailFiles + FailedDeleteBackdropFiles + FailedDeleteLogoFiles;
}

public class PosterCleanupService
{
    private readonly DatabaseService _databaseService;
    private readonly string _libraryRoot;

    public PosterCleanupService(
        string libraryRoot,
        DatabaseService databaseService)
    {
        _libraryRoot = libraryRoot;
        _databaseService = databaseService;
    }

    public PosterCleanupResult CleanupUnusedPosters()
    {
        var result = new PosterCleanupResult();
        var items = _databaseService.GetAllMediaItems();
        // Season posters go into the same set as item posters, so a file referenced as either kind
        // survives cleanup of the posters folder.
        var usedPosterPaths = GetUsedPaths(items.Select(item => item.PosterRelativePath).Concat(items.Select(item => item.SeasonPosterRelativePath)));
        var usedThumbnailPaths = GetUsedPaths(items.Select(item => item.ThumbnailRelativePath));
        var usedBackdropPaths = GetUsedPaths(items.Select(item => item.BackdropRelativePath));
        var usedLogoPaths = GetUsedPaths(items.Select(item => item.LogoRelativePath));

        // Used counts are distinct resolved paths, so two items sharing one poster count once, and
        // a referenced file need not exist on disk.
        result.UsedPosterFiles = usedPosterPaths.Count;
        result.UsedThumbnailFiles = usedThumbnailPaths.Count;
        result.UsedBackdropFiles = usedBackdropPaths.Count;
        result.UsedLogoFiles = usedLogoPaths.Count;

        CleanupDirectory(
            Path.Combine(_libraryRoot, "posters"),
            usedPosterPaths,
            found => result.FoundPosterFiles = found,
            deleted => result.DeletedPosterFiles = deleted,
            failed => result.FailedDeletePosterFiles = failed);

        CleanupDirectory(
            Path.Combine(_libraryRoot, "thumbnails"),
            usedThumbnailPaths,
            found => result.FoundThumbnailFiles = found,
            deleted => result.DeletedThumbnailFiles = deleted,
            failed => result.FailedDeleteThumbnailFiles = failed);

        CleanupDirectory(
            Path.Combine(_libraryRoot, "backdrops"),
            usedBackdropPaths,
            found => result.FoundBackdropFiles = found,
            deleted => result.DeletedBackdropFiles = deleted,
            failed => result.FailedDeleteBackdropFiles = failed);

        CleanupDirectory(
            Path.Combine(_libraryRoot, "logos"),
            usedLogoPaths,
            found => result.FoundLogoFiles = found,
            deleted => result.DeletedLogoFiles = deleted,
            failed => result.FailedDeleteLogoFiles = failed);

        return result;
    }

    /// <summary>
    /// Blank entries are dropped, the rest are resolved to full paths, and any that resolve outside
    /// the library root are discarded. The set ignores case when matching the paths enumerated from
    /// disk.
    /// </summary>
    private HashSet<string> GetUsedPaths(IEnumerable<string?> relativePaths)
    {
        return relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => GetSafeFullPath(path!))
            .Where(path => path != null)
            .Cast<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void CleanupDirectory(
        string directoryPath,
        HashSet<string> usedPaths,
        Action<int> setFoundFiles,
        Action<int> setDeletedFiles,
        Action<int> setFailedDeleteFiles)
    {
        var foundFiles = 0;
        var deletedFiles = 0;
        var failedDeleteFiles = 0;

        // A missing folder still reports zeros, so the result fields are set for every kind.
        if (!Directory.Exists(directoryPath))
        {
            setFoundFiles(foundFiles);
            setDeletedFiles(deletedFiles);
            setFailedDeleteFiles(failedDeleteFiles);
            return;
        }

        // Subfolders are searched too, and each file counts as found whether it is kept, deleted
        // or fails to delete.
        foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories))
        {
            foundFiles++;

            // The path is normalised to the same full form that GetSafeFullPath produces;
            // otherwise lookups in usedPaths would miss and referenced files would be deleted.
            var fullPath = Path.GetFullPath(filePath);
            if (usedPaths.Contains(fullPath))
            {
                continue;
            }

            // IO and permission errors are only tallied, so one locked file does not stop the
            // rest; other exceptions propagate out of CleanupUnusedPosters.
            try
            {
                File.Delete(fullPath);
                deletedFiles++;
            }
            catch (IOException)
            {
                failedDeleteFiles++;
            }
            catch (UnauthorizedAccessException)
            {
                failedDeleteFiles++;
            }
        }

        setFoundFiles(foundFiles);
        setDeletedFiles(deletedFiles);
        setFailedDeleteFiles(failedDeleteFiles);
    }

    /// <summary>
    /// Returns null when the combined path escapes the root. For example, with root "/data/lib" the
    /// relative path "../x.jpg" resolves to "/data/x.jpg", which fails the prefix check.
    /// </summary>
    private string? GetSafeFullPath(string relativePath)
    {
        var libraryRoot = Path.GetFullPath(_libraryRoot);
        var fullPath = Path.GetFullPath(Path.Combine(_libraryRoot, relativePath));

        return fullPath.StartsWith(
                   libraryRoot,
                   StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }
}
