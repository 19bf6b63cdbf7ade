namespace PririFen.Config;

/// <summary>
/// A file name pattern with the placeholders {Title}, {OriginalTitle}, {Year}, {Quality}, {Actors} and * for any text.
/// </summary>
public class ImportMask
{
    public string Pattern { get; set; } = "";

    /// <summary>
    /// Library category the mask applies to; empty applies to all categories.
    /// </summary>
    public string Category { get; set; } = "";

    public bool IsEnabled { get; set; } = true;
}
