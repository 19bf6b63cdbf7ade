/*
 * Makes small media files with ffmpeg in a temporary folder and reads them back through
 * VideoMetadataService, by both its synchronous and its async entry points. The results are
 * compared against the streams, tags and chapters that were written into each file.
 */
using PririFen.Services;

namespace PririFen.Core.Tests;

public class VideoMetadataServiceTests
{
    [Fact]
    public void ReadMetadata_MkvWithTwoAudioLanguagesSubtitlesAndChapters_MatchesFfprobe()
    {
        using var files = new MediaTestFiles();
        var subtitles = files.Text("subs.srt", "1\n00:00:00,000 --> 00:00:01,000\nAhoj\n");
        // An FFMETADATA chapter file with a 1/1000 time base, so the two chapters span 0 to 1000
        // and 1000 to 2000 milliseconds.
        var chapters = files.Text("chapters.txt", ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=1000\ntitle=Začátek\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=1000\nEND=2000\ntitle=Konec\n");
        // Maps the test pattern, two sine tracks, the subtitle and the chapters from input 4. Only
        // the first audio track is set to 2 channels, tagged Czech with a title and marked
        // default; the subtitle is tagged Czech and marked forced.
        var path = files.Ffmpeg(
            "-f", "lavfi", "-i", "testsrc=size=320x180:rate=10:duration=2",
            "-f", "lavfi", "-i", "sine=duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-i", subtitles, "-i", chapters,
            "-map", "0", "-map", "1", "-map", "2", "-map", "3", "-map_chapters", "4",
            "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-ac:a:0", "2", "-c:s", "srt",
            "-metadata:s:a:0", "language=cze", "-metadata:s:a:0", "title=Český dabing", "-metadata:s:a:1", "language=eng",
            "-metadata:s:s:0", "language=cze", "-disposition:a:0", "default", "-disposition:s:0", "forced",
            "Pelíšky (1999).mkv");

        var metadata = new VideoMetadataService("ffmpeg").ReadMetadata(path);

        Assert.NotNull(metadata);
        Assert.Equal((320, 180, 2, "SD"), (metadata.Width, metadata.Height, metadata.DurationSeconds, metadata.Quality));
        Assert.Equal(("h264", "aac", 2), (metadata.VideoCodec, metadata.AudioCodec, metadata.AudioChannels));
        // Audio languages are joined with ", " in stream order, and the Matroska output is
        // labelled "MKV/WebM".
        Assert.Equal(("cze, eng", "cze", "MKV/WebM"), (metadata.AudioLanguages, metadata.SubtitleLanguages, metadata.ContainerFormat));
        Assert.True(metadata.OverallBitRate > 0);
        Assert.Equal(["video", "audio", "audio", "subtitle"], metadata.Streams.Select(stream => stream.Type));
        // Index is the stream's position in the file, so the first audio track is 1, right after
        // the video.
        Assert.Equal((1, "Český dabing", true), (metadata.Streams[1].Index, metadata.Streams[1].Title, metadata.Streams[1].IsDefault));
        Assert.Equal(("subrip", true), (metadata.Streams[3].Codec, metadata.Streams[3].IsForced));
        Assert.Equal(10, metadata.Streams[0].FrameRate);
        // Chapter starts are converted from the millisecond time base to seconds, 1000 becoming 1.
        Assert.Equal([(0d, "Začátek"), (1d, "Konec")], metadata.Chapters.Select(chapter => (chapter.StartSeconds, chapter.Title)));
    }

    [Fact]
    public async Task ReadMetadataAsync_Mp4_MatchesFfprobe()
    {
        using var files = new MediaTestFiles();
        var path = files.Ffmpeg(
            "-f", "lavfi", "-i", "testsrc=size=1280x720:rate=10:duration=1", "-f", "lavfi", "-i", "sine=duration=1",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "clip.mp4");

        var metadata = await new VideoMetadataService("ffmpeg").ReadMetadataAsync(path, CancellationToken.None);

        Assert.NotNull(metadata);
        Assert.Equal((1280, 720, "720p", "MP4/MOV"), (metadata.Width, metadata.Height, metadata.Quality, metadata.ContainerFormat));
        Assert.Equal(("h264", "aac", 1), (metadata.VideoCodec, metadata.AudioCodec, metadata.AudioChannels));
        // With no language tags set, both fields are empty strings rather than null.
        Assert.Equal(("", ""), (metadata.AudioLanguages, metadata.SubtitleLanguages));
        // The overall rate is above the video rate because it also covers the audio track.
        Assert.True(metadata.VideoBitRate > 0 && metadata.OverallBitRate > metadata.VideoBitRate);
        Assert.Empty(metadata.Chapters);
    }
}
