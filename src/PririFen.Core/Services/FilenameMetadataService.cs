/*
 * Splits a file or folder name into metadata fields. Quality and language markers are read from
 * the whole name in every case. Title, original title, actors and year come from the first enabled
 * import mask whose category fits and whose pattern matches the whole name. Without a matching
 * mask, the title runs up to the earliest year, quality tag or marker. Clean strips markers,
 * quality tags, empty brackets and separators from each extracted text, and the raw name is used
 * when the title comes out blank.
 */
using System.Text.RegularExpressions;
using Evrivo;
using PririFen.Config;

namespace PririFen.Services;

/// <summary>
/// Reads title, year, quality and language markers from a file or folder name, through the user's import masks first.
/// </summary>
public static partial class FilenameMetadataService
{
    public static FilenameMetadata Parse(string path, IEnumerable<ImportMask>? masks = null, string category = "")
    {
        return ParseName(Path.GetFileNameWithoutExtension(path), masks, category);
    }

    /// <summary>
    /// The folder name is used whole, with no extension stripping, so a name like "Movie.2020"
    /// keeps its ".2020".
    /// </summary>
    public static FilenameMetadata Parse(string folderName)
    {
        return ParseName(folderName, null, "");
    }

    private static FilenameMetadata ParseName(string name, IEnumerable<ImportMask>? masks, string category)
    {
        var markers = FindMarkers(name);
        var qualityMatch = QualityRegex().Match(name);
        var metadata = new FilenameMetadata
        {
            Quality = qualityMatch.Success ? NormalizeQuality(qualityMatch.Value) : "",
            Dubbing = JoinLanguages(markers, dubbing: true),
            Subtitles = JoinLanguages(markers, dubbing: false),
            LanguageInfoDescription = string.Join(", ", markers.Select(marker => marker.Text))
        };

        // Masks are tried in order and the first successful match wins. A mask with a blank
        // category applies to every category, and each mask's regex is built anew on every call.
        var maskMatch = (masks ?? [])
            .Where(mask => mask.IsEnabled && !string.IsNullOrWhiteSpace(mask.Pattern))
            .Where(mask => string.IsNullOrWhiteSpace(mask.Category) || mask.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .Select(mask => CreateMaskRegex(mask.Pattern).Match(name))
            .FirstOrDefault(match => match.Success);
        if (maskMatch is not null)
        {
            metadata.IsFromImportMask = true;
            metadata.Title = Clean(maskMatch.Groups["Title"].Value);
            metadata.OriginalTitle = Clean(maskMatch.Groups["OriginalTitle"].Value);
            metadata.Actors = Clean(maskMatch.Groups["Actors"].Value);
            // A mask without {Year} leaves an empty group, so TryParse fails and Year stays null.
            metadata.Year = int.TryParse(maskMatch.Groups["Year"].Value, out var maskYear) ? maskYear : null;
            // Quality from the whole name is replaced only when the mask has a Quality group that
            // matched.
            if (maskMatch.Groups["Quality"].Success)
            {
                metadata.Quality = NormalizeQuality(maskMatch.Groups["Quality"].Value);
            }
        }
        else
        {
            // A year at the very start belongs to the title (e.g. "1917 (2019)").
            var yearMatch = YearRegex().Matches(name).FirstOrDefault(match => match.Index > 0);
            // For "Dune 2021 1080p", the year is at index 5 and the quality at 10, so titleEnd is
            // 5, the title is "Dune" and Year is 2021. For "1917 (2019)", the match at index 6 is
            // chosen, the title "1917 (" loses its trailing "(" in Clean, and the result is
            // "1917".
            metadata.Year = yearMatch is null ? null : int.Parse(yearMatch.Value);
            // When there is no year, quality or marker, DefaultIfEmpty makes the whole name the
            // title.
            var titleEnd = new[] { yearMatch?.Index, qualityMatch.Success ? qualityMatch.Index : null, markers.FirstOrDefault()?.Index }
                .Where(index => index is not null)
                .DefaultIfEmpty(name.Length)
                .Min()!.Value;
            metadata.Title = Clean(name[..titleEnd]);
        }

        if (string.IsNullOrWhiteSpace(metadata.Title))
        {
            metadata.Title = name;
        }

        return metadata;
    }

    private static Regex CreateMaskRegex(string pattern)
    {
        // Split with a capturing group keeps the tokens, so "{Title} ({Year})*" becomes
        // ^(?<Title>.+?)\ \((?<Year>\d{4})\).*$. Literal text and unknown tokens are escaped. The
        // lazy groups give the earlier fields as little text as the anchored match allows.
        var parts = MaskTokenRegex().Split(pattern).Select(part => part switch
        {
            "{Title}" or "{OriginalTitle}" or "{Actors}" => $"(?<{part[1..^1]}>.+?)",
            "{Year}" => @"(?<Year>\d{4})",
            "{Quality}" => @"(?<Quality>[^\s._\-\[\]()]+)",
            "*" => ".*",
            _ => Regex.Escape(part)
        });
        return new Regex("^" + string.Concat(parts) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static List<Marker> FindMarkers(string name)
    {
        // The marker regex has no word boundaries: "Ben Titus" must not read as English subtitles.
        return KnownMediaTags.AudioSubtitleMarkerRegex().Matches(name)
            .Where(match => match.Index == 0 || !char.IsLetterOrDigit(name[match.Index - 1]))
            .Select(match =>
            {
                // The marker regex stops inside words such as "dabing"; the marker text runs to the word's end.
                var end = match.Index + match.Length;
                while (end < name.Length && char.IsLetter(name[end]))
                {
                    end++;
                }

                return new Marker(
                    match.Index,
                    name[match.Index..end],
                    match.Groups["language"].Value.ToUpperInvariant(),
                    match.Groups["kind"].Value.StartsWith("Dab", StringComparison.OrdinalIgnoreCase));
            })
            .ToList();
    }

    private static string JoinLanguages(IEnumerable<Marker> markers, bool dubbing)
    {
        // Duplicate languages are removed in order of first appearance, so markers CZ dub, EN sub,
        // CZ dub give Dubbing "CZ" and Subtitles "EN".
        return string.Join(", ", markers.Where(marker => marker.IsDubbing == dubbing).Select(marker => marker.Language).Distinct());
    }

    private static string NormalizeQuality(string value)
    {
        // "1080P" becomes "1080p", "4k" becomes "4K" (too short for the lowercase branch), and
        // "uhd" becomes "UHD". A mask quality that the regex does not know, such as "WEBRip", is
        // kept as it is.
        return QualityRegex().IsMatch(value)
            ? value.Length > 2 && char.IsDigit(value[0]) ? value.ToLowerInvariant() : value.ToUpperInvariant()
            : value;
    }

    private static string Clean(string value)
    {
        // Dots and underscores become spaces only in text without spaces, so "The.Matrix" becomes
        // "The Matrix" while "Mr. Robot" keeps its dot.
        if (!value.Contains(' '))
        {
            value = value.Replace('.', ' ').Replace('_', ' ');
        }

        // Markers are removed from the end first, so the indexes of earlier markers stay valid.
        foreach (var marker in FindMarkers(value).OrderByDescending(marker => marker.Index))
        {
            value = value.Remove(marker.Index, marker.Text.Length);
        }

        value = QualityRegex().Replace(value, " ");
        value = Regex.Replace(Regex.Replace(value, @"\(\s*\)|\[\s*\]", " "), @"\s+", " ");
        // Leading separators are trimmed, and trailing separators and opening brackets are too,
        // such as the "(" left before a removed year.
        return value.Trim().TrimStart('-', '_', '.', ',', ' ').TrimEnd('-', '_', '.', ',', ' ', '(', '[');
    }

    private sealed record Marker(int Index, string Text, string Language, bool IsDubbing);

    /// <summary>
    /// Matches a standalone year from 1900 to 2099 that is not part of a longer word or number.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d])(?:19|20)\d{2}(?![\p{L}\d])")]
    private static partial Regex YearRegex();

    [GeneratedRegex(@"(?<![\p{L}\d])(?:2160p|1440p|1080p|1080i|720p|576p|480p|4K|UHD)(?![\p{L}\d])", RegexOptions.IgnoreCase)]
    private static partial Regex QualityRegex();

    [GeneratedRegex(@"(\{\w+\}|\*)")]
    private static partial Regex MaskTokenRegex();
}
