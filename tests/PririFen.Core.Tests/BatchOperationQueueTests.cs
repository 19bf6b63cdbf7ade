using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using PririFen.Services.Remux;

namespace PririFen.Core.Tests;

/// <summary>
/// Drives the batch queue against a real library in a temporary folder. ffmpeg must be installed,
/// and the remux tests also need mkvmerge on PATH.
/// </summary>
public sealed class BatchOperationQueueTests : IDisposable
{
    private readonly MediaTestFiles _files = new();
    private readonly MediaLibraryConfig _library;
    private readonly DatabaseService _database;
    private readonly ConfigService _configService;

    /// <summary>
    /// Each test gets its own library root, database and config file. The queue keeps its jobs file
    /// in the config file's folder.
    /// </summary>
    public BatchOperationQueueTests()
    {
        _library = new MediaLibraryConfig { Name = "Domácí", RootPath = _files.Path("library") };
        _database = new DatabaseService(_library.DatabasePath);
        _database.InitializeDatabase();
        _configService = new ConfigService(_files.Path("config/config.json"));
    }

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task RemuxJobConvertsCategoryToMkvSkipsMkvAndReportsBrokenFile()
    {
        var mp4 = AddItem("Filmy/Pelisky.mp4", "Filmy", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-timecode", "01:00:00:00");
        var avi = AddItem("Filmy/Samotari.avi", "Filmy", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "mpeg4", "-c:a", "mp3");
        // Already MKV, so it is the job's only Skipped entry.
        AddItem("Filmy/Kolja.mkv", "Filmy", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=1", "-c:v", "mpeg4");
        var srt = _files.Text("echo.srt", "1\n00:00:00,000 --> 00:00:01,000\nAhoj\n");
        var withSubtitle = AddItem("Filmy/Echo.mp4", "Filmy", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-i", srt, "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:s", "mov_text");
        // Text under a video name. mkvmerge rejects it, and the failure must carry a diagnostic.
        File.WriteAllText(_files.Path("library/Filmy/Broken.avi"), "not a video");
        _database.AddMediaItem(new MediaItem { Title = "Broken", RelativePath = Path.Combine("Filmy", "Broken.avi"), Category = "Filmy" });
        // Another category and no file on disk: a job for "Filmy" must not report it.
        _database.AddMediaItem(new MediaItem { Title = "Jiná kategorie", RelativePath = Path.Combine("Videa", "Jine.mp4"), Category = "Videa" });
        var metadata = new VideoMetadataService("ffmpeg");
        // The MP4's timecode (data) track cannot go into MKV; its video and audio must.
        var sourceStreams = new[] { mp4, avi }.Select(path => Streams(metadata.ReadMetadata(path)).Where(stream => stream.Item1 != "data").ToList()).ToList();
        var config = CreateConfig(RemuxOriginalFileService.QuarantineAction);

        var queue = new BatchOperationQueueService(_configService, config);
        var job = queue.Enqueue(_library, BatchOperationKind.Remux, "Filmy");
        await queue.Start();

        Assert.Equal(BatchOperationState.Completed, job.State);
        // The five Filmy items give 1 skipped (the MKV), 2 converted (MP4 and AVI) and 2 failed
        // (the text file and the file whose subtitle would be lost).
        Assert.Equal([1, 2, 2], new[] { BatchOperationReportStatus.Skipped, BatchOperationReportStatus.Converted, BatchOperationReportStatus.Failed }
            .Select(status => job.ReportEntries.Count(entry => entry.Status == status)));
        var broken = job.ReportEntries.Single(entry => entry.MessageKey == "BatchQueue.Remux.MkvmergeFailed");
        Assert.NotEmpty(broken.Diagnostic);
        // A failed remux leaves no partial MKV behind.
        Assert.False(File.Exists(broken.TargetPath));

        var items = _database.GetAllMediaItems().Where(item => item.Category == "Filmy").ToDictionary(item => item.Title);
        foreach (var (source, streams) in new[] { mp4, avi }.Zip(sourceStreams))
        {
            var item = items[Path.GetFileNameWithoutExtension(source)];
            // Only the extension changes, so Filmy/Pelisky.mp4 becomes Filmy/Pelisky.mkv, and the
            // container format is updated with it.
            Assert.Equal((Path.ChangeExtension(Path.GetRelativePath(_library.RootPath, source), ".mkv"), "MKV/WebM"), (item.RelativePath, item.ContainerFormat));
            // The same (type, codec) pairs in the same order as the source, minus its data track.
            Assert.Equal(streams, Streams(metadata.ReadMetadata(Path.Combine(_library.RootPath, item.RelativePath))));
            Assert.False(File.Exists(source));
            Assert.True(File.Exists(Path.Combine(_library.RootPath, RemuxOriginalFileService.QuarantineDirectoryName, "Filmy", Path.GetFileName(source))));
        }

        // mkvmerge drops the MP4 timed-text subtitle: verification notices it and leaves the original as it was.
        var lostSubtitle = job.ReportEntries.Single(entry => entry.SourcePath == withSubtitle);
        Assert.Equal(("BatchQueue.Remux.VerifyTracksDiffer", "video, subtitle -> video"), (lostSubtitle.MessageKey, lostSubtitle.Diagnostic));
        Assert.True(File.Exists(withSubtitle) && !File.Exists(lostSubtitle.TargetPath));
        Assert.Equal(Path.Combine("Filmy", "Echo.mp4"), items["Echo"].RelativePath);

        // A later scan adds nothing from the quarantine folder.
        Assert.Equal(0, new MediaScannerService(_library.RootPath, _database, "ffmpeg", null, "").Scan().AddedItems);
    }

    [Fact]
    public async Task QueueReloadsFinishedJobsWithReportsAndResumesInterruptedOne()
    {
        // A row whose file does not exist, so the check reports FileMissing.
        _database.AddMediaItem(new MediaItem { Title = "Chybí", RelativePath = "Chybi.mkv", Category = "Filmy" });
        var queue = new BatchOperationQueueService(_configService, new AppConfig());
        var finished = queue.Enqueue(_library, BatchOperationKind.IntegrityCheck);
        await queue.Start();

        // A fresh service loads the jobs file written by the first one, including the finished
        // job's report.
        var reloaded = new BatchOperationQueueService(_configService, new AppConfig()).Jobs.Single();
        Assert.Equal((finished.Id, BatchOperationKind.IntegrityCheck, BatchOperationState.Completed, "Domácí"), (reloaded.Id, reloaded.Kind, reloaded.State, reloaded.LibraryName));
        Assert.Equal(("BatchQueue.Integrity.FileMissing", Path.Combine(_library.RootPath, "Chybi.mkv")), (reloaded.ReportEntries.Single().MessageKey, reloaded.ReportEntries.Single().SourcePath));

        // Saved as Running, as if the process had ended mid-job. It has already reported
        // Chybi.mkv.
        var interrupted = new BatchOperationJob { Kind = BatchOperationKind.IntegrityCheck, State = BatchOperationState.Running, LibraryRoot = _library.RootPath };
        interrupted.ReportEntries.Add(new BatchOperationReportEntry { Status = BatchOperationReportStatus.Failed, SourcePath = Path.Combine(_library.RootPath, "Chybi.mkv"), MessageKey = "BatchQueue.Integrity.FileMissing" });
        // Added after the interruption, so only the resumed run can report it.
        _database.AddMediaItem(new MediaItem { Title = "Také chybí", RelativePath = "Take.mkv", Category = "Filmy" });
        // Written straight to the jobs file, replacing the finished job. Enums are stored by name.
        File.WriteAllText(
            Path.Combine(Path.GetDirectoryName(_configService.ConfigPath)!, BatchOperationQueueService.JobsFileName),
            JsonSerializer.Serialize(new[] { interrupted }, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));

        var restarted = new BatchOperationQueueService(_configService, new AppConfig());
        await restarted.Start();

        var resumed = restarted.Jobs.Single();
        Assert.Equal(BatchOperationState.Completed, resumed.State);
        // Exactly two entries: the recorded Chybi.mkv entry is kept without a duplicate, and
        // Take.mkv follows it.
        Assert.Equal(["Chybi.mkv", "Take.mkv"], resumed.ReportEntries.Select(entry => Path.GetFileName(entry.SourcePath)));
    }

    /// <summary>
    /// The first run stores each file's SHA-256 and reports nothing. After one file changes, the
    /// next run reports only that file.
    /// </summary>
    [Fact]
    public async Task IntegrityJobStoresHashesThenReportsChangedFile()
    {
        var first = _files.Text("library/Filmy/First.mkv", "první");
        _files.Text("library/Filmy/Second.mkv", "druhý");
        _database.AddMediaItem(new MediaItem { Title = "First", RelativePath = Path.Combine("Filmy", "First.mkv"), Category = "Filmy" });
        _database.AddMediaItem(new MediaItem { Title = "Second", RelativePath = Path.Combine("Filmy", "Second.mkv"), Category = "Filmy" });
        var queue = new BatchOperationQueueService(_configService, new AppConfig());

        var initial = queue.Enqueue(_library, BatchOperationKind.IntegrityCheck);
        await queue.Start();
        Assert.Empty(initial.ReportEntries);
        var stored = _database.GetAllMediaItems().Single(item => item.Title == "First").FileHashSha256;
        // Stored as lowercase hex of the SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(first))), stored);

        File.WriteAllText(first, "změněný");
        var next = queue.Enqueue(_library, BatchOperationKind.IntegrityCheck);
        await queue.Start();

        var changed = next.ReportEntries.Single();
        Assert.Equal((BatchOperationReportStatus.Failed, "BatchQueue.Integrity.HashChanged", first), (changed.Status, changed.MessageKey, changed.SourcePath));
    }

    /// <summary>
    /// Decoding verification must reject a remux whose frames do not decode. With Ask, a converted
    /// original stays until the user decides.
    /// </summary>
    [Fact]
    public async Task ThoroughVerificationRejectsUndecodableRemuxAndAskLeavesOriginal()
    {
        var good = AddItem("Filmy/Good.mp4", "Filmy", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p");
        var corrupt = _files.Path("library/Filmy/Corrupt.mp4");
        var bytes = File.ReadAllBytes(good);
        // Offset of the MP4 media-data box tag.
        var mdat = bytes.AsSpan().IndexOf("mdat"u8);
        // Flips the 3000 bytes from mdat + 200 to mdat + 3199. The expected failure is
        // VerifyDecodeFailed, not MkvmergeFailed, so the damage must leave the container readable.
        for (var index = mdat + 200; index < mdat + 3200; index++)
        {
            bytes[index] ^= 0x55;
        }

        File.WriteAllBytes(corrupt, bytes);
        _database.AddMediaItem(new MediaItem { Title = "Corrupt", RelativePath = Path.Combine("Filmy", "Corrupt.mp4"), Category = "Filmy" });
        var config = CreateConfig(RemuxOriginalFileService.AskAction);
        config.VerifyRemuxByDecoding = true;
        var service = new MkvRemuxService(config);
        var items = _database.GetAllMediaItems().ToDictionary(item => item.Title);

        var rejected = await service.RemuxAsync(_database, _library.RootPath, items["Corrupt"]);
        var converted = await service.RemuxAsync(_database, _library.RootPath, items["Good"]);

        Assert.Equal((BatchOperationReportStatus.Failed, "BatchQueue.Remux.VerifyDecodeFailed"), (rejected.Status, rejected.MessageKey));
        Assert.NotEmpty(rejected.Diagnostic);
        Assert.False(File.Exists(rejected.TargetPath));
        Assert.Equal((BatchOperationReportStatus.Converted, "BatchQueue.Remux.OriginalAwaitingDecision"), (converted.Status, converted.MessageKey));
        Assert.True(File.Exists(good) && File.Exists(converted.TargetPath));
        // The rejected item keeps its MP4 path. The converted one already points at the MKV even
        // though its original is kept.
        Assert.Equal(
            [Path.Combine("Filmy", "Corrupt.mp4"), Path.Combine("Filmy", "Good.mkv")],
            _database.GetAllMediaItems().Select(item => item.RelativePath).Order());

        // Cancelled while mkvmerge or the verification runs: the unfinished MKV goes, the original and its row stay.
        var later = _files.Path("library/Filmy/Later.mp4");
        File.Copy(good, later);
        var laterItem = new MediaItem { Title = "Later", RelativePath = Path.Combine("Filmy", "Later.mp4"), Category = "Filmy" };
        _database.AddMediaItem(laterItem);
        using var cancellation = new CancellationTokenSource();
        var remux = service.RemuxAsync(_database, _library.RootPath, laterItem, cancellation.Token);
        // Polls until mkvmerge has created the output or the remux has finished, so the
        // cancellation lands mid-run.
        while (!File.Exists(Path.ChangeExtension(later, ".mkv")) && !remux.IsCompleted)
        {
            await Task.Delay(5);
        }

        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => remux);
        Assert.False(File.Exists(Path.ChangeExtension(later, ".mkv")));
        Assert.Equal(laterItem.RelativePath, _database.GetAllMediaItems().Single(item => item.Id == laterItem.Id).RelativePath);
    }

    /// <summary>
    /// Lets ffmpeg write the file under library/, then adds a row titled with the file name without
    /// its extension. Returns the absolute path.
    /// </summary>
    private string AddItem(string relativePath, string category, params string[] ffmpegArguments)
    {
        var path = _files.Ffmpeg([.. ffmpegArguments, Path.Combine("library", relativePath)]);
        _database.AddMediaItem(new MediaItem { Title = Path.GetFileNameWithoutExtension(path), RelativePath = Path.GetRelativePath(_library.RootPath, path), Category = category });
        return path;
    }

    private static AppConfig CreateConfig(string originalFileAction)
    {
        // MkvToolNixPath is a directory: the first PATH entry that holds an mkvmerge file. First
        // throws if there is none.
        var mkvmerge = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .First(directory => File.Exists(Path.Combine(directory, "mkvmerge")));
        return new AppConfig { FfmpegPath = "ffmpeg", MkvToolNixPath = mkvmerge, RemuxOriginalFileAction = originalFileAction };
    }

    private static List<(string, string)> Streams(VideoTechnicalMetadata? metadata)
    {
        return metadata!.Streams.Select(stream => (stream.Type, stream.Codec)).ToList();
    }
}
