/*
 * Holds the application settings as one mutable object. Its property initializers give a fresh
 * instance its defaults, and the nested DLNA and web server settings and the library, genre and
 * mask lists start as empty objects rather than null. The batch queue service passes this whole
 * object to MkvRemuxService.
 */
namespace PririFen.Config;

public class AppConfig
{
    public string LibraryRoot { get; set; } = "";
    public List<MediaLibraryConfig> Libraries { get; set; } = [];
    public List<string> Genres { get; set; } = [];
    public List<ImportMask> ImportMasks { get; set; } = [];
    public string FfmpegPath { get; set; } = "";
    public string MkvToolNixPath { get; set; } = "";
    public int ThumbnailCaptureSeconds { get; set; } = 10;
    public bool VerifyRemuxByDecoding { get; set; }
    /// <summary>
    /// A free-form string with the default "Ask"; no enum limits the values it can take.
    /// </summary>
    public string RemuxOriginalFileAction { get; set; } = "Ask";
    public string MetadataProvider { get; set; } = "TMDb";
    public string MetadataLanguage { get; set; } = "cs-CZ";
    public string TmdbApiKey { get; set; } = "";
    public string OmdbApiKey { get; set; } = "";
    public string UiLanguage { get; set; } = "cs";
    public string UpdateSource { get; set; } = "";
    public string FallbackUpdateSource { get; set; } = "";
    public string UpdateChannel { get; set; } = "Stable";
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    /// <summary>
    /// Both timestamps stay null until assigned, and this class does not fix their DateTime kind.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }
    public DateTime? LastScan { get; set; }
    public string PlaybackMode { get; set; } = "IntegratedVlc";
    public int PlayerVolume { get; set; } = 100;
    /// <summary>
    /// A plain int with the default 90; this class enforces no 0 to 100 range.
    /// </summary>
    public int WatchedThresholdPercent { get; set; } = 90;
    public double VrDefaultFov { get; set; } = 90;
    public bool StartPlaybackFullscreen { get; set; }
    public bool AutoResumePlayback { get; set; } = true;
    public bool VrSwapStereoEyes { get; set; }
    public DlnaConfig Dlna { get; set; } = new();
    public WebServerConfig WebServer { get; set; } = new();
}
