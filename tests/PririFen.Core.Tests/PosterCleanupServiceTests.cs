/*
 * Builds a temporary library with six image files that one stored media item references and four
 * that nothing references. It runs the poster cleanup over that library, then checks which files
 * remain and the counters it returns.
 */
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Core.Tests;

public class PosterCleanupServiceTests
{
    [Fact]
    public void CleanupUnusedPosters_DeletesOnlyArtworkNoItemUses()
    {
        using var files = new MediaTestFiles();
        // The actor photo is kept only because the item's ActorPhotoRelativePaths string lists it,
        // here as a single path.
        string[] used = ["posters/poster.jpg", "posters/season.jpg", "thumbnails/thumb.jpg", "backdrops/backdrop.jpg", "logos/logo.png", "people/actor.jpg"];
        string[] unused = ["posters/old.jpg", "thumbnails/old.jpg", "backdrops/old.jpg", "logos/old.png"];
        foreach (var path in used.Concat(unused))
        {
            files.Text(path, "image");
        }
        var database = new DatabaseService(files.Path("database.sqlite"));
        database.InitializeDatabase();
        database.AddMediaItem(new MediaItem
        {
            RelativePath = "Serialy/Show/S01/Show S01E01.mkv",
            PosterRelativePath = "posters/poster.jpg",
            SeasonPosterRelativePath = "posters/season.jpg",
            ThumbnailRelativePath = "thumbnails/thumb.jpg",
            BackdropRelativePath = "backdrops/backdrop.jpg",
            LogoRelativePath = "logos/logo.png",
            ActorPhotoRelativePaths = "people/actor.jpg"
        });

        var result = new PosterCleanupService(files.Root, database).CleanupUnusedPosters();

        Assert.All(used, path => Assert.True(File.Exists(Path.Combine(files.Root, path)), path));
        Assert.All(unused, path => Assert.False(File.Exists(Path.Combine(files.Root, path)), path));
        // The poster counters cover the posters folder alone: poster.jpg, season.jpg and old.jpg
        // make 3 found, the item uses 2 of them, and old.jpg is the 1 deleted.
        Assert.Equal((3, 2, 1), (result.FoundPosterFiles, result.UsedPosterFiles, result.DeletedPosterFiles));
        // DeletedFiles counts every folder: the four old files in posters, thumbnails, backdrops
        // and logos.
        Assert.Equal((4, 0), (result.DeletedFiles, result.FailedDeleteFiles));
    }
}
