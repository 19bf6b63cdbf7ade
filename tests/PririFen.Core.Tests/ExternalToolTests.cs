/*
 * Tests running external processes, finding tools and resolving library paths. A run that outlives
 * its timeout must return a failed, timed-out result, while a cancelled token must throw. ffmpeg
 * is found from an absolute path or a bare name on a given search path, and ffprobe is found
 * beside it. Relative paths are accepted only when they stay under the library root.
 */
using PririFen.Services;

namespace PririFen.Core.Tests;

public class ExternalToolTests
{
    [Fact]
    public async Task RunAsync_TimeoutGivesFailedResult_CancellationThrows()
    {
        var runner = new ExternalProcessRunner();

        // The 200 ms timeout ends the 30 s sleep, and the result reports this instead of throwing.
        var timedOut = await runner.RunAsync("sleep", ["30"], TimeSpan.FromMilliseconds(200), CancellationToken.None);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // Here the token fires after 200 ms, long before the 30 s timeout, so cancellation comes
        // first; the task is awaited only inside the assert.
        var cancelled = runner.RunAsync("sleep", ["30"], TimeSpan.FromSeconds(30), cancellation.Token);

        Assert.Equal((false, true), (timedOut.IsSuccess, timedOut.TimedOut));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Fact]
    public void ExternalToolLocator_FindsAbsoluteOrBareNameOnPath_AndFfprobeBesideFfmpeg()
    {
        using var files = new MediaTestFiles();
        var ffmpeg = files.Text(Path.Combine("bin", "ffmpeg"), "");
        var ffprobe = files.Text(Path.Combine("bin", "ffprobe"), "");
        var searchPath = Path.GetDirectoryName(ffmpeg);

        Assert.Equal((ffmpeg, ffprobe), (new ExternalToolLocator(ffmpeg).FindFfmpeg(), new ExternalToolLocator(ffmpeg).FindFfprobe()));
        // With a bare name and a search path, ffprobe is expected in the same folder where ffmpeg
        // was found.
        Assert.Equal(ffprobe, new ExternalToolLocator("ffmpeg", "", searchPath).FindFfprobe());
        // A relative path with folders is not looked up on the search path, so nothing is found.
        Assert.Null(new ExternalToolLocator(Path.Combine("Tools", "FFmpeg", "ffmpeg"), "", searchPath).FindFfmpeg());
        Assert.Null(new ExternalToolLocator("", "", searchPath).FindFfmpeg());
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("../outside.mkv", false)]
    [InlineData("Filmy/../Filmy/a.mkv", true)]
    public void MediaResourceResolver_KeepsPathsInsideTheLibrary(string relativePath, bool expected)
    {
        // The root is never created, so the expected results do not depend on the folder existing.
        var root = Path.Combine(Path.GetTempPath(), "library");

        var resolved = MediaResourceResolver.TryResolvePath(root, relativePath, out var fullPath);

        Assert.Equal(expected, resolved);
        // A failed resolution gives an empty string, not null; the accepted path normalizes to
        // root/Filmy/a.mkv.
        Assert.Equal(expected ? Path.Combine(root, "Filmy", "a.mkv") : "", fullPath);
    }
}
