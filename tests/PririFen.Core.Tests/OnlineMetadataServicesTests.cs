/*
 * Runs the TMDb, OMDb and TVmaze metadata clients, alone and through the composite services,
 * against the local stub server started by the class fixture, using its API keys and image base
 * address. Each test builds fresh services, searches, then asks for details or artwork by the
 * returned SourceItemId and compares fixed values from the stub's data. One test saves TMDb movie
 * details into a new SQLite database and reads the normalized tables back with raw SQL. The last
 * test checks that blank keys throw InvalidOperationException.
 */
using Microsoft.Data.Sqlite;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using static PririFen.Core.Tests.OnlineMetadataStubFixture;

namespace PririFen.Core.Tests;

/// <summary>
/// IClassFixture makes xUnit create one OnlineMetadataStubFixture for the whole class, so the stub
/// process and the environment variables it sets are shared by every test below.
/// </summary>
public class OnlineMetadataServicesTests : IClassFixture<OnlineMetadataStubFixture>
{
    private readonly OnlineMetadataStubFixture _stub;

    public OnlineMetadataServicesTests(OnlineMetadataStubFixture stub)
    {
        _stub = stub;
    }

    [Fact]
    public async Task Tmdb_SearchesPeliskyByTitleAndYear_ThenLoadsDetailsAndLanguageRankedArtwork()
    {
        var tmdb = new TmdbMetadataService(TmdbApiKey, "cs-CZ");

        // A null year means no year filter; the same title with 1999 gives the same hit and with
        // 2005 gives none, so the year acts as a filter.
        var found = Assert.Single(await tmdb.SearchMoviesAsync("pelisky", null));
        // SourceItemId carries a provider prefix, here 'TMDb:' before the numeric ID, and is what
        // the details and artwork calls accept.
        Assert.Equal(("TMDb:24236", "Pelíšky", 1999), (found.SourceItemId, found.Title, found.Year));
        Assert.Equal(found.SourceItemId, Assert.Single(await tmdb.SearchMoviesAsync("pelisky", 1999)).SourceItemId);
        Assert.Empty(await tmdb.SearchMoviesAsync("pelisky", 2005));

        var details = (await tmdb.GetMovieDetailsAsync(found.SourceItemId))!;
        Assert.Equal(("Jan Hřebejk", 24236, "tt0167331", 116, 7.9, 412), (details.Director, details.TmdbId, details.ImdbId, details.RuntimeMinutes, details.TmdbRating, details.TmdbVoteCount));
        Assert.Equal(6, details.ActorPhotos.Count);
        // Actors is the comma-and-space join of the ActorPhotos names in order, so the two must
        // stay aligned.
        Assert.Equal(details.Actors, string.Join(", ", details.ActorPhotos.Select(actor => actor.Name)));
        Assert.Equal(_stub.TmdbImageUrl + "/w185/donutil.png", details.ActorPhotos[0].ProfileUrl);
        // The fourth cast member has no photo and gets an empty ProfileUrl rather than a URL built
        // from the base address.
        Assert.Equal("", details.ActorPhotos[3].ProfileUrl);
        var snapshot = Assert.Single(details.MetadataBundle.Snapshots);
        Assert.Equal(("TMDb", "Movie", "24236", "cs-CZ", "CZ"), (snapshot.Provider, snapshot.EntityType, snapshot.ProviderEntityId, snapshot.Language, snapshot.Region));

        // Czech first, then English, then language-less; by votes within a language; other languages not asked for.
        var artwork = await tmdb.GetMovieArtworkAsync(found.SourceItemId);
        // Poster URLs are compared without the image base address, so only the size folder and
        // file name, such as '/w500/...', are checked.
        Assert.Equal(
            new[] { "/w500/pelisky-cs.png", "/w500/pelisky-cs-old.png", "/w500/pelisky-en.png", "/w500/pelisky-plain.png" },
            artwork.Posters.Select(poster => poster.Url[_stub.TmdbImageUrl.Length..]));
        Assert.Equal(_stub.TmdbImageUrl + "/w1280/pelisky-backdrop.png", Assert.Single(artwork.Backdrops).Url);
        Assert.Single(artwork.Logos);
    }

    [Fact]
    public async Task Omdb_SearchesPeliskyAndLoadsDetailsAndPoster()
    {
        var omdb = new OmdbMetadataService(OmdbApiKey);

        // SourceItemId here is the IMDb ID with an 'OMDb:' prefix.
        var found = Assert.Single(await omdb.SearchMoviesAsync("pelisky", 1999));
        Assert.Equal(("OMDb", "OMDb:tt0167331", "Pelíšky", 1999), (found.Source, found.SourceItemId, found.Title, found.Year));
        Assert.Empty(await omdb.SearchMoviesAsync("pelisky", 2005));

        var details = (await omdb.GetMovieDetailsAsync(found.SourceItemId))!;
        Assert.Equal(("Jan Hřebejk", "tt0167331", 116, "Komedie, Drama"), (details.Director, details.ImdbId, details.RuntimeMinutes, details.Genre));
        Assert.Equal(found.PosterUrl, Assert.Single((await omdb.GetMovieArtworkAsync(found.SourceItemId)).Posters).Url);

        // OMDb answers an unknown ID with "Response": "False" rather than an HTTP error.
        Assert.Null(await omdb.GetMovieDetailsAsync("OMDb:tt0000001"));
    }

    [Fact]
    public async Task Composite_MergesTmdbAndOmdb_AndOneFailingProviderDoesNotHideTheOther()
    {
        var both = new CompositeOnlineMetadataService([new TmdbMetadataService(TmdbApiKey, "cs-CZ"), new OmdbMetadataService(OmdbApiKey)]);
        // Results come back in provider order, TMDb first, each keeping its own prefixed ID; an
        // unknown TMDb ID later gives null rather than an exception.
        Assert.Equal(new[] { "TMDb:24236", "OMDb:tt0167331" }, (await both.SearchMoviesAsync("pelisky", 1999)).Select(result => result.SourceItemId));
        Assert.Equal(24236, (await both.GetMovieDetailsAsync("TMDb:24236"))!.TmdbId);
        Assert.Null(await both.GetMovieDetailsAsync("TMDb:999999"));

        // With TMDb given a key the stub rejects, search and details still return the OMDb result,
        // so one provider's failure is not passed up.
        var tmdbRefusingKey = new CompositeOnlineMetadataService([new TmdbMetadataService("wrong-key", "cs-CZ"), new OmdbMetadataService(OmdbApiKey)]);
        Assert.Equal("OMDb:tt0167331", Assert.Single(await tmdbRefusingKey.SearchMoviesAsync("pelisky", null)).SourceItemId);
        Assert.Equal("tt0167331", (await tmdbRefusingKey.GetMovieDetailsAsync("OMDb:tt0167331"))!.ImdbId);
    }

    [Fact]
    public async Task CompositeSeries_FindsTmdbAndTvMaze_AndFillsEmptyTmdbDetailsFromTvMaze()
    {
        var series = new CompositeOnlineSeriesMetadataService([new TmdbSeriesMetadataService(TmdbApiKey, "cs-CZ"), new TvMazeSeriesMetadataService()]);

        var results = await series.SearchSeriesAsync("nemocnice");
        // One hit per provider, TMDb first, with 'TMDbTV:' and 'TVmaze:' prefixes.
        Assert.Equal(new[] { "TMDbTV:45002", "TVmaze:30002" }, results.Select(result => result.SourceItemId));

        // Details are asked for by the TMDb ID only, so the composite itself finds the TVmaze data
        // it fills gaps from.
        var details = (await series.GetSeriesDetailsAsync(results[0].SourceItemId))!;
        // Season 1 has two episodes and season 2 one, matching the three episodes that follow in
        // season then episode order.
        Assert.Equal(new[] { (1, 2, "1. řada"), (2, 1, "2. řada") }, details.Seasons.Select(season => (season.SeasonNumber, season.EpisodeCount, season.Title)));
        Assert.Equal(new[] { (1, 1), (1, 2), (2, 1) }, details.Episodes.Select(episode => (episode.SeasonNumber, episode.EpisodeNumber)));
        // Snapshots nest in order: the series first, then each season followed by its own
        // episodes.
        Assert.Equal(new[] { "Series", "Season", "Episode", "Episode", "Season", "Episode" }, details.MetadataBundle.Snapshots.Select(snapshot => snapshot.EntityType));

        // TMDb has no country, studio, TVmaze ID, nor director and runtime of S01E02: TVmaze fills those only.
        Assert.Equal((45002, 30002, "Czech Republic", "ČST", "Karel Höger, Josef Abrhám"), (details.TmdbId, details.TvmazeId, details.Country, details.Studio, details.Actors));
        var filled = details.Episodes[1];
        // The second episode takes title, director and runtime from TVmaze, while the first keeps
        // TMDb's 60-minute runtime and its w780 still, so present TMDb values are not overwritten.
        Assert.Equal(("Primář", "Jaroslav Dudek", 57), (filled.Title, filled.Director, filled.RuntimeMinutes));
        Assert.Equal((60, _stub.TmdbImageUrl + "/w780/nemocnice-e101.png"), (details.Episodes[0].RuntimeMinutes, details.Episodes[0].ThumbnailUrl));
    }

    [Fact]
    public async Task SaveOnlineMetadata_StoresTheMovieSnapshotLinkedToItsItemWithNormalizedRows()
    {
        var details = (await new TmdbMetadataService(TmdbApiKey, "cs-CZ").GetMovieDetailsAsync("TMDb:24236"))!;
        var directory = Directory.CreateTempSubdirectory("pririfen-online-");
        try
        {
            var databasePath = Path.Combine(directory.FullName, "database.sqlite");
            var database = new DatabaseService(databasePath);
            database.InitializeDatabase();
            var item = new MediaItem { Title = "Pelíšky", RelativePath = "Filmy/Pelisky.mkv", Category = "Filmy" };
            database.AddMediaItem(item);
            // Each snapshot is linked to the new item's Id before saving; the first query joins
            // through these links.
            foreach (var snapshot in details.MetadataBundle.Snapshots)
            {
                snapshot.LinkedMediaItemIds = new List<string> { item.Id };
            }

            database.SaveOnlineMetadata(details.MetadataBundle);

            using var connection = new SqliteConnection($"Data Source={databasePath}");
            connection.Open();
            // Binds $itemId on every command even when the SQL does not use it, and joins the
            // first column of all rows with '|'.
            string Query(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue("$itemId", item.Id);
                using var reader = command.ExecuteReader();
                var values = new List<string>();
                while (reader.Read())
                {
                    values.Add(reader.GetString(0));
                }

                return string.Join("|", values);
            }

            Assert.Equal("TMDb/Movie/24236", Query("SELECT s.Provider || '/' || s.EntityType || '/' || s.ProviderEntityId FROM OnlineMetadataSnapshots s JOIN OnlineMetadataMediaLinks l ON l.SnapshotId = s.Id WHERE l.MediaItemId = $itemId"));
            Assert.Equal("8", Query("SELECT COUNT(*) FROM OnlineMetadataCredits WHERE CreditType = 'cast'"));
            Assert.Equal("Jan Hřebejk", Query("SELECT Name FROM OnlineMetadataCredits WHERE Job = 'Director'"));
            Assert.Equal("1968|vánoce", Query("SELECT Name FROM OnlineMetadataKeywords ORDER BY Name"));
            Assert.Equal("imdb=tt0167331|tmdb=24236|wikidata=Q1140021", Query("SELECT Source || '=' || Value FROM OnlineMetadataExternalIds ORDER BY Source"));
            // Rows sort by type then language, and an empty language shows as nothing after the
            // colon, as for the backdrop and one poster.
            Assert.Equal("backdrop:|logo:cs|poster:|poster:cs|poster:cs|poster:en", Query("SELECT ArtworkType || ':' || Language FROM OnlineMetadataArtwork ORDER BY ArtworkType, Language"));
        }
        finally
        {
            // Pooled connections can keep the database file open; clearing them lets the directory
            // delete succeed.
            SqliteConnection.ClearAllPools();
            directory.Delete(true);
        }
    }

    [Fact]
    public async Task MissingApiKey_IsReportedAsNotConfigured()
    {
        // A key of only whitespace counts as not configured, the same as an empty one.
        var tmdb = await Assert.ThrowsAsync<InvalidOperationException>(() => new TmdbMetadataService(" ", "cs-CZ").SearchMoviesAsync("pelisky", null));
        Assert.Equal("TMDb API key is not configured.", tmdb.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TmdbSeriesMetadataService("", "cs-CZ").GetSeriesDetailsAsync("TMDbTV:45002"));
        var omdb = await Assert.ThrowsAsync<InvalidOperationException>(() => new OmdbMetadataService("").GetMovieDetailsAsync("OMDb:tt0167331"));
        Assert.Equal("OMDb API key is not configured.", omdb.Message);
    }
}
