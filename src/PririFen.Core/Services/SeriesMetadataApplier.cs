using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services;

/// <summary>
/// Applies a series' online details to its episodes and downloads its artwork: Settings' series refresh and the main window use it.
/// </summary>
public class SeriesMetadataApplier
{
    private readonly string _libraryRoot;

    public SeriesMetadataApplier(string libraryRoot)
    {
        _libraryRoot = libraryRoot;
    }

    /// <summary>
    /// Precondition: episodes is non-empty, because the artwork step takes episodes.First()
    /// unconditionally. Text metadata is applied first, then artwork, then the snapshots are saved.
    /// </summary>
    public async Task<SeriesMetadataRefreshResult> ApplySeriesMetadataAsync(
        DatabaseService databaseService,
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        SeriesMetadataRefreshResult result = new();
        // Duplicate season and episode pairs from the provider are collapsed, and the first one
        // wins.
        Dictionary<(int SeasonNumber, int EpisodeNumber), OnlineSeriesEpisode> episodeLookup = details.Episodes
            .GroupBy(episode => (episode.SeasonNumber, episode.EpisodeNumber))
            .ToDictionary(group => group.Key, group => group.First());
        Dictionary<int, OnlineSeriesSeason> seasonLookup = details.Seasons
            .GroupBy(season => season.SeasonNumber)
            .ToDictionary(group => group.Key, group => group.First());

        // Photos are downloaded once, before the loop, so every episode gets the same path string.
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

            // Unchanged episodes are not written back.
            if (!itemChanged)
            {
                continue;
            }

            databaseService.UpdateMediaItemSeriesMetadata(episode);
            result.UpdatedEpisodes++;
        }

        // Artwork comes after the text updates. Each step only fills gaps and writes its own
        // database update.
        result.DownloadedPosters = await DownloadSeriesPosterAsync(databaseService, episodes, details);
        result.DownloadedSeasonPosters = await DownloadSeasonPostersAsync(databaseService, episodes, seasonLookup);
        result.DownloadedEpisodeThumbnails = await DownloadEpisodeThumbnailsAsync(databaseService, episodes, episodeLookup);
        await DownloadSeriesAdditionalArtworkAsync(databaseService, episodes, details);

        foreach (OnlineMetadataSnapshot snapshot in details.MetadataBundle.Snapshots)
        {
            // The series snapshot belongs to every episode, a season's to that season's episodes, an episode's to that episode.
            snapshot.LinkedMediaItemIds = episodes
                .Where(episode => (snapshot.SeasonNumber is null || episode.SeasonNumber == snapshot.SeasonNumber) &&
                    (snapshot.EpisodeNumber is null || episode.EpisodeNumber == snapshot.EpisodeNumber))
                .Select(episode => episode.Id)
                .ToList();
        }

        // Saved after LinkedMediaItemIds is set on every snapshot.
        databaseService.SaveOnlineMetadata(details.MetadataBundle);

        return result;
    }

    /// <summary>
    /// Description, season title and description, actor photos and original title overwrite when
    /// they differ. Genre, country, actors, studio, language, year, IDs and rating only fill empty
    /// values.
    /// </summary>
    private static bool ApplySharedSeriesMetadata(
        MediaItem episode,
        OnlineSeriesDetails details,
        string? actorPhotoRelativePaths,
        Dictionary<int, OnlineSeriesSeason> seasonLookup)
    {
        bool itemChanged = false;
        // Falls back to the series title when no original title is given.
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

        // Vote count is copied together with the rating, so both come from the same source.
        if (details.TmdbRating > 0 && episode.TmdbRating <= 0)
        {
            episode.TmdbRating = details.TmdbRating;
            episode.TmdbVoteCount = details.TmdbVoteCount;
            itemChanged = true;
        }

        return itemChanged;
    }

    /// <summary>
    /// Title overwrites. Description replaces only a blank or language-marker placeholder.
    /// Director, runtime and year fill only when empty.
    /// </summary>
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
        // At most six named actors are taken, in provider order. Photo slots line up with this
        // order.
        List<OnlineActorInfo> actors = details.ActorPhotos
            .Where(actor => !string.IsNullOrWhiteSpace(actor.Name))
            .Take(6)
            .ToList();

        // When no actor has a photo, "" is returned before the people folder is created.
        if (actors.All(actor => string.IsNullOrWhiteSpace(actor.ProfileUrl)))
        {
            return "";
        }

        string peopleDirectory = Path.Combine(_libraryRoot, "people");
        Directory.CreateDirectory(peopleDirectory);

        List<string> relativePaths = [];
        // File names use the first episode's ID, a millisecond timestamp and a two-digit slot, so
        // the third actor gets "-03-". CreateNew throws IOException on an existing name; that is
        // caught, and the slot stays empty.
        string ownerId = episodes.First().Id;
        string version = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        using HttpClient httpClient = new();

        for (int index = 0; index < actors.Count; index++)
        {
            OnlineActorInfo actor = actors[index];
            // An actor without a photo keeps an empty slot, so that photos stay beside their actors' names.
            relativePaths.Add("");
            if (string.IsNullOrWhiteSpace(actor.ProfileUrl))
            {
                continue;
            }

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
                relativePaths[index] = Path.GetRelativePath(_libraryRoot, destinationPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException)
            {
                // Skip this actor and continue with the rest of the series.
            }
        }

        // Empty slots are kept in the joined string: slots "", "a.jpg" give "|a.jpg". All-empty
        // gives "".
        return relativePaths.Any(path => path != "") ? string.Join("|", relativePaths) : "";
    }

    private async Task<int> DownloadSeriesPosterAsync(
        DatabaseService databaseService,
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        // Nothing is downloaded if any episode already has a poster. A new poster is set only on
        // the first episode.
        if (string.IsNullOrWhiteSpace(details.PosterUrl) ||
            episodes.Any(item => !string.IsNullOrWhiteSpace(item.PosterRelativePath)))
        {
            return 0;
        }

        MediaItem owner = episodes.First();
        string relativePath = await DownloadSeriesArtworkAsync(owner, details.PosterUrl, "posters", "poster");
        if (relativePath == "")
        {
            return 0;
        }

        // The owner's existing thumbnail is passed back so that it is not cleared.
        databaseService.UpdateMediaItemArtwork(owner.Id, relativePath, owner.ThumbnailRelativePath);
        owner.PosterRelativePath = relativePath;

        return 1;
    }

    private async Task DownloadSeriesAdditionalArtworkAsync(
        DatabaseService databaseService,
        List<MediaItem> episodes,
        OnlineSeriesDetails details)
    {
        // Both are fetched before any update. A failed download keeps each episode's existing path
        // for that kind.
        string backdropRelativePath = await DownloadSeriesArtworkAsync(episodes.First(), details.BackdropUrl, "backdrops", "backdrop");
        string logoRelativePath = await DownloadSeriesArtworkAsync(episodes.First(), details.LogoUrl, "logos", "logo");
        if (backdropRelativePath == "" && logoRelativePath == "")
        {
            return;
        }

        foreach (MediaItem episode in episodes)
        {
            episode.BackdropRelativePath = backdropRelativePath == "" ? episode.BackdropRelativePath : backdropRelativePath;
            episode.LogoRelativePath = logoRelativePath == "" ? episode.LogoRelativePath : logoRelativePath;
            databaseService.UpdateMediaItemAdditionalArtwork(episode.Id, episode.BackdropRelativePath, episode.LogoRelativePath);
        }
    }

    private async Task<string> DownloadSeriesArtworkAsync(MediaItem owner, string artworkUrl, string directoryName, string fileRole)
    {
        if (string.IsNullOrWhiteSpace(artworkUrl))
        {
            return "";
        }

        string artworkDirectory = Path.Combine(_libraryRoot, directoryName);
        Directory.CreateDirectory(artworkDirectory);

        // Embedded artwork takes its type from the extension: TMDb logos are PNG.
        string extension = Path.GetExtension(new Uri(artworkUrl).AbsolutePath).Equals(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
        string version = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        // The name is "{Id}-series-{role}-{timestamp}{ext}". CreateNew refuses to overwrite, and
        // the resulting IOException yields "".
        string destinationPath = Path.Combine(artworkDirectory, $"{owner.Id}-series-{fileRole}-{version}{extension}");

        try
        {
            using HttpClient httpClient = new();
            await using Stream sourceStream = await httpClient.GetStreamAsync(artworkUrl);
            await using FileStream targetStream = new(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);

            await sourceStream.CopyToAsync(targetStream);
            return Path.GetRelativePath(_libraryRoot, destinationPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException)
        {
            // Chybějící plakát, pozadí nebo logo seriálu nemá blokovat zbytek obnovy.
            return "";
        }
    }

    private async Task<int> DownloadSeasonPostersAsync(
        DatabaseService databaseService,
        IReadOnlyList<MediaItem> episodes,
        IReadOnlyDictionary<int, OnlineSeriesSeason> seasonLookup)
    {
        // No season data means no requests and no folder is created.
        if (seasonLookup.Count == 0)
        {
            return 0;
        }

        var postersDirectory = Path.Combine(_libraryRoot, "posters");
        Directory.CreateDirectory(postersDirectory);

        var downloadedCount = 0;
        var version = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        using var httpClient = new HttpClient();
        foreach (var seasonGroup in episodes
                     .Where(episode => episode.SeasonNumber.HasValue)
                     .GroupBy(episode => episode.SeasonNumber!.Value))
        {
            if (!seasonLookup.TryGetValue(seasonGroup.Key, out var seasonMatch) || string.IsNullOrWhiteSpace(seasonMatch.PosterUrl))
            {
                continue;
            }

            // A season is skipped if any of its episodes already has a season poster. Otherwise
            // all of its episodes get the same file.
            if (seasonGroup.Any(episode => !string.IsNullOrWhiteSpace(episode.SeasonPosterRelativePath)))
            {
                continue;
            }

            try
            {
                var firstEpisode = seasonGroup.First();
                var destinationPath = Path.Combine(
                    postersDirectory,
                    $"{firstEpisode.Id}-season-{seasonGroup.Key:00}-{version}.jpg");

                await using var sourceStream = await httpClient.GetStreamAsync(seasonMatch.PosterUrl);
                await using var targetStream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await sourceStream.CopyToAsync(targetStream);

                var relativePosterPath = Path.GetRelativePath(_libraryRoot, destinationPath);
                foreach (var episode in seasonGroup)
                {
                    episode.SeasonPosterRelativePath = relativePosterPath;
                    databaseService.UpdateMediaItemSeriesMetadata(episode);
                }

                downloadedCount++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException)
            {
                // Jeden chybějící plakát sezóny nemá blokovat zbytek dokončení stahování.
            }
        }

        return downloadedCount;
    }

    private async Task<int> DownloadEpisodeThumbnailsAsync(
        DatabaseService databaseService,
        IReadOnlyList<MediaItem> episodes,
        IReadOnlyDictionary<(int SeasonNumber, int EpisodeNumber), OnlineSeriesEpisode> episodeLookup)
    {
        var thumbnailsDirectory = Path.Combine(_libraryRoot, "thumbnails");
        Directory.CreateDirectory(thumbnailsDirectory);

        var downloadedCount = 0;
        var version = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        using var httpClient = new HttpClient();
        foreach (var episode in episodes)
        {
            // Skipped when numbering is missing, a thumbnail already exists, or there is no online
            // match or URL.
            if (!episode.SeasonNumber.HasValue ||
                !episode.EpisodeNumber.HasValue ||
                !string.IsNullOrWhiteSpace(episode.ThumbnailRelativePath) ||
                !episodeLookup.TryGetValue((episode.SeasonNumber.Value, episode.EpisodeNumber.Value), out var episodeMatch) ||
                string.IsNullOrWhiteSpace(episodeMatch.ThumbnailUrl))
            {
                continue;
            }

            try
            {
                var destinationPath = Path.Combine(
                    thumbnailsDirectory,
                    episode.Id + "-online-" + version + ".jpg");

                await using var sourceStream = await httpClient.GetStreamAsync(episodeMatch.ThumbnailUrl);
                await using var targetStream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await sourceStream.CopyToAsync(targetStream);

                var relativeThumbnailPath = Path.GetRelativePath(_libraryRoot, destinationPath);
                // The episode's current poster path is passed so that it is kept.
                databaseService.UpdateMediaItemArtwork(episode.Id, episode.PosterRelativePath, relativeThumbnailPath);
                downloadedCount++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException)
            {
                // Jeden chybějící náhled epizody nemá blokovat zbytek dokončení online stahování.
            }
        }

        return downloadedCount;
    }

    private static bool ShouldReplaceDescription(string description)
    {
        // The scanner stores a file name's language markers as the description until a real one comes.
        return string.IsNullOrWhiteSpace(description) ||
            description.Trim().Equals(FilenameMetadataService.Parse(description).LanguageInfoDescription, StringComparison.OrdinalIgnoreCase);
    }

    private static int CountRelativePaths(string relativePaths)
    {
        // Empty slots are not counted, so "|a.jpg|" counts 1.
        return relativePaths.Split('|', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static string MakeSafeFileName(string value)
    {
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidCharacter, '_');
        }

        // Invalid characters become '_', so "A/B" gives "A_B". Only a blank name falls back to
        // "actor".
        return string.IsNullOrWhiteSpace(value) ? "actor" : value.Trim();
    }
}

public class SeriesMetadataRefreshResult
{
    public int UpdatedEpisodes { get; set; }
    public int DownloadedPosters { get; set; }
    public int DownloadedSeasonPosters { get; set; }
    public int DownloadedEpisodeThumbnails { get; set; }
    public int DownloadedActorPhotos { get; set; }
}
