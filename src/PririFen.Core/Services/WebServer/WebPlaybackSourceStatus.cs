/*
 * States and snapshot of the source the web player streams, with preparation progress as a
 * percentage and an error text.
 */
namespace PririFen.Services.WebServer;

public enum WebPlaybackSourceState
{
    Unavailable,
    NeedsPreparation,
    Preparing,
    Ready,
    Failed
}

public sealed record WebPlaybackSourceStatus(WebPlaybackSourceState State, double Percent, bool UsesCompatibleCopy, string Error)
{
    public static WebPlaybackSourceStatus Unavailable { get; } = new(WebPlaybackSourceState.Unavailable, 0, false, "");
    /// <summary>
    /// NeedsPreparation sets UsesCompatibleCopy to true, and Ready always reports 100 percent.
    /// </summary>
    public static WebPlaybackSourceStatus NeedsPreparation { get; } = new(WebPlaybackSourceState.NeedsPreparation, 0, true, "");

    public static WebPlaybackSourceStatus Ready(bool usesCompatibleCopy) =>
        new(WebPlaybackSourceState.Ready, 100, usesCompatibleCopy, "");
}
