/*
 * Infers VR playback metadata for a media file from its category, relative path and file name,
 * falling back to frame size when the name gives no layout. Detect first checks for any VR marker
 * and returns Default2D if there is none; otherwise it picks VR180 or VR360 and a stereo layout,
 * always with equirectangular projection. ShouldApply and Apply copy that result onto a MediaItem
 * only when its current fields look unset or flat.
 */
using PririFen.Models;

namespace PririFen.Services;

public static class VrDetectionService
{
    public static VrDetectionResult Detect(
        string category,
        string relativePath,
        string filePath,
        int width,
        int height)
    {
        var value = $"{category} {relativePath} {Path.GetFileNameWithoutExtension(filePath)}";
        // The path segment check is needed because ContainsToken does not split on directory
        // separators, so "VR/clip" would stay a single token.
        var hasVrToken = ContainsToken(value, "vr") ||
                         ContainsToken(value, "vr180") ||
                         ContainsToken(value, "vr360") ||
                         category.Equals("VR", StringComparison.OrdinalIgnoreCase) ||
                         PathContainsVrSegment(relativePath);

        if (!hasVrToken)
        {
            return VrDetectionResult.Default2D;
        }

        var videoMode = DetectVideoMode(value);
        var stereoLayout = DetectStereoLayout(value, videoMode, width, height);
        return new VrDetectionResult(videoMode, "Equirectangular", stereoLayout);
    }

    public static bool ShouldApply(MediaItem item, VrDetectionResult detection)
    {
        if (!detection.IsVr)
        {
            return false;
        }

        // Testing for blank first keeps a null VideoMode away from Equals. One unset or flat field
        // is enough to overwrite all three.
        return string.IsNullOrWhiteSpace(item.VideoMode) ||
               item.VideoMode.Equals("2D", StringComparison.OrdinalIgnoreCase) ||
               item.Projection.Equals("Flat", StringComparison.OrdinalIgnoreCase) ||
               string.IsNullOrWhiteSpace(item.Projection) ||
               string.IsNullOrWhiteSpace(item.StereoLayout);
    }

    public static void Apply(MediaItem item, VrDetectionResult detection)
    {
        // Overwrites every field unconditionally, so callers gate it with ShouldApply.
        item.VideoMode = detection.VideoMode;
        item.Projection = detection.Projection;
        item.StereoLayout = detection.StereoLayout;
    }

    private static string DetectVideoMode(string value)
    {
        // Only an explicit 360 marker gives VR360, so a bare "vr" tag means VR180.
        return ContainsToken(value, "360") || ContainsToken(value, "vr360")
            ? "VR360"
            : "VR180";
    }

    private static string DetectStereoLayout(string value, string videoMode, int width, int height)
    {
        // Name hints win over mode and size, and OU is checked first, so a name with both "tb" and
        // "sbs" gives OU.
        if (ContainsToken(value, "ou") ||
            ContainsToken(value, "tb") ||
            value.Contains("over under", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("top bottom", StringComparison.OrdinalIgnoreCase))
        {
            return "OU";
        }

        if (ContainsToken(value, "sbs") ||
            value.Contains("side by side", StringComparison.OrdinalIgnoreCase))
        {
            return "SBS";
        }

        if (videoMode.Equals("VR180", StringComparison.OrdinalIgnoreCase))
        {
            return "SBS";
        }

        // Size therefore decides only for VR360. 7680x1920 gives SBS, 4096x4096 gives OU (8192 <
        // 12288), and 3840x1920 gives None.
        if (width <= 0 || height <= 0)
        {
            return "SBS";
        }

        // An equirectangular 360 frame is 2:1 for one eye, 1:1 for two eyes stacked and 4:1 for two eyes side by side.
        return width >= height * 3 ? "SBS" : width * 2 < height * 3 ? "OU" : "None";
    }

    private static bool PathContainsVrSegment(string relativePath)
    {
        return relativePath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Equals("VR", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsToken(string value, string token)
    {
        // Matches whole tokens, ignoring case, so "my-vr-clip" matches "vr" but "vrcam" does not.
        return value
            .Split(new[] { ' ', '.', '_', '-', '(', ')', '[', ']', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => part.Equals(token, StringComparison.OrdinalIgnoreCase));
    }
}
