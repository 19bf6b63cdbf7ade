namespace PririFen.Services;

/// <summary>
/// Movie metadata provider; movies are addressed by a provider-prefixed source item ID (e.g. "TMDb:603", "OMDb:tt0133093").
/// </summary>
public interface IOnlineMetadataService
{
    Task<List<OnlineMetadataSearchResult>> SearchMoviesAsync(string query, int? year, CancellationToken cancellationToken = default);

    Task<OnlineMetadataDetails?> GetMovieDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default);

    Task<List<OnlinePosterImage>> GetMoviePostersAsync(string sourceItemId, CancellationToken cancellationToken = default);

    Task<OnlineArtworkSet> GetMovieArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default);
}
