/*
 * Runs two settings-related checks, each test instance getting its own temporary directory that
 * Dispose removes recursively. One check covers how update checks report a blank source, a missing
 * one and a fallback; the other covers how a web account behaves after a rename, disabling, a
 * password change and deletion.
 */
using PririFen.Models.WebServer;
using PririFen.Services;
using PririFen.Services.WebServer;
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
        // The third argument is the fallback source, used after the missing first folder;
        // UsedSource names it as the folder that was actually checked.
        var fallback = await service.CheckForUpdatesAsync(missingFolder, "Preview", _root);
        Assert.Equal((UpdateCheckStatus.NotInstalled, _root), (fallback.Status, fallback.UsedSource));
    }

    [Fact]
    public void WebAccountRenamedInSettingsSignsInUnderItsNewNameAndDeletingItTakesItsPermissions()
    {
        var repository = new WebUserRepository(Path.Combine(_root, "web-server.sqlite"));
        var accounts = new WebAccountService(repository);
        var user = accounts.CreateUser("divak", "Divák", "heslo-0123456");
        repository.ReplacePermissions(user.Id, [new WebUserPermission(user.Id, "lib1", "Filmy"), new WebUserPermission(user.Id, "lib1", "Seriály")]);

        user.Username = "novy-divak";
        user.IsEnabled = false;
        repository.UpdateUser(user);
        // The rename reached storage, yet sign-in is refused because the account was stored as
        // disabled.
        Assert.False(accounts.Authenticate("novy-divak", "heslo-0123456").Succeeded);

        user.IsEnabled = true;
        accounts.SetPassword(user, "nove-heslo-987");
        // "Novy-Divak" still matches, so name lookup ignores case; UpdateUser is not called again,
        // so this passes only if SetPassword also stores the re-enabled flag.
        Assert.True(accounts.Authenticate("Novy-Divak", "nove-heslo-987").Succeeded);
        Assert.Null(repository.FindByUsername("divak"));
        Assert.Equal(2, repository.GetPermissions(user.Id).Count);

        // Deleting the user must also take its two permission rows, as the next two assertions
        // check.
        repository.DeleteUser(user.Id);
        Assert.Empty(repository.GetUsers());
        Assert.Empty(repository.GetPermissions(user.Id));
    }
}
