/*
 * Runs a minimal DLNA/UPnP media server directly on a TCP listener. StartAsync binds every
 * interface and starts a background accept loop, which hands each connection to its own handler
 * without awaiting it. Each connection carries one request: the handler reads it, routes it by
 * path to a description document, a SOAP control action or a file stream, and writes one response
 * marked Connection: close. Catalog data comes from the catalog service, and re-encoded files come
 * from the optional compatibility service. The listener, the linked cancellation source and the
 * loop task are the state shared by StartAsync and StopAsync.
 */
#nullable enable
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace PririFen.Services.MediaServer;

/// <summary>
/// Small HTTP server for DLNA description, ContentDirectory, and byte-ranged media streaming.
/// </summary>
public sealed class MediaHttpServer : IAsyncDisposable
{
    /// <summary>
    /// Limits both the header block read by ReadRequestAsync and any single line read by
    /// ReadAsciiLineAsync to 65,536 bytes.
    /// </summary>
    private const int MaximumHeaderBytes = 64 * 1024;
    private readonly IMediaCatalogService _catalogService;
    private readonly string _friendlyName;
    private readonly string _deviceUuid;
    private readonly int _port;
    /// <summary>
    /// Used only in URLs handed to clients through BaseUrl, because the listener binds
    /// IPAddress.Any rather than this address.
    /// </summary>
    private readonly string _advertisedAddress;
    private readonly Action<string>? _log;
    /// <summary>
    /// May be null, and then every /dlna/compatible/ request is answered with 404.
    /// </summary>
    private readonly DlnaCompatibilityService? _compatibilityService;
    /// <summary>
    /// A non-null listener marks the server as running; StartAsync sets all three fields and
    /// StopAsync clears them.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cancellation;
    private Task? _acceptLoop;

    public MediaHttpServer(
        IMediaCatalogService catalogService,
        string friendlyName,
        string deviceUuid,
        string advertisedAddress,
        int port,
        Action<string>? log = null,
        DlnaCompatibilityService? compatibilityService = null)
    {
        _catalogService = catalogService;
        _friendlyName = friendlyName;
        _deviceUuid = deviceUuid;
        _advertisedAddress = advertisedAddress;
        _port = port;
        _log = log;
        _compatibilityService = compatibilityService;
    }

    public string BaseUrl => $"http://{_advertisedAddress}:{_port}/";

    /// <summary>
    /// Completes synchronously. The linked source lets either the caller's token or StopAsync
    /// cancel the loop. A second call while running returns at once, so its token is ignored.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_listener is not null)
        {
            return Task.CompletedTask;
        }

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        // Not awaited, so the loop runs in the background; its task is kept so that StopAsync can
        // wait for it.
        _acceptLoop = AcceptLoopAsync(_cancellation.Token);
        _log?.Invoke($"HTTP server listening on port {_port}.");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_listener is null)
        {
            return;
        }

        // Cancels before stopping the listener, so the SocketException from the pending accept
        // meets the cancellation filter in AcceptLoopAsync and ends the loop quietly.
        _cancellation?.Cancel();
        _listener.Stop();
        // Waits for the loop before the fields are cleared. Both exception types are expected
        // during shutdown. Per-connection handlers already running are not waited for.
        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException)
            {
            }
        }

        _listener = null;
        _acceptLoop = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    /// <summary>
    /// Calling this more than once does nothing further, because StopAsync returns early once
    /// _listener is null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // Each accepted client is started and the loop returns to accepting at once, so
        // connections are served concurrently.
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Fire-and-forget is acceptable here because HandleClientSafelyAsync catches every
            // exception, so the discarded task cannot fault unobserved.
            _ = HandleClientSafelyAsync(client, cancellationToken);
        }
    }

    /// <summary>
    /// Owns the client and disposes it when the handler finishes, which closes the connection as
    /// the Connection: close header promises. Malformed requests throw inside the handler and are
    /// only logged, so the client gets no response.
    /// </summary>
    private async Task HandleClientSafelyAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                // Sends small writes such as header blocks immediately instead of holding them for
                // coalescing.
                client.NoDelay = true;
                await HandleClientAsync(client, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log?.Invoke("HTTP client error: " + ex.Message);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        await using NetworkStream stream = client.GetStream();
        // Null means the peer closed the connection before finishing its headers, so nothing is
        // written.
        HttpRequest? request = await ReadRequestAsync(stream, cancellationToken).ConfigureAwait(false);
        if (request is null)
        {
            return;
        }

        // Drops the query string, so "/dlna/media/abc?x=1" is routed as "/dlna/media/abc".
        string requestPath = request.Path.Split('?', 2)[0];
        // Routes are tried in order and the first match wins. The three description documents
        // answer any method, and a HEAD request gets headers only.
        if (requestPath.Equals("/dlna/device.xml", StringComparison.OrdinalIgnoreCase))
        {
            await WriteTextResponseAsync(
                stream,
                200,
                "OK",
                "text/xml; charset=utf-8",
                DlnaXmlBuilder.CreateDeviceDescription(_friendlyName, _deviceUuid, BaseUrl),
                request.IsHead,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (requestPath.Equals("/dlna/content-directory.xml", StringComparison.OrdinalIgnoreCase))
        {
            await WriteTextResponseAsync(
                stream,
                200,
                "OK",
                "text/xml; charset=utf-8",
                DlnaXmlBuilder.CreateContentDirectoryScpd(),
                request.IsHead,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (requestPath.Equals("/dlna/connection-manager.xml", StringComparison.OrdinalIgnoreCase))
        {
            await WriteTextResponseAsync(
                stream,
                200,
                "OK",
                "text/xml; charset=utf-8",
                DlnaXmlBuilder.CreateConnectionManagerScpd(),
                request.IsHead,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // The control endpoints match only POST; any other method reaches the final 404.
        if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
            && requestPath.Equals("/dlna/control/content-directory", StringComparison.OrdinalIgnoreCase))
        {
            await HandleContentDirectoryAsync(stream, request, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
            && requestPath.Equals("/dlna/control/connection-manager", StringComparison.OrdinalIgnoreCase))
        {
            await HandleConnectionManagerAsync(stream, request, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (TryGetObjectId(requestPath, "/dlna/media/", out string? mediaObjectId))
        {
            // The out value is non-null whenever TryGetObjectId returns true, which is why the
            // null-forgiving operator is used.
            await HandleMediaAsync(stream, request, mediaObjectId!, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (TryGetObjectId(requestPath, "/dlna/compatible/", out string? compatibleObjectId))
        {
            await HandleCompatibleMediaAsync(stream, request, compatibleObjectId!, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (TryGetObjectId(requestPath, "/dlna/artwork/", out string? artObjectId))
        {
            await HandleArtworkAsync(stream, request, artObjectId!, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Matches paths shaped like /dlna/subtitle/{id}/{index}.srt.
        if (TryGetSubtitleRequest(requestPath, out string? subtitleObjectId, out int subtitleIndex))
        {
            await HandleSubtitleAsync(stream, request, subtitleObjectId!, subtitleIndex, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Reached by every unmatched path, and also by a control path sent with a method other
        // than POST.
        await WriteTextResponseAsync(
            stream,
            404,
            "Not Found",
            "text/plain; charset=utf-8",
            "Not found",
            request.IsHead,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatches on the SOAP action name. A Browse request whose body is not valid XML makes
    /// XDocument.Parse throw, and the outer handler logs that error. Missing elements fall back to
    /// the root ID, BrowseDirectChildren and zero paging values.
    /// </summary>
    private async Task HandleContentDirectoryAsync(
        NetworkStream stream,
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        string action = GetSoapAction(request);
        if (action.Equals("Browse", StringComparison.OrdinalIgnoreCase))
        {
            XDocument document = XDocument.Parse(request.Body);
            string objectId = GetElementValue(document, "ObjectID", "0");
            string browseFlag = GetElementValue(document, "BrowseFlag", "BrowseDirectChildren");
            int startingIndex = ParseNonNegativeInt(GetElementValue(document, "StartingIndex", "0"));
            int requestedCount = ParseNonNegativeInt(GetElementValue(document, "RequestedCount", "0"));
            // Any flag other than BrowseMetadata, including unknown ones, is treated as a
            // direct-children browse.
            MediaCatalogPage page = Browse(objectId, startingIndex, requestedCount, metadataOnly: browseFlag.Equals("BrowseMetadata", StringComparison.OrdinalIgnoreCase));
            string xml = DlnaXmlBuilder.CreateBrowseResponse(
                objectId,
                _catalogService.CurrentSnapshot,
                page,
                BaseUrl,
                metadataOnly: browseFlag.Equals("BrowseMetadata", StringComparison.OrdinalIgnoreCase),
                startingIndex,
                requestedCount);
            // The log line uses the counts from this page, not from the XML that was built.
            _log?.Invoke($"Browse request: {objectId}, returned {page.NumberReturned} of {page.TotalMatches}.");
            await WriteTextResponseAsync(stream, 200, "OK", "text/xml; charset=utf-8", xml, headOnly: false, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (action.Equals("GetSearchCapabilities", StringComparison.OrdinalIgnoreCase))
        {
            // An empty SearchCaps value advertises no search support.
            await WriteSoapResponseAsync(
                stream,
                DlnaXmlBuilder.CreateSimpleSoapResponse(action, ("SearchCaps", "")),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (action.Equals("GetSortCapabilities", StringComparison.OrdinalIgnoreCase))
        {
            await WriteSoapResponseAsync(
                stream,
                DlnaXmlBuilder.CreateSimpleSoapResponse(action, ("SortCaps", "dc:title,dc:date")),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (action.Equals("GetSystemUpdateID", StringComparison.OrdinalIgnoreCase))
        {
            // The system update ID is the catalog snapshot Version, formatted with the invariant
            // culture.
            await WriteSoapResponseAsync(
                stream,
                DlnaXmlBuilder.CreateSimpleSoapResponse(action, ("Id", _catalogService.CurrentSnapshot.Version.ToString(CultureInfo.InvariantCulture))),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // An unknown or missing action gets a plain-text 500 instead of a SOAP fault.
        await WriteTextResponseAsync(stream, 500, "Internal Server Error", "text/plain", "Unsupported action", headOnly: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleConnectionManagerAsync(
        NetworkStream stream,
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        string action = GetSoapAction(request);
        if (action.Equals("GetProtocolInfo", StringComparison.OrdinalIgnoreCase))
        {
            // Builds one entry per MIME type and joins them with commas, for example
            // "http-get:*:video/mp4:*,http-get:*:video/webm:*".
            string source = string.Join(
                ',',
                MediaMimeTypesForProtocolInfo.Select(mime => $"http-get:*:{mime}:*"));
            await WriteSoapResponseAsync(
                stream,
                DlnaXmlBuilder.CreateSimpleSoapResponse(action, ("Source", source), ("Sink", "")),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (action.Equals("GetCurrentConnectionIDs", StringComparison.OrdinalIgnoreCase))
        {
            // Reports exactly one connection, with ID "0".
            await WriteSoapResponseAsync(
                stream,
                DlnaXmlBuilder.CreateSimpleSoapResponse(action, ("ConnectionIDs", "0")),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await WriteTextResponseAsync(stream, 500, "Internal Server Error", "text/plain", "Unsupported action", headOnly: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps an object ID to a catalog page. The root ID "0" and any unrecognised ID yield an empty
    /// page that carries the current snapshot version.
    /// </summary>
    private MediaCatalogPage Browse(string objectId, int startingIndex, int requestedCount, bool metadataOnly)
    {
        if (objectId == "0")
        {
            return new MediaCatalogPage
            {
                Items = Array.Empty<MediaCatalogItem>(),
                TotalMatches = 0,
                UpdateId = _catalogService.CurrentSnapshot.Version,
            };
        }

        if (DlnaContainerId.TryParseCategoryId(objectId, out string? category))
        {
            // For a metadata browse the paging values are forced to zero, so the client's
            // StartingIndex and RequestedCount are ignored.
            return _catalogService.Browse(new MediaCatalogQuery
            {
                Categories = [category],
                StartingIndex = metadataOnly ? 0 : startingIndex,
                RequestedCount = metadataOnly ? 0 : requestedCount,
            });
        }

        // An item ID answers only BrowseMetadata, with a one-item page; a direct-children browse
        // of an item falls through to the empty page.
        if (metadataOnly && _catalogService.TryGetItem(objectId, out MediaCatalogItem? item) && item is not null)
        {
            return new MediaCatalogPage
            {
                Items = [item],
                TotalMatches = 1,
                UpdateId = _catalogService.CurrentSnapshot.Version,
            };
        }

        return new MediaCatalogPage
        {
            Items = Array.Empty<MediaCatalogItem>(),
            TotalMatches = 0,
            UpdateId = _catalogService.CurrentSnapshot.Version,
        };
    }

    /// <summary>
    /// Accepts GET or HEAD only. The item must exist and report IsMediaAvailable. The MIME type
    /// comes from the media path, and the request is logged only after streaming finishes without
    /// throwing.
    /// </summary>
    private async Task HandleMediaAsync(NetworkStream stream, HttpRequest request, string objectId, CancellationToken cancellationToken)
    {
        if (!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && !request.IsHead)
        {
            await WriteTextResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "Method not allowed", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!_catalogService.TryGetItem(objectId, out MediaCatalogItem? item) || item is null || !item.IsMediaAvailable)
        {
            await WriteTextResponseAsync(stream, 404, "Not Found", "text/plain", "Media not found", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        await StreamFileAsync(stream, request, item.MediaPath, MediaMimeTypes.GetVideoMimeType(item.MediaPath), cancellationToken).ConfigureAwait(false);
        _log?.Invoke($"Media requested: {objectId}.");
    }

    private async Task HandleArtworkAsync(NetworkStream stream, HttpRequest request, string objectId, CancellationToken cancellationToken)
    {
        if (!_catalogService.TryGetItem(objectId, out MediaCatalogItem? item) || item is null)
        {
            await WriteTextResponseAsync(stream, 404, "Not Found", "text/plain", "Artwork not found", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Prefers the poster and falls back to the thumbnail; if neither file exists the request
        // gets 404.
        string artworkPath = File.Exists(item.PosterPath) ? item.PosterPath : item.ThumbnailPath;
        if (!File.Exists(artworkPath))
        {
            await WriteTextResponseAsync(stream, 404, "Not Found", "text/plain", "Artwork not found", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        await StreamFileAsync(stream, request, artworkPath, MediaMimeTypes.GetImageMimeType(artworkPath), cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleCompatibleMediaAsync(
        NetworkStream stream,
        HttpRequest request,
        string objectId,
        CancellationToken cancellationToken)
    {
        if (!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && !request.IsHead)
        {
            await WriteTextResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "Method not allowed", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The null check on the service comes first, so the remaining checks run only when a
        // compatibility service exists. The item must resolve and have a prepared file.
        if (_compatibilityService is null
            || !_catalogService.TryGetItem(objectId, out MediaCatalogItem? item)
            || item is null
            || !_compatibilityService.TryGetPreparedPath(item, out string preparedPath))
        {
            await WriteTextResponseAsync(stream, 404, "Not Found", "text/plain", "Compatible media not found", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The prepared file is always served as video/mp4, whatever its extension.
        await StreamFileAsync(stream, request, preparedPath, "video/mp4", cancellationToken).ConfigureAwait(false);
        _log?.Invoke($"Compatible media requested: {objectId}.");
    }

    private async Task HandleSubtitleAsync(
        NetworkStream stream,
        HttpRequest request,
        string objectId,
        int subtitleIndex,
        CancellationToken cancellationToken)
    {
        if (!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && !request.IsHead)
        {
            await WriteTextResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "Method not allowed", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The index is checked against SubtitlePaths.Count before the list is indexed, so an
        // out-of-range track gives 404 instead of an exception.
        if (!_catalogService.TryGetItem(objectId, out MediaCatalogItem? item) || item is null
            || subtitleIndex < 0 || subtitleIndex >= item.SubtitlePaths.Count || !File.Exists(item.SubtitlePaths[subtitleIndex]))
        {
            await WriteTextResponseAsync(stream, 404, "Not Found", "text/plain", "Subtitle not found", request.IsHead, cancellationToken).ConfigureAwait(false);
            return;
        }

        await StreamFileAsync(stream, request, item.SubtitlePaths[subtitleIndex], "text/srt", cancellationToken).ConfigureAwait(false);
        _log?.Invoke($"Subtitle requested: {objectId}, track {subtitleIndex}.");
    }

    /// <summary>
    /// Sends a file, or one byte range of it, with DLNA streaming headers. If HttpByteRange yields
    /// Start 100 and End 199 for a 1000-byte file, the reply is 206 with Content-Range "bytes
    /// 100-199/1000". A request without a Range header gets 200 and the whole file.
    /// </summary>
    private static async Task StreamFileAsync(
        NetworkStream output,
        HttpRequest request,
        string path,
        string contentType,
        CancellationToken cancellationToken)
    {
        // FileShare.ReadWrite lets the file be opened while another writer holds it. If the file
        // vanished after the callers' existence checks, the open throws and the outer handler logs
        // it.
        await using FileStream file = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        bool hasRange = request.Headers.TryGetValue("Range", out string? rangeHeader);
        HttpByteRange range = default;
        if (hasRange && !HttpByteRange.TryParse(rangeHeader!, file.Length, out range))
        {
            await WriteHeadersAsync(
                output,
                416,
                "Range Not Satisfiable",
                new Dictionary<string, string>
                {
                    ["Content-Range"] = $"bytes */{file.Length}",
                    ["Content-Length"] = "0",
                },
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!hasRange)
        {
            range = new HttpByteRange(0, file.Length - 1);
        }

        int statusCode = hasRange ? 206 : 200;
        string statusText = hasRange ? "Partial Content" : "OK";
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Content-Type"] = contentType,
            ["Content-Length"] = range.Length.ToString(CultureInfo.InvariantCulture),
            ["Accept-Ranges"] = "bytes",
            ["transferMode.dlna.org"] = "Streaming",
            ["contentFeatures.dlna.org"] = "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000",
        };
        if (hasRange)
        {
            headers["Content-Range"] = $"bytes {range.Start}-{range.End}/{file.Length}";
        }

        await WriteHeadersAsync(output, statusCode, statusText, headers, cancellationToken).ConfigureAwait(false);
        // HEAD gets the same headers, including the full Content-Length, but no body.
        if (request.IsHead)
        {
            return;
        }

        // Copies from range.Start in chunks of at most 128 KiB until range.Length bytes have been
        // sent.
        file.Position = range.Start;
        long remaining = range.Length;
        byte[] buffer = new byte[128 * 1024];
        while (remaining > 0)
        {
            int chunkSize = (int)Math.Min(buffer.Length, remaining);
            int read = await file.ReadAsync(buffer.AsMemory(0, chunkSize), cancellationToken).ConfigureAwait(false);
            // A read of zero means the file ended before the range did; the loop stops, and the
            // connection then closes.
            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            remaining -= read;
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the blank line ending the headers is consumed,
    /// which leaves the body on the stream for the body readers.
    /// </summary>
    private static async Task<HttpRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        List<byte> headerBytes = new();
        int matched = 0;
        byte[] delimiter = [(byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n'];
        while (headerBytes.Count < MaximumHeaderBytes)
        {
            byte[] single = new byte[1];
            int read = await stream.ReadAsync(single, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            headerBytes.Add(single[0]);
            // Tracks how much of CR LF CR LF has been matched. After "\r\n\r" the next "\n" makes
            // 4. Any unexpected byte resets to 0, unless that byte is "\r", which restarts the
            // match at 1.
            matched = single[0] == delimiter[matched] ? matched + 1 : single[0] == delimiter[0] ? 1 : 0;
            if (matched == delimiter.Length)
            {
                break;
            }
        }

        // The loop can end without a full match only by reaching the 64 KiB limit.
        if (matched != delimiter.Length)
        {
            throw new InvalidDataException("HTTP request headers are too large.");
        }

        // The trailing CR LF CR LF leaves empty entries at the end of the split; the header loop
        // skips them because they have no colon.
        string[] lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split("\r\n");
        // Splits into method, target and version, at most three parts; fewer than two parts
        // throws, and the outer handler logs it.
        string[] requestLine = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (requestLine.Length < 2)
        {
            throw new InvalidDataException("Invalid HTTP request line.");
        }

        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            // Lines with no colon, or with a colon at the very start, are ignored. A repeated
            // header name keeps its last value.
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        // Sends the interim 100 Continue before reading the body, so a client waiting for it goes
        // on to send the body.
        if (headers.TryGetValue("Expect", out string? expectation) && expectation.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        byte[] bodyBytes;
        // Chunked transfer encoding takes priority over any Content-Length header.
        if (headers.TryGetValue("Transfer-Encoding", out string? transferEncoding) && transferEncoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            bodyBytes = await ReadChunkedBodyAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A missing or unparseable Content-Length means no body. Values are clamped to 0
            // through 1 MiB, so a declared length of 2 MiB reads only the first 1 MiB.
            int contentLength = headers.TryGetValue("Content-Length", out string? lengthText) && int.TryParse(lengthText, out int parsedLength)
                ? Math.Clamp(parsedLength, 0, 1024 * 1024)
                : 0;
            bodyBytes = await ReadExactBytesAsync(stream, contentLength, cancellationToken).ConfigureAwait(false);
        }

        // The body is decoded as UTF-8 for the SOAP parsers.
        return new HttpRequest(
            requestLine[0],
            requestLine[1],
            headers,
            Encoding.UTF8.GetString(bodyBytes));
    }

    /// <summary>
    /// Each chunk is a hex size line, the data and an empty line. A size of zero ends the body,
    /// after any trailer lines up to a blank line have been skipped. The combined size is capped at
    /// 1 MiB.
    /// </summary>
    private static async Task<byte[]> ReadChunkedBodyAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        using MemoryStream body = new();
        while (true)
        {
            string line = await ReadAsciiLineAsync(stream, cancellationToken).ConfigureAwait(false);
            int extensionSeparator = line.IndexOf(';');
            // Drops chunk extensions, so "1A;name=x" parses as hex 1A, which is 26 bytes.
            string lengthText = extensionSeparator >= 0 ? line[..extensionSeparator] : line;
            // Hex parsing into int can give a negative number, for example "FFFFFFFF" becomes -1,
            // so the sign check is needed as well as TryParse.
            if (!int.TryParse(lengthText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int chunkLength) || chunkLength < 0)
            {
                throw new InvalidDataException("Invalid chunked HTTP request body.");
            }

            if (chunkLength == 0)
            {
                while (!string.IsNullOrEmpty(await ReadAsciiLineAsync(stream, cancellationToken).ConfigureAwait(false)))
                {
                }
                return body.ToArray();
            }

            // body.Length is a long, so this sum cannot overflow int.
            if (body.Length + chunkLength > 1024 * 1024)
            {
                throw new InvalidDataException("HTTP request body is too large.");
            }

            byte[] bytes = await ReadExactBytesAsync(stream, chunkLength, cancellationToken).ConfigureAwait(false);
            await body.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // Each chunk's data must be followed by an empty line; anything else there is
            // rejected.
            string terminator = await ReadAsciiLineAsync(stream, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(terminator))
            {
                throw new InvalidDataException("Invalid chunk terminator.");
            }
        }
    }

    /// <summary>
    /// Loops because ReadAsync can return fewer bytes than asked for. A length of 0 returns an
    /// empty array without reading, and an early end of stream throws.
    /// </summary>
    private static async Task<byte[]> ReadExactBytesAsync(NetworkStream stream, int length, CancellationToken cancellationToken)
    {
        byte[] bytes = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("The HTTP request body ended unexpectedly.");
            }

            offset += read;
        }

        return bytes;
    }

    /// <summary>
    /// A line ends at LF, and a CR just before it is removed, so both CRLF and bare LF endings are
    /// accepted. It throws at end of stream or after 64 KiB without an LF.
    /// </summary>
    private static async Task<string> ReadAsciiLineAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        List<byte> bytes = new();
        while (bytes.Count < MaximumHeaderBytes)
        {
            byte[] single = new byte[1];
            int read = await stream.ReadAsync(single, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("The HTTP request ended unexpectedly.");
            }

            if (single[0] == 10)
            {
                if (bytes.Count > 0 && bytes[^1] == 13)
                {
                    bytes.RemoveAt(bytes.Count - 1);
                }

                return Encoding.ASCII.GetString(bytes.ToArray());
            }

            bytes.Add(single[0]);
        }

        throw new InvalidDataException("HTTP line is too large.");
    }

    /// <summary>
    /// SOAP replies are always status 200 with an XML body.
    /// </summary>
    private static async Task WriteSoapResponseAsync(NetworkStream stream, string xml, CancellationToken cancellationToken)
    {
        await WriteTextResponseAsync(stream, 200, "OK", "text/xml; charset=utf-8", xml, headOnly: false, cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteTextResponseAsync(
        NetworkStream stream,
        int statusCode,
        string statusText,
        string contentType,
        string value,
        bool headOnly,
        CancellationToken cancellationToken)
    {
        // Content-Length counts UTF-8 bytes, not characters; "é" adds 2 bytes.
        byte[] body = Encoding.UTF8.GetBytes(value);
        await WriteHeadersAsync(
            stream,
            statusCode,
            statusText,
            new Dictionary<string, string>
            {
                ["Content-Type"] = contentType,
                ["Content-Length"] = body.Length.ToString(CultureInfo.InvariantCulture),
            },
            cancellationToken).ConfigureAwait(false);
        // With headOnly set, the headers still carry the full body length but the body is not
        // written.
        if (!headOnly)
        {
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the status line, the fixed Server and Connection: close headers, then the given
    /// headers in dictionary enumeration order, and finally the blank line. ASCII encoding turns
    /// any non-ASCII character in a header into '?'.
    /// </summary>
    private static async Task WriteHeadersAsync(
        NetworkStream stream,
        int statusCode,
        string statusText,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        StringBuilder builder = new();
        builder.Append("HTTP/1.1 ")
            .Append(statusCode)
            .Append(' ')
            .Append(statusText)
            .Append("\r\n")
            .Append("Server: Windows/10 UPnP/1.0 EVRIVO/1.0\r\n")
            .Append("Connection: close\r\n");
        foreach (KeyValuePair<string, string> header in headers)
        {
            builder.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }

        builder.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(builder.ToString()), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the text after the last '#' in the SOAPACTION header, so "\"urn:x#Browse\"" gives
    /// "Browse". Without that header it falls back to the local name of the first element directly
    /// under a Body element. An empty body or malformed XML gives "", which the callers answer with
    /// 500.
    /// </summary>
    private static string GetSoapAction(HttpRequest request)
    {
        if (request.Headers.TryGetValue("SOAPACTION", out string? actionHeader))
        {
            actionHeader = actionHeader.Trim().Trim('"');
            int separator = actionHeader.LastIndexOf('#');
            return separator >= 0 ? actionHeader[(separator + 1)..] : actionHeader;
        }

        if (string.IsNullOrWhiteSpace(request.Body))
        {
            return "";
        }

        try
        {
            XDocument document = XDocument.Parse(request.Body);
            return document.Descendants()
                .FirstOrDefault(element => element.Parent?.Name.LocalName.Equals("Body", StringComparison.OrdinalIgnoreCase) == true)
                ?.Name.LocalName ?? "";
        }
        catch (System.Xml.XmlException)
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the concatenated text of the first element, in document order, whose local name
    /// matches without regard to namespace or case. An element that is present but empty gives "",
    /// not the fallback.
    /// </summary>
    private static string GetElementValue(XDocument document, string localName, string fallback)
    {
        return document.Descendants()
            .FirstOrDefault(element => element.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
            ?.Value ?? fallback;
    }

    /// <summary>
    /// "10" gives 10, while "-5" and "abc" both give 0.
    /// </summary>
    private static int ParseNonNegativeInt(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Math.Max(parsed, 0)
            : 0;
    }

    /// <summary>
    /// Decodes everything after the prefix, so "/dlna/media/a%20b" gives "a b". A blank ID, or one
    /// containing '/' after decoding (as from "%2F"), is rejected. objectId is "" whenever the
    /// result is false.
    /// </summary>
    private static bool TryGetObjectId(string path, string prefix, out string? objectId)
    {
        objectId = "";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        objectId = Uri.UnescapeDataString(path[prefix.Length..]);
        return !string.IsNullOrWhiteSpace(objectId) && !objectId.Contains('/');
    }

    /// <summary>
    /// "/dlna/subtitle/abc/2.srt" gives ID "abc" and index 2. Empty segments are dropped, so a
    /// doubled slash still yields two parts. NumberStyles.None rejects signs and whitespace, so
    /// "-1.srt" and " 1.srt" fail.
    /// </summary>
    private static bool TryGetSubtitleRequest(string path, out string? objectId, out int subtitleIndex)
    {
        objectId = "";
        subtitleIndex = -1;
        if (!path.StartsWith("/dlna/subtitle/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string[] parts = path["/dlna/subtitle/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !parts[1].EndsWith(".srt", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        objectId = Uri.UnescapeDataString(parts[0]);
        // Removes the four characters of ".srt", which the check above guarantees are present.
        string indexText = parts[1][..^4];
        return !string.IsNullOrWhiteSpace(objectId) && !objectId.Contains('/')
            && int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out subtitleIndex) && subtitleIndex >= 0;
    }

    /// <summary>
    /// Advertised, in this order, as the Source list of GetProtocolInfo.
    /// </summary>
    private static readonly string[] MediaMimeTypesForProtocolInfo =
    [
        "video/x-matroska",
        "video/mp4",
        "video/x-msvideo",
        "video/mpeg",
        "video/mp2t",
        "video/quicktime",
        "video/webm",
        "video/x-ms-wmv",
        "text/srt",
    ];

    /// <summary>
    /// Path keeps the raw request target, including any query string, and Headers uses
    /// case-insensitive keys.
    /// </summary>
    private sealed record HttpRequest(
        string Method,
        string Path,
        IReadOnlyDictionary<string, string> Headers,
        string Body)
    {
        /// <summary>
        /// Every handler checks this flag to decide whether to leave out the response body.
        /// </summary>
        public bool IsHead => Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
    }
}
