using PririFen.Services;

namespace PririFen.Core.Tests;

public class BlackBarDetectionServiceTests
{
    [Fact]
    public async Task DetectAsync_LetterboxedVideo_GivesCropOfThePicture_AndFullFrameGivesNone()
    {
        using var files = new MediaTestFiles();
        // A 320x180 picture padded with 30-pixel black bars above and below to a 320x240 frame.
        // The crop is that picture at offset 0,30.
        var letterboxed = files.Video("letterboxed.mp4", "testsrc=size=320x180:rate=10:duration=2,pad=320:240:0:30:black");
        var fullFrame = files.Video("full.mp4", "testsrc=size=320x240:rate=10:duration=2");
        var service = new BlackBarDetectionService("ffmpeg");

        var crop = await service.DetectAsync(letterboxed, 2);
        var none = await service.DetectAsync(fullFrame, 2);

        Assert.Equal(new BlackBarDetectionService.BlackBarCrop(320, 180, 0, 30, 320, 240), crop);
        Assert.Equal("0+30+0+30", crop!.VlcGeometry);
        Assert.Null(none);
    }
}
