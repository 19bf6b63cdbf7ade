/*
 * Embeds a media item's metadata and artwork into a Matroska file and reads them back by running
 * the MKVToolNix tools through ExternalProcessRunner. WriteAsync serializes the item to a
 * temporary JSON file and lists the existing attachments with mkvmerge -J. It then makes one
 * mkvpropedit call that deletes old evrivo- attachments (and cover attachments when a poster is
 * written) and adds the JSON and artwork sources. The outcome becomes a sync state that is saved
 * to the database and copied onto the item. ReadAsync and ExtractAttachmentsAsync list attachments
 * the same way and extract the wanted ones by id with mkvextract, each tool run limited to five
 * minutes.
 */
using System.Text.Json;
using PririFen.Database;
using PririFen.Models;
using PririFen.Models.PortableMetadata;

namespace PririFen.Services;

/// <summary>
/// Reads and writes PririFen metadata and artwork as Matroska attachments with MKVToolNix.
/// </summary>
public sealed class EvrivoPortableMetadataService
{
    /// <summary>
    /// ReadAsync recognizes embedded metadata only by this name, compared case-insensitively.
    /// Because the name starts with "evrivo-", WriteAsync's delete filter also removes the old copy
    /// before adding the new one.
    /// </summary>
    private const string MetadataAttachmentName = "evrivo-metadata.json";
    private const int CurrentSchemaVersion = 1;

    private static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults give camelCase property names on writing and case-insensitive matching on
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ExternalProcessRunner _processRunner = new();

    public async Task<EvrivoMetadataSyncState> WriteAsync(
        MediaItem item,
        string filePath,
        string libraryRoot,
        DatabaseService databaseService,
        string mkvToolNixPath,
        CancellationToken cancellationToken = default)
    {
        var metadata = CreateMetadata(item);
        var sources = new EvrivoEmbeddedArtworkSourceFactory().Create(item, metadata, libraryRoot);
        // The GUID prefix gives each call its own temporary file; the finally block deletes it.
        var metadataPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{MetadataAttachmentName}");
        // The state starts from the item's stored values, so a failed write keeps the previous
        // dates, schema version and revision and changes only the status and error.
        var state = new EvrivoMetadataSyncState
        {
            HasPortableMetadata = item.HasPortableMetadata,
            ReadUtc = item.PortableMetadataLastReadDate,
            WriteUtc = item.PortableMetadataLastWriteDate,
            SchemaVersion = item.PortableMetadataSchemaVersion,
            Revision = item.PortableMetadataRevision
        };

        try
        {
            await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken);
            // Existing attachments named "cover" (with any extension) are deleted only when a
            // poster source is being added; otherwise the file's own cover stays.
            var replacesCover = sources.Any(source => source.Role == MatroskaAttachmentRole.Poster);
            var arguments = new List<string> { filePath };
            // Listing the attachments first means an unreadable file throws
            // InvalidOperationException, which is caught below, before mkvpropedit runs.
            foreach (var name in (await GetAttachmentsAsync(filePath, mkvToolNixPath, cancellationToken))
                .Select(attachment => attachment.Name)
                .Where(name => name.StartsWith("evrivo-", StringComparison.OrdinalIgnoreCase) ||
                    (replacesCover && Path.GetFileNameWithoutExtension(name).Equals("cover", StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.Ordinal))
            {
                // Each name to delete adds one "--delete-attachment name:<name>" pair to the same
                // argument list that later holds the additions, so a single mkvpropedit run does
                // both.
                arguments.AddRange(["--delete-attachment", "name:" + name]);
            }

            arguments.AddRange(CreateAddAttachmentArguments(metadataPath, MetadataAttachmentName, "application/json", "PririFen metadata"));
            foreach (var source in sources)
            {
                arguments.AddRange(CreateAddAttachmentArguments(source.SourcePath, source.AttachmentName, source.MimeType, source.Description));
            }

            // A failing exit status leaves the previous dates and revision in the state, sets the
            // status to Error, and records the tool's error text.
            var result = await _processRunner.RunAsync(FindTool(mkvToolNixPath, "mkvpropedit"), arguments, ToolTimeout, cancellationToken);
            if (result.IsSuccess)
            {
                state.HasPortableMetadata = true;
                state.Status = EvrivoMetadataSyncStatus.InSync;
                state.WriteUtc = DateTime.UtcNow;
                state.SchemaVersion = metadata.SchemaVersion;
                state.Revision = metadata.Revision;
                // The fingerprint is taken after mkvpropedit has changed the file, so it reflects
                // the file's new size and write time.
                state.FileFingerprint = CreateFileFingerprint(filePath);
                state.SyncedFingerprint = state.FileFingerprint;
            }
            else
            {
                state.Status = EvrivoMetadataSyncStatus.Error;
                state.Error = GetError(result);
            }
        }
        catch (InvalidOperationException exception)
        {
            // mkvmerge cannot read the file (missing or damaged): recorded as a failed write, as a file that is no MKV is.
            state.Status = EvrivoMetadataSyncStatus.Error;
            state.Error = exception.Message;
        }
        finally
        {
            // The temporary file is removed on every outcome, including cancellation; File.Delete
            // does not throw when the file was never written.
            File.Delete(metadataPath);
        }

        // The database and the in-memory item get the same state. Cancellation and exceptions
        // other than InvalidOperationException propagate and skip both updates.
        databaseService.UpdateMediaItemPortableMetadataSyncState(item.Id, state);
        ApplySyncState(item, state);
        return state;
    }

    /// <summary>
    /// Returns the metadata embedded in the file, or null when the file has none.
    /// </summary>
    public async Task<EvrivoMediaMetadata?> ReadAsync(
        string filePath,
        string mkvToolNixPath,
        CancellationToken cancellationToken = default)
    {
        var attachments = await GetAttachmentsAsync(filePath, mkvToolNixPath, cancellationToken);
        // Without the metadata attachment, only mkvmerge runs and mkvextract is never started.
        if (!attachments.Any(attachment => attachment.Name.Equals(MetadataAttachmentName, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var metadataPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{MetadataAttachmentName}");
        try
        {
            // The attachment list already read is passed on, so mkvmerge does not run a second
            // time.
            await ExtractAttachmentsAsync(
                filePath,
                attachments,
                new Dictionary<string, string> { [MetadataAttachmentName] = metadataPath },
                mkvToolNixPath,
                cancellationToken);
            await using var stream = File.OpenRead(metadataPath);
            // A JSON literal null in the attachment makes this return null, which callers treat
            // the same as no metadata.
            return await JsonSerializer.DeserializeAsync<EvrivoMediaMetadata>(stream, JsonOptions, cancellationToken);
        }
        finally
        {
            File.Delete(metadataPath);
        }
    }

    /// <summary>
    /// Extracts those of the named attachments that the file has to the given destination paths.
    /// </summary>
    /// <returns>Names of the extracted attachments.</returns>
    public async Task<IReadOnlySet<string>> ExtractAttachmentsAsync(
        string filePath,
        IReadOnlyDictionary<string, string> destinationPathsByName,
        string mkvToolNixPath,
        CancellationToken cancellationToken = default)
    {
        // This public overload lists the attachments itself: one mkvmerge run, followed by at most
        // one mkvextract run.
        var attachments = await GetAttachmentsAsync(filePath, mkvToolNixPath, cancellationToken);
        return await ExtractAttachmentsAsync(filePath, attachments, destinationPathsByName, mkvToolNixPath, cancellationToken);
    }

    /// <summary>
    /// Revision is the stored revision plus one, so a stored 3 is written as 4. A runtime of 95
    /// minutes becomes 5700 seconds, and a rating of 0 or less becomes null. A MediaType of
    /// "Series" in any case maps to "episode" and everything else to "movie". Cast order comes from
    /// the position in the comma-separated actors, so "A, B" gives 0 and 1, which the restore side
    /// uses to order photos.
    /// </summary>
    private static EvrivoMediaMetadata CreateMetadata(MediaItem item)
    {
        var actors = Split(item.Actors);
        var metadata = new EvrivoMediaMetadata
        {
            SchemaVersion = CurrentSchemaVersion,
            Revision = item.PortableMetadataRevision + 1,
            Id = item.Id,
            Title = item.Title,
            OriginalTitle = item.OriginalTitle,
            Description = item.Description,
            Tagline = item.Tagline,
            MediaType = item.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase) ? "episode" : "movie",
            Year = item.Year,
            RuntimeSeconds = item.RuntimeMinutes * 60,
            CommunityRating = item.TmdbRating > 0 ? item.TmdbRating : null,
            Genres = Split(item.Genre),
            Countries = Split(item.Country),
            Languages = Split(item.OriginalLanguage),
            Dubbing = Split(item.Dubbing),
            Subtitles = Split(item.Subtitles),
            Studios = Split(item.Studio),
            Directors = Split(item.Director).Select(name => new EvrivoMetadataPerson { Name = name }).ToList(),
            Cast = actors.Select((name, index) => new EvrivoMetadataPerson { Name = name, Order = index }).ToList(),
            Vr = new EvrivoVrMetadata
            {
                VideoMode = item.VideoMode,
                Projection = item.Projection,
                StereoLayout = item.StereoLayout
            }
        };

        // External ids are written only for positive numeric ids and non-blank IMDb ids, formatted
        // with the invariant culture.
        if (item.TmdbId > 0)
        {
            metadata.ExternalIds["tmdb"] = item.TmdbId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (item.TvmazeId > 0)
        {
            metadata.ExternalIds["tvmaze"] = item.TvmazeId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrWhiteSpace(item.ImdbId))
        {
            metadata.ExternalIds["imdb"] = item.ImdbId;
        }

        // Only episodes carry the series block; movies leave Series unset.
        if (metadata.MediaType == "episode")
        {
            metadata.Series = new EvrivoSeriesMetadata
            {
                Title = item.SeriesTitle,
                SeasonNumber = item.SeasonNumber,
                SeasonTitle = item.SeasonTitle,
                EpisodeNumber = item.EpisodeNumber,
                EpisodeTitle = item.EpisodeTitle
            };
        }

        return metadata;
    }

    /// <summary>
    /// For a file of 1000 bytes whose UTC write time is 5 ticks, this gives "1000-5", so any change
    /// in size or write time changes the fingerprint. A missing file makes Length throw
    /// FileNotFoundException.
    /// </summary>
    public static string CreateFileFingerprint(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        return $"{fileInfo.Length}-{fileInfo.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// Copies every state field onto the item, so the in-memory item matches what was just saved
    /// for it.
    /// </summary>
    private static void ApplySyncState(MediaItem item, EvrivoMetadataSyncState state)
    {
        item.HasPortableMetadata = state.HasPortableMetadata;
        item.PortableMetadataSyncStatus = state.Status.ToString();
        item.PortableMetadataLastCheckedDate = state.CheckedUtc;
        item.PortableMetadataLastReadDate = state.ReadUtc;
        item.PortableMetadataLastWriteDate = state.WriteUtc;
        item.PortableMetadataSchemaVersion = state.SchemaVersion;
        item.PortableMetadataRevision = state.Revision;
        item.PortableMetadataFileFingerprint = state.FileFingerprint;
        item.PortableMetadataSyncedFingerprint = state.SyncedFingerprint;
        item.PortableMetadataLastError = state.Error;
    }

    /// <summary>
    /// Names are matched case-insensitively, and names the file lacks are skipped. Each kept name
    /// adds one id:path pair to mkvextract's attachments mode, and its destination directory is
    /// created first. If nothing matches, no process runs and the empty set is returned. A failing
    /// run throws InvalidOperationException with the tool's error text instead of returning partial
    /// names.
    /// </summary>
    private async Task<IReadOnlySet<string>> ExtractAttachmentsAsync(
        string filePath,
        IReadOnlyList<MatroskaAttachment> attachments,
        IReadOnlyDictionary<string, string> destinationPathsByName,
        string mkvToolNixPath,
        CancellationToken cancellationToken)
    {
        var extractedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var arguments = new List<string> { filePath, "attachments" };
        foreach (var (name, destinationPath) in destinationPathsByName)
        {
            var attachment = attachments.FirstOrDefault(value => value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (attachment is null)
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            arguments.Add($"{attachment.Id}:{destinationPath}");
            extractedNames.Add(name);
        }

        if (extractedNames.Count == 0)
        {
            return extractedNames;
        }

        var result = await _processRunner.RunAsync(FindTool(mkvToolNixPath, "mkvextract"), arguments, ToolTimeout, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(GetError(result));
        }

        return extractedNames;
    }

    private async Task<IReadOnlyList<MatroskaAttachment>> GetAttachmentsAsync(
        string filePath,
        string mkvToolNixPath,
        CancellationToken cancellationToken)
    {
        // mkvmerge -J prints identification JSON, which is parsed before the success check because
        // its error messages are inside it.
        var result = await _processRunner.RunAsync(FindTool(mkvToolNixPath, "mkvmerge"), ["-J", filePath], ToolTimeout, cancellationToken);
        using var document = JsonDocument.Parse(result.StandardOutput);
        if (!result.IsSuccess)
        {
            // mkvmerge -J prints its errors inside the JSON on standard output.
            throw new InvalidOperationException(string.Join(" ", document.RootElement.GetProperty("errors").EnumerateArray()
                .Select(error => error.GetString()?.Trim())));
        }

        // A file without an "attachments" property gives an empty list, and a missing file_name
        // becomes "".
        return document.RootElement.TryGetProperty("attachments", out var attachments)
            ? attachments.EnumerateArray()
                .Select(attachment => new MatroskaAttachment(
                    attachment.GetProperty("id").GetInt32(),
                    attachment.GetProperty("file_name").GetString() ?? ""))
                .ToList()
            : [];
    }

    /// <summary>
    /// The name, MIME type and description options come before the --add-attachment they apply to.
    /// </summary>
    private static IEnumerable<string> CreateAddAttachmentArguments(string sourcePath, string name, string mimeType, string description)
    {
        return
        [
            "--attachment-name", name,
            "--attachment-mime-type", mimeType,
            "--attachment-description", description,
            "--add-attachment", sourcePath
        ];
    }

    /// <summary>
    /// The directory comes from the configured MKVToolNix location, and ".exe" is added on Windows,
    /// so "mkvmerge" becomes mkvmerge.exe.
    /// </summary>
    private static string FindTool(string mkvToolNixPath, string toolName)
    {
        return Path.Combine(
            BundledToolPaths.ResolveConfiguredLocation(mkvToolNixPath),
            OperatingSystem.IsWindows() ? toolName + ".exe" : toolName);
    }

    /// <summary>
    /// Standard error is preferred; standard output serves when standard error is blank.
    /// </summary>
    private static string GetError(ExternalProcessResult result)
    {
        return string.IsNullOrWhiteSpace(result.StandardError)
            ? result.StandardOutput.Trim()
            : result.StandardError.Trim();
    }

    /// <summary>
    /// "Drama, , Comedy " gives ["Drama", "Comedy"], and an empty string gives an empty list.
    /// </summary>
    private static List<string> Split(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Id selects the attachment for mkvextract; Name is what callers match against.
    /// </summary>
    private sealed record MatroskaAttachment(int Id, string Name);
}
