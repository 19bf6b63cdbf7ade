/*
 * Rebuilds library records from the files on disk in two phases: a scan of the library, then a
 * per-item restore of embedded metadata. RecoverAsync runs the scan first and reads the media item
 * list from the database only after it finishes. Each item whose file still resolves under the
 * library root is handed to the restore service, and every item, restored or not, gets one result
 * record. Progress moves from Scanning to one Restoring report per item to Completed, and the
 * returned report pairs the scan result with all item results.
 */
using PririFen.Config;
using PririFen.Database;

namespace PririFen.Services;

/// <summary>
/// Rebuilds a library database from its files: scans the library, then restores each item from its embedded metadata.
/// </summary>
public sealed class PortableMetadataRecoveryService
{
    private readonly string _libraryRoot;
    private readonly DatabaseService _databaseService;
    private readonly string _ffmpegPath;
    private readonly IEnumerable<ImportMask> _importMasks;
    private readonly string _mkvToolNixPath;

    public PortableMetadataRecoveryService(
        string libraryRoot,
        DatabaseService databaseService,
        string ffmpegPath,
        IEnumerable<ImportMask> importMasks,
        string mkvToolNixPath)
    {
        _libraryRoot = libraryRoot;
        _databaseService = databaseService;
        _ffmpegPath = ffmpegPath;
        _importMasks = importMasks;
        _mkvToolNixPath = mkvToolNixPath;
    }

    public async Task<PortableMetadataRecoveryReport> RecoverAsync(
        IProgress<PortableMetadataRecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new PortableMetadataRecoveryProgress(PortableMetadataRecoveryStage.Scanning, 0, 0, ""));
        var scanner = new MediaScannerService(_libraryRoot, _databaseService, _ffmpegPath, _importMasks, _mkvToolNixPath);
        // The synchronous scan runs on a thread-pool thread so the caller is not blocked, and it
        // must finish before the item list below is read.
        var scanResult = await Task.Run(() => scanner.Scan(null, cancellationToken), cancellationToken);

        var restoreService = new EvrivoPortableMetadataRestoreService();
        var mediaItems = _databaseService.GetAllMediaItems();
        var results = new List<PortableMetadataRecoveryItemResult>();
        // ProcessedItems is the loop index, so it counts items finished before the current one.
        // With 3 items the reports read 0/3, 1/3, 2/3, and the final Completed report reads 3/3.
        for (var index = 0; index < mediaItems.Count; index++)
        {
            // Cancellation is checked once per item, before any work on it. Cancelling throws
            // instead of returning a partial report.
            cancellationToken.ThrowIfCancellationRequested();
            var item = mediaItems[index];
            progress?.Report(new PortableMetadataRecoveryProgress(
                PortableMetadataRecoveryStage.Restoring,
                index,
                mediaItems.Count,
                item.RelativePath));

            // Items whose path cannot be resolved, or whose file no longer exists, are recorded as
            // MissingFile and skipped without a restore attempt.
            if (!MediaResourceResolver.TryResolvePath(_libraryRoot, item.RelativePath, out var filePath) || !File.Exists(filePath))
            {
                results.Add(new PortableMetadataRecoveryItemResult
                {
                    RelativePath = item.RelativePath,
                    Status = PortableMetadataRecoveryItemStatus.MissingFile
                });
                continue;
            }

            var restoreResult = await restoreService.RestoreAsync(
                item,
                filePath,
                _libraryRoot,
                _databaseService,
                _mkvToolNixPath,
                false,
                cancellationToken);
            // A non-empty Error always gives Failed, even if some metadata was restored. Source
            // depends only on AnyMetadataRestored, so a Failed item can still report Embedded.
            results.Add(new PortableMetadataRecoveryItemResult
            {
                RelativePath = item.RelativePath,
                Status = restoreResult.Error.Length > 0
                    ? PortableMetadataRecoveryItemStatus.Failed
                    : restoreResult.AnyMetadataRestored
                        ? PortableMetadataRecoveryItemStatus.Restored
                        : PortableMetadataRecoveryItemStatus.NoMetadata,
                Source = restoreResult.AnyMetadataRestored
                    ? PortableMetadataRecoverySource.Embedded
                    : PortableMetadataRecoverySource.None,
                PosterRestored = restoreResult.PosterRestored,
                ActorPhotosRestored = restoreResult.ActorPhotosRestored,
                Message = restoreResult.Error
            });
        }

        progress?.Report(new PortableMetadataRecoveryProgress(
            PortableMetadataRecoveryStage.Completed,
            mediaItems.Count,
            mediaItems.Count,
            ""));
        return new PortableMetadataRecoveryReport(scanResult, results);
    }
}

public enum PortableMetadataRecoveryStage
{
    Scanning,
    Restoring,
    Completed
}

public enum PortableMetadataRecoveryItemStatus
{
    Restored,
    NoMetadata,
    MissingFile,
    Failed
}

public enum PortableMetadataRecoverySource
{
    None,
    Embedded
}

/// <summary>
/// ProcessedItems is zero-based during Restoring and equals TotalItems only in the Completed
/// report.
/// </summary>
public sealed record PortableMetadataRecoveryProgress(
    PortableMetadataRecoveryStage Stage,
    int ProcessedItems,
    int TotalItems,
    string RelativePath);

/// <summary>
/// Message holds the restore error text. It stays empty for successful items and for MissingFile
/// items.
/// </summary>
public sealed class PortableMetadataRecoveryItemResult
{
    public string RelativePath { get; init; } = "";
    public PortableMetadataRecoveryItemStatus Status { get; init; }
    public PortableMetadataRecoverySource Source { get; init; }
    public bool PosterRestored { get; init; }
    public int ActorPhotosRestored { get; init; }
    public string Message { get; init; } = "";
}
