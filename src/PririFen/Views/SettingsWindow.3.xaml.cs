using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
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

        _config.LibraryRoot = selectedLibrary.RootPath;

        try
        {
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

    private void GenerateThumbnails(bool overwriteExisting = false)
    {
        MediaLibraryConfig? selectedLibrary = GetSelectedMaintenanceLibrary();

        if (selectedLibrary is null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        _config.LibraryRoot = selectedLibrary.RootPath;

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

            foreach (List<MediaItem> episodes in seriesGroups)
            {
                processedSeries++;

                MediaItem representative = episodes.First();
                string searchTitle = GetSeriesSearchTitle(representative);
                string displayTitle = GetSeriesDisplayTitle(representative);

                SettingsProgressTextBlock.Text = Format(
                    "Settings.Status.RefreshingSeriesProgress",
                    processedSeries,
                    seriesGroups.Count,
                    displayTitle);

                AddStatusMessage(Format("Settings.Status.SearchingSeriesMetadata", displayTitle));

                OnlineSeriesDetails? details = await FindBestSeriesDetailsAsync(metadataService, searchTitle, representative);
                if (details is null)
                {
                    AddStatusMessage(Format("Settings.Status.SeriesMetadataNotFound", displayTitle));
                    continue;
                }

                matchedSeries++;

                SeriesMetadataRefreshResult result = await ApplySeriesMetadataAsync(databaseService, episodes, details);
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

            HasChanges = matchedSeries > 0;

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

    private IOnlineSeriesMetadataService CreateOnlineSeriesMetadataService()
    {
        return new CompositeOnlineSeriesMetadataService(
        [
            new TmdbSeriesMetadataService(_config.TmdbApiKey, _config.MetadataLanguage),
            new TvMazeSeriesMetadataService()
        ]);
    }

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

        if (string.IsNullOrWhiteSpace(searchTitle))
        {
            return null;
        }

        List<OnlineSeriesSearchResult> searchResults = await metadataService.SearchSeriesAsync(searchTitle);
        OnlineSeriesSearchResult? bestResult = searchResults.FirstOrDefault(result =>
            TitlesMatch(result.Title, searchTitle) ||
            TitlesMatch(result.Title, representative.SeriesTitle) ||
            TitlesMatch(result.Title, representative.OriginalTitle))
            ?? searchResults.FirstOrDefault();

        return bestResult is null
            ? null
            : await metadataService.GetSeriesDetailsAsync(bestResult.SourceItemId);
    }

    private static string? GetStoredSeriesSourceItemId(MediaItem item)
    {
        return item.TmdbId > 0
            ? $"TMDbTV:{item.TmdbId}"
            : item.TvmazeId > 0
                ? $"TVmaze:{item.TvmazeId}"
                : "";
    }

    private async Task<SeriesMetadataRefreshResult> ApplySeriesMetadataAsync(
        DatabaseService databaseService,
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        SeriesMetadataRefreshResult result = new();
        Dictionary<(int SeasonNumber, int EpisodeNumber), OnlineSeriesEpisode> episodeLookup = details.Episodes
            .GroupBy(episode => (episode.SeasonNumber, episode.EpisodeNumber))
            .ToDictionary(group => group.Key, group => group.First());
        Dictionary<int, OnlineSeriesSeason> seasonLookup = details.Seasons
            .GroupBy(season => season.SeasonNumber)
            .ToDictionary(group => group.Key, group => group.First());

        string actorPhotoRelativePaths = await DownloadSeriesActorPhotosAsync(episodes, details);
        result.DownloadedActorPhotos = CountRelativePaths(actorPhotoRelativePaths);

        foreach (MediaItem episode in episodes)
        {
            bool itemChanged = ApplySharedSeriesMetadata(episode, details, actorPhotoRelativePaths, seasonLookup);

            if (episode.SeasonNumber.HasValue &&
                episode.EpisodeNumber.HasValue &&
                episodeLookup.TryGetValue((episode.SeasonNumber.Value, episode.EpisodeNumber.Value), out OnlineSeriesEpisode? onlineEpisode))
            {
                itemChanged |= ApplyEpisodeMetadata(episode, onlineEpisode);
            }

            if (!itemChanged)
            {
                continue;
            }

            databaseService.UpdateMediaItemSeriesMetadata(episode);
            result.UpdatedEpisodes++;
        }

        result.DownloadedPosters = await DownloadSeriesPosterAsync(databaseService, episodes, details);
        result.DownloadedSeasonPosters = await DownloadSeasonPostersAsync(databaseService, episodes, seasonLookup);
        result.DownloadedEpisodeThumbnails = await DownloadEpisodeThumbnailsAsync(databaseService, episodes, episodeLookup);

        return result;
    }

    private static bool ApplySharedSeriesMetadata(
        MediaItem episode,
        OnlineSeriesDetails details,
        string? actorPhotoRelativePaths,
        Dictionary<int, OnlineSeriesSeason> seasonLookup)
    {
        bool itemChanged = false;
        string detailsOriginalTitle = string.IsNullOrWhiteSpace(details.OriginalTitle)
            ? details.Title
            : details.OriginalTitle;

        if (!string.IsNullOrWhiteSpace(details.Description) &&
            episode.SeriesDescription != details.Description)
        {
            episode.SeriesDescription = details.Description;
            itemChanged = true;
        }

        if (episode.SeasonNumber.HasValue &&
            seasonLookup.TryGetValue(episode.SeasonNumber.Value, out OnlineSeriesSeason? onlineSeason))
        {
            if (!string.IsNullOrWhiteSpace(onlineSeason.Title) &&
                episode.SeasonTitle != onlineSeason.Title)
            {
                episode.SeasonTitle = onlineSeason.Title;
                itemChanged = true;
            }

            if (!string.IsNullOrWhiteSpace(onlineSeason.Description) &&
                episode.SeasonDescription != onlineSeason.Description)
            {
                episode.SeasonDescription = onlineSeason.Description;
                itemChanged = true;
            }
        }

        if (!string.IsNullOrWhiteSpace(details.Genre) && string.IsNullOrWhiteSpace(episode.Genre))
        {
            episode.Genre = details.Genre;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(details.Country) && string.IsNullOrWhiteSpace(episode.Country))
        {
            episode.Country = details.Country;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(details.Actors) && string.IsNullOrWhiteSpace(episode.Actors))
        {
            episode.Actors = details.Actors;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(actorPhotoRelativePaths) &&
            episode.ActorPhotoRelativePaths != actorPhotoRelativePaths)
        {
            episode.ActorPhotoRelativePaths = actorPhotoRelativePaths;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(details.Studio) && string.IsNullOrWhiteSpace(episode.Studio))
        {
            episode.Studio = details.Studio;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(detailsOriginalTitle) && episode.OriginalTitle != detailsOriginalTitle)
        {
            episode.OriginalTitle = detailsOriginalTitle;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(details.OriginalLanguage) &&
            string.IsNullOrWhiteSpace(episode.OriginalLanguage))
        {
            episode.OriginalLanguage = details.OriginalLanguage;
            itemChanged = true;
        }

        if (details.Year.HasValue && !episode.Year.HasValue)
        {
            episode.Year = details.Year;
            itemChanged = true;
        }

        if (details.TmdbId > 0 && episode.TmdbId <= 0)
        {
            episode.TmdbId = details.TmdbId;
            itemChanged = true;
        }

        if (details.TvmazeId > 0 && episode.TvmazeId <= 0)
        {
            episode.TvmazeId = details.TvmazeId;
            itemChanged = true;
        }

        if (details.TmdbRating > 0 && episode.TmdbRating <= 0)
        {
            episode.TmdbRating = details.TmdbRating;
            episode.TmdbVoteCount = details.TmdbVoteCount;
            itemChanged = true;
        }

        return itemChanged;
    }

    private static bool ApplyEpisodeMetadata(MediaItem episode, OnlineSeriesEpisode onlineEpisode)
    {
        bool itemChanged = false;

        if (!string.IsNullOrWhiteSpace(onlineEpisode.Title) &&
            episode.EpisodeTitle != onlineEpisode.Title)
        {
            episode.EpisodeTitle = onlineEpisode.Title;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(onlineEpisode.Description) &&
            ShouldReplaceDescription(episode.Description))
        {
            episode.Description = onlineEpisode.Description;
            itemChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(onlineEpisode.Director) && string.IsNullOrWhiteSpace(episode.Director))
        {
            episode.Director = onlineEpisode.Director;
            itemChanged = true;
        }

        if (onlineEpisode.RuntimeMinutes > 0 && episode.RuntimeMinutes <= 0)
        {
            episode.RuntimeMinutes = onlineEpisode.RuntimeMinutes;
            itemChanged = true;
        }

        if (onlineEpisode.Year.HasValue && !episode.Year.HasValue)
        {
            episode.Year = onlineEpisode.Year;
            itemChanged = true;
        }

        return itemChanged;
    }

    private async Task<string> DownloadSeriesActorPhotosAsync(
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        List<OnlineActorInfo> actors = details.ActorPhotos
            .Where(actor => !string.IsNullOrWhiteSpace(actor.Name) && !string.IsNullOrWhiteSpace(actor.ProfileUrl))
            .Take(6)
            .ToList();

        if (actors.Count == 0)
        {
            return "";
        }

        string peopleDirectory = Path.Combine(_config.LibraryRoot, "people");
        Directory.CreateDirectory(peopleDirectory);

        List<string> relativePaths = [];
        string ownerId = episodes.First().Id;
        string version = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        using HttpClient httpClient = new();

        for (int index = 0; index < actors.Count; index++)
        {
            OnlineActorInfo actor = actors[index];

            try
            {
                string destinationPath = Path.Combine(
                    peopleDirectory,
                    $"{ownerId}-series-{version}-{index + 1:00}-{MakeSafeFileName(actor.Name)}.jpg");

                await using Stream sourceStream = await httpClient.GetStreamAsync(actor.ProfileUrl);
                await using FileStream targetStream = new(
                    destinationPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);

                await sourceStream.CopyToAsync(targetStream);
                relativePaths.Add(Path.GetRelativePath(_config.LibraryRoot, destinationPath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException)
            {
                // Skip this actor and continue with the rest of the series.
            }
        }

        return string.Join("|", relativePaths);
    }

    private async Task<int> DownloadSeriesPosterAsync(
        DatabaseService databaseService,
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        if (string.IsNullOrWhiteSpace(details.PosterUrl) ||
            episodes.Any(item => !string.IsNullOrWhiteSpace(item.PosterRelativePath)))
        {
            return 0;
        }

        string postersDirectory = Path.Combine(_config.LibraryRoot, "posters");
        Directory.CreateDirectory(postersDirectory);

        MediaItem owner = episodes.First();
        string version = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        string destinationPath = Path.Combine(postersDirectory, $"{owner.Id}-series-{version}.jpg");

        using HttpClient httpClient = new();
        await using Stream sourceStream = await httpClient.GetStreamAsync(details.PosterUrl);
        await using FileStream targetStream = new(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);

        await sourceStream.CopyToAsync(targetStream);

        string relativePath = Path.GetRelativePath(_config.LibraryRoot, destinationPath);
        owner.PosterRelativePath = relativePath;
        databaseService.UpdateMediaItemArtwork(owner.Id, relativePath, owner.ThumbnailRelativePath);

        return 1;
    }
}
