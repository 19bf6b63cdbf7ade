/*
 * Hosts the web UI on Kestrel. StartAsync builds a slim WebApplication with cookie authentication,
 * maps the page, its script and its style, maps the /api routes, and starts listening; StopAsync
 * stops and disposes it. Every /api route except login and logout needs a signed-in cookie, and
 * passes the caller's ClaimsPrincipal to WebCatalogService, which resolves ids to files, tracks,
 * images or playback state. Status moves through Starting, Running and Stopping, then back to
 * Stopped. Stopping a host that was never started does nothing.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PririFen.Config;
using PririFen.Models.WebServer;
using PririFen.Services.MediaServer;

namespace PririFen.Services.WebServer;

/// <summary>
/// Kestrel host of the browser UI and of its JSON API over WebCatalogService for the signed-in user.
/// </summary>
public sealed class EvrivoWebHost : IAsyncDisposable
{
    private readonly AppConfig _config;
    private readonly WebAccountService _accountService;
    private readonly WebUserRepository _repository;
    private readonly IReadOnlyDictionary<string, string> _translations;
    private readonly WebCatalogService _catalog;
    /// <summary>
    /// Null until StartAsync builds the app, and null again after StopAsync; StopAsync checks it to
    /// see whether there is anything to stop.
    /// </summary>
    private WebApplication? _app;

    public EvrivoWebHost(
        AppConfig config,
        WebAccountService accountService,
        WebUserRepository repository,
        IReadOnlyDictionary<string, string> translations)
    {
        _config = config;
        _accountService = accountService;
        _repository = repository;
        _translations = translations;
        // The catalog is built from the same config and repository that the cookie checks below
        // read users from.
        _catalog = new WebCatalogService(config, repository);
    }

    /// <summary>
    /// Replaced as a whole record at each step; other code can read it, but only this class sets
    /// it.
    /// </summary>
    public WebServerStatus Status { get; private set; } = WebServerStatus.Stopped;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var port = _config.WebServer.HttpPort;
        // The chosen IPv4 address, or loopback when none is found, goes only into Status. Kestrel
        // itself listens on every interface at the port (ListenAnyIP).
        var localAddress = NetworkAddressSelector.SelectLocalIpv4Address(_config.WebServer.NetworkInterfaceId)
            ?? IPAddress.Loopback;
        Status = new WebServerStatus(WebServerState.Starting, localAddress.ToString(), port, "");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(port));
        // API JSON reads and writes enums as their names rather than numbers, in responses and in
        // bodies such as WebMediaStateAction.
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.AddAuthorization();
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
        {
            // The cookie's lifetime comes from SessionTimeoutMinutes.
            options.ExpireTimeSpan = TimeSpan.FromMinutes(_config.WebServer.SessionTimeoutMinutes);
            // An unauthenticated /api call gets a bare 401 instead of the cookie handler's usual
            // redirect to a login page.
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
            // Runs on each request that carries a cookie. The user id in the cookie is looked up
            // again in the repository, so a deleted or disabled user is rejected even with a valid
            // cookie. An enabled user gets a principal rebuilt with the current display name and
            // role.
            options.Events.OnValidatePrincipal = context =>
            {
                var userId = context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier);
                var user = _repository.GetUsers().FirstOrDefault(value => value.Id == userId);
                if (user is null || !user.IsEnabled)
                {
                    context.RejectPrincipal();
                }
                else
                {
                    context.ReplacePrincipal(CreatePrincipal(user));
                }
                return Task.CompletedTask;
            };
        });

        _app = builder.Build();
        // Authentication has to run before authorization, so the authorization step sees the
        // cookie's user; both are added before the endpoints are mapped.
        _app.UseAuthentication();
        _app.UseAuthorization();
        MapEndpoints(_app);
        await _app.StartAsync(cancellationToken).ConfigureAwait(false);
        // Set only after Kestrel has started.
        Status = Status with { State = WebServerState.Running };
    }

    public async Task StopAsync()
    {
        if (_app is null)
        {
            return;
        }

        Status = Status with { State = WebServerState.Stopping };
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        // Clearing the field makes a second StopAsync, or a DisposeAsync after StopAsync, return
        // early.
        _app = null;
        Status = WebServerStatus.Stopped;
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private void MapEndpoints(WebApplication app)
    {
        // The page is read from embedded resources on each request. {{Title}} gets the
        // HTML-encoded friendly name, and {{Texts}} gets the translation table serialized as a
        // JSON object.
        app.MapGet("/", () => Results.Content(LoadAsset("index.html")
            .Replace("{{Title}}", WebUtility.HtmlEncode(_config.WebServer.FriendlyName))
            .Replace("{{Texts}}", JsonSerializer.Serialize(_translations)), "text/html; charset=utf-8"));
        app.MapGet("/app.js", () => Results.Content(LoadAsset("app.js"), "text/javascript; charset=utf-8"));
        app.MapGet("/app.css", () => Results.Content(LoadAsset("app.css"), "text/css; charset=utf-8"));

        // Login and logout sit outside the authorized group, so they work without a cookie. Wrong
        // credentials, or a success with no user, give 401; on success the cookie is issued and
        // only the display name is returned.
        app.MapPost("/api/login", async (WebLoginRequest request, HttpContext context) =>
        {
            var result = _accountService.Authenticate(request.Username, request.Password);
            if (!result.Succeeded || result.User is null)
            {
                return Results.Unauthorized();
            }
            await context.SignInAsync(CreatePrincipal(result.User)).ConfigureAwait(false);
            return Results.Ok(new { result.User.DisplayName });
        });
        app.MapPost("/api/logout", async (HttpContext context) =>
        {
            await context.SignOutAsync().ConfigureAwait(false);
            return Results.Ok();
        });

        // Every route in this group needs an authenticated user; without one the cookie handler
        // answers 401, as set above.
        var api = app.MapGroup("/api").RequireAuthorization();
        // Identity.Name comes from the Name claim that CreatePrincipal sets.
        api.MapGet("/session", (ClaimsPrincipal user) => Results.Ok(new { DisplayName = user.Identity?.Name ?? "" }));
        api.MapPost("/catalog", (ClaimsPrincipal user, WebCatalogRequest request, CancellationToken token) =>
            _catalog.BrowseAsync(user, request, token));
        // The optional series flag counts only when it is given as true; a missing or false flag
        // both become false. An unknown item gives 404.
        api.MapGet("/detail/{id}", async (ClaimsPrincipal user, string id, bool? series, CancellationToken token) =>
            await _catalog.GetDetailAsync(user, id, series == true, token).ConfigureAwait(false) is { } detail
                ? Results.Ok(detail)
                : Results.NotFound());
        // When there is no next episode the answer is 204, not 404.
        api.MapGet("/next/{id}", async (ClaimsPrincipal user, string id, CancellationToken token) =>
            await _catalog.GetNextEpisodeAsync(user, id, token).ConfigureAwait(false) is { } next
                ? Results.Ok(next)
                : Results.NoContent());
        api.MapGet("/artwork/{id}", async (ClaimsPrincipal user, string id, CancellationToken token) =>
            ImageResult(await _catalog.GetArtworkPathAsync(user, id, token).ConfigureAwait(false)));
        // A missing index query value means index 0.
        api.MapGet("/asset/{id}/{kind}", async (ClaimsPrincipal user, string id, string kind, int? index, CancellationToken token) =>
            ImageResult(await _catalog.GetAssetPathAsync(user, id, kind, index ?? 0, token).ConfigureAwait(false)));
        // Range processing answers Range headers with partial content, which lets the player seek.
        // The MIME type is taken from the path through MediaMimeTypes. Optional audio and video
        // query values pick tracks.
        api.MapGet("/stream/{id}", async (ClaimsPrincipal user, string id, int? audio, int? video, CancellationToken token) =>
            await _catalog.GetMediaPathAsync(user, id, token, audio, video).ConfigureAwait(false) is { } path
                ? Results.File(path, MediaMimeTypes.GetVideoMimeType(path), enableRangeProcessing: true)
                : Results.NotFound());
        // Because a file name is given, the response names the download and uses a generic binary
        // type, unlike /stream.
        api.MapGet("/download/{id}", async (ClaimsPrincipal user, string id, CancellationToken token) =>
            await _catalog.GetOriginalMediaPathAsync(user, id, token).ConfigureAwait(false) is { } path
                ? Results.File(path, "application/octet-stream", Path.GetFileName(path), enableRangeProcessing: true)
                : Results.NotFound());
        api.MapGet("/audio/{id}", (ClaimsPrincipal user, string id, CancellationToken token) =>
            _catalog.GetAudioTracksAsync(user, id, token));
        api.MapGet("/video/{id}", (ClaimsPrincipal user, string id, CancellationToken token) =>
            _catalog.GetVideoTracksAsync(user, id, token));
        api.MapGet("/chapters/{id}", (ClaimsPrincipal user, string id, CancellationToken token) =>
            _catalog.GetChaptersAsync(user, id, token));
        api.MapGet("/subtitles/{id}", (ClaimsPrincipal user, string id, CancellationToken token) =>
            _catalog.GetSubtitleTracksAsync(user, id, token));
        // The index segment must be an integer, or the route does not match. A .srt file is read
        // whole and converted to WebVTT in memory; any other file is sent unchanged but labeled as
        // WebVTT.
        api.MapGet("/subtitle/{id}/{source}/{index:int}", async (ClaimsPrincipal user, string id, string source, int index, CancellationToken token) =>
        {
            var path = await _catalog.GetSubtitlePathAsync(user, id, source, index, token).ConfigureAwait(false);
            if (path is null)
            {
                return Results.NotFound();
            }
            return Path.GetExtension(path).Equals(".srt", StringComparison.OrdinalIgnoreCase)
                ? Results.Text(ConvertSrtToWebVtt(await File.ReadAllTextAsync(path, token).ConfigureAwait(false)), "text/vtt; charset=utf-8")
                : Results.File(path, "text/vtt; charset=utf-8");
        });
        // GET only reports the state of the playback source for the chosen tracks, and POST starts
        // preparing it. Both give 404 when the catalog returns null.
        api.MapGet("/source/{id}", async (ClaimsPrincipal user, string id, int? audio, int? video, CancellationToken token) =>
            await _catalog.GetPlaybackSourceStatusAsync(user, id, token, audio, video).ConfigureAwait(false) is { } status
                ? Results.Ok(status)
                : Results.NotFound());
        api.MapPost("/source/{id}", async (ClaimsPrincipal user, string id, int? audio, int? video, CancellationToken token) =>
            await _catalog.StartPlaybackPreparationAsync(user, id, token, audio, video).ConfigureAwait(false) is { } status
                ? Results.Ok(status)
                : Results.NotFound());
        // Saves the position and duration from the JSON body and returns the stored state, or 404.
        api.MapPost("/progress/{id}", async (ClaimsPrincipal user, string id, WebPlaybackUpdateRequest request, CancellationToken token) =>
            await _catalog.SavePlaybackStateAsync(user, id, request.PositionSeconds, request.DurationSeconds, token).ConfigureAwait(false) is { } state
                ? Results.Ok(state)
                : Results.NotFound());
        // Applies the action to one item, or to a whole series when series=true. A false result
        // from the catalog becomes 404.
        api.MapPost("/state/{id}", async (ClaimsPrincipal user, string id, bool? series, WebMediaStateAction action, CancellationToken token) =>
            await _catalog.UpdateMediaStateAsync(user, id, series == true, action, token).ConfigureAwait(false)
                ? Results.Ok()
                : Results.NotFound());
    }

    /// <summary>
    /// NameIdentifier is the id that OnValidatePrincipal looks up again, and Name feeds /session.
    /// Giving the identity an authentication type makes IsAuthenticated true.
    /// </summary>
    private static ClaimsPrincipal CreatePrincipal(WebUser user)
    {
        return new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id),
            new Claim(ClaimTypes.Name, user.DisplayName),
            new Claim(ClaimTypes.Role, user.Role.ToString())
        ], CookieAuthenticationDefaults.AuthenticationScheme));
    }

    private static IResult ImageResult(string? path)
    {
        return path is null ? Results.NotFound() : Results.File(path, MediaMimeTypes.GetImageMimeType(path));
    }

    private static string ConvertSrtToWebVtt(string srt)
    {
        // Line endings are first normalized to \n. Each timestamp comma before the milliseconds
        // then becomes a dot, e.g. 00:01:02,500 becomes 00:01:02.500, and the WEBVTT header with a
        // blank line goes in front.
        return "WEBVTT\n\n" + Regex.Replace(srt.Replace("\r\n", "\n"), @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");
    }

    private static string LoadAsset(string name)
    {
        // Assets are embedded resources named "PririFen.WebAssets." plus the file name, e.g.
        // PririFen.WebAssets.app.js.
        using var stream = typeof(EvrivoWebHost).Assembly.GetManifestResourceStream("PririFen.WebAssets." + name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Body of POST /api/login, bound from JSON.
    /// </summary>
    private sealed record WebLoginRequest(string Username, string Password);
}
