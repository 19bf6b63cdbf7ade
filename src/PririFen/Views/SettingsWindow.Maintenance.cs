/*
 * Runs the settings window's maintenance actions on the library picked in the maintenance
 * selection: scanning media files, deleting unused artwork, generating thumbnails and refreshing
 * series metadata online. Each action copies the selected library's root into _config.LibraryRoot
 * before it resolves the database path and builds its service. Each action then creates a
 * DatabaseService, runs one service call and reports the result counts as localized status
 * messages. Exceptions inside the work are caught and reported, not rethrown. The series refresh
 * groups episodes per series, resolves online details for each group and applies them one series
 * at a time.
 */
using System.IO;
using System.Net.Http;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using System.Windows;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Normalizes and saves the library list before reading the selection, so the scan works from
    /// persisted settings. The root assigned below is saved again by this method only after a
    /// successful scan.
    /// </summary>
    private void ScanLibrary()
    {
        NormalizeLibraries();
        _configService.Save(_config);
        MediaLibraryConfig? selectedLibrary = GetSelectedMaintenanceLibrary();

        if (selectedLibrary is null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFolderFirst"));
            return;
        }

        // The scanner and the folder-creation step below both read _config.LibraryRoot, so it must
        // be set first.
        _config.LibraryRoot = selectedLibrary.RootPath;

        try
        {
            // Creates the root and the library subfolders before scanning, so a new or empty root
            // does not make the scan fail.
            Directory.CreateDirectory(_config.LibraryRoot);
            CreateLibraryFolders();

            DatabaseService databaseService = new(GetDatabasePath());
            MediaScannerService scannerService = new(
                _config.LibraryRoot,
                databaseService,
                _config.FfmpegPath,
                _config.ImportMasks,
                _config.MkvToolNixPath);

            MediaScanResult result = scannerService.Scan();

            // The scan time is recorded only when Scan returns normally; a failed scan leaves the
            // previous LastScan in place.
            _config.LastScan = DateTime.Now;
            _configService.Save(_config);
            HasChanges = true;

            AddStatusMessage(Format(
                "Settings.Status.ScanComplete",
                result.FoundFiles,
                result.AddedItems,
                result.ImportedFilenameMetadataItems,
                result.SkippedExistingItems,
                result.UpdatedTechnicalMetadataItems,
                result.FailedTechnicalMetadataItems));

            // The second line is reported only when something was restored; if all three counts
            // are zero, only the summary appears.
            if (result.RestoredPortableMetadataItems > 0 ||
                result.RestoredEmbeddedPosters > 0 ||
                result.RestoredActorPhotos > 0)
            {
                AddStatusMessage(Format(
                    "Settings.Status.PortableMetadataRestored",
                    result.RestoredPortableMetadataItems,
                    result.RestoredEmbeddedPosters,
                    result.RestoredActorPhotos));
            }
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.ScanFailed", ex.Message));
        }
    }

    /// <summary>
    /// Deletes poster, thumbnail, backdrop and logo files that the cleanup service finds unused in
    /// the database. Unlike the other actions, it creates no folders, and it needs the user's
    /// confirmation first.
    /// </summary>
    private void CleanupUnusedPosters()
    {
        MediaLibraryConfig? selectedLibrary = GetSelectedMaintenanceLibrary();

        if (selectedLibrary is null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        _config.LibraryRoot = selectedLibrary.RootPath;

        MessageBoxResult messageBoxResult = AppMessageBox.Show(
            this,
            T("Settings.Assets.CleanupConfirmation"),
            T("Settings.Assets.Cleanup"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes leaves every file untouched and posts no status.
        if (messageBoxResult != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            DatabaseService databaseService = new(GetDatabasePath());
            PosterCleanupService cleanupService = new(
                _config.LibraryRoot,
                databaseService);

            PosterCleanupResult result = cleanupService.CleanupUnusedPosters();

            // Set even when nothing was deleted, since the service may have removed files.
            HasChanges = true;

            AddStatusMessage(Format(
                "Settings.Status.AssetsCleanupComplete",
                result.FoundPosterFiles,
                result.UsedPosterFiles,
                result.DeletedPosterFiles,
                result.FailedDeletePosterFiles,
                result.FoundThumbnailFiles,
                result.UsedThumbnailFiles,
                result.DeletedThumbnailFiles,
                result.FailedDeleteThumbnailFiles,
                result.FoundBackdropFiles,
                result.UsedBackdropFiles,
                result.DeletedBackdropFiles,
                result.FailedDeleteBackdropFiles,
                result.FoundLogoFiles,
                result.UsedLogoFiles,
                result.DeletedLogoFiles,
                result.FailedDeleteLogoFiles));
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.AssetsCleanupFailed", ex.Message));
        }
    }

    /// <summary>
    /// When overwriteExisting is true, existing thumbnails are rebuilt. Otherwise only items
    /// without one are filled in.
    /// </summary>
    private void GenerateThumbnails(bool overwriteExisting = false)
    {
        MediaLibraryConfig? selectedLibrary = GetSelectedMaintenanceLibrary();

        if (selectedLibrary is null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        _config.LibraryRoot = selectedLibrary.RootPath;

        // The thumbnail settings must save successfully first, so the capture time passed to the
        // service is the value just saved; on failure the method stops without creating anything.
        if (!TrySaveThumbnailSettings())
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_config.LibraryRoot);
            CreateLibraryFolders();

            DatabaseService databaseService = new(GetDatabasePath());
            ThumbnailGenerationService thumbnailService = new(
                _config.LibraryRoot,
                databaseService,
                _config.ThumbnailCaptureSeconds,
                _config.FfmpegPath);

            ThumbnailGenerationResult result = overwriteExisting
                ? thumbnailService.RegenerateThumbnails()
                : thumbnailService.GenerateMissingThumbnails();

            HasChanges = true;

            // The first argument is the localized verb for the chosen mode, followed by the counts
            // per source and the capture time that was used.
            AddStatusMessage(Format(
                "Settings.Status.ThumbnailsComplete",
                overwriteExisting ? T("Settings.Status.ThumbnailsRegenerate") : T("Settings.Status.ThumbnailsGenerate"),
                result.FoundItems,
                result.GeneratedThumbnails,
                result.GeneratedFromPosters,
                result.GeneratedFromVideos,
                result.GeneratedFromFfmpeg,
                result.GeneratedFromWindowsShell,
                _config.ThumbnailCaptureSeconds,
                result.SkippedExistingThumbnails,
                result.SkippedMissingPosters,
                result.SkippedMissingVideoFiles,
                result.FailedThumbnails));
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.ThumbnailsFailed", ex.Message));
        }
    }

    /// <summary>
    /// Needs a TMDb key even though the TVmaze service would work without one. Series are handled
    /// one after another, each awaited in turn, while the progress text is updated.
    /// </summary>
    private async Task RefreshAllSeriesMetadataAsync()
    {
        MediaLibraryConfig? selectedLibrary = GetSelectedMaintenanceLibrary();

        if (selectedLibrary is null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        _config.LibraryRoot = selectedLibrary.RootPath;

        if (string.IsNullOrWhiteSpace(_config.TmdbApiKey))
        {
            AddStatusMessage(T("Settings.Status.TmdbApiKeyMissing"));
            return;
        }

        try
        {
            Directory.CreateDirectory(_config.LibraryRoot);
            CreateLibraryFolders();

            DatabaseService databaseService = new(GetDatabasePath());
            databaseService.InitializeDatabase();

            IOnlineSeriesMetadataService metadataService = CreateOnlineSeriesMetadataService();
            List<MediaItem> allItems = databaseService.GetAllMediaItems();
            // Groups episodes under a normalized series key, ignoring case. Inside a group,
            // episodes with no season or episode number sort last through int.MaxValue. For
            // example, S1E2, S1E1 and a special with no season become S1E1, S1E2, then the
            // special. Groups are then ordered by display title.
            List<List<MediaItem>> seriesGroups = allItems
                .Where(item => item.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase))
                .GroupBy(item => NormalizeSeriesKey(item.SeriesTitle, item.Title), StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderBy(item => item.SeasonNumber ?? int.MaxValue)
                    .ThenBy(item => item.EpisodeNumber ?? int.MaxValue)
                    .ThenBy(item => item.Title)
                    .ToList())
                .Where(group => group.Count > 0)
                .OrderBy(group => GetSeriesDisplayTitle(group.First()))
                .ToList();

            int processedSeries = 0;
            int matchedSeries = 0;
            int updatedEpisodes = 0;
            int downloadedPosters = 0;
            int downloadedSeasonPosters = 0;
            int downloadedEpisodeThumbnails = 0;
            int downloadedActorPhotos = 0;

            // Once the loop starts, an exception from a search or from applying metadata ends the
            // whole run through the outer catch. Series already applied keep their updates, but
            // the totals are not reported.
            foreach (List<MediaItem> episodes in seriesGroups)
            {
                processedSeries++;

                // The representative is the lowest season and episode after sorting, and it
                // supplies the search title, display title and stored provider IDs.
                MediaItem representative = episodes.First();
                string searchTitle = GetSeriesSearchTitle(representative);
                string displayTitle = GetSeriesDisplayTitle(representative);

                SettingsProgressTextBlock.Text = Format(
                    "Settings.Status.RefreshingSeriesProgress",
                    processedSeries,
                    seriesGroups.Count,
                    displayTitle);

                AddStatusMessage(Format("Settings.Status.SearchingSeriesMetadata", displayTitle));

                // A series with no details counts as processed but not matched, and its episodes
                // are left unchanged.
                OnlineSeriesDetails? details = await FindBestSeriesDetailsAsync(metadataService, searchTitle, representative);
                if (details is null)
                {
                    AddStatusMessage(Format("Settings.Status.SeriesMetadataNotFound", displayTitle));
                    continue;
                }

                matchedSeries++;

                SeriesMetadataRefreshResult result = await new SeriesMetadataApplier(_config.LibraryRoot).ApplySeriesMetadataAsync(databaseService, episodes, details);
                updatedEpisodes += result.UpdatedEpisodes;
                downloadedPosters += result.DownloadedPosters;
                downloadedSeasonPosters += result.DownloadedSeasonPosters;
                downloadedEpisodeThumbnails += result.DownloadedEpisodeThumbnails;
                downloadedActorPhotos += result.DownloadedActorPhotos;

                AddStatusMessage(Format(
                    "Settings.Status.SeriesRefreshed",
                    displayTitle,
                    result.UpdatedEpisodes,
                    result.DownloadedPosters,
                    result.DownloadedSeasonPosters,
                    result.DownloadedEpisodeThumbnails,
                    result.DownloadedActorPhotos));
            }

            // Uses |= so an earlier true value is kept; a run that matched no series does not
            // clear it.
            HasChanges |= matchedSeries > 0;

            AddStatusMessage(Format(
                "Settings.Status.SeriesRefreshComplete",
                processedSeries,
                matchedSeries,
                updatedEpisodes,
                downloadedPosters,
                downloadedSeasonPosters,
                downloadedEpisodeThumbnails,
                downloadedActorPhotos));
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.SeriesRefreshFailed", ex.Message));
        }
    }

    /// <summary>
    /// Builds a composite from a TMDb service using the configured key and language and a TVmaze
    /// service, listed in that order.
    /// </summary>
    private IOnlineSeriesMetadataService CreateOnlineSeriesMetadataService()
    {
        return new CompositeOnlineSeriesMetadataService(
        [
            new TmdbSeriesMetadataService(_config.TmdbApiKey, _config.MetadataLanguage),
            new TvMazeSeriesMetadataService()
        ]);
    }

    /// <summary>
    /// Tries the provider ID stored on the representative first. If that returns null or throws one
    /// of the listed errors, it falls back to searching by title. Errors from the title search
    /// itself are not caught here.
    /// </summary>
    private async Task<OnlineSeriesDetails?> FindBestSeriesDetailsAsync(
        IOnlineSeriesMetadataService metadataService,
        string? searchTitle,
        MediaItem representative)
    {
        string? storedSourceItemId = GetStoredSeriesSourceItemId(representative);
        if (!string.IsNullOrWhiteSpace(storedSourceItemId))
        {
            try
            {
                OnlineSeriesDetails? storedDetails = await metadataService.GetSeriesDetailsAsync(storedSourceItemId);
                if (storedDetails is not null)
                {
                    return storedDetails;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                // A stale provider ID should not abort the whole maintenance run. Searching by title can still recover.
            }
        }

        // With no usable title there is nothing to search for, so the series counts as not found.
        if (string.IsNullOrWhiteSpace(searchTitle))
        {
            return null;
        }

        List<OnlineSeriesSearchResult> searchResults = await metadataService.SearchSeriesAsync(searchTitle);
        // Picks the first result that TitlesMatch pairs with the search title, the stored series
        // title or the original title; otherwise it takes the top result. An empty result list
        // gives null.
        OnlineSeriesSearchResult? bestResult = searchResults.FirstOrDefault(result =>
            TitlesMatch(result.Title, searchTitle) ||
            TitlesMatch(result.Title, representative.SeriesTitle) ||
            TitlesMatch(result.Title, representative.OriginalTitle))
            ?? searchResults.FirstOrDefault();

        return bestResult is null
            ? null
            : await metadataService.GetSeriesDetailsAsync(bestResult.SourceItemId);
    }

    /// <summary>
    /// Prefers the TMDb ID over the TVmaze ID. For example, TmdbId 123 gives "TMDbTV:123". TmdbId 0
    /// with TvmazeId 45 gives "TVmaze:45". If neither is positive, the result is an empty string,
    /// which the caller treats as no stored ID.
    /// </summary>
    private static string? GetStoredSeriesSourceItemId(MediaItem item)
    {
        return item.TmdbId > 0
            ? $"TMDbTV:{item.TmdbId}"
            : item.TvmazeId > 0
                ? $"TVmaze:{item.TvmazeId}"
                : "";
    }
}
