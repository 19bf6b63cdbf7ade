/*
 * One flat display row for a media item, which keeps the raw FileSize and DurationSeconds
 * alongside their preformatted text versions.
 */
namespace PririFen.Models;

public class DuplicateMediaItemRow
{
    public int GroupNumber { get; set; }
    public string MatchType { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string Title { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string FileSizeText { get; set; } = "";
    public string DurationText { get; set; } = "";
    public long FileSize { get; set; }
    public int DurationSeconds { get; set; }
}
