/*
 * Tests the storage layer: a SQLite library database that keeps added items and metadata edits and
 * folds episodes into series rows. A config file must keep libraries, sharing settings and the
 * DLNA device UUID when saved and loaded again. Translations must take format placeholders. Each
 * test instance gets its own temp folder, which Dispose removes with everything in it.
 */
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Core.Tests;

public sealed class FoundationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pririfen-foundation-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void LibraryDatabaseKeepsItemsAndSavesEditedMetadata()
    {
        var database = new DatabaseService(Path.Combine(_root, "database.sqlite"));
        database.InitializeDatabase();
        // Only the movie is checked below; the two episodes are there to be folded into one series
        // row later.
        var movie = new MediaItem { Title = "Pelíšky", RelativePath = "Filmy/Pelisky.mkv", Category = "Filmy", Year = 1999, FileSize = 42, DurationSeconds = 6900, ContainerFormat = "MKV/WebM" };
        database.AddMediaItem(movie);
        database.AddMediaItem(new MediaItem { Title = "Pilot", RelativePath = "Serialy/Show/S01/Show S01E01.mkv", Category = "Seriály", MediaType = "Series", SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 1 });
        database.AddMediaItem(new MediaItem { Title = "Druhý", RelativePath = "Serialy/Show/S01/Show S01E02.mkv", Category = "Seriály", MediaType = "Series", SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 2 });

        var stored = database.GetAllMediaItems().Single(item => item.Id == movie.Id);
        Assert.Equal(("Pelíšky", "Filmy/Pelisky.mkv", 1999, 42L, 6900, "MKV/WebM"), (stored.Title, stored.RelativePath, stored.Year, stored.FileSize, stored.DurationSeconds, stored.ContainerFormat));

        // Of the many values passed, the asserts check genre, director, TMDb id 1234, rating 5 and
        // the favourite flag.
        database.UpdateMediaItemMetadata(movie.Id, "Pelíšky", "Komedie", "Popis", "", "CZ", "Jan Hřebejk", "Miroslav Donutil", "", "", "CZ", "", 1234, "tt0167331", "Pelíšky", "cs", 115, "", 7.9, 100, 1999, 5, true, "2D", "Flat", "None");
        stored = database.GetAllMediaItems().Single(item => item.Id == movie.Id);
        Assert.Equal(("Komedie", "Jan Hřebejk", 1234, 5, true), (stored.Genre, stored.Director, stored.TmdbId, stored.Rating, stored.IsFavorite));

        // The two "Show" episodes fold into one row beside the movie, hence two rows. 6900 s is 1
        // h 55 min, shown as "1:55:00".
        var rows = MediaItemListRow.CreateRows(database.GetAllMediaItems());
        Assert.Equal(2, rows.Count);
        var series = rows.Single(row => row.Title == "Show");
        Assert.Equal((2, 1, "1:55:00"), (series.SeriesEpisodeCount, series.SeriesSeasonCount, rows.Single(row => row.Title == "Pelíšky").DurationText));
    }

    [Fact]
    public void ConfigSavedAndLoadedKeepsLibrariesSharesAndDeviceUuid()
    {
        var service = new ConfigService(Path.Combine(_root, "config.json"));
        var config = service.Load();
        // The config file does not exist yet, so it loads as defaults: Czech UI, cs-CZ metadata,
        // HTTP port 8765 and a filled device UUID.
        Assert.Equal(("cs", "cs-CZ", 8765), (config.UiLanguage, config.MetadataLanguage, config.Dlna.HttpPort));
        Assert.False(string.IsNullOrWhiteSpace(config.Dlna.DeviceUuid));
        var deviceUuid = config.Dlna.DeviceUuid;

        config.Libraries.Add(new MediaLibraryConfig { Id = "lib1", Name = "Filmy", RootPath = _root });
        config.Dlna.LibraryShares.Add(new DlnaLibraryShareConfig { LibraryId = "lib1", IsEnabled = true, Categories = ["Filmy"] });
        config.WebServer.LibraryShares.Add(new WebLibraryShareConfig { LibraryId = "lib1", IsEnabled = true, Categories = ["Seriály"] });
        service.Save(config);

        // A second service reads the file back. The UUID must not be regenerated, and the
        // library's database path is expected to be derived as database.sqlite under its root.
        var loaded = new ConfigService(service.ConfigPath).Load();
        Assert.Equal(deviceUuid, loaded.Dlna.DeviceUuid);
        Assert.Equal(Path.Combine(_root, "database.sqlite"), loaded.Libraries.Single().DatabasePath);
        Assert.Equal("Filmy", loaded.Dlna.LibraryShares.Single().Categories.Single());
        Assert.Equal("Seriály", loaded.WebServer.LibraryShares.Single().Categories.Single());
    }

    [Fact]
    public void TranslationWithPlaceholdersFormatsInTheAppliedLanguage()
    {
        var languageService = new LanguageService();
        languageService.ApplyLanguage("en");
        Assert.Equal("Episodes: 8, seasons: 2", string.Format(languageService.Translate("SeriesEdit.Summary"), 8, 2));
        languageService.ApplyLanguage("cs");
        // A fresh instance is expected to return the Czech text once "cs" has been applied on
        // another instance.
        Assert.Equal("Epizody: 8, řady: 2", string.Format(new LanguageService().Translate("SeriesEdit.Summary"), 8, 2));
        // LoadTranslations maps each requested key for the given language; here the Czech key is
        // expected back unchanged.
        Assert.Equal("Seriál", languageService.LoadTranslations("cs", ["Seriál"])["Seriál"]);
    }
}
