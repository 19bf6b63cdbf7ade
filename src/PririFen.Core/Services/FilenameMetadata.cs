/*
 * Holds the fields read from one name; IsFromImportMask marks title, year and actors taken from a
 * matching import mask instead of the built-in rules.
 */
namespace PririFen.Services;

public sealed class FilenameMetadata
{
    public string Title { get; set; } = "";
    public int? Year { get; set; }
    public string OriginalTitle { get; set; } = "";
    public string Quality { get; set; } = "";
    public string Actors { get; set; } = "";
    public string Dubbing { get; set; } = "";
    public string Subtitles { get; set; } = "";
    public string LanguageInfoDescription { get; set; } = "";
    public bool IsFromImportMask { get; set; }
}
