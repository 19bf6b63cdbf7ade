using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririFen.Config;

namespace PririFen.Services;

/// <summary>
/// Combines several metadata providers behind one search/details interface.
/// </summary>
public class CompositeOnlineMetadataService : IOnlineMetadataService
{
    private readonly List<IOnlineMetadataService> _providers;

    /// <summary>
    /// Initializes the composite metadata service.
    /// </summary>
    /// <param name="providers">Metadata providers in configured priority order.</param>
    public CompositeOnlineMetadataService(IEnumerable<IOnlineMetadataService> providers)
    {
        // A private copy fixes provider order and enumerates the input once.
        _providers = [.. providers];
    }

    /// <summary>
    /// Searches all configured movie providers and merges their results.
    /// </summary>
    /// <param name="query">Movie search text.</param>
    /// <param name="year">Optional release year filter.</param>
    /// <param name="cancellationToken">Cancels provider searches.</param>
    /// <returns>Merged movie search results.</returns>
    public async Task<List<OnlineMetadataSearchResult>> SearchMoviesAsync(string query, int? year, CancellationToken cancellationToken = default)
    {
        List<OnlineMetadataSearchResult> results = [];
        foreach (IOnlineMetadataService provider in _providers)
        {
            try
            {
                results.AddRange(await provider.SearchMoviesAsync(query, year, cancellationToken));
            }
            catch
            {
                // A single provider outage, invalid key, or rate limit should not prevent other providers from answering.
            }
        }

        // Results are deduplicated by ID, case-insensitively. Items without an ID fall back to
        // source, title and year. The earliest provider wins, and the cap of 40 applies after
        // deduplication.
        return results
            .GroupBy(result => string.IsNullOrWhiteSpace(result.SourceItemId) ? $"{result.Source}:{result.Title}:{result.Year}" : result.SourceItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(40)
            .ToList();
    }

    /// <summary>
    /// Gets details from the provider identified by the source item prefix.
    /// </summary>
    /// <param name="sourceItemId">Provider-prefixed movie identifier.</param>
    /// <param name="cancellationToken">Cancels the provider request.</param>
    /// <returns>Movie details, or null when the provider cannot resolve the ID.</returns>
    public async Task<OnlineMetadataDetails?> GetMovieDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        foreach (IOnlineMetadataService provider in GetCandidateProviders(sourceItemId))
        {
            try
            {
                OnlineMetadataDetails? details = await provider.GetMovieDetailsAsync(sourceItemId, cancellationToken);
                if (details != null)
                {
                    return details;
                }
            }
            catch
            {
                // Try the remaining matching providers before reporting no details.
            }
        }

        return null;
    }

    /// <summary>
    /// Gets poster candidates from the provider identified by the source item prefix.
    /// </summary>
    /// <param name="sourceItemId">Provider-prefixed movie identifier.</param>
    /// <param name="cancellationToken">Cancels poster retrieval.</param>
    /// <returns>Poster candidates from the first matching provider.</returns>
    public async Task<List<OnlinePosterImage>> GetMoviePostersAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        foreach (IOnlineMetadataService provider in GetCandidateProviders(sourceItemId))
        {
            try
            {
                List<OnlinePosterImage> posters = await provider.GetMoviePostersAsync(sourceItemId, cancellationToken);
                // An empty list counts as a miss, so the next matching provider is tried.
                if (posters.Count > 0)
                {
                    return posters;
                }
            }
            catch
            {
                // Another provider may still have useful art for the requested ID.
            }
        }

        return [];
    }

    /// <summary>
    /// Gets artwork from the provider identified by the source item prefix.
    /// </summary>
    /// <param name="sourceItemId">Provider-prefixed movie identifier.</param>
    /// <param name="cancellationToken">Cancels artwork retrieval.</param>
    /// <returns>Artwork from the first matching provider with usable images.</returns>
    public async Task<OnlineArtworkSet> GetMovieArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        foreach (IOnlineMetadataService provider in GetCandidateProviders(sourceItemId))
        {
            try
            {
                OnlineArtworkSet artwork = await provider.GetMovieArtworkAsync(sourceItemId, cancellationToken);
                // The set is accepted if any of posters, backdrops or logos is non-empty.
                if (artwork.Posters.Count > 0 || artwork.Backdrops.Count > 0 || artwork.Logos.Count > 0)
                {
                    return artwork;
                }
            }
            catch
            {
                // Try the next configured provider for artwork.
            }
        }

        return new OnlineArtworkSet();
    }

    private IEnumerable<IOnlineMetadataService> GetCandidateProviders(string sourceItemId)
    {
        // Prefixed IDs are routed only to their own provider type. Unrecognised IDs try every
        // provider in order.
        if (sourceItemId.StartsWith("TMDb:", StringComparison.OrdinalIgnoreCase))
        {
            return _providers.Where(provider => provider is TmdbMetadataService);
        }

        if (sourceItemId.StartsWith("OMDb:", StringComparison.OrdinalIgnoreCase))
        {
            return _providers.Where(provider => provider is OmdbMetadataService);
        }

        return _providers;
    }
}

/// <summary>
/// Combines TV series providers and enriches TMDb results with TVmaze fallback data.
/// </summary>
public class CompositeOnlineSeriesMetadataService : IOnlineSeriesMetadataService
{
    private readonly List<IOnlineSeriesMetadataService> _providers;

    /// <summary>
    /// Initializes the composite TV series metadata service.
    /// </summary>
    /// <param name="providers">Series metadata providers in configured priority order.</param>
    public CompositeOnlineSeriesMetadataService(IEnumerable<IOnlineSeriesMetadataService> providers)
    {
        _providers = [.. providers];
    }

    /// <summary>
    /// Searches all configured series providers and merges their results.
    /// </summary>
    /// <param name="query">TV series search text.</param>
    /// <param name="cancellationToken">Cancels provider searches.</param>
    /// <returns>Merged series search results.</returns>
    public async Task<List<OnlineSeriesSearchResult>> SearchSeriesAsync(string query, CancellationToken cancellationToken = default)
    {
        List<OnlineSeriesSearchResult> results = [];
        foreach (IOnlineSeriesMetadataService provider in _providers)
        {
            try
            {
                results.AddRange(await provider.SearchSeriesAsync(query, cancellationToken));
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                // A single provider outage, invalid key, or rate limit should not prevent other providers from answering.
            }
        }

        // TMDb results come first, then the rest by title. The cap of 30 applies after
        // deduplication and ordering.
        return results
            .GroupBy(result => result.SourceItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(result => result.Source.Equals("TMDb", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(result => result.Title)
            .Take(30)
            .ToList();
    }

    /// <summary>
    /// Gets series details and attempts to fill missing TMDb fields from TVmaze.
    /// </summary>
    /// <param name="sourceItemId">Provider-prefixed series identifier.</param>
    /// <param name="cancellationToken">Cancels provider requests.</param>
    /// <returns>Series details, or null when the provider cannot resolve the ID.</returns>
    public async Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        // Errors from the primary provider are not caught here.
        IOnlineSeriesMetadataService? provider = GetProviderForSource(sourceItemId);
        if (provider == null)
        {
            return null;
        }

        var primaryDetails = await provider.GetSeriesDetailsAsync(sourceItemId, cancellationToken);
        if (primaryDetails == null)
        {
            return null;
        }

        // Only TMDb details are enriched.
        if (primaryDetails.Source.Equals("TMDb", StringComparison.OrdinalIgnoreCase))
        {
            await TryMergeTvMazeFallbackAsync(primaryDetails, cancellationToken);
        }

        return primaryDetails;
    }

    /// <summary>
    /// Gets series artwork from the provider identified by the source item prefix.
    /// </summary>
    /// <param name="sourceItemId">Provider-prefixed series identifier.</param>
    /// <param name="cancellationToken">Cancels artwork retrieval.</param>
    /// <returns>Series artwork from the matching provider.</returns>
    public async Task<OnlineArtworkSet> GetSeriesArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        var provider = GetProviderForSource(sourceItemId);
        return provider == null ? new OnlineArtworkSet() : await provider.GetSeriesArtworkAsync(sourceItemId, cancellationToken);
    }

    private IOnlineSeriesMetadataService? GetProviderForSource(string sourceItemId)
    {
        if (sourceItemId.StartsWith("TMDbTV:", StringComparison.OrdinalIgnoreCase))
        {
            return _providers.FirstOrDefault(provider => provider is TmdbSeriesMetadataService);
        }

        if (sourceItemId.StartsWith("TVmaze:", StringComparison.OrdinalIgnoreCase))
        {
            return _providers.FirstOrDefault(provider => provider is TvMazeSeriesMetadataService);
        }

        // Unrecognised prefixes go to the first configured provider, or null when none exist.
        return _providers.FirstOrDefault();
    }

    private async Task TryMergeTvMazeFallbackAsync(OnlineSeriesDetails primaryDetails, CancellationToken cancellationToken)
    {
        IOnlineSeriesMetadataService? tvMazeProvider = _providers.FirstOrDefault(provider => provider is TvMazeSeriesMetadataService);
        if (tvMazeProvider == null)
        {
            return;
        }

        string fallbackQuery = !string.IsNullOrWhiteSpace(primaryDetails.OriginalTitle) ? primaryDetails.OriginalTitle : primaryDetails.Title;
        if (string.IsNullOrWhiteSpace(fallbackQuery))
        {
            return;
        }

        try
        {
            var tvMazeResults = await tvMazeProvider.SearchSeriesAsync(fallbackQuery, cancellationToken);
            // The first TVmaze search hit is taken as the match.
            var tvMazeSeries = tvMazeResults.FirstOrDefault();
            if (tvMazeSeries == null)
            {
                return;
            }

            var tvMazeDetails = await tvMazeProvider.GetSeriesDetailsAsync(tvMazeSeries.SourceItemId, cancellationToken);
            if (tvMazeDetails == null)
            {
                return;
            }

            MergeMissingSeriesDetails(primaryDetails, tvMazeDetails);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // TVmaze is only a supplementary source, so database scraping remains usable without it.
        }
    }

    private static void MergeMissingSeriesDetails(OnlineSeriesDetails target, OnlineSeriesDetails fallback)
    {
        // Fallback values fill only blank or non-positive fields, so primary values always win.
        target.Country = string.IsNullOrWhiteSpace(target.Country) ? fallback.Country : target.Country;
        target.Actors = string.IsNullOrWhiteSpace(target.Actors) ? fallback.Actors : target.Actors;
        target.Studio = string.IsNullOrWhiteSpace(target.Studio) ? fallback.Studio : target.Studio;
        target.PosterUrl = string.IsNullOrWhiteSpace(target.PosterUrl) ? fallback.PosterUrl : target.PosterUrl;
        target.TvmazeId = target.TvmazeId <= 0 ? fallback.TvmazeId : target.TvmazeId;

        // Grouping first avoids a duplicate-key exception when TVmaze repeats a season/episode
        // pair. The first occurrence is kept.
        Dictionary<(int Season, int Episode), OnlineSeriesEpisode> fallbackEpisodes = fallback.Episodes
            .GroupBy(episode => (episode.SeasonNumber, episode.EpisodeNumber))
            .ToDictionary(group => group.Key, group => group.First());

        // Target episodes without a counterpart stay unchanged, and fallback-only episodes are not
        // added.
        foreach (OnlineSeriesEpisode episode in target.Episodes)
        {
            if (fallbackEpisodes.TryGetValue((episode.SeasonNumber, episode.EpisodeNumber), out OnlineSeriesEpisode? fallbackEpisode))
            {
                episode.Director = string.IsNullOrWhiteSpace(episode.Director) ? fallbackEpisode.Director : episode.Director;
                episode.RuntimeMinutes = episode.RuntimeMinutes <= 0 ? fallbackEpisode.RuntimeMinutes : episode.RuntimeMinutes;
                episode.ThumbnailUrl = string.IsNullOrWhiteSpace(episode.ThumbnailUrl) ? fallbackEpisode.ThumbnailUrl : episode.ThumbnailUrl;
                // Year is nullable, so only a missing year is filled.
                episode.Year ??= fallbackEpisode.Year;
            }
        }
    }
}
