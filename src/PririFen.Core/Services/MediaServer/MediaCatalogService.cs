/*
 * Builds and serves a browsable catalog of media items from enabled libraries whose share is
 * enabled and lists at least one category. Refresh runs on a worker thread and reads each
 * library's database, keeping items in shared categories. It resolves their file paths, drops
 * every item whose object id occurs more than once, stamps a new version, and publishes the
 * snapshot with an object-id lookup. Browse filters, sorts and pages whichever snapshot is
 * current, and TryGetItem resolves one object id against the lookup. _snapshot and
 * _itemsByObjectId are always read and replaced together under _snapshotLock, while _version is
 * advanced with Interlocked.
 */
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services.MediaServer;

public sealed class MediaCatalogItem
{
    public required string ObjectId { get; init; }
    public required string LibraryId { get; init; }
    public required string LibraryName { get; init; }
    public required string LibraryRoot { get; init; }
    public required string DatabasePath { get; init; }
    public required MediaItem MediaItem { get; init; }
    public string MediaPath { get; init; } = "";
    public string PosterPath { get; init; } = "";
    public string BackdropPath { get; init; } = "";
    public string SeasonPosterPath { get; init; } = "";
    public string ThumbnailPath { get; init; } = "";
    public IReadOnlyList<string> ActorPhotoPaths { get; init; } = [];
    public IReadOnlyList<string> SubtitlePaths { get; init; } = [];

    /// <summary>
    /// Checks the disk on every read, so the answer can change after the snapshot was built.
    /// </summary>
    public bool IsMediaAvailable =>
        !string.IsNullOrWhiteSpace(MediaPath) && File.Exists(MediaPath);
}

public sealed class MediaCatalogLibrary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string RootPath { get; init; }
    public required IReadOnlyList<string> SharedCategories { get; init; }
    public int ItemCount { get; init; }
}

public sealed class MediaCatalogSnapshot
{
    public long Version { get; init; }
    public DateTime RefreshedAtUtc { get; init; }
    public IReadOnlyList<MediaCatalogLibrary> Libraries { get; init; } = [];
    public IReadOnlyList<MediaCatalogItem> Items { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];
    public IReadOnlyDictionary<string, string> Texts { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// Immutable browsing filters for reading one page of the catalog.
/// </summary>
public sealed class MediaCatalogQuery
{
    public IReadOnlyCollection<string> LibraryIds { get; init; } = [];
    public IReadOnlyCollection<string> Categories { get; init; } = [];
    public IReadOnlyCollection<string> MediaTypes { get; init; } = [];
    public string SearchText { get; init; } = "";
    public bool? IsFavorite { get; init; }
    public bool InProgressOnly { get; init; }
    public int StartingIndex { get; init; }
    /// <summary>
    /// Browse treats zero or a negative count as no limit and returns everything from StartingIndex
    /// on.
    /// </summary>
    public int RequestedCount { get; init; } = 50;
}

public sealed class MediaCatalogPage
{
    public required IReadOnlyList<MediaCatalogItem> Items { get; init; }
    public int NumberReturned => Items.Count;
    public int TotalMatches { get; init; }
    /// <summary>
    /// Carries the version of the snapshot the page was cut from.
    /// </summary>
    public long UpdateId { get; init; }
}

/// <summary>
/// Builds an immutable DLNA catalog from configured library databases and the
/// per-library share whitelist. Callers may use snapshot reads on any thread;
/// refreshes publish a new snapshot atomically so Update IDs advance exactly
/// once per completed catalog version.
/// </summary>
public sealed class MediaCatalogService : IMediaCatalogService
{
    private readonly Func<AppConfig> _configProvider;
    private readonly Func<AppConfig, IEnumerable<MediaCatalogShare>> _shareProvider;
    private long _version;
    private readonly object _snapshotLock = new();
    /// <summary>
    /// The initial empty snapshot has Version 0, so the first completed refresh, numbered 1, always
    /// replaces it.
    /// </summary>
    private MediaCatalogSnapshot _snapshot = new();
    private IReadOnlyDictionary<string, MediaCatalogItem> _itemsByObjectId =
        new Dictionary<string, MediaCatalogItem>(StringComparer.Ordinal);

    public MediaCatalogService(
        Func<AppConfig> configProvider,
        Func<AppConfig, IEnumerable<MediaCatalogShare>>? shareProvider = null)
    {
        _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
        // Without an explicit provider, shares come straight from the DLNA section of the
        // configuration passed in.
        _shareProvider = shareProvider ?? (config => config.Dlna.LibraryShares.Select(share =>
            new MediaCatalogShare(share.LibraryId, share.IsEnabled, share.Categories)));
    }

    public MediaCatalogSnapshot CurrentSnapshot
    {
        get
        {
            lock (_snapshotLock)
            {
                return _snapshot;
            }
        }
    }

    public Task<MediaCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The token can stop the work before it starts and is checked again before each library,
        // and any exception from Refresh surfaces through the returned task.
        return Task.Run(() => Refresh(cancellationToken), cancellationToken);
    }

    public MediaCatalogPage Browse(MediaCatalogQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The snapshot is read once, so filtering, counting and UpdateId all refer to one version
        // even if a refresh publishes meanwhile.
        var snapshot = CurrentSnapshot;
        IEnumerable<MediaCatalogItem> filtered = snapshot.Items;
        // An empty filter set applies no filtering; a non-empty one keeps only items whose value
        // is in the set, ignoring case.
        filtered = ApplySetFilter(filtered, query.LibraryIds, item => item.LibraryId);
        filtered = ApplySetFilter(
            filtered,
            query.Categories,
            item => item.MediaItem.Category);
        filtered = ApplySetFilter(
            filtered,
            query.MediaTypes,
            item => item.MediaItem.MediaType);

        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            var searchText = query.SearchText.Trim();
            // An item matches if the trimmed text appears in any of the four fields, compared with
            // current-culture case-insensitive rules.
            filtered = filtered.Where(item =>
                item.MediaItem.Title.Contains(searchText,StringComparison.CurrentCultureIgnoreCase) ||
                item.MediaItem.OriginalTitle.Contains(searchText,StringComparison.CurrentCultureIgnoreCase) ||
                item.MediaItem.Actors.Contains(searchText,StringComparison.CurrentCultureIgnoreCase) ||
                item.MediaItem.Director.Contains(searchText,StringComparison.CurrentCultureIgnoreCase));
        }

        if (query.IsFavorite.HasValue)
        {
            filtered = filtered.Where(item => item.MediaItem.IsFavorite == query.IsFavorite.Value);
        }

        if (query.InProgressOnly)
        {
            // Items with position 0 or with a position at or beyond the duration are excluded, for
            // example 3600 of 3600 seconds.
            filtered = filtered.Where(item =>
                item.MediaItem.LastPlaybackPositionSeconds > 0 &&
                item.MediaItem.DurationSeconds > item.MediaItem.LastPlaybackPositionSeconds);
        }

        // Titles can repeat, so ties are broken by object id to keep the order, and therefore
        // paging, stable between calls.
        var ordered = filtered
            .OrderBy(item => item.MediaItem.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.ObjectId, StringComparer.Ordinal)
            .ToList();

        // With 100 matches, a start of -5 becomes 0 and a start of 120 becomes 100, giving an
        // empty page that still reports 100 total matches.
        var start = Math.Clamp(query.StartingIndex, 0, ordered.Count);
        var page = query.RequestedCount <= 0
            ? ordered.Skip(start).ToList()
            : ordered.Skip(start).Take(query.RequestedCount).ToList();
        return new MediaCatalogPage
        {
            Items = page,
            TotalMatches = ordered.Count,
            UpdateId = snapshot.Version
        };
    }

    public bool TryGetItem(string objectId, out MediaCatalogItem? item)
    {
        item = null;
        // Ids that do not parse as media ids are rejected before the lock is taken.
        if (!DlnaObjectId.TryParseMediaId(
            objectId,
            out var libraryId,
            out var mediaId))
        {
            return false;
        }

        lock (_snapshotLock)
        {
            if (!_itemsByObjectId.TryGetValue(objectId, out item))
            {
                return false;
            }

            // Besides the lookup hit, the library and media ids parsed from the object id must
            // match the item's own, ignoring case.
            return item.LibraryId.Equals(
                    libraryId,
                    StringComparison.OrdinalIgnoreCase) &&
                item.MediaItem.Id.Equals(mediaId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private MediaCatalogSnapshot Refresh(CancellationToken cancellationToken)
    {
        var config = _configProvider();
        // Two enabled shares for the same library id, in any case, make ToDictionary throw, which
        // fails the whole refresh.
        var sharesByLibrary = _shareProvider(config)
            .Where(share => share.IsEnabled && share.Categories.Count > 0)
            .ToDictionary(
                share => share.LibraryId,
                StringComparer.OrdinalIgnoreCase);
        var items = new List<MediaCatalogItem>();
        var libraryStates = new List<MediaCatalogLibrary>();
        var errors = new List<string>();

        // Disabled libraries and libraries without a usable share are skipped silently and leave
        // no library entry or error.
        foreach (var library in config.Libraries.Where(library => library.IsEnabled))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!sharesByLibrary.TryGetValue(library.Id, out var share))
            {
                continue;
            }

            var categories = share.Categories.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A missing database is recorded as an error and the library is left out, while other
            // libraries still load.
            if (!File.Exists(library.DatabasePath))
            {
                errors.Add($"{library.Name}: database.sqlite was not found.");
                continue;
            }

            try
            {
                // Only I/O, access and SQLite errors are caught here; any other exception aborts
                // the refresh and nothing is published.
                var database = new DatabaseService(library.DatabasePath);
                var libraryItems = database.GetAllMediaItems()
                    .Where(mediaItem => categories.Contains(mediaItem.Category))
                    .Select(mediaItem => CreateCatalogItem(library, mediaItem))
                    .ToList();
                // Items are added only after the whole library's list has been built, so a library
                // that fails partway contributes nothing.
                items.AddRange(libraryItems);
                libraryStates.Add(new MediaCatalogLibrary
                {
                    Id = library.Id,
                    Name = library.Name,
                    RootPath = library.RootPath,
                    SharedCategories = categories.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList(),
                    ItemCount = libraryItems.Count
                });
            }
            catch (Exception exception) when (
                exception is IOException or
                UnauthorizedAccessException or
                Microsoft.Data.Sqlite.SqliteException)
            {
                errors.Add($"{library.Name}: {exception.Message}");
            }
        }

        // Every copy of a repeated object id is removed, not just the extras: two items sharing
        // one id are both dropped and counted once in the message, while the library's ItemCount
        // still includes them.
        var duplicateObjectIds = items
            .GroupBy(item => item.ObjectId, StringComparer.Ordinal)
            .Where(group => group.Skip(1).Any())
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        if (duplicateObjectIds.Count > 0)
        {
            errors.Add($"Duplicate media identifiers were excluded: {duplicateObjectIds.Count}.");
            items = items
                .Where(item => !duplicateObjectIds.Contains(item.ObjectId))
                .ToList();
        }

        var snapshot = new MediaCatalogSnapshot
        {
            Version = Interlocked.Increment(ref _version),
            RefreshedAtUtc = DateTime.UtcNow,
            Libraries = libraryStates,
            Items = items,
            Errors = errors,
            Texts = new LanguageService().LoadTranslations(
                config.UiLanguage,
                DlnaTextKeys.All)
        };

        lock (_snapshotLock)
        {
            // A refresh that read the libraries earlier and finishes later does not replace a newer snapshot.
            if (snapshot.Version > _snapshot.Version)
            {
                _snapshot = snapshot;
                // The lookup is rebuilt in the same lock as the snapshot so TryGetItem and
                // CurrentSnapshot agree, and duplicates were already removed, so ToDictionary
                // cannot hit a repeated key.
                _itemsByObjectId = snapshot.Items
                    .ToDictionary(item => item.ObjectId, StringComparer.Ordinal);
            }
        }

        // The built snapshot is returned even when a newer one kept it from being published.
        return snapshot;
    }

    private static MediaCatalogItem CreateCatalogItem(
        MediaLibraryConfig library,
        MediaItem mediaItem)
    {
        // The success flags are ignored; each path is whatever value the resolver leaves in its
        // out parameter.
        MediaResourceResolver.TryResolvePath(
            library.RootPath,
            mediaItem.RelativePath,
            out var mediaPath);
        MediaResourceResolver.TryResolvePath(
            library.RootPath,
            mediaItem.PosterRelativePath,
            out var posterPath);
        MediaResourceResolver.TryResolvePath(
            library.RootPath,
            mediaItem.BackdropRelativePath,
            out var backdropPath);
        MediaResourceResolver.TryResolvePath(
            library.RootPath,
            mediaItem.SeasonPosterRelativePath,
            out var seasonPosterPath);
        MediaResourceResolver.TryResolvePath(
            library.RootPath,
            mediaItem.ThumbnailRelativePath,
            out var thumbnailPath);

        // Entries are trimmed but empty ones are kept and resolved like any other; because Take
        // follows the lazy Select, only the first six entries are resolved.
        var actorPhotoPaths = mediaItem.ActorPhotoRelativePaths
            .Split(
                '|',
                StringSplitOptions.TrimEntries)
            .Select(relativePath =>
            {
                MediaResourceResolver.TryResolvePath(
                    library.RootPath,
                    relativePath,
                    out var resolvedPath);
                return resolvedPath;
            })
            .Take(6)
            .ToList();

        return new MediaCatalogItem
        {
            ObjectId = DlnaObjectId.CreateMediaId(library.Id, mediaItem.Id),
            LibraryId = library.Id,
            LibraryName = library.Name,
            LibraryRoot = library.RootPath,
            DatabasePath = library.DatabasePath,
            MediaItem = mediaItem,
            MediaPath = mediaPath,
            PosterPath = posterPath,
            BackdropPath = backdropPath,
            SeasonPosterPath = seasonPosterPath,
            ThumbnailPath = thumbnailPath,
            ActorPhotoPaths = actorPhotoPaths,
            SubtitlePaths = ExternalSubtitleResolver.FindForMedia(mediaPath)
        };
    }

    private static IEnumerable<MediaCatalogItem> ApplySetFilter(
        IEnumerable<MediaCatalogItem> source,
        IReadOnlyCollection<string> values,
        Func<MediaCatalogItem, string> selector)
    {
        if (values.Count == 0)
        {
            return source;
        }

        var acceptedValues = values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return source.Where(item => acceptedValues.Contains(selector(item)));
    }
}
