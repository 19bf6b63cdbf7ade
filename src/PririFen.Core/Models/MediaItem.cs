/*
 * Holds the full record of one media file in a library as a mutable object. Text fields default to
 * empty strings and numbers to zero, so unset text never reads as null. The batch queue loads
 * these items from a library database, joins RelativePath with the library root to reach the file,
 * and compares FileHashSha256 during integrity checks. MediaItemListRow copies a subset of the
 * fields for display and groups items whose MediaType is Series by SeriesTitle.
 */
namespace PririFen.Models;

public class MediaItem
{
    /// <summary>
    /// New items get a hyphenated GUID string. CreateRows groups non-series items by this Id, so
    /// two items that share one collapse into a single row.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    /// <summary>
    /// Relative to the library root. The batch queue joins it with the root to get the full path
    /// and to match earlier report entries.
    /// </summary>
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string Genre { get; set; } = "";
    /// <summary>
    /// Compared with "Series" case-insensitively when list rows are built; any other value,
    /// including this default, becomes a standalone row.
    /// </summary>
    public string MediaType { get; set; } = "Movie";
    public string SeriesTitle { get; set; } = "";
    /// <summary>
    /// In list rows a null season or episode number sorts as 0, ahead of season 1.
    /// </summary>
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string EpisodeTitle { get; set; } = "";
    public string SeriesDescription { get; set; } = "";
    public string SeasonTitle { get; set; } = "";
    public string SeasonDescription { get; set; } = "";
    public string SeasonPosterRelativePath { get; set; } = "";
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
    public int TvmazeId { get; set; }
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
    /// Null when unknown; FromMediaItem turns null into an empty string.
    /// </summary>
    public int? Year { get; set; }
    public int Rating { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsWatched { get; set; }
    public DateTime? WatchedDate { get; set; }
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
    public long FileSize { get; set; }
    /// <summary>
    /// Taken from local time when the object is created, not UTC.
    /// </summary>
    public DateTime AddedDate { get; set; } = DateTime.Now;
    public int LastPlaybackPositionSeconds { get; set; }
    public DateTime? LastPlayedDate { get; set; }
    public bool HasPortableMetadata { get; set; }
    /// <summary>
    /// Stored as text; the default matches the name of EvrivoMetadataSyncStatus.NotChecked.
    /// </summary>
    public string PortableMetadataSyncStatus { get; set; } = "NotChecked";
    public DateTime? PortableMetadataLastCheckedDate { get; set; }
    public DateTime? PortableMetadataLastReadDate { get; set; }
    public DateTime? PortableMetadataLastWriteDate { get; set; }
    public int PortableMetadataSchemaVersion { get; set; }
    public int PortableMetadataRevision { get; set; }
    public string PortableMetadataFileFingerprint { get; set; } = "";
    public string PortableMetadataSyncedFingerprint { get; set; } = "";
    public string PortableMetadataLastError { get; set; } = "";
    /// <summary>
    /// Empty until a hash is recorded. Integrity checks compare it with a lowercase hex SHA-256 and
    /// report a mismatch only when it is non-empty.
    /// </summary>
    public string FileHashSha256 { get; set; } = "";
    public DateTime? FileHashLastCheckedDate { get; set; }
    public string BackdropRelativePath { get; set; } = "";
    public string LogoRelativePath { get; set; } = "";
    public string SmiMetadataJson { get; set; } = "";
}
