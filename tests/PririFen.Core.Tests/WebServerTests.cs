/*
 * Starts the real web server from a configuration saved to disk, over a temporary library whose
 * database StartAsync fills from the items queued by AddItem and AddEpisode, so items must be
 * added before StartAsync. Each test then drives the HTTP API through HttpClient instances whose
 * default handler keeps cookies, and only that cookie store carries a signed-in session between
 * calls. The helpers at the end wrap sign-in, catalog, detail and progress calls, and build the
 * object ids the routes take.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Models.WebServer;
using PririFen.Services;
using PririFen.Services.MediaServer;
using PririFen.Services.WebServer;

namespace PririFen.Core.Tests;

/// <summary>
/// The web server as the program starts it from a saved configuration, tried over HTTP on 127.0.0.1.
/// The account database lives under LocalApplicationData, pointed at the test's directory through XDG_DATA_HOME.
/// </summary>
public sealed class WebServerTests : IAsyncLifetime
{
    /// <summary>
    /// Every account the tests create gets this password, and SignedInClientAsync signs in with it.
    /// </summary>
    private const string Password = "heslo-na-web";
    /// <summary>
    /// Ties together the configured library, its web share, the user permissions and every object
    /// id built by ObjectId.
    /// </summary>
    private const string LibraryId = "lib1";
    private readonly MediaTestFiles _files = new();
    /// <summary>
    /// Read when the instance is built, so DisposeAsync can restore the process-wide variable that
    /// InitializeAsync replaces.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Items waiting for StartAsync to write them into the database; until then their fields can
    /// still be changed.
    /// </summary>
    private readonly List<MediaItem> _items = [];
    private WebServerService? _server;
    /// <summary>
    /// Set by StartAsync; CreateClient builds its base address from it, so a client made before
    /// StartAsync would point at port 0.
    /// </summary>
    private int _port;

    public Task InitializeAsync()
    {
        // Runs before each test, so accounts made in one test never reach another.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(_files.Path("data")).FullName);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Null when a test never got as far as StartAsync.
        if (_server is not null)
        {
            // The server is stopped before the temporary directory is deleted, since its database
            // and account files live there.
            await _server.DisposeAsync();
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        _files.Dispose();
    }

    [Fact]
    public async Task SignInRefusesWrongPasswordUnknownAndDisabledUsersAndSignOutEndsTheSession()
    {
        await StartAsync();
        var repository = new WebUserRepository();
        var user = CreateUser("jana");
        var client = CreateClient();

        var page = await client.GetStringAsync("/");
        // The title is HTML-encoded in the page, so it is decoded before matching.
        Assert.Contains("<title>Domácí kino</title>", WebUtility.HtmlDecode(page));
        // The page embeds its UI texts as a JSON object inside a script; the regex pulls that
        // object out so one translated string can be checked.
        Assert.Equal("Přihlásit se", (string)JsonNode.Parse(Regex.Match(page, "const texts = (.*);</script>").Groups[1].Value)!["Web.SignIn"]!);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "jana", "spatne-heslo"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "nikdo", Password));
        // "JANA" signs in to the account created as "jana", so usernames are compared without
        // regard to case.
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(client, "JANA", Password));
        Assert.Equal("Jana Nováková", (await client.GetFromJsonAsync<JsonNode>("api/session"))!["displayName"]!.GetValue<string>());

        await client.PostAsync("api/logout", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, await SignInAsync(client, "jana", Password));
        user.IsEnabled = false;
        repository.UpdateUser(user);
        // The client still holds its session, yet the next request fails, so the account's state
        // is checked again on later requests and not only at sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(client, "jana", Password));

        user.IsEnabled = true;
        repository.UpdateUser(user);
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(client, "jana", Password));
        repository.DeleteUser(user.Id);
        // Deleting the account likewise ends a live session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session")).StatusCode);
    }

    [Fact]
    public async Task SessionEndsAfterTheConfiguredTimeout()
    {
        // A timeout of 0 minutes still lets sign-in succeed, but the session expires at once,
        // which the short delay makes sure of.
        await StartAsync(config => config.WebServer.SessionTimeoutMinutes = 0);
        CreateUser("jana");
        var client = CreateClient();

        Assert.Equal(HttpStatusCode.OK, await SignInAsync(client, "jana", Password));
        await Task.Delay(50);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/session")).StatusCode);
    }

    [Fact]
    public async Task PortInUseReportsTheErrorWithTheAddress()
    {
        // Port 0 lets the system pick a free port, which this listener then holds on all addresses
        // so the server cannot bind it.
        using var blocker = new TcpListener(IPAddress.Any, 0);
        blocker.Start();
        var port = ((IPEndPoint)blocker.LocalEndpoint).Port;

        // The configure callback runs after StartAsync has set its own free port, so this occupied
        // port is the one that gets saved.
        var status = await StartAsync(config => config.WebServer.HttpPort = port);

        // Start-up does not throw; the failure shows in the returned status, which keeps the port
        // it tried.
        Assert.Equal((WebServerState.Error, port), (status.State, status.Port));
        Assert.False(string.IsNullOrEmpty(status.LocalAddress));
        Assert.Contains($":{port}", status.Message);
    }

    [Fact]
    public async Task CatalogListsSharedItemsWithFiltersSortingPagingArtworkAndGroupedSeries()
    {
        // Twelve plain films dated 2001 to 2012, enough to fill one page of 12.
        for (var index = 1; index <= 12; index++)
        {
            AddItem($"Film {index:00}", "Filmy", year: 2000 + index);
        }
        var pelisky = AddItem("Pelíšky", "Filmy", year: 1999, genre: "Komedie", quality: "1080p", dubbing: "CZ");
        pelisky.PosterRelativePath = "posters/pelisky.jpg";
        pelisky.Actors = "Bohuslav Čáp, Jiří Kodet, Emília Vášáryová";
        // Three photo slots separated by "|", the middle one empty for the actor without a photo.
        pelisky.ActorPhotoRelativePaths = "people/cap.jpg||people/vasaryova.jpg";
        foreach (var image in new[] { "posters/pelisky.jpg", "people/cap.jpg", "people/vasaryova.jpg" })
        {
            File.WriteAllBytes(_files.Path("library/" + image), [0xFF, 0xD8, 0xFF, 0xD9]);
        }
        var vesnicko = AddItem("Vesničko má středisková", "Filmy", year: 1985, genre: "Komedie, Drama", quality: "720p", subtitles: "CZ");
        var pilot = AddEpisode("Hospoda", 1, 1);
        AddEpisode("Hospoda", 1, 2);
        AddEpisode("Hospoda", 2, 1);
        // Dokumenty is not among the shared categories, so this item never appears in the catalog.
        AddItem("Dokument", "Dokumenty");
        await StartAsync();
        CreateUser("admin", WebUserRole.Administrator);
        var client = await SignedInClientAsync("admin");

        var all = await BrowseAsync(client, new { pageSize = 12 });
        Assert.Equal("Filmy,Seriály", string.Join(",", all["navigation"]![0]!["categories"]!.AsArray().Select(node => (string)node!)));
        // The 12 films plus Pelíšky and Vesničko make 14, and the three Hospoda episodes group
        // into one series card, giving 15 items; at 12 per page that makes 2 pages, the second
        // holding 3.
        Assert.Equal((15, 2, 12), ((int)all["totalItems"]!, (int)all["totalPages"]!, all["items"]!.AsArray().Count));
        Assert.Equal(3, (await BrowseAsync(client, new { pageSize = 12, pageNumber = 2 }))["items"]!.AsArray().Count);
        // Film 12, dated 2012, has the latest year of all the items.
        Assert.Equal("Film 12", Titles(await BrowseAsync(client, new { sortBy = "year", sortDirection = "desc" }))[0]);
        Assert.Equal(["Pelíšky"], Titles(await BrowseAsync(client, new { searchText = "pelí" })));
        // "Drama" matches the genre text "Komedie, Drama", so one entry of a comma-separated list
        // is enough.
        Assert.Equal(["Vesničko má středisková"], Titles(await BrowseAsync(client, new { genre = "Drama" })));
        Assert.Equal(["Pelíšky"], Titles(await BrowseAsync(client, new { year = 1999 })));
        Assert.Equal(["Vesničko má středisková"], Titles(await BrowseAsync(client, new { quality = "720p" })));
        // "yes" picks the item whose Dubbing text is not empty; the subtitles filter below works
        // the same way.
        Assert.Equal(["Pelíšky"], Titles(await BrowseAsync(client, new { dubbing = "yes" })));
        Assert.Equal(["Vesničko má středisková"], Titles(await BrowseAsync(client, new { subtitles = "yes" })));
        Assert.Equal(["Hospoda"], Titles(await BrowseAsync(client, new { category = "Seriály" })));

        await client.PostAsync($"api/state/{ObjectId(pelisky)}?action=AddFavorite", null);
        await client.PostAsync($"api/state/{ObjectId(vesnicko)}?action=MarkWatched", null);
        Assert.Equal(["Pelíšky"], Titles(await BrowseAsync(client, new { favoriteOnly = true })));
        Assert.Equal(["Vesničko má středisková"], Titles(await BrowseAsync(client, new { watchState = "watched" })));
        // Only Vesničko is watched, so 14 of the 15 items stay unwatched.
        Assert.Equal(14, (int)(await BrowseAsync(client, new { watchState = "unwatched" }))["totalItems"]!);

        var card = (await BrowseAsync(client, new { searchText = "pelí" }))["items"]![0]!;
        Assert.True((bool)card["hasArtwork"]!);
        // The artwork id is taken from the card and escaped before it goes into the route.
        var artwork = await client.GetAsync($"api/artwork/{Uri.EscapeDataString((string)card["artworkObjectId"]!)}");
        Assert.Equal(("image/jpeg", 4), (artwork.Content.Headers.ContentType!.MediaType, (await artwork.Content.ReadAsByteArrayAsync()).Length));
        // The actor without a photo keeps his slot, so each photo stays under its own actor.
        Assert.Equal(["0:Bohuslav Čáp", "2:Emília Vášáryová"], (await DetailAsync(client, pelisky))["actorPhotos"]!.AsArray().Select(actor => $"{actor!["index"]}:{actor["name"]}"));

        var series = (await BrowseAsync(client, new { category = "Seriály" }))["items"]![0]!;
        // The series card counts 2 seasons and 3 episodes from the three Hospoda items.
        Assert.Equal((true, 2, 3), ((bool)series["isSeries"]!, (int)series["seasonCount"]!, (int)series["episodeCount"]!));
        // series=true with the pilot's id returns the whole series, its episodes grouped by season
        // number.
        var detail = (await client.GetFromJsonAsync<JsonNode>($"api/detail/{ObjectId(pilot)}?series=true"))!;
        Assert.Equal(["1:S01E01,S01E02", "2:S02E01"], detail["seasons"]!.AsArray().Select(season =>
            $"{season!["seasonNumber"]}:{string.Join(",", season["episodes"]!.AsArray().Select(episode => (string)episode!["code"]!))}"));
    }

    [Fact]
    public async Task PlaybackStreamsWithRangeListsTracksServesSubtitlesAndPreparesACompatibleCopy()
    {
        // A sidecar subtitle file next to Klip.mp4, written with CRLF line ends.
        var subtitles = _files.Text("library/Filmy/Klip.cs.srt", "1\r\n00:00:00,000 --> 00:00:01,000\r\nAhoj\r\n");
        _files.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-f", "lavfi", "-i", "sine=duration=2",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "library/Filmy/Klip.mp4");
        // A Matroska file with the same kind of video and audio plus an embedded SRT stream, its
        // audio and subtitle both tagged cze.
        _files.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-i", subtitles,
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-c:s", "srt",
            "-metadata:s:a:0", "language=cze", "-metadata:s:s:0", "language=cze", "library/Filmy/Film.mkv");
        var clip = AddItem("Klip", "Filmy", relativePath: "Filmy/Klip.mp4", videoCodec: "h264", audioCodec: "aac");
        var film = AddItem("Film", "Filmy", relativePath: "Filmy/Film.mkv", videoCodec: "h264", audioCodec: "aac", subtitleLanguages: "cze");
        await StartAsync();
        CreateUser("admin", WebUserRole.Administrator);
        var client = await SignedInClientAsync("admin");

        // Asking for bytes 0 to 99 must yield a 206 answer with exactly 100 bytes.
        var ranged = new HttpRequestMessage(HttpMethod.Get, $"api/stream/{ObjectId(clip)}") { Headers = { Range = new(0, 99) } };
        var partial = await client.SendAsync(ranged);
        Assert.Equal((HttpStatusCode.PartialContent, "video/mp4", 100), (partial.StatusCode, partial.Content.Headers.ContentType!.MediaType, (await partial.Content.ReadAsByteArrayAsync()).Length));
        var download = await client.GetAsync($"api/download/{ObjectId(film)}");
        // Download sends the whole file under its own name, even though this Matroska file cannot
        // be streamed directly.
        Assert.Equal(("Film.mkv", new FileInfo(_files.Path("library/Filmy/Film.mkv")).Length), (download.Content.Headers.ContentDisposition!.FileName, (await download.Content.ReadAsByteArrayAsync()).LongLength));

        var audio = (await client.GetFromJsonAsync<JsonNode>($"api/audio/{ObjectId(film)}"))!.AsArray();
        var video = (await client.GetFromJsonAsync<JsonNode>($"api/video/{ObjectId(film)}"))!.AsArray();
        // The stored "cze" tag is reported as "cs", and audio index 1 is the stream's position in
        // the file, after the video at 0.
        Assert.Equal((1, "cs"), ((int)audio.Single()!["index"]!, (string)audio.Single()!["language"]!));
        Assert.Equal((0, 160, 90), ((int)video.Single()!["index"]!, (int)video.Single()!["width"]!, (int)video.Single()!["height"]!));

        var external = (await client.GetFromJsonAsync<JsonNode>($"api/subtitles/{ObjectId(clip)}"))!.AsArray().Single()!;
        // External subtitles are numbered among themselves from 0, and the language reported is
        // "cs", the same code as in the sidecar's name.
        Assert.Equal(("external", 0, "cs"), ((string)external["source"]!, (int)external["index"]!, (string)external["language"]!));
        // The SRT is served as WebVTT: a header is added, the comma in the times becomes a dot,
        // and CRLF becomes LF.
        Assert.Equal("WEBVTT\n\n1\n00:00:00.000 --> 00:00:01.000\nAhoj\n", await client.GetStringAsync($"api/subtitle/{ObjectId(clip)}/external/0"));
        var embedded = (await client.GetFromJsonAsync<JsonNode>($"api/subtitles/{ObjectId(film)}"))!.AsArray().Single()!;
        // Embedded subtitles keep their stream index in the file: 2, after the video and the
        // audio.
        Assert.Equal(("embedded", 2), ((string)embedded["source"]!, (int)embedded["index"]!));
        var embeddedText = await client.GetStringAsync($"api/subtitle/{ObjectId(film)}/embedded/2");
        Assert.StartsWith("WEBVTT", embeddedText);
        Assert.Contains("\nAhoj", embeddedText);

        // The Matroska file is not streamed directly; it first needs a prepared copy.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/stream/{ObjectId(film)}")).StatusCode);
        Assert.Equal("NeedsPreparation", (string)(await client.GetFromJsonAsync<JsonNode>($"api/source/{ObjectId(film)}"))!["state"]!);
        // The POST starts preparation; the loop polls every 100 ms for up to 300 rounds, about 30
        // seconds, while the state stays Preparing.
        var status = (await (await client.PostAsync($"api/source/{ObjectId(film)}", null)).Content.ReadFromJsonAsync<JsonNode>())!;
        for (var attempt = 0; (string)status["state"]! == "Preparing" && attempt < 300; attempt++)
        {
            await Task.Delay(100);
            status = (await client.GetFromJsonAsync<JsonNode>($"api/source/{ObjectId(film)}"))!;
        }
        Assert.Equal(("Ready", 100d), ((string)status["state"]!, (double)status["percent"]!));
        var compatible = await client.GetAsync($"api/stream/{ObjectId(film)}");
        Assert.Equal((HttpStatusCode.OK, "video/mp4"), (compatible.StatusCode, compatible.Content.Headers.ContentType!.MediaType));

        // A file written after its copy was made (embedded metadata, say) keeps playing from that copy.
        File.SetLastWriteTimeUtc(_files.Path("library/Filmy/Film.mkv"), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"api/stream/{ObjectId(film)}")).StatusCode);
    }

    [Fact]
    public async Task ProgressFavoritesWatchStatesAndNextEpisodeFollowTheUser()
    {
        var movie = AddItem("Dlouhý film", "Filmy", relativePath: "Filmy/Dlouhy.mp4");
        var first = AddEpisode("Hospoda", 1, 1);
        var second = AddEpisode("Hospoda", 1, 2);
        var third = AddEpisode("Hospoda", 2, 1);
        // With an 80 percent threshold and the 100-second duration every item gets, a position of
        // 80 seconds or more counts as watched.
        await StartAsync(config => config.WatchedThresholdPercent = 80);
        CreateUser("jana", WebUserRole.Administrator);
        var client = await SignedInClientAsync("jana");

        // 30 of 100 seconds is 30 percent, below 80, so the film is not watched.
        Assert.Equal("{\"positionSeconds\":30,\"isWatched\":false}", await SaveProgressAsync(client, movie, 30));
        Assert.Equal(30, (int)(await DetailAsync(client, movie))["playbackPositionSeconds"]!);
        // 85 of 100 seconds is 85 percent, so saving the progress itself marks the film watched.
        Assert.Equal("{\"positionSeconds\":85,\"isWatched\":true}", await SaveProgressAsync(client, movie, 85));

        await client.PostAsync($"api/state/{ObjectId(movie)}?action=ResetProgress", null);
        await client.PostAsync($"api/state/{ObjectId(movie)}?action=AddFavorite", null);
        var detail = await DetailAsync(client, movie);
        // ResetProgress cleared both the watched flag and the position, and the favorite added
        // after it stays.
        Assert.Equal((false, 0, true), ((bool)detail["isWatched"]!, (int)detail["playbackPositionSeconds"]!, (bool)detail["isFavorite"]!));
        await client.PostAsync($"api/state/{ObjectId(movie)}?action=MarkWatched", null);
        // MarkWatched puts the position at 100, the item's full duration.
        Assert.Equal((true, 100), ((bool)(await DetailAsync(client, movie))["isWatched"]!, (int)(await DetailAsync(client, movie))["playbackPositionSeconds"]!));

        // With series=true, an action on one episode applies to the whole series, so all 3
        // episodes count as watched.
        await client.PostAsync($"api/state/{ObjectId(second)}?series=true&action=MarkWatched", null);
        await client.PostAsync($"api/state/{ObjectId(second)}?series=true&action=AddFavorite", null);
        var series = await DetailAsync(client, first, true);
        Assert.Equal((true, 3, true), ((bool)series["isWatched"]!, (int)series["watchedEpisodeCount"]!, (bool)series["isFavorite"]!));
        await client.PostAsync($"api/state/{ObjectId(third)}?series=true&action=ResetProgress", null);
        await client.PostAsync($"api/state/{ObjectId(first)}?action=MarkWatched", null);
        // ResetProgress with series=true cleared every episode, and MarkWatched without it marks
        // only the first, leaving a count of 1.
        Assert.Equal(1, (int)(await DetailAsync(client, first, true))["watchedEpisodeCount"]!);

        var next = (await client.GetFromJsonAsync<JsonNode>($"api/next/{ObjectId(second)}"))!;
        // The episode after S01E02 is the first one of season 2, so the next-episode lookup
        // crosses seasons.
        Assert.Equal((ObjectId(third), "S02E01"), ((string)next["objectId"]!, (string)next["code"]!));
        // The last episode has no successor, which is answered with 204 rather than an error.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"api/next/{ObjectId(third)}")).StatusCode);
    }

    [Fact]
    public async Task UserWithoutPermissionForACategoryGetsNoItemOfIt()
    {
        var movie = AddItem("Pelíšky", "Filmy", relativePath: "Filmy/Pelisky.mp4");
        var episode = AddEpisode("Hospoda", 1, 1);
        AddItem("Dokument", "Dokumenty", relativePath: "Dokumenty/Dokument.mp4");
        await StartAsync();
        var user = CreateUser("petr");
        // Petr may see Filmy and Dokumenty, but the share offers only Filmy and Seriály, so Filmy
        // is the one category both permitted and shared.
        new WebUserRepository().ReplacePermissions(user.Id,
            [new WebUserPermission(user.Id, LibraryId, "Filmy"), new WebUserPermission(user.Id, LibraryId, "Dokumenty")]);
        var client = await SignedInClientAsync("petr");

        var page = await BrowseAsync(client, new { });
        Assert.Equal(["Pelíšky"], Titles(page));
        Assert.Equal("Filmy", (string)page["navigation"]![0]!["categories"]!.AsArray().Single()!);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"api/stream/{ObjectId(movie)}")).StatusCode);
        foreach (var path in new[] { "detail", "stream", "download", "source" })
        {
            // Items he cannot reach answer 404 on every route, as if they did not exist.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/{path}/{ObjectId(episode)}")).StatusCode);
        }
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"api/progress/{ObjectId(episode)}", new { positionSeconds = 10 })).StatusCode);
    }

    /// <summary>
    /// Creates an item and its file under the library folder; the file gets 1000 zero bytes only
    /// when nothing is there yet, so media written earlier by ffmpeg are kept.
    /// </summary>
    private MediaItem AddItem(string title, string category, string relativePath = "", int? year = null, string genre = "",
        string quality = "", string dubbing = "", string subtitles = "", string videoCodec = "", string audioCodec = "", string subtitleLanguages = "")
    {
        // DurationSeconds is 100, the same duration SaveProgressAsync sends, so positions in
        // seconds equal percentages.
        var item = new MediaItem
        {
            Title = title, Category = category, RelativePath = relativePath == "" ? $"{category}/{title}.mkv" : relativePath, Year = year,
            Genre = genre, VideoQuality = quality, Dubbing = dubbing, Subtitles = subtitles, VideoCodec = videoCodec, AudioCodec = audioCodec,
            SubtitleLanguages = subtitleLanguages, DurationSeconds = 100
        };
        var path = _files.Path("library/" + item.RelativePath);
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, new byte[1000]);
        }
        _items.Add(item);
        return item;
    }

    private MediaItem AddEpisode(string series, int season, int episode)
    {
        // The file goes under a Serialy folder, while the category is Seriály, the name that
        // shares and permissions use.
        var item = AddItem($"{series} {season}x{episode}", "Seriály", relativePath: $"Serialy/{series} S{season:00}E{episode:00}.mkv");
        // The series fields are set after AddItem, which still works because the item is stored
        // only when StartAsync runs.
        item.MediaType = "Series";
        item.SeriesTitle = series;
        item.SeasonNumber = season;
        item.EpisodeNumber = episode;
        return item;
    }

    private async Task<WebServerStatus> StartAsync(Action<AppConfig>? configure = null)
    {
        // Each start uses a fresh database filled from the queued items.
        var database = new DatabaseService(_files.Path("library/database.sqlite"));
        database.InitializeDatabase();
        _items.ForEach(database.AddMediaItem);

        var configService = new ConfigService(_files.Path("config.json"));
        var config = configService.Load();
        // Listening briefly on port 0 gets a free loopback port, and the listener is closed before
        // the server binds that port.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        config.FfmpegPath = "ffmpeg";
        config.Libraries.Add(new MediaLibraryConfig { Id = LibraryId, Name = "Knihovna", RootPath = _files.Path("library") });
        config.WebServer.IsEnabled = true;
        config.WebServer.FriendlyName = "Domácí kino";
        config.WebServer.HttpPort = _port;
        config.WebServer.LibraryShares.Add(new WebLibraryShareConfig { LibraryId = LibraryId, IsEnabled = true, Categories = ["Filmy", "Seriály"] });
        // Runs after the defaults, so a test can override any of them, the port included.
        configure?.Invoke(config);
        // Saved before the server is created from the same ConfigService.
        configService.Save(config);

        _server = new WebServerService(configService);
        await _server.ApplyConfigurationAsync(applicationStartup: true);
        // The status is returned for the caller to check; the port test relies on it to see the
        // failed start.
        return _server.Status;
    }

    private static WebUser CreateUser(string username, WebUserRole role = WebUserRole.User)
    {
        // Only "jana" gets a display name, the one the first test expects from api/session.
        return new WebAccountService(new WebUserRepository()).CreateUser(username, username == "jana" ? "Jana Nováková" : "", Password, role);
    }

    /// <summary>
    /// The trailing slash keeps relative paths such as "api/login" under the root when they are
    /// resolved against the base address.
    /// </summary>
    private HttpClient CreateClient() => new() { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };

    private async Task<HttpClient> SignedInClientAsync(string username)
    {
        var client = CreateClient();
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(client, username, Password));
        return client;
    }

    /// <summary>
    /// Returns only the status code; the session itself stays in the client's cookies.
    /// </summary>
    private static async Task<HttpStatusCode> SignInAsync(HttpClient client, string username, string password)
    {
        return (await client.PostAsJsonAsync("api/login", new { username, password })).StatusCode;
    }

    private static async Task<JsonNode> BrowseAsync(HttpClient client, object request)
    {
        return (await (await client.PostAsJsonAsync("api/catalog", request)).Content.ReadFromJsonAsync<JsonNode>())!;
    }

    private static async Task<JsonNode> DetailAsync(HttpClient client, MediaItem item, bool series = false)
    {
        // The bool goes into the query formatted as "True" or "False".
        return (await client.GetFromJsonAsync<JsonNode>($"api/detail/{ObjectId(item)}?series={series}"))!;
    }

    private static async Task<string> SaveProgressAsync(HttpClient client, MediaItem item, int position)
    {
        // Always sends a 100-second duration, the same one AddItem stores.
        return await (await client.PostAsJsonAsync($"api/progress/{ObjectId(item)}", new { positionSeconds = position, durationSeconds = 100 })).Content.ReadAsStringAsync();
    }

    private static List<string> Titles(JsonNode page) => page["items"]!.AsArray().Select(card => (string)card!["title"]!).ToList();

    /// <summary>
    /// The routes take the same object id that the media server builds from the library id and the
    /// item id.
    /// </summary>
    private static string ObjectId(MediaItem item) => DlnaObjectId.CreateMediaId(LibraryId, item.Id);
}
