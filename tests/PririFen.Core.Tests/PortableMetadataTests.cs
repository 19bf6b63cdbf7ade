/*
 * Exercises the media scanner and the portable metadata features on real video files: writing
 * metadata and artwork into Matroska files, comparing and importing it, and rebuilding a lost
 * database from it. Each test gets its own temporary root from MediaTestFiles, holding a small
 * H.264 movie made by ffmpeg, an episode that is a byte copy of it, and a DatabaseService whose
 * file lives in that root. AddDescribedItem initializes the database and stores a fully described
 * item, so most tests begin with it. mkvmerge from PATH inspects attachments, and Dispose clears
 * SQLite pools before deleting the root.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PririFen.Database;
using PririFen.Models;
using PririFen.Models.PortableMetadata;
using PririFen.Services;

namespace PririFen.Core.Tests;

public sealed class PortableMetadataTests : IDisposable
{
    private const string FfmpegPath = "ffmpeg";
    private const string MkvToolNixPath = "";

    private readonly MediaTestFiles _files = new();
    private readonly string _root;
    private readonly string _moviePath;
    private readonly string _episodePath;
    private readonly DatabaseService _database;

    public PortableMetadataTests()
    {
        _root = _files.Root;
        _moviePath = _files.Video(Path.Combine("media", "Filmy", "Pelisky (1999).mkv"));
        // A byte copy of the movie, so both files share the same video; only the path marks it as
        // season 1 episode 2 of a series.
        _episodePath = CopyVideo(Path.Combine("media", "Serialy", "Navstevnici", "S01", "Navstevnici S01E02.mkv"));
        // The database file is not created here; AddDescribedItem initializes it before its first
        // insert.
        _database = new DatabaseService(Path.Combine(_root, "database.sqlite"));
    }

    public void Dispose()
    {
        // Pooled SQLite connections can hold database.sqlite open, which would stop the root from
        // being deleted.
        SqliteConnection.ClearAllPools();
        _files.Dispose();
    }

    [Fact]
    public void Scan_AddsEveryVideoOnceWithFileNameSeriesTechnicalAndVrMetadata()
    {
        // The tokens VR180 and SBS in the name are expected to give mode VR180, Equirectangular
        // projection and SBS layout.
        CopyVideo(Path.Combine("media", "VR", "Beach VR180 SBS.mkv"));
        // A VR360 name without a layout: two eyes stacked make a square frame, two eyes side by side a four-to-one frame.
        _files.Video(Path.Combine("media", "VR", "Dome 360.mkv"), "testsrc=size=90x90:rate=10:duration=1");
        _files.Video(Path.Combine("media", "VR", "Planet 360.mkv"), "testsrc=size=320x80:rate=10:duration=1");
        // A file ffmpeg cannot probe: it is still added, but counted as a technical metadata
        // failure and left with width 0.
        File.WriteAllBytes(_files.Path(Path.Combine("media", "Filmy", "Broken.mkv")), new byte[2048]);
        var scanner = new MediaScannerService(_root, _database, FfmpegPath, null, MkvToolNixPath);

        var result = scanner.Scan();
        var second = scanner.Scan();

        // Six videos: the movie, the episode, three VR files and the broken one; the second scan
        // adds none, so files already stored are skipped.
        Assert.Equal(6, result.AddedItems);
        Assert.Equal(1, result.FailedTechnicalMetadataItems);
        Assert.Equal(0, second.AddedItems);
        // Keyed by file name, which works because every name in this test is different.
        var items = _database.GetAllMediaItems().ToDictionary(item => Path.GetFileName(item.RelativePath));
        Assert.Equal(6, items.Count);
        var movie = items["Pelisky (1999).mkv"];
        Assert.Equal(("Filmy", "Movie", "Pelisky", 1999), (movie.Category, movie.MediaType, movie.Title, movie.Year));
        Assert.Equal((160, 90, "h264"), (movie.VideoWidth, movie.VideoHeight, movie.VideoCodec));
        var episode = items["Navstevnici S01E02.mkv"];
        Assert.Equal(("Series", "Navstevnici", 1, 2), (episode.MediaType, episode.SeriesTitle, episode.SeasonNumber, episode.EpisodeNumber));
        Assert.Equal(("VR180", "Equirectangular", "SBS"), (items["Beach VR180 SBS.mkv"].VideoMode, items["Beach VR180 SBS.mkv"].Projection, items["Beach VR180 SBS.mkv"].StereoLayout));
        Assert.Equal(("VR360", "OU", "SBS"), (items["Dome 360.mkv"].VideoMode, items["Dome 360.mkv"].StereoLayout, items["Planet 360.mkv"].StereoLayout));
        Assert.Equal(0, items["Broken.mkv"].VideoWidth);
    }

    [Fact]
    public async Task Write_EmbedsMetadataPosterAndActorPhotosAndRecordsRevision()
    {
        var episode = AddDescribedItem(_episodePath);

        // The first write of an item gives revision 1 and InSync, and the same state is saved to
        // the database row.
        var state = await new EvrivoPortableMetadataService().WriteAsync(episode, _episodePath, _root, _database, MkvToolNixPath);

        Assert.Equal((EvrivoMetadataSyncStatus.InSync, 1), (state.Status, state.Revision));
        using var identification = JsonDocument.Parse(RunTool("mkvmerge", "-J", _episodePath));
        var attachments = identification.RootElement.GetProperty("attachments").EnumerateArray()
            .Select(attachment => attachment.GetProperty("file_name").GetString() + " " + attachment.GetProperty("content_type").GetString());
        // The JSON comes first, then the cover, then one file per actor photo numbered by the
        // actor's 1-based slot, so the empty second slot leaves no 02.
        Assert.Equal(
            ["evrivo-metadata.json application/json", "cover.jpg image/jpeg", "evrivo-actor-01.jpg image/jpeg", "evrivo-actor-03.png image/png"],
            attachments);
        var saved = _database.GetAllMediaItems().Single();
        Assert.Equal((true, "InSync", 1), (saved.HasPortableMetadata, saved.PortableMetadataSyncStatus, saved.PortableMetadataRevision));
        var embedded = await new EvrivoPortableMetadataService().ReadAsync(_episodePath, MkvToolNixPath);
        Assert.NotNull(embedded);
        Assert.Equal(("episode", "Navstevnici", 1, 2), (embedded.MediaType, embedded.Series!.Title, embedded.Series.SeasonNumber, embedded.Series.EpisodeNumber));
        // Each cast entry keeps its slot: the actor without a photo has an empty PhotoAttachment.
        Assert.Equal(["Jiri Bartoska:evrivo-actor-01.jpg", "Josef Abrham:", "Dana Vavrova:evrivo-actor-03.png"], embedded.Cast.Select(person => $"{person.Name}:{person.PhotoAttachment}"));
        Assert.Equal("tt0123456", embedded.ExternalIds["imdb"]);

        // Writing again raises the revision to 2 while the attachment count stays at 4, so old
        // attachments are replaced rather than added to.
        var rewritten = await new EvrivoPortableMetadataService().WriteAsync(episode, _episodePath, _root, _database, MkvToolNixPath);

        Assert.Equal(2, rewritten.Revision);
        using var rewrittenIdentification = JsonDocument.Parse(RunTool("mkvmerge", "-J", _episodePath));
        Assert.Equal(4, rewrittenIdentification.RootElement.GetProperty("attachments").GetArrayLength());
    }

    [Fact]
    public async Task Import_ListsOnlyDifferingFieldsAndAppliesSelectedOnes()
    {
        var movie = AddDescribedItem(_moviePath);
        await new EvrivoPortableMetadataService().WriteAsync(movie, _moviePath, _root, _database, MkvToolNixPath);
        // After the write, three fields are changed in the database only, so the file still holds
        // the originals.
        movie.Title = "Pelisky (edited)";
        movie.Genre = "";
        movie.TmdbId = 0;
        _database.UpdateMediaItemPortableMetadata(movie);
        var databaseItem = _database.GetAllMediaItems().Single();
        var fileMetadata = await new EvrivoPortableMetadataService().ReadAsync(_moviePath, MkvToolNixPath);
        var importService = new EvrivoMetadataImportService();

        var fields = importService.CreateComparison(databaseItem, fileMetadata!);

        // All three differing fields are listed, but only the two that were cleared come
        // preselected; the edited Title is not.
        Assert.Equal(["Title", "Genre", "TmdbId"], fields.Select(field => field.Key));
        Assert.Equal(["Genre", "TmdbId"], fields.Where(field => field.IsSelected).Select(field => field.Key));
        // Only the named keys are copied from the file; afterwards the title edit survives and is
        // the one field still differing.
        importService.ApplySelected(databaseItem, fileMetadata!, ["Genre", "TmdbId"]);
        _database.UpdateMediaItemPortableMetadata(databaseItem);
        var imported = _database.GetAllMediaItems().Single();
        Assert.Equal(("Pelisky (edited)", "Komedie, Drama", 4242), (imported.Title, imported.Genre, imported.TmdbId));
        Assert.Equal(["Title"], importService.CreateComparison(imported, fileMetadata!).Select(field => field.Key));
    }

    [Fact]
    public async Task Recovery_RebuildsDeletedDatabaseAndArtworkFromEmbeddedMetadata()
    {
        var episode = AddDescribedItem(_episodePath);
        await new EvrivoPortableMetadataService().WriteAsync(episode, _episodePath, _root, _database, MkvToolNixPath);
        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(_root, "database.sqlite"));
        Directory.Delete(Path.Combine(_root, "posters"), true);
        Directory.Delete(Path.Combine(_root, "people"), true);
        var stages = new List<PortableMetadataRecoveryStage>();

        // Progress<T> would post reports through the synchronization context or thread pool,
        // possibly after RecoverAsync returns; calling the action directly keeps every stage in
        // order before the assertions run.
        var report = await new PortableMetadataRecoveryService(_root, _database, FfmpegPath, [], MkvToolNixPath)
            .RecoverAsync(new SynchronousProgress(progress => stages.Add(progress.Stage)));

        // The scan re-adds both files; only the written episode is restored from embedded
        // metadata, with one poster and two actor photos, while the plain movie counts as having
        // none.
        Assert.Equal((2, 1, 1, 0, 0, 1, 2), (report.ScanResult.AddedItems, report.RestoredItems, report.NoMetadataItems, report.MissingFiles, report.FailedItems, report.RestoredPosters, report.RestoredActorPhotos));
        // Restoring appears twice, matching the two items found by the scan.
        Assert.Equal([PortableMetadataRecoveryStage.Scanning, PortableMetadataRecoveryStage.Restoring, PortableMetadataRecoveryStage.Restoring, PortableMetadataRecoveryStage.Completed], stages);
        // The restored row keeps the episode's original Id, taken from the file.
        var restored = _database.GetAllMediaItems().Single(item => item.Id == episode.Id);
        Assert.Equal(("Navstevnici S01E02", "Pilot", "Komedie, Drama", "Jiri Bartoska, Josef Abrham, Dana Vavrova", "tt0123456"), (restored.Title, restored.EpisodeTitle, restored.Genre, restored.Actors, restored.ImdbId));
        Assert.Equal((true, "InSync", 1), (restored.HasPortableMetadata, restored.PortableMetadataSyncStatus, restored.PortableMetadataRevision));
        Assert.True(File.Exists(Path.Combine(_root, restored.PosterRelativePath)));
        // The middle slot is empty, and Path.Combine with an empty part gives the root directory
        // itself, for which File.Exists is false.
        Assert.Equal([true, false, true], restored.ActorPhotoRelativePaths.Split('|').Select(path => File.Exists(Path.Combine(_root, path))));
        var plain = report.Items.Single(item => item.Status == PortableMetadataRecoveryItemStatus.NoMetadata);
        Assert.Equal((PortableMetadataRecoverySource.None, Path.Combine("media", "Filmy", "Pelisky (1999).mkv")), (plain.Source, plain.RelativePath));
    }

    [Fact]
    public async Task Scan_RestoresEmbeddedMetadataOfNewFilesAndKeepsIdsUnique()
    {
        var movie = AddDescribedItem(_moviePath);
        await new EvrivoPortableMetadataService().WriteAsync(movie, _moviePath, _root, _database, MkvToolNixPath);
        // A byte copy carries the same embedded metadata, including the item Id.
        File.Copy(_moviePath, Path.Combine(_root, "media", "Filmy", "Copy.mkv"));
        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(_root, "database.sqlite"));

        var result = new MediaScannerService(_root, _database, FfmpegPath, null, MkvToolNixPath).Scan();

        // Three added (movie, copy, episode); the two movie files are restored, each giving one
        // poster and two actor photos, hence 2 and 4.
        Assert.Equal((3, 2, 2, 4), (result.AddedItems, result.RestoredPortableMetadataItems, result.RestoredEmbeddedPosters, result.RestoredActorPhotos));
        var restored = _database.GetAllMediaItems().Where(item => item.Category == "Filmy").ToList();
        Assert.All(restored, item => Assert.Equal(("Movie", "Pelisky (1999)", "Komedie, Drama", 4242), (item.MediaType, item.Title, item.Genre, item.TmdbId)));
        // One restored item keeps the original Id, and the Distinct count proves the copy got
        // another.
        Assert.Equal([movie.Id], restored.Select(item => item.Id).Intersect([movie.Id]));
        Assert.Equal(2, restored.Select(item => item.Id).Distinct().Count());
        Assert.All(restored, item => Assert.True(File.Exists(Path.Combine(_root, item.PosterRelativePath))));
    }

    [Fact]
    public async Task Recovery_ReportsMissingFilesAndFailuresAndWriteRecordsErrors()
    {
        var movie = AddDescribedItem(_moviePath);
        // Remuxing with stream copy gives an MP4 with the same streams, which the writer refuses.
        var mp4Path = _files.Ffmpeg("-i", _moviePath, "-c", "copy", Path.Combine("media", "Filmy", "Pelisky (1999).mp4"));

        var writeState = await new EvrivoPortableMetadataService().WriteAsync(movie, mp4Path, _root, _database, MkvToolNixPath);

        // A failed write leaves revision 0 and stores status Error on the item row.
        Assert.Equal((EvrivoMetadataSyncStatus.Error, 0), (writeState.Status, writeState.Revision));
        Assert.Contains("not a Matroska file", writeState.Error);
        Assert.Equal("Error", _database.GetAllMediaItems().Single().PortableMetadataSyncStatus);

        // A file mkvmerge cannot open is recorded the same way, with mkvmerge's error line, so a write loop goes on.
        File.Delete(_moviePath);
        var missingState = await new EvrivoPortableMetadataService().WriteAsync(movie, _moviePath, _root, _database, MkvToolNixPath);
        Assert.Equal(EvrivoMetadataSyncStatus.Error, missingState.Status);
        Assert.StartsWith($"The file '{_moviePath}' could not be opened", missingState.Error);

        // Here the MkvToolNix path is the test root; two items end as Failed, each with a message,
        // and the deleted movie is MissingFile.
        var report = await new PortableMetadataRecoveryService(_root, _database, FfmpegPath, [], _root).RecoverAsync();

        Assert.Equal(PortableMetadataRecoveryItemStatus.MissingFile, report.Items.Single(item => item.RelativePath == movie.RelativePath).Status);
        Assert.Equal(2, report.FailedItems);
        Assert.All(report.Items.Where(item => item.Status == PortableMetadataRecoveryItemStatus.Failed), item => Assert.NotEmpty(item.Message));
    }

    private MediaItem AddDescribedItem(string filePath)
    {
        var relativePath = Path.GetRelativePath(_root, filePath);
        var isEpisode = relativePath.Contains("Serialy");
        var item = new MediaItem
        {
            Title = isEpisode ? "Navstevnici S01E02" : "Pelisky (1999)",
            RelativePath = relativePath,
            Category = isEpisode ? "Serialy" : "Filmy",
            Genre = "Komedie, Drama",
            Year = 1999,
            Actors = "Jiri Bartoska, Josef Abrham, Dana Vavrova",
            TmdbId = 4242,
            ImdbId = "tt0123456",
            MediaType = isEpisode ? "Series" : "Movie",
            SeriesTitle = isEpisode ? "Navstevnici" : "",
            SeasonNumber = isEpisode ? 1 : null,
            EpisodeNumber = isEpisode ? 2 : null,
            EpisodeTitle = isEpisode ? "Pilot" : "",
            PosterRelativePath = CreateImage("posters", "poster.jpg"),
            // The second actor has no photo: his slot stays empty.
            ActorPhotoRelativePaths = CreateImage("people", "actor-1.jpg") + "||" + CreateImage("people", "actor-3.png"),
            FileSize = new FileInfo(filePath).Length
        };
        // Called on every use so each test creates the schema before its first insert.
        _database.InitializeDatabase();
        _database.AddMediaItem(item);
        return item;
    }

    private string CreateImage(string directoryName, string fileName)
    {
        var relativePath = Path.Combine(directoryName, fileName);
        // Writes the given four bytes, creating the folder, and returns the path relative to the
        // root, as the database stores it.
        File.WriteAllBytes(_files.Path(relativePath), [0xFF, 0xD8, 0xFF, 0xD9]);
        return relativePath;
    }

    private string CopyVideo(string relativePath)
    {
        var path = _files.Path(relativePath);
        // Copies the movie made in the constructor, so _moviePath must be set first.
        File.Copy(_moviePath, path);
        return path;
    }

    private static string RunTool(string fileName, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true })!;
        // Stdout is read to the end before waiting, since a full pipe buffer would otherwise block
        // the tool and WaitForExit would never return.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Calls the handler at once on the reporting thread.
    /// </summary>
    private sealed class SynchronousProgress(Action<PortableMetadataRecoveryProgress> report) : IProgress<PortableMetadataRecoveryProgress>
    {
        public void Report(PortableMetadataRecoveryProgress value) => report(value);
    }
}
