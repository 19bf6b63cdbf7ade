namespace PririFen.Services.MediaServer;

public sealed partial class UpnpRendererController
{
    /// <summary>
    /// Seeks by relative time and falls back to absolute time for renderers that reject the REL_TIME mode.
    /// </summary>
    private async Task SendSeekWithModeFallbackAsync(
        UpnpRendererDevice device,
        TimeSpan position,
        CancellationToken cancellationToken)
    {
        try
        {
            await SendTransportActionAsync(device, "Seek", SeekArguments("REL_TIME", position), cancellationToken).ConfigureAwait(false);
        }
        catch (UpnpRendererActionException exception) when (exception.ErrorCode is 402 or 710)
        {
            await SendTransportActionAsync(device, "Seek", SeekArguments("ABS_TIME", position), cancellationToken).ConfigureAwait(false);
        }
    }

    private static Dictionary<string, string> SeekArguments(string unit, TimeSpan position)
    {
        return new Dictionary<string, string> { ["InstanceID"] = "0", ["Unit"] = unit, ["Target"] = FormatUpnpTime(position) };
    }
}

public sealed record RendererPlaybackState(string TransportState, TimeSpan Position, TimeSpan Duration);

/// <summary>
/// A renderer answered a UPnP action with an HTTP error (and usually a UPnP error code).
/// </summary>
public sealed class UpnpRendererActionException : Exception
{
    public UpnpRendererActionException(string action, int httpStatus, int? errorCode, string description)
        : base($"{action} failed (HTTP {httpStatus}{(errorCode is null ? "" : ", UPnP " + errorCode)}): {description}")
    {
        ErrorCode = errorCode;
    }

    public int? ErrorCode { get; }
}
