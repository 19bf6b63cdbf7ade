/*
 * Carries a playback position and duration, both in whole seconds.
 */
namespace PririFen.Services.WebServer;

public sealed class WebPlaybackUpdateRequest
{
    public int PositionSeconds { get; init; }
    public int DurationSeconds { get; init; }
}
