/*
 * Plain data carriers for online metadata: search hits, movie details, series details with their
 * seasons and episodes, actor entries, and image lists for posters, backdrops and logos. The only
 * logic is property defaults and the actor's ToString. Strings start as empty text and lists as
 * empty lists, so an absent value reads as "" or an empty list rather than null. The Year
 * properties are the only nullable ones, so an unknown year stays distinct from zero.
 */
namespace PririFen.Services;

public class OnlineMetadataSearchResult
{
    public string Source { get; set; } = "";
    public int SourceId { get; set; }
    public string SourceItemId { get; set; } = "";
    public string Title { get; set; } = "";
    public int? Year { get; set; }
    public string Description { get; set; } = "";
    public string PosterUrl { get; set; } = "";
}

/// <summary>
/// Adds no members, so a series hit carries exactly the base fields and differs from other hits
/// only by its runtime type.
/// </summary>
public class OnlineSeriesSearchResult : OnlineMetadataSearchResult
{
}

public class OnlineMetadataDetails
{
    public int SourceId { get; set; }
    public string Title { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string OriginalLanguage { get; set; } = "";
    public int? Year { get; set; }
    public string Genre { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Country { get; set; } = "";
    public string Director { get; set; } = "";
    public string Actors { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, and its entries format as the actor's name through
    /// OnlineActorInfo.ToString.
    /// </summary>
    public List<OnlineActorInfo> ActorPhotos { get; set; } = [];
    public string Studio { get; set; } = "";
    public int TmdbId { get; set; }
    public string ImdbId { get; set; } = "";
    public int RuntimeMinutes { get; set; }
    public double TmdbRating { get; set; }
    public int TmdbVoteCount { get; set; }
    public string PosterUrl { get; set; } = "";
    public string BackdropUrl { get; set; } = "";
    public string LogoUrl { get; set; } = "";
    /// <summary>
    /// Created together with each details object, so snapshots can be added to it without a null
    /// check.
    /// </summary>
    public OnlineMetadataBundle MetadataBundle { get; set; } = new();
}

/// <summary>
/// Unlike OnlineMetadataDetails, it carries Source and SourceItemId, both a TmdbId and a TvmazeId,
/// and lists of seasons and episodes.
/// </summary>
public class OnlineSeriesDetails
{
    public string Source { get; set; } = "";
    public int SourceId { get; set; }
    public string SourceItemId { get; set; } = "";
    public string Title { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string OriginalLanguage { get; set; } = "";
    public int? Year { get; set; }
    public string Genre { get; set; } = "";
    public string Description { get; set; } = "";
    public string Country { get; set; } = "";
    public string Actors { get; set; } = "";
    public List<OnlineActorInfo> ActorPhotos { get; set; } = [];
    public string Studio { get; set; } = "";
    public int TmdbId { get; set; }
    public int TvmazeId { get; set; }
    public double TmdbRating { get; set; }
    public int TmdbVoteCount { get; set; }
    public string PosterUrl { get; set; } = "";
    public string BackdropUrl { get; set; } = "";
    public string LogoUrl { get; set; } = "";
    public List<OnlineSeriesSeason> Seasons { get; set; } = [];
    /// <summary>
    /// A flat list kept beside Seasons: each episode names its season through SeasonNumber rather
    /// than being nested inside a season.
    /// </summary>
    public List<OnlineSeriesEpisode> Episodes { get; set; } = [];
    public OnlineMetadataBundle MetadataBundle { get; set; } = new();
}

public class OnlineSeriesSeason
{
    public int SeasonNumber { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string PosterUrl { get; set; } = "";
    public int? Year { get; set; }
    /// <summary>
    /// Stored as its own value; nothing in these types keeps it in step with the number of entries
    /// in Episodes.
    /// </summary>
    public int EpisodeCount { get; set; }
}

public class OnlineSeriesEpisode
{
    public int SourceId { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Director { get; set; } = "";
    public int RuntimeMinutes { get; set; }
    public int? Year { get; set; }
    public string ThumbnailUrl { get; set; } = "";
}

public class OnlineActorInfo
{
    public string Name { get; set; } = "";
    public string ProfileUrl { get; set; } = "";

    /// <summary>
    /// Returns only the name, so formatting or joining these objects as text yields names without
    /// profile URLs.
    /// </summary>
    public override string ToString() => Name;
}

public class OnlinePosterImage
{
    public string Url { get; set; } = "";
    public string Language { get; set; } = "";
    public double VoteAverage { get; set; }
}

/// <summary>
/// Groups candidate images by kind. All three lists use OnlinePosterImage, so backdrops and logos
/// also carry a language and a vote average.
/// </summary>
public class OnlineArtworkSet
{
    public List<OnlinePosterImage> Posters { get; set; } = [];
    public List<OnlinePosterImage> Backdrops { get; set; } = [];
    public List<OnlinePosterImage> Logos { get; set; } = [];
}
