/*
 * Value types shared by the DLNA server: its lifecycle state and address, playable resources, and
 * the results of compatibility preparation, analysis and batch runs.
 */
namespace PririFen.Services.MediaServer;

public enum DlnaServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}

public sealed record DlnaServerStatus(DlnaServerState State, string LocalAddress, int Port, string Message)
{
    /// <summary>
    /// Shared instance for the idle state, with no address, port 0 and no message.
    /// </summary>
    public static DlnaServerStatus Stopped { get; } = new(DlnaServerState.Stopped, "", 0, "");
}

/// <summary>
/// A DLNA-exposed media item as a renderer plays it.
/// </summary>
public sealed record DlnaPlaybackResource(
    string ObjectId,
    string Title,
    string MediaUrl,
    string MimeType,
    string VideoCodec,
    string AudioCodec,
    string ContainerFormat,
    int VideoWidth,
    int VideoHeight,
    int DurationSeconds,
    bool HasPreferredCompatibleTracks);

/// <summary>
/// Built through the factories: Completed carries a resource, and Failed carries only an error with
/// a null resource.
/// </summary>
public sealed record DlnaCompatiblePlaybackPreparation(bool IsSuccess, DlnaPlaybackResource? Resource, bool IsCached, string Error)
{
    public static DlnaCompatiblePlaybackPreparation Completed(DlnaPlaybackResource resource, bool isCached) => new(true, resource, isCached, "");

    public static DlnaCompatiblePlaybackPreparation Failed(string error) => new(false, null, false, error);
}

public sealed record DlnaCompatibilityAnalysis(
    bool IsAvailable,
    int TotalItems,
    int DirectPlayItems,
    int IncompatibleItems,
    int PreparedItems,
    int MissingItems)
{
    /// <summary>
    /// Shared result for when analysis cannot run: IsAvailable is false and every count is zero.
    /// </summary>
    public static DlnaCompatibilityAnalysis Unavailable { get; } = new(false, 0, 0, 0, 0, 0);
}

public sealed record DlnaCompatibilityBatchProgress(double Percent, int CurrentItem, int TotalItems, string Title);

public sealed record DlnaCompatibilityBatchResult(bool IsAvailable, int CandidateItems, int PreparedItems, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Same idea for batch preparation: nothing was a candidate, nothing was prepared and no
    /// failures are listed.
    /// </summary>
    public static DlnaCompatibilityBatchResult Unavailable { get; } = new(false, 0, 0, []);
}
