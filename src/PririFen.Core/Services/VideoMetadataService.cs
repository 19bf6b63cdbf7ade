/*
 * Runs FFprobe on a video file and turns its JSON report of format, streams and chapters into a
 * VideoTechnicalMetadata. ReadMetadataAsync finds FFprobe, runs it with a time limit and passes
 * the parsed root to CreateMetadata. CreateMetadata builds one MediaStreamMetadata per stream,
 * then takes the headline fields from the first real video stream and the first audio stream. The
 * lookup helpers read a property as text and parse numbers from that text, so values written as
 * JSON strings and as JSON numbers are handled alike, and missing values become empty text or 0.
 * An expected failure gives null instead of metadata.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace PririFen.Services;

/// <summary>
/// Reads technical metadata of a video file with the FFprobe found beside the configured FFmpeg.
/// </summary>
public sealed class VideoMetadataService
{
    /// <summary>
    /// The time limit for a single FFprobe run.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    private readonly ExternalToolLocator _toolLocator;
    private readonly ExternalProcessRunner _processRunner = new();

    public VideoMetadataService(string ffmpegPath)
    {
        _toolLocator = new ExternalToolLocator(ffmpegPath);
    }

    public VideoTechnicalMetadata? ReadMetadata(string filePath)
    {
        // Blocks the caller until the asynchronous probe finishes.
        return ReadMetadataAsync(filePath).GetAwaiter().GetResult();
    }

    public async Task<VideoTechnicalMetadata?> ReadMetadataAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var ffprobePath = _toolLocator.FindFfprobe();
        // A missing FFprobe or a missing file returns null; no exception is raised for either.
        if (ffprobePath is null || !File.Exists(filePath))
        {
            return null;
        }

        // Only Win32Exception, IOException and JsonException are turned into null below.
        // Cancellation and any other exception reach the caller.
        try
        {
            // Requests JSON output with format, streams and chapters and logs only errors, so
            // standard output holds a single JSON document.
            var result = await _processRunner.RunAsync(
                ffprobePath,
                ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", filePath],
                ProbeTimeout,
                cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                return null;
            }

            using var document = JsonDocument.Parse(result.StandardOutput);
            return CreateMetadata(document.RootElement);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or JsonException)
        {
            return null;
        }
    }

    private static VideoTechnicalMetadata CreateMetadata(JsonElement root)
    {
        // The raw stream elements are kept beside the converted streams because the video bit rate
        // is read from the raw element. Both lists share the same order, so videoIndex addresses
        // either one.
        List<JsonElement> streamElements = root.TryGetProperty("streams", out var streamArray)
            ? streamArray.EnumerateArray().ToList()
            : [];
        var streams = streamElements.Select(CreateStream).ToList();
        // With no format object, format is a default element and every lookup on it returns empty
        // text or 0.
        var format = root.TryGetProperty("format", out var formatElement) ? formatElement : default;
        // Streams marked attached_pic, such as embedded cover art, are also video streams and are
        // skipped, so the first stream of actual video is used.
        var videoIndex = streams.FindIndex(stream => stream.Type == "video" && !stream.IsAttachedPicture);
        var video = videoIndex >= 0 ? streams[videoIndex] : null;
        // Audio fields come from the first audio stream in file order, whatever its default flag.
        var audio = streams.FirstOrDefault(stream => stream.Type == "audio");

        // Duration is rounded to whole seconds, so 5400.6 becomes 5401. Quality stays empty when
        // there is no video stream, and the language lists cover all audio and subtitle streams.
        return new VideoTechnicalMetadata
        {
            Width = video?.Width ?? 0,
            Height = video?.Height ?? 0,
            DurationSeconds = (int)Math.Round(GetDouble(format, "duration")),
            Quality = video is null ? "" : GetQualityLabel(video.Width, video.Height),
            VideoCodec = video?.Codec ?? "",
            AudioCodec = audio?.Codec ?? "",
            AudioChannels = audio?.Channels ?? 0,
            AudioLanguages = JoinLanguages(streams.Where(stream => stream.Type == "audio")),
            SubtitleLanguages = JoinLanguages(streams.Where(stream => stream.Type == "subtitle")),
            ContainerFormat = GetContainerLabel(GetString(format, "format_name")),
            VideoBitRate = videoIndex >= 0 ? GetBitRate(streamElements[videoIndex]) : 0,
            OverallBitRate = (long)GetDouble(format, "bit_rate"),
            Streams = streams,
            Chapters = root.TryGetProperty("chapters", out var chapters)
                ? chapters.EnumerateArray()
                    .Select(chapter => new VideoChapterMetadata
                    {
                        StartSeconds = GetDouble(chapter, "start_time"),
                        Title = GetTag(chapter, "title")
                    })
                    .ToList()
                : []
        };
    }

    private static MediaStreamMetadata CreateStream(JsonElement stream)
    {
        // A missing disposition leaves a default element, so all three flags read false.
        var disposition = stream.TryGetProperty("disposition", out var value) ? value : default;
        // Numeric fields are parsed from text and cast to int, which drops fractions. FrameRate
        // uses avg_frame_rate and falls back to r_frame_rate when the average isn't positive, for
        // example when it is "0/0".
        return new MediaStreamMetadata
        {
            Index = (int)GetDouble(stream, "index"),
            Width = (int)GetDouble(stream, "width"),
            Height = (int)GetDouble(stream, "height"),
            FrameRate = ParseRate(GetString(stream, "avg_frame_rate")) is > 0 and var rate
                ? rate
                : ParseRate(GetString(stream, "r_frame_rate")),
            BitDepth = (int)GetDouble(stream, "bits_per_raw_sample"),
            Channels = (int)GetDouble(stream, "channels"),
            IsDefault = GetDouble(disposition, "default") == 1,
            IsForced = GetDouble(disposition, "forced") == 1,
            IsAttachedPicture = GetDouble(disposition, "attached_pic") == 1,
            Type = GetString(stream, "codec_type"),
            Codec = GetString(stream, "codec_name"),
            Profile = GetString(stream, "profile"),
            Language = GetTag(stream, "language"),
            Title = GetTag(stream, "title"),
            PixelFormat = GetString(stream, "pix_fmt"),
            ColorSpace = GetString(stream, "color_space"),
            ColorTransfer = GetString(stream, "color_transfer"),
            ColorPrimaries = GetString(stream, "color_primaries"),
            ChannelLayout = GetString(stream, "channel_layout")
        };
    }

    private static string GetQualityLabel(int width, int height)
    {
        // Either dimension is enough for a tier, so wide but short frames rate by width: 1920x800
        // gives "1080p", 1440x1080 also gives "1080p" and 1280x536 gives "720p".
        return width >= 3840 || height >= 2160 ? "4K"
            : width >= 1920 || height >= 1080 ? "1080p"
            : width >= 1280 || height >= 720 ? "720p"
            : "SD";
    }

    private static string GetContainerLabel(string formatName)
    {
        // Only the first comma-separated name is used, so "mov,mp4,m4a" becomes "MP4/MOV",
        // "matroska,webm" becomes "MKV/WebM", "avi" becomes "AVI" and empty text stays empty.
        var name = formatName.Split(',')[0];
        return name switch
        {
            "matroska" => "MKV/WebM",
            "mov" => "MP4/MOV",
            _ => name.ToUpperInvariant()
        };
    }

    private static string JoinLanguages(IEnumerable<MediaStreamMetadata> streams)
    {
        // Empty and "und" languages are left out, and repeats are merged ignoring case while the
        // first spelling is kept. For example, eng, ENG, und, ger gives "eng, ger".
        return string.Join(", ", streams
            .Select(stream => stream.Language)
            .Where(language => language.Length > 0 && !language.Equals("und", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static long GetBitRate(JsonElement stream)
    {
        // Matroska keeps stream bit rates only in the BPS statistics tag written by mkvmerge.
        var bitRate = (long)GetDouble(stream, "bit_rate");
        // NumberStyles.None accepts plain digits only, so a tag with a sign, spaces or a decimal
        // point gives 0.
        return bitRate > 0
            ? bitRate
            : long.TryParse(GetTag(stream, "BPS"), NumberStyles.None, CultureInfo.InvariantCulture, out var tagged) ? tagged : 0;
    }

    private static double ParseRate(string value)
    {
        // Expects "numerator/denominator": "24000/1001" gives about 23.976 and "25/1" gives 25,
        // while "0/0", "25" or other text give 0.
        var parts = value.Split('/');
        return parts.Length == 2
               && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
               && denominator > 0
            ? numerator / denominator
            : 0;
    }

    private static string GetTag(JsonElement element, string name)
    {
        // Tags are read from a nested "tags" object, and their names are matched case-sensitively.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty("tags", out var tags)
            ? GetString(tags, name)
            : "";
    }

    private static string GetString(JsonElement element, string name)
    {
        // Strings come back untrimmed and any other kind as raw JSON text, so the number 2 reads
        // as "2" and GetDouble can parse it back.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText()
            : "";
    }

    private static double GetDouble(JsonElement element, string name)
    {
        // Parses the text form, so "5000000" and 5000000 give the same value, and text such as
        // "N/A" gives 0.
        return double.TryParse(GetString(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }
}
