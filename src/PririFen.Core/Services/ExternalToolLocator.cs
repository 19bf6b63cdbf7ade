namespace PririFen.Services;

/// <summary>
/// Finds FFmpeg and FFprobe from the configured FFmpeg path: absolute, relative to the application, or a bare name on PATH.
/// </summary>
public sealed class ExternalToolLocator
{
    private readonly string _configuredFfmpegPath;
    private readonly string _configuredFfprobePath;
    private readonly string _searchPath;

    /// <param name="configuredFfmpegPath">FFmpeg path from the configuration.</param>
    /// <param name="configuredFfprobePath">FFprobe path; empty means the ffprobe beside FFmpeg.</param>
    /// <param name="searchPath">Directories searched for bare names; null means the PATH environment variable.</param>
    public ExternalToolLocator(string configuredFfmpegPath, string configuredFfprobePath = "", string? searchPath = null)
    {
        _configuredFfmpegPath = configuredFfmpegPath;
        _configuredFfprobePath = configuredFfprobePath;
        _searchPath = searchPath ?? Environment.GetEnvironmentVariable("PATH") ?? "";
    }

    public string? FindFfmpeg()
    {
        return Find(_configuredFfmpegPath);
    }

    public string? FindFfprobe()
    {
        if (!string.IsNullOrWhiteSpace(_configuredFfprobePath))
        {
            return Find(_configuredFfprobePath);
        }

        var ffmpegPath = FindFfmpeg();
        return ffmpegPath is null
            ? null
            : Find(Path.Combine(Path.GetDirectoryName(ffmpegPath)!, "ffprobe" + Path.GetExtension(ffmpegPath)));
    }

    private string? Find(string configuredPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return null;
        }

        var resolvedPath = BundledToolPaths.ResolveConfiguredLocation(configuredPath);
        if (File.Exists(resolvedPath))
        {
            return resolvedPath;
        }

        if (!string.IsNullOrEmpty(Path.GetDirectoryName(configuredPath)))
        {
            return null;
        }

        return _searchPath
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(directory => Path.Combine(directory, configuredPath))
            .FirstOrDefault(File.Exists);
    }
}
