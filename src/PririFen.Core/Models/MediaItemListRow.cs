/*
 * Turns media items into rows for display. FromMediaItem copies the display fields one by one, and
 * CreateRows merges the episodes of each series into one parent row whose SeriesEpisodes holds one
 * row per episode. The computed text properties format resolution, duration and bit rate, and
 * return an empty string when the underlying number is zero or negative. Year becomes a string
 * here, so a missing year shows as blank.
 */
namespace PririFen.Models;

public class MediaItemListRow
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string Genre { get; set; } = "";
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string EpisodeTitle { get; set; } = "";
    public string SeriesDescription { get; set; } = "";
    public string Description { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Country { get; set; } = "";
    public string Director { get; set; } = "";
    public string Actors { get; set; } = "";
    public string ActorPhotoRelativePaths { get; set; } = "";
    public string Studio { get; set; } = "";
    public string Dubbing { get; set; } = "";
    public string Subtitles { get; set; } = "";
    public int TmdbId { get; set; }
    public string ImdbId { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string OriginalLanguage { get; set; } = "";
    public int RuntimeMinutes { get; set; }
    public string Tagline { get; set; } = "";
    public double TmdbRating { get; set; }
    public int TmdbVoteCount { get; set; }
    public string PosterRelativePath { get; set; } = "";
    public string ThumbnailRelativePath { get; set; } = "";
    /// <summary>
    /// Text form of MediaItem.Year; FromMediaItem turns null into "".
    /// </summary>
    public string Year { get; set; } = "";
    public int Rating { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsWatched { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
    public string VideoQuality { get; set; } = "";
    public int DurationSeconds { get; set; }
    public string VideoCodec { get; set; } = "";
    public string AudioCodec { get; set; } = "";
    public int AudioChannels { get; set; }
    public string AudioLanguages { get; set; } = "";
    public string SubtitleLanguages { get; set; } = "";
    public string ContainerFormat { get; set; } = "";
    public string VideoMode { get; set; } = "2D";
    public string Projection { get; set; } = "Flat";
    public string StereoLayout { get; set; } = "None";
    public long VideoBitRate { get; set; }
    public long OverallBitRate { get; set; }
    public int LastPlaybackPositionSeconds { get; set; }
    public string BackdropRelativePath { get; set; } = "";
    public string LogoRelativePath { get; set; } = "";

    /// <summary>
    /// Filled only on series rows built by CreateRows; single-item rows and the episode rows
    /// themselves keep an empty list.
    /// </summary>
    public List<MediaItemListRow> SeriesEpisodes { get; set; } = [];

    public int SeriesEpisodeCount => SeriesEpisodes.Count;

    /// <summary>
    /// Counts distinct season numbers, with null counted as 0. Episodes in seasons 1, 1 and 2 plus
    /// one with no season give 3.
    /// </summary>
    public int SeriesSeasonCount => SeriesEpisodes
        .Select(episode => episode.SeasonNumber ?? 0)
        .Distinct()
        .Count();

    /// <summary>
    /// Both dimensions must be positive: 1920 and 1080 give "1920×1080", while a zero width gives
    /// "".
    /// </summary>
    public string VideoResolutionText => VideoWidth > 0 && VideoHeight > 0 ? $"{VideoWidth}×{VideoHeight}" : "";

    /// <summary>
    /// The pattern depends on length: 3725 seconds gives "1:02:05" and 125 seconds gives "2:05".
    /// </summary>
    public string DurationText => DurationSeconds > 0
        ? TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss")
        : "";

    /// <summary>
    /// Divides by 1000 and rounds to a whole number: 4,500,000 gives "4500 kb/s" and 1,499 gives "1
    /// kb/s".
    /// </summary>
    public string OverallBitRateText => OverallBitRate > 0 ? $"{OverallBitRate / 1000d:0} kb/s" : "";

    /// <summary>
    /// Copies field by field. MediaType, SeriesTitle, season details, file size, dates and
    /// portable-metadata fields are not carried over, SeriesEpisodes stays empty, and a field added
    /// to both classes must be added here as well.
    /// </summary>
    public static MediaItemListRow FromMediaItem(MediaItem item)
    {
        return new MediaItemListRow
        {
            Id = item.Id,
            Title = item.Title,
            RelativePath = item.RelativePath,
            Category = item.Category,
            Genre = item.Genre,
            SeasonNumber = item.SeasonNumber,
            EpisodeNumber = item.EpisodeNumber,
            EpisodeTitle = item.EpisodeTitle,
            SeriesDescription = item.SeriesDescription,
            Description = item.Description,
            Notes = item.Notes,
            Country = item.Country,
            Director = item.Director,
            Actors = item.Actors,
            ActorPhotoRelativePaths = item.ActorPhotoRelativePaths,
            Studio = item.Studio,
            Dubbing = item.Dubbing,
            Subtitles = item.Subtitles,
            TmdbId = item.TmdbId,
            ImdbId = item.ImdbId,
            OriginalTitle = item.OriginalTitle,
            OriginalLanguage = item.OriginalLanguage,
            RuntimeMinutes = item.RuntimeMinutes,
            Tagline = item.Tagline,
            TmdbRating = item.TmdbRating,
            TmdbVoteCount = item.TmdbVoteCount,
            PosterRelativePath = item.PosterRelativePath,
            ThumbnailRelativePath = item.ThumbnailRelativePath,
            Year = item.Year?.ToString() ?? "",
            Rating = item.Rating,
            IsFavorite = item.IsFavorite,
            IsWatched = item.IsWatched,
            VideoWidth = item.VideoWidth,
            VideoHeight = item.VideoHeight,
            VideoQuality = item.VideoQuality,
            DurationSeconds = item.DurationSeconds,
            VideoCodec = item.VideoCodec,
            AudioCodec = item.AudioCodec,
            AudioChannels = item.AudioChannels,
            AudioLanguages = item.AudioLanguages,
            SubtitleLanguages = item.SubtitleLanguages,
            ContainerFormat = item.ContainerFormat,
            VideoMode = item.VideoMode,
            Projection = item.Projection,
            StereoLayout = item.StereoLayout,
            VideoBitRate = item.VideoBitRate,
            OverallBitRate = item.OverallBitRate,
            LastPlaybackPositionSeconds = item.LastPlaybackPositionSeconds,
            BackdropRelativePath = item.BackdropRelativePath,
            LogoRelativePath = item.LogoRelativePath
        };
    }

    /// <summary>
    /// Creates display rows; the episodes of one series are grouped into one series row.
    /// </summary>
    public static List<MediaItemListRow> CreateRows(IEnumerable<MediaItem> items)
    {
        var rows = new List<MediaItemListRow>();
        // Series episodes share a key built from the trimmed, lower-cased series title, so " Lost"
        // and "LOST" land together; every other item keys on its own Id. GroupBy keeps groups in
        // the order their keys first appear in the input.
        foreach (var group in items.GroupBy(item => IsSeriesEpisode(item) ? "series:" + item.SeriesTitle.Trim().ToLowerInvariant() : "item:" + item.Id))
        {
            // The first item in input order supplies every field of the series row except Title,
            // so its description, poster and codec data stand for the whole series.
            var first = group.First();
            // The "item:" and "series:" prefixes keep each group to one kind, so checking the
            // first item is enough.
            if (!IsSeriesEpisode(first))
            {
                rows.Add(FromMediaItem(first));
                continue;
            }

            var seriesRow = FromMediaItem(first);
            // Uses the first episode's SeriesTitle as written, untrimmed, even though grouping
            // ignored case and outer spaces.
            seriesRow.Title = first.SeriesTitle;
            // Episodes sort by season, then by episode, with missing numbers treated as 0. OrderBy
            // is stable, so ties keep input order.
            seriesRow.SeriesEpisodes = group
                .OrderBy(episode => episode.SeasonNumber ?? 0)
                .ThenBy(episode => episode.EpisodeNumber ?? 0)
                .Select(FromMediaItem)
                .ToList();
            rows.Add(seriesRow);
        }

        // The final order is by Title using a current-culture, case-insensitive comparison, with
        // series rows and single items mixed together; equal titles keep their group order.
        return rows.OrderBy(row => row.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static bool IsSeriesEpisode(MediaItem item)
    {
        // A Series item with a blank SeriesTitle does not count as an episode and becomes its own
        // row.
        return item.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.SeriesTitle);
    }
}
