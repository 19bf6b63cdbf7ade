/*
 * Finds UPnP media renderers on the local IPv4 network through SSDP and reads each one's device
 * description. DiscoverAsync multicasts two M-SEARCH requests from a socket bound to the given
 * local address, then collects replies until the search window closes. ParseAnnouncement filters
 * the replies, and a dictionary keeps one per LOCATION URL. Each description is then fetched over
 * HTTP by LoadDeviceAsync and mapped by ParseDeviceDescription into a UpnpRendererDevice. The
 * final list is deduplicated by UUID, or by location when there is no UUID, and sorted by name and
 * then address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PririFen.Services.MediaServer;

public sealed class UpnpRendererDiscoveryService
{
    /// <summary>
    /// The SSDP multicast group and port; both go into the HOST header and the send destination.
    /// </summary>
    private const string MulticastAddress = "239.255.255.250";
    private const int MulticastPort = 1900;
    private const string RendererSearchTarget = "urn:schemas-upnp-org:device:MediaRenderer:1";
    /// <summary>
    /// The adapter address the UDP socket binds to, so searches leave through it and unicast
    /// replies come back to it.
    /// </summary>
    private readonly IPAddress _localAddress;

    public UpnpRendererDiscoveryService(IPAddress localAddress)
    {
        ArgumentNullException.ThrowIfNull(localAddress);
        // IPv6 and loopback addresses are rejected because the search targets an IPv4 multicast
        // group that other devices must receive.
        if (localAddress.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(localAddress))
        {
            throw new ArgumentException("An active non-loopback IPv4 address is required.", nameof(localAddress));
        }

        _localAddress = localAddress;
    }

    public async Task<IReadOnlyList<UpnpRendererDevice>> DiscoverAsync(
        TimeSpan? searchDuration = null,
        CancellationToken cancellationToken = default)
    {
        // The timer bounds only the listening phase; the caller's token alone governs the HTTP
        // fetches that follow.
        var timeout = searchDuration ?? TimeSpan.FromSeconds(4);
        using var searchCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        searchCancellation.CancelAfter(timeout);

        // Port 0 lets the OS choose an ephemeral port, and responders reply by unicast to that
        // port.
        using var client = new UdpClient(new IPEndPoint(_localAddress, 0));
        // Loopback is off so the socket does not read back its own M-SEARCH, and a TTL of 2 keeps
        // requests near the local network.
        client.MulticastLoopback = false;
        client.Ttl = 2;

        var destination = new IPEndPoint(IPAddress.Parse(MulticastAddress), MulticastPort);
        foreach (var searchTarget in new[] { RendererSearchTarget, "ssdp:all" })
        {
            // MX: 2 lets responders delay up to two seconds, which fits inside the default
            // four-second window. A device may answer both the renderer search and ssdp:all; the
            // dictionary below merges those duplicate replies.
            var request = new StringBuilder()
                .Append("M-SEARCH * HTTP/1.1\r\n")
                .Append($"HOST: {MulticastAddress}:{MulticastPort}\r\n")
                .Append("MAN: \"ssdp:discover\"\r\n")
                .Append("MX: 2\r\n")
                .Append($"ST: {searchTarget}\r\n\r\n")
                .ToString();
            // Sending uses the caller's token, not the timed one, so the timer cannot cut off the
            // requests.
            await client.SendAsync(Encoding.ASCII.GetBytes(request), destination, cancellationToken).ConfigureAwait(false);
        }

        // Keyed case-insensitively by absolute URI, and TryAdd keeps the first announcement for
        // each location.
        var locations = new Dictionary<string, RendererAnnouncement>(StringComparer.OrdinalIgnoreCase);
        while (!searchCancellation.IsCancellationRequested)
        {
            try
            {
                var received = await client.ReceiveAsync(searchCancellation.Token).ConfigureAwait(false);
                var response = Encoding.UTF8.GetString(received.Buffer);
                if (ParseAnnouncement(response, received.RemoteEndPoint) is { } announcement)
                {
                    locations.TryAdd(announcement.Location.AbsoluteUri, announcement);
                }
            }
            catch (OperationCanceledException) when (searchCancellation.IsCancellationRequested)
            {
                // Caller cancellation also sets the linked token, so it ends listening here too
                // and is rethrown by the loop below.
                break;
            }
            catch (SocketException)
            {
                // A socket error ends listening but keeps the announcements gathered so far.
                break;
            }
        }

        using var httpClient = CreateHttpClient();
        var devices = new List<UpnpRendererDevice>();
        foreach (var announcement in locations.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Fetches run one after another, each bounded by the client's four-second timeout, so
            // ten silent devices can add about forty seconds.
            var device = await LoadDeviceAsync(httpClient, announcement, cancellationToken).ConfigureAwait(false);
            if (device is not null)
            {
                devices.Add(device);
            }
        }

        return devices
            .GroupBy(device => string.IsNullOrWhiteSpace(device.Uuid) ? device.Location : device.Uuid, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(device => device.FriendlyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(device => device.IpAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns null when no MediaRenderer device element exists, and throws on blank or malformed
    /// XML.
    /// </summary>
    public static UpnpRendererDevice? ParseDeviceDescription(string xml, Uri location, IPAddress remoteAddress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(remoteAddress);

        using var stringReader = new StringReader(xml);
        // With DTDs prohibited, any DOCTYPE throws XmlException, and so does a document over the
        // character limit; LoadDeviceAsync turns both into a skipped device.
        using var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2_097_152
        });
        var document = XDocument.Load(xmlReader, LoadOptions.None);
        // Matching is by local name, ignoring namespaces, so a renderer nested under a root device
        // is found; the first one in document order wins.
        var deviceElement = document.Descendants()
            .Where(element => element.Name.LocalName == "device")
            .FirstOrDefault(element => ChildValue(element, "deviceType")
                .Contains("MediaRenderer", StringComparison.OrdinalIgnoreCase));
        if (deviceElement is null)
        {
            return null;
        }

        // Descendants also includes services of devices nested inside the chosen one; entries with
        // no serviceType are dropped.
        var services = deviceElement.Descendants()
            .Where(element => element.Name.LocalName == "service")
            .Select(element => new RendererService(
                ChildValue(element, "serviceType"),
                ResolveServiceUrl(location, ChildValue(element, "controlURL"))))
            .Where(service => !string.IsNullOrWhiteSpace(service.ServiceType))
            .ToList();
        var serviceTypes = services
            .Select(service => service.ServiceType)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new UpnpRendererDevice
        {
            FriendlyName = ChildValue(deviceElement, "friendlyName", remoteAddress.ToString()),
            Manufacturer = ChildValue(deviceElement, "manufacturer"),
            ModelName = ChildValue(deviceElement, "modelName"),
            IpAddress = remoteAddress.ToString(),
            Uuid = ChildValue(deviceElement, "UDN").Replace("uuid:", "", StringComparison.OrdinalIgnoreCase),
            Location = location.AbsoluteUri,
            ServiceTypes = serviceTypes,
            SupportsAvTransport = HasService(serviceTypes, "AVTransport"),
            SupportsRenderingControl = HasService(serviceTypes, "RenderingControl"),
            SupportsConnectionManager = HasService(serviceTypes, "ConnectionManager"),
            AvTransportControlUrl = GetControlUrl(services, "AVTransport"),
            RenderingControlControlUrl = GetControlUrl(services, "RenderingControl"),
            ConnectionManagerControlUrl = GetControlUrl(services, "ConnectionManager")
        };
    }

    private static RendererAnnouncement? ParseAnnouncement(string response, IPEndPoint remoteEndPoint)
    {
        if (!response.StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase) ||
            remoteEndPoint.Address.AddressFamily != AddressFamily.InterNetwork ||
            IPAddress.IsLoopback(remoteEndPoint.Address))
        {
            return null;
        }

        if (!Uri.TryCreate(GetHeader(response, "LOCATION"), UriKind.Absolute, out var location) ||
            !location.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            !IPAddress.TryParse(location.Host, out var locationAddress) ||
            !locationAddress.Equals(remoteEndPoint.Address))
        {
            return null;
        }

        return new RendererAnnouncement(location, remoteEndPoint.Address);
    }

    private static async Task<UpnpRendererDevice?> LoadDeviceAsync(
        HttpClient httpClient,
        RendererAnnouncement announcement,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(announcement.Location, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the filter below turns into
            // null.
            response.EnsureSuccessStatusCode();
            var xml = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseDeviceDescription(xml, announcement.Location, announcement.RemoteAddress);
        }
        // A device that sends no description in time (the client's timeout) or an empty one is skipped.
        catch (Exception exception) when (exception is HttpRequestException or IOException or XmlException or InvalidOperationException or ArgumentException
            || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are off, so the description is read only from the announced URL; a timeout
        // surfaces as a cancellation the filter treats as a skip.
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false
        })
        {
            Timeout = TimeSpan.FromSeconds(4)
        };
    }

    /// <summary>
    /// Searches direct children only, ignoring namespaces, and returns the first match trimmed, or
    /// the fallback when none exists.
    /// </summary>
    private static string ChildValue(XElement parent, string localName, string fallback = "")
    {
        return parent.Elements()
            .FirstOrDefault(element => element.Name.LocalName == localName)
            ?.Value.Trim() ?? fallback;
    }

    private static bool HasService(IEnumerable<string> serviceTypes, string name)
    {
        // Matching ":service:X:" accepts "urn:schemas-upnp-org:service:AVTransport:1" but not a
        // type that merely contains the word.
        return serviceTypes.Any(service => service.Contains($":service:{name}:", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetControlUrl(IEnumerable<RendererService> services, string name)
    {
        // Gives the first matching service's control URL, or "" when there is none or it did not
        // resolve.
        return services.FirstOrDefault(service => service.ServiceType.Contains($":service:{name}:", StringComparison.OrdinalIgnoreCase))?.ControlUrl ?? "";
    }

    private static string ResolveServiceUrl(Uri location, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return Uri.TryCreate(location, value.Trim(), out var resolved) &&
               resolved.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            ? resolved.AbsoluteUri
            : "";
    }

    private static string GetHeader(string message, string headerName)
    {
        // The status line has no colon and is skipped, and the value is everything after the first
        // colon, so the colons inside a URL survive. A missing header returns "".
        foreach (var line in message.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            if (line[..separatorIndex].Trim().Equals(headerName, StringComparison.OrdinalIgnoreCase))
            {
                return line[(separatorIndex + 1)..].Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// One accepted SSDP reply: its description URL and the sender's address.
    /// </summary>
    private sealed record RendererAnnouncement(Uri Location, IPAddress RemoteAddress);

    /// <summary>
    /// A service's type paired with its resolved control URL.
    /// </summary>
    private sealed record RendererService(string ServiceType, string ControlUrl);
}

/// <summary>
/// Describes one discovered renderer; fields missing from the description stay as empty strings or
/// false.
/// </summary>
public sealed class UpnpRendererDevice
{
    public string FriendlyName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string Location { get; init; } = "";
    public IReadOnlyList<string> ServiceTypes { get; init; } = [];
    public bool SupportsAvTransport { get; init; }
    public bool SupportsRenderingControl { get; init; }
    public bool SupportsConnectionManager { get; init; }
    public string AvTransportControlUrl { get; init; } = "";
    public string RenderingControlControlUrl { get; init; } = "";
    public string ConnectionManagerControlUrl { get; init; } = "";
}
