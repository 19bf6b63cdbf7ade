/*
 * Builds and parses DLNA object IDs made of a short prefix followed by dot-separated fields, where
 * text fields are UTF-8 bytes in unpadded Base64Url and numbers stay plain integers. Each Create
 * method has a TryParse partner that checks the same prefix and field count. The Base64Url
 * alphabet has no '.', so splitting on '.' never cuts inside an encoded field. Series, season,
 * movie-view and genre IDs share TryParseContainerId, while media and year IDs have their own
 * parsers.
 */
using System.Globalization;
using System.Text;

namespace PririFen.Services.MediaServer;

/// <summary>
/// スマートTV側から見える安定したDLNA ObjectIDを作る。
/// </summary>
public static class DlnaObjectId
{
    /// <summary>
    /// Parsers match these prefixes ordinally, so an ID of one kind is rejected by another kind's
    /// parser.
    /// </summary>
    private const string MediaPrefix = "m.";
    private const string SeriesPrefix = "s.";
    private const string SeasonPrefix = "n.";
    private const string MovieViewPrefix = "v.";
    private const string GenrePrefix = "g.";
    private const string YearPrefix = "y.";

    /// <summary>
    /// DLNAのコンテンツディレクトリIDを作る。
    /// 作る最後のステップとして、Base64Urlでエンコードします。
    /// </summary>
    public static string CreateMediaId(string libraryId, string mediaItemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaItemId);
        // Values are trimmed before encoding, so parsing returns the trimmed text; for example
        // "ab" encodes to "YWI", giving "m.YWI.YWI".
        return MediaPrefix + Encode(libraryId) + "." + Encode(mediaItemId);
    }

    public static bool TryParseMediaId(string? objectId, out string libraryId, out string mediaItemId)
    {
        libraryId = "";
        mediaItemId = "";
        if (string.IsNullOrWhiteSpace(objectId) || !objectId.StartsWith(MediaPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = objectId[MediaPrefix.Length..].Split('.');
        // Blank decoded values are rejected, matching the argument checks in CreateMediaId.
        if (parts.Length != 2 || !TryDecode(parts[0], out libraryId) || !TryDecode(parts[1], out mediaItemId)
            || string.IsNullOrWhiteSpace(libraryId) || string.IsNullOrWhiteSpace(mediaItemId))
        {
            // Both outputs are reset because TryDecode may already have filled one before a later
            // check failed.
            libraryId = mediaItemId = "";
            return false;
        }
        return true;
    }

    /// <summary>
    /// ディレクトリを作るためのIDも含みます。
    /// 全てをBase64でエンコードするようにして、入力文字に制限を設けない。
    /// </summary>
    public static string CreateSeriesId(string category, string seriesTitle) => SeriesPrefix + Encode(category) + "." + Encode(seriesTitle);

    public static bool TryParseSeriesId(string? objectId, out string category, out string seriesTitle) =>
        TryParseContainerId(objectId, SeriesPrefix, out category, out seriesTitle, out _);

    /// <summary>
    /// The season number is a third field that is not encoded; TryParseContainerId reads it back
    /// with int.TryParse.
    /// </summary>
    public static string CreateSeasonId(string category, string seriesTitle, int seasonNumber) =>
        $"{SeasonPrefix}{Encode(category)}.{Encode(seriesTitle)}.{seasonNumber}";

    public static bool TryParseSeasonId(string? objectId, out string category, out string seriesTitle, out int seasonNumber) =>
        TryParseContainerId(objectId, SeasonPrefix, out category, out seriesTitle, out seasonNumber);

    public static string CreateMovieViewId(string category, string view) => MovieViewPrefix + Encode(category) + "." + Encode(view);

    public static bool TryParseMovieViewId(string? objectId, out string category, out string view) =>
        TryParseContainerId(objectId, MovieViewPrefix, out category, out view, out _);

    public static string CreateGenreId(string category, string genre) => GenrePrefix + Encode(category) + "." + Encode(genre);

    public static bool TryParseGenreId(string? objectId, out string category, out string genre) =>
        TryParseContainerId(objectId, GenrePrefix, out category, out genre, out _);

    public static string CreateYearId(string category, int year) => $"{YearPrefix}{Encode(category)}.{year}";

    public static bool TryParseYearId(string? objectId, out string category, out int year)
    {
        category = "";
        year = 0;
        if (string.IsNullOrWhiteSpace(objectId) || !objectId.StartsWith(YearPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = objectId[YearPrefix.Length..].Split('.');
        // Year IDs have only one encoded field, so they cannot use TryParseContainerId, which
        // needs two encoded fields.
        return parts.Length == 2 && TryDecode(parts[0], out category) && !string.IsNullOrWhiteSpace(category)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out year);
    }

    private static bool TryParseContainerId(string? objectId, string prefix, out string category, out string seriesTitle, out int seasonNumber)
    {
        category = "";
        seriesTitle = "";
        seasonNumber = 0;
        if (string.IsNullOrWhiteSpace(objectId) || !objectId.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var parts = objectId[prefix.Length..].Split('.');
        // Only the season prefix carries a third field; every other prefix expects exactly two.
        var expectedParts = prefix == SeasonPrefix ? 3 : 2;
        if (parts.Length != expectedParts || !TryDecode(parts[0], out category) || !TryDecode(parts[1], out seriesTitle)
            || string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(seriesTitle))
        {
            category = "";
            seriesTitle = "";
            return false;
        }

        // For non-season prefixes this short-circuits to true and seasonNumber stays 0.
        return prefix != SeasonPrefix || int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out seasonNumber);
    }

    private static string Encode(string value)
    {
        // Turns standard Base64 into the URL-safe form by dropping '=' padding and mapping '+' to
        // '-' and '/' to '_'.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value.Trim())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool TryDecode(string value, out string result)
    {
        result = "";
        try
        {
            var normalized = value.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four, for example "YWI" (length 3) gets (4 - 3) %
            // 4 = 1 '=', while a length of 4 gets none.
            normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
            result = Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
            return true;
        }
        catch (FormatException)
        {
            // A field whose length leaves a remainder of one, or that holds non-Base64 characters,
            // makes FromBase64String throw, which is reported as a failed parse.
            return false;
        }
    }
}
