/*
 * Looks up TV series on the TVmaze web API and maps its JSON into the app's online search, details
 * and artwork models. Search makes one request and keeps at most 20 shows that have a positive id
 * and a name. Details make sequential requests for the show, its episode list and its cast, then
 * one guest-crew request per kept episode to fill in directors. Artwork is read from details, so
 * it costs the same requests. Item ids pass between calls as "TVmaze:<id>" strings, built by
 * CreateSourceItemId and read back by ParseSourceItemId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PririFen.Services;

public partial class TvMazeSeriesMetadataService : IOnlineSeriesMetadataService
{
    /// <summary>
    /// Evaluated on every access, so the base URL is read from OnlineMetadataEndpoints at call time
    /// rather than once.
    /// </summary>
    private static string ApiBaseUrl => OnlineMetadataEndpoints.TvMazeApiUrl;

    public async Task<List<OnlineSeriesSearchResult>> SearchSeriesAsync(string query, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only queries return an empty list without any network call.
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        // The trimmed query is URL-escaped so spaces and symbols survive in the q parameter; for
        // example "  the office " becomes q=the%20office.
        var url = $"{ApiBaseUrl}/search/shows?q={Uri.EscapeDataString(query.Trim())}";
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, cancellationToken);
        // A non-success status throws HttpRequestException out to the caller, because search does
        // not catch it, unlike the director lookup.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var results = await JsonSerializer.DeserializeAsync<List<TvMazeSearchResult>>(stream, cancellationToken: cancellationToken);
        // Filtering runs before Take, so the 20 slots go only to usable shows, and a JSON null
        // body yields an empty list. The original image is preferred over the medium one.
        return results?
            .Where(result => result.Show?.Id > 0 && !string.IsNullOrWhiteSpace(result.Show.Name))
            .Take(20)
            .Select(result => new OnlineSeriesSearchResult
            {
                SourceId = result.Show!.Id,
                SourceItemId = CreateSourceItemId(result.Show.Id),
                Source = "TVmaze",
                Title = result.Show.Name ?? "",
                PosterUrl = result.Show.Image?.Original ?? result.Show.Image?.Medium ?? "",
                Year = TryParseYear(result.Show.Premiered),
                Description = StripHtml(result.Show.Summary)
            })
            .ToList() ?? [];
    }

    /// <summary>
    /// Accepts "TVmaze:123" or a bare "123"; anything unparsable becomes 0, which the int overload
    /// turns into null without a request.
    /// </summary>
    public Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        return GetSeriesDetailsAsync(ParseSourceItemId(sourceItemId), cancellationToken);
    }

    /// <summary>
    /// Fetches full details, including episodes, cast and per-episode crew, only to read the poster
    /// URL; an unknown show or a blank poster gives a set with no posters.
    /// </summary>
    public async Task<OnlineArtworkSet> GetSeriesArtworkAsync(string sourceItemId, CancellationToken cancellationToken = default)
    {
        var details = await GetSeriesDetailsAsync(sourceItemId, cancellationToken);
        return new OnlineArtworkSet
        {
            Posters = string.IsNullOrWhiteSpace(details?.PosterUrl)
                ? []
                :
                [
                    new OnlinePosterImage
                    {
                        Url = details.PosterUrl,
                        Language = "TVmaze"
                    }
                ]
        };
    }

    /// <summary>
    /// The show request must succeed and return a positive id before episodes and cast are fetched.
    /// Failures on the show, episodes or cast requests throw; only the per-episode director lookups
    /// swallow errors.
    /// </summary>
    public async Task<OnlineSeriesDetails?> GetSeriesDetailsAsync(int showId, CancellationToken cancellationToken = default)
    {
        if (showId <= 0)
        {
            return null;
        }

        var showUrl = $"{ApiBaseUrl}/shows/{showId}";
        var episodesUrl = $"{ApiBaseUrl}/shows/{showId}/episodes";
        var castUrl = $"{ApiBaseUrl}/shows/{showId}/cast";
        // One client serves every request in this call, including each director lookup, and is
        // disposed when the method returns.
        using var httpClient = new HttpClient();

        using var showResponse = await httpClient.GetAsync(showUrl, cancellationToken);
        showResponse.EnsureSuccessStatusCode();
        await using var showStream = await showResponse.Content.ReadAsStreamAsync(cancellationToken);
        var show = await JsonSerializer.DeserializeAsync<TvMazeShow>(showStream, cancellationToken: cancellationToken);
        // A JSON null body, or a show without a positive id, is treated as not found.
        if (show is null || show.Id <= 0)
        {
            return null;
        }

        using var episodesResponse = await httpClient.GetAsync(episodesUrl, cancellationToken);
        episodesResponse.EnsureSuccessStatusCode();
        await using var episodesStream = await episodesResponse.Content.ReadAsStreamAsync(cancellationToken);
        var episodes = await JsonSerializer.DeserializeAsync<List<TvMazeEpisode>>(episodesStream, cancellationToken: cancellationToken);

        using var castResponse = await httpClient.GetAsync(castUrl, cancellationToken);
        castResponse.EnsureSuccessStatusCode();
        await using var castStream = await castResponse.Content.ReadAsStreamAsync(cancellationToken);
        var cast = await JsonSerializer.DeserializeAsync<List<TvMazeCastMember>>(castStream, cancellationToken: cancellationToken);

        // Episodes with a non-positive id, season or number are dropped, a null list gives no
        // episodes, and a missing runtime becomes 0.
        var onlineEpisodes = episodes?
            .Where(episode => episode.Id > 0 && episode.Season > 0 && episode.Number > 0)
            .Select(episode => new OnlineSeriesEpisode
            {
                SourceId = episode.Id,
                SeasonNumber = episode.Season,
                EpisodeNumber = episode.Number,
                Title = episode.Name ?? "",
                Description = StripHtml(episode.Summary),
                ThumbnailUrl = episode.Image?.Original ?? episode.Image?.Medium ?? "",
                RuntimeMinutes = episode.Runtime ?? 0,
                Year = TryParseYear(episode.AirDate)
            })
            .ToList() ?? [];

        // Directors are fetched one episode at a time, so 100 kept episodes cost 100 more requests
        // after the three above. A failed lookup leaves that episode's Director empty instead of
        // failing the call.
        foreach (var onlineEpisode in onlineEpisodes)
        {
            onlineEpisode.Director = await GetEpisodeDirectorsAsync(httpClient, onlineEpisode.SourceId, cancellationToken);
        }

        // Country prefers the network's country over the web channel's, and within each the full
        // name over the code. Studio uses the same network-then-channel order. Actors keeps the
        // first 8 distinct names in cast order, compared case-insensitively.
        return new OnlineSeriesDetails
        {
            SourceId = show.Id,
            SourceItemId = CreateSourceItemId(show.Id),
            Source = "TVmaze",
            Title = show.Name ?? "",
            OriginalTitle = show.Name ?? "",
            Year = TryParseYear(show.Premiered),
            Genre = string.Join(", ", show.Genres ?? []),
            Description = StripHtml(show.Summary),
            Country = GetCountryName(show.Network?.Country) ?? GetCountryName(show.WebChannel?.Country) ?? "",
            Studio = show.Network?.Name ?? show.WebChannel?.Name ?? "",
            TvmazeId = show.Id,
            Actors = string.Join(", ", cast?
                .Where(member => !string.IsNullOrWhiteSpace(member.Person?.Name))
                .Select(member => member.Person!.Name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8) ?? []),
            PosterUrl = show.Image?.Original ?? show.Image?.Medium ?? "",
            Episodes = onlineEpisodes
        };
    }

    /// <summary>
    /// Joins the distinct names whose guest crew type contains "director" in any case. A
    /// non-success status returns "". So do HTTP and JSON errors and TaskCanceledException, which
    /// HttpClient raises on timeout or cancellation.
    /// </summary>
    private static async Task<string> GetEpisodeDirectorsAsync(HttpClient httpClient, int episodeId, CancellationToken cancellationToken)
    {
        if (episodeId <= 0)
        {
            return "";
        }

        try
        {
            var url = $"{ApiBaseUrl}/episodes/{episodeId}/guestcrew";
            using var response = await httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return "";
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var crew = await JsonSerializer.DeserializeAsync<List<TvMazeCrewMember>>(stream, cancellationToken: cancellationToken);
            return string.Join(", ", crew?
                .Where(member => member.GuestCrewType?.Contains("director", StringComparison.OrdinalIgnoreCase) == true
                    && !string.IsNullOrWhiteSpace(member.Person?.Name))
                .Select(member => member.Person!.Name!)
                .Distinct(StringComparer.OrdinalIgnoreCase) ?? []);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            return "";
        }
    }

    /// <summary>
    /// Takes the first four characters as the year, so "2013-06-24" gives 2013. Blank values,
    /// values shorter than four characters or a non-numeric prefix give null.
    /// </summary>
    private static int? TryParseYear(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Length >= 4
               && int.TryParse(value[..4], out var year)
            ? year
            : null;
    }

    /// <summary>
    /// The format must match ParseSourceItemId, which strips exactly this prefix.
    /// </summary>
    private static string CreateSourceItemId(int showId)
    {
        return $"TVmaze:{showId}";
    }

    private static int ParseSourceItemId(string sourceItemId)
    {
        // The prefix match ignores case, so "tvmaze:42" and "42" both give 42, while "TVmaze:abc"
        // gives 0.
        var rawValue = sourceItemId.StartsWith("TVmaze:", StringComparison.OrdinalIgnoreCase)
            ? sourceItemId["TVmaze:".Length..]
            : sourceItemId;

        return int.TryParse(rawValue, out var showId) ? showId : 0;
    }

    /// <summary>
    /// Replaces each tag with a space, then collapses whitespace runs and trims, so
    /// "&lt;p&gt;Two&lt;br&gt;lines&lt;/p&gt;" becomes "Two lines".
    /// </summary>
    private static string StripHtml(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : MultiSpaceRegex().Replace(HtmlTagRegex().Replace(value, " "), " ").Trim();
    }

    /// <summary>
    /// Returns the country name, else its code, else null when both are blank or country is null,
    /// so callers can chain ?? to the next candidate.
    /// </summary>
    private static string? GetCountryName(TvMazeCountry? country)
    {
        return string.IsNullOrWhiteSpace(country?.Name)
            ? string.IsNullOrWhiteSpace(country?.Code) ? null : country.Code
            : country.Name;
    }

    /// <summary>
    /// Each search hit wraps a show object, and only that object is mapped.
    /// </summary>
    private class TvMazeSearchResult
    {
        [JsonPropertyName("show")]
        public TvMazeShow? Show { get; set; }
    }

    /// <summary>
    /// Id stays 0 when the field is absent, which callers treat as a missing show.
    /// </summary>
    private class TvMazeShow
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("premiered")]
        public string? Premiered { get; set; }

        [JsonPropertyName("summary")]
        public string? Summary { get; set; }

        [JsonPropertyName("genres")]
        public List<string>? Genres { get; set; }

        [JsonPropertyName("image")]
        public TvMazeImage? Image { get; set; }

        [JsonPropertyName("network")]
        public TvMazeNetwork? Network { get; set; }

        [JsonPropertyName("webChannel")]
        public TvMazeNetwork? WebChannel { get; set; }
    }

    private class TvMazeEpisode
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Season and Number stay 0 when absent, which drops the episode in GetSeriesDetailsAsync.
        /// </summary>
        [JsonPropertyName("season")]
        public int Season { get; set; }

        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyName("summary")]
        public string? Summary { get; set; }

        [JsonPropertyName("image")]
        public TvMazeImage? Image { get; set; }

        /// <summary>
        /// Nullable so a JSON null runtime deserializes; it is mapped to 0 minutes.
        /// </summary>
        [JsonPropertyName("runtime")]
        public int? Runtime { get; set; }

        /// <summary>
        /// Kept as text; only its first four characters are used, as a year.
        /// </summary>
        [JsonPropertyName("airdate")]
        public string? AirDate { get; set; }
    }

    private class TvMazeImage
    {
        [JsonPropertyName("medium")]
        public string? Medium { get; set; }

        [JsonPropertyName("original")]
        public string? Original { get; set; }
    }

    /// <summary>
    /// The same shape serves both the network and webChannel objects of a show.
    /// </summary>
    private class TvMazeNetwork
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("country")]
        public TvMazeCountry? Country { get; set; }
    }

    private class TvMazeCountry
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    private class TvMazeCastMember
    {
        [JsonPropertyName("person")]
        public TvMazePerson? Person { get; set; }
    }

    private class TvMazePerson
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    private class TvMazeCrewMember
    {
        [JsonPropertyName("guestCrewType")]
        public string? GuestCrewType { get; set; }

        [JsonPropertyName("person")]
        public TvMazePerson? Person { get; set; }
    }

    /// <summary>
    /// The lazy quantifier ends each match at the nearest '&gt;', so text between two tags is kept.
    /// </summary>
    [GeneratedRegex("<.*?>")]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiSpaceRegex();
}
