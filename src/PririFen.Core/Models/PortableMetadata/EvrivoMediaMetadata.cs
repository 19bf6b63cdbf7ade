/*
 * Defines a portable metadata document for one media file. It uses lists where MediaItem stores
 * joined strings, gives runtime in seconds rather than minutes, and refers to artwork and actor
 * photos by attachment name instead of file path. The series and VR sections are null when absent,
 * while Artwork and every list start as empty instances. SchemaVersion and Revision have
 * counterparts in MediaItem and EvrivoMetadataSyncState.
 */
namespace PririFen.Models.PortableMetadata;

public sealed class EvrivoMediaMetadata
{
    public int SchemaVersion { get; set; }
    public int Revision { get; set; }
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tagline { get; set; } = "";
    /// <summary>
    /// The default is lower-case "movie", unlike MediaItem's "Movie".
    /// </summary>
    public string MediaType { get; set; } = "movie";
    public int? Year { get; set; }
    public int RuntimeSeconds { get; set; }
    /// <summary>
    /// Nullable, unlike MediaItem.TmdbRating, so a missing rating differs from 0.
    /// </summary>
    public double? CommunityRating { get; set; }
    public List<string> Genres { get; set; } = new();
    public List<string> Countries { get; set; } = new();
    public List<string> Languages { get; set; } = new();
    public List<string> Dubbing { get; set; } = new();
    public List<string> Subtitles { get; set; } = new();
    public List<string> Studios { get; set; } = new();
    public List<EvrivoMetadataPerson> Directors { get; set; } = new();
    public List<EvrivoMetadataPerson> Cast { get; set; } = new();
    /// <summary>
    /// Keys are free strings; no fixed set of identifier names is defined here.
    /// </summary>
    public Dictionary<string, string> ExternalIds { get; set; } = new();
    public EvrivoSeriesMetadata? Series { get; set; }
    public EvrivoVrMetadata? Vr { get; set; }
    public EvrivoArtworkMetadata Artwork { get; set; } = new();
}

public sealed class EvrivoMetadataPerson
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Position of the person within the Directors or Cast list that holds it.
    /// </summary>
    public int Order { get; set; }
    public string PhotoAttachment { get; set; } = "";
}

public sealed class EvrivoSeriesMetadata
{
    public string Title { get; set; } = "";
    public int? SeasonNumber { get; set; }
    public string SeasonTitle { get; set; } = "";
    public int? EpisodeNumber { get; set; }
    public string EpisodeTitle { get; set; } = "";
}

public sealed class EvrivoVrMetadata
{
    public string VideoMode { get; set; } = "";
    public string Projection { get; set; } = "";
    public string StereoLayout { get; set; } = "";
}

public sealed class EvrivoArtworkMetadata
{
    public string PosterAttachment { get; set; } = "";
    public string BackdropAttachment { get; set; } = "";
    public string LogoAttachment { get; set; } = "";
}
