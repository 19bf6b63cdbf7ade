namespace PririFen.Services;

/// <summary>
/// Base addresses of the online metadata APIs. Each can be pointed elsewhere (e.g. the stand-in in stubs/) by an environment variable.
/// </summary>
internal static class OnlineMetadataEndpoints
{
    public static string TmdbApiUrl => Read("PRIRIFEN_TMDB_API_URL", "https://api.themoviedb.org/3");

    public static string TmdbImageUrl => Read("PRIRIFEN_TMDB_IMAGE_URL", "https://image.tmdb.org/t/p");

    public static string TvMazeApiUrl => Read("PRIRIFEN_TVMAZE_API_URL", "https://api.tvmaze.com");

    public static string OmdbApiUrl => Read("PRIRIFEN_OMDB_API_URL", "https://www.omdbapi.com");

    private static string Read(string variableName, string defaultUrl)
    {
        var value = Environment.GetEnvironmentVariable(variableName);
        return string.IsNullOrWhiteSpace(value) ? defaultUrl : value.TrimEnd('/');
    }
}
