/*
 * Decides whether a catalog item can play in a browser as it is or needs a prepared copy, and runs
 * that preparation in the background while tracking its progress. Status checks look first at an
 * in-memory record for the item and stream choice, then at the prepared output of the underlying
 * compatibility service. Starting a preparation repeats that status check, so an item that is
 * ready or already preparing is not prepared twice. A background task writes progress, completion
 * and failure into the shared record, and callers read it back as snapshots. A playback path comes
 * from prepared output first, and otherwise from the original file when no stream is chosen and
 * its container and codecs suit browsers.
 */
using System.Collections.Concurrent;
using PririFen.Services.MediaServer;

namespace PririFen.Services.WebServer;

public sealed class WebPlaybackCompatibilityService
{
    private readonly DlnaCompatibilityService _compatibilityService;
    /// <summary>
    /// Keyed by GetPreparationKey. Entries are never removed here, so a finished or failed record
    /// stays in place and is reused when TryStart runs again.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreparationState> _preparations = new(StringComparer.Ordinal);

    public WebPlaybackCompatibilityService(string configuredFfmpegPath = "")
    {
        _compatibilityService = new DlnaCompatibilityService(configuredFfmpegPath);
    }

    public WebPlaybackSourceStatus GetStatus(MediaCatalogItem item,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsMediaAvailable)
        {
            return WebPlaybackSourceStatus.Unavailable;
        }

        var preparationKey = GetPreparationKey(item.ObjectId, audioStreamIndex, videoStreamIndex);
        // A record that is still Preparing takes priority over any prepared output, so callers
        // keep seeing progress until the task ends.
        if (_preparations.TryGetValue(preparationKey, out var preparation))
        {
            var preparationStatus = preparation.Snapshot();
            if (preparationStatus.State == WebPlaybackSourceState.Preparing)
            {
                return preparationStatus;
            }
        }

        // Otherwise, existing prepared output reports ready even when the record says Failed.
        if (_compatibilityService.TryGetPreparedPath(item, audioStreamIndex, videoStreamIndex, out _))
        {
            return WebPlaybackSourceStatus.Ready(true);
        }

        // With no prepared output, a record that was seen before returns its last snapshot, for
        // example Failed with its error text.
        return preparation is null
            ? WebPlaybackSourceStatus.NeedsPreparation
            : preparation.Snapshot();
    }

    public WebPlaybackSourceStatus StartPreparation(MediaCatalogItem item,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        var currentStatus = GetStatus(item, audioStreamIndex, videoStreamIndex);
        if (currentStatus.State is WebPlaybackSourceState.Ready or WebPlaybackSourceState.Preparing)
        {
            return currentStatus;
        }

        var preparationKey = GetPreparationKey(item.ObjectId, audioStreamIndex, videoStreamIndex);
        // GetOrAdd and the locked TryStart together let at most one task start per key: a second
        // concurrent caller finds the state Preparing, gets false and receives the current
        // snapshot.
        var preparation = _preparations.GetOrAdd(preparationKey, _ => new PreparationState());
        if (preparation.TryStart())
        {
            // The task is not awaited. Its outcome reaches callers only through the preparation
            // record.
            _ = PrepareAsync(item, preparation, audioStreamIndex, videoStreamIndex);
        }

        return preparation.Snapshot();
    }

    public bool TryGetPlayablePath(MediaCatalogItem item,
        int? audioStreamIndex,
        int? videoStreamIndex,
        out string path)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (_compatibilityService.TryGetPreparedPath(item, audioStreamIndex, videoStreamIndex, out path))
        {
            return true;
        }

        // A chosen audio or video stream always needs prepared output. The original file is
        // offered only for the default streams.
        if (!audioStreamIndex.HasValue &&
            !videoStreamIndex.HasValue &&
            item.IsMediaAvailable &&
            IsBrowserCompatible(item))
        {
            path = item.MediaPath;
            return true;
        }

        // Set to empty rather than null, so callers always receive a string.
        path = "";
        return false;
    }

    public static bool IsBrowserCompatible(MediaCatalogItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Matching is by lowercase substring. For example, ".MP4" with "H.264 / AVC" and "AAC LC"
        // is compatible, while ".mkv" is never compatible. A blank codec name counts as
        // compatible.
        var extension = Path.GetExtension(item.MediaPath).ToLowerInvariant();
        var videoCodec = item.MediaItem.VideoCodec.ToLowerInvariant();
        var audioCodec = item.MediaItem.AudioCodec.ToLowerInvariant();
        if (extension is ".mp4" or ".m4v")
        {
            var videoCompatible = string.IsNullOrWhiteSpace(videoCodec) ||
                videoCodec.Contains("h.264") ||
                videoCodec.Contains("h264") ||
                videoCodec.Contains("avc");
            var audioCompatible = string.IsNullOrWhiteSpace(audioCodec) ||
                audioCodec.Contains("aac") ||
                audioCodec.Contains("mp3");
            return videoCompatible && audioCompatible;
        }

        if (extension == ".webm")
        {
            var videoCompatible = string.IsNullOrWhiteSpace(videoCodec) ||
                videoCodec.Contains("vp8") ||
                videoCodec.Contains("vp9") ||
                videoCodec.Contains("av1");
            var audioCompatible = string.IsNullOrWhiteSpace(audioCodec) ||
                audioCodec.Contains("opus") ||
                audioCodec.Contains("vorbis");
            return videoCompatible && audioCompatible;
        }

        return false;
    }

    private async Task PrepareAsync(MediaCatalogItem item,
        PreparationState preparation,
        int? audioStreamIndex,
        int? videoStreamIndex)
    {
        // Report ignores values once the state has left Preparing, so a late progress callback
        // cannot overwrite the 100 set by Complete.
        var progress = new Progress<DlnaCompatibilityProgress>(value =>
        {
            preparation.Report(value.Percent);
        });

        try
        {
            var result = await _compatibilityService
                .PrepareAsync(item, progress, audioStreamIndex: audioStreamIndex, videoStreamIndex: videoStreamIndex)
                .ConfigureAwait(false);
            if (result.IsSuccess)
            {
                preparation.Complete();
            }
            else
            {
                preparation.Fail(result.Error);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid-operation exceptions are turned into a Failed state with
            // the exception message.
            preparation.Fail(ex.Message);
        }
    }

    private static string GetPreparationKey(string objectId,
        int? audioStreamIndex,
        int? videoStreamIndex)
    {
        // Example: object "42" with audio stream 1 and no video stream gives
        // "42|video:auto|audio:1". With both streams null the key is just "42".
        return audioStreamIndex.HasValue || videoStreamIndex.HasValue
            ? $"{objectId}|video:{videoStreamIndex?.ToString() ?? "auto"}|audio:{audioStreamIndex?.ToString() ?? "auto"}"
            : objectId;
    }

    /// <summary>
    /// A single lock guards state, percent and error together, so Snapshot never combines fields
    /// from different transitions.
    /// </summary>
    private sealed class PreparationState
    {
        private readonly object _sync = new();
        private WebPlaybackSourceState _state = WebPlaybackSourceState.NeedsPreparation;
        private double _percent;
        private string _error = "";

        public bool TryStart()
        {
            lock (_sync)
            {
                // TryStart refuses only while a preparation is running. From NeedsPreparation,
                // Failed or Ready it resets percent and error and starts again.
                if (_state == WebPlaybackSourceState.Preparing)
                {
                    return false;
                }

                _state = WebPlaybackSourceState.Preparing;
                _percent = 0;
                _error = "";
                return true;
            }
        }

        public void Report(double percent)
        {
            lock (_sync)
            {
                if (_state == WebPlaybackSourceState.Preparing)
                {
                    // Capped at 99 so that 100 appears only through Complete.
                    _percent = Math.Clamp(percent, 0, 99);
                }
            }
        }

        public void Complete()
        {
            lock (_sync)
            {
                _state = WebPlaybackSourceState.Ready;
                _percent = 100;
                _error = "";
            }
        }

        public void Fail(string error)
        {
            lock (_sync)
            {
                _state = WebPlaybackSourceState.Failed;
                // The percent is kept, so a failed snapshot still shows how far preparation got.
                _error = error;
            }
        }

        public WebPlaybackSourceStatus Snapshot()
        {
            lock (_sync)
            {
                return new WebPlaybackSourceStatus(_state, _percent, true, _error);
            }
        }
    }
}
