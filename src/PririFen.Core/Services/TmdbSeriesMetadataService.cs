/*
 * Looks up TV series on the TMDb web API and maps the JSON into the app's online series models. A
 * search returns up to 20 summaries. A details lookup fetches the series with extra sub-resources,
 * then each positive-numbered season in order, then every episode of each season with at most four
 * episode requests at once. Along the way it collects raw JSON snapshots of the series, its
 * seasons and its episodes into one bundle. An artwork lookup fetches posters, backdrops and
 * logos, ranked by the configured language, then English, then images with no language. Every
 * request uses the API key and language fixed at construction, and ids travel as "TMDbTV:<id>"
 * strings built and parsed by a matching pair of helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PririFen.Services;

public class TmdbSeriesMetadataService : IOnlineSeriesMetadataService
{
    /// <summary>
    /// The image bases add a different TMDb size segment to the shared image root for each kind of
    /// picture; posters and logos use the same segment, so their URLs differ only by file path.
    /// </summary>
    private static string ApiBaseUrl => OnlineMetadataEndpoints.TmdbApiUrl;
    private static string ImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w500";
    private static string BackdropImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w1280";
    private static string LogoImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w500";
    private static string StillImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w780";
    private static string ProfileImageBaseUrl => OnlineMetadataEndpoints.TmdbImageUrl + "/w185";

    /// <summary>
    /// Stored trimmed; if it is empty or whitespace, every public lookup throws through
    /// EnsureConfigured before any request is made.
    /// </summary>
    private readonly string _apiKey;
    /// <summary>
    /// Sent as the language parameter and stored on each snapshot; its first two characters give
    /// the language code and the text after its first hyphen gives the region.
    /// </summary>
    private readonly string _language;

    public TmdbSeriesMetadataService(string apiKey, string language)
    {
        _apiKey = apiKey.Trim();
        _language = string.IsNullOrWhiteSpace(language) ? "cs-CZ" : language.Trim();
    }

    /// <summary>
    /// EnsureConfigured runs before the blank-query check, so a missing key throws even when the
    /// query is empty; a blank query with a valid key returns an empty list without a request.
    /// </summary>
    public async Task<List<OnlineSeriesSearchResult>> SearchSeriesAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<OnlineSeriesSearchResult>();
        }

        var url = $"{ApiBaseUrl}/search/tv?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&query={Uri.EscapeDataString(query.Trim())}&include_adult=false";
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        // A non-success status throws HttpRequestException here, so search failures reach the
        // caller rather than yielding an empty list.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<TmdbTvSearchResponse>(stream, cancellationToken: cancellationToken);
        // Items are filtered before Take(20), so up to 20 usable results come back; a null body or
        // missing results array gives an empty list.
        return result?.Results?
            .Where(item => item.Id > 0 && !string.IsNullOrWhiteSpace(item.Name))
            .Take(20)
            .Select(item => new OnlineSeriesSearchResult
            {
                SourceId = item.Id,
                SourceItemId = CreateSourceItemId(item.Id),
                Source = "TMDb",
                Title = item.Name ?? "",
                Year = TryParseYear(item.FirstAirDate),
                Description = item.Overview ?? "",
                PosterUrl = CreatePosterUrl(item.PosterPath)
            })
            .ToList() ?? new List<OnlineSeriesSearchResult>();
    }

    /// <summary>
    /// An id that cannot be parsed becomes 0, so this returns null after the key check; for example
    /// "tmdbtv:1399" resolves to 1399 because the prefix match ignores case.
    /// </summary>
    public async Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(
        string sourceItemId,
        CancellationToken cancellationToken = default)
    {
        return await GetSeriesDetailsAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    /// <summary>
    /// An id that cannot be parsed becomes 0, which yields an empty artwork set.
    /// </summary>
    public Task<OnlineArtworkSet> GetSeriesArtworkAsync(
        string sourceItemId,
        CancellationToken cancellationToken = default)
    {
        return GetSeriesArtworkAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    public async Task<OnlineArtworkSet> GetSeriesArtworkAsync(
        int seriesId,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        if (seriesId <= 0)
        {
            return new OnlineArtworkSet();
        }

        // With the default language this becomes "cs,en,null", limiting the images the API returns
        // to those languages plus untagged ones.
        var imageLanguageFilter = GetImageLanguageFilter();
        var url = $"{ApiBaseUrl}/tv/{seriesId}/images?api_key={Uri.EscapeDataString(_apiKey)}&include_image_language={Uri.EscapeDataString(imageLanguageFilter)}";
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<TmdbImagesResponse>(stream, cancellationToken: cancellationToken);
        // Each category is ranked and then cut to 12 entries on its own.
        return new OnlineArtworkSet
        {
            Posters = CreateArtworkList(result?.Posters, CreatePosterUrl, 12),
            Backdrops = CreateArtworkList(result?.Backdrops, CreateBackdropUrl, 12),
            Logos = CreateArtworkList(result?.Logos, CreateLogoUrl, 12)
        };
    }

    public async Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(
        int seriesId,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        if (seriesId <= 0)
        {
            return null;
        }

        // These sub-resources come back inside the same response, so the stored series snapshot
        // keeps them; of them, only credits is mapped into typed fields.
        var append = "credits,aggregate_credits,external_ids,keywords,alternative_titles,translations,content_ratings,videos,images";
        var imageLanguageFilter = GetImageLanguageFilter();
        var detailsUrl = $"{ApiBaseUrl}/tv/{seriesId}?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&append_to_response={append}&include_image_language={Uri.EscapeDataString(imageLanguageFilter)}";
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(detailsUrl, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Read as a string rather than a stream because the same text is stored verbatim in the
        // series snapshot.
        var detailsJson = await response.Content.ReadAsStringAsync(cancellationToken);
        var details = JsonSerializer.Deserialize<TmdbTvDetailsResponse>(detailsJson);
        if (details == null || details.Id <= 0)
        {
            return null;
        }

        // Cast is sorted by billing order and cut to 8, and the same 8 feed both the Actors text
        // and ActorPhotos.
        var castPreview = details.Credits?.Cast?
            .OrderBy(person => person.Order)
            .Take(8)
            .ToList() ?? new List<TmdbCastMember>();

        var episodes = new List<OnlineSeriesEpisode>();
        // Season 0 and negative numbers are dropped, and ascending order makes the loop below
        // append episodes season by season.
        var seasons = (details.Seasons ?? new List<TmdbSeasonSummary>())
            .Where(season => season.SeasonNumber > 0)
            .OrderBy(season => season.SeasonNumber)
            .ToList();
        // The series snapshot goes in first; each season then adds its own snapshot followed by
        // its episode snapshots, so the bundle follows series, season, episode order.
        var metadataBundle = new OnlineMetadataBundle();
        metadataBundle.Snapshots.Add(new OnlineMetadataSnapshot
        {
            Provider = "TMDb",
            EntityType = "Series",
            ProviderEntityId = details.Id.ToString(CultureInfo.InvariantCulture),
            Language = _language,
            Region = GetRegionCode(),
            RawJson = detailsJson
        });

        // Seasons are fetched one after another over the one HttpClient, which is disposed only
        // when this method returns, after every season and episode request has finished.
        foreach (var season in seasons)
        {
            episodes.AddRange(await GetSeasonEpisodesAsync(httpClient, details.Id, season.SeasonNumber, metadataBundle, cancellationToken));
        }

        // Seasons is built from the filtered summaries, so a season whose request failed still
        // appears here even though it adds no episodes.
        return new OnlineSeriesDetails
        {
            SourceId = details.Id,
            SourceItemId = CreateSourceItemId(details.Id),
            Source = "TMDb",
            Title = details.Name ?? "",
            OriginalTitle = details.OriginalName ?? "",
            OriginalLanguage = details.OriginalLanguage ?? "",
            Year = TryParseYear(details.FirstAirDate),
            Genre = string.Join(", ", details.Genres?.Select(genre => genre.Name).Where(value => !string.IsNullOrWhiteSpace(value)) ?? Array.Empty<string>()),
            Description = details.Overview ?? "",
            Country = string.Join(", ", details.ProductionCountries?.Select(country => country.Name).Where(value => !string.IsNullOrWhiteSpace(value)) ?? Array.Empty<string>()),
            Actors = string.Join(", ", castPreview.Select(actor => actor.Name).Where(value => !string.IsNullOrWhiteSpace(value))),
            ActorPhotos = castPreview
                .Where(actor => !string.IsNullOrWhiteSpace(actor.Name))
                .Select(actor => new OnlineActorInfo
                {
                    Name = actor.Name ?? "",
                    ProfileUrl = CreateProfileUrl(actor.ProfilePath)
                })
                .ToList(),
            Studio = string.Join(", ", details.ProductionCompanies?.Select(company => company.Name).Where(value => !string.IsNullOrWhiteSpace(value)).Take(3) ?? Array.Empty<string>()),
            TmdbId = details.Id,
            TmdbRating = details.VoteAverage,
            TmdbVoteCount = details.VoteCount,
            PosterUrl = CreatePosterUrl(details.PosterPath),
            Seasons = seasons.Select(season => new OnlineSeriesSeason
            {
                SeasonNumber = season.SeasonNumber,
                Title = season.Name ?? "",
                Description = season.Overview ?? "",
                PosterUrl = CreatePosterUrl(season.PosterPath),
                Year = TryParseYear(season.AirDate),
                EpisodeCount = season.EpisodeCount
            }).ToList(),
            Episodes = episodes,
            MetadataBundle = metadataBundle
        };
    }

    /// <summary>
    /// A non-success status returns an empty list and adds no season snapshot; on success the
    /// season snapshot, keyed "seriesId:seasonNumber" such as "1399:2", is added before the episode
    /// snapshots.
    /// </summary>
    private async Task<List<OnlineSeriesEpisode>> GetSeasonEpisodesAsync(
        HttpClient httpClient,
        int seriesId,
        int seasonNumber,
        OnlineMetadataBundle metadataBundle,
        CancellationToken cancellationToken)
    {
        var append = "credits,aggregate_credits,external_ids,translations,images,videos";
        var imageLanguageFilter = GetImageLanguageFilter();
        var url = $"{ApiBaseUrl}/tv/{seriesId}/season/{seasonNumber}?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&append_to_response={append}&include_image_language={Uri.EscapeDataString(imageLanguageFilter)}";
        using var response = await httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return new List<OnlineSeriesEpisode>();
        }

        var seasonJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // The same text is parsed twice: into typed episodes here and as a JsonDocument inside
        // GetEpisodeSnapshotsAsync.
        var season = JsonSerializer.Deserialize<TmdbSeasonDetailsResponse>(seasonJson);

        metadataBundle.Snapshots.Add(new OnlineMetadataSnapshot
        {
            Provider = "TMDb",
            EntityType = "Season",
            ProviderEntityId = seriesId.ToString(CultureInfo.InvariantCulture) + ":" + seasonNumber.ToString(CultureInfo.InvariantCulture),
            ParentProviderEntityId = seriesId.ToString(CultureInfo.InvariantCulture),
            SeasonNumber = seasonNumber,
            Language = _language,
            Region = GetRegionCode(),
            RawJson = seasonJson
        });
        metadataBundle.Snapshots.AddRange(await GetEpisodeSnapshotsAsync(httpClient, seasonJson, seriesId, seasonNumber, cancellationToken));

        // Episodes whose season or episode number is not positive are dropped, a missing runtime
        // becomes 0, and Director joins distinct names of crew whose job is "Director", ignoring
        // case.
        return season?.Episodes?
            .Where(episode => episode.SeasonNumber > 0 && episode.EpisodeNumber > 0)
            .Select(episode => new OnlineSeriesEpisode
            {
                SourceId = episode.Id,
                SeasonNumber = episode.SeasonNumber,
                EpisodeNumber = episode.EpisodeNumber,
                Title = episode.Name ?? "",
                Description = episode.Overview ?? "",
                ThumbnailUrl = CreateStillUrl(episode.StillPath),
                RuntimeMinutes = episode.Runtime ?? 0,
                Year = TryParseYear(episode.AirDate),
                Director = string.Join(", ", episode.Crew?
                    .Where(person => person.Job?.Equals("Director", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(person => person.Name)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase) ?? Array.Empty<string>())
            })
            .ToList() ?? new List<OnlineSeriesEpisode>();
    }

    /// <summary>
    /// Guards every public lookup; the check is on the trimmed key.
    /// </summary>
    private void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            throw new InvalidOperationException("TMDb API key is not configured.");
        }
    }

    /// <summary>
    /// For example 1399 becomes "TMDbTV:1399", the form ParseSourceItemId reads back.
    /// </summary>
    private static string CreateSourceItemId(int seriesId)
    {
        return $"TMDbTV:{seriesId}";
    }

    /// <summary>
    /// The prefix is optional and matched without regard to case, so "1399" and "tmdbtv:1399" both
    /// give 1399; any unparsable value gives 0, which callers treat as no item.
    /// </summary>
    private static int ParseSourceItemId(string sourceItemId)
    {
        const string prefix = "TMDbTV:";
        var rawValue = sourceItemId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? sourceItemId[prefix.Length..]
            : sourceItemId;
        return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId)
            ? parsedId
            : 0;
    }

    /// <summary>
    /// Takes the first four characters as the year: "2011-04-17" gives 2011, while "20" or a value
    /// whose first four characters are not digits gives null.
    /// </summary>
    private static int? TryParseYear(string? dateText)
    {
        if (string.IsNullOrWhiteSpace(dateText) || dateText.Length < 4)
        {
            return null;
        }

        return int.TryParse(dateText[..4], out var year) ? year : null;
    }

    /// <summary>
    /// A blank path gives an empty string instead of a bare base URL; other paths are appended
    /// as-is.
    /// </summary>
    private static string CreatePosterUrl(string? posterPath)
    {
        return string.IsNullOrWhiteSpace(posterPath)
            ? ""
            : $"{ImageBaseUrl}{posterPath}";
    }

    private static string CreateStillUrl(string? stillPath)
    {
        return string.IsNullOrWhiteSpace(stillPath) ? "" : $"{StillImageBaseUrl}{stillPath}";
    }

    private static string CreateProfileUrl(string? profilePath)
    {
        return string.IsNullOrWhiteSpace(profilePath) ? "" : $"{ProfileImageBaseUrl}{profilePath}";
    }

    private static string CreateBackdropUrl(string? imagePath)
    {
        return string.IsNullOrWhiteSpace(imagePath) ? "" : $"{BackdropImageBaseUrl}{imagePath}";
    }

    /// <summary>
    /// SVG logo paths are swapped for the PNG path of the same name, so "/logo.svg" becomes
    /// "/logo.png"; other paths pass through unchanged.
    /// </summary>
    private static string CreateLogoUrl(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return "";
        }

        var normalizedPath = imagePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? imagePath[..^4] + ".png"
            : imagePath;
        return $"{LogoImageBaseUrl}{normalizedPath}";
    }

    /// <summary>
    /// Orders images by language rank, then by higher vote average, then by larger pixel area, and
    /// keeps the first maximumCount; for example with "cs-CZ", a "cs" image with a low rating still
    /// comes before an "en" image with a high one.
    /// </summary>
    private List<OnlinePosterImage> CreateArtworkList(
        IEnumerable<TmdbImageItem>? images,
        Func<string?, string> createUrl,
        int maximumCount)
    {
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
                   .ToList()
               ?? new List<OnlinePosterImage>();
    }

    /// <summary>
    /// Ranks 0 for the configured language code, 1 for English, 2 for no language and 3 for
    /// anything else; when the configured code is "en", English images get rank 0.
    /// </summary>
    private int GetLanguageRank(string? language)
    {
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

    /// <summary>
    /// "cs-CZ" gives "cs"; a value shorter than two characters falls back to "cs". No case is
    /// changed here because every comparison ignores case.
    /// </summary>
    private string GetLanguageCode()
    {
        return _language.Length >= 2 ? _language[..2] : "cs";
    }

    /// <summary>
    /// "en-us" gives "US"; "cs" or "cs-" gives an empty region, since the hyphen must be followed
    /// by at least one character.
    /// </summary>
    private string GetRegionCode()
    {
        var separatorIndex = _language.IndexOf('-');
        return separatorIndex >= 0 && separatorIndex < _language.Length - 1
            ? _language[(separatorIndex + 1)..].ToUpperInvariant()
            : "";
    }

    /// <summary>
    /// English settings give "en,null" so English is not listed twice; "de-DE" gives "de,en,null".
    /// The null entry admits images that carry no language.
    /// </summary>
    private string GetImageLanguageFilter()
    {
        var languageCode = GetLanguageCode();
        return languageCode.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? "en,null"
            : $"{languageCode},en,null";
    }

    /// <summary>
    /// ParentProviderEntityId uses the same "seriesId:seasonNumber" key as the season snapshot's
    /// ProviderEntityId, which links each episode snapshot to its season.
    /// </summary>
    private OnlineMetadataSnapshot CreateEpisodeSnapshot(
        int seriesId,
        int seasonNumber,
        int episodeNumber,
        int episodeId,
        string rawJson)
    {
        return new OnlineMetadataSnapshot
        {
            Provider = "TMDb",
            EntityType = "Episode",
            ProviderEntityId = episodeId.ToString(CultureInfo.InvariantCulture),
            ParentProviderEntityId = seriesId.ToString(CultureInfo.InvariantCulture) + ":" + seasonNumber.ToString(CultureInfo.InvariantCulture),
            SeasonNumber = seasonNumber,
            EpisodeNumber = episodeNumber,
            Language = _language,
            Region = GetRegionCode(),
            RawJson = rawJson
        };
    }

    /// <summary>
    /// Returns one snapshot per episode in the season JSON with a positive integer id, taking the
    /// fuller single-episode response when it can and the episode's entry in the season JSON
    /// otherwise.
    /// </summary>
    private async Task<List<OnlineMetadataSnapshot>> GetEpisodeSnapshotsAsync(
        HttpClient httpClient,
        string seasonJson,
        int seriesId,
        int seasonNumber,
        CancellationToken cancellationToken)
    {
        using var document = JsonDocument.Parse(seasonJson);
        // A season body without an episodes array gives no episode snapshots.
        if (!document.RootElement.TryGetProperty("episodes", out var episodes) ||
            episodes.ValueKind != JsonValueKind.Array)
        {
            return new List<OnlineMetadataSnapshot>();
        }

        // ToList builds these while the document is alive; each RawJson is copied out as a string
        // so it can serve as the fallback body. An episode with no readable episode_number gets 0,
        // which is used in its URL and snapshot.
        var episodeReferences = episodes.EnumerateArray()
            .Where(episode => episode.TryGetProperty("id", out var id) && id.TryGetInt32(out var idValue) && idValue > 0)
            .Select(episode => new
            {
                Id = episode.GetProperty("id").GetInt32(),
                EpisodeNumber = episode.TryGetProperty("episode_number", out var number) &&
                                number.TryGetInt32(out var numberValue)
                    ? numberValue
                    : 0,
                RawJson = episode.GetRawText()
            })
            .ToList();
        // Caps the episode requests in flight at four; each task waits for a slot and releases it
        // in finally, so a failed request still frees its slot.
        using var limiter = new SemaphoreSlim(4);
        var snapshotTasks = episodeReferences.Select(async episode =>
        {
            await limiter.WaitAsync(cancellationToken);
            try
            {
                var append = "credits,external_ids,translations,images,videos";
                var url = $"{ApiBaseUrl}/tv/{seriesId}/season/{seasonNumber}/episode/{episode.EpisodeNumber}?api_key={Uri.EscapeDataString(_apiKey)}&language={Uri.EscapeDataString(_language)}&append_to_response={append}&include_image_language={Uri.EscapeDataString(GetImageLanguageFilter())}";
                using var response = await httpClient.GetAsync(url, cancellationToken);
                // A non-success status does not fail the snapshot; it falls back to the episode's
                // entry from the season JSON.
                var rawJson = response.IsSuccessStatusCode
                    ? await response.Content.ReadAsStringAsync(cancellationToken)
                    : episode.RawJson;
                return CreateEpisodeSnapshot(seriesId, seasonNumber, episode.EpisodeNumber, episode.Id, rawJson);
            }
            catch (HttpRequestException)
            {
                // Network failures also fall back to the season entry; cancellation and other
                // exceptions are not caught and surface through Task.WhenAll.
                return CreateEpisodeSnapshot(seriesId, seasonNumber, episode.EpisodeNumber, episode.Id, episode.RawJson);
            }
            finally
            {
                limiter.Release();
            }
        });

        // Task.WhenAll returns results in input order, so snapshots follow the season JSON's
        // episode order whatever order the requests finish in.
        return (await Task.WhenAll(snapshotTasks)).ToList();
    }

    /// <summary>
    /// Binds only the results array of a search response.
    /// </summary>
    private class TmdbTvSearchResponse
    {
        [JsonPropertyName("results")]
        public List<TmdbTvSearchResult>? Results { get; set; }
    }

    /// <summary>
    /// Each list may be missing, and CreateArtworkList treats a null list as empty.
    /// </summary>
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
    /// Iso6391 is null for images with no language, which GetLanguageRank ranks 2; Width and Height
    /// feed the pixel-area tiebreak.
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

    private class TmdbTvSearchResult
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("first_air_date")]
        public string? FirstAirDate { get; set; }

        [JsonPropertyName("poster_path")]
        public string? PosterPath { get; set; }
    }

    /// <summary>
    /// Binds only the fields the mapping reads; the other appended sub-resources are kept only in
    /// the raw JSON snapshot.
    /// </summary>
    private class TmdbTvDetailsResponse
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("original_name")]
        public string? OriginalName { get; set; }

        [JsonPropertyName("original_language")]
        public string? OriginalLanguage { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("first_air_date")]
        public string? FirstAirDate { get; set; }

        [JsonPropertyName("poster_path")]
        public string? PosterPath { get; set; }

        [JsonPropertyName("vote_average")]
        public double VoteAverage { get; set; }

        [JsonPropertyName("vote_count")]
        public int VoteCount { get; set; }

        [JsonPropertyName("genres")]
        public List<TmdbNamedItem>? Genres { get; set; }

        [JsonPropertyName("production_countries")]
        public List<TmdbNamedItem>? ProductionCountries { get; set; }

        [JsonPropertyName("production_companies")]
        public List<TmdbNamedItem>? ProductionCompanies { get; set; }

        [JsonPropertyName("seasons")]
        public List<TmdbSeasonSummary>? Seasons { get; set; }

        [JsonPropertyName("credits")]
        public TmdbCredits? Credits { get; set; }
    }

    /// <summary>
    /// One entry of the series' seasons list; SeasonNumber decides which seasons are fetched and
    /// their order.
    /// </summary>
    private class TmdbSeasonSummary
    {
        [JsonPropertyName("season_number")]
        public int SeasonNumber { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("poster_path")]
        public string? PosterPath { get; set; }

        [JsonPropertyName("air_date")]
        public string? AirDate { get; set; }

        [JsonPropertyName("episode_count")]
        public int EpisodeCount { get; set; }
    }

    /// <summary>
    /// Only the episodes list is bound; the full body is stored separately as the season snapshot.
    /// </summary>
    private class TmdbSeasonDetailsResponse
    {
        [JsonPropertyName("episodes")]
        public List<TmdbEpisodeItem>? Episodes { get; set; }
    }

    /// <summary>
    /// Runtime is nullable so that a missing value can be told apart and mapped to 0.
    /// </summary>
    private class TmdbEpisodeItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        [JsonPropertyName("air_date")]
        public string? AirDate { get; set; }

        [JsonPropertyName("episode_number")]
        public int EpisodeNumber { get; set; }

        [JsonPropertyName("season_number")]
        public int SeasonNumber { get; set; }

        [JsonPropertyName("runtime")]
        public int? Runtime { get; set; }

        [JsonPropertyName("still_path")]
        public string? StillPath { get; set; }

        [JsonPropertyName("crew")]
        public List<TmdbCrewMember>? Crew { get; set; }
    }

    private class TmdbNamedItem
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    private class TmdbCredits
    {
        [JsonPropertyName("cast")]
        public List<TmdbCastMember>? Cast { get; set; }
    }

    /// <summary>
    /// Order is the sort key for picking the first eight cast members.
    /// </summary>
    private class TmdbCastMember
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("order")]
        public int Order { get; set; }

        [JsonPropertyName("profile_path")]
        public string? ProfilePath { get; set; }
    }

    /// <summary>
    /// Job is compared with "Director", ignoring case, to fill each episode's Director text.
    /// </summary>
    private class TmdbCrewMember
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("job")]
        public string? Job { get; set; }
    }
}
