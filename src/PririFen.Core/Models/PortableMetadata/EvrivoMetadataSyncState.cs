/*
 * Records the result of checking a file's portable metadata: a status, UTC times for check, read
 * and write, schema and revision numbers, and two fingerprints. CheckedUtc defaults to the moment
 * the object is created.
 */
namespace PririFen.Models.PortableMetadata;

public enum EvrivoMetadataSyncStatus
{
    NotChecked,
    Missing,
    InSync,
    Error
}

public sealed class EvrivoMetadataSyncState
{
    public bool HasPortableMetadata { get; set; }
    public EvrivoMetadataSyncStatus Status { get; set; } = EvrivoMetadataSyncStatus.NotChecked;
    public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ReadUtc { get; set; }
    public DateTime? WriteUtc { get; set; }
    public int SchemaVersion { get; set; }
    public int Revision { get; set; }
    public string FileFingerprint { get; set; } = "";
    public string SyncedFingerprint { get; set; } = "";
    public string Error { get; set; } = "";
}
