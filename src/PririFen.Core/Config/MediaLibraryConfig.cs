/*
 * Describes one media library folder. Only Id, Name, RootPath and the two flags are serialized;
 * System.Text.Json skips the [JsonIgnore] members, which carry computed or runtime status.
 */
using System.Text.Json.Serialization;

namespace PririFen.Config;

public class MediaLibraryConfig
{
    /// <summary>
    /// Each new instance gets a fresh hyphenated GUID string, and a deserialized value overwrites
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string RootPath { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public bool IsReadOnly { get; set; }

    [JsonIgnore]
    public string DatabasePath => string.IsNullOrWhiteSpace(RootPath) ? "" : Path.Combine(RootPath, "database.sqlite");

    [JsonIgnore]
    public bool IsPathAvailable { get; set; }

    [JsonIgnore]
    public bool DatabaseExists { get; set; }

    [JsonIgnore]
    public int ItemCount { get; set; }

    [JsonIgnore]
    public string ItemCountText { get; set; } = "";

    [JsonIgnore]
    public long LibrarySizeBytes { get; set; }

    [JsonIgnore]
    public string LibrarySizeText { get; set; } = "";

    [JsonIgnore]
    public string PathStatusText { get; set; } = "";

    [JsonIgnore]
    public string DatabaseStatusText { get; set; } = "";
}
