/*
 * Plays one local video as a 360 or 180 degree scene inside a WebView2 control. The Loaded handler
 * maps the video's folder and a bundled asset folder to virtual HTTPS hosts, then loads a page
 * built by CreateHtml, which bakes the constructor's settings, config values and translated labels
 * into a three.js viewer script. The page posts plain string commands back (toggleFullscreen,
 * markWatched, resetProgress, setVolume:N, saveProgress:P:D), which
 * CoreWebView2_WebMessageReceived routes to config or database writes. The window in turn calls
 * window-level page functions for keyboard shortcuts and the fullscreen state. On close it asks
 * the page to post its last progress and volume, then detaches handlers and disposes the WebView.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using PririFen.Config;
using PririFen.Database;
using PririFen.Services;

namespace PririFen.Views;

public partial class VrPlayerWindow : Window
{
    private const string VirtualHostName = "evrivo-vr.local";
    /// <summary>
    /// Virtual host serving the WebAssets folder next to the executable. The page imports
    /// three/three.module.js from it, and its script policy allows only this host besides inline
    /// script.
    /// </summary>
    private const string AssetHostName = "evrivo-assets.local";

    /// <summary>
    /// Full path of the video. Its folder becomes the root of the media virtual host, and its
    /// escaped file name becomes the URL path.
    /// </summary>
    private readonly string _mediaPath;
    /// <summary>
    /// Shown in the window title and HTML-encoded in the page's two info panels.
    /// </summary>
    private readonly string _mediaTitle;
    /// <summary>
    /// The page tests only whether this contains "180", ignoring case. If it does, the page draws a
    /// half sphere (phi length PI, starting at -PI/2) and limits yaw to ±88 degrees. Any other
    /// value draws a full sphere with unlimited yaw.
    /// </summary>
    private readonly string _videoMode;
    /// <summary>
    /// Used only as display text in the page's info panels. Rendering does not depend on it.
    /// </summary>
    private readonly string _projection;
    /// <summary>
    /// "SBS" or "OU", in any case, makes the page crop the texture to half the frame. Any other
    /// value, including the default "None", maps the whole frame.
    /// </summary>
    private readonly string _stereoLayout;
    /// <summary>
    /// Together with _databasePath, this must be non-blank for progress and watch-state writes to
    /// happen. Otherwise those messages are dropped silently.
    /// </summary>
    private readonly string _mediaItemId;
    /// <summary>
    /// Besides being non-blank, this path must point to an existing file when each message arrives,
    /// or the database write is skipped.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Saved position in seconds. CreateHtml turns negative values into 0, and the page does not
    /// resume below 5 seconds.
    /// </summary>
    private readonly int _resumePositionSeconds;
    /// <summary>
    /// Fallback duration used when the page reports a duration of 0 or less, which happens while
    /// the video's duration is still unknown (NaN is sent as 0).
    /// </summary>
    private readonly int _knownDurationSeconds;
    /// <summary>
    /// Loads the config when the caller passes none, and persists volume changes in
    /// SavePlayerVolume.
    /// </summary>
    private readonly ConfigService _configService;
    /// <summary>
    /// SavePlayerVolume changes PlayerVolume on this same object in place before saving. A config
    /// passed in by the caller therefore sees the new volume.
    /// </summary>
    private readonly AppConfig _config;
    private readonly LanguageService _languageService = new();

    /// <summary>
    /// Blank title, mode, projection and layout arguments fall back to the file name, "VR360",
    /// "Equirectangular" and "None". Passing null or whitespace therefore gives the same result as
    /// leaving the argument out. Media id, database path, resume position and duration are kept as
    /// given and checked later, where they are used.
    /// </summary>
    public VrPlayerWindow(
        string mediaPath,
        string mediaTitle,
        string videoMode = "VR360",
        string projection = "Equirectangular",
        string stereoLayout = "None",
        AppConfig? config = null,
        string mediaItemId = "",
        string databasePath = "",
        int resumePositionSeconds = 0,
        int durationSeconds = 0)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        _configService = new ConfigService();
        // A null config loads a fresh one. Either way, later volume saves go through
        // _configService.
        _config = config ?? _configService.Load();
        _mediaPath = mediaPath;
        // Falls back to the bare file name, for example "D:\Clips\tour.mp4" gives "tour.mp4".
        _mediaTitle = string.IsNullOrWhiteSpace(mediaTitle) ? Path.GetFileName(mediaPath) : mediaTitle;
        // Whitespace-only values count as missing, so the page never gets an empty mode or layout
        // string.
        _videoMode = string.IsNullOrWhiteSpace(videoMode) ? "VR360" : videoMode;
        _projection = string.IsNullOrWhiteSpace(projection) ? "Equirectangular" : projection;
        _stereoLayout = string.IsNullOrWhiteSpace(stereoLayout) ? "None" : stereoLayout;
        _mediaItemId = mediaItemId;
        _databasePath = databasePath;
        _resumePositionSeconds = resumePositionSeconds;
        _knownDurationSeconds = durationSeconds;
        // The same translated prefix is reused as the caption of the error box in the Loaded
        // handler.
        Title = T("VrPlayer.Title") + " - " + _mediaTitle;
        // Handlers are wired here. Page setup waits for Loaded, and cleanup runs in Closed.
        Loaded += VrPlayerWindow_Loaded;
        Closed += VrPlayerWindow_Closed;
    }

    /// <summary>
    /// Every user-visible string goes through this lookup: the window title, the error box, and all
    /// labels and tooltips placed into the page by CreateHtml.
    /// </summary>
    private string T(string key)
    {
        return _languageService.Translate(key);
    }

    /// <summary>
    /// async void handler, so everything after the await is inside the try. Any failure shows a
    /// warning and closes the window instead of leaving it blank. Examples are WebView2 failing to
    /// initialize, a path with no directory, or a mapping error. CoreWebView2 is null until
    /// EnsureCoreWebView2Async completes, which is why host mapping and message subscription come
    /// after it.
    /// </summary>
    private async void VrPlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await VrWebView.EnsureCoreWebView2Async();
            // Path.GetDirectoryName returns null for a root path. This throw turns that into an
            // exception handled by the catch below.
            var mediaFolder = Path.GetDirectoryName(_mediaPath) ?? throw new DirectoryNotFoundException(_mediaPath);
            var mediaFileName = Path.GetFileName(_mediaPath);
            // Mapping the whole folder lets the page ask for the video by its escaped file name
            // under a fixed host.
            VrWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHostName, mediaFolder, CoreWebView2HostResourceAccessKind.Allow);
            VrWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(AssetHostName, Path.Combine(AppContext.BaseDirectory, "WebAssets"), CoreWebView2HostResourceAccessKind.Allow);
            // Subscribed before navigation, so commands posted as soon as the page script runs are
            // not missed.
            VrWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            // NavigationCompleted hides the loading overlay and resends the fullscreen state once
            // the page exists.
            VrWebView.NavigationCompleted += VrWebView_NavigationCompleted;
            // EscapeDataString percent-encodes spaces and reserved characters. For example "my
            // clip #1.mp4" becomes "my%20clip%20%231.mp4", so a '#' is not read as a URL fragment.
            var videoUrl = $"https://{VirtualHostName}/" + Uri.EscapeDataString(mediaFileName);
            // The HTML is loaded from a string, so every asset and the video are referenced by
            // absolute virtual-host URLs.
            VrWebView.NavigateToString(CreateHtml(videoUrl));
            // At this point the page may not have loaded yet. NotifyFullscreenState then does
            // nothing for the page, and VrWebView_NavigationCompleted sends the state again later.
            if (_config.StartPlaybackFullscreen)
            {
                // Queued on the dispatcher instead of called inline, so the style and state change
                // runs after this handler has returned.
                Dispatcher.BeginInvoke(new Action(EnterFullscreen));
            }
        }
        catch (Exception ex)
        {
            // The exception text is appended after the translated prefix, for example
            // "<OpenFailed>: <message>".
            AppMessageBox.Show(this, T("VrPlayer.OpenFailed") + ": " + ex.Message, T("VrPlayer.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Closing here triggers VrPlayerWindow_Closed, which checks for a null CoreWebView2
            // before touching it.
            Close();
        }
    }

    /// <summary>
    /// Cleanup on close. It asks the page to post its final progress and volume, removes the
    /// message and navigation handlers, then disposes the control. The '?.' calls in the script do
    /// nothing if the page never defined those functions, for example when the three.js import
    /// failed.
    /// </summary>
    private async void VrPlayerWindow_Closed(object? sender, EventArgs e)
    {
        if (VrWebView.CoreWebView2 is not null)
        {
            // An InvalidOperationException from the script call is swallowed, so the
            // unsubscription and disposal below still run.
            try
            {
                await VrWebView.ExecuteScriptAsync("window.savePlaybackProgress?.(); window.savePlayerVolume?.();");
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Checked again after the await instead of reusing the first check, because control
        // returns here only after the script call completes.
        if (VrWebView.CoreWebView2 is not null)
        {
            VrWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        }

        // NavigationCompleted belongs to the WPF control itself, so it is removed even when the
        // core was never created.
        VrWebView.NavigationCompleted -= VrWebView_NavigationCompleted;
        VrWebView.Dispose();
    }

    /// <summary>
    /// The page posts only strings. Names are compared ignoring case and the first match wins.
    /// Prefixed commands carry their arguments after the colon. Unknown messages, and a setVolume
    /// whose value is not an integer, fall through every branch and are ignored.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var message = e.TryGetWebMessageAsString();
        // Sent by the page's fullscreen button, double-click and F/F11 keys while running in
        // WebView2. Fullscreen is always the native window state, never the browser's own
        // fullscreen.
        if (message.Equals("toggleFullscreen", StringComparison.OrdinalIgnoreCase))
        {
            ToggleFullscreen();
            return;
        }

        // Posted by the page's mark-watched button. It records watched with the current time.
        if (message.Equals("markWatched", StringComparison.OrdinalIgnoreCase))
        {
            UpdateWatchState(true);
            return;
        }

        // Posted after the page has already rewound the video to 0. Here it clears the watched
        // flag in the database.
        if (message.Equals("resetProgress", StringComparison.OrdinalIgnoreCase))
        {
            UpdateWatchState(false);
            return;
        }

        // For example "setVolume:75" parses to 75. The page rounds slider value × 100, so values
        // are whole percents. Out-of-range numbers are clamped in SavePlayerVolume.
        if (message.StartsWith("setVolume:", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(message.Substring("setVolume:".Length), out var volume))
        {
            SavePlayerVolume(volume);
            return;
        }

        // The payload after the prefix is "position:duration" in whole seconds, for example
        // "saveProgress:125:3600".
        if (message.StartsWith("saveProgress:", StringComparison.OrdinalIgnoreCase))
        {
            SavePlaybackProgress(message.Substring("saveProgress:".Length));
        }
    }

    /// <summary>
    /// Parses "position:duration" and writes both to the media item's row through DatabaseService,
    /// passing the configured watched threshold along. The page calls this on pause, every 5
    /// seconds while playing, on unload and on window close, so it may run often with the same
    /// values.
    /// </summary>
    private void SavePlaybackProgress(string payload)
    {
        // Without an id or an existing database file there is nowhere to write. Returning here
        // also makes the viewer usable for media that is not in the library.
        if (string.IsNullOrWhiteSpace(_mediaItemId) || string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
        {
            return;
        }

        // Empty entries are dropped and the rest trimmed, so "125::3600" still gives
        // ["125","3600"]. Parts after the second are ignored.
        var parts = payload.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Both values must be plain integers. A malformed payload such as "abc:10" or a single
        // number is dropped without error.
        if (parts.Length < 2 ||
            !int.TryParse(parts[0], out var positionSeconds) ||
            !int.TryParse(parts[1], out var durationSeconds))
        {
            return;
        }

        // Before metadata loads, the page sends 0 for the duration. For example "40:0" with a
        // known duration of 1800 saves position 40 of 1800. A non-positive known duration yields
        // 0.
        if (durationSeconds <= 0)
        {
            durationSeconds = Math.Max(0, _knownDurationSeconds);
        }

        // A new DatabaseService is created for each save, so no connection is kept open by the
        // window.
        new DatabaseService(_databasePath).UpdateMediaItemPlaybackProgress(_mediaItemId, positionSeconds, durationSeconds, _config.WatchedThresholdPercent);
    }

    /// <summary>
    /// Sets or clears the watched flag for the current media item. Watched stores the current local
    /// time, and unwatched stores null. It has the same guard as SavePlaybackProgress.
    /// </summary>
    private void UpdateWatchState(bool isWatched)
    {
        if (string.IsNullOrWhiteSpace(_mediaItemId) || string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
        {
            return;
        }

        var databaseService = new DatabaseService(_databasePath);
        // The time is DateTime.Now, which is local, not UTC.
        databaseService.UpdateMediaItemWatchState(_mediaItemId, isWatched, isWatched ? DateTime.Now : null);
    }

    /// <summary>
    /// Persists the page's volume slider as a 0–100 percent in the config file.
    /// </summary>
    private void SavePlayerVolume(int volume)
    {
        // Clamped, so 140 is stored as 100 and -5 as 0.
        var clampedVolume = Math.Clamp(volume, 0, 100);
        // Unchanged values skip the file write. Dragging the slider posts on every input event,
        // but only changed percents reach ConfigService.Save.
        if (_config.PlayerVolume == clampedVolume)
        {
            return;
        }

        _config.PlayerVolume = clampedVolume;
        _configService.Save(_config);
    }

    /// <summary>
    /// Runs after the page HTML has loaded. The loading overlay from the XAML is hidden, and the
    /// page learns whether the window is already in fullscreen, which matters when EnterFullscreen
    /// ran before the page script existed.
    /// </summary>
    private void VrWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        LoadingBorder.Visibility = Visibility.Collapsed;
        // Uses the same fullscreen test as ToggleFullscreen: maximized and borderless.
        NotifyFullscreenState(WindowState == WindowState.Maximized && WindowStyle == WindowStyle.None);
    }

    /// <summary>
    /// Keyboard shortcuts that reach the WPF window. They mirror the page's own keydown listener by
    /// calling the same page functions. Each handled key sets e.Handled, and the early returns mean
    /// only one action runs per key press.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            // Optional call, so nothing happens if the page script has not defined
            // togglePlayPause.
            ExecutePlayerScript("window.togglePlayPause?.();");
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Left)
        {
            // The page clamps the target to [0, duration] and does nothing while the duration is
            // unknown. A seek also cancels any pending auto-resume.
            ExecutePlayerScript("window.seekBySeconds?.(-10);");
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Right)
        {
            ExecutePlayerScript("window.seekBySeconds?.(10);");
            e.Handled = true;
            return;
        }

        if (e.Key == Key.M)
        {
            ExecutePlayerScript("window.toggleMute?.();");
            e.Handled = true;
            return;
        }

        // Escape acts only when maximized. It also restores a maximized window that still has its
        // border, because ExitFullscreen does not check WindowStyle.
        if (e.Key == Key.Escape && WindowState == WindowState.Maximized)
        {
            ExitFullscreen();
            e.Handled = true;
            return;
        }

        // F and F11 toggle. The page maps the same keys to the same toggleFullscreen message.
        if (e.Key == Key.F || e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, so script results and failures are not observed.
    /// Before the core exists the call is skipped.
    /// </summary>
    private void ExecutePlayerScript(string script)
    {
        if (VrWebView.CoreWebView2 is null)
        {
            return;
        }

        _ = VrWebView.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Fullscreen means maximized and borderless together. A window that is maximized but still
    /// bordered is treated as not fullscreen, so this enters fullscreen.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (WindowState == WindowState.Maximized && WindowStyle == WindowStyle.None)
        {
            ExitFullscreen();
            return;
        }

        EnterFullscreen();
    }

    /// <summary>
    /// Borderless plus maximized fills the screen. The page is told so it can enable its hover hot
    /// zone and auto-hide the controls.
    /// </summary>
    private void EnterFullscreen()
    {
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        NotifyFullscreenState(true);
    }

    private void ExitFullscreen()
    {
        // Restores the standard border and normal size, and tells the page to keep its controls
        // visible.
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = WindowState.Normal;
        NotifyFullscreenState(false);
    }

    /// <summary>
    /// Syncs the page's view of fullscreen. The page toggles its native-fullscreen body class,
    /// updates the fullscreen button icon and label, and, when true, hides controls and cursor
    /// after 2600 ms without pointer activity.
    /// </summary>
    private void NotifyFullscreenState(bool isFullscreen)
    {
        if (VrWebView.CoreWebView2 is null)
        {
            return;
        }

        // bool.ToString gives "True" or "False". Lowercasing makes it a JavaScript literal, for
        // example window.setNativeFullscreen?.(true).
        _ = VrWebView.ExecuteScriptAsync("window.setNativeFullscreen?.(" + isFullscreen.ToString().ToLowerInvariant() + ");");
    }

    /// <summary>
    /// Builds the complete viewer page. Text placed in HTML markup goes through HtmlEncode. Strings
    /// used as JavaScript literals go through JsonSerializer, which adds quotes and escapes quotes
    /// and backslashes. Numbers use the invariant culture, so a comma-decimal culture still
    /// produces 0.8, not "0,8", which would break the script. Config values are clamped here before
    /// the page sees them.
    /// </summary>
    private string CreateHtml(string videoUrl)
    {
        // HTML-encoded title, reused in the page title and both info panels.
        var title = WebUtility.HtmlEncode(_mediaTitle);
        // The encoded mode and layout are also placed inside single-quoted script literals.
        // HtmlEncode also encodes a single quote, so a quote in the value cannot end the literal.
        var videoMode = WebUtility.HtmlEncode(_videoMode);
        var projection = WebUtility.HtmlEncode(_projection);
        var stereoLayout = WebUtility.HtmlEncode(_stereoLayout);
        // Translated labels for the start panel, loading message and button tooltips, encoded for
        // attribute and text use.
        var startLabel = WebUtility.HtmlEncode(T("VrPlayer.Start"));
        var helpLabel = WebUtility.HtmlEncode(T("VrPlayer.Help"));
        var loadingLabel = WebUtility.HtmlEncode(T("VrPlayer.Loading"));
        var playLabel = WebUtility.HtmlEncode(T("Common.Play"));
        var muteLabel = WebUtility.HtmlEncode(T("Player.Mute"));
        var resetViewLabel = WebUtility.HtmlEncode(T("VrPlayer.ResetView"));
        var fullscreenLabel = WebUtility.HtmlEncode(T("Player.Fullscreen"));
        var markWatchedLabel = WebUtility.HtmlEncode(T("Player.MarkWatched"));
        var resetProgressLabel = WebUtility.HtmlEncode(T("Player.ResetProgress"));
        var errorTextJson = JsonSerializer.Serialize(T("VrPlayer.ScriptLoadFailed"));
        var playTextJson = JsonSerializer.Serialize(T("Common.Play"));
        var pauseTextJson = JsonSerializer.Serialize(T("Player.Pause"));
        var muteTextJson = JsonSerializer.Serialize(T("Player.Mute"));
        var unmuteTextJson = JsonSerializer.Serialize(T("Player.Unmute"));
        var fullscreenTextJson = JsonSerializer.Serialize(T("Player.Fullscreen"));
        var exitFullscreenTextJson = JsonSerializer.Serialize(T("Player.ExitFullscreen"));
        // Converts the stored percent into the slider's 0–1 range: 80 gives "0.8", and 150 is
        // clamped to 100 and gives "1". The page also sets video.volume from it at start-up.
        var volumeValue = (Math.Clamp(_config.PlayerVolume, 0, 100) / 100d).ToString(CultureInfo.InvariantCulture);
        // Negative saved positions become 0. The page still skips resuming anything under 5
        // seconds.
        var resumePositionSeconds = Math.Max(0, _resumePositionSeconds);
        // JavaScript literal true or false. When false, the page never seeks to the saved
        // position.
        var autoResumePlayback = _config.AutoResumePlayback.ToString().ToLowerInvariant();
        // Clamped to 50–100 percent, then made a ratio: 90 gives 0.9, and 30 gives 0.5. The page
        // skips resuming when the saved position is at or past duration × ratio. For example, 3300
        // s of a 3600 s video with 0.9 is past 3240, so playback starts from 0.
        var watchedThresholdRatio = (Math.Clamp(_config.WatchedThresholdPercent, 50, 100) / 100d).ToString(CultureInfo.InvariantCulture);
        // Start FOV in degrees, clamped to 35–100. That is the same range the page allows for
        // mouse-wheel zoom in 4-degree steps, and the reset-view button returns to it.
        var defaultFov = Math.Clamp(_config.VrDefaultFov, 35, 100).ToString(CultureInfo.InvariantCulture);
        // With SBS, false uses the left half of the frame and true the right half. With OU, true
        // and false choose between the two vertical halves through the texture offset.
        var swapStereoEyes = _config.VrSwapStereoEyes.ToString().ToLowerInvariant();

        // In a $$ raw string only {{name}} interpolates, so the CSS and JavaScript braces stay
        // literal. The page draws the hidden video as a texture on a sphere of radius 500 that is
        // mirrored on X so it is seen correctly from inside. Dragging turns yaw and pitch by 0.12
        // degrees per pixel, with pitch capped at ±85. Rendering is letterboxed to 16:9: a
        // 1920×1000 window renders 1778×1000 at x=71, and the controls are inset by the same 71
        // px. After play, auto-resume retries every 350 ms, at most 30 times, until the duration
        // is known. Progress is posted every 5 seconds while playing.
        return $$"""
        <!doctype html>
        <html lang="cs">
        <head>
            <meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'self' https://{{AssetHostName}} https://{{VirtualHostName}}; script-src 'self' 'unsafe-inline' https://{{AssetHostName}}; style-src 'unsafe-inline'; media-src 'self' https://{{VirtualHostName}} blob:;">
            <title>{{title}}</title>
            <style>
                html, body {
                    width: 100%;
                    height: 100%;
                    margin: 0;
                    overflow: hidden;
                    background: #050505;
                    color: #f4f4f4;
                    font-family: Segoe UI, Arial, sans-serif;
                }

                #scene {
                    width: 100%;
                    height: 100%;
                    display: block;
                }

                .overlay {
                    position: fixed;
                    left: calc(var(--viewport-left, 0px) + 18px);
                    right: calc(var(--viewport-right, 0px) + 18px);
                    bottom: 82px;
                    display: flex;
                    gap: 12px;
                    align-items: center;
                    pointer-events: none;
                }

                .panel {
                    background: rgba(20, 20, 20, .76);
                    border: 1px solid rgba(255, 255, 255, .18);
                    border-radius: 6px;
                    padding: 10px 12px;
                    backdrop-filter: blur(6px);
                }

                .title {
                    max-width: 55vw;
                    overflow: hidden;
                    text-overflow: ellipsis;
                    white-space: nowrap;
                    font-weight: 600;
                }

                .meta {
                    color: #cfcfcf;
                    font-size: 12px;
                    margin-top: 3px;
                }

                #startPanel {
                    position: fixed;
                    inset: 0;
                    display: grid;
                    place-items: center;
                    background: radial-gradient(circle at center, rgba(50, 50, 50, .4), rgba(0, 0, 0, .92));
                }

                #startButton {
                    min-width: 180px;
                    padding: 12px 22px;
                    border: 1px solid rgba(255, 255, 255, .3);
                    border-radius: 5px;
                    background: #d7d7d7;
                    color: #111;
                    font-weight: 600;
                    cursor: pointer;
                }

                #message {
                    position: fixed;
                    top: 18px;
                    left: 18px;
                    right: 18px;
                    color: #f3f3f3;
                    text-shadow: 0 1px 4px #000;
                }

                #controls {
                    position: fixed;
                    left: calc(var(--viewport-left, 0px) + 18px);
                    right: calc(var(--viewport-right, 0px) + 18px);
                    bottom: 18px;
                    display: grid;
                    grid-template-columns: auto minmax(150px, 1fr) auto auto auto auto auto auto auto auto;
                    gap: 10px;
                    align-items: center;
                    background: rgba(20, 20, 20, .82);
                    border: 1px solid rgba(255, 255, 255, .18);
                    border-radius: 6px;
                    padding: 10px 12px;
                    backdrop-filter: blur(6px);
                    opacity: 1;
                    transition: opacity .18s ease;
                    z-index: 3;
                }

                #controlHotZone {
                    position: fixed;
                    left: 0;
                    right: 0;
                    bottom: 0;
                    height: 120px;
                    display: none;
                    z-index: 2;
                }

                body.native-fullscreen #controlHotZone {
                    display: block;
                }

                body.native-fullscreen.controls-hidden {
                    cursor: none;
                }

                body.native-fullscreen.controls-hidden #controls,
                body.native-fullscreen.controls-hidden .overlay {
                    opacity: 0;
                    pointer-events: none;
                }

                button.control {
                    width: 38px;
                    min-width: 38px;
                    height: 32px;
                    padding: 0;
                    border: 1px solid rgba(255, 255, 255, .24);
                    border-radius: 4px;
                    background: #d7d7d7;
                    color: #111;
                    font-family: "Segoe Fluent Icons", "Segoe MDL2 Assets";
                    font-size: 17px;
                    line-height: 30px;
                    cursor: pointer;
                }

                input[type=range] {
                    width: 100%;
                    accent-color: #4ea4ff;
                }

                #timeLabel {
                    min-width: 120px;
                    text-align: center;
                    color: #f2f2f2;
                    font-variant-numeric: tabular-nums;
                }

                #volume {
                    width: 120px;
                }

                #volumePercent {
                    min-width: 42px;
                    text-align: right;
                    color: #f2f2f2;
                    font-variant-numeric: tabular-nums;
                }
            </style>
        </head>
        <body>
            <canvas id="scene"></canvas>
            <video id="video" playsinline webkit-playsinline crossorigin="anonymous" preload="metadata" src="{{videoUrl}}" style="display:none"></video>

            <div id="message">{{loadingLabel}}</div>
            <div id="startPanel">
                <div class="panel">
                    <div class="title">{{title}}</div>
                    <div class="meta">{{videoMode}} • {{projection}} • {{stereoLayout}}</div>
                    <div class="meta" style="margin: 10px 0 14px 0;">{{helpLabel}}</div>
                    <button id="startButton">{{startLabel}}</button>
                </div>
            </div>

            <div class="overlay">
                <div class="panel">
                    <div class="title">{{title}}</div>
                    <div class="meta">{{videoMode}} • {{projection}} • {{stereoLayout}}</div>
                </div>
            </div>

            <div id="controls">
                <button id="playPauseButton" class="control" title="{{playLabel}}" aria-label="{{playLabel}}">&#xE768;</button>
                <input id="seek" type="range" min="0" max="1000" value="0" step="1">
                <div id="timeLabel">00:00 / 00:00</div>
                <button id="muteButton" class="control" title="{{muteLabel}}" aria-label="{{muteLabel}}">&#xE767;</button>
                <input id="volume" type="range" min="0" max="1" value="{{volumeValue}}" step="0.01">
                <div id="volumePercent">80 %</div>
                <button id="resetViewButton" class="control" title="{{resetViewLabel}}" aria-label="{{resetViewLabel}}">&#xE80F;</button>
                <button id="fullscreenButton" class="control" title="{{fullscreenLabel}}" aria-label="{{fullscreenLabel}}">&#xE740;</button>
                <button id="markWatchedButton" class="control" title="{{markWatchedLabel}}" aria-label="{{markWatchedLabel}}">&#xE73E;</button>
                <button id="resetProgressButton" class="control" title="{{resetProgressLabel}}" aria-label="{{resetProgressLabel}}">&#xE72C;</button>
            </div>
            <div id="controlHotZone"></div>

            <script type="module">
                import * as THREE from 'https://{{AssetHostName}}/three/three.module.js';

                const canvas = document.getElementById('scene');
                const video = document.getElementById('video');
                const startPanel = document.getElementById('startPanel');
                const startButton = document.getElementById('startButton');
                const message = document.getElementById('message');
                const playPauseButton = document.getElementById('playPauseButton');
                const seek = document.getElementById('seek');
                const timeLabel = document.getElementById('timeLabel');
                const muteButton = document.getElementById('muteButton');
                const volume = document.getElementById('volume');
                const volumePercent = document.getElementById('volumePercent');
                const resetViewButton = document.getElementById('resetViewButton');
                const fullscreenButton = document.getElementById('fullscreenButton');
                const markWatchedButton = document.getElementById('markWatchedButton');
                const resetProgressButton = document.getElementById('resetProgressButton');
                const controls = document.getElementById('controls');
                const controlHotZone = document.getElementById('controlHotZone');
                const videoMode = '{{videoMode}}';
                const stereoLayout = '{{stereoLayout}}';
                const isVr180 = videoMode.toUpperCase().includes('180');
                const normalizedStereoLayout = stereoLayout.toUpperCase();
                const errorText = {{errorTextJson}};
                const playText = {{playTextJson}};
                const pauseText = {{pauseTextJson}};
                const muteText = {{muteTextJson}};
                const unmuteText = {{unmuteTextJson}};
                const fullscreenText = {{fullscreenTextJson}};
                const exitFullscreenText = {{exitFullscreenTextJson}};
                const resumePositionSeconds = {{resumePositionSeconds}};
                const autoResumePlayback = {{autoResumePlayback}};
                const watchedThresholdRatio = {{watchedThresholdRatio}};
                const defaultFov = {{defaultFov}};
                const swapStereoEyes = {{swapStereoEyes}};

                let camera, scene, renderer, sphere;
                let yaw = 0;
                let pitch = 0;
                let targetFov = defaultFov;
                let isPointerDown = false;
                let isSeeking = false;
                let lastVolume = Math.max(Number(volume.value) || 0.8, 0.01);
                let lastX = 0;
                let lastY = 0;
                let viewport = { x: 0, y: 0, width: 1, height: 1 };
                let isNativeFullscreen = false;
                let isPointerOverControls = false;
                let controlsHideTimer = 0;
                let resumeApplied = false;
                let resumeAttempts = 0;
                let resumeTimer = 0;
                let progressSaveTimer = 0;
                const targetAspect = 16 / 9;

                init();
                animate();

                startButton.addEventListener('click', async () => {
                    try {
                        await video.play();
                        startPanel.style.display = 'none';
                        message.textContent = '';
                        updatePlayPauseButton();
                        startResumeTimerIfNeeded();
                        startProgressSaveTimer();
                    } catch (error) {
                        message.textContent = error?.message || errorText;
                    }
                });

                window.setNativeFullscreen = value => {
                    isNativeFullscreen = Boolean(value);
                    document.body.classList.toggle('native-fullscreen', isNativeFullscreen);
                    updateFullscreenButton();
                    showControls();
                    if (isNativeFullscreen) {
                        scheduleControlsHide();
                    }
                };

                window.addEventListener('keydown', event => {
                    if (event.code === 'Space') {
                        event.preventDefault();
                        window.togglePlayPause();
                        return;
                    }

                    if (event.code === 'ArrowLeft') {
                        event.preventDefault();
                        window.seekBySeconds(-10);
                        return;
                    }

                    if (event.code === 'ArrowRight') {
                        event.preventDefault();
                        window.seekBySeconds(10);
                        return;
                    }

                    if (event.code === 'KeyM') {
                        event.preventDefault();
                        window.toggleMute();
                        return;
                    }

                    if (event.code === 'KeyF' || event.code === 'F11') {
                        event.preventDefault();
                        toggleBrowserFullscreen();
                    }
                });

                playPauseButton.addEventListener('click', () => {
                    window.togglePlayPause();
                });

                markWatchedButton.addEventListener('click', () => {
                    markWatched();
                });

                resetProgressButton.addEventListener('click', () => {
                    resetProgress();
                });

                seek.addEventListener('input', () => {
                    isSeeking = true;
                    showControls();
                    updateTimeLabel(Number(seek.value) / 1000 * (video.duration || 0), video.duration || 0);
                });

                seek.addEventListener('change', () => {
                    if (Number.isFinite(video.duration) && video.duration > 0) {
                        video.currentTime = Number(seek.value) / 1000 * video.duration;
                    }
                    isSeeking = false;
                    scheduleControlsHide();
                });

                volume.addEventListener('input', () => {
                    showControls();
                    video.volume = Number(volume.value);
                    video.muted = video.volume <= 0;
                    if (video.volume > 0) {
                        lastVolume = video.volume;
                    }
                    savePlayerVolume();
                    updateMuteButton();
                    updateVolumePercentText();
                });

                muteButton.addEventListener('click', () => {
                    window.toggleMute();
                });

                resetViewButton.addEventListener('click', () => {
                    showControls();
                    yaw = 0;
                    pitch = 0;
                    targetFov = defaultFov;
                    camera.fov = targetFov;
                    camera.updateProjectionMatrix();
                    scheduleControlsHide();
                });

                fullscreenButton.addEventListener('click', toggleBrowserFullscreen);
                controls.addEventListener('pointerenter', () => {
                    isPointerOverControls = true;
                    showControls();
                });
                controls.addEventListener('pointerleave', () => {
                    isPointerOverControls = false;
                    scheduleControlsHide();
                });
                controlHotZone.addEventListener('pointerenter', () => {
                    showControls();
                    scheduleControlsHide();
                });

                function init() {
                    renderer = new THREE.WebGLRenderer({ canvas, antialias: true });
                    renderer.setPixelRatio(window.devicePixelRatio || 1);
                    renderer.setClearColor(0x050505, 1);
                    renderer.autoClear = false;

                    scene = new THREE.Scene();
                    camera = new THREE.PerspectiveCamera(targetFov, 1, 0.1, 1000);
                    video.volume = Number(volume.value);

                    const texture = new THREE.VideoTexture(video);
                    texture.colorSpace = THREE.SRGBColorSpace;
                    texture.minFilter = THREE.LinearFilter;
                    texture.magFilter = THREE.LinearFilter;
                    applyStereoTextureCrop(texture);

                    const geometry = createVrGeometry();
                    geometry.scale(-1, 1, 1);
                    const material = new THREE.MeshBasicMaterial({ map: texture });
                    sphere = new THREE.Mesh(geometry, material);
                    scene.add(sphere);

                    resize();
                    window.addEventListener('resize', resize);
                    canvas.addEventListener('pointerdown', onPointerDown);
                    window.addEventListener('pointermove', onPointerMove);
                    window.addEventListener('pointerup', () => isPointerDown = false);
                    canvas.addEventListener('wheel', onWheel, { passive: false });
                    canvas.addEventListener('dblclick', () => {
                        toggleBrowserFullscreen();
                    });

                    video.addEventListener('loadedmetadata', () => message.textContent = '');
                    video.addEventListener('error', () => message.textContent = errorText);
                    video.addEventListener('play', () => {
                        updatePlayPauseButton();
                        startResumeTimerIfNeeded();
                        startProgressSaveTimer();
                    });
                    video.addEventListener('pause', () => {
                        updatePlayPauseButton();
                        savePlaybackProgress();
                    });
                    video.addEventListener('timeupdate', updateProgress);
                    video.addEventListener('durationchange', updateProgress);
                    updatePlayPauseButton();
                    updateMuteButton();
                    updateVolumePercentText();
                }

                function onPointerDown(event) {
                    isPointerDown = true;
                    lastX = event.clientX;
                    lastY = event.clientY;
                    canvas.setPointerCapture?.(event.pointerId);
                }

                function showControls() {
                    window.clearTimeout(controlsHideTimer);
                    document.body.classList.remove('controls-hidden');
                }

                function scheduleControlsHide() {
                    window.clearTimeout(controlsHideTimer);
                    if (!isNativeFullscreen || isPointerOverControls || isSeeking) {
                        return;
                    }

                    controlsHideTimer = window.setTimeout(() => {
                        if (isNativeFullscreen && !isPointerOverControls && !isSeeking) {
                            document.body.classList.add('controls-hidden');
                        }
                    }, 2600);
                }

                function onPointerMove(event) {
                    if (!isPointerDown) {
                        return;
                    }

                    const dx = event.clientX - lastX;
                    const dy = event.clientY - lastY;
                    lastX = event.clientX;
                    lastY = event.clientY;

                    yaw -= dx * 0.12;
                    pitch += dy * 0.12;
                    if (isVr180) {
                        yaw = Math.max(-88, Math.min(88, yaw));
                    }

                    pitch = Math.max(-85, Math.min(85, pitch));
                }

                function onWheel(event) {
                    event.preventDefault();
                    targetFov += Math.sign(event.deltaY) * 4;
                    targetFov = Math.max(35, Math.min(100, targetFov));
                    camera.fov = targetFov;
                    camera.updateProjectionMatrix();
                }

                function resize() {
                    const width = window.innerWidth;
                    const height = window.innerHeight;
                    renderer.setSize(width, height, false);

                    const windowAspect = width / height;
                    let renderWidth = width;
                    let renderHeight = height;
                    let x = 0;
                    let y = 0;

                    if (windowAspect > targetAspect) {
                        renderHeight = height;
                        renderWidth = Math.round(height * targetAspect);
                        x = Math.round((width - renderWidth) / 2);
                    } else {
                        renderWidth = width;
                        renderHeight = Math.round(width / targetAspect);
                        y = Math.round((height - renderHeight) / 2);
                    }

                    viewport = { x, y, width: renderWidth, height: renderHeight };
                    document.documentElement.style.setProperty('--viewport-left', `${x}px`);
                    document.documentElement.style.setProperty('--viewport-right', `${width - renderWidth - x}px`);

                    camera.aspect = renderWidth / renderHeight;
                    camera.updateProjectionMatrix();
                }

                function animate() {
                    requestAnimationFrame(animate);

                    const phi = THREE.MathUtils.degToRad(90 - pitch);
                    const theta = THREE.MathUtils.degToRad(yaw);
                    camera.lookAt(
                        500 * Math.sin(phi) * Math.cos(theta),
                        500 * Math.cos(phi),
                        500 * Math.sin(phi) * Math.sin(theta)
                    );

                    renderer.setScissorTest(false);
                    renderer.clear();
                    renderer.setViewport(viewport.x, viewport.y, viewport.width, viewport.height);
                    renderer.setScissor(viewport.x, viewport.y, viewport.width, viewport.height);
                    renderer.setScissorTest(true);
                    renderer.render(scene, camera);
                }

                function updatePlayPauseButton() {
                    const label = video.paused ? playText : pauseText;
                    playPauseButton.textContent = video.paused ? '\uE768' : '\uE769';
                    playPauseButton.title = label;
                    playPauseButton.setAttribute('aria-label', label);
                }

                window.togglePlayPause = () => {
                    showControls();
                    if (video.paused) {
                        video.play();
                        startResumeTimerIfNeeded();
                        startProgressSaveTimer();
                    } else {
                        video.pause();
                        savePlaybackProgress();
                    }
                    updatePlayPauseButton();
                    scheduleControlsHide();
                };

                window.seekBySeconds = seconds => {
                    if (!Number.isFinite(video.duration) || video.duration <= 0) {
                        return;
                    }

                    resumeApplied = true;
                    const target = Math.max(0, Math.min(video.duration, (video.currentTime || 0) + Number(seconds || 0)));
                    video.currentTime = target;
                    seek.value = String(Math.round(target / video.duration * 1000));
                    updateTimeLabel(target, video.duration);
                    showControls();
                    scheduleControlsHide();
                };

                function updateMuteButton() {
                    const isMuted = video.muted || video.volume <= 0;
                    const label = isMuted ? unmuteText : muteText;
                    muteButton.textContent = isMuted ? '\uE74F' : '\uE767';
                    muteButton.title = label;
                    muteButton.setAttribute('aria-label', label);
                }

                function updateFullscreenButton() {
                    const label = isNativeFullscreen ? exitFullscreenText : fullscreenText;
                    fullscreenButton.textContent = isNativeFullscreen ? '\uE73F' : '\uE740';
                    fullscreenButton.title = label;
                    fullscreenButton.setAttribute('aria-label', label);
                }

                window.toggleMute = () => {
                    showControls();
                    if (video.muted || video.volume <= 0) {
                        video.muted = false;
                        video.volume = lastVolume || 0.8;
                        volume.value = video.volume;
                        savePlayerVolume();
                    } else {
                        lastVolume = video.volume || lastVolume;
                        video.muted = true;
                        volume.value = 0;
                    }
                    savePlayerVolume();
                    updateMuteButton();
                    updateVolumePercentText();
                    scheduleControlsHide();
                };

                function updateVolumePercentText() {
                    volumePercent.textContent = `${Math.round(Number(volume.value) * 100)} %`;
                }

                function savePlayerVolume() {
                    if (!window.chrome?.webview) {
                        return;
                    }

                    window.chrome.webview.postMessage(`setVolume:${Math.round(Number(volume.value) * 100)}`);
                }

                window.savePlayerVolume = savePlayerVolume;

                function savePlaybackProgress() {
                    if (!window.chrome?.webview) {
                        return;
                    }

                    window.chrome.webview.postMessage(`saveProgress:${Math.round(video.currentTime || 0)}:${Math.round(video.duration || 0)}`);
                }

                window.savePlaybackProgress = savePlaybackProgress;

                function markWatched() {
                    if (!window.chrome?.webview) {
                        return;
                    }

                    window.chrome.webview.postMessage('markWatched');
                    showControls();
                    scheduleControlsHide();
                }

                function resetProgress() {
                    resumeApplied = true;
                    window.clearInterval(resumeTimer);
                    video.currentTime = 0;
                    seek.value = '0';
                    updateTimeLabel(0, video.duration || 0);
                    if (window.chrome?.webview) {
                        window.chrome.webview.postMessage('resetProgress');
                    }
                    showControls();
                    scheduleControlsHide();
                }

                function shouldResumePlayback() {
                    if (!autoResumePlayback) {
                        return false;
                    }

                    if (resumePositionSeconds < 5) {
                        return false;
                    }

                    if (!Number.isFinite(video.duration) || video.duration <= 0) {
                        return true;
                    }

                    return resumePositionSeconds < video.duration * watchedThresholdRatio;
                }

                function startResumeTimerIfNeeded() {
                    if (resumeApplied || !shouldResumePlayback()) {
                        return;
                    }

                    window.clearInterval(resumeTimer);
                    resumeAttempts = 0;
                    resumeTimer = window.setInterval(applyResumePosition, 350);
                }

                function applyResumePosition() {
                    resumeAttempts++;
                    if (resumePositionSeconds < 5 || (Number.isFinite(video.duration) && video.duration > 0 && resumePositionSeconds >= video.duration * watchedThresholdRatio)) {
                        window.clearInterval(resumeTimer);
                        return;
                    }

                    if (!Number.isFinite(video.duration) || video.duration <= 0) {
                        if (resumeAttempts >= 30) {
                            window.clearInterval(resumeTimer);
                        }
                        return;
                    }

                    try {
                        video.currentTime = resumePositionSeconds;
                        resumeApplied = true;
                        window.clearInterval(resumeTimer);
                        updateProgress();
                    } catch {
                        if (resumeAttempts >= 30) {
                            window.clearInterval(resumeTimer);
                        }
                    }

                    if (resumeAttempts >= 30) {
                        window.clearInterval(resumeTimer);
                    }
                }

                function startProgressSaveTimer() {
                    if (progressSaveTimer) {
                        return;
                    }

                    progressSaveTimer = window.setInterval(() => {
                        if (!video.paused && !video.ended) {
                            savePlaybackProgress();
                        }
                    }, 5000);
                }

                window.addEventListener('beforeunload', () => {
                    savePlaybackProgress();
                    window.clearInterval(progressSaveTimer);
                    window.clearInterval(resumeTimer);
                });

                function updateProgress() {
                    const duration = video.duration || 0;
                    const current = video.currentTime || 0;
                    if (!isSeeking && duration > 0) {
                        seek.value = String(Math.round(current / duration * 1000));
                    }
                    updateTimeLabel(current, duration);
                }

                function updateTimeLabel(current, duration) {
                    timeLabel.textContent = `${formatTime(current)} / ${formatTime(duration)}`;
                }

                function formatTime(seconds) {
                    if (!Number.isFinite(seconds) || seconds <= 0) {
                        return '00:00';
                    }

                    const total = Math.floor(seconds);
                    const hours = Math.floor(total / 3600);
                    const minutes = Math.floor((total % 3600) / 60);
                    const secs = total % 60;
                    if (hours > 0) {
                        return `${hours}:${String(minutes).padStart(2, '0')}:${String(secs).padStart(2, '0')}`;
                    }

                    return `${String(minutes).padStart(2, '0')}:${String(secs).padStart(2, '0')}`;
                }

                function toggleBrowserFullscreen() {
                    if (window.chrome?.webview) {
                        window.chrome.webview.postMessage('toggleFullscreen');
                        return;
                    }

                    if (document.fullscreenElement) {
                        document.exitFullscreen();
                    } else {
                        document.documentElement.requestFullscreen();
                    }
                }

                function createVrGeometry() {
                    if (isVr180) {
                        return new THREE.SphereGeometry(
                            500,
                            96,
                            64,
                            -Math.PI / 2,
                            Math.PI,
                            0,
                            Math.PI
                        );
                    }

                    return new THREE.SphereGeometry(500, 96, 64);
                }

                function applyStereoTextureCrop(texture) {
                    if (normalizedStereoLayout === 'SBS') {
                        texture.repeat.set(0.5, 1);
                        texture.offset.set(swapStereoEyes ? 0.5 : 0, 0);
                        texture.needsUpdate = true;
                        return;
                    }

                    if (normalizedStereoLayout === 'OU') {
                        texture.repeat.set(1, 0.5);
                        texture.offset.set(0, swapStereoEyes ? 0 : 0.5);
                        texture.needsUpdate = true;
                    }
                }
            </script>
        </body>
        </html>
        """;
    }
}
