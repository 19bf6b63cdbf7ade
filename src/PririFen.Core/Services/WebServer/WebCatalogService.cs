/*
 * Serves a per-user view of a media catalog to web clients and resolves the files behind it:
 * artwork, playable media, stream lists and subtitles. Most entry points first call
 * EnsureFreshAsync, which refreshes the shared MediaCatalogService snapshot at most once per ten
 * seconds. Media-file lookups go through GetAccessibleMediaItemAsync and refresh only when the
 * item is missing from the current snapshot. Each call then builds a WebCatalogAccess from the
 * caller's claims, which limits items to enabled library shares and, for non-administrators, to
 * granted library/category pairs. Browsing turns the allowed items into cards, one per movie and
 * one per series, then filters, sorts and pages them. Favorite, watched and position data come
 * from WebUserRepository, keyed by library id and media item id.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using PririFen.Config;
using PririFen.Models;
using PririFen.Models.WebServer;
using PririFen.Services.MediaServer;

namespace PririFen.Services.WebServer;

/// <summary>
/// One instance shares its catalog snapshot, refresh timestamp and subtitle locks across every call
/// made on it, so concurrent requests coordinate through the two semaphore fields below.
/// </summary>
public sealed class WebCatalogService
{
    /// <summary>
    /// A refresh at t=0s makes calls at t=9s reuse the snapshot, and the first call at or after
    /// t=10s refreshes again.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);
    private readonly AppConfig _config;
    private readonly WebUserRepository _repository;
    private readonly MediaCatalogService _catalog;
    private readonly WebPlaybackCompatibilityService _playbackCompatibility;
    private readonly VideoMetadataService _videoMetadataService;
    /// <summary>
    /// Used only by PrepareEmbeddedSubtitleAsync to run the subtitle extraction.
    /// </summary>
    private readonly ExternalProcessRunner _processRunner = new();
    /// <summary>
    /// Used only to locate the ffmpeg executable, starting from the configured path.
    /// </summary>
    private readonly ExternalToolLocator _toolLocator;
    /// <summary>
    /// Holds one single-holder semaphore per target cache file path, compared ordinally, so
    /// extractions of different subtitles run in parallel while extractions of the same one are
    /// serialized.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _subtitleLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets only one catalog refresh run at a time; waiters re-check the timestamp after acquiring
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// MinValue makes the elapsed time on the first call far larger than RefreshInterval, so the
    /// first request always refreshes.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    public WebCatalogService(AppConfig config, WebUserRepository repository)
    {
        _config = config;
        _repository = repository;
        _playbackCompatibility = new WebPlaybackCompatibilityService(config.FfmpegPath);
        _videoMetadataService = new VideoMetadataService(config.FfmpegPath);
        _toolLocator = new ExternalToolLocator(config.FfmpegPath, "", null);
        // Gives the catalog a config accessor and a projection that turns each configured web
        // library share into a MediaCatalogShare with the same id, enabled flag and categories.
        _catalog = new MediaCatalogService(
            () => _config,
            value => value.WebServer.LibraryShares.Select(share => new MediaCatalogShare(
                share.LibraryId,
                share.IsEnabled,
                share.Categories)));
    }

    /// <summary>
    /// Steps run in a fixed order. Item-level filters (library, category, search) run before cards
    /// are built. The genre, year and quality option lists come from that reduced set, so they
    /// reflect the search but not their own selections. Card-level filters, sorting and paging run
    /// last.
    /// </summary>
    public async Task<WebCatalogPage> BrowseAsync(
        ClaimsPrincipal principal,
        WebCatalogRequest request,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        var access = CreateAccess(principal);
        var accessibleItems = _catalog.CurrentSnapshot.Items
            .Where(access.CanAccess)
            .ToList();
        var navigation = BuildNavigation(accessibleItems, access);
        // An unknown or inaccessible library id collapses to "", which means all libraries.
        var selectedLibraryId = navigation.Any(item => item.LibraryId.Equals(request.LibraryId, StringComparison.OrdinalIgnoreCase))
            ? request.LibraryId
            : "";
        // With no library selected, the union of every navigable library's categories is allowed;
        // otherwise only the selected library's categories are.
        var availableCategories = navigation
            .Where(item => string.IsNullOrWhiteSpace(selectedLibraryId)
                           || item.LibraryId.Equals(selectedLibraryId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Categories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The check ignores case, and the request's own spelling is kept. For example, "movies"
        // passes against "Movies", and later comparisons ignore case as well.
        var selectedCategory = availableCategories.Contains(request.Category) ? request.Category : "";
        // The query stays deferred so the optional Where clauses compose; BuildCards materializes
        // it once.
        var candidates = accessibleItems.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(selectedLibraryId))
        {
            candidates = candidates.Where(item => item.LibraryId.Equals(selectedLibraryId, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(selectedCategory))
        {
            candidates = candidates.Where(item => item.MediaItem.Category.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(request.SearchText))
        {
            var search = request.SearchText.Trim();
            // Searches by case-insensitive substring across several text fields; see
            // MatchesSearch.
            candidates = candidates.Where(item => MatchesSearch(item.MediaItem, search));
        }
        // Loaded once per request and shared by every card, so the per-item lookups in CreateCard
        // are dictionary hits rather than repository calls.
        var userStates = GetUserMediaStates(principal);
        var filterCards = BuildCards(candidates, userStates);
        // Genre strings are split on commas and semicolons. For example, cards with "Drama,
        // Comedy" and "Drama;War" yield the options Comedy, Drama, War.
        var genreOptions = filterCards
            .SelectMany(card => SplitValues(card.Genre))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var yearOptions = filterCards
            .Where(card => card.Year.HasValue)
            .Select(card => card.Year!.Value)
            .Distinct()
            .OrderByDescending(value => value)
            .ToList();
        var qualityOptions = filterCards
            .Select(card => card.VideoQuality)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A selection absent from the current options is dropped, so a value left over from a
        // different search is ignored instead of filtering the result down to nothing.
        var selectedGenre = genreOptions.Contains(request.Genre, StringComparer.CurrentCultureIgnoreCase)
            ? request.Genre
            : "";
        var selectedYear = request.Year.HasValue && yearOptions.Contains(request.Year.Value)
            ? request.Year
            : null;
        var selectedQuality = qualityOptions.Contains(request.Quality, StringComparer.CurrentCultureIgnoreCase)
            ? request.Quality
            : "";
        var selectedDubbing = NormalizePresenceFilter(request.Dubbing);
        var selectedSubtitles = NormalizePresenceFilter(request.Subtitles);
        var selectedWatchState = NormalizeWatchState(request.WatchState);
        var selectedSortBy = NormalizeSortBy(request.SortBy);
        // Any value other than "desc", including an empty one, means ascending.
        var selectedSortDirection = request.SortDirection.Equals("desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
        var allCards = filterCards.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(selectedGenre))
        {
            // Matches whole genre entries, not substrings: "Sci" does not match a card whose genre
            // is "Sci-Fi".
            allCards = allCards.Where(card => SplitValues(card.Genre).Contains(selectedGenre, StringComparer.CurrentCultureIgnoreCase));
        }
        if (selectedYear.HasValue)
        {
            allCards = allCards.Where(card => card.Year == selectedYear);
        }
        if (!string.IsNullOrWhiteSpace(selectedQuality))
        {
            allCards = allCards.Where(card => card.VideoQuality.Equals(selectedQuality, StringComparison.CurrentCultureIgnoreCase));
        }
        // "yes" keeps cards whose dubbing or subtitles text is non-blank, "no" keeps blank ones,
        // and "" leaves the sequence unchanged.
        allCards = ApplyPresenceFilter(allCards, selectedDubbing, card => card.Dubbing);
        allCards = ApplyPresenceFilter(allCards, selectedSubtitles, card => card.Subtitles);
        if (request.FavoriteOnly)
        {
            allCards = allCards.Where(card => card.IsFavorite);
        }
        // These checks rely on CreateCard setting PlaybackProgressPercent to 100 for watched
        // cards. A watched card therefore never counts as unwatched or in progress, and a series
        // whose episodes average to between 0 and 100 counts as in progress.
        allCards = selectedWatchState switch
        {
            "unwatched" => allCards.Where(card => card.PlaybackProgressPercent <= 0),
            "progress" => allCards.Where(card => card.PlaybackProgressPercent > 0 && card.PlaybackProgressPercent < 100),
            "watched" => allCards.Where(card => card.IsWatched),
            _ => allCards
        };
        // Materialized once so that Count and the page slice both come from the same sorted list.
        var cards = SortCards(allCards, selectedSortBy, selectedSortDirection).ToList();
        // A request for 100 items per page becomes 60, and 0 becomes 12.
        var pageSize = Math.Clamp(request.PageSize, 12, 60);
        // Twenty-five cards at 12 per page give ceil(2.08) = 3 pages; zero cards still report one
        // empty page.
        var totalPages = Math.Max(1, (int)Math.Ceiling(cards.Count / (double)pageSize));
        // A request for page 5 when only 3 pages exist returns page 3, and page 0 returns page 1.
        var pageNumber = Math.Clamp(request.PageNumber, 1, totalPages);
        var items = cards
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        return new WebCatalogPage
        {
            Navigation = navigation,
            Items = items,
            SelectedLibraryId = selectedLibraryId,
            SelectedCategory = selectedCategory,
            SearchText = request.SearchText.Trim(),
            SelectedGenre = selectedGenre,
            SelectedYear = selectedYear,
            SelectedQuality = selectedQuality,
            SelectedDubbing = selectedDubbing,
            SelectedSubtitles = selectedSubtitles,
            FavoriteOnly = request.FavoriteOnly,
            SelectedWatchState = selectedWatchState,
            SelectedSortBy = selectedSortBy,
            SelectedSortDirection = selectedSortDirection,
            GenreOptions = genreOptions,
            YearOptions = yearOptions,
            QualityOptions = qualityOptions,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalItems = cards.Count,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Prefers the poster and falls back to the thumbnail. Returns null when neither file exists,
    /// and also when the item is unknown or not accessible, so callers cannot tell these cases
    /// apart.
    /// </summary>
    public async Task<string?> GetArtworkPathAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var item) || item is null ||
            !CreateAccess(principal).CanAccess(item))
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(item.PosterPath) && File.Exists(item.PosterPath))
        {
            return item.PosterPath;
        }
        return !string.IsNullOrWhiteSpace(item.ThumbnailPath) && File.Exists(item.ThumbnailPath)
            ? item.ThumbnailPath
            : null;
    }

    /// <summary>
    /// With groupedSeries false, or for a non-series item, the detail covers the single item.
    /// Otherwise it covers every accessible episode in the same library and category with the same
    /// series title. Episodes are ordered by season and episode, with missing numbers sorted last.
    /// </summary>
    public async Task<WebMediaDetail?> GetDetailAsync(
        ClaimsPrincipal principal,
        string objectId,
        bool groupedSeries,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var selected) || selected is null)
        {
            return null;
        }
        var access = CreateAccess(principal);
        if (!access.CanAccess(selected))
        {
            return null;
        }
        var states = GetUserMediaStates(principal);
        if (!groupedSeries || !IsSeries(selected.MediaItem))
        {
            return CreateDetail(selected, new[] { selected }, false, states);
        }
        var seriesTitle = GetSeriesTitle(selected.MediaItem);
        var items = _catalog.CurrentSnapshot.Items
            .Where(access.CanAccess)
            .Where(item => item.LibraryId.Equals(selected.LibraryId, StringComparison.OrdinalIgnoreCase) &&
                           item.MediaItem.Category.Equals(selected.MediaItem.Category, StringComparison.OrdinalIgnoreCase) &&
                           IsSeries(item.MediaItem) &&
                           GetSeriesTitle(item.MediaItem).Equals(seriesTitle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.MediaItem.SeasonNumber ?? int.MaxValue)
            .ThenBy(item => item.MediaItem.EpisodeNumber ?? int.MaxValue)
            .ToList();
        // The representative is the item with the highest GetDetailRichness score.
        // OrderByDescending is stable, so on a tie the earliest episode in season/episode order
        // wins.
        return items.Count == 0 ? null : CreateDetail(
            items.OrderByDescending(GetDetailRichness).First(),
            items,
            true,
            states);
    }

    /// <summary>
    /// Finds the lowest (season, episode) pair that is strictly after the current one within the
    /// same library, category and series title. For example, from S01E05 with S01E06 and S02E01
    /// present, it picks S01E06. If that episode's media is unavailable, the result is null; later
    /// episodes are not tried.
    /// </summary>
    public async Task<WebNextEpisode?> GetNextEpisodeAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var current) || current is null ||
            !CreateAccess(principal).CanAccess(current))
        {
            return null;
        }
        var media = current.MediaItem;
        // Uses SeriesTitle directly rather than GetSeriesTitle, so episodes without an explicit
        // series title, season number or episode number have no next episode.
        if (!IsSeries(media) ||
            string.IsNullOrWhiteSpace(media.SeriesTitle) ||
            media.SeasonNumber is null ||
            media.EpisodeNumber is null)
        {
            return null;
        }
        var access = CreateAccess(principal);
        var next = _catalog.CurrentSnapshot.Items
            .Where(access.CanAccess)
            .Where(item =>
                item.LibraryId.Equals(current.LibraryId, StringComparison.OrdinalIgnoreCase) &&
                item.MediaItem.Category.Equals(media.Category, StringComparison.OrdinalIgnoreCase) &&
                IsSeries(item.MediaItem) &&
                item.MediaItem.SeriesTitle.Equals(media.SeriesTitle, StringComparison.OrdinalIgnoreCase) &&
                item.MediaItem.SeasonNumber is not null &&
                item.MediaItem.EpisodeNumber is not null &&
                (item.MediaItem.SeasonNumber > media.SeasonNumber ||
                 item.MediaItem.SeasonNumber == media.SeasonNumber && item.MediaItem.EpisodeNumber > media.EpisodeNumber))
            .OrderBy(item => item.MediaItem.SeasonNumber)
            .ThenBy(item => item.MediaItem.EpisodeNumber)
            .ThenBy(item => item.MediaItem.RelativePath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        return next is null || !next.IsMediaAvailable
            ? null
            : new WebNextEpisode(
                next.ObjectId,
                CreateEpisodeCode(next.MediaItem),
                string.IsNullOrWhiteSpace(next.MediaItem.EpisodeTitle)
                    ? next.MediaItem.Title
                    : next.MediaItem.EpisodeTitle);
    }

    public async Task<string?> GetAssetPathAsync(
        ClaimsPrincipal principal,
        string objectId,
        string kind,
        int actorIndex,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var item) || item is null ||
            !CreateAccess(principal).CanAccess(item))
        {
            return null;
        }
        // The kind is matched case-insensitively. "poster" falls back to the thumbnail,
        // "thumbnail" to the poster and "season" to the poster. "backdrop" has no fallback, and
        // "actor" needs an index within ActorPhotoPaths. Any other kind yields "".
        var path = kind.ToLowerInvariant() switch
        {
            "poster" => File.Exists(item.PosterPath) ? item.PosterPath : item.ThumbnailPath,
            "backdrop" => item.BackdropPath,
            "thumbnail" => File.Exists(item.ThumbnailPath) ? item.ThumbnailPath : item.PosterPath,
            "season" => File.Exists(item.SeasonPosterPath) ? item.SeasonPosterPath : item.PosterPath,
            "actor" when actorIndex >= 0 && actorIndex < item.ActorPhotoPaths.Count => item.ActorPhotoPaths[actorIndex],
            _ => ""
        };
        // The chosen path, fallback included, must still exist on disk, or the method returns
        // null.
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The compatibility service decides which file can be played for the requested audio and video
    /// stream indices; null comes back when it reports none.
    /// </summary>
    public async Task<string?> GetMediaPathAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        return item is not null && _playbackCompatibility.TryGetPlayablePath(item, audioStreamIndex, videoStreamIndex, out var path)
            ? path
            : null;
    }

    /// <summary>
    /// Returns the untouched source file path, bypassing any playback-compatibility choice.
    /// </summary>
    public async Task<string?> GetOriginalMediaPathAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        return item?.IsMediaAvailable == true ? item.MediaPath : null;
    }

    public async Task<IReadOnlyList<WebAudioTrack>> GetAudioTracksAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Array.Empty<WebAudioTrack>();
        }
        // Metadata is read on every call. A null result gives an empty list, and each language is
        // normalized the same way as subtitle languages.
        return await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken).ConfigureAwait(false)
            is { } metadata
                ? metadata.Streams
                    .Where(stream => stream.Type.Equals("audio", StringComparison.OrdinalIgnoreCase))
                    .Select(stream => new WebAudioTrack(
                        stream.Index,
                        NormalizeSubtitleLanguage(stream.Language),
                        stream.Title.Trim(),
                        stream.Codec.Trim(),
                        stream.Channels,
                        stream.IsDefault))
                    .ToList()
                : new List<WebAudioTrack>();
    }

    public async Task<IReadOnlyList<WebVideoTrack>> GetVideoTracksAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Array.Empty<WebVideoTrack>();
        }
        // Attached-picture streams are left out so that embedded cover art is not listed as a
        // selectable video track.
        return await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken).ConfigureAwait(false)
            is { } metadata
                ? metadata.Streams
                    .Where(stream => stream.Type.Equals("video", StringComparison.OrdinalIgnoreCase) &&
                                     !stream.IsAttachedPicture)
                    .Select(stream => new WebVideoTrack(
                        stream.Index,
                        stream.Title.Trim(),
                        stream.Codec.Trim(),
                        stream.Width,
                        stream.Height,
                        stream.IsDefault))
                    .ToList()
                : new List<WebVideoTrack>();
    }

    public async Task<IReadOnlyList<WebChapter>> GetChaptersAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Array.Empty<WebChapter>();
        }
        // Chapters with a negative start are dropped, and the rest are renumbered from 0 in start
        // order. For example, starts 300, -1 and 0 become chapter 0 at 0s and chapter 1 at 300s.
        return await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken).ConfigureAwait(false)
            is { } metadata
                ? metadata.Chapters
                    .Where(chapter => chapter.StartSeconds >= 0)
                    .OrderBy(chapter => chapter.StartSeconds)
                    .Select((chapter, index) => new WebChapter(index, chapter.StartSeconds, chapter.Title.Trim()))
                    .ToList()
                : new List<WebChapter>();
    }

    public async Task<IReadOnlyList<WebSubtitleTrack>> GetSubtitleTracksAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Array.Empty<WebSubtitleTrack>();
        }
        var mediaName = Path.GetFileNameWithoutExtension(item.MediaPath);
        // The index comes from Select before missing files are filtered out, so each external
        // track index still equals its position in SubtitlePaths. GetSubtitlePathAsync relies on
        // this when it resolves "external" requests.
        var tracks = item.SubtitlePaths
            .Select((path, index) => CreateSubtitleTrack(path, mediaName, index))
            .Where(track => track is not null)
            .Cast<WebSubtitleTrack>()
            .ToList();
        // Embedded subtitle streams are probed only when the item's SubtitleLanguages field is
        // non-blank; otherwise only external files are returned.
        if (string.IsNullOrWhiteSpace(item.MediaItem.SubtitleLanguages))
        {
            return tracks;
        }

        var metadata = await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken).ConfigureAwait(false);
        if (metadata is null)
        {
            return tracks;
        }
        foreach (var stream in metadata.Streams.Where(IsSupportedEmbeddedSubtitle))
        {
            var language = NormalizeSubtitleLanguage(stream.Language);
            // An untitled stream is labelled with its upper-cased normalized language, for example
            // "CS" or "UND". Forced streams get " FORCED" appended.
            var displayTitle = string.IsNullOrWhiteSpace(stream.Title)
                ? language.ToUpperInvariant()
                : stream.Title.Trim();
            if (stream.IsForced)
            {
                displayTitle = string.IsNullOrWhiteSpace(displayTitle) ? "FORCED" : displayTitle + " FORCED";
            }
            // Embedded tracks use the container's stream index, which PrepareEmbeddedSubtitleAsync
            // later matches against the metadata.
            tracks.Add(new WebSubtitleTrack("embedded", stream.Index, displayTitle, language));
        }
        return tracks;
    }

    public async Task<string?> GetSubtitlePathAsync(
        ClaimsPrincipal principal,
        string objectId,
        string source,
        int index,
        CancellationToken cancellationToken)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is null || index < 0)
        {
            return null;
        }
        // For "external", the index is a position in SubtitlePaths. For "embedded", it is a
        // container stream index. Any other source yields null.
        if (source.Equals("external", StringComparison.OrdinalIgnoreCase))
        {
            return index < item.SubtitlePaths.Count && File.Exists(item.SubtitlePaths[index])
                ? item.SubtitlePaths[index]
                : null;
        }
        return source.Equals("embedded", StringComparison.OrdinalIgnoreCase)
            ? await PrepareEmbeddedSubtitleAsync(item, index, cancellationToken).ConfigureAwait(false)
            : null;
    }

    public async Task<WebPlaybackSourceStatus?> GetPlaybackSourceStatusAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        return item is null ? null : _playbackCompatibility.GetStatus(item, audioStreamIndex, videoStreamIndex);
    }

    /// <summary>
    /// Before preparation starts, each requested stream index must exist in the file's metadata
    /// with the matching type; a video index must not point to an attached picture. If either check
    /// fails, the method returns null without preparing anything.
    /// </summary>
    public async Task<WebPlaybackSourceStatus?> StartPlaybackPreparationAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken,
        int? audioStreamIndex = null,
        int? videoStreamIndex = null)
    {
        var item = await GetAccessibleMediaItemAsync(principal, objectId, cancellationToken).ConfigureAwait(false);
        if (item is not null && audioStreamIndex.HasValue)
        {
            // Metadata is read separately for the audio check and the video check, so a request
            // with both indices reads it twice.
            var metadata = await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken)
                .ConfigureAwait(false);
            if (metadata?.Streams.Any(stream => stream.Index == audioStreamIndex.Value &&
                                                stream.Type.Equals("audio", StringComparison.OrdinalIgnoreCase)) != true)
            {
                return null;
            }
        }
        if (item is not null && videoStreamIndex.HasValue)
        {
            var metadata = await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken)
                .ConfigureAwait(false);
            if (metadata?.Streams.Any(stream => stream.Index == videoStreamIndex.Value &&
                                                stream.Type.Equals("video", StringComparison.OrdinalIgnoreCase) &&
                                                !stream.IsAttachedPicture) != true)
            {
                return null;
            }
        }
        return item is null ? null : _playbackCompatibility.StartPreparation(item, audioStreamIndex, videoStreamIndex);
    }

    /// <summary>
    /// Tries the current snapshot first and refreshes only on a miss, so requests for known items
    /// never wait on a catalog refresh. The second lookup sees the refreshed snapshot.
    /// </summary>
    private async Task<MediaCatalogItem?> GetAccessibleMediaItemAsync(
        ClaimsPrincipal principal,
        string objectId,
        CancellationToken cancellationToken)
    {
        if (TryGetAccessibleMediaItem(principal, objectId, out var item))
        {
            return item;
        }
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        return TryGetAccessibleMediaItem(principal, objectId, out item) ? item : null;
    }

    /// <summary>
    /// The suffix is everything after the first mediaName.Length + 1 characters of the subtitle's
    /// name. For example, media "Film" with "Film.cze.forced.srt" gives suffix "cze.forced", first
    /// token "cze", language "cs" and label "CZE FORCED". A name no longer than the media name
    /// gives an empty suffix, the language "und" and an empty label.
    /// </summary>
    private static WebSubtitleTrack? CreateSubtitleTrack(string path, string mediaName, int index)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        var fileName = Path.GetFileNameWithoutExtension(path);
        var suffix = fileName.Length > mediaName.Length ? fileName[(mediaName.Length + 1)..] : "";
        var languageCode = (suffix.Split(['.', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "")
            .ToLowerInvariant();
        // Known two- and three-letter aliases map to two-letter codes, any other two-letter token
        // passes through, and everything else becomes "und".
        var language = languageCode switch
        {
            "cz" or "cze" or "ces" => "cs",
            "sk" or "svk" or "slk" => "sk",
            "en" or "eng" => "en",
            "de" or "ger" or "deu" => "de",
            _ when languageCode.Length == 2 => languageCode,
            _ => "und"
        };
        // Dots and underscores become spaces, while hyphens are kept in the label.
        var label = string.IsNullOrWhiteSpace(suffix) ? "" : suffix.Replace('.', ' ').Replace('_', ' ').Trim().ToUpperInvariant();
        return new WebSubtitleTrack("external", index, label, language);
    }

    /// <summary>
    /// Extracts a text subtitle stream to a WebVTT file once and reuses it afterwards. The cache
    /// name is derived from the relative path, the media file's last-write ticks and the stream
    /// index. Changing the media file therefore produces a new cache name instead of reusing the
    /// old output.
    /// </summary>
    private async Task<string?> PrepareEmbeddedSubtitleAsync(
        MediaCatalogItem item,
        int streamIndex,
        CancellationToken cancellationToken)
    {
        var metadata = await _videoMetadataService.ReadMetadataAsync(item.MediaPath, cancellationToken)
            .ConfigureAwait(false);
        var stream = metadata?.Streams.FirstOrDefault(value => value.Index == streamIndex);
        if (stream is null || !IsSupportedEmbeddedSubtitle(stream))
        {
            return null;
        }
        var modifiedUtc = File.GetLastWriteTimeUtc(item.MediaPath).Ticks;
        var cacheKey = $"{item.MediaItem.RelativePath}|{modifiedUtc}|{streamIndex}";
        // The cache file name uses the first 24 lowercase hex characters of the SHA-256 of the
        // key; the file lives at <LibraryRoot>/web-cache/subtitles/<hash>.vtt.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey)))[..24].ToLowerInvariant();
        var cacheRoot = Path.Combine(item.LibraryRoot, "web-cache", "subtitles");
        var target = Path.Combine(cacheRoot, hash + ".vtt");
        // Fast path without locking, for subtitles that were already extracted.
        if (File.Exists(target))
        {
            return target;
        }
        var gate = _subtitleLocks.GetOrAdd(target, _ => new SemaphoreSlim(1, 1));
        // WaitAsync stays outside the try, so a cancelled wait does not release a semaphore it
        // never acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another request may have finished the same
            // extraction while this one waited.
            if (File.Exists(target))
            {
                return target;
            }
            // When no ffmpeg is found, the method returns null before creating any cache
            // directory.
            var tool = _toolLocator.FindFfmpeg();
            if (string.IsNullOrWhiteSpace(tool))
            {
                return null;
            }
            Directory.CreateDirectory(cacheRoot);
            // Output goes to a unique temporary name and is moved into place only on success, so a
            // partial file never appears under the cache name that the fast path trusts.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Logs errors only, selects the stream with map 0:<index>, forces WebVTT output,
                // overwrites the temporary file and stops after two minutes.
                var result = await _processRunner.RunAsync(
                    tool,
                    new[] { "-v", "error", "-i", item.MediaPath, "-map", $"0:{streamIndex}", "-f", "webvtt", "-y", temporary },
                    TimeSpan.FromMinutes(2),
                    cancellationToken).ConfigureAwait(false);
                // An empty output file counts as a failure, just like a non-zero result.
                if (!result.IsSuccess || !File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                {
                    return null;
                }
                // The move overwrites any target that appeared in the meantime.
                File.Move(temporary, target, true);
                return target;
            }
            finally
            {
                // Removes the temporary file on every exit path, including a failed run or an
                // exception.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // IO and permission errors from creating the directory, running the extraction or
            // moving the file end as null; other exceptions, including cancellation, propagate.
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Only the listed text codecs pass. Streams with any other codec, such as bitmap subtitles,
    /// are neither listed nor extracted.
    /// </summary>
    private static bool IsSupportedEmbeddedSubtitle(MediaStreamMetadata stream)
    {
        return stream.Type.Equals("subtitle", StringComparison.OrdinalIgnoreCase) &&
            stream.Codec.ToUpperInvariant() is
                "SUBRIP" or "WEBVTT" or "SRT" or "ASS" or "SSA" or "MOV_TEXT" or "TEXT";
    }

    /// <summary>
    /// Uses the same alias table as external file names: "ger" becomes "de", "fr" stays "fr", and
    /// "fra" or an empty tag becomes "und".
    /// </summary>
    private static string NormalizeSubtitleLanguage(string value)
    {
        var code = value.ToLowerInvariant();
        return code switch
        {
            "cz" or "cze" or "ces" => "cs",
            "sk" or "svk" or "slk" => "sk",
            "en" or "eng" => "en",
            "de" or "ger" or "deu" => "de",
            _ when code.Length == 2 => code,
            _ => "und"
        };
    }

    /// <summary>
    /// An item counts only if it exists in the current snapshot, the caller may access it and its
    /// media is available. On failure, item is reset to null.
    /// </summary>
    private bool TryGetAccessibleMediaItem(
        ClaimsPrincipal principal,
        string objectId,
        out MediaCatalogItem? item)
    {
        if (_catalog.TryGetItem(objectId, out item) &&
            item is not null && CreateAccess(principal).CanAccess(item) && item.IsMediaAvailable)
        {
            return true;
        }
        item = null;
        return false;
    }

    /// <summary>
    /// The catalog's duration wins, and the client-reported duration is used only when the catalog
    /// has none. The position is clamped to [0, duration], or to [0, int.MaxValue] when neither
    /// duration is known.
    /// </summary>
    public async Task<WebPlaybackState?> SavePlaybackStateAsync(
        ClaimsPrincipal principal,
        string objectId,
        int positionSeconds,
        int durationSeconds,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var item) || item is null ||
            !CreateAccess(principal).CanAccess(item) || !item.IsMediaAvailable)
        {
            return null;
        }
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }
        var canonicalDuration = item.MediaItem.DurationSeconds > 0
            ? item.MediaItem.DurationSeconds
            : Math.Max(0, durationSeconds);
        var savedPosition = Math.Clamp(positionSeconds, 0, canonicalDuration > 0 ? canonicalDuration : int.MaxValue);
        var existing = _repository.GetMediaState(userId, item.LibraryId, item.MediaItem.Id);
        // Once watched, an item stays watched. Otherwise it becomes watched at the configured
        // percentage, clamped to 50–100. With 3600s and 90%, the threshold is 3240s; a configured
        // 30% is treated as 50%, giving 1800s.
        var watched = existing?.IsWatched == true || canonicalDuration > 0 &&
            savedPosition >= canonicalDuration * (Math.Clamp(_config.WatchedThresholdPercent, 50, 100) / 100d);
        // A new state object replaces the stored one; only the existing favorite flag is carried
        // over.
        var state = new WebUserMediaState
        {
            UserId = userId,
            LibraryId = item.LibraryId,
            MediaItemId = item.MediaItem.Id,
            IsFavorite = existing?.IsFavorite ?? false,
            IsWatched = watched,
            LastPlaybackPositionSeconds = savedPosition,
            LastPlayedUtc = DateTime.UtcNow
        };
        _repository.SaveMediaState(state);
        return new WebPlaybackState
        {
            PositionSeconds = state.LastPlaybackPositionSeconds,
            IsWatched = state.IsWatched
        };
    }

    /// <summary>
    /// With groupedSeries on a series item, the action applies to every accessible episode of that
    /// series in the same library and category; otherwise it applies only to the selected item.
    /// States are created for items that have none yet.
    /// </summary>
    public async Task<bool> UpdateMediaStateAsync(
        ClaimsPrincipal principal,
        string objectId,
        bool groupedSeries,
        WebMediaStateAction action,
        CancellationToken cancellationToken)
    {
        await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_catalog.TryGetItem(objectId, out var selected) || selected is null)
        {
            return false;
        }
        var access = CreateAccess(principal);
        if (!access.CanAccess(selected))
        {
            return false;
        }
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }
        var targets = groupedSeries && IsSeries(selected.MediaItem)
            ? _catalog.CurrentSnapshot.Items
                .Where(access.CanAccess)
                .Where(item => item.LibraryId.Equals(selected.LibraryId, StringComparison.OrdinalIgnoreCase) &&
                               item.MediaItem.Category.Equals(selected.MediaItem.Category, StringComparison.OrdinalIgnoreCase) &&
                               IsSeries(item.MediaItem) &&
                               GetSeriesTitle(item.MediaItem).Equals(GetSeriesTitle(selected.MediaItem), StringComparison.OrdinalIgnoreCase))
                .ToList()
            : new List<MediaCatalogItem> { selected };
        foreach (var item in targets)
        {
            var state = _repository.GetMediaState(userId, item.LibraryId, item.MediaItem.Id) ?? new WebUserMediaState
            {
                UserId = userId,
                LibraryId = item.LibraryId,
                MediaItemId = item.MediaItem.Id
            };
            switch (action)
            {
                case WebMediaStateAction.AddFavorite:
                    state.IsFavorite = true;
                    break;
                case WebMediaStateAction.RemoveFavorite:
                    state.IsFavorite = false;
                    break;
                case WebMediaStateAction.MarkWatched:
                    state.IsWatched = true;
                    // Marking watched pushes the saved position to at least the item's duration,
                    // so progress shows as complete.
                    state.LastPlaybackPositionSeconds = Math.Max(state.LastPlaybackPositionSeconds, item.MediaItem.DurationSeconds);
                    state.LastPlayedUtc = DateTime.UtcNow;
                    break;
                case WebMediaStateAction.ResetProgress:
                    state.IsWatched = false;
                    state.LastPlaybackPositionSeconds = 0;
                    state.LastPlayedUtc = null;
                    break;
                default:
                    // The action is the same for every target, so an unrecognized one returns
                    // false on the first target before anything is saved.
                    return false;
            }
            _repository.SaveMediaState(state);
        }
        // Returns true only if at least one state was written.
        return targets.Count > 0;
    }

    /// <summary>
    /// Double-checked: the cheap time check skips the lock in most calls, and the second check
    /// under the lock keeps queued waiters from refreshing again. The timestamp is set only after
    /// RefreshAsync returns, so a failed refresh is retried on the next call.
    /// </summary>
    private async Task EnsureFreshAsync(CancellationToken cancellationToken)
    {
        if (DateTime.UtcNow - _lastRefreshUtc < RefreshInterval)
        {
            return;
        }
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (DateTime.UtcNow - _lastRefreshUtc < RefreshInterval)
            {
                return;
            }
            await _catalog.RefreshAsync(cancellationToken).ConfigureAwait(false);
            _lastRefreshUtc = DateTime.UtcNow;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Administrators get an empty permission set because CanAccess bypasses it for them. The share
    /// check still applies to everyone.
    /// </summary>
    private WebCatalogAccess CreateAccess(ClaimsPrincipal principal)
    {
        var isAdministrator = principal.IsInRole(WebUserRole.Administrator.ToString());
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
        var permissions = isAdministrator
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : _repository.GetPermissions(userId)
                .Select(permission => CreatePermissionKey(permission.LibraryId, permission.Category))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only enabled shares count. Two enabled shares whose library ids differ only by case make
        // ToDictionary throw.
        var sharedCategories = _config.WebServer.LibraryShares
            .Where(share => share.IsEnabled)
            .ToDictionary(
                share => share.LibraryId,
                share => share.Categories.ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        return new WebCatalogAccess(isAdministrator, permissions, sharedCategories);
    }

    /// <summary>
    /// Lists libraries that are enabled in config and shared, each with the distinct categories
    /// among the caller's accessible items. A library with no accessible category is omitted, and
    /// the rest are sorted by name.
    /// </summary>
    private IReadOnlyList<WebCatalogNavigationLibrary> BuildNavigation(
        IReadOnlyCollection<MediaCatalogItem> items,
        WebCatalogAccess access)
    {
        return _config.Libraries
            .Where(library => library.IsEnabled && access.SharedCategories.ContainsKey(library.Id))
            .Select(library => new WebCatalogNavigationLibrary
            {
                LibraryId = library.Id,
                LibraryName = library.Name,
                Categories = items
                    .Where(item => item.LibraryId.Equals(library.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.MediaItem.Category)
                    .Where(category => !string.IsNullOrWhiteSpace(category))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            })
            .Where(library => library.Categories.Count > 0)
            .OrderBy(library => library.LibraryName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Non-series items become one card each. Series episodes are grouped by library, category and
    /// series title, ignoring case, with a NUL separator so the parts cannot run into each other.
    /// Cards are not ordered here; SortCards orders them later.
    /// </summary>
    private static IReadOnlyList<WebCatalogCard> BuildCards(
        IEnumerable<MediaCatalogItem> source,
        IReadOnlyDictionary<string, WebUserMediaState> states)
    {
        var sourceItems = source.ToList();
        var cards = sourceItems.Where(item => !IsSeries(item.MediaItem)).Select(item => CreateCard(item, [item], false, 0, 0, states)).ToList();
        foreach (var group in sourceItems
                     .Where(item => IsSeries(item.MediaItem))
                     .GroupBy(item => $"{item.LibraryId}\0{item.MediaItem.Category}\0{GetSeriesTitle(item.MediaItem)}", StringComparer.OrdinalIgnoreCase))
        {
            var episodes = group
                .OrderBy(item => item.MediaItem.SeasonNumber ?? int.MaxValue)
                .ThenBy(item => item.MediaItem.EpisodeNumber ?? int.MaxValue)
                .ToList();
            // The artwork source is the first episode with an existing poster, then the first with
            // a thumbnail, then simply the first episode.
            var representative = episodes.FirstOrDefault(item => File.Exists(item.PosterPath)) ??
                                 episodes.FirstOrDefault(item => File.Exists(item.ThumbnailPath)) ??
                                 episodes[0];
            // Counts distinct season numbers; episodes with no season number are ignored. For
            // example, seasons 1, 1, 2 and null give 2.
            var seasonCount = episodes
                .Where(item => item.MediaItem.SeasonNumber.HasValue)
                .Select(item => item.MediaItem.SeasonNumber!.Value)
                .Distinct()
                .Count();
            cards.Add(CreateCard(representative, episodes, true, seasonCount, episodes.Count, states));
        }
        return cards;
    }

    /// <summary>
    /// Progress is the average over the grouped items. A card is a favorite if any of them is, and
    /// watched only if all of them are. Without a user state, each item's own IsFavorite or
    /// IsWatched flag is used. For example, episodes at 100, 50, 0 and 0 percent give 37.5.
    /// </summary>
    private static WebCatalogCard CreateCard(
        MediaCatalogItem item,
        IReadOnlyList<MediaCatalogItem> groupedItems,
        bool isSeries,
        int seasonCount,
        int episodeCount,
        IReadOnlyDictionary<string, WebUserMediaState> states)
    {
        var media = item.MediaItem;
        var playbackProgress = groupedItems.Count == 0
            ? 0
            : groupedItems.Average(groupedItem => CalculatePlaybackProgress(groupedItem, GetState(states, groupedItem)));
        var isFavorite = groupedItems.Any(groupedItem => GetState(states, groupedItem)?.IsFavorite ?? groupedItem.MediaItem.IsFavorite);
        var isWatched = groupedItems.Count > 0 && groupedItems.All(groupedItem => GetState(states, groupedItem)?.IsWatched ?? groupedItem.MediaItem.IsWatched);
        return new WebCatalogCard
        {
            CardId = isSeries ? $"series:{item.LibraryId}:{media.Category}:{GetSeriesTitle(media)}" : item.ObjectId,
            ArtworkObjectId = item.ObjectId,
            Title = isSeries ? GetSeriesTitle(media) : media.Title,
            LibraryId = item.LibraryId,
            LibraryName = item.LibraryName,
            Category = media.Category,
            Genre = media.Genre,
            Actors = media.Actors,
            Year = media.Year,
            VideoQuality = media.VideoQuality,
            Dubbing = media.Dubbing,
            Subtitles = media.Subtitles,
            Rating = media.TmdbRating,
            AddedDate = groupedItems.Max(groupedItem => groupedItem.MediaItem.AddedDate),
            IsFavorite = isFavorite,
            IsWatched = isWatched,
            PlaybackProgressPercent = isWatched ? 100 : playbackProgress,
            IsSeries = isSeries,
            SeasonCount = seasonCount,
            EpisodeCount = episodeCount,
            HasArtwork = File.Exists(item.PosterPath) || File.Exists(item.ThumbnailPath)
        };
    }

    private static IEnumerable<string> SplitValues(string value)
    {
        return value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Anything other than "yes" or "no", in any case, becomes "", which means no filter.
    /// </summary>
    private static string NormalizePresenceFilter(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "yes" => "yes",
            "no" => "no",
            _ => ""
        };
    }

    private static string NormalizeWatchState(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "unwatched" => "unwatched",
            "progress" => "progress",
            "watched" => "watched",
            _ => ""
        };
    }

    /// <summary>
    /// Unknown values fall back to sorting by title.
    /// </summary>
    private static string NormalizeSortBy(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "year" => "year",
            "added" => "added",
            "rating" => "rating",
            _ => "title"
        };
    }

    private static IEnumerable<WebCatalogCard> ApplyPresenceFilter(
        IEnumerable<WebCatalogCard> source,
        string filter,
        Func<WebCatalogCard, string> selector)
    {
        return filter switch
        {
            "yes" => source.Where(card => !string.IsNullOrWhiteSpace(selector(card))),
            "no" => source.Where(card => string.IsNullOrWhiteSpace(selector(card))),
            _ => source
        };
    }

    /// <summary>
    /// Cards without a year sort last in both directions: int.MaxValue when ascending and
    /// int.MinValue when descending. The final ordinal CardId tie-break keeps page boundaries
    /// stable between requests.
    /// </summary>
    private static IOrderedEnumerable<WebCatalogCard> SortCards(
        IEnumerable<WebCatalogCard> source,
        string sortBy,
        string direction)
    {
        var descending = direction.Equals("desc", StringComparison.OrdinalIgnoreCase);
        IOrderedEnumerable<WebCatalogCard> ordered = sortBy switch
        {
            "year" => descending
                ? source.OrderByDescending(card => card.Year ?? int.MinValue)
                : source.OrderBy(card => card.Year ?? int.MaxValue),
            "added" => descending
                ? source.OrderByDescending(card => card.AddedDate)
                : source.OrderBy(card => card.AddedDate),
            "rating" => descending
                ? source.OrderByDescending(card => card.Rating)
                : source.OrderBy(card => card.Rating),
            _ => descending
                ? source.OrderByDescending(card => card.Title, StringComparer.CurrentCultureIgnoreCase)
                : source.OrderBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase)
        };
        return ordered.ThenBy(card => card.CardId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Case-insensitive substring match using the current culture across titles, genre, actors,
    /// director and studio; a match in any one field is enough.
    /// </summary>
    private static bool MatchesSearch(MediaItem item, string search)
    {
        return item.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.OriginalTitle.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.SeriesTitle.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.Genre.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.Actors.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.Director.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               item.Studio.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    private static bool IsSeries(MediaItem item)
    {
        return item.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to the item title when no series title is set, so such episodes group under their
    /// own titles.
    /// </summary>
    private static string GetSeriesTitle(MediaItem item)
    {
        return string.IsNullOrWhiteSpace(item.SeriesTitle) ? item.Title : item.SeriesTitle;
    }

    /// <summary>
    /// Scores artwork and text for choosing a series representative. For example, a poster, a
    /// backdrop, three existing actor photos and a description give 8 + 8 + 3 + 2 = 21.
    /// </summary>
    private static int GetDetailRichness(MediaCatalogItem item)
    {
        var media = item.MediaItem;
        return (File.Exists(item.PosterPath) ? 8 : 0) +
            (File.Exists(item.BackdropPath) ? 8 : 0) +
            item.ActorPhotoPaths.Count(path => File.Exists(path)) +
            (string.IsNullOrWhiteSpace(media.SeriesDescription) ? 0 : 4) +
            (string.IsNullOrWhiteSpace(media.Description) ? 0 : 2);
    }

    private static WebMediaDetail CreateDetail(
        MediaCatalogItem representative,
        IReadOnlyList<MediaCatalogItem> items,
        bool isSeries,
        IReadOnlyDictionary<string, WebUserMediaState> states)
    {
        var media = representative.MediaItem;
        var actorNames = media.Actors.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Takes at most six actors, and never more than the number of names or photo paths. Index
        // i links the i-th name to the i-th photo path, and only photos that exist on disk are
        // kept.
        var actorPhotos = Enumerable.Range(0, Math.Min(Math.Min(actorNames.Length, representative.ActorPhotoPaths.Count), 6))
            .Where(index => File.Exists(representative.ActorPhotoPaths[index]))
            .Select(index => new WebActorPhoto(actorNames[index], index))
            .ToList();
        // Falls back to rounding the duration up to whole minutes: 5401 seconds give 91.
        var runtimeMinutes = media.RuntimeMinutes > 0
            ? media.RuntimeMinutes
            : media.DurationSeconds > 0 ? (int)Math.Ceiling(media.DurationSeconds / 60d) : 0;
        var seasonCount = isSeries
            ? items.Where(item => item.MediaItem.SeasonNumber.HasValue).Select(item => item.MediaItem.SeasonNumber!.Value).Distinct().Count()
            : 0;
        // Unlike cards, the detail falls back to false when there is no user state, not to the
        // media item's own flags.
        var isFavorite = isSeries
            ? items.Any(item => GetState(states, item)?.IsFavorite ?? false)
            : GetState(states, representative)?.IsFavorite ?? false;
        return new WebMediaDetail
        {
            ObjectId = representative.ObjectId,
            Title = isSeries ? GetSeriesTitle(media) : media.Title,
            OriginalTitle = media.OriginalTitle,
            LibraryName = representative.LibraryName,
            Category = media.Category,
            Genre = media.Genre,
            Description = isSeries && !string.IsNullOrWhiteSpace(media.SeriesDescription)
                ? media.SeriesDescription
                : media.Description,
            Year = media.Year,
            Country = media.Country,
            Director = media.Director,
            Actors = media.Actors,
            Studio = media.Studio,
            Dubbing = media.Dubbing,
            Subtitles = media.Subtitles,
            RuntimeMinutes = runtimeMinutes,
            Rating = media.TmdbRating,
            Resolution = media.VideoWidth > 0 && media.VideoHeight > 0 ? $"{media.VideoWidth}x{media.VideoHeight}" : "",
            VideoQuality = media.VideoQuality,
            VideoCodec = media.VideoCodec,
            AudioCodec = media.AudioCodec,
            AudioChannels = media.AudioChannels,
            AudioLanguages = media.AudioLanguages,
            SubtitleLanguages = media.SubtitleLanguages,
            Container = media.ContainerFormat,
            FileSize = media.FileSize,
            IsFavorite = isFavorite,
            IsWatched = isSeries ? items.All(item => GetState(states, item)?.IsWatched ?? false) : GetState(states, representative)?.IsWatched ?? false,
            IsSeries = isSeries,
            SeasonCount = seasonCount,
            EpisodeCount = isSeries ? items.Count : 0,
            WatchedEpisodeCount = isSeries ? items.Count(item => GetState(states, item)?.IsWatched ?? false) : 0,
            HasPoster = File.Exists(representative.PosterPath) || File.Exists(representative.ThumbnailPath),
            HasBackdrop = File.Exists(representative.BackdropPath),
            CanPlay = !isSeries && representative.IsMediaAvailable,
            PlaybackPositionSeconds = GetState(states, representative)?.LastPlaybackPositionSeconds ?? 0,
            ActorPhotos = actorPhotos,
            Seasons = isSeries ? CreateSeasons(items, states) : Array.Empty<WebSeriesSeason>()
        };
    }

    /// <summary>
    /// Episodes without a season number are grouped as season 0, which sorts first. Within a
    /// season, episodes are ordered by number, with missing numbers last, then by title. The
    /// representative is the first episode with an existing season poster, or else the first
    /// episode.
    /// </summary>
    private static IReadOnlyList<WebSeriesSeason> CreateSeasons(
        IReadOnlyList<MediaCatalogItem> items,
        IReadOnlyDictionary<string, WebUserMediaState> states)
    {
        return items.GroupBy(item => item.MediaItem.SeasonNumber ?? 0)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var episodes = group
                    .OrderBy(item => item.MediaItem.EpisodeNumber ?? int.MaxValue)
                    .ThenBy(item => item.MediaItem.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                var representative = episodes.FirstOrDefault(item => File.Exists(item.SeasonPosterPath)) ?? episodes[0];
                return new WebSeriesSeason
                {
                    SeasonNumber = group.Key,
                    Title = string.IsNullOrWhiteSpace(representative.MediaItem.SeasonTitle) ? "" : representative.MediaItem.SeasonTitle,
                    Description = representative.MediaItem.SeasonDescription,
                    ArtworkObjectId = representative.ObjectId,
                    HasArtwork = File.Exists(representative.SeasonPosterPath) || File.Exists(representative.PosterPath),
                    WatchedCount = episodes.Count(item => GetState(states, item)?.IsWatched ?? false),
                    Episodes = episodes.Select(item => new WebSeriesEpisode
                    {
                        ObjectId = item.ObjectId,
                        EpisodeNumber = item.MediaItem.EpisodeNumber,
                        Code = CreateEpisodeCode(item.MediaItem),
                        Title = string.IsNullOrWhiteSpace(item.MediaItem.EpisodeTitle) ? item.MediaItem.Title : item.MediaItem.EpisodeTitle,
                        Description = item.MediaItem.Description,
                        RuntimeMinutes = item.MediaItem.RuntimeMinutes > 0
                            ? item.MediaItem.RuntimeMinutes
                            : item.MediaItem.DurationSeconds > 0 ? (int)Math.Ceiling(item.MediaItem.DurationSeconds / 60d) : 0,
                        VideoQuality = item.MediaItem.VideoQuality,
                        IsWatched = GetState(states, item)?.IsWatched ?? false,
                        PlaybackProgressPercent = CalculatePlaybackProgress(item, GetState(states, item)),
                        CanPlay = item.IsMediaAvailable,
                        HasArtwork = File.Exists(item.ThumbnailPath) || File.Exists(item.PosterPath)
                    }).ToList()
                };
            })
            .ToList();
    }

    /// <summary>
    /// With no user id, the dictionary is empty, so every item reads as not favorite and not
    /// watched. Duplicate library/media pairs from the repository make ToDictionary throw.
    /// </summary>
    private IReadOnlyDictionary<string, WebUserMediaState> GetUserMediaStates(ClaimsPrincipal principal)
    {
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        return string.IsNullOrWhiteSpace(userId)
            ? new Dictionary<string, WebUserMediaState>(StringComparer.OrdinalIgnoreCase)
            : _repository.GetMediaStates(userId).ToDictionary(
                state => CreateMediaStateKey(state.LibraryId, state.MediaItemId),
                StringComparer.OrdinalIgnoreCase);
    }

    private static WebUserMediaState? GetState(
        IReadOnlyDictionary<string, WebUserMediaState> states,
        MediaCatalogItem item)
    {
        return states.TryGetValue(CreateMediaStateKey(item.LibraryId, item.MediaItem.Id), out var state)
            ? state
            : null;
    }

    /// <summary>
    /// With 1800s watched of 3600s, progress is 50; positions past the end clamp to 100. No state
    /// or no known duration gives 0.
    /// </summary>
    private static double CalculatePlaybackProgress(MediaCatalogItem item, WebUserMediaState? state)
    {
        return state is null || item.MediaItem.DurationSeconds <= 0
            ? 0
            : Math.Clamp(state.LastPlaybackPositionSeconds * 100d / item.MediaItem.DurationSeconds, 0, 100);
    }

    /// <summary>
    /// The NUL separator keeps distinct pairs apart: ("a", "bc") and ("ab", "c") give different
    /// keys.
    /// </summary>
    private static string CreateMediaStateKey(string libraryId, string mediaItemId)
    {
        return $"{libraryId}\0{mediaItemId}";
    }

    /// <summary>
    /// Season 1, episode 5 gives "S01E05"; larger numbers print in full, such as "S10E123". The
    /// code is blank if either number is missing.
    /// </summary>
    private static string CreateEpisodeCode(MediaItem item)
    {
        return item.SeasonNumber is null || item.EpisodeNumber is null
            ? ""
            : $"S{item.SeasonNumber.Value:00}E{item.EpisodeNumber.Value:00}";
    }

    private static string CreatePermissionKey(string libraryId, string category)
    {
        return $"{libraryId}\0{category}";
    }

    /// <summary>
    /// An item is accessible only when its library has an enabled share and the share lists the
    /// item's category. Non-administrators also need a granted permission for that exact
    /// library/category pair.
    /// </summary>
    private sealed record WebCatalogAccess(
        bool IsAdministrator,
        IReadOnlySet<string> Permissions,
        IReadOnlyDictionary<string, HashSet<string>> SharedCategories)
    {
        public bool CanAccess(MediaCatalogItem item)
        {
            return SharedCategories.TryGetValue(item.LibraryId, out var categories) &&
                   categories.Contains(item.MediaItem.Category) &&
                   (IsAdministrator ||
                    Permissions.Contains(CreatePermissionKey(item.LibraryId, item.MediaItem.Category)));
        }
    }
}
