/*
 * Builds small JPEG thumbnails for media items in the library's thumbnails folder and records each
 * new path in the database. The batch path walks every stored item and skips any item whose
 * thumbnail file already exists, unless it is regenerating. It scales an existing poster when
 * there is one, and otherwise grabs a frame from the video at the configured second. A single item
 * can also be captured from its video at a chosen second. Both paths go through CreateThumbnail,
 * which runs FFmpeg synchronously and throws InvalidOperationException when no usable image
 * results. Stored relative paths are resolved through TryGetExistingFile, and the batch outcome
 * counts go into ThumbnailGenerationResult.
 */
using System.Globalization;
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services;

/// <summary>
/// Creates list thumbnails under thumbnails/ from an item's poster, else from a video frame, with FFmpeg.
/// </summary>
public sealed class ThumbnailGenerationService
{
    /// <summary>
    /// Output width in pixels; FFmpeg derives the height from the source aspect ratio through the
    /// scale filter in CreateThumbnail.
    /// </summary>
    private const int ThumbnailPixelWidth = 300;
    /// <summary>
    /// Passed to every FFmpeg run in CreateThumbnail as its time limit.
    /// </summary>
    private static readonly TimeSpan FfmpegTimeout = TimeSpan.FromMinutes(1);

    private readonly string _libraryRoot;
    private readonly DatabaseService _databaseService;
    /// <summary>
    /// The second of video captured in batch runs for items that have no poster file.
    /// </summary>
    private readonly int _captureSeconds;
    private readonly ExternalToolLocator _toolLocator;
    private readonly ExternalProcessRunner _processRunner = new();

    public ThumbnailGenerationService(string libraryRoot, DatabaseService databaseService, int captureSeconds, string ffmpegPath)
    {
        _libraryRoot = libraryRoot;
        _databaseService = databaseService;
        _captureSeconds = captureSeconds;
        _toolLocator = new ExternalToolLocator(ffmpegPath);
    }

    public ThumbnailGenerationResult GenerateMissingThumbnails()
    {
        return GenerateThumbnails(overwriteExisting: false);
    }

    public ThumbnailGenerationResult RegenerateThumbnails()
    {
        return GenerateThumbnails(overwriteExisting: true);
    }

    /// <summary>
    /// Captures the item's thumbnail from its video at the given second and stores it in the database.
    /// </summary>
    /// <returns>The new thumbnail path relative to the library root.</returns>
    public string GenerateVideoThumbnailForItem(MediaItemListRow item, int seconds)
    {
        // A missing video is reported as FileNotFoundException, while a missing FFmpeg or a failed
        // capture surface as InvalidOperationException; in each of these cases nothing is written
        // to the database.
        if (!TryGetExistingFile(item.RelativePath, out var videoPath))
        {
            throw new FileNotFoundException("The video file was not found.", item.RelativePath);
        }

        var ffmpegPath = _toolLocator.FindFfmpeg() ?? throw new InvalidOperationException("FFmpeg was not found.");
        var thumbnailRelativePath = CreateThumbnail(ffmpegPath, item.Id, videoPath, seconds);
        // The item's current poster path is passed back together with the new thumbnail path.
        _databaseService.UpdateMediaItemArtwork(item.Id, item.PosterRelativePath, thumbnailRelativePath);
        return thumbnailRelativePath;
    }

    private ThumbnailGenerationResult GenerateThumbnails(bool overwriteExisting)
    {
        var result = new ThumbnailGenerationResult();
        // Looked up once for the whole batch. A null result doesn't stop the loop; it turns each
        // remaining item into a counted skip or failure.
        var ffmpegPath = _toolLocator.FindFfmpeg();

        foreach (var item in _databaseService.GetAllMediaItems())
        {
            result.FoundItems++;
            // In missing-only mode an item counts as done only if its stored thumbnail path
            // resolves to an existing file, so a stale path is regenerated.
            if (!overwriteExisting && TryGetExistingFile(item.ThumbnailRelativePath, out _))
            {
                result.SkippedExistingThumbnails++;
                continue;
            }

            var hasPoster = TryGetExistingFile(item.PosterRelativePath, out var posterPath);
            string videoPath = "";
            // The video is looked up only when there is no poster, so videoPath stays empty
            // whenever hasPoster is true. Items with neither file count as missing video.
            if (!hasPoster && !TryGetExistingFile(item.RelativePath, out videoPath))
            {
                result.SkippedMissingVideoFiles++;
                continue;
            }

            // Items with a poster count as failures here, while items with only a video are
            // counted under SkippedMissingPosters.
            if (ffmpegPath is null)
            {
                // Without FFmpeg neither a poster can be scaled nor a frame captured.
                if (hasPoster)
                {
                    result.FailedThumbnails++;
                }
                else
                {
                    result.SkippedMissingPosters++;
                }

                continue;
            }

            try
            {
                // A poster is scaled as it is, with null seconds and so no seek. A video is sought
                // to the configured second before one frame is taken.
                var thumbnailRelativePath = hasPoster
                    ? CreateThumbnail(ffmpegPath, item.Id, posterPath, null)
                    : CreateThumbnail(ffmpegPath, item.Id, videoPath, _captureSeconds);
                _databaseService.UpdateMediaItemArtwork(item.Id, item.PosterRelativePath, thumbnailRelativePath);
                // Each success raises GeneratedThumbnails and one source counter, and a video
                // capture is counted under both GeneratedFromVideos and GeneratedFromFfmpeg. For
                // example, 3 posters and 2 videos give 5, 3, 2 and 2.
                result.GeneratedThumbnails++;
                if (hasPoster)
                {
                    result.GeneratedFromPosters++;
                }
                else
                {
                    result.GeneratedFromVideos++;
                    result.GeneratedFromFfmpeg++;
                }
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught, which is what CreateThumbnail throws
                // on a failed run; any other exception type leaves the loop and ends the batch.
                result.FailedThumbnails++;
            }
        }

        return result;
    }

    private string CreateThumbnail(string ffmpegPath, string itemId, string sourcePath, int? captureSeconds)
    {
        var thumbnailsDirectory = Path.Combine(_libraryRoot, "thumbnails");
        Directory.CreateDirectory(thumbnailsDirectory);
        // The name joins the item id with the local time to the millisecond, so each run writes a
        // new file instead of replacing the previous thumbnail.
        var thumbnailPath = Path.Combine(thumbnailsDirectory, $"{itemId}-{DateTime.Now:yyyyMMddHHmmssfff}.jpg");

        // FFmpeg logs only errors and ignores stdin, so it can't wait for console input, and
        // StandardError holds only error text for the exception message.
        List<string> arguments = ["-hide_banner", "-nostdin", "-v", "error"];
        if (captureSeconds is not null)
        {
            // Placed before -i, so FFmpeg seeks in the input before decoding. Invariant culture
            // keeps the number free of locale formatting.
            arguments.AddRange(["-ss", captureSeconds.Value.ToString(CultureInfo.InvariantCulture)]);
        }

        // Takes a single frame and scales it to 300 pixels wide, where -2 makes FFmpeg choose an
        // even height that keeps the aspect ratio. It encodes at JPEG quality 3 on a scale where
        // lower is better, and -y overwrites a file of the same name.
        arguments.AddRange(["-i", sourcePath, "-frames:v", "1", "-vf", $"scale={ThumbnailPixelWidth}:-2", "-q:v", "3", "-y", thumbnailPath]);
        // Blocks the calling thread until FFmpeg exits or the timeout passes.
        var result = _processRunner.RunAsync(ffmpegPath, arguments, FfmpegTimeout).GetAwaiter().GetResult();
        // A successful exit is not enough: the file must also exist and be non-empty. Any leftover
        // file is deleted before throwing, and File.Delete does nothing when the file is absent.
        if (!result.IsSuccess || !File.Exists(thumbnailPath) || new FileInfo(thumbnailPath).Length == 0)
        {
            // FFmpeg writes no frame when the capture time lies past the end of the video.
            File.Delete(thumbnailPath);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.StandardError)
                ? "FFmpeg produced no thumbnail."
                : result.StandardError.Trim());
        }

        // The path is stored relative to the library root, for example
        // thumbnails/<id>-<timestamp>.jpg with the platform's separator.
        return Path.GetRelativePath(_libraryRoot, thumbnailPath);
    }

    private bool TryGetExistingFile(string relativePath, out string fullPath)
    {
        // True only when the stored path resolves against the library root and the file exists on
        // disk.
        return MediaResourceResolver.TryResolvePath(_libraryRoot, relativePath, out fullPath) && File.Exists(fullPath);
    }
}

/// <summary>
/// Filled by GenerateThumbnails. FoundItems counts every item visited, including skipped and failed
/// ones.
/// </summary>
public sealed class ThumbnailGenerationResult
{
    public int FoundItems { get; set; }
    public int GeneratedThumbnails { get; set; }
    public int GeneratedFromPosters { get; set; }
    public int GeneratedFromVideos { get; set; }
    public int GeneratedFromFfmpeg { get; set; }
    public int GeneratedFromWindowsShell { get; set; }
    public int SkippedExistingThumbnails { get; set; }
    public int SkippedMissingPosters { get; set; }
    public int SkippedMissingVideoFiles { get; set; }
    public int FailedThumbnails { get; set; }
}
