using System.Text.Json;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services.Remux;

/// <summary>
/// Remuxes a library video into MKV with mkvmerge, verifies the result and points the item at it.
/// </summary>
public sealed class MkvRemuxService
{
    /// <summary>
    /// Each run of mkvmerge, the probe or ffmpeg gets its own six-hour limit.
    /// </summary>
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromHours(6);

    private readonly ExternalProcessRunner _processRunner = new();
    private readonly VideoMetadataService _videoMetadataService;
    private readonly RemuxOriginalFileService _originalFileService = new();
    private readonly string _mkvmergePath;
    private readonly string _ffmpegPath;
    private readonly bool _verifyByDecoding;
    private readonly string _originalFileAction;

    public MkvRemuxService(AppConfig config)
    {
        _videoMetadataService = new VideoMetadataService(config.FfmpegPath);
        _mkvmergePath = Path.Combine(
            BundledToolPaths.ResolveConfiguredLocation(config.MkvToolNixPath),
            OperatingSystem.IsWindows() ? "mkvmerge.exe" : "mkvmerge");
        // Falls back to the configured path when the locator finds no ffmpeg.
        _ffmpegPath = new ExternalToolLocator(config.FfmpegPath).FindFfmpeg() ?? config.FfmpegPath;
        _verifyByDecoding = config.VerifyRemuxByDecoding;
        _originalFileAction = config.RemuxOriginalFileAction;
    }

    public async Task<BatchOperationReportEntry> RemuxAsync(
        DatabaseService databaseService,
        string libraryRoot,
        MediaItem item,
        CancellationToken cancellationToken = default)
    {
        var sourcePath = Path.Combine(libraryRoot, item.RelativePath);
        var entry = new BatchOperationReportEntry { SourcePath = sourcePath };
        // An MKV source is skipped before any file is written.
        if (Path.GetExtension(sourcePath).Equals(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            entry.Status = BatchOperationReportStatus.Skipped;
            entry.MessageKey = "BatchQueue.Remux.AlreadyMkv";
            return entry;
        }

        var targetPath = RemuxOriginalFileService.GetAvailableDestinationPath(Path.ChangeExtension(sourcePath, ".mkv"));
        entry.TargetPath = targetPath;
        string? failureKey;
        string diagnostic;
        try
        {
            // The source is only read. Every failure below deletes the target, and the source
            // stays in place.
            var merge = await _processRunner.RunAsync(_mkvmergePath, ["--output", targetPath, sourcePath], ToolTimeout, cancellationToken);

            // mkvmerge exits with 1 when it only printed warnings.
            (failureKey, diagnostic) = merge.TimedOut || merge.ExitCode > 1
                ? ("BatchQueue.Remux.MkvmergeFailed", (merge.StandardOutput + merge.StandardError).Trim())
                : await VerifyAsync(sourcePath, targetPath, cancellationToken);
            // The database is switched only after verification passes. If the switch fails, the
            // MKV is deleted and the item keeps its old path.
            if (failureKey is null
                && !databaseService.TrySwitchMediaItemFile(item.Id, item.RelativePath, Path.GetRelativePath(libraryRoot, targetPath), new FileInfo(targetPath).Length))
            {
                failureKey = "BatchQueue.Remux.DatabaseSwitchFailed";
            }
        }
        catch
        {
            // Cancelled, or the probe's output could not be read: no unfinished or unverified MKV stays beside the original.
            File.Delete(targetPath);
            throw;
        }

        if (failureKey is not null)
        {
            File.Delete(targetPath);
            entry.Status = BatchOperationReportStatus.Failed;
            entry.MessageKey = failureKey;
            entry.Diagnostic = diagnostic;
            return entry;
        }

        entry.Status = BatchOperationReportStatus.Converted;
        // The original-file action runs only after success. Any value other than quarantine or
        // keep leaves the original where it is, awaiting a decision.
        switch (_originalFileAction)
        {
            case RemuxOriginalFileService.QuarantineAction:
                _originalFileService.MoveToQuarantine(sourcePath, libraryRoot);
                entry.MessageKey = "BatchQueue.Remux.OriginalQuarantined";
                break;
            case RemuxOriginalFileService.KeepAction:
                entry.MessageKey = "BatchQueue.Remux.OriginalKept";
                break;
            default:
                entry.MessageKey = "BatchQueue.Remux.OriginalAwaitingDecision";
                break;
        }

        return entry;
    }

    private async Task<(string? FailureKey, string Diagnostic)> VerifyAsync(
        string sourcePath,
        string targetPath,
        CancellationToken cancellationToken)
    {
        // "-J" prints identification as JSON. If parsing it throws, the caller's catch deletes the
        // target.
        var target = await _processRunner.RunAsync(_mkvmergePath, ["-J", targetPath], ToolTimeout, cancellationToken);
        if (!target.IsSuccess)
        {
            return ("BatchQueue.Remux.VerifyUnreadable", target.StandardOutput.Trim());
        }

        using var targetDocument = JsonDocument.Parse(target.StandardOutput);
        var sourceMetadata = await _videoMetadataService.ReadMetadataAsync(sourcePath, cancellationToken);
        var sourceTracks = GetStreamTypes(sourceMetadata);
        var targetTracks = GetStreamTypes(await _videoMetadataService.ReadMetadataAsync(targetPath, cancellationToken));
        // Compared as ordered strings, so order and count both matter: "video, audio, audio"
        // against "video, audio" fails.
        if (sourceTracks != targetTracks)
        {
            return ("BatchQueue.Remux.VerifyTracksDiffer", sourceTracks + " -> " + targetTracks);
        }

        var sourceDuration = sourceMetadata?.DurationSeconds ?? 0;
        // Matroska duration is in nanoseconds: 5_400_000_000_000 gives 5400 s. A missing duration
        // reads as 0.
        var targetDuration = targetDocument.RootElement.GetProperty("container").GetProperty("properties")
            .TryGetProperty("duration", out var duration) ? duration.GetInt64() / 1_000_000_000d : 0;
        // Durations may differ by up to one second.
        if (Math.Abs(sourceDuration - targetDuration) > 1)
        {
            return ("BatchQueue.Remux.VerifyDurationDiffers", $"{sourceDuration} s -> {targetDuration:0} s");
        }

        if (_verifyByDecoding)
        {
            var decode = await _processRunner.RunAsync(
                _ffmpegPath,
                ["-v", "error", "-nostdin", "-i", targetPath, "-f", "null", "-"],
                ToolTimeout,
                cancellationToken);
            // With "-v error" ffmpeg writes only errors, so any stderr output counts as a failure
            // even when the exit code is 0.
            if (!decode.IsSuccess || !string.IsNullOrWhiteSpace(decode.StandardError))
            {
                return ("BatchQueue.Remux.VerifyDecodeFailed", decode.StandardError.Trim());
            }
        }

        return (null, "");
    }

    // ffprobe, not mkvmerge: mkvmerge does not read MP4 timed-text subtitles (mov_text), so it misses them on both sides.
    // Data streams (timecode, metadata) are not counted: Matroska cannot hold them.
    private static string GetStreamTypes(VideoTechnicalMetadata? metadata)
    {
        // Null metadata gives "", so two unreadable files compare equal here.
        return string.Join(", ", metadata?.Streams.Select(stream => stream.Type).Where(type => type is "video" or "audio" or "subtitle") ?? []);
    }
}
