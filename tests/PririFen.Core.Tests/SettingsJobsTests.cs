using PririFen.Services;
using Velopack;

namespace PririFen.Core.Tests;

public sealed class SettingsJobsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pririfen-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task UpdateCheckTellsMissingAndUnavailableSourcesAndFallsBackToTheSecondSource()
    {
        var service = new UpdateService();
        Assert.Equal(UpdateCheckStatus.SourceMissing, (await service.CheckForUpdatesAsync(" ", "Stable")).Status);

        var missingFolder = Path.Combine(_root, "missing");
        var unavailable = await service.CheckForUpdatesAsync(missingFolder, "Stable");
        Assert.Equal((UpdateCheckStatus.SourceUnavailable, missingFolder), (unavailable.Status, unavailable.Message));

        // The fallback folder exists; a build not installed through Velopack cannot update from it.
        VelopackApp.Build().Run();
        var fallback = await service.CheckForUpdatesAsync(missingFolder, "Preview", _root);
        Assert.Equal((UpdateCheckStatus.NotInstalled, _root), (fallback.Status, fallback.UsedSource));
    }
}
