using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PririFen.Services.MediaServer;

public sealed class SsdpService : IAsyncDisposable
{
    private const string MulticastAddress = "239.255.255.250";
    private const int MulticastPort = 1900;
    /// <summary>
    /// Fifteen minutes is well inside the 1800-second max-age the messages carry, so the alive
    /// notices repeat before that lifetime runs out.
    /// </summary>
    private static readonly TimeSpan AnnouncementInterval = TimeSpan.FromMinutes(15);

    private readonly string _deviceUuid;
    private readonly string _location;
    private readonly IPAddress _localAddress;
    private readonly Action<string>? _log;

    /// <summary>
    /// A non-null _receiver marks the service as started; StartAsync and StopAsync both test it so
    /// that repeat calls do nothing.
    /// </summary>
    private UdpClient? _receiver;
    private UdpClient? _sender;
    private CancellationTokenSource? _cancellation;
    private Task? _receiveLoop;
    private Task? _announcementLoop;

    public SsdpService(string deviceUuid, string location, IPAddress localAddress, Action<string>? log = null)
    {
        _deviceUuid = deviceUuid;
        _location = location;
        _localAddress = localAddress;
        _log = log;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_receiver is not null)
        {
            return;
        }

        // The source is linked so that either the caller's token or StopAsync can end both loops.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _receiver = new UdpClient(AddressFamily.InterNetwork)
        {
            ExclusiveAddressUse = false
        };
        // Address reuse lets the bind to port 1900 succeed alongside other sockets already using
        // that port.
        _receiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _receiver.Client.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));
        // Passing _localAddress makes the group membership use that interface rather than the
        // system default.
        _receiver.JoinMulticastGroup(IPAddress.Parse(MulticastAddress), _localAddress);

        // Port 0 picks an ephemeral port. Disabling loopback keeps this host's own multicasts from
        // being delivered back locally, and a TTL of 2 limits how many hops they travel.
        _sender = new UdpClient(new IPEndPoint(_localAddress, 0))
        {
            MulticastLoopback = false,
            Ttl = 2
        };

        // The loop is started without awaiting, so it is already listening when the first alive
        // burst goes out; its task is kept for StopAsync to await.
        _receiveLoop = ReceiveLoopAsync(_cancellation.Token);
        await SendAnnouncementsAsync("ssdp:alive", _cancellation.Token).ConfigureAwait(false);
        _announcementLoop = AnnouncementLoopAsync(_cancellation.Token);

        _log?.Invoke("SSDP discovery is active.");
    }

    public async Task StopAsync()
    {
        if (_receiver is null)
        {
            return;
        }

        // The byebye burst goes out while the sender is still open; a socket error is swallowed so
        // shutdown carries on.
        try
        {
            if (_sender is not null)
            {
                await SendAnnouncementsAsync("ssdp:byebye", CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (SocketException)
        {
        }

        // Cancelling and closing both sockets ends any pending receive or timer wait, so the
        // awaits below complete.
        _cancellation?.Cancel();
        _receiver.Close();
        _sender?.Close();

        await AwaitStoppedAsync(_receiveLoop).ConfigureAwait(false);
        await AwaitStoppedAsync(_announcementLoop).ConfigureAwait(false);

        _receiver.Dispose();
        _sender?.Dispose();
        _receiver = null;
        _sender = null;
        _receiveLoop = null;
        _announcementLoop = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _receiver is not null)
        {
            UdpReceiveResult result;
            try
            {
                result = await _receiver.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            string message = Encoding.UTF8.GetString(result.Buffer);
            // Only datagrams that start with M-SEARCH and contain ssdp:discover anywhere get an
            // answer; NOTIFYs from other devices fall through here.
            if (!message.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase) ||
                !message.Contains("ssdp:discover", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For example, ST: ssdp:all matches all five targets and sends five replies, and ST:
            // upnp:rootdevice sends one. A missing ST header gives an empty string, which matches
            // no target.
            string searchTarget = GetHeader(message, "ST");
            var matchingTargets = GetAdvertisementTargets()
                .Where(target => searchTarget.Equals("ssdp:all", StringComparison.OrdinalIgnoreCase) ||
                                 searchTarget.Equals(target.NotificationType, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A failed send skips the remaining replies for this request but keeps the loop
            // running.
            try
            {
                foreach (var target in matchingTargets)
                {
                    await SendSearchResponseAsync(result.RemoteEndPoint, target, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SocketException exception)
            {
                _log?.Invoke($"SSDP search response to {result.RemoteEndPoint.Address} failed: {exception.Message}");
            }

            // This line logs every discover request, including ones that matched no target.
            _log?.Invoke($"SSDP M-SEARCH received from {result.RemoteEndPoint.Address}.");
        }
    }

    private async Task AnnouncementLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(AnnouncementInterval);
        // On cancellation the wait throws OperationCanceledException, which ends this task and is
        // absorbed by AwaitStoppedAsync.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await SendAnnouncementsAsync("ssdp:alive", cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException exception)
            {
                _log?.Invoke("SSDP announcement failed: " + exception.Message);
            }
        }
    }

    private async Task SendAnnouncementsAsync(string notificationSubtype, CancellationToken cancellationToken)
    {
        if (_sender is null)
        {
            return;
        }

        var destination = new IPEndPoint(IPAddress.Parse(MulticastAddress), MulticastPort);
        foreach (var target in GetAdvertisementTargets())
        {
            var message = new StringBuilder()
                .Append("NOTIFY * HTTP/1.1\r\n")
                .Append($"HOST: {MulticastAddress}:{MulticastPort}\r\n")
                .Append($"NT: {target.NotificationType}\r\n")
                .Append($"NTS: {notificationSubtype}\r\n")
                .Append($"USN: {target.Usn}\r\n");

            // Only alive notices carry the cache, location and server headers; a byebye notice
            // ends after USN.
            if (notificationSubtype.Equals("ssdp:alive", StringComparison.Ordinal))
            {
                message.Append($"CACHE-CONTROL: max-age=1800\r\n")
                    .Append($"LOCATION: {_location}\r\n")
                    .Append("SERVER: Windows/10 UPnP/1.0 EVRIVO/1.0\r\n")
                    .Append("BOOTID.UPNP.ORG: 1\r\n")
                    .Append("CONFIGID.UPNP.ORG: 1\r\n");
            }

            message.Append("\r\n");
            byte[] payload = Encoding.UTF8.GetBytes(message.ToString());
            await _sender.SendAsync(payload, destination, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SendSearchResponseAsync(IPEndPoint destination, AdvertisementTarget target, CancellationToken cancellationToken)
    {
        if (_sender is null)
        {
            return;
        }

        // The reply is unicast to the searcher's endpoint. ST echoes the target's notification
        // type, and DATE uses the RFC 1123 form given by the R format specifier.
        string response = new StringBuilder()
            .Append("HTTP/1.1 200 OK\r\n")
            .Append("CACHE-CONTROL: max-age=1800\r\n")
            .Append($"DATE: {DateTimeOffset.UtcNow:R}\r\n")
            .Append("EXT:\r\n")
            .Append($"LOCATION: {_location}\r\n")
            .Append("SERVER: Windows/10 UPnP/1.0 EVRIVO/1.0\r\n")
            .Append($"ST: {target.NotificationType}\r\n")
            .Append($"USN: {target.Usn}\r\n")
            .Append("BOOTID.UPNP.ORG: 1\r\n")
            .Append("CONFIGID.UPNP.ORG: 1\r\n\r\n")
            .ToString();

        await _sender.SendAsync(Encoding.UTF8.GetBytes(response), destination, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The list is built fresh on each call, in this order: root device, bare UUID, device type,
    /// ContentDirectory and ConnectionManager. For UUID abc, the root entry's USN is
    /// uuid:abc::upnp:rootdevice.
    /// </summary>
    private IReadOnlyList<AdvertisementTarget> GetAdvertisementTargets()
    {
        string deviceUsn = $"uuid:{_deviceUuid}";
        return new[]
        {
            new AdvertisementTarget("upnp:rootdevice", $"{deviceUsn}::upnp:rootdevice"),
            new AdvertisementTarget(deviceUsn, deviceUsn),
            new AdvertisementTarget("urn:schemas-upnp-org:device:MediaServer:1", $"{deviceUsn}::urn:schemas-upnp-org:device:MediaServer:1"),
            new AdvertisementTarget("urn:schemas-upnp-org:service:ContentDirectory:1", $"{deviceUsn}::urn:schemas-upnp-org:service:ContentDirectory:1"),
            new AdvertisementTarget("urn:schemas-upnp-org:service:ConnectionManager:1", $"{deviceUsn}::urn:schemas-upnp-org:service:ConnectionManager:1")
        };
    }

    private static string GetHeader(string message, string headerName)
    {
        // Each line splits at its first colon, so ST: urn:schemas-upnp-org:device:MediaServer:1
        // keeps its inner colons in the value. Names match ignoring case, the first match wins,
        // and lines with no colon or a leading colon are skipped.
        foreach (string line in message.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            int separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            string name = line[..separatorIndex].Trim();
            if (name.Equals(headerName, StringComparison.OrdinalIgnoreCase))
            {
                return line[(separatorIndex + 1)..].Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Swallows only the cancellation, socket and disposal exceptions that shutdown produces; any
    /// other exception still reaches StopAsync.
    /// </summary>
    private static async Task AwaitStoppedAsync(Task? task)
    {
        if (task is null)
        {
            return;
        }

        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// NotificationType fills NT in notices and ST in search replies, and Usn is sent alongside it
    /// as USN.
    /// </summary>
    private sealed record AdvertisementTarget(string NotificationType, string Usn);
}
