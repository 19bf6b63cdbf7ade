using PririFen.Config;

namespace PririFen.Services;

/// <summary>
/// Resolves external tool locations bundled below the application directory.
/// </summary>
public static class BundledToolPaths
{
    /// <summary>
    /// Relative path stored in new configuration for FFmpeg.
    /// </summary>
    public static string FfmpegRelativePath => Path.Combine("Tools", "FFmpeg", "ffmpeg.exe");

    /// <summary>
    /// Relative path stored in new configuration for FFprobe.
    /// </summary>
    public static string FfprobeRelativePath => Path.Combine("Tools", "FFmpeg", "ffprobe.exe");

    /// <summary>
    /// Relative directory stored in new configuration for MKVToolNix.
    /// </summary>
    public static string MkvToolNixRelativeDirectory => Path.Combine("Tools", "MKVToolNix");

    /// <summary>
    /// Gets the absolute FFmpeg path beside the running executable.
    /// </summary>
    public static string FfmpegPath => ResolveFromApplication(FfmpegRelativePath);

    /// <summary>
    /// Gets the absolute FFprobe path beside the running executable.
    /// </summary>
    public static string FfprobePath => ResolveFromApplication(FfprobeRelativePath);

    /// <summary>
    /// Gets the absolute MKVToolNix directory beside the running executable.
    /// </summary>
    public static string MkvToolNixDirectory => ResolveFromApplication(MkvToolNixRelativeDirectory);

    /// <summary>
    /// Fills empty configured tool paths with portable relative paths.
    /// </summary>
    /// <param name="config">Configuration to update.</param>
    /// <returns>True when at least one empty path was replaced.</returns>
    public static bool ApplyDefaults(AppConfig config)
    {
        bool changed = false;
        // Relative defaults keep the configuration valid when the application folder moves.
        // FFprobe has no configured path to fill.
        if (string.IsNullOrWhiteSpace(config.FfmpegPath)) { config.FfmpegPath = FfmpegRelativePath; changed = true; }
        if (string.IsNullOrWhiteSpace(config.MkvToolNixPath)) { config.MkvToolNixPath = MkvToolNixRelativeDirectory; changed = true; }
        return changed;
    }

    /// <summary>
    /// Resolves a possibly relative configured file or directory against the executable directory.
    /// </summary>
    /// <param name="configuredLocation">Absolute or application-relative path.</param>
    /// <returns>Absolute or empty path unchanged, or an absolute path beside the executable.</returns>
    public static string ResolveConfiguredLocation(string? configuredLocation)
    {
        // Null or blank input is returned as is (null included), and rooted paths are returned
        // unchanged.
        return string.IsNullOrWhiteSpace(configuredLocation) || Path.IsPathRooted(configuredLocation)
            ? configuredLocation!
            : ResolveFromApplication(configuredLocation);
    }

    private static string ResolveFromApplication(string relativePath)
    {
        // Resolution uses AppContext.BaseDirectory, not the working directory. GetFullPath folds
        // any ".." segments.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativePath));
    }
}
