/*
 * Defines string keys under the Dlna.Library prefix, one for each library view such as all movies,
 * genres or favorites, and All collects the six in declaration order for callers that go through
 * every key.
 */
namespace PririFen.Services.MediaServer;

public static class DlnaTextKeys
{
    public const string AllMovies = "Dlna.Library.AllMovies";
    public const string RecentlyAdded = "Dlna.Library.RecentlyAdded";
    public const string Genres = "Dlna.Library.Genres";
    public const string Years = "Dlna.Library.Years";
    public const string Favorites = "Dlna.Library.Favorites";
    public const string InProgress = "Dlna.Library.InProgress";

    public static IReadOnlyList<string> All { get; } =
    [
        AllMovies,
        RecentlyAdded,
        Genres,
        Years,
        Favorites,
        InProgress
    ];
}
