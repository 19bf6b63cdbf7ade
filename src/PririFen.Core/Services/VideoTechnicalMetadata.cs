/*
 * Holds technical facts about one video file: its size, duration, codecs, languages, bit rates,
 * streams and chapters. Strings start empty and lists start as empty lists, so no member starts
 * out null.
 */
namespace PririFen.Services;

public sealed class VideoTechnicalMetadata
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int DurationSeconds { get; set; }
    public string Quality { get; set; } = "";
    public string VideoCodec { get; set; } = "";
    public string AudioCodec { get; set; } = "";
    public int AudioChannels { get; set; }
    public string AudioLanguages { get; set; } = "";
    public string SubtitleLanguages { get; set; } = "";
    public string ContainerFormat { get; set; } = "";
    public long VideoBitRate { get; set; }
    public long OverallBitRate { get; set; }
    public List<MediaStreamMetadata> Streams { get; set; } = [];
    public List<VideoChapterMetadata> Chapters { get; set; } = [];
}

public sealed class VideoChapterMetadata
{
    /// <summary>
    /// Chapter start in seconds from the beginning of the video, fractions allowed.
    /// </summary>
    public double StartSeconds { get; set; }
    public string Title { get; set; } = "";
}
