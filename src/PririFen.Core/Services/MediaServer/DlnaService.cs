/*
 * Keeps at most one DlnaServer alive and rebuilds it from saved config whenever
 * ApplyConfigurationAsync runs. Playback and compatibility calls are forwarded to the current
 * server, or answered with a failed or unavailable result when none is running. Starting and
 * stopping share one semaphore, so a restart and a stop cannot interleave. The server writes log
 * lines through a callback into a bounded queue that RecentLog copies out under its own lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririFen.Config;

namespace PririFen.Services.MediaServer;

public sealed class DlnaService : IAsyncDisposable
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Only lifecycle changes take this lock; the forwarding methods read _server without it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private readonly object _logLock = new();
    /// <summary>
    /// Capped at 100 entries by AddLogEntry, and guarded by _logLock for both that writer and the
    /// RecentLog snapshot.
    /// </summary>
    private readonly Queue<string> _recentLog = new();
    private DlnaServer? _server;

    public DlnaService(ConfigService configService)
    {
        _configService = configService;
    }

    /// <summary>
    /// Gets the current DLNA server status.
    /// </summary>
    public DlnaServerStatus Status => _server?.Status ?? DlnaServerStatus.Stopped;

    /// <summary>
    /// Gets recent DLNA server log entries.
    /// </summary>
    public IReadOnlyList<string> RecentLog
    {
        get
        {
            lock (_logLock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _recentLog.ToList();
            }
        }
    }

    /// <summary>
    /// Attempts to resolve a DLNA-exposed movie resource from the running server.
    /// </summary>
    public bool TryGetPlaybackResource(string libraryId, string mediaItemId, out DlnaPlaybackResource? resource)
    {
        resource = null;
        // Comparing with true turns a missing server (null) into false, leaving resource null.
        return _server?.TryGetPlaybackResource(libraryId, mediaItemId, out resource) == true;
    }

    /// <summary>
    /// Prepares a compatible playback copy for a DLNA-exposed movie resource.
    /// </summary>
    public Task<DlnaCompatiblePlaybackPreparation> PrepareCompatiblePlaybackAsync(
        DlnaPlaybackResource resource,
        IProgress<DlnaCompatibilityProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Read once into a local, so _server being cleared between the null check and the call
        // cannot cause a null dereference.
        var server = _server;
        return server is null
            ? Task.FromResult(DlnaCompatiblePlaybackPreparation.Failed("DLNA server is not running."))
            : server.PrepareCompatiblePlaybackAsync(resource, progress, cancellationToken);
    }

    /// <summary>
    /// Analyzes compatible copy state for currently exposed DLNA resources.
    /// </summary>
    public DlnaCompatibilityAnalysis AnalyzeCompatibility()
    {
        return _server?.AnalyzeCompatibility() ?? DlnaCompatibilityAnalysis.Unavailable;
    }

    /// <summary>
    /// Prepares compatible copies for missing or failed cache entries across exposed resources.
    /// </summary>
    public Task<DlnaCompatibilityBatchResult> PrepareMissingCompatibilityCopiesAsync(
        IProgress<DlnaCompatibilityBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var server = _server;
        return server is null
            ? Task.FromResult(DlnaCompatibilityBatchResult.Unavailable)
            : server.PrepareMissingCompatibilityCopiesAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Reapplies the current DLNA config, honoring the auto-start setting on application startup.
    /// </summary>
    public async Task ApplyConfigurationAsync(bool applicationStartup = false, CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            AppConfig config = _configService.Load();
            // Example: enabled but AutoStart false runs on a manual apply and stays off at
            // startup; disabled never runs.
            bool shouldRun = config.Dlna.IsEnabled && (!applicationStartup || config.Dlna.AutoStart);

            // Any existing server is stopped first, even when settings are unchanged, so every
            // apply is a full restart.
            if (_server is not null)
            {
                await _server.StopAsync().ConfigureAwait(false);
                _server = null;
            }

            if (!shouldRun)
            {
                return;
            }

            // The catalog receives the Load method itself rather than the config object loaded
            // above.
            var catalogService = new MediaCatalogService(_configService.Load, null);
            // The server gets a deep copy of the DLNA section, so it shares no list instances with
            // the loaded config.
            _server = new DlnaServer(catalogService, CloneDlnaConfig(config.Dlna), AddLogEntry, config.FfmpegPath);
            await _server.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Stops the DLNA server if it is running and releases server-specific resources.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);

        try
        {
            if (_server is not null)
            {
                await _server.StopAsync().ConfigureAwait(false);
                _server = null;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync has released it.
        _lifecycleLock.Dispose();
    }

    private void AddLogEntry(string message)
    {
        lock (_logLock)
        {
            // Stamped with local time of day only, no date.
            _recentLog.Enqueue($"[{DateTime.Now:HH:mm:ss}] {message}");
            // Drops the oldest entries until 100 remain.
            while (_recentLog.Count > 100)
            {
                _recentLog.Dequeue();
            }
        }
    }

    /// <summary>
    /// LibraryShares and each share's Categories are rebuilt as new lists; the scalar settings are
    /// copied as they are.
    /// </summary>
    private static DlnaConfig CloneDlnaConfig(DlnaConfig source)
    {
        return new DlnaConfig
        {
            IsEnabled = source.IsEnabled,
            AutoStart = source.AutoStart,
            FriendlyName = source.FriendlyName,
            HttpPort = source.HttpPort,
            NetworkInterfaceId = source.NetworkInterfaceId,
            DeviceUuid = source.DeviceUuid,
            LibraryShares = source.LibraryShares
                .Select(share => new DlnaLibraryShareConfig
                {
                    LibraryId = share.LibraryId,
                    IsEnabled = share.IsEnabled,
                    Categories = share.Categories.ToList()
                })
                .ToList()
        };
    }
}
