/*
 * Sends UPnP SOAP control actions over HTTP to a media renderer so it can load and play a URI,
 * pause, stop, seek, report transport state and position, and read or set volume. Public methods
 * first check the device's control URL, then pass an argument dictionary to SendActionAsync, which
 * wraps it in a SOAP envelope, posts it and turns a non-success response into
 * UpnpRendererActionException carrying any errorCode from the body. The instance owns one
 * HttpClient and one semaphore, so requests made through SendActionAsync never overlap, even
 * across devices. State-changing actions that fail with error code 701 poll the transport state
 * and retry once. Seeking resumes a paused renderer first and pauses it again afterward.
 */
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PririFen.Services.MediaServer;

public sealed partial class UpnpRendererController : IDisposable
{
    /// <summary>
    /// Service type URNs serve both as the SOAP body namespace and as the prefix of the SOAPACTION
    /// header.
    /// </summary>
    private const string AvTransportService = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string RenderingControlService = "urn:schemas-upnp-org:service:RenderingControl:1";
    private readonly HttpClient _httpClient = CreateHttpClient();
    /// <summary>
    /// Capacity of one, so a state poll issued while another action is pending waits for that
    /// action's response.
    /// </summary>
    private readonly SemaphoreSlim _actionLock = new(1, 1);

    /// <summary>
    /// Loads the URI together with its DIDL metadata, then sends Play through ResumeAsync so that
    /// Play also gets the 701 retry handling.
    /// </summary>
    public async Task PlayAsync(
        UpnpRendererDevice device,
        DlnaPlaybackResource resource,
        CancellationToken cancellationToken = default)
    {
        // The device itself is null-checked inside ValidateControlEndpoint.
        ArgumentNullException.ThrowIfNull(resource);
        ValidateControlEndpoint(device, device.AvTransportControlUrl, "AVTransport");

        await SendActionAsync(
                device.AvTransportControlUrl,
                AvTransportService,
                "SetAVTransportURI",
                new Dictionary<string, string>
                {
                    ["InstanceID"] = "0",
                    ["CurrentURI"] = resource.MediaUrl,
                    ["CurrentURIMetaData"] = CreateDidlMetadata(resource)
                },
                cancellationToken)
            .ConfigureAwait(false);

        // If cancellation arrives during this 250 ms gap, it throws and Play is never sent,
        // leaving the URI loaded but not started.
        await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        await ResumeAsync(device, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Speed "1" is normal playback. After a 701 failure, PLAYING or TRANSITIONING counts as
    /// success.
    /// </summary>
    public Task ResumeAsync(UpnpRendererDevice device, CancellationToken cancellationToken = default)
    {
        return SendStateChangingActionAsync(
            device,
            "Play",
            new Dictionary<string, string> { ["InstanceID"] = "0", ["Speed"] = "1" },
            state => IsState(state, "PLAYING", "TRANSITIONING"),
            cancellationToken);
    }

    /// <summary>
    /// After a 701 failure, only PAUSED_PLAYBACK counts as success.
    /// </summary>
    public Task PauseAsync(UpnpRendererDevice device, CancellationToken cancellationToken = default)
    {
        return SendStateChangingActionAsync(
            device,
            "Pause",
            InstanceArguments(),
            state => IsState(state, "PAUSED_PLAYBACK"),
            cancellationToken);
    }

    /// <summary>
    /// Both STOPPED and NO_MEDIA_PRESENT count as success after a 701 failure.
    /// </summary>
    public Task StopAsync(UpnpRendererDevice device, CancellationToken cancellationToken = default)
    {
        return SendStateChangingActionAsync(
            device,
            "Stop",
            InstanceArguments(),
            state => IsState(state, "STOPPED", "NO_MEDIA_PRESENT"),
            cancellationToken);
    }

    public async Task SeekAsync(
        UpnpRendererDevice device,
        TimeSpan position,
        CancellationToken cancellationToken = default)
    {
        // Waits out TRANSITIONING first, so that a renderer on its way to a pause is recognised as
        // paused.
        var transportState = await WaitForStableTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        var restorePause = IsState(transportState, "PAUSED_PLAYBACK");

        // A paused renderer is resumed and polled toward PLAYING before the seek. The wait returns
        // even if PLAYING is never reached.
        if (restorePause)
        {
            await ResumeAsync(device, cancellationToken).ConfigureAwait(false);
            await WaitForTransportStateAsync(device, "PLAYING", cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await SendSeekWithModeFallbackAsync(device, position, cancellationToken).ConfigureAwait(false);
        }
        catch (UpnpRendererActionException exception) when (exception.ErrorCode == 701)
        {
            await WaitForTransportStateAsync(device, "PLAYING", cancellationToken).ConfigureAwait(false);
            await Task.Delay(350, cancellationToken).ConfigureAwait(false);
            await SendSeekWithModeFallbackAsync(device, position, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Re-pauses even when the seek threw. If Pause throws here, its exception replaces the
            // one from the seek.
            if (restorePause)
            {
                await WaitForStableTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
                await PauseAsync(device, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// While TRANSITIONING, returns zero position and duration without sending GetPositionInfo.
    /// </summary>
    public async Task<RendererPlaybackState> GetPlaybackStateAsync(
        UpnpRendererDevice device,
        CancellationToken cancellationToken = default)
    {
        ValidateControlEndpoint(device, device.AvTransportControlUrl, "AVTransport");
        var transportState = await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        if (IsState(transportState, "TRANSITIONING"))
        {
            return new RendererPlaybackState(transportState, TimeSpan.Zero, TimeSpan.Zero);
        }

        var positionResponse = await SendActionAsync(
                device.AvTransportControlUrl,
                AvTransportService,
                "GetPositionInfo",
                InstanceArguments(),
                cancellationToken)
            .ConfigureAwait(false);

        return ParsePlaybackStateValue(transportState, positionResponse);
    }

    public async Task<int?> GetVolumeAsync(
        UpnpRendererDevice device,
        CancellationToken cancellationToken = default)
    {
        ValidateControlEndpoint(device, device.RenderingControlControlUrl, "RenderingControl");
        var response = await SendActionAsync(
                device.RenderingControlControlUrl,
                RenderingControlService,
                "GetVolume",
                RenderingArguments(),
                cancellationToken)
            .ConfigureAwait(false);
        // Yields null when CurrentVolume is missing or not an integer. A reported 150 becomes 100
        // and -5 becomes 0. A malformed XML body throws XmlException from GetValue.
        return int.TryParse(
            GetValue(response, "CurrentVolume"),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var volume)
            ? Math.Clamp(volume, 0, 100)
            : null;
    }

    public Task SetVolumeAsync(
        UpnpRendererDevice device,
        int volume,
        CancellationToken cancellationToken = default)
    {
        ValidateControlEndpoint(device, device.RenderingControlControlUrl, "RenderingControl");
        // For example, a request of 120 is sent as DesiredVolume "100".
        var clampedVolume = Math.Clamp(volume, 0, 100);
        return SendActionAsync(
            device.RenderingControlControlUrl,
            RenderingControlService,
            "SetVolume",
            new Dictionary<string, string>
            {
                ["InstanceID"] = "0",
                ["Channel"] = "Master",
                ["DesiredVolume"] = clampedVolume.ToString(CultureInfo.InvariantCulture)
            },
            cancellationToken);
    }

    /// <summary>
    /// Parses two raw responses directly. RelTime "0:01:30" becomes 90 seconds, and a value
    /// TimeSpan cannot parse, such as "NOT_IMPLEMENTED", becomes zero.
    /// </summary>
    public static RendererPlaybackState ParsePlaybackState(string transportResponse, string positionResponse)
    {
        return new RendererPlaybackState(
            GetValue(transportResponse, "CurrentTransportState"),
            ParseUpnpTime(GetValue(positionResponse, "RelTime")),
            ParseUpnpTime(GetValue(positionResponse, "TrackDuration")));
    }

    /// <summary>
    /// Every interpolated value is XML-escaped, so titles or URLs containing &amp; or &lt; cannot
    /// break the markup. The class is fixed as a video item and parentID is fixed at "0".
    /// </summary>
    public static string CreateDidlMetadata(DlnaPlaybackResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        return
            "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
            $"<item id=\"{Escape(resource.ObjectId)}\" parentID=\"0\" restricted=\"1\">" +
            $"<dc:title>{Escape(resource.Title)}</dc:title>" +
            "<upnp:class>object.item.videoItem</upnp:class>" +
            $"<res protocolInfo=\"http-get:*:{Escape(resource.MimeType)}:DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000\">{Escape(resource.MediaUrl)}</res>" +
            "</item></DIDL-Lite>";
    }

    /// <summary>
    /// Disposes the shared client and lock; no action may be sent afterward.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _actionLock.Dispose();
    }

    /// <summary>
    /// Sends the action. On error 701 it waits 450 ms and checks whether the renderer already
    /// reached the desired state. If not, it waits another 450 ms and sends the action once more,
    /// then checks the state again before rethrowing. Errors other than 701 propagate immediately
    /// from either attempt.
    /// </summary>
    private async Task SendStateChangingActionAsync(
        UpnpRendererDevice device,
        string action,
        IReadOnlyDictionary<string, string> arguments,
        Func<string, bool> desiredState,
        CancellationToken cancellationToken)
    {
        try
        {
            await SendTransportActionAsync(device, action, arguments, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (UpnpRendererActionException exception) when (exception.ErrorCode == 701)
        {
            await Task.Delay(450, cancellationToken).ConfigureAwait(false);
            if (desiredState(await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false)))
            {
                return;
            }

            await Task.Delay(450, cancellationToken).ConfigureAwait(false);
            try
            {
                await SendTransportActionAsync(device, action, arguments, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (UpnpRendererActionException retryException) when (retryException.ErrorCode == 701)
            {
                if (desiredState(await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false)))
                {
                    return;
                }

                // Rethrows the retry's exception, not the first one.
                throw;
            }
        }
    }

    /// <summary>
    /// Yields an empty string when CurrentTransportState is absent, which then matches no IsState
    /// check.
    /// </summary>
    private async Task<string> GetTransportStateAsync(
        UpnpRendererDevice device,
        CancellationToken cancellationToken)
    {
        ValidateControlEndpoint(device, device.AvTransportControlUrl, "AVTransport");
        var response = await SendActionAsync(
                device.AvTransportControlUrl,
                AvTransportService,
                "GetTransportInfo",
                InstanceArguments(),
                cancellationToken)
            .ConfigureAwait(false);
        return GetValue(response, "CurrentTransportState");
    }

    /// <summary>
    /// At most seven queries with 300 ms between them, about 1.8 s of waiting. The last state is
    /// returned even if it is still TRANSITIONING.
    /// </summary>
    private async Task<string> WaitForStableTransportStateAsync(
        UpnpRendererDevice device,
        CancellationToken cancellationToken)
    {
        var state = await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        for (var attempt = 0; attempt < 6 && IsState(state, "TRANSITIONING"); attempt++)
        {
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
            state = await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        }

        return state;
    }

    /// <summary>
    /// At most eleven queries spaced 250 ms apart, about 2.5 s in total. It never throws on a
    /// mismatch, so callers get the last state seen.
    /// </summary>
    private async Task<string> WaitForTransportStateAsync(
        UpnpRendererDevice device,
        string expectedState,
        CancellationToken cancellationToken)
    {
        var state = await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        for (var attempt = 0; attempt < 10 && !IsState(state, expectedState); attempt++)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            state = await GetTransportStateAsync(device, cancellationToken).ConfigureAwait(false);
        }

        return state;
    }

    private Task SendTransportActionAsync(
        UpnpRendererDevice device,
        string action,
        IReadOnlyDictionary<string, string> arguments,
        CancellationToken cancellationToken)
    {
        ValidateControlEndpoint(device, device.AvTransportControlUrl, "AVTransport");
        return SendActionAsync(device.AvTransportControlUrl, AvTransportService, action, arguments, cancellationToken);
    }

    /// <summary>
    /// Argument values are escaped, but keys are inserted as element names unchanged, so callers
    /// must pass valid XML names. If cancellation occurs while waiting for the lock, it throws
    /// before the try block, so nothing is released that was not acquired.
    /// </summary>
    private async Task<string> SendActionAsync(
        string controlUrl,
        string service,
        string action,
        IReadOnlyDictionary<string, string> arguments,
        CancellationToken cancellationToken)
    {
        await _actionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var argumentsXml = string.Concat(arguments.Select(argument =>
                $"<{argument.Key}>{Escape(argument.Value)}</{argument.Key}>"));
            var envelope =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                $"<s:Body><u:{action} xmlns:u=\"{service}\">{argumentsXml}</u:{action}></s:Body></s:Envelope>";

            using var request = new HttpRequestMessage(HttpMethod.Post, controlUrl);
            request.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            // Header value is the quoted "serviceType#action" form. TryAddWithoutValidation is
            // used so the quotes are kept as given.
            request.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{service}#{action}\"");

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that SOAP fault details can be extracted
            // from error responses.
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // TryGetValue returns an empty string for non-XML error bodies, which leaves the
                // code null. A missing errorDescription falls back to the first 220 characters of
                // the raw body.
                var errorCode = int.TryParse(TryGetValue(content, "errorCode"), out var parsedErrorCode)
                    ? parsedErrorCode
                    : (int?)null;
                var description = TryGetValue(content, "errorDescription");
                throw new UpnpRendererActionException(
                    action,
                    (int)response.StatusCode,
                    errorCode,
                    string.IsNullOrWhiteSpace(description) ? Limit(content, 220) : description);
            }

            return content;
        }
        finally
        {
            _actionLock.Release();
        }
    }

    /// <summary>
    /// Requires an absolute http URL whose host is an IP literal equal to device.IpAddress. A host
    /// name that resolves to the device, an https URL, or a different address all throw
    /// InvalidOperationException.
    /// </summary>
    private static void ValidateControlEndpoint(
        UpnpRendererDevice device,
        string controlUrl,
        string serviceName)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!Uri.TryCreate(controlUrl, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            !IPAddress.TryParse(uri.Host, out var controlAddress) ||
            !IPAddress.TryParse(device.IpAddress, out var deviceAddress) ||
            !controlAddress.Equals(deviceAddress))
        {
            throw new InvalidOperationException(
                "The renderer does not provide a safe " + serviceName + " control endpoint.");
        }
    }

    /// <summary>
    /// A new dictionary is built on every call, so callers may modify the result without affecting
    /// later requests.
    /// </summary>
    private static Dictionary<string, string> InstanceArguments()
    {
        return new Dictionary<string, string> { ["InstanceID"] = "0" };
    }

    private static Dictionary<string, string> RenderingArguments()
    {
        return new Dictionary<string, string> { ["InstanceID"] = "0", ["Channel"] = "Master" };
    }

    /// <summary>
    /// Matches the first descendant by local name, ignoring namespaces, and returns its trimmed
    /// text, or an empty string when the input is blank or the element is missing. DTDs are
    /// rejected, and documents longer than 1,048,576 characters throw XmlException.
    /// </summary>
    private static string GetValue(string xml, string localName)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return "";
        }

        using var stringReader = new StringReader(xml);
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_048_576 };
        using var reader = XmlReader.Create(stringReader, settings);
        return XDocument.Load(reader, LoadOptions.None)
            .Descendants()
            .FirstOrDefault(element => element.Name.LocalName == localName)
            ?.Value.Trim() ?? "";
    }

    /// <summary>
    /// Catches only XmlException. Used on error bodies, which may be HTML or plain text.
    /// </summary>
    private static string TryGetValue(string xml, string localName)
    {
        try
        {
            return GetValue(xml, localName);
        }
        catch (XmlException)
        {
            return "";
        }
    }

    private static RendererPlaybackState ParsePlaybackStateValue(string transportState, string positionResponse)
    {
        return new RendererPlaybackState(
            transportState,
            ParseUpnpTime(GetValue(positionResponse, "RelTime")),
            ParseUpnpTime(GetValue(positionResponse, "TrackDuration")));
    }

    /// <summary>
    /// The comparison is case-insensitive, so "Playing" matches "PLAYING".
    /// </summary>
    private static bool IsState(string value, params string[] expectedStates)
    {
        return expectedStates.Any(state => value.Equals(state, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any value TimeSpan cannot parse, including an empty string, maps to zero.
    /// </summary>
    private static TimeSpan ParseUpnpTime(string value)
    {
        return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var result) ? result : TimeSpan.Zero;
    }

    /// <summary>
    /// Hours are not wrapped at 24 and fractional seconds are dropped: 26 h 5 min 7.9 s gives
    /// "26:05:07". A negative value gives "00:00:00".
    /// </summary>
    private static string FormatUpnpTime(TimeSpan value)
    {
        var time = value < TimeSpan.Zero ? TimeSpan.Zero : value;
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Redirects and proxies are disabled. A request taking longer than 8 seconds is cancelled and
    /// surfaces as TaskCanceledException.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        return new HttpClient(
            new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false
            })
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
    }

    /// <summary>
    /// A null value becomes an empty string instead of throwing.
    /// </summary>
    private static string Escape(string value)
    {
        return SecurityElement.Escape(value ?? "") ?? "";
    }

    private static string Limit(string value, int maximumLength)
    {
        // Cuts to the first maximumLength characters. Shorter strings are returned unchanged.
        return value.Length <= maximumLength ? value : value[..maximumLength];
    }
}
