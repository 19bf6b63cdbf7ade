/*
 * Produces and finds MP4 copies of catalog items with H.264 video and AAC audio, stored under
 * dlna-cache in the item's library root. Each copy is named by a hash of the item's relative path
 * and the chosen video and audio stream indices, so GetStatus, TryGetPreparedPath and PrepareAsync
 * all derive the same path for the same selection. PrepareAsync locates FFmpeg and converts into a
 * unique temporary file while a side loop polls FFmpeg's progress file. Only a successful run is
 * moved onto the cache path.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PririFen.Services.MediaServer;

/// <summary>
/// Makes MP4 (H.264 + AAC) copies that TVs and browsers play, kept in dlna-cache beside the library.
/// </summary>
public sealed class DlnaCompatibilityService
{
    private const string CacheDirectoryName = "dlna-cache";
    private static readonly TimeSpan ConversionTimeout = TimeSpan.FromHours(6);
    private readonly string _configuredFfmpegPath;
    private readonly ExternalProcessRunner _processRunner = new();

    public DlnaCompatibilityService(string configuredFfmpegPath = "")
    {
        _configuredFfmpegPath = configuredFfmpegPath;
    }

    /// <summary>
    /// Says whether a compatible copy of the item's default tracks exists.
    /// </summary>
    public static DlnaCompatibilityStatus GetStatus(MediaCatalogItem item) => GetStatus(item, null, null);

    /// <summary>
    /// A blank codec counts as compatible, so an item with an unknown video codec and AAC audio
    /// returns true.
    /// </summary>
    public static bool HasPreferredCompatibleTracks(MediaCatalogItem item)
    {
        var videoCodec = item.MediaItem.VideoCodec;
        var audioCodec = item.MediaItem.AudioCodec;
        return (string.IsNullOrWhiteSpace(videoCodec) || IsH264(videoCodec))
            && (string.IsNullOrWhiteSpace(audioCodec) || IsAac(audioCodec));
    }

    public static bool RequiresConversion(DlnaPlaybackResource resource)
    {
        // Direct play needs both preferred tracks and an MP4 MIME type, so H.264/AAC in any other
        // container still needs conversion.
        return !resource.HasPreferredCompatibleTracks
            || !resource.MimeType.Equals("video/mp4", StringComparison.OrdinalIgnoreCase);
    }

    public bool TryGetPreparedPath(MediaCatalogItem item, out string path) => TryGetPreparedPath(item, null, null, out path);

    public bool TryGetPreparedPath(MediaCatalogItem item, int? audioStreamIndex, int? videoStreamIndex, out string path)
    {
        var status = GetStatus(item, audioStreamIndex, videoStreamIndex);
        path = status.Exists ? status.Path : "";
        return status.Exists;
    }

    public async Task<DlnaCompatibilityPreparationResult> PrepareAsync(
        MediaCatalogItem item,
        IProgress<DlnaCompatibilityProgress>? progress,
        CancellationToken cancellationToken = default,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        var status = GetStatus(item, audioStreamIndex, videoStreamIndex);
        // A copy already on disk is reported as complete and cached, and FFmpeg is not started.
        if (status.Exists)
        {
            progress?.Report(new DlnaCompatibilityProgress(100));
            return new DlnaCompatibilityPreparationResult(true, true, "");
        }

        var ffmpegPath = new ExternalToolLocator(_configuredFfmpegPath).FindFfmpeg();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return new DlnaCompatibilityPreparationResult(false, false, "FFmpeg was not found.");
        }

        // The cache directory is created only after FFmpeg is found, so a failed lookup leaves the
        // library untouched.
        Directory.CreateDirectory(Path.GetDirectoryName(status.Path)!);
        // A GUID-based temporary name keeps concurrent conversions of the same selection from
        // writing the same file. The cache path only ever receives a finished file through the
        // move below.
        var temporaryPath = status.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var progressPath = temporaryPath + ".progress";
        // Linked, so the progress loop stops when the caller cancels and also when the finally
        // block cancels it.
        using var progressCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var progressLoop = ReportProgressAsync(progressPath, item.MediaItem.DurationSeconds, progress, progressCancellation.Token);
        try
        {
            var result = await _processRunner.RunAsync(
                ffmpegPath,
                CreateArguments(item, audioStreamIndex, videoStreamIndex, temporaryPath, progressPath),
                ConversionTimeout,
                cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess || !File.Exists(temporaryPath))
            {
                var error = result.StandardError.Trim();
                return new DlnaCompatibilityPreparationResult(false, false, error.Length == 0 ? "FFmpeg conversion failed." : error);
            }

            File.Move(temporaryPath, status.Path, true);
        }
        finally
        {
            // Whether the run succeeds, fails or throws, the progress loop is stopped and awaited
            // first, and then both side files are deleted. After a successful move, the temporary
            // file no longer exists.
            progressCancellation.Cancel();
            await progressLoop.ConfigureAwait(false);
            File.Delete(temporaryPath);
            File.Delete(progressPath);
        }

        // Reported once the progress loop has stopped, so no late share of the duration follows it.
        progress?.Report(new DlnaCompatibilityProgress(100));
        return new DlnaCompatibilityPreparationResult(true, false, "");
    }

    private static DlnaCompatibilityStatus GetStatus(MediaCatalogItem item, int? audioStreamIndex, int? videoStreamIndex)
    {
        var key = $"{item.MediaItem.RelativePath}|video:{videoStreamIndex?.ToString(CultureInfo.InvariantCulture) ?? "auto"}|audio:{audioStreamIndex?.ToString(CultureInfo.InvariantCulture) ?? "auto"}";
        // Example: the key "Movies/a.mkv|video:auto|audio:auto" is hashed with SHA-256, and the
        // first 24 hex digits in lowercase name the file. Choosing explicit stream indices
        // therefore gives a separate cache entry.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24].ToLowerInvariant();
        var path = Path.Combine(item.LibraryRoot, CacheDirectoryName, hash + ".mp4");
        // An item whose media is unavailable is reported as not prepared, even when the cached
        // file exists.
        var exists = item.IsMediaAvailable && File.Exists(path);
        return new DlnaCompatibilityStatus(exists, path);
    }

    private static List<string> CreateArguments(
        MediaCatalogItem item,
        int? audioStreamIndex,
        int? videoStreamIndex,
        string outputPath,
        string progressPath)
    {
        // Stream copy is used only for default streams. An explicitly chosen stream is always
        // re-encoded, because the item's recorded codecs are not checked against it.
        var copyVideo = videoStreamIndex is null && IsH264(item.MediaItem.VideoCodec);
        var copyAudio = audioStreamIndex is null && IsAac(item.MediaItem.AudioCodec);
        // The default mapping takes the first video stream and, through the trailing ?, the first
        // audio stream only if one exists. Explicit indices are absolute stream numbers in input
        // 0. Subtitle and data streams are dropped.
        var arguments = new List<string>
        {
            "-v", "error", "-nostdin", "-y", "-i", item.MediaPath,
            "-map", videoStreamIndex is null ? "0:v:0" : $"0:{videoStreamIndex}",
            "-map", audioStreamIndex is null ? "0:a:0?" : $"0:{audioStreamIndex}",
            "-sn", "-dn"
        };
        arguments.AddRange(copyVideo
            ? ["-c:v", "copy"]
            : ["-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p", "-profile:v", "high", "-level:v", "4.1"]);
        arguments.AddRange(copyAudio ? ["-c:a", "copy"] : ["-c:a", "aac", "-b:a", "192k", "-ac", "2"]);
        // +faststart moves the MP4 index to the front of the file. -progress makes FFmpeg write
        // key=value progress lines to the side file that ReportProgressAsync reads.
        arguments.AddRange(["-movflags", "+faststart", "-progress", progressPath, "-f", "mp4", outputPath]);
        return arguments;
    }

    /// <summary>
    /// Reads FFmpeg's -progress file while the conversion runs and reports the share of the duration written so far.
    /// </summary>
    private static async Task ReportProgressAsync(
        string progressPath,
        int durationSeconds,
        IProgress<DlnaCompatibilityProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Without a receiver or a positive duration, no percentage can be computed, so the method
        // returns at once.
        if (progress is null || durationSeconds <= 0)
        {
            return;
        }

        try
        {
            while (true)
            {
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                if (!File.Exists(progressPath))
                {
                    continue;
                }

                // Shared read, write and delete access lets FFmpeg keep appending while the file
                // is read and lets cleanup delete it.
                using var reader = new StreamReader(new FileStream(progressPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                var outTime = (await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false))
                    .Split('\n')
                    .LastOrDefault(line => line.StartsWith("out_time_us=", StringComparison.Ordinal));
                if (long.TryParse(outTime?["out_time_us=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds))
                {
                    // Dividing out_time_us by 10,000 gives hundredths of a second, so dividing
                    // again by the duration in seconds gives a percentage. Example: 30,000,000 µs
                    // over 120 s gives 3,000 / 120 = 25. The cap of 99 leaves 100 to the report
                    // made after the move.
                    progress.Report(new DlnaCompatibilityProgress(Math.Clamp(microseconds / 10_000d / durationSeconds, 0, 99)));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool IsH264(string codec)
    {
        // These are substring checks, so "h264", "H.264" and "avc1" all match.
        return codec.Contains("h264", StringComparison.OrdinalIgnoreCase)
            || codec.Contains("h.264", StringComparison.OrdinalIgnoreCase)
            || codec.Contains("avc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAac(string codec) => codec.Contains("aac", StringComparison.OrdinalIgnoreCase);
}

public sealed record DlnaCompatibilityProgress(double Percent);

public sealed record DlnaCompatibilityStatus(bool Exists, string Path);

/// <summary>
/// IsCached is true only when the copy already existed and no conversion ran.
/// </summary>
public sealed record DlnaCompatibilityPreparationResult(bool IsSuccess, bool IsCached, string Error);
