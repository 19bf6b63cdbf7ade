/*
 * Runs a DLNA media server by combining a catalog service, an HTTP server, an SSDP announcer and a
 * compatibility service, with Status gating every public operation. StartAsync refreshes the
 * catalog, starts HTTP and then SSDP, which advertises the HTTP server's device.xml, and launches
 * a polling refresh loop. If any start step fails, everything started so far is torn down and an
 * Error state is recorded. Playback lookups build resources whose URLs hang off the HTTP server's
 * base URL. The compatibility methods prepare converted copies through the shared compatibility
 * service and refresh the catalog when new copies appear. StopAsync, DisposeAsync and failed
 * starts all share StopComponentsAsync.
 */
using PririFen.Config;

namespace PririFen.Services.MediaServer;

/// <summary>
/// DLNAサーバーと動作に必要なサービスのオーケストレーションを行います。
/// </summary>
public sealed class DlnaServer : IAsyncDisposable
{
    private readonly IMediaCatalogService _catalogService;
    private readonly DlnaConfig _config;
    private readonly Action<string>? _log;
    private readonly DlnaCompatibilityService _compatibilityService;
    /// <summary>
    /// Non-null only between a successful start and a stop, so methods re-check it after awaits to
    /// detect a concurrent stop.
    /// </summary>
    private MediaHttpServer? _httpServer;
    private SsdpService? _ssdpService;
    /// <summary>
    /// Linked to the caller's start token, so cancelling that token later also ends the refresh
    /// loop and the components started with it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private Task? _catalogRefreshLoop;
    /// <summary>
    /// Period of the background catalog refresh; the first refresh happens one interval after
    /// start, not immediately.
    /// </summary>
    private static readonly TimeSpan CatalogRefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 現在のサーバー状態を取得します。
    /// </summary>
    public DlnaServerStatus Status { get; private set; } = DlnaServerStatus.Stopped;

    /// <summary>
    /// DLNAサーバーの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="catalogService">メディアの一覧を提供するサービス</param>
    /// <param name="config">サーバーの設定</param>
    /// <param name="log">ログ出力用のコールバック</param>
    public DlnaServer(IMediaCatalogService catalogService, DlnaConfig config, Action<string>? log = null, string configuredFfmpegPath = "")
    {
        _catalogService = catalogService;
        _config = config;
        _log = log;
        _compatibilityService = new DlnaCompatibilityService(configuredFfmpegPath);
    }

    /// <summary>
    /// DLNA ObjectIdに対応する読み取り専用資料を上書きせずに取得。
    /// </summary>
    public bool TryGetPlaybackResource(string libraryId, string mediaItemId, out DlnaPlaybackResource resource)
    {
        // Assigned only to satisfy the out parameter on the false paths, so callers must check the
        // return value before using it.
        resource = null!;
        if (Status.State != DlnaServerState.Running || _httpServer is null)
        {
            return false;
        }
        // The media ID is composed from both IDs, and the item is rejected unless its media file
        // is currently available.
        var objectId = DlnaObjectId.CreateMediaId(libraryId, mediaItemId);
        if (!_catalogService.TryGetItem(objectId, out var item) || item is null || !item.IsMediaAvailable)
        {
            return false;
        }
        // Uri.EscapeDataString keeps the ObjectId as one path segment, for example a space becomes
        // %20 and a slash becomes %2F.
        resource = new DlnaPlaybackResource(
            objectId,
            item.MediaItem.Title,
            _httpServer.BaseUrl + "dlna/media/" + Uri.EscapeDataString(objectId),
            MediaMimeTypes.GetVideoMimeType(item.MediaPath),
            item.MediaItem.VideoCodec,
            item.MediaItem.AudioCodec,
            item.MediaItem.ContainerFormat,
            item.MediaItem.VideoWidth,
            item.MediaItem.VideoHeight,
            item.MediaItem.DurationSeconds,
            DlnaCompatibilityService.HasPreferredCompatibleTracks(item));
        return true;
    }

    public async Task<DlnaCompatiblePlaybackPreparation> PrepareCompatiblePlaybackAsync(
        DlnaPlaybackResource resource,
        IProgress<DlnaCompatibilityProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The item is looked up again because the catalog may have changed since the resource was
        // built.
        if (Status.State != DlnaServerState.Running || _httpServer is null
            || !_catalogService.TryGetItem(resource.ObjectId, out var item) || item is null)
        {
            return DlnaCompatiblePlaybackPreparation.Failed("DLNA media is no longer available.");
        }

        var result = await _compatibilityService.PrepareAsync(item, progress, cancellationToken).ConfigureAwait(false);
        // Only a freshly produced copy needs a refresh; a cached copy was already present when the
        // catalog was last built.
        if (result.IsSuccess && !result.IsCached)
        {
            await _catalogService.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }

        // The server may have been stopped while the copy was being prepared.
        if (_httpServer is not { } httpServer)
        {
            return DlnaCompatiblePlaybackPreparation.Failed("DLNA media is no longer available.");
        }

        // The record copy swaps in the compatible URL and MP4 type, while codecs, size and
        // duration still describe the source file.
        return result.IsSuccess
            ? DlnaCompatiblePlaybackPreparation.Completed(
                resource with { MediaUrl = httpServer.BaseUrl + "dlna/compatible/" + Uri.EscapeDataString(resource.ObjectId), MimeType = "video/mp4" },
                result.IsCached)
            : DlnaCompatiblePlaybackPreparation.Failed(result.Error);
    }

    public DlnaCompatibilityAnalysis AnalyzeCompatibility()
    {
        if (Status.State != DlnaServerState.Running)
        {
            return DlnaCompatibilityAnalysis.Unavailable;
        }

        // Example: 10 available items, 4 needing conversion and 3 of those with existing copies
        // give (true, 10, 6, 4, 3, 1).
        var items = _catalogService.CurrentSnapshot.Items.Where(item => item.IsMediaAvailable).ToList();
        // A resource is built here only to feed RequiresConversion; its URL does not matter for
        // that check.
        var conversionRequired = items.Where(item => DlnaCompatibilityService.RequiresConversion(CreatePlaybackResource(item))).ToList();
        var prepared = conversionRequired.Count(item => DlnaCompatibilityService.GetStatus(item).Exists);
        return new DlnaCompatibilityAnalysis(true, items.Count, items.Count - conversionRequired.Count, conversionRequired.Count, prepared, conversionRequired.Count - prepared);
    }

    public async Task<DlnaCompatibilityBatchResult> PrepareMissingCompatibilityCopiesAsync(
        IProgress<DlnaCompatibilityBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (Status.State != DlnaServerState.Running)
        {
            return DlnaCompatibilityBatchResult.Unavailable;
        }

        // The candidate list is fixed up front: available items that need conversion and have no
        // prepared copy yet.
        var candidates = _catalogService.CurrentSnapshot.Items
            .Where(item => item.IsMediaAvailable && DlnaCompatibilityService.RequiresConversion(CreatePlaybackResource(item)) && !DlnaCompatibilityService.GetStatus(item).Exists)
            .ToList();
        var prepared = 0;
        var failed = new List<string>();
        for (var index = 0; index < candidates.Count; index++)
        {
            // Cancellation is checked between items, and the token is also passed into each
            // preparation.
            cancellationToken.ThrowIfCancellationRequested();
            var item = candidates[index];
            // These are copied into locals so each progress callback keeps its own item's position
            // rather than the loop variable.
            var completedBeforeCurrent = index;
            var currentItemNumber = index + 1;
            var itemProgress = new Progress<DlnaCompatibilityProgress>(value =>
            {
                // Example: 4 candidates, second item at 50% gives (1 + 0.5) / 4 × 100 = 37.5
                // percent overall.
                var overallPercent = (completedBeforeCurrent + value.Percent / 100d) / Math.Max(candidates.Count, 1) * 100d;
                progress?.Report(new DlnaCompatibilityBatchProgress(overallPercent, currentItemNumber, candidates.Count, item.MediaItem.Title));
            });
            var result = await _compatibilityService.PrepareAsync(item, itemProgress, cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                prepared++;
            }
            else
            {
                // A failure is recorded as "title: error" and does not stop the remaining items.
                failed.Add(item.MediaItem.Title + ": " + result.Error);
            }
            // Reports the item as finished, for example 2 of 4 gives 50 percent.
            progress?.Report(new DlnaCompatibilityBatchProgress((double)(index + 1) / Math.Max(candidates.Count, 1) * 100d, index + 1, candidates.Count, item.MediaItem.Title));
        }
        // The catalog is refreshed once, after the batch, and only when at least one copy was
        // produced.
        if (prepared > 0)
        {
            await _catalogService.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        return new DlnaCompatibilityBatchResult(true, candidates.Count, prepared, failed);
    }

    /// <summary>
    /// Builds the same fields as TryGetPlaybackResource but without the running check, leaving the
    /// URL empty when no HTTP server exists.
    /// </summary>
    private DlnaPlaybackResource CreatePlaybackResource(MediaCatalogItem item) => new(
        item.ObjectId,
        item.MediaItem.Title,
        _httpServer is null ? "" : _httpServer.BaseUrl + "dlna/media/" + Uri.EscapeDataString(item.ObjectId),
        MediaMimeTypes.GetVideoMimeType(item.MediaPath),
        item.MediaItem.VideoCodec,
        item.MediaItem.AudioCodec,
        item.MediaItem.ContainerFormat,
        item.MediaItem.VideoWidth,
        item.MediaItem.VideoHeight,
        item.MediaItem.DurationSeconds,
        DlnaCompatibilityService.HasPreferredCompatibleTracks(item));

    /// <summary>
    /// DLNAサーバーを非同期で開始します。
    /// </summary>
    /// <param name="cancellationToken">開始処理をキャンセルするためのトークン</param>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Repeated calls are ignored while starting or running; Stopped and Error both allow a new
        // start.
        if (Status.State is DlnaServerState.Running or DlnaServerState.Starting)
        {
            return;
        }

        Status = new DlnaServerStatus(DlnaServerState.Starting, "", _config.HttpPort, "");
        try
        {
            // A missing interface throws, and the catch below turns that into the Error state.
            var localAddress = NetworkAddressSelector.SelectLocalIpv4Address(_config.NetworkInterfaceId)
                ?? throw new InvalidOperationException("No active local IPv4 network interface was found.");
            // Refreshing before the HTTP server starts means the first client request already sees
            // the catalog.
            await _catalogService.RefreshAsync(cancellationToken).ConfigureAwait(false);
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _httpServer = new MediaHttpServer(_catalogService, _config.FriendlyName, _config.DeviceUuid, localAddress.ToString(), _config.HttpPort, _log, _compatibilityService);
            await _httpServer.StartAsync(_cancellation.Token).ConfigureAwait(false);
            // SSDP is created after HTTP has started because it advertises the device description
            // under the HTTP base URL.
            _ssdpService = new SsdpService(_config.DeviceUuid,
                _httpServer.BaseUrl + "dlna/device.xml",
                localAddress,
                _log);
            await _ssdpService.StartAsync(_cancellation.Token).ConfigureAwait(false);
            // The loop is not awaited here; its task is kept so StopComponentsAsync can wait for
            // it to finish.
            _catalogRefreshLoop = RefreshCatalogLoopAsync(_cancellation.Token);
            Status = new DlnaServerStatus(DlnaServerState.Running, localAddress.ToString(), _config.HttpPort, "");
            _log?.Invoke("DLNA server started at " + _httpServer.BaseUrl + ".");
        }
        catch (Exception exception)
        {
            // Cleans up whatever partially started; the exception is not rethrown and surfaces
            // only through Status and the log.
            await StopComponentsAsync().ConfigureAwait(false);
            Status = new DlnaServerStatus(DlnaServerState.Error, "", _config.HttpPort, exception.Message);
            _log?.Invoke("DLNA server failed to start: " + exception.Message);
        }
    }

    /// <summary>
    /// DLNAサーバーを非同期で停止します。
    /// </summary>
    public async Task StopAsync()
    {
        // A server in the Error state still goes through the stop path, which clears any leftover
        // components.
        if (Status.State == DlnaServerState.Stopped)
        {
            return;
        }

        // Keeps the address and port from the previous status while reporting Stopping.
        Status = Status with { State = DlnaServerState.Stopping };
        await StopComponentsAsync().ConfigureAwait(false);
        Status = DlnaServerStatus.Stopped;
        _log?.Invoke("DLNA server stopped.");
    }

    /// <summary>
    /// DLNAサーバーが使用する非同期リソースを解放します。
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Watches local folder changes and exposes compatible files discovered after startup.
    /// This intentionally polls without touching any source files.
    /// </summary>
    private async Task RefreshCatalogLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(CatalogRefreshInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await _catalogService.RefreshAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Refresh errors are logged and polling continues; cancellation falls through
                    // to the outer catch, which ends the loop quietly.
                    _log?.Invoke("DLNA catalog refresh failed: " + exception.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task StopComponentsAsync()
    {
        // Cancelling first ends the refresh loop and any work using the shared token before
        // components are stopped.
        _cancellation?.Cancel();
        if (_ssdpService is not null)
        {
            // SSDP is stopped before HTTP, so announcements end before the endpoint they point to
            // goes away.
            await _ssdpService.StopAsync().ConfigureAwait(false);
            _ssdpService = null;
        }
        if (_httpServer is not null)
        {
            await _httpServer.StopAsync().ConfigureAwait(false);
            _httpServer = null;
        }
        if (_catalogRefreshLoop is not null)
        {
            try
            {
                // Waits for the loop to exit so no refresh runs after stopping; the catch absorbs
                // a cancellation surfacing from the task.
                await _catalogRefreshLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            _catalogRefreshLoop = null;
        }
        // Disposed only after the loop has finished, since the loop was still observing this
        // source's token.
        _cancellation?.Dispose();
        _cancellation = null;
    }
}
