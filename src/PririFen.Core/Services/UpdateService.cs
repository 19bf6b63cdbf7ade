/*
 * Checks for and installs application updates through Velopack's UpdateManager, using a primary
 * source and an optional fallback. CheckForUpdatesAsync queries each distinct non-blank source and
 * picks one result by priority. DownloadUpdatesAndRestartAsync runs that check, then downloads
 * from the source that reported the highest version, runs an optional callback and applies the
 * update with a restart. Each attempt on a source reports its outcome as an UpdateCheckResult with
 * an UpdateCheckStatus instead of throwing. Sources may be URLs or file-system paths, and a
 * missing directory is detected before Velopack is called.
 */
using Velopack;

namespace PririFen.Services;

/// <summary>
/// Outcome of checking or updating from one source. On failure Message holds the source and
/// exception text, and for an unavailable source it holds the path.
/// </summary>
public class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; set; }
    public string CurrentVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public string PackageFileName { get; set; } = "";
    /// <summary>
    /// The source that produced this result; the download step reuses it.
    /// </summary>
    public string UsedSource { get; set; } = "";
    public string Message { get; set; } = "";
}

public class UpdateService
{
    /// <summary>
    /// Default primary web source and fallback network-share source for callers to pass in; this
    /// class does not read them itself.
    /// </summary>
    public const string DefaultUpdateSource = "https://updates.example/aktualizace/evrivo/";
    public const string DefaultFallbackUpdateSource = @"\\fileserver.example\web\soft\aktualizace\evrivo";

    /// <summary>
    /// Sources are checked one after another, and every source is checked even after an update is
    /// found, so the highest version wins.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        string updateSource,
        string updateChannel,
        string fallbackUpdateSource = "")
    {
        var sources = GetUpdateSources(updateSource, fallbackUpdateSource);
        // If both sources are blank the result is SourceMissing and nothing is contacted.
        if (sources.Count == 0)
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.SourceMissing,
                CurrentVersion = GetCurrentApplicationVersion()
            };
        }

        UpdateCheckResult? bestUpdate = null;
        UpdateCheckResult? noUpdatesResult = null;
        UpdateCheckResult? notInstalledResult = null;
        UpdateCheckResult? lastResult = null;

        foreach (var source in sources)
        {
            var result = await CheckForUpdatesFromSourceAsync(source, updateChannel);
            lastResult = result;

            if (result.Status == UpdateCheckStatus.UpdateAvailable)
            {
                // Only a strictly greater version replaces the current best, so ties keep the
                // earlier source; with a primary at 1.2.0 and a fallback at 1.3.0, the fallback is
                // chosen.
                if (bestUpdate is null || CompareVersionText(result.AvailableVersion, bestUpdate.AvailableVersion) > 0)
                {
                    bestUpdate = result;
                }

                continue;
            }

            // ??= keeps the first NoUpdates and the first NotInstalled result; Failed and
            // SourceUnavailable results survive only as lastResult.
            noUpdatesResult ??= result.Status == UpdateCheckStatus.NoUpdates ? result : null;
            notInstalledResult ??= result.Status == UpdateCheckStatus.NotInstalled ? result : null;
        }

        // Priority is any update, then NotInstalled, then NoUpdates, then the last result. If the
        // primary fails and the fallback reports no updates, NoUpdates is returned and the failure
        // message is not.
        return bestUpdate
               ?? notInstalledResult
               ?? noUpdatesResult
               ?? lastResult
               ?? new UpdateCheckResult
               {
                   Status = UpdateCheckStatus.SourceMissing,
                   CurrentVersion = GetCurrentApplicationVersion()
               };
    }

    /// <summary>
    /// A download is attempted only when the combined check reports UpdateAvailable; any other
    /// result is returned as is. The chosen source is queried again inside the per-source download.
    /// </summary>
    public async Task<UpdateCheckResult> DownloadUpdatesAndRestartAsync(
        string updateSource,
        string updateChannel,
        string fallbackUpdateSource = "",
        Action<int>? progress = null,
        Func<Task>? beforeRestart = null)
    {
        var checkResult = await CheckForUpdatesAsync(updateSource, updateChannel, fallbackUpdateSource);
        if (checkResult.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return checkResult;
        }

        if (string.IsNullOrWhiteSpace(checkResult.UsedSource))
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.SourceUnavailable,
                CurrentVersion = checkResult.CurrentVersion,
                Message = checkResult.AvailableVersion
            };
        }

        return await DownloadUpdatesAndRestartFromSourceAsync(checkResult.UsedSource, updateChannel, progress, beforeRestart);
    }

    /// <summary>
    /// Reports one source's state without throwing: any exception from Velopack becomes Failed,
    /// with the source prefixed to its message.
    /// </summary>
    private async Task<UpdateCheckResult> CheckForUpdatesFromSourceAsync(string updateSource, string updateChannel)
    {
        var currentVersion = GetCurrentApplicationVersion();

        // Non-URL and file: sources are checked as directories first, so a missing share reports
        // SourceUnavailable instead of reaching Velopack.
        if (IsFilePath(updateSource) && !Directory.Exists(updateSource))
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.SourceUnavailable,
                CurrentVersion = currentVersion,
                Message = updateSource,
                UsedSource = updateSource
            };
        }

        try
        {
            var updateManager = CreateUpdateManager(updateSource, updateChannel);
            // When the running app is not a Velopack installation, NotInstalled is returned and no
            // update check is made.
            if (!updateManager.IsInstalled)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.NotInstalled,
                    CurrentVersion = currentVersion,
                    UsedSource = updateSource
                };
            }

            var updateInfo = await updateManager.CheckForUpdatesAsync();
            // Null update info means the source has nothing newer for the selected channel.
            if (updateInfo is null)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.NoUpdates,
                    CurrentVersion = updateManager.CurrentVersion?.ToString() ?? currentVersion,
                    UsedSource = updateSource
                };
            }

            // TargetFullRelease supplies the version and package file name reported to the caller.
            var targetRelease = updateInfo.TargetFullRelease;
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.UpdateAvailable,
                CurrentVersion = updateManager.CurrentVersion?.ToString() ?? currentVersion,
                AvailableVersion = targetRelease.Version.ToString(),
                PackageFileName = targetRelease.FileName,
                UsedSource = updateSource
            };
        }
        catch (Exception exception)
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Failed,
                CurrentVersion = currentVersion,
                Message = $"{updateSource}: {exception.Message}",
                UsedSource = updateSource
            };
        }
    }

    /// <summary>
    /// Builds its own UpdateManager and fetches fresh update info, because DownloadUpdatesAsync and
    /// ApplyUpdatesAndRestart need that info object.
    /// </summary>
    private async Task<UpdateCheckResult> DownloadUpdatesAndRestartFromSourceAsync(
        string updateSource,
        string updateChannel,
        Action<int>? progress,
        Func<Task>? beforeRestart)
    {
        var currentVersion = GetCurrentApplicationVersion();

        if (IsFilePath(updateSource) && !Directory.Exists(updateSource))
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.SourceUnavailable,
                CurrentVersion = currentVersion,
                Message = updateSource,
                UsedSource = updateSource
            };
        }

        try
        {
            var updateManager = CreateUpdateManager(updateSource, updateChannel);
            if (!updateManager.IsInstalled)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.NotInstalled,
                    CurrentVersion = currentVersion,
                    UsedSource = updateSource
                };
            }

            var updateInfo = await updateManager.CheckForUpdatesAsync();
            if (updateInfo is null)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.NoUpdates,
                    CurrentVersion = updateManager.CurrentVersion?.ToString() ?? currentVersion,
                    UsedSource = updateSource
                };
            }

            // Velopack passes the download percentage to progress. beforeRestart runs only after
            // the download completes, so the caller can save state before the app restarts.
            await updateManager.DownloadUpdatesAsync(updateInfo, progress);
            
            if (beforeRestart != null)
                await beforeRestart();

            // The result below is returned only if this call comes back instead of restarting the
            // app.
            updateManager.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease);

            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.UpdateAvailable,
                CurrentVersion = updateManager.CurrentVersion?.ToString() ?? currentVersion,
                AvailableVersion = updateInfo.TargetFullRelease.Version.ToString(),
                PackageFileName = updateInfo.TargetFullRelease.FileName,
                UsedSource = updateSource
            };
        }
        catch (Exception exception)
        {
            // Exceptions from the download, from beforeRestart or from applying the update are all
            // reported as Failed.
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Failed,
                CurrentVersion = currentVersion,
                Message = $"{updateSource}: {exception.Message}",
                UsedSource = updateSource
            };
        }
    }

    /// <summary>
    /// Drops blank entries, and drops the fallback when it equals the primary ignoring case, so the
    /// list holds 0, 1 or 2 sources, primary first.
    /// </summary>
    private static List<string> GetUpdateSources(string updateSource, string fallbackUpdateSource)
    {
        return new[] { updateSource, fallbackUpdateSource }
            .Where(source => !string.IsNullOrWhiteSpace(source))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static UpdateManager CreateUpdateManager(string updateSource, string updateChannel)
    {
        return new UpdateManager(updateSource, new UpdateOptions { ExplicitChannel = GetExplicitChannel(updateChannel) });
    }

    /// <summary>
    /// Only "Preview", in any case, selects the "preview" channel; any other value passes null and
    /// leaves the channel to Velopack's default.
    /// </summary>
    private static string? GetExplicitChannel(string updateChannel)
    {
        return updateChannel.Equals("Preview", StringComparison.OrdinalIgnoreCase)
            ? "preview"
            : null;
    }

    /// <summary>
    /// Compares parsed Version values when both parse, so "1.10.0" beats "1.9.0". Otherwise it
    /// compares the text ordinally, where "1.10.0-beta" sorts before "1.9.0".
    /// </summary>
    private static int CompareVersionText(string left, string right)
    {
        return Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion)
            ? leftVersion.CompareTo(rightVersion)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFilePath(string updateSource)
    {
        return !Uri.TryCreate(updateSource, UriKind.Absolute, out var uri) || uri.IsFile;
    }

    /// <summary>
    /// Falls back from the entry assembly's version to this library's assembly version, then to
    /// "1.0.0" when neither has one.
    /// </summary>
    private static string GetCurrentApplicationVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly()
            ?.GetName()
            .Version?.ToString()
               ?? typeof(UpdateService).Assembly
                   .GetName()
                   .Version?.ToString()
               ?? "1.0.0";
    }
}

/// <summary>
/// CheckForUpdatesAsync ranks these statuses by its own explicit order, not by enum value.
/// </summary>
public enum UpdateCheckStatus
{
    SourceMissing,
    SourceUnavailable,
    NotInstalled,
    NoUpdates,
    UpdateAvailable,
    Failed
}
