/*
 * Parses one HTTP byte range against a known content length and clamps it to the content.
 */
using System.Globalization;

namespace PririFen.Services.MediaServer;

/// <summary>
/// One inclusive byte range of an HTTP Range header ("bytes=start-end", "bytes=start-" or "bytes=-suffix").
/// </summary>
public readonly record struct HttpByteRange(long Start, long End)
{
    /// <summary>
    /// Bounds are inclusive, so Start 0 and End 99 give 100 bytes.
    /// </summary>
    public long Length => End - Start + 1;

    public static bool TryParse(string header, long length, out HttpByteRange range)
    {
        range = default;
        var value = header.Trim();
        // Requests for more than one range are rejected rather than served.
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || value.Contains(','))
        {
            return false;
        }

        var parts = value["bytes=".Length..].Split('-', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        long start;
        long end = length - 1;
        if (parts[0].Length == 0)
        {
            // A suffix range counts back from the end. With length 1000, "bytes=-200" gives
            // 800–999, and a suffix longer than the content starts at 0.
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var suffixLength) || suffixLength == 0)
            {
                return false;
            }

            start = Math.Max(length - suffixLength, 0);
        }
        else
        {
            if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out start))
            {
                return false;
            }

            if (parts[1].Length > 0)
            {
                if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var lastByte))
                {
                    return false;
                }

                // An end past the content is clamped: with length 1000, "bytes=900-1500" gives
                // 900–999, and "bytes=500-" gives 500–999.
                end = Math.Min(lastByte, end);
            }
        }

        // Fails when the start is at or past the end of the content, when the end is before the
        // start, and for an empty content, where end is -1.
        if (start >= length || end < start)
        {
            return false;
        }

        range = new HttpByteRange(start, end);
        return true;
    }
}
