/*
 * Queries the TMDb web API for movie search results, full movie details and artwork, and maps the
 * JSON replies into the app's online metadata types. Each public method checks the API key first,
 * builds a query-string URL carrying the key and language, sends one GET, throws on a non-success
 * status and deserializes into the private nested response classes. The trimmed key and language
 * set in the constructor are the only shared state. The language sets the request language, the
 * image language filter, the artwork ordering and the region stored with each details snapshot.
 * String overloads accept the "TMDb:<id>" identifiers that search produces and forward to the
 * integer overloads.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririFen.Services;

public class TmdbMetadataService : IOnlineMetadataService
{
    private static string ApiBaseUrl => OnlineMetadataEndpoints.TmdbApiUrl;
    /// <summary>
    /// Each base is read from OnlineMetadataEndpoints on every access, so later calls pick up a
    /// changed endpoint; posters and logos use the same size segment.
    /// </summary>
    private static string ImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w500";
    private static string BackdropImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w1280";
    private static string LogoImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w500";
    private static string ProfileImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w185";

    private readonly string _apiKey;
    private readonly string _language;

    /// <summary>
    /// apiKey must not be null because Trim is called on it. A blank key is accepted here and
    /// rejected only when a request is attempted; a blank or null language falls back to "cs-CZ".
    /// </summary>
    public TmdbMetadataService(string apiKey, string language)
    {
        _apiKey = apiKey.Trim();
        _language = string.IsNullOrWhiteSpace(language) ? "cs-CZ" : language.Trim();
    }

    /// <summary>
    /// A blank query returns an empty list without any request, but only after the key check, so a
    /// missing key still throws. A null body or a missing results array also yields an empty list.
    /// </summary>
    public async Task<List<OnlineMetadataSearchResult>> SearchMoviesAsync(string query, int? year, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<OnlineMetadataSearchResult>();
        }

        // Every caller-supplied value is URL-escaped, and adult titles are excluded by the query
        // itself.
        var url = $"{ApiBaseUrl}/search/movie?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&query={Uri.EscapeDataString(query.Trim())}&include_adult=false";
        if (year.HasValue)
        {
            // Invariant formatting keeps the year a plain digit string whatever the current
            // culture is.
            url += "&year=" + year.Value.ToString(CultureInfo.InvariantCulture);
        }

        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        // Failures surface as exceptions, not as empty results, so callers must be ready to catch
        // them.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<TmdbSearchResponse>(stream, cancellationToken: cancellationToken);

        // Entries without a positive id or with a blank title are dropped before the cap, so up to
        // 20 usable results come back in server order.
        return result?.Results?.Where(result => result.Id > 0 && !string.IsNullOrWhiteSpace(result.Title)).Take(20).Select(result => new OnlineMetadataSearchResult
        {
            Source = "TMDb",
            SourceId = result.Id,
            SourceItemId = CreateSourceItemId(result.Id),
            Title = result.Title ?? "",
            Year = TryParseYear(result.ReleaseDate),
            Description = result.Overview ?? "",
            PosterUrl = CreatePosterUrl(result.PosterPath)
        }).ToList() ?? new List<OnlineMetadataSearchResult>();
    }

    /// <summary>
    /// A single request pulls the details plus every appended section. Returns null when the body
    /// is JSON null or carries no positive id.
    /// </summary>
    public async Task<OnlineMetadataDetails?> GetMovieDetailsAsync(int movieId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        // Only credits are mapped into typed fields below; the other appended sections survive
        // only inside the raw JSON snapshot.
        var appendToResponse = "credits,external_ids,keywords,alternative_titles,translations,release_dates,videos,images";
        var url = $"{ApiBaseUrl}/movie/{movieId}?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&append_to_response={appendToResponse}&include_image_language={Uri.EscapeDataString(GetImageLanguageFilter())}";

        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Read as a string rather than a stream because the same text is kept as RawJson in the
        // snapshot.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<TmdbMovieDetailsResponse>(responseJson);
        if (result == null || result.Id <= 0)
        {
            return null;
        }

        // Cast is sorted by billing order and cut to six before any name filtering. Actors and
        // ActorPhotos apply the same blank-name filter to this list, so they name the same people
        // in the same order.
        var cast = result.Credits?.Cast?.OrderBy(person => person.Order).Take(6).ToList() ?? new List<TmdbCastMember>();
        // List fields are comma-joined with blank names skipped. Directors are crew whose job
        // equals "Director" in any casing and are deduplicated case-insensitively, so "Ann", "ann"
        // gives "Ann". Studio keeps the first three companies, and a missing runtime becomes 0.
        var details = new OnlineMetadataDetails
        {
            SourceId = result.Id,
            Title = result.Title ?? "",
            Year = TryParseYear(result.ReleaseDate),
            Genre = string.Join(", ", result.Genres?.Select(genre => genre.Name).Where(value => !string.IsNullOrWhiteSpace(value)) ?? Array.Empty<string?>()),
            Description = result.Overview ?? "",
            Country = string.Join(", ", result.ProductionCountries?.Select(country => country.Name).Where(value => !string.IsNullOrWhiteSpace(value)) ?? Array.Empty<string?>()),
            Director = string.Join(", ", result.Credits?.Crew?.Where(person => person.Job?.Equals("Director", StringComparison.OrdinalIgnoreCase) == true).Select(person => person.Name).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase) ?? Array.Empty<string?>()),
            Actors = string.Join(", ", cast.Select(person => person.Name).Where(value => !string.IsNullOrWhiteSpace(value))),
            ActorPhotos = cast.Where(person => !string.IsNullOrWhiteSpace(person.Name)).Select(person => new OnlineActorInfo
            {
                Name = person.Name ?? "",
                ProfileUrl = CreateProfileUrl(person.ProfilePath)
            }).ToList(),
            Studio = string.Join(", ", result.ProductionCompanies?.Select(company => company.Name).Where(value => !string.IsNullOrWhiteSpace(value)).Take(3) ?? Array.Empty<string?>()),
            TmdbId = result.Id,
            ImdbId = result.ImdbId ?? "",
            OriginalTitle = result.OriginalTitle ?? "",
            OriginalLanguage = result.OriginalLanguage ?? "",
            RuntimeMinutes = result.Runtime ?? 0,
            Tagline = result.Tagline ?? "",
            TmdbRating = result.VoteAverage,
            TmdbVoteCount = result.VoteCount,
            PosterUrl = CreatePosterUrl(result.PosterPath)
        };
        // The snapshot records the full response with its language and region; with "cs-CZ" the
        // region stored is "CZ".
        details.MetadataBundle.Snapshots.Add(new OnlineMetadataSnapshot
        {
            Provider = "TMDb",
            EntityType = "Movie",
            ProviderEntityId = result.Id.ToString(CultureInfo.InvariantCulture),
            Language = _language,
            Region = GetRegionCode(),
            RawJson = responseJson
        });
        return details;
    }

    public Task<OnlineMetadataDetails?> GetMovieDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        // An identifier that does not parse is passed on as movie id 0.
        return GetMovieDetailsAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    public async Task<List<OnlinePosterImage>> GetMoviePostersAsync(int movieId, CancellationToken cancellationToken = default)
    {
        // Makes the full artwork request and returns only its poster list.
        return (await GetMovieArtworkAsync(movieId, cancellationToken)).Posters;
    }

    /// <summary>
    /// Sends no language parameter; only include_image_language narrows the images, and each of the
    /// three lists is ranked and capped at 12 by CreateArtworkList.
    /// </summary>
    public async Task<OnlineArtworkSet> GetMovieArtworkAsync(int movieId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        var imageLanguageFilter = GetImageLanguageFilter();
        var url = $"{ApiBaseUrl}/movie/{movieId}/images?api_key={Uri.EscapeDataString(_apiKey)}&include_image_language={Uri.EscapeDataString(imageLanguageFilter)}";
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<TmdbImagesResponse>(stream, cancellationToken: cancellationToken);

        return new OnlineArtworkSet
        {
            Posters = CreateArtworkList(result?.Posters, CreatePosterUrl, 12),
            Backdrops = CreateArtworkList(result?.Backdrops, CreateBackdropUrl, 12),
            Logos = CreateArtworkList(result?.Logos, CreateLogoUrl, 12)
        };
    }

    public Task<List<OnlinePosterImage>> GetMoviePostersAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        return GetMoviePostersAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    public Task<OnlineArtworkSet> GetMovieArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        return GetMovieArtworkAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    private static string CreateSourceItemId(int movieId)
    {
        return $"TMDb:{movieId}";
    }

    private static int ParseSourceItemId(string sourceItemId)
    {
        // The prefix check ignores case, so "tmdb:603" and "603" both give 603, while "abc" gives
        // 0.
        var value = sourceItemId.StartsWith("TMDb:", StringComparison.OrdinalIgnoreCase)
            ? sourceItemId["TMDb:".Length..]
            : sourceItemId;
        return int.TryParse(value, out var movieId) ? movieId : 0;
    }

    private void EnsureConfigured()
    {
        // Runs before any URL is built, so no request goes out without a key.
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            throw new InvalidOperationException("TMDb API key is not configured.");
        }
    }

    private static int? TryParseYear(string? dateText)
    {
        // Only the first four characters count: "1999-03-31" gives 1999, while "99" or
        // "abcd-01-01" give null.
        return string.IsNullOrWhiteSpace(dateText) || dateText.Length < 4 || !int.TryParse(dateText[..4], out var year) ? null : year;
    }

    private static string CreatePosterUrl(string? posterPath)
    {
        // Missing paths map to an empty string rather than null, so callers test for "".
        return string.IsNullOrWhiteSpace(posterPath) ? "" : ImageBaseUrl + posterPath;
    }

    private static string CreateProfileUrl(string? profilePath)
    {
        return string.IsNullOrWhiteSpace(profilePath) ? "" : ProfileImageBaseUrl + profilePath;
    }

    private static string CreateBackdropUrl(string? imagePath)
    {
        return string.IsNullOrWhiteSpace(imagePath) ? "" : BackdropImageBaseUrl + imagePath;
    }

    private static string CreateLogoUrl(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return "";
        }

        // A path ending in ".svg" in any casing has that extension replaced, e.g. "/a.SVG" becomes
        // "/a.png"; other paths are used as given.
        var normalizedImagePath = imagePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? imagePath[..^4] + ".png"
            : imagePath;
        return LogoImageBaseUrl + normalizedImagePath;
    }

    private List<OnlinePosterImage> CreateArtworkList(IEnumerable<TmdbImageItem>? images, Func<string?, string> createUrl, int maximumCount)
    {
        // Images without a path are skipped first. Sorting is by language rank, then by higher
        // vote average, then by larger pixel area. With language "cs", a Czech poster voted 5
        // comes before an English one voted 9.
        return images?
            .Where(image => !string.IsNullOrWhiteSpace(image.FilePath))
            .OrderBy(image => GetLanguageRank(image.Iso6391))
            .ThenByDescending(image => image.VoteAverage)
            .ThenByDescending(image => image.Width * image.Height)
            .Take(maximumCount)
            .Select(image => new OnlinePosterImage
            {
                Url = createUrl(image.FilePath),
                Language = image.Iso6391 ?? "",
                VoteAverage = image.VoteAverage
            })
            .ToList() ?? new List<OnlinePosterImage>();
    }

    private int GetLanguageRank(string? language)
    {
        // Rank 0 is the configured language code, 1 is English, 2 is an image with no language and
        // 3 is any other language. With "cs-CZ": "cs" gives 0, "en" 1, null 2 and "de" 3.
        if (language?.Equals(GetLanguageCode(), StringComparison.OrdinalIgnoreCase) == true)
        {
            return 0;
        }

        if (language?.Equals("en", StringComparison.OrdinalIgnoreCase) == true)
        {
            return 1;
        }

        return string.IsNullOrWhiteSpace(language) ? 2 : 3;
    }

    private string GetLanguageCode()
    {
        // The constructor guarantees a non-blank value, so only a one-character language such as
        // "x" falls back to "cs".
        return _language.Length >= 2 ? _language[..2] : "cs";
    }

    private string GetRegionCode()
    {
        var separatorIndex = _language.IndexOf('-');
        // Takes the text after the first hyphen in upper case: "pt-br" gives "BR", while "en" and
        // "en-" give "".
        return separatorIndex < 0 || separatorIndex >= _language.Length - 1 ? "" : _language[(separatorIndex + 1)..].ToUpperInvariant();
    }

    private string GetImageLanguageFilter()
    {
        var languageCode = GetLanguageCode();
        // Lists the same groups that GetLanguageRank orders; English is not repeated when it is
        // already the configured language, giving "en,null" instead of "en,en,null".
        return languageCode.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en,null" : $"{languageCode},en,null";
    }

    /// <summary>
    /// The nested classes declare only the JSON fields this service reads. Absent fields stay null,
    /// or 0 for numbers, and the mapping code handles those defaults.
    /// </summary>
    private sealed class TmdbSearchResponse
    {
        [JsonPropertyName("results")]
        public List<TmdbSearchMovieResult>? Results { get; set; }
    }

    private sealed class TmdbSearchMovieResult
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("release_date")]
        public string? ReleaseDate { get; set; }

        [JsonPropertyName("poster_path")]
        public string? PosterPath { get; set; }
    }

    /// <summary>
    /// Besides credits, no appended section has a property here, so they are ignored during
    /// deserialization.
    /// </summary>
    private sealed class TmdbMovieDetailsResponse
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("imdb_id")]
        public string? ImdbId { get; set; }

        [JsonPropertyName("original_title")]
        public string? OriginalTitle { get; set; }

        [JsonPropertyName("original_language")]
        public string? OriginalLanguage { get; set; }

        [JsonPropertyName("runtime")]
        public int? Runtime { get; set; }

        [JsonPropertyName("tagline")]
        public string? Tagline { get; set; }

        [JsonPropertyName("vote_average")]
        public double VoteAverage { get; set; }

        [JsonPropertyName("vote_count")]
        public int VoteCount { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("release_date")]
        public string? ReleaseDate { get; set; }

        [JsonPropertyName("poster_path")]
        public string? PosterPath { get; set; }

        [JsonPropertyName("genres")]
        public List<TmdbNamedItem>? Genres { get; set; }

        [JsonPropertyName("production_countries")]
        public List<TmdbNamedItem>? ProductionCountries { get; set; }

        [JsonPropertyName("production_companies")]
        public List<TmdbNamedItem>? ProductionCompanies { get; set; }

        [JsonPropertyName("credits")]
        public TmdbCredits? Credits { get; set; }
    }

    private sealed class TmdbImagesResponse
    {
        [JsonPropertyName("posters")]
        public List<TmdbImageItem>? Posters { get; set; }

        [JsonPropertyName("backdrops")]
        public List<TmdbImageItem>? Backdrops { get; set; }

        [JsonPropertyName("logos")]
        public List<TmdbImageItem>? Logos { get; set; }
    }

    /// <summary>
    /// Missing width or height deserialize as 0, so such images sort last among entries with equal
    /// rank and vote.
    /// </summary>
    private sealed class TmdbImageItem
    {
        [JsonPropertyName("file_path")]
        public string? FilePath { get; set; }

        [JsonPropertyName("iso_639_1")]
        public string? Iso6391 { get; set; }

        [JsonPropertyName("vote_average")]
        public double VoteAverage { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }
    }

    private sealed class TmdbNamedItem
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    private sealed class TmdbCredits
    {
        [JsonPropertyName("cast")]
        public List<TmdbCastMember>? Cast { get; set; }

        [JsonPropertyName("crew")]
        public List<TmdbCrewMember>? Crew { get; set; }
    }

    /// <summary>
    /// A cast member with no order value gets 0 and sorts ahead of billed members.
    /// </summary>
    private sealed class TmdbCastMember
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("order")]
        public int Order { get; set; }

        [JsonPropertyName("profile_path")]
        public string? ProfilePath { get; set; }
    }

    private sealed class TmdbCrewMember
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("job")]
        public string? Job { get; set; }
    }
}
