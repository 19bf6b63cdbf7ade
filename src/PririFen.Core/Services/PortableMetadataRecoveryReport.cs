/*
 * Holds the outcome of a portable metadata recovery: the media scan result plus one result per
 * item, with totals derived from the item list.
 */
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services;

public sealed class PortableMetadataRecoveryReport
{
    public PortableMetadataRecoveryReport(
        MediaScanResult scanResult,
        IReadOnlyList<PortableMetadataRecoveryItemResult> items)
    {
        ScanResult = scanResult;
        Items = items;
    }

    public MediaScanResult ScanResult { get; }

    public IReadOnlyList<PortableMetadataRecoveryItemResult> Items { get; }

    /// <summary>
    /// Each total is worked out again on every read by scanning Items.
    /// </summary>
    public int RestoredItems => Items.Count(item => item.Status == PortableMetadataRecoveryItemStatus.Restored);

    public int NoMetadataItems => Items.Count(item => item.Status == PortableMetadataRecoveryItemStatus.NoMetadata);

    public int MissingFiles => Items.Count(item => item.Status == PortableMetadataRecoveryItemStatus.MissingFile);

    public int FailedItems => Items.Count(item => item.Status == PortableMetadataRecoveryItemStatus.Failed);

    public int RestoredPosters => Items.Count(item => item.PosterRestored);

    /// <summary>
    /// Summed rather than counted: an item that restored three actor photos adds three, while
    /// RestoredPosters adds at most one per item.
    /// </summary>
    public int RestoredActorPhotos => Items.Sum(item => item.ActorPhotosRestored);
}
