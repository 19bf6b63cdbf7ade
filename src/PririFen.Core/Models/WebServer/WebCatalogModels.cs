/*
 * Defines the data shapes for the web catalog. WebCatalogRequest carries mutable filter, sort and
 * paging input, and WebCatalogPage returns the results together with fields that mirror each
 * filter, plus option lists and paging totals. Card, detail, season and episode classes describe
 * items and series, and positional records describe tracks, chapters, actor photos and the next
 * episode. The response types are sealed with init-only properties and empty-list defaults, so
 * they are fixed once built and never hold null collections.
 */
namespace PririFen.Models.WebServer;

/// <summary>
/// Each value names one change to a user's favorite, watched or progress state.
/// </summary>
public enum WebMediaStateAction
{
    AddFavorite,
    RemoveFavorite,
    MarkWatched,
    ResetProgress
}

/// <summary>
/// Uses set accessors so a request can be filled field by field; empty strings and a null Year are
/// the defaults of a fresh request.
/// </summary>
public sealed class WebCatalogRequest
{
    public string LibraryId { get; set; } = "";
    public string Category { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string Genre { get; set; } = "";
    public int? Year { get; set; }
    public string Quality { get; set; } = "";
    public string Dubbing { get; set; } = "";
    public string Subtitles { get; set; } = "";
    public bool FavoriteOnly { get; set; }
    public string WatchState { get; set; } = "";
    public string SortBy { get; set; } = "";
    public string SortDirection { get; set; } = "";
    /// <summary>
    /// Paging starts at page 1 with 24 items per page by default; this class enforces no range on
    /// either value.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 24;
}

public sealed class WebCatalogPage
{
    public IReadOnlyList<WebCatalogNavigationLibrary> Navigation { get; init; } = [];
    public IReadOnlyList<WebCatalogCard> Items { get; init; } = [];
    public string SelectedLibraryId { get; init; } = "";
    public string SelectedCategory { get; init; } = "";
    public string SearchText { get; init; } = "";
    public string SelectedGenre { get; init; } = "";
    public int? SelectedYear { get; init; }
    public string SelectedQuality { get; init; } = "";
    public string SelectedDubbing { get; init; } = "";
    public string SelectedSubtitles { get; init; } = "";
    public bool FavoriteOnly { get; init; }
    public string SelectedWatchState { get; init; } = "";
    public string SelectedSortBy { get; init; } = "";
    public string SelectedSortDirection { get; init; } = "";
    public IReadOnlyList<string> GenreOptions { get; init; } = [];
    public IReadOnlyList<int> YearOptions { get; init; } = [];
    public IReadOnlyList<string> QualityOptions { get; init; } = [];
    /// <summary>
    /// Unlike in the request, these paging fields have no defaults and stay 0 until set.
    /// </summary>
    public int PageNumber { get; init; }
    public int PageSize { get; init; }
    public int TotalItems { get; init; }
    public int TotalPages { get; init; }
}

public sealed class WebCatalogNavigationLibrary
{
    public string LibraryId { get; init; } = "";
    public string LibraryName { get; init; } = "";
    public IReadOnlyList<string> Categories { get; init; } = [];
}

public sealed class WebCatalogCard
{
    public string CardId { get; init; } = "";
    public string ArtworkObjectId { get; init; } = "";
    public string Title { get; init; } = "";
    public string LibraryId { get; init; } = "";
    public string LibraryName { get; init; } = "";
    public string Category { get; init; } = "";
    public string Genre { get; init; } = "";
    public string Actors { get; init; } = "";
    /// <summary>
    /// Year stays a nullable int here, unlike the string Year of MediaItemListRow.
    /// </summary>
    public int? Year { get; init; }
    public string VideoQuality { get; init; } = "";
    public string Dubbing { get; init; } = "";
    public string Subtitles { get; init; } = "";
    /// <summary>
    /// A double here, while MediaItem.Rating is an int.
    /// </summary>
    public double Rating { get; init; }
    public DateTime AddedDate { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsWatched { get; init; }
    public double PlaybackProgressPercent { get; init; }
    public bool IsSeries { get; init; }
    public int SeasonCount { get; init; }
    public int EpisodeCount { get; init; }
    public bool HasArtwork { get; init; }
}

/// <summary>
/// Series details use IsSeries with SeasonCount, EpisodeCount, WatchedEpisodeCount and Seasons, and
/// Seasons defaults to an empty list.
/// </summary>
public sealed class WebMediaDetail
{
    public string ObjectId { get; init; } = "";
    public string Title { get; init; } = "";
    public string OriginalTitle { get; init; } = "";
    public string LibraryName { get; init; } = "";
    public string Category { get; init; } = "";
    public string Genre { get; init; } = "";
    public string Description { get; init; } = "";
    public int? Year { get; init; }
    public string Country { get; init; } = "";
    public string Director { get; init; } = "";
    public string Actors { get; init; } = "";
    public string Studio { get; init; } = "";
    public string Dubbing { get; init; } = "";
    public string Subtitles { get; init; } = "";
    public int RuntimeMinutes { get; init; }
    public double Rating { get; init; }
    public string Resolution { get; init; } = "";
    public string VideoQuality { get; init; } = "";
    public string VideoCodec { get; init; } = "";
    public string AudioCodec { get; init; } = "";
    public int AudioChannels { get; init; }
    public string AudioLanguages { get; init; } = "";
    public string SubtitleLanguages { get; init; } = "";
    public string Container { get; init; } = "";
    /// <summary>
    /// A byte count held as long, the same type as MediaItem.FileSize.
    /// </summary>
    public long FileSize { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsWatched { get; init; }
    public bool IsSeries { get; init; }
    public int SeasonCount { get; init; }
    public int EpisodeCount { get; init; }
    public int WatchedEpisodeCount { get; init; }
    public bool HasPoster { get; init; }
    public bool HasBackdrop { get; init; }
    public bool CanPlay { get; init; }
    public int PlaybackPositionSeconds { get; init; }
    public IReadOnlyList<WebActorPhoto> ActorPhotos { get; init; } = [];
    public IReadOnlyList<WebSeriesSeason> Seasons { get; init; } = [];
}

public sealed class WebSeriesSeason
{
    public int SeasonNumber { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string ArtworkObjectId { get; init; } = "";
    public bool HasArtwork { get; init; }
    /// <summary>
    /// Stored next to Episodes rather than computed from the episodes' IsWatched flags.
    /// </summary>
    public int WatchedCount { get; init; }
    public IReadOnlyList<WebSeriesEpisode> Episodes { get; init; } = [];
}

public sealed class WebSeriesEpisode
{
    public string ObjectId { get; init; } = "";
    public int? EpisodeNumber { get; init; }
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public int RuntimeMinutes { get; init; }
    public string VideoQuality { get; init; } = "";
    public bool IsWatched { get; init; }
    public double PlaybackProgressPercent { get; init; }
    public bool CanPlay { get; init; }
    public bool HasArtwork { get; init; }
}

/// <summary>
/// Minimal state for a single item: playback position in seconds and the watched flag.
/// </summary>
public sealed class WebPlaybackState
{
    public int PositionSeconds { get; init; }
    public bool IsWatched { get; init; }
}

/// <summary>
/// Positional records compare by value, so two instances with equal fields are equal.
/// </summary>
public sealed record WebActorPhoto(string Name, int Index);

public sealed record WebNextEpisode(string ObjectId, string Code, string Title);

public sealed record WebAudioTrack(int Index, string Language, string Title, string Codec, int Channels, bool IsDefault);

public sealed record WebVideoTrack(int Index, string Title, string Codec, int Width, int Height, bool IsDefault);

/// <summary>
/// Chapter start is given in fractional seconds.
/// </summary>
public sealed record WebChapter(int Index, double StartSeconds, string Title);

/// <summary>
/// Source is a free string next to Index, so the same index can appear under different sources.
/// </summary>
public sealed record WebSubtitleTrack(string Source, int Index, string Label, string Language);
