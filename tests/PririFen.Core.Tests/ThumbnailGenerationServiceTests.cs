/*
 * Runs thumbnail generation against a temporary library and database, using ffmpeg to make a real
 * poster image and a real video. The first test walks four items through the missing-only pass and
 * then a full regeneration, reading the images back through VideoMetadataService to check their
 * sizes. The second checks that capturing a frame from a missing or too-short video throws and
 * leaves nothing in the thumbnails folder.
 */
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Core.Tests;

public class ThumbnailGenerationServiceTests
{
    [Fact]
    public void GenerateMissingThumbnails_UsesPosterElseVideoFrame_AndRegenerateReplacesExisting()
    {
        using var files = new MediaTestFiles();
        files.Ffmpeg("-f", "lavfi", "-i", "color=c=blue:size=200x300", "-frames:v", "1", Path.Combine("posters", "poster.png"));
        files.Video(Path.Combine("Filmy", "b.mp4"));
        files.Text(Path.Combine("thumbnails", "d.jpg"), "old");
        var database = new DatabaseService(files.Path("database.sqlite"));
        database.InitializeDatabase();
        // No a.mp4 is ever created, yet this item still gets a thumbnail, so a poster is used
        // without the video file being needed.
        var withPoster = new MediaItem { RelativePath = Path.Combine("Filmy", "a.mp4"), PosterRelativePath = Path.Combine("posters", "poster.png") };
        var withVideo = new MediaItem { RelativePath = Path.Combine("Filmy", "b.mp4") };
        // Neither c.mp4 nor a poster exists for this item, so nothing can be made for it.
        var missingVideo = new MediaItem { RelativePath = Path.Combine("Filmy", "c.mp4") };
        var withThumbnail = new MediaItem { RelativePath = Path.Combine("Filmy", "d.mp4"), PosterRelativePath = Path.Combine("posters", "poster.png"), ThumbnailRelativePath = Path.Combine("thumbnails", "d.jpg") };
        foreach (var item in new[] { withPoster, withVideo, missingVideo, withThumbnail })
        {
            database.AddMediaItem(item);
        }
        var service = new ThumbnailGenerationService(files.Root, database, 1, "ffmpeg");

        var missing = service.GenerateMissingThumbnails();
        // Captured before regeneration, so later assertions on this dictionary see the first pass
        // only.
        var thumbnails = database.GetAllMediaItems().ToDictionary(item => item.Id, item => item.ThumbnailRelativePath);
        var metadata = new VideoMetadataService("ffmpeg");
        var fromPoster = metadata.ReadMetadata(Path.Combine(files.Root, thumbnails[withPoster.Id]));
        var fromVideo = metadata.ReadMetadata(Path.Combine(files.Root, thumbnails[withVideo.Id]));
        var regenerated = service.RegenerateThumbnails();

        // Of the 4 items, a gets a poster thumbnail and b a video frame, giving 2 generated;
        // GeneratedFromFfmpeg is also 1, matching the single video frame.
        Assert.Equal((4, 2, 1, 1, 1), (missing.FoundItems, missing.GeneratedThumbnails, missing.GeneratedFromPosters, missing.GeneratedFromVideos, missing.GeneratedFromFfmpeg));
        // d is skipped because it already has a thumbnail, and c because its video is missing.
        Assert.Equal((1, 1, 0), (missing.SkippedExistingThumbnails, missing.SkippedMissingVideoFiles, missing.FailedThumbnails));
        Assert.StartsWith("thumbnails", thumbnails[withPoster.Id]);
        // The 200x300 poster comes out at 300x450, so the width is set to 300 and the 2:3 shape is
        // kept.
        Assert.Equal((300, 450), (fromPoster!.Width, fromPoster.Height));
        Assert.Equal((300, 168), (fromVideo!.Width, fromVideo.Height));
        Assert.Equal("", thumbnails[missingVideo.Id]);
        Assert.Equal(Path.Combine("thumbnails", "d.jpg"), thumbnails[withThumbnail.Id]);
        // Regeneration no longer skips d, so a and d come from the poster and b from the video, 3
        // in all, while c is still skipped.
        Assert.Equal((3, 2, 1, 0, 1), (regenerated.GeneratedThumbnails, regenerated.GeneratedFromPosters, regenerated.GeneratedFromVideos, regenerated.SkippedExistingThumbnails, regenerated.SkippedMissingVideoFiles));
        Assert.NotEqual(Path.Combine("thumbnails", "d.jpg"), database.GetAllMediaItems().Single(item => item.Id == withThumbnail.Id).ThumbnailRelativePath);
    }

    [Fact]
    public void GenerateVideoThumbnailForItem_FailsWithoutLeavingFiles_WhenVideoIsMissingOrTooShort()
    {
        using var files = new MediaTestFiles();
        files.Video("short.mp4");
        var database = new DatabaseService(files.Path("database.sqlite"));
        database.InitializeDatabase();
        var service = new ThumbnailGenerationService(files.Root, database, 1, "ffmpeg");

        Assert.Throws<FileNotFoundException>(() => service.GenerateVideoThumbnailForItem(new MediaItemListRow { Id = "a", RelativePath = "gone.mp4" }, 1));
        // The same file with 30 instead of 1 fails because, as the test's name says, the video is
        // too short.
        Assert.Throws<InvalidOperationException>(() => service.GenerateVideoThumbnailForItem(new MediaItemListRow { Id = "b", RelativePath = "short.mp4" }, 30));
        // The thumbnails folder must exist for EnumerateFiles, and it must be empty after both
        // failures.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(files.Root, "thumbnails")));
        var relativePath = service.GenerateVideoThumbnailForItem(new MediaItemListRow { Id = "c", RelativePath = "short.mp4" }, 1);
        Assert.True(File.Exists(Path.Combine(files.Root, relativePath)));
    }
}
