using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PririFen.Services;

/// <summary>
/// Detects hard-coded black matte bars without trimming active picture content.
/// </summary>
public sealed partial class BlackBarDetectionService
{
    /// <summary>
    /// Floor for small frames, where 1% of the frame is fewer than 8 pixels.
    /// </summary>
    private const int MinimumRemovedPixels = 8;

    private readonly string _configuredFfmpegPath;
    private readonly ExternalProcessRunner _processRunner;

    /// <summary>
    /// Initializes detection with the configured FFmpeg path and process runner.
    /// </summary>
    /// <param name="configuredFfmpegPath">User-configured FFmpeg path, if any.</param>
    /// <param name="processRunner">Process runner that prevents redirected-output deadlocks.</param>
    public BlackBarDetectionService(string configuredFfmpegPath, ExternalProcessRunner? processRunner = null)
    {
        _configuredFfmpegPath = configuredFfmpegPath;
        _processRunner = processRunner ?? new ExternalProcessRunner();
    }

    /// <summary>
    /// Detects a consensus crop by sampling multiple positions in the media.
    /// </summary>
    /// <param name="mediaPath">Path to the media file.</param>
    /// <param name="durationSeconds">Known playback duration.</param>
    /// <param name="cancellationToken">Cancels detection when playback changes media or closes.</param>
    /// <returns>A crop rectangle, or null when consistent black bars are not detected.</returns>
    public async Task<BlackBarCrop?> DetectAsync(string mediaPath, double durationSeconds, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(mediaPath))
        {
            return null;
        }

        // A missing FFmpeg yields null instead of an exception, so playback continues uncropped.
        string? ffmpegPath = new ExternalToolLocator(_configuredFfmpegPath).FindFfmpeg();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return null;
        }

        IReadOnlyList<double> samples = CreateSamplePositions(durationSeconds);
        List<BlackBarCrop> detectedCrops = [];
        try
        {
            foreach (double samplePosition in samples)
            {
                // Cancellation is checked between probes. OperationCanceledException is outside
                // the catch filter below, so it reaches the caller.
                cancellationToken.ThrowIfCancellationRequested();
                ExternalProcessResult result = await _processRunner
                    .RunAsync(ffmpegPath, CreateArguments(mediaPath, samplePosition), TimeSpan.FromSeconds(20), cancellationToken)
                    .ConfigureAwait(false);

                // A failed probe adds no crop but still counts in samples.Count, so failures count
                // against the majority.
                if (!result.IsSuccess)
                {
                    continue;
                }

                // cropdetect and showinfo both log to standard error.
                BlackBarCrop? crop = ParseSampleOutput(result.StandardError);
                if (crop?.HasBlackBars == true)
                {
                    detectedCrops.Add(crop);
                }
            }
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }

        return SelectConsensus(detectedCrops, samples.Count);
    }

    /// <summary>
    /// Parses the source size and FFmpeg crop reported by a cropdetect sample.
    /// </summary>
    /// <param name="output">Captured FFmpeg standard error.</param>
    /// <returns>The parsed crop, or null when either size or crop value is missing.</returns>
    public static BlackBarCrop? ParseSampleOutput(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        MatchCollection sizes = SourceSizeRegex().Matches(output);
        MatchCollection cropValues = CropRegex().Matches(output);
        if (sizes.Count == 0 || cropValues.Count == 0)
        {
            return null;
        }

        // With reset=0 cropdetect keeps accumulating, so the last reported values cover the most
        // frames.
        Match size = sizes[^1];
        Match cropValue = cropValues[^1];
        return new BlackBarCrop(
            ParseInt(cropValue.Groups[1].Value),
            ParseInt(cropValue.Groups[2].Value),
            ParseInt(cropValue.Groups[3].Value),
            ParseInt(cropValue.Groups[4].Value),
            ParseInt(size.Groups[1].Value),
            ParseInt(size.Groups[2].Value));
    }

    /// <summary>
    /// Requires a majority of sampled frames to agree before changing viewport.
    /// </summary>
    /// <param name="crops">Crops detected in different positions.</param>
    /// <param name="attemptedSampleCount">Total sample count including failed probes.</param>
    /// <returns>A consensus crop, or null for scenes with variable picture area.</returns>
    public static BlackBarCrop? SelectConsensus(IReadOnlyList<BlackBarCrop> crops, int attemptedSampleCount)
    {
        if (crops.Count == 0 || attemptedSampleCount <= 0)
        {
            return null;
        }

        // Strict majority of attempted samples: 3 samples need 2 matches, 1 sample needs 1.
        int required = attemptedSampleCount == 1 ? 1 : attemptedSampleCount / 2 + 1;
        BlackBarCrop? best = null;
        int bestCount = 0;
        foreach (BlackBarCrop candidate in crops)
        {
            // The count includes the candidate itself. Because the test is strict, a tie keeps the
            // earlier candidate.
            int count = crops.Count(other => candidate.IsEquivalentTo(other));
            if (count > bestCount)
            {
                best = candidate;
                bestCount = count;
            }
        }

        return bestCount >= required ? best : null;
    }

    private static IReadOnlyList<double> CreateSamplePositions(double durationSeconds)
    {
        if (durationSeconds <= 8)
        {
            // Short media get one probe near the middle, for example 6 s gives a seek to 2 s. Max
            // keeps the seek non-negative.
            return [Math.Max(0, durationSeconds / 2 - 1)];
        }

        // For example, 100 s gives probes at 19, 49 and 79 s.
        return [
            Math.Max(0, durationSeconds * 0.2 - 1),
            Math.Max(0, durationSeconds * 0.5 - 1),
            Math.Max(0, durationSeconds * 0.8 - 1)
        ];
    }

    private static IEnumerable<string> CreateArguments(string mediaPath, double samplePosition)
    {
        return [
            "-hide_banner",
            "-nostdin",
            "-ss",
            samplePosition.ToString("0.###", CultureInfo.InvariantCulture),
            "-i",
            mediaPath,
            "-t",
            "2",
            "-vf",
            "cropdetect=limit=24:round=2:reset=0,showinfo",
            "-an",
            "-sn",
            "-dn",
            "-f",
            "null",
            "-"
        ];
    }

    private static int ParseInt(string value)
    {
        // NumberStyles.None rejects signs and whitespace. Digit runs beyond int range throw
        // OverflowException.
        return int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// showinfo prints the decoded frame size as s:WxH.
    /// </summary>
    [GeneratedRegex(@"\bs:(\d+)x(\d+)\b", RegexOptions.CultureInvariant)]
    private static partial Regex SourceSizeRegex();

    /// <summary>
    /// cropdetect reports crop=W:H:X:Y in that order.
    /// </summary>
    [GeneratedRegex(@"\bcrop=(\d+):(\d+):(\d+):(\d+)\b", RegexOptions.CultureInvariant)]
    private static partial Regex CropRegex();

    /// <summary>
    /// Represents visible media extents and whether meaningful black bars are present.
    /// </summary>
    /// <param name="Width">Visible video width.</param>
    /// <param name="Height">Visible video height.</param>
    /// <param name="X">Visible crop origin X coordinate.</param>
    /// <param name="Y">Visible crop origin Y coordinate.</param>
    /// <param name="SourceWidth">Decoded frame width.</param>
    /// <param name="SourceHeight">Decoded frame height.</param>
    public sealed record BlackBarCrop(int Width, int Height, int X, int Y, int SourceWidth, int SourceHeight)
    {
        /// <summary>
        /// Gets a value indicating whether removed edges are visually meaningful.
        /// </summary>
        public bool HasBlackBars
        {
            get
            {
                // Crops keeping less than half of either dimension are rejected, e.g. below 960
                // wide for a 1920 source.
                if (Width <= 0 || Height <= 0 || SourceWidth <= 0 || SourceHeight <= 0 ||
                    Width > SourceWidth || Height > SourceHeight || Width < SourceWidth / 2 || Height < SourceHeight / 2)
                {
                    return false;
                }

                int removedWidth = SourceWidth - Width;
                int removedHeight = SourceHeight - Height;
                // For 1920x1080 the minimums are max(8, 20) = 20 columns and max(8, 11) = 11 rows.
                // Removing 8 rows (1072 high) is ignored, removing 280 rows (800 high) is not.
                int minimumWidth = Math.Max(MinimumRemovedPixels, (int)Math.Ceiling(SourceWidth * 0.01));
                int minimumHeight = Math.Max(MinimumRemovedPixels, (int)Math.Ceiling(SourceHeight * 0.01));
                return removedWidth >= minimumWidth || removedHeight >= minimumHeight;
            }
        }

        /// <summary>
        /// Gets VLC's border form (left+top+right+bottom): libvlc 3.x reads WxH+X+Y with W and H as the right and bottom edges.
        /// </summary>
        public string VlcGeometry => $"{X}+{Y}+{SourceWidth - Width - X}+{SourceHeight - Height - Y}";

        /// <summary>
        /// Tests whether two crop measurements describe the same picture extent.
        /// </summary>
        /// <param name="other">Crop to compare against.</param>
        /// <returns>True when dimensions and position are within detection tolerance.</returns>
        public bool IsEquivalentTo(BlackBarCrop other)
        {
            // Extents may drift by a few pixels between samples, but the source size must match
            // exactly.
            const int Tolerance = 4;
            return SourceWidth == other.SourceWidth &&
                SourceHeight == other.SourceHeight &&
                Math.Abs(Width - other.Width) <= Tolerance &&
                Math.Abs(Height - other.Height) <= Tolerance &&
                Math.Abs(X - other.X) <= Tolerance &&
                Math.Abs(Y - other.Y) <= Tolerance;
        }
    }
}
