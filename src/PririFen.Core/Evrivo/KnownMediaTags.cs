/*
 * Supplies a source-generated, case-insensitive pattern matching a language code followed by a
 * dubbing or subtitle word.
 */
using System.Text.RegularExpressions;

namespace Evrivo;

public static partial class KnownMediaTags
{
    /// <summary>
    /// Spaces and one separator are optional, so "cz_Tit", "EN dab" and "DESubs" all match.
    /// </summary>
    [GeneratedRegex(@"(?<language>CZ|SK|EN|DE|PL|HU)\s*[_\-\s]?\s*(?<kind>Dab|Dabing|Tit|Titulky|Sub|Subs)", RegexOptions.IgnoreCase)]
    public static partial Regex AudioSubtitleMarkerRegex();
}
