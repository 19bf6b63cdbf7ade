/*
 * Holds provider metadata as snapshots, each pairing one provider entity's raw JSON with its
 * provider, entity type and ids, optional season and episode numbers, language, region, retrieval
 * time in UTC and linked media item ids. A bundle is just the list of these snapshots.
 */
namespace PririFen.Services;

public sealed class OnlineMetadataBundle
{
    public List<OnlineMetadataSnapshot> Snapshots { get; } = new();
}

public sealed class OnlineMetadataSnapshot
{
    public string Provider { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string ProviderEntityId { get; set; } = "";
    public string ParentProviderEntityId { get; set; } = "";
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string Language { get; set; } = "";
    public string Region { get; set; } = "";
    public DateTime RetrievedUtc { get; set; } = DateTime.UtcNow;
    public int SchemaVersion { get; set; } = 1;
    public string RawJson { get; set; } = "";
    public List<string> LinkedMediaItemIds { get; set; } = new();
}
