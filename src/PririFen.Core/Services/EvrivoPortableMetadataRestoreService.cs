/*
 * Restores a media item from the metadata embedded in its file.
 * EvrivoPortableMetadataService.ReadAsync supplies the metadata, EvrivoMetadataImportService
 * copies every field whose file value is non-blank, and RestoreArtworkAsync extracts the poster,
 * backdrop, logo and actor photos into folders under the library root. The outcome goes into an
 * EvrivoPortableMetadataRestoreResult and a sync state. For an existing item, the restored fields,
 * artwork paths and state are then written to the database. Errors other than cancellation are
 * recorded in both the result and the state instead of being thrown.
 */
using PririFen.Database;
using PririFen.Models;
using PririFen.Models.PortableMetadata;

namespace PririFen.Services;

/// <summary>
/// Fills a media item from the metadata and artwork embedded in its file.
/// </summary>
public sealed class EvrivoPortableMetadataRestoreService
{
    private readonly EvrivoPortableMetadataService _portableMetadataService = new();

    /// <param name="isNewItem">True for an item not inserted yet: only the in-memory item is filled and it may take
    /// the embedded item id; otherwise the restored values and the sync state are saved to the database.</param>
    public async Task<EvrivoPortableMetadataRestoreResult> RestoreAsync(
        MediaItem item,
        string filePath,
        string libraryRoot,
        DatabaseService databaseService,
        string mkvToolNixPath,
        bool isNewItem,
        CancellationToken cancellationToken = default)
    {
        var result = new EvrivoPortableMetadataRestoreResult();
        // The state starts as Missing with the item's last write date, and it stays Missing when
        // ReadAsync returns null because the file has no embedded metadata.
        var state = new EvrivoMetadataSyncState
        {
            Status = EvrivoMetadataSyncStatus.Missing,
            WriteUtc = item.PortableMetadataLastWriteDate
        };

        try
        {
            var metadata = await _portableMetadataService.ReadAsync(filePath, mkvToolNixPath, cancellationToken);
            if (metadata is not null)
            {
                // An embedded id that another database row already has is ignored, and the new
                // item keeps its own id.
                if (isNewItem && !string.IsNullOrWhiteSpace(metadata.Id) && !databaseService.MediaItemIdExists(metadata.Id))
                {
                    item.Id = metadata.Id;
                }

                var importService = new EvrivoMetadataImportService();
                // Only fields with a non-blank value in the file are applied, so a blank file
                // value leaves the item's current value as it is.
                var restoredKeys = importService.CreateComparison(item, metadata)
                    .Where(field => !string.IsNullOrWhiteSpace(field.FileValue))
                    .Select(field => field.Key)
                    .ToList();
                importService.ApplySelected(item, metadata, restoredKeys);
                await RestoreArtworkAsync(item, metadata, filePath, libraryRoot, mkvToolNixPath, result, cancellationToken);
                result.AnyMetadataRestored = true;

                state.HasPortableMetadata = true;
                state.Status = EvrivoMetadataSyncStatus.InSync;
                state.ReadUtc = DateTime.UtcNow;
                state.SchemaVersion = metadata.SchemaVersion;
                state.Revision = metadata.Revision;
                // The fingerprint is taken after reading and copied to SyncedFingerprint, which
                // marks the file and the stored metadata as matching at this moment.
                state.FileFingerprint = EvrivoPortableMetadataService.CreateFileFingerprint(filePath);
                state.SyncedFingerprint = state.FileFingerprint;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Error = ex.Message;
            state.Status = EvrivoMetadataSyncStatus.Error;
            state.Error = ex.Message;
        }

        // For an existing item the sync state is saved even when nothing was restored, so a
        // Missing or Error status reaches the database.
        if (!isNewItem)
        {
            if (result.AnyMetadataRestored)
            {
                databaseService.UpdateMediaItemPortableMetadata(item);
                databaseService.UpdateMediaItemArtwork(item.Id, item.PosterRelativePath, item.ThumbnailRelativePath);
                databaseService.UpdateMediaItemAdditionalArtwork(item.Id, item.BackdropRelativePath, item.LogoRelativePath);
                databaseService.UpdateMediaItemActorPhotos(item.Id, item.ActorPhotoRelativePaths);
            }

            databaseService.UpdateMediaItemPortableMetadataSyncState(item.Id, state);
        }

        return result;
    }

    private async Task RestoreArtworkAsync(
        MediaItem item,
        EvrivoMediaMetadata metadata,
        string filePath,
        string libraryRoot,
        string mkvToolNixPath,
        EvrivoPortableMetadataRestoreResult result,
        CancellationToken cancellationToken)
    {
        // Maps each requested attachment name to its target subfolder. Names are compared
        // case-insensitively, so names that differ only in case share one entry, and a later
        // request overwrites the earlier folder.
        var directoriesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Request(string attachmentName, string directoryName)
        {
            if (!string.IsNullOrWhiteSpace(attachmentName))
            {
                directoriesByName[attachmentName] = directoryName;
            }
        }

        // For item id "abc", the attachment "poster.jpg" requested for "posters" gives
        // posters/abc-poster.jpg. This works only for names that went through Request; any other
        // name throws KeyNotFoundException.
        string GetRelativePath(string attachmentName) =>
            Path.Combine(directoriesByName[attachmentName], $"{item.Id}-{Path.GetFileName(attachmentName)}");

        Request(metadata.Artwork.PosterAttachment, "posters");
        Request(metadata.Artwork.BackdropAttachment, "backdrops");
        Request(metadata.Artwork.LogoAttachment, "logos");
        // Photos follow the cast order, and blank names stay in the list as slots, so the joined
        // paths line up with actors listed in the same order.
        var actorPhotoNames = metadata.Cast
            .OrderBy(person => person.Order)
            .Select(person => person.PhotoAttachment)
            .ToList();
        actorPhotoNames.ForEach(name => Request(name, "people"));

        // Destinations are absolute paths under libraryRoot. The returned set holds only requested
        // names that the file actually has.
        var extractedNames = await _portableMetadataService.ExtractAttachmentsAsync(
            filePath,
            directoriesByName.ToDictionary(pair => pair.Key, pair => Path.Combine(libraryRoot, GetRelativePath(pair.Key))),
            mkvToolNixPath,
            cancellationToken);
        if (extractedNames.Contains(metadata.Artwork.PosterAttachment))
        {
            item.PosterRelativePath = GetRelativePath(metadata.Artwork.PosterAttachment);
            item.ThumbnailRelativePath = "";
            result.PosterRestored = true;
        }

        if (extractedNames.Contains(metadata.Artwork.BackdropAttachment))
        {
            item.BackdropRelativePath = GetRelativePath(metadata.Artwork.BackdropAttachment);
        }

        if (extractedNames.Contains(metadata.Artwork.LogoAttachment))
        {
            item.LogoRelativePath = GetRelativePath(metadata.Artwork.LogoAttachment);
        }

        // An actor without a photo keeps an empty slot, so that photos stay beside their actors' names.
        var actorPhotoPaths = actorPhotoNames.Select(name => extractedNames.Contains(name) ? GetRelativePath(name) : "").ToList();
        // With a cast of three where only the first and third photos were extracted, the result is
        // "people/abc-a.jpg||people/abc-c.jpg" and a count of 2.
        result.ActorPhotosRestored = actorPhotoPaths.Count(path => path != "");
        // When no photo was extracted, the item keeps its existing actor photo paths.
        if (result.ActorPhotosRestored > 0)
        {
            item.ActorPhotoRelativePaths = string.Join("|", actorPhotoPaths);
        }
    }
}

/// <summary>
/// Carries what one restore achieved. Error stays empty unless a non-cancellation exception was
/// caught.
/// </summary>
public sealed class EvrivoPortableMetadataRestoreResult
{
    public bool AnyMetadataRestored { get; set; }
    public bool PosterRestored { get; set; }
    public int ActorPhotosRestored { get; set; }
    public string Error { get; set; } = "";
}
