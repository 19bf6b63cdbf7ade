/*
 * Builds the list of image files to embed as Matroska attachments for a media item, and writes the
 * chosen attachment names back into the metadata so the two stay matched. Create first clears the
 * poster, backdrop, logo and cast photo references, then tries the poster, backdrop, logo and up
 * to six actor photos, in that order. Each attempt goes through TryCreateSource, which resolves
 * the relative path under the library root, requires the file to exist and accepts only PNG or
 * JPEG extensions. A failed attempt leaves its reference empty and adds nothing. The metadata
 * object is changed in place.
 */
using PririFen.Models;
using PririFen.Models.PortableMetadata;

namespace PririFen.Services;

public sealed class EvrivoEmbeddedArtworkSourceFactory
{
    private const int MaximumActorPhotos = 6;

    public IReadOnlyList<MatroskaAttachmentWriteSource> Create(
        MediaItem item,
        EvrivoMediaMetadata metadata,
        string libraryRoot)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(metadata);

        var sources = new List<MatroskaAttachmentWriteSource>();
        // Clearing first means a reference is non-empty only if a matching source is in the
        // returned list.
        metadata.Artwork.PosterAttachment = "";
        metadata.Artwork.BackdropAttachment = "";
        metadata.Artwork.LogoAttachment = "";

        if (TryCreateSource(
            libraryRoot,
            item.PosterRelativePath,
            "cover",
            "PririFen poster",
            MatroskaAttachmentRole.Poster,
            out var posterSource))
        {
            metadata.Artwork.PosterAttachment = posterSource.AttachmentName;
            sources.Add(posterSource);
        }

        if (TryCreateSource(
            libraryRoot,
            item.BackdropRelativePath,
            "evrivo-backdrop",
            "PririFen backdrop",
            MatroskaAttachmentRole.Backdrop,
            out var backdropSource))
        {
            metadata.Artwork.BackdropAttachment = backdropSource.AttachmentName;
            sources.Add(backdropSource);
        }

        if (TryCreateSource(
            libraryRoot,
            item.LogoRelativePath,
            "evrivo-logo",
            "PririFen logo",
            MatroskaAttachmentRole.Logo,
            out var logoSource))
        {
            metadata.Artwork.LogoAttachment = logoSource.AttachmentName;
            sources.Add(logoSource);
        }

        foreach (var person in metadata.Cast)
        {
            person.PhotoAttachment = "";
        }

        // Paths are pipe-separated and paired with Cast by position, not by name. Empty entries
        // are kept because RemoveEmptyEntries is not set, so positions stay aligned, and a blank
        // entry simply fails TryCreateSource.
        var actorPhotos = item.ActorPhotoRelativePaths.Split(
            '|',
            StringSplitOptions.TrimEntries);
        // For example, 9 paths with 4 cast members gives 4, and 10 paths with 10 cast members
        // gives 6.
        var actorCount = Math.Min(Math.Min(actorPhotos.Length, metadata.Cast.Count), MaximumActorPhotos);
        for (var index = 0; index < actorCount; index++)
        {
            // Two-digit index, so the first photo becomes "evrivo-actor-01" plus the extension,
            // such as "evrivo-actor-01.jpg".
            var attachmentBaseName = $"evrivo-actor-{index + 1:00}";
            var actorName = metadata.Cast[index].Name;
            if (!TryCreateSource(
                libraryRoot,
                actorPhotos[index],
                attachmentBaseName,
                "PririFen actor photo: " + actorName,
                MatroskaAttachmentRole.ActorPhoto,
                out var actorSource))
            {
                // A missing or rejected photo skips only this actor, and later actors keep their
                // own numbered names.
                continue;
            }

            metadata.Cast[index].PhotoAttachment = actorSource.AttachmentName;
            sources.Add(actorSource);
        }

        return sources;
    }

    private static bool TryCreateSource(
        string libraryRoot,
        string relativePath,
        string attachmentBaseName,
        string description,
        MatroskaAttachmentRole role,
        out MatroskaAttachmentWriteSource source)
    {
        // The out value is set to an empty instance first, so callers never receive null even on
        // failure.
        source = new MatroskaAttachmentWriteSource();
        if (string.IsNullOrWhiteSpace(libraryRoot) || string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        try
        {
            // Trailing separators are removed so the prefix check below adds exactly one. For
            // example, "C:\Lib\" becomes "C:\Lib", which gives the prefix "C:\Lib\".
            var rootPath = Path.GetFullPath(libraryRoot).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // GetFullPath collapses ".." segments, and Combine returns an absolute relativePath
            // unchanged, so the prefix check is what keeps the result inside the root.
            var sourcePath = Path.GetFullPath(Path.Combine(rootPath, relativePath));
            // The appended separator stops a sibling such as "C:\Library2" from matching the root
            // "C:\Library". The root itself also fails this check.
            if (!sourcePath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(sourcePath) ||
                !TryGetImageProperties(sourcePath, out var extension, out var mimeType))
            {
                return false;
            }

            source = new MatroskaAttachmentWriteSource
            {
                SourcePath = sourcePath,
                AttachmentName = attachmentBaseName + extension,
                MimeType = mimeType,
                Description = description,
                Role = role
            };
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Bad path syntax, I/O and access errors, and unsupported path formats give false for
            // this one image instead of aborting the whole list.
            return false;
        }
    }

    /// <summary>
    /// Only the extension is checked and the file content is not read. ".jpeg" is normalised to
    /// ".jpg", so the attachment name gets a ".jpg" extension.
    /// </summary>
    private static bool TryGetImageProperties(string path, out string extension, out string mimeType)
    {
        extension = "";
        mimeType = "";
        var pathExtension = Path.GetExtension(path);
        if (pathExtension.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            extension = ".png";
            mimeType = "image/png";
            return true;
        }

        if (pathExtension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            pathExtension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            extension = ".jpg";
            mimeType = "image/jpeg";
            return true;
        }

        return false;
    }
}
