/*
 * Result of VR detection; IsVr is true for any video mode other than 2D, ignoring case.
 */
namespace PririFen.Services;

public sealed record VrDetectionResult(string VideoMode, string Projection, string StereoLayout)
{
    public static VrDetectionResult Default2D { get; } = new("2D", "Flat", "None");

    public bool IsVr => !VideoMode.Equals("2D", StringComparison.OrdinalIgnoreCase);
}
