/*
 * Holds the properties of a single media stream in init-only properties that are set once at
 * construction. Numbers default to zero and text to empty strings, so an absent value reads as 0
 * or "" rather than null.
 */
namespace PririFen.Services;

public sealed class MediaStreamMetadata
{
    public int Index { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public int BitDepth { get; init; }
    public int Channels { get; init; }
    public bool IsDefault { get; init; }
    public bool IsForced { get; init; }
    public bool IsAttachedPicture { get; init; }
    public string Type { get; init; } = "";
    public string Codec { get; init; } = "";
    public string Profile { get; init; } = "";
    public string Language { get; init; } = "";
    public string Title { get; init; } = "";
    public string PixelFormat { get; init; } = "";
    public string ColorSpace { get; init; } = "";
    public string ColorTransfer { get; init; } = "";
    public string ColorPrimaries { get; init; } = "";
    public string ChannelLayout { get; init; } = "";
}
