/*
 * Tests work started from the main window against a real SQLite library in a temp folder. The
 * cases cover applying chosen online series details and artwork to stored episodes, marking a
 * series row favourite or watched across its episodes, keeping player progress for resume, and
 * deleting an item that has online metadata. Artwork comes from a loopback HTTP listener that
 * serves fixed bytes, so downloads need no provider hosts. The stored links between metadata
 * snapshots and items are read back with plain SQL to check which episodes each snapshot reaches.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Core.Tests;

public sealed class MainWindowJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pririfen-mainwindow-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SeriesDetailsChosenOnlineAreAppliedToTheEpisodesWithTheirArtwork()
    {
        // Episode 1's description holds only a language note. Episode 2 has its own description
        // and genre, which must survive the online update.
        var database = CreateDatabase(
            Episode(1, description: "CZ Dabing, EN Titulky"),
            Episode(2, description: "Vlastní popis", genre: "Drama"));
        using var images = new ImageServer();
        // Offered images are a series poster, one season poster, one episode thumbnail, two actor
        // photos, a backdrop and a logo. "Bez Fotky" has no photo URL, and the snapshots include a
        // season 2 with no stored episodes.
        var details = new OnlineSeriesDetails
        {
            Title = "Show",
            Description = "O seriálu",
            Genre = "Komedie",
            TmdbId = 77,
            PosterUrl = images.Url("poster.jpg"),
            ActorPhotos =
            [
                new OnlineActorInfo { Name = "Jan Novák", ProfileUrl = images.Url("actor.jpg") },
                new OnlineActorInfo { Name = "Bez Fotky" },
                new OnlineActorInfo { Name = "Eva Malá", ProfileUrl = images.Url("actor2.jpg") }
            ],
            BackdropUrl = images.Url("backdrop.jpg"),
            LogoUrl = images.Url("logo.png"),
            Seasons = [new OnlineSeriesSeason { SeasonNumber = 1, Title = "Řada 1", PosterUrl = images.Url("season.jpg") }],
            Episodes =
            [
                new OnlineSeriesEpisode { SeasonNumber = 1, EpisodeNumber = 1, Title = "Pilot", Description = "Začátek", ThumbnailUrl = images.Url("thumb.jpg") },
                new OnlineSeriesEpisode { SeasonNumber = 1, EpisodeNumber = 2, Title = "Druhý", Description = "Pokračování" }
            ],
            MetadataBundle = new OnlineMetadataBundle
            {
                Snapshots =
                {
                    new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "Series", ProviderEntityId = "77", RawJson = "{}" },
                    new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "Season", ProviderEntityId = "77:1", SeasonNumber = 1, RawJson = "{}" },
                    new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "Season", ProviderEntityId = "77:2", SeasonNumber = 2, RawJson = "{}" },
                    new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "Episode", ProviderEntityId = "1002", SeasonNumber = 1, EpisodeNumber = 2, RawJson = "{}" }
                }
            }
        };

        // The applier is rooted at the test folder; the asserts resolve every stored artwork path
        // against that folder.
        var result = await new SeriesMetadataApplier(_root).ApplySeriesMetadataAsync(database, GetEpisodes(database), details);

        // Counts are: both episodes updated, one series poster, one season poster, one episode
        // thumbnail (only Pilot has one) and two actor photos, because the middle actor has no
        // URL.
        Assert.Equal((2, 1, 1, 1, 2), (result.UpdatedEpisodes, result.DownloadedPosters, result.DownloadedSeasonPosters, result.DownloadedEpisodeThumbnails, result.DownloadedActorPhotos));
        var stored = GetEpisodes(database);
        // Episode 1 takes the online title and description, the series and season texts, the genre
        // and TMDb id 77.
        Assert.Equal(("Pilot", "Začátek", "O seriálu", "Řada 1", "Komedie", 77), (stored[0].EpisodeTitle, stored[0].Description, stored[0].SeriesDescription, stored[0].SeasonTitle, stored[0].Genre, stored[0].TmdbId));
        // Episode 2 takes its title from the online episode while keeping its own description and
        // genre.
        Assert.Equal(("Druhý", "Vlastní popis", "Drama"), (stored[1].EpisodeTitle, stored[1].Description, stored[1].Genre));
        // The series poster stays on its episode when that episode's online thumbnail is saved after it.
        Assert.All(
            new[] { stored[0].PosterRelativePath, stored[0].ThumbnailRelativePath, stored[1].SeasonPosterRelativePath, stored[1].BackdropRelativePath, stored[1].LogoRelativePath },
            path => Assert.True(File.Exists(Path.Combine(_root, path)), path));
        // Backdrop and logo are shared, so both episodes hold the same relative paths.
        Assert.Equal((stored[1].BackdropRelativePath, stored[1].LogoRelativePath), (stored[0].BackdropRelativePath, stored[0].LogoRelativePath));
        // The saved logo is expected to end in .png, as its URL does, although the server sends
        // the same bytes for every name.
        Assert.EndsWith(".png", stored[0].LogoRelativePath);
        // The actor without a photo keeps his slot, so that photos stay beside their actors' names.
        Assert.Equal([true, false, true], stored[1].ActorPhotoRelativePaths.Split('|').Select(path => File.Exists(Path.Combine(_root, path))));

        // The series snapshot is linked to every episode, a season's to its episodes, an episode's to that episode.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_root, "database.sqlite")}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Each row pairs a snapshot's provider id with one item it is linked to.
        command.CommandText = "SELECT s.ProviderEntityId, l.MediaItemId FROM OnlineMetadataSnapshots s JOIN OnlineMetadataMediaLinks l ON l.SnapshotId = s.Id";
        using var reader = command.ExecuteReader();
        var links = new List<string>();
        while (reader.Read())
        {
            // Each link becomes "snapshot id>E episode number", for example "77>E1" for the series
            // snapshot on episode 1.
            links.Add($"{reader.GetString(0)}>E{stored.Single(episode => episode.Id == reader.GetString(1)).EpisodeNumber}");
        }

        // The season 2 snapshot "77:2" links to nothing because no stored episode is in season 2,
        // and the episode snapshot "1002" reaches only episode 2.
        Assert.Equal(["1002>E2", "77:1>E1", "77:1>E2", "77>E1", "77>E2"], links.Order());
    }

    [Fact]
    public async Task SeriesArtworkThatCannotBeDownloadedLeavesTheRestOfTheRefresh()
    {
        var database = CreateDatabase(Episode(1));
        var images = new ImageServer();
        // Closed: the poster, backdrop and logo downloads are refused.
        images.Dispose();
        var details = new OnlineSeriesDetails
        {
            Title = "Show",
            Description = "O seriálu",
            PosterUrl = images.Url("poster.jpg"),
            BackdropUrl = images.Url("backdrop.jpg"),
            LogoUrl = images.Url("logo.png"),
            MetadataBundle = new OnlineMetadataBundle
            {
                Snapshots = { new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "Series", ProviderEntityId = "77", RawJson = "{}" } }
            }
        };

        var result = await new SeriesMetadataApplier(_root).ApplySeriesMetadataAsync(database, GetEpisodes(database), details);

        // The text update still counts the episode even though no poster is counted.
        Assert.Equal((1, 0), (result.UpdatedEpisodes, result.DownloadedPosters));
        var episode = GetEpisodes(database).Single();
        // Failed downloads leave the artwork paths empty without stopping the refresh or the
        // description update.
        Assert.Equal(("O seriálu", "", "", ""), (episode.SeriesDescription, episode.PosterRelativePath, episode.BackdropRelativePath, episode.LogoRelativePath));
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_root, "database.sqlite")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM OnlineMetadataMediaLinks";
        // The series snapshot is still linked to the one episode despite the failed downloads.
        Assert.Equal(1L, command.ExecuteScalar());
    }

    [Fact]
    public void FavouriteAndWatchedOfASeriesRowReachEveryEpisode()
    {
        // The movie starts with a 30 s resume position and must be left untouched by the
        // series-wide updates.
        var movie = new MediaItem { Title = "Film", RelativePath = "Filmy/Film.mkv", LastPlaybackPositionSeconds = 30 };
        var database = CreateDatabase(movie, Episode(1), Episode(2));
        // Episode 1 gets a 600 s position out of 1800 s, which marking it watched is expected to
        // reset to 0.
        database.UpdateMediaItemPlaybackProgress(GetEpisodes(database)[0].Id, 600, 1800, 90);
        // The series row is the one that carries episodes, and its episode ids drive both bulk
        // updates.
        var series = MediaItemListRow.CreateRows(database.GetAllMediaItems()).Single(row => row.SeriesEpisodes.Count > 0);

        database.UpdateMediaItemsFavoriteState(series.SeriesEpisodes.Select(episode => episode.Id), true);
        database.UpdateMediaItemsWatchState(series.SeriesEpisodes.Select(episode => episode.Id), true, DateTime.Now);

        Assert.All(GetEpisodes(database), episode => Assert.Equal((true, true, 0), (episode.IsFavorite, episode.IsWatched, episode.LastPlaybackPositionSeconds)));
        Assert.NotNull(GetEpisodes(database)[0].WatchedDate);
        var storedMovie = database.GetAllMediaItems().Single(item => item.Id == movie.Id);
        Assert.Equal((false, false), (storedMovie.IsFavorite, storedMovie.IsWatched));

        // Unmarking clears the watched flag, and with a null date it also clears the watched date.
        database.UpdateMediaItemsWatchState(series.SeriesEpisodes.Select(episode => episode.Id), false, null);
        Assert.All(GetEpisodes(database), episode => Assert.Equal((false, null), (episode.IsWatched, episode.WatchedDate)));
    }

    [Fact]
    public void PlayerProgressIsKeptForResumeAndMarksWatchedAtTheThreshold()
    {
        var movie = new MediaItem { Title = "Film", RelativePath = "VR/Film.mkv", VideoMode = "VR180" };
        var database = CreateDatabase(movie);
        MediaItem Stored() => database.GetAllMediaItems().Single();

        // A 4 s position out of 1000 s is stored as 0, yet the last-played date is still set.
        database.UpdateMediaItemPlaybackProgress(movie.Id, 4, 1000, 90);
        Assert.Equal((0, false), (Stored().LastPlaybackPositionSeconds, Stored().IsWatched));
        Assert.NotNull(Stored().LastPlayedDate);

        // A threshold under 50 % counts as 50 %.
        database.UpdateMediaItemPlaybackProgress(movie.Id, 200, 1000, 10);
        Assert.Equal((200, false), (Stored().LastPlaybackPositionSeconds, Stored().IsWatched));

        // Passing the 90 % threshold marks the item watched, and the 1200 s position is stored as
        // the 1000 s duration.
        database.UpdateMediaItemPlaybackProgress(movie.Id, 1200, 1000, 90);
        Assert.Equal((1000, true), (Stored().LastPlaybackPositionSeconds, Stored().IsWatched));
        // Jumping back to 30 s moves the resume point but does not undo watched.
        database.UpdateMediaItemPlaybackProgress(movie.Id, 30, 1000, 90);
        Assert.Equal((30, true), (Stored().LastPlaybackPositionSeconds, Stored().IsWatched));
        Assert.NotNull(Stored().WatchedDate);
    }

    [Fact]
    public void RemovedItemWithOnlineMetadataLeavesTheLibrary()
    {
        var movie = new MediaItem { Title = "Film", RelativePath = "Filmy/Film.mkv" };
        var database = CreateDatabase(movie, Episode(1));
        var bundle = new OnlineMetadataBundle();
        // The snapshot is linked to the movie through LinkedMediaItemIds, and the delete below
        // must still remove the movie.
        bundle.Snapshots.Add(new OnlineMetadataSnapshot { Provider = "TMDb", EntityType = "movie", ProviderEntityId = "603", RawJson = "{\"id\":603,\"title\":\"Film\"}", LinkedMediaItemIds = [movie.Id] });
        database.SaveOnlineMetadata(bundle);

        database.DeleteMediaItem(movie.Id);

        Assert.Equal("Serialy/Show/S01E01.mkv", database.GetAllMediaItems().Single().RelativePath);
    }

    /// <summary>
    /// Every call uses database.sqlite in this test's own folder, which is also the file the SQL
    /// checks open.
    /// </summary>
    private DatabaseService CreateDatabase(params MediaItem[] items)
    {
        var database = new DatabaseService(Path.Combine(_root, "database.sqlite"));
        database.InitializeDatabase();
        foreach (var item in items)
        {
            database.AddMediaItem(item);
        }

        return database;
    }

    /// <summary>
    /// Builds a season 1 episode of "Show"; number 1 gives the title "Show S01E01" and the path
    /// "Serialy/Show/S01E01.mkv".
    /// </summary>
    private static MediaItem Episode(int number, string description = "", string genre = "")
    {
        return new MediaItem
        {
            Title = $"Show S01E{number:00}",
            RelativePath = $"Serialy/Show/S01E{number:00}.mkv",
            Category = "Seriály",
            MediaType = "Series",
            SeriesTitle = "Show",
            SeasonNumber = 1,
            EpisodeNumber = number,
            Description = description,
            Genre = genre
        };
    }

    /// <summary>
    /// Orders by episode number, so index 0 is episode 1 in the asserts.
    /// </summary>
    private static List<MediaItem> GetEpisodes(DatabaseService database)
    {
        return database.GetAllMediaItems()
            .Where(item => item.MediaType == "Series")
            .OrderBy(item => item.EpisodeNumber)
            .ToList();
    }

    /// <summary>
    /// Serves a few image bytes for any path on loopback, standing in for the providers' image hosts.
    /// </summary>
    private sealed class ImageServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _prefix;

        public ImageServer()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            // The serve loop runs in the background and is never awaited; it ends when the
            // listener is closed.
            _ = ServeAsync();
        }

        public string Url(string name) => _prefix + name;

        /// <summary>
        /// Closing the listener ends the serve loop and makes later downloads fail, which the
        /// second test relies on.
        /// </summary>
        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Every request gets the same four bytes, whatever its path.
                    await context.Response.OutputStream.WriteAsync(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    // These are the exceptions expected once the listener is closed, so the loop
                    // ends instead of retrying.
                    return;
                }
            }
        }
    }
}
