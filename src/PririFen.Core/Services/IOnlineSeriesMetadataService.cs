namespace PririFen.Services;

/// <summary>
/// TV series metadata provider; series are addressed by a provider-prefixed source item ID (e.g. "TMDbTV:1399", "TVmaze:82").
/// </summary>
public interface IOnlineSeriesMetadataService
{
    Task<List<OnlineSeriesSearchResult>> SearchSeriesAsync(string query, CancellationToken cancellationToken = default);

    Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default);

    Task<OnlineArtworkSet> GetSeriesArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default);
}
