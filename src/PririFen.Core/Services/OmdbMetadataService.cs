using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririFen.Services;

/// <summary>
/// Reads movie data from OMDb. Every lookup needs a non-blank key, and search results carry IDs
/// prefixed "OMDb:".
/// </summary>
public class OmdbMetadataService : IOnlineMetadataService
{
    private static string ApiBaseUrl => OnlineMetadataEndpoints.OmdbApiUrl;

    private readonly string _apiKey;

    public OmdbMetadataService(string apiKey)
    {
        // The key is trimmed here, so a whitespace-only key counts as unconfigured. A null key
        // throws at this point.
        _apiKey = apiKey.Trim();
    }

    public async Task<List<OnlineMetadataSearchResult>> SearchMoviesAsync(string query, int? year, CancellationToken cancellationToken = default)
    {
        // The key is checked before the query, so a missing key throws even when the query is
        // blank.
        EnsureConfigured();

        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<OnlineMetadataSearchResult>();
        }

        // Key and query are escaped so that spaces, "&" or "=" in a title cannot split the query
        // string.
        var url = $"{ApiBaseUrl}/?apikey={Uri.EscapeDataString(_apiKey)}&type=movie&s={Uri.EscapeDataString(query.Trim())}";
        if (year.HasValue)
        {
            // Invariant culture keeps the year as plain ASCII digits.
            url += "&y=" + year.Value.ToString(CultureInfo.InvariantCulture);
        }

        var result = await GetAsync<OmdbSearchResponse>(url, cancellationToken);
        // Entries without an IMDb ID or a title are dropped. A null response or a missing Search
        // list gives an empty list, not null.
        return result?.Search?.Where(movie => !string.IsNullOrWhiteSpace(movie.ImdbId) && !string.IsNullOrWhiteSpace(movie.Title)).Select(movie => new OnlineMetadataSearchResult
        {
            Source = "OMDb",
            SourceItemId = $"OMDb:{movie.ImdbId}",
            Title = movie.Title ?? "",
            Year = TryParseYear(movie.Year),
            PosterUrl = GetValue(movie.Poster)
        }).ToList() ?? new List<OnlineMetadataSearchResult>();
    }

    public async Task<OnlineMetadataDetails?> GetMovieDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        // The prefix match ignores case, and a bare IMDb ID without the prefix is accepted as it
        // is.
        var imdbId = sourceItemId.StartsWith("OMDb:", StringComparison.OrdinalIgnoreCase) ? sourceItemId["OMDb:".Length..] : sourceItemId;
        var url = $"{ApiBaseUrl}/?apikey={Uri.EscapeDataString(_apiKey)}&plot=full&i={Uri.EscapeDataString(imdbId)}";
        var result = await GetAsync<OmdbMovieDetailsResponse>(url, cancellationToken);

        // OMDb answers an unknown ID with "Response": "False" and no movie fields.
        if (result == null || string.IsNullOrWhiteSpace(result.ImdbId))
        {
            return null;
        }

        // Runtime takes the first word, so "142 min" gives 142. Both "N/A" and an empty field give
        // 0.
        return new OnlineMetadataDetails
        {
            Title = GetValue(result.Title),
            Year = TryParseYear(result.Year),
            Genre = GetValue(result.Genre),
            Description = GetValue(result.Plot),
            Country = GetValue(result.Country),
            Director = GetValue(result.Director),
            Actors = GetValue(result.Actors),
            Studio = GetValue(result.Production),
            ImdbId = result.ImdbId,
            RuntimeMinutes = int.TryParse(GetValue(result.Runtime).Split(' ')[0], out var runtime) ? runtime : 0,
            PosterUrl = GetValue(result.Poster)
        };
    }

    public async Task<List<OnlinePosterImage>> GetMoviePostersAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        var details = await GetMovieDetailsAsync(sourceItemId, cancellationToken);
        // At most one poster comes back. Unknown items or a missing poster give an empty list.
        return string.IsNullOrWhiteSpace(details?.PosterUrl)
            ? new List<OnlinePosterImage>()
            : new List<OnlinePosterImage> { new() { Url = details.PosterUrl } };
    }

    public async Task<OnlineArtworkSet> GetMovieArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        return new OnlineArtworkSet { Posters = await GetMoviePostersAsync(sourceItemId, cancellationToken) };
    }

    private void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            throw new InvalidOperationException("OMDb API key is not configured.");
        }
    }

    private static async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        // A non-success HTTP status throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken);
    }

    private static string GetValue(string? value)
    {
        // OMDb writes "N/A" for missing fields. Both that and blanks map to "", never null.
        return string.IsNullOrWhiteSpace(value) || value == "N/A" ? "" : value;
    }

    private static int? TryParseYear(string? yearText)
    {
        // Only the first four characters are read, so "2019–2021" gives 2019, and "199" or "abcd"
        // gives null.
        return string.IsNullOrWhiteSpace(yearText) || yearText.Length < 4 || !int.TryParse(yearText[..4], out var year) ? null : year;
    }

    private sealed class OmdbSearchResponse
    {
        [JsonPropertyName("Search")]
        public List<OmdbSearchMovieResult>? Search { get; set; }
    }

    private class OmdbSearchMovieResult
    {
        [JsonPropertyName("imdbID")]
        public string? ImdbId { get; set; }

        [JsonPropertyName("Title")]
        public string? Title { get; set; }

        [JsonPropertyName("Year")]
        public string? Year { get; set; }

        [JsonPropertyName("Poster")]
        public string? Poster { get; set; }
    }

    /// <summary>
    /// Inherits the ID, title, year and poster mappings, so the details response binds them from
    /// the same JSON names.
    /// </summary>
    private sealed class OmdbMovieDetailsResponse : OmdbSearchMovieResult
    {
        [JsonPropertyName("Genre")]
        public string? Genre { get; set; }

        [JsonPropertyName("Plot")]
        public string? Plot { get; set; }

        [JsonPropertyName("Country")]
        public string? Country { get; set; }

        [JsonPropertyName("Director")]
        public string? Director { get; set; }

        [JsonPropertyName("Actors")]
        public string? Actors { get; set; }

        [JsonPropertyName("Production")]
        public string? Production { get; set; }

        [JsonPropertyName("Runtime")]
        public string? Runtime { get; set; }
    }
}
