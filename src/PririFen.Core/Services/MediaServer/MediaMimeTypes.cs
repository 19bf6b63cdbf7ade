/*
 * Maps a path's extension, compared case-insensitively, to a MIME type string for serving video or
 * image files.
 */
namespace PririFen.Services.MediaServer;

public static class MediaMimeTypes
{
    public static string GetVideoMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mkv" => "video/x-matroska",
            ".mp4" or ".m4v" => "video/mp4",
            ".avi" => "video/x-msvideo",
            ".mpg" or ".mpeg" => "video/mpeg",
            ".mts" or ".m2ts" or ".ts" => "video/mp2t",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            ".wmv" => "video/x-ms-wmv",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Any extension other than .png, .webp or .gif, including none, yields image/jpeg, whereas the
    /// video lookup falls back to application/octet-stream.
    /// </summary>
    public static string GetImageMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
    }
}
