using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using PririFen.Services.MediaServer;

namespace PririFen.Core.Tests;

/// <summary>
/// Runs only inside the namespaces of stubs/upnp-tv/netns.sh (SSDP multicast must not leave through eth0):
/// `ip netns exec pririfen-srv env PRIRIFEN_TV_NETNS=pririfen-tv dotnet test --filter Category=Netns`.
/// </summary>
public sealed class NetnsFactAttribute : FactAttribute
{
    public NetnsFactAttribute()
    {
        // The variable also names the namespace in which the Python peers are started.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PRIRIFEN_TV_NETNS")))
        {
            Skip = "Needs the network namespaces of stubs/upnp-tv/netns.sh (PRIRIFEN_TV_NETNS is not set).";
        }
    }
}

/// <summary>
/// One library shared by all tests of the class, so tests that create compatible copies delete
/// dlna-cache afterwards. Alpha is 10 s of H.264/AAC with a subtitle and a poster. Beta is
/// MPEG-4/MP2 in MKV and needs a compatible copy. Secret sits in Dokumenty, which the server does
/// not share.
/// </summary>
public sealed class DlnaLibraryFixture : IDisposable
{
    public const string Picture = "testsrc=size=160x120:rate=10:duration=1";
    public const string Sound = "sine=duration=1";

    public DlnaLibraryFixture()
    {
        // Ten seconds, so that a renderer can seek inside it.
        var alpha = Files.Ffmpeg("-f", "lavfi", "-i", Picture.Replace("duration=1", "duration=10"), "-f", "lavfi", "-i", "sine=duration=10",
            "-c:v", "libx264", "-c:a", "aac", "Filmy/alpha.mp4");
        Files.Ffmpeg("-f", "lavfi", "-i", Picture, "-f", "lavfi", "-i", Sound, "-c:v", "mpeg4", "-c:a", "mp2", "Filmy/beta.mkv");
        File.Copy(alpha, Files.Path("Filmy/gamma.mp4"));
        File.Copy(alpha, Files.Path("Serialy/pilot.mp4"));
        File.Copy(alpha, Files.Path("Dokumenty/secret.mp4"));
        // Same base name as alpha.mp4, so it is served as alpha's subtitle 0.
        Files.Text("Filmy/alpha.srt", "1\n00:00:00,000 --> 00:00:01,000\nAhoj\n");
        Files.Text("posters/alpha.jpg", "poster");

        var database = new DatabaseService(Files.Path("database.sqlite"));
        database.InitializeDatabase();
        Alpha = AddItem(database, "Alpha", "Filmy/alpha.mp4", "Filmy", "posters/alpha.jpg");
        Beta = AddItem(database, "Beta", "Filmy/beta.mkv", "Filmy");
        AddItem(database, "Gamma", "Filmy/gamma.mp4", "Filmy");
        AddItem(database, "Pilot", "Serialy/pilot.mp4", "Seriály");
        Secret = AddItem(database, "Tajné", "Dokumenty/secret.mp4", "Dokumenty");
    }

    public MediaTestFiles Files { get; } = new();
    public MediaItem Alpha { get; }
    public MediaItem Beta { get; }
    public MediaItem Secret { get; }

    public void Dispose() => Files.Dispose();

    /// <summary>Adds an item with the technical metadata the scanner reads from its file.</summary>
    private MediaItem AddItem(DatabaseService database, string title, string relativePath, string category, string poster = "")
    {
        var metadata = new VideoMetadataService("ffmpeg").ReadMetadata(Files.Path(relativePath))!;
        var item = new MediaItem
        {
            Title = title, RelativePath = relativePath, Category = category, PosterRelativePath = poster, VideoCodec = metadata.VideoCodec,
            AudioCodec = metadata.AudioCodec, ContainerFormat = metadata.ContainerFormat, DurationSeconds = metadata.DurationSeconds,
            VideoWidth = metadata.Width, VideoHeight = metadata.Height
        };
        database.AddMediaItem(item);
        return item;
    }
}

[Trait("Category", "Netns")]
public sealed class DlnaServerTests : IClassFixture<DlnaLibraryFixture>, IAsyncLifetime
{
    private const string LibraryId = "lib1";

    /// <summary>Python that joins the SSDP group on port 1900 as socket s, prints "ready" and then runs the lines that follow for each datagram.</summary>
    private const string SsdpGroupLoop = """
        import socket, struct
        s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind(("", 1900))
        s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, struct.pack("4s4s", socket.inet_aton("239.255.255.250"), socket.inet_aton("0.0.0.0")))
        print("ready", flush=True)
        while True:

        """;
    private readonly DlnaLibraryFixture _library;
    private readonly string _configPath;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly List<Process> _processes = [];
    private DlnaService _service = null!;

    public DlnaServerTests(DlnaLibraryFixture library)
    {
        _library = library;
        // xUnit makes a new instance per test while the fixture's files are shared, so each test
        // writes its own config file.
        _configPath = library.Files.Path(Guid.NewGuid().ToString("N") + ".json");
    }

    private string BaseUrl => $"http://{_service.Status.LocalAddress}:{_service.Status.Port}/";

    /// <summary>
    /// Starts a server for each test that shares only Filmy and Seriály from the fixture library.
    /// </summary>
    public async Task InitializeAsync()
    {
        var configService = new ConfigService(_configPath);
        var config = configService.Load();
        config.FfmpegPath = "ffmpeg";
        config.Libraries.Add(new MediaLibraryConfig { Id = LibraryId, Name = "Knihovna", RootPath = _library.Files.Root });
        config.Dlna.IsEnabled = true;
        config.Dlna.LibraryShares.Add(new DlnaLibraryShareConfig { LibraryId = LibraryId, IsEnabled = true, Categories = ["Filmy", "Seriály"] });
        configService.Save(config);
        _service = new DlnaService(configService);
        await _service.ApplyConfigurationAsync(applicationStartup: true);
        Assert.Equal(DlnaServerState.Running, _service.Status.State);
    }

    public async Task DisposeAsync()
    {
        await _service.DisposeAsync();
        foreach (var process in _processes)
        {
            process.Kill(true);
            process.Dispose();
        }

        _http.Dispose();
    }

    [NetnsFact]
    public async Task ServerAnswersSearchesWithItsLocationAndItsDescriptionsParse()
    {
        // Port 0 picks a free port. Responses come back to this socket.
        using var client = new UdpClient(new IPEndPoint(IPAddress.Parse(_service.Status.LocalAddress), 0));
        foreach (var target in new[] { "ssdp:all", "urn:schemas-upnp-org:device:MediaServer:1" })
        {
            var search = $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: {target}\r\n\r\n";
            await client.SendAsync(Encoding.ASCII.GetBytes(search), new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
        }

        var responses = new List<string>();
        // MX: 1 lets responders wait up to a second, so answers are collected for 1.5 s. The
        // cancellation ends the loop.
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        try
        {
            while (true)
            {
                responses.Add(Encoding.UTF8.GetString((await client.ReceiveAsync(window.Token)).Buffer));
            }
        }
        catch (OperationCanceledException)
        {
        }

        Assert.All(responses, response => Assert.Contains($"LOCATION: {BaseUrl}dlna/device.xml\r\n", response));
        // One MediaServer answer per search: the direct search and ssdp:all each produce one.
        Assert.Equal(2, responses.Count(response => response.Contains("ST: urn:schemas-upnp-org:device:MediaServer:1\r\n")));
        // ssdp:all also brings the root-device answer.
        Assert.Contains(responses, response => response.Contains("ST: upnp:rootdevice\r\n"));

        var device = XDocument.Parse(await _http.GetStringAsync(BaseUrl + "dlna/device.xml"));
        Assert.Equal("urn:schemas-upnp-org:device:MediaServer:1", Values(device, "deviceType").Single());
        var actions = new List<string>();
        foreach (var scpdUrl in Values(device, "SCPDURL"))
        {
            // SCPDURL may be relative, so it is resolved against the base URL.
            actions.AddRange(Values(XDocument.Parse(await _http.GetStringAsync(new Uri(new Uri(BaseUrl), scpdUrl))), "name"));
        }

        Assert.Contains("Browse", actions);
        Assert.Contains("GetProtocolInfo", actions);
    }

    [NetnsFact]
    public async Task BrowseListsSharedCategoriesAndPagesTheirItems()
    {
        // RequestedCount 0 asks for all children. Two containers come back, Filmy with 3 items and
        // Seriály with 1. Dokumenty is not shared.
        var (root, _, rootTotal) = await BrowseAsync("0", "BrowseDirectChildren", 0, 0);
        Assert.Equal(2, rootTotal);
        Assert.Equal(["Filmy:3", "Seriály:1"], root.Select(container => Value(container, "title") + ":" + container.Attribute("childCount")!.Value));

        var filmy = root.First().Attribute("id")!.Value;
        var (items, returned, total) = await BrowseAsync(filmy, "BrowseDirectChildren", 0, 0);
        Assert.Equal((3, 3), (returned, total));
        Assert.Equal(["Alpha", "Beta", "Gamma"], items.Select(item => Value(item, "title")));
        var alphaId = DlnaObjectId.CreateMediaId(LibraryId, _library.Alpha.Id);
        var alpha = items.First();
        var resources = alpha.Elements().Where(element => element.Name.LocalName == "res").ToList();
        Assert.Equal(alphaId, alpha.Attribute("id")!.Value);
        // Duration is given as H:MM:SS.mmm from the stored 10 s. Resolution comes from the stored
        // width and height.
        Assert.Equal((BaseUrl + "dlna/media/" + alphaId, "0:00:10.000", "160x120"),
            (resources[0].Value, resources[0].Attribute("duration")!.Value, resources[0].Attribute("resolution")!.Value));
        Assert.Equal(BaseUrl + "dlna/subtitle/" + alphaId + "/0.srt", resources.Single(res => res.Attribute("protocolInfo")!.Value.Contains("text/srt")).Value);
        Assert.Equal(BaseUrl + "dlna/artwork/" + alphaId, Value(alpha, "albumArtURI"));

        // Start 1 with count 1 returns only Beta, while TotalMatches still counts all 3.
        var (page, pageReturned, pageTotal) = await BrowseAsync(filmy, "BrowseDirectChildren", 1, 1);
        Assert.Equal(("Beta", 1, 3), (Value(page.Single(), "title"), pageReturned, pageTotal));

        var (metadata, _, metadataTotal) = await BrowseAsync(alphaId, "BrowseMetadata", 0, 0);
        Assert.Equal(("Alpha", 1), (Value(metadata.Single(), "title"), metadataTotal));
        // A valid id of an item in an unshared category yields nothing.
        var (secret, secretReturned, _) = await BrowseAsync(DlnaObjectId.CreateMediaId(LibraryId, _library.Secret.Id), "BrowseMetadata", 0, 0);
        Assert.Equal(0, secretReturned);
        Assert.Empty(secret);
    }

    [NetnsFact]
    public async Task MediaIsStreamedByRangeAndSubtitleBesideItIsServed()
    {
        var alphaId = DlnaObjectId.CreateMediaId(LibraryId, _library.Alpha.Id);
        var bytes = await File.ReadAllBytesAsync(_library.Files.Path("Filmy/alpha.mp4"));
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "dlna/media/" + alphaId);
        // The range is inclusive, so it is 100 bytes, compared with bytes[100..200], whose end is
        // exclusive.
        request.Headers.Range = new RangeHeaderValue(100, 199);
        using var response = await _http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal($"bytes 100-199/{bytes.Length}", response.Content.Headers.ContentRange!.ToString());
        Assert.Equal(bytes[100..200], await response.Content.ReadAsByteArrayAsync());

        using var badRequest = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "dlna/media/" + alphaId);
        // A range starting at the first byte past the end of the file cannot be satisfied.
        badRequest.Headers.Range = new RangeHeaderValue(bytes.Length, null);
        using var badResponse = await _http.SendAsync(badRequest);
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, badResponse.StatusCode);

        Assert.Contains("Ahoj", await _http.GetStringAsync(BaseUrl + "dlna/subtitle/" + alphaId + "/0.srt"));
    }

    [NetnsFact]
    public async Task MissingCompatibleCopiesArePreparedAsH264AacAndServed()
    {
        try
        {
            Assert.Equal(new DlnaCompatibilityAnalysis(true, 4, 3, 1, 0, 1), _service.AnalyzeCompatibility());
            var reports = new List<DlnaCompatibilityBatchProgress>();
            var result = await _service.PrepareMissingCompatibilityCopiesAsync(new ListProgress<DlnaCompatibilityBatchProgress>(reports));
            Assert.Equal((1, 1), (result.CandidateItems, result.PreparedItems));
            Assert.Empty(result.Failures);
            Assert.Equal(new DlnaCompatibilityBatchProgress(100, 1, 1, "Beta"), reports.Last());
            Assert.Equal(new DlnaCompatibilityAnalysis(true, 4, 3, 1, 1, 0), _service.AnalyzeCompatibility());

            var served = _library.Files.Path("served/beta.mp4");
            await File.WriteAllBytesAsync(served, await _http.GetByteArrayAsync(BaseUrl + "dlna/compatible/" + DlnaObjectId.CreateMediaId(LibraryId, _library.Beta.Id)));
            var metadata = new VideoMetadataService("ffmpeg").ReadMetadata(served)!;
            Assert.Equal(("h264", "aac"), (metadata.VideoCodec, metadata.AudioCodec));
        }
        finally
        {
            // The fixture is shared, and other tests expect no prepared copy to exist.
            Directory.Delete(_library.Files.Path("dlna-cache"), true);
        }
    }

    [NetnsFact]
    public async Task RendererIsDiscoveredAndPlaysPausesSeeksSetsVolumeAndStops()
    {
        // Two more devices answer the search: one never sends its description, the other sends an empty one. Both are skipped.
        const string brokenDevices = """
            import socket, threading, time
            from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
            class Handler(BaseHTTPRequestHandler):
                def do_GET(self):
                    if self.path == "/silent.xml":
                        time.sleep(8)
                    self.send_response(200)
                    self.send_header("Content-Length", "0")
                    self.end_headers()
            http = ThreadingHTTPServer(("", 0), Handler)
            threading.Thread(target=http.serve_forever, daemon=True).start()

            """ + SsdpGroupLoop + """
                data, sender = s.recvfrom(4096)
                probe = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
                probe.connect(sender)
                for name in ("silent", "empty"):
                    s.sendto(("HTTP/1.1 200 OK\r\nLOCATION: http://%s:%d/%s.xml\r\n\r\n" % (probe.getsockname()[0], http.server_port, name)).encode(), sender)
            """;
        // The silent device delays its description 8 s, longer than the 2 s discovery window. The
        // empty one returns Content-Length 0. Single() below holds only if both are left out.
        await StartInTvNamespaceAsync("-c", brokenDevices);
        var tv = await StartInTvNamespaceAsync(Path.Combine(FindRepositoryRoot(), "stubs", "upnp-tv", "tv.py"));
        var discovery = new UpnpRendererDiscoveryService(IPAddress.Parse(_service.Status.LocalAddress));
        var device = (await discovery.DiscoverAsync(TimeSpan.FromSeconds(2))).Single();
        Assert.Equal("Stand-in TV", device.FriendlyName);
        Assert.True(device.SupportsAvTransport && device.SupportsRenderingControl && device.SupportsConnectionManager);
        Assert.True(_service.TryGetPlaybackResource(LibraryId, _library.Alpha.Id, out var resource));
        using var controller = new UpnpRendererController();

        await controller.PlayAsync(device, resource!);
        // The TV reports the whole file as read from the server's media URL.
        Assert.Equal($"read {new FileInfo(_library.Files.Path("Filmy/alpha.mp4")).Length} bytes from {resource!.MediaUrl}",
            await ReadLineAsync(tv, line => line.StartsWith("read ")));
        // Lets playback pass the 1-second position asserted below.
        await Task.Delay(1200);
        var playing = await controller.GetPlaybackStateAsync(device);
        // The TV reads the duration from the stream it plays.
        Assert.Equal(("PLAYING", TimeSpan.FromSeconds(10)), (playing.TransportState, playing.Duration));
        Assert.True(playing.Position >= TimeSpan.FromSeconds(1));

        await controller.PauseAsync(device);
        await controller.SeekAsync(device, TimeSpan.FromSeconds(5));
        var paused = await controller.GetPlaybackStateAsync(device);
        Assert.Equal("PAUSED_PLAYBACK", paused.TransportState);
        Assert.InRange(paused.Position, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(7));
        // 30 s lies past the 10 s duration, and the renderer refuses with action error 711.
        Assert.Equal(711, (await Assert.ThrowsAsync<UpnpRendererActionException>(() => controller.SeekAsync(device, TimeSpan.FromSeconds(30)))).ErrorCode);

        await controller.ResumeAsync(device);
        Assert.Equal("PLAYING", (await controller.GetPlaybackStateAsync(device)).TransportState);
        await controller.SetVolumeAsync(device, 35);
        Assert.Equal(35, await controller.GetVolumeAsync(device));
        await controller.StopAsync(device);
        var stopped = await controller.GetPlaybackStateAsync(device);
        // Stopping resets the position to zero.
        Assert.Equal(("STOPPED", TimeSpan.Zero), (stopped.TransportState, stopped.Position));
    }

    [NetnsFact]
    public async Task ItemNeedingConversionIsCastFromItsCompatibleCopyPreparedWithProgress()
    {
        var tv = await StartInTvNamespaceAsync(Path.Combine(FindRepositoryRoot(), "stubs", "upnp-tv", "tv.py"));
        var discovery = new UpnpRendererDiscoveryService(IPAddress.Parse(_service.Status.LocalAddress));
        var device = (await discovery.DiscoverAsync(TimeSpan.FromSeconds(2))).Single(found => found.FriendlyName == "Stand-in TV");
        try
        {
            Assert.True(_service.TryGetPlaybackResource(LibraryId, _library.Beta.Id, out var resource));
            Assert.True(DlnaCompatibilityService.RequiresConversion(resource!));
            var reports = new List<DlnaCompatibilityProgress>();

            var preparation = await _service.PrepareCompatiblePlaybackAsync(resource!, new ListProgress<DlnaCompatibilityProgress>(reports));
            using var controller = new UpnpRendererController();
            // Plays the prepared resource, which the server serves from dlna/compatible/ with the
            // escaped object id.
            await controller.PlayAsync(device, preparation.Resource!);

            Assert.Equal((true, false, "video/mp4"), (preparation.IsSuccess, preparation.IsCached, preparation.Resource!.MimeType));
            Assert.Equal(100, reports.Last().Percent);
            var length = (await _http.GetByteArrayAsync(preparation.Resource.MediaUrl)).Length;
            Assert.Equal($"read {length} bytes from {BaseUrl}dlna/compatible/{Uri.EscapeDataString(resource!.ObjectId)}",
                await ReadLineAsync(tv, line => line.StartsWith("read ")));
            await controller.StopAsync(device);
        }
        finally
        {
            Directory.Delete(_library.Files.Path("dlna-cache"), true);
        }
    }

    [NetnsFact]
    public async Task ServerStoppedWhileACopyIsPreparedFailsThePreparation()
    {
        try
        {
            Assert.True(_service.TryGetPlaybackResource(LibraryId, _library.Beta.Id, out var resource));

            // The user stops the server as the conversion ends, before the copy's address is handed on.
            var preparation = await _service.PrepareCompatiblePlaybackAsync(resource!, new StopAtEndProgress(_service));

            // Fails even though the conversion itself completed.
            Assert.False(preparation.IsSuccess);
            Assert.Equal(DlnaServerState.Stopped, _service.Status.State);
        }
        finally
        {
            Directory.Delete(_library.Files.Path("dlna-cache"), true);
        }
    }

    [NetnsFact]
    public async Task ApplyingDisabledConfigStopsServerWithByebyeAndFreesPort()
    {
        // CRLF becomes "|" so that each datagram arrives as one line for ReadLineAsync.
        const string listener = SsdpGroupLoop + """
                print(s.recv(4096).decode().replace("\r\n", "|"), flush=True)
            """;
        var notifications = await StartInTvNamespaceAsync("-c", listener);
        var configService = new ConfigService(_configPath);
        var config = configService.Load();
        // Read before stopping, because the port is checked afterwards.
        var port = _service.Status.Port;
        config.Dlna.IsEnabled = false;
        configService.Save(config);

        await _service.ApplyConfigurationAsync();

        Assert.Equal(DlnaServerState.Stopped, _service.Status.State);
        Assert.Contains($"USN: uuid:{config.Dlna.DeviceUuid}::urn:schemas-upnp-org:device:MediaServer:1",
            await ReadLineAsync(notifications, line => line.Contains("NTS: ssdp:byebye|") && line.Contains("MediaServer:1")));
        // Start throws SocketException if the server still holds the port.
        var freed = new TcpListener(IPAddress.Any, port);
        freed.Start();
        freed.Stop();
    }

    /// <summary>
    /// Sends a ContentDirectory Browse over SOAP. Result holds DIDL-Lite as escaped text, so it is
    /// parsed again. Returns its child objects with NumberReturned and TotalMatches.
    /// </summary>
    private async Task<(List<XElement> Objects, int Returned, int Total)> BrowseAsync(string objectId, string flag, int start, int count)
    {
        var body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
            "<u:Browse xmlns:u=\"urn:schemas-upnp-org:service:ContentDirectory:1\">" +
            $"<ObjectID>{objectId}</ObjectID><BrowseFlag>{flag}</BrowseFlag><Filter>*</Filter>" +
            $"<StartingIndex>{start}</StartingIndex><RequestedCount>{count}</RequestedCount><SortCriteria></SortCriteria></u:Browse></s:Body></s:Envelope>";
        using var content = new StringContent(body, Encoding.UTF8, "text/xml");
        content.Headers.Add("SOAPACTION", "\"urn:schemas-upnp-org:service:ContentDirectory:1#Browse\"");
        using var response = await _http.PostAsync(BaseUrl + "dlna/control/content-directory", content);
        var envelope = XDocument.Parse(await response.Content.ReadAsStringAsync());
        var didl = XElement.Parse(Values(envelope, "Result").Single());
        return (didl.Elements().ToList(), int.Parse(Values(envelope, "NumberReturned").Single()), int.Parse(Values(envelope, "TotalMatches").Single()));
    }

    /// <summary>
    /// Runs python3 in the TV namespace and returns after its first output line, so the peer is
    /// ready. Every process is recorded so that DisposeAsync kills it.
    /// </summary>
    private async Task<Process> StartInTvNamespaceAsync(params string[] pythonArguments)
    {
        var process = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", Environment.GetEnvironmentVariable("PRIRIFEN_TV_NETNS")!, "python3", .. pythonArguments])
        {
            RedirectStandardOutput = true
        })!;
        _processes.Add(process);
        await ReadLineAsync(process, _ => true);
        return process;
    }

    /// <summary>
    /// Returns the first matching line. Gives up after 10 s in total through the cancellation, and
    /// throws if the output ends first.
    /// </summary>
    private static async Task<string> ReadLineAsync(Process process, Func<string, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var line = await process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new InvalidOperationException("The process ended.");
            if (match(line))
            {
                return line;
            }
        }
    }

    /// <summary>
    /// Walks up from the test output folder to the first folder that contains stubs.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }

    /// <summary>
    /// Matches local names only, so the SOAP, DIDL-Lite and UPnP namespaces need not be spelled
    /// out.
    /// </summary>
    private static IEnumerable<string> Values(XContainer container, string localName) =>
        container.Descendants().Where(element => element.Name.LocalName == localName).Select(element => element.Value);

    /// <summary>
    /// Throws if there is no such element.
    /// </summary>
    private static string Value(XElement element, string localName) => Values(element, localName).First();

    /// <summary>
    /// Records reports inline and in order, unlike Progress&lt;T&gt;, which posts them through the
    /// captured context.
    /// </summary>
    private sealed class ListProgress<T>(List<T> values) : IProgress<T>
    {
        public void Report(T value) => values.Add(value);
    }

    /// <summary>
    /// Stops the server synchronously inside the 100 percent report, before the preparation
    /// continues.
    /// </summary>
    private sealed class StopAtEndProgress(DlnaService service) : IProgress<DlnaCompatibilityProgress>
    {
        public void Report(DlnaCompatibilityProgress value)
        {
            if (value.Percent >= 100)
            {
                service.StopAsync().GetAwaiter().GetResult();
            }
        }
    }
}
