using PririFen.Models;
using PririFen.Services;
using PririFen.Services.MediaServer;

namespace PririFen.Core.Tests;

public sealed class DlnaCompatibilityTests : IDisposable
{
    private readonly MediaTestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task MkvWithH264AacIsRemuxedIntoACopyThatIsThenReused()
    {
        _files.Ffmpeg("-f", "lavfi", "-i", DlnaLibraryFixture.Picture, "-f", "lavfi", "-i", DlnaLibraryFixture.Sound, "-c:v", "libx264", "-c:a", "aac", "movie.mkv");
        var item = CreateItem("movie.mkv", "h264", "aac");
        Assert.True(DlnaCompatibilityService.HasPreferredCompatibleTracks(item));
        // The same tracks need conversion in MKV but not in MP4, so here only the container
        // decides.
        Assert.True(DlnaCompatibilityService.RequiresConversion(new DlnaPlaybackResource(item.ObjectId, "Film", "", "video/x-matroska", "h264", "aac", "MKV/WebM", 160, 120, 1, true)));
        Assert.False(DlnaCompatibilityService.RequiresConversion(new DlnaPlaybackResource(item.ObjectId, "Film", "", "video/mp4", "h264", "aac", "MP4", 160, 120, 1, true)));

        var service = new DlnaCompatibilityService("ffmpeg");
        var result = await service.PrepareAsync(item, null);
        // Success, not from cache, no error. The repeat call below must be served from the cache.
        Assert.Equal(new DlnaCompatibilityPreparationResult(true, false, ""), result);
        Assert.True(service.TryGetPreparedPath(item, out var copy));
        var metadata = new VideoMetadataService("ffmpeg").ReadMetadata(copy)!;
        Assert.Equal(("h264", "aac", 1), (metadata.VideoCodec, metadata.AudioCodec, metadata.DurationSeconds));

        Assert.True((await service.PrepareAsync(item, null)).IsCached);
    }

    [Fact]
    public async Task FailedConversionReportsFfmpegErrorAndLeavesNoCopy()
    {
        _files.Text("broken.avi", "not a video");
        var item = CreateItem("broken.avi", "mpeg4", "mp3");

        var result = await new DlnaCompatibilityService("ffmpeg").PrepareAsync(item, null);

        Assert.False(result.IsSuccess);
        Assert.NotEmpty(result.Error);
        // The cache folder exists but holds no partial copy.
        Assert.Empty(Directory.GetFiles(_files.Path("dlna-cache")));
    }

    [Fact]
    public void RangeHeaderFormsAreParsedAndClampedToTheFile()
    {
        Assert.True(HttpByteRange.TryParse("bytes=-100", 1000, out var suffix));
        Assert.Equal(new HttpByteRange(900, 999), suffix);
        Assert.True(HttpByteRange.TryParse("bytes=500-", 1000, out var open));
        Assert.Equal(new HttpByteRange(500, 999), open);
        Assert.True(HttpByteRange.TryParse("bytes=990-5000", 1000, out var clamped));
        Assert.Equal((990L, 999L, 10L), (clamped.Start, clamped.End, clamped.Length));
        Assert.False(HttpByteRange.TryParse("bytes=5-2", 1000, out _));
        Assert.False(HttpByteRange.TryParse("bytes=0-1,5-6", 1000, out _));
        Assert.False(HttpByteRange.TryParse("items=0-1", 1000, out _));
        Assert.False(HttpByteRange.TryParse("bytes=0-", 0, out _));
    }

    /// <summary>
    /// Codecs are given here, not read from the file.
    /// </summary>
    private MediaCatalogItem CreateItem(string relativePath, string videoCodec, string audioCodec)
    {
        var mediaItem = new MediaItem { Title = "Film", RelativePath = relativePath, VideoCodec = videoCodec, AudioCodec = audioCodec, DurationSeconds = 1 };
        return new MediaCatalogItem
        {
            ObjectId = DlnaObjectId.CreateMediaId("lib", mediaItem.Id),
            LibraryId = "lib",
            LibraryName = "Knihovna",
            LibraryRoot = _files.Root,
            DatabasePath = _files.Path("database.sqlite"),
            MediaItem = mediaItem,
            MediaPath = _files.Path(relativePath)
        };
    }
}
