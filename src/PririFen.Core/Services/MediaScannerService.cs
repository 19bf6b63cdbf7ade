/*
 * Walks the library root for video files and reconciles each one with the stored media items,
 * keyed by relative path. A file already stored is only enriched. Filename data fills blank
 * fields, series fields are re-derived, VR fields are re-applied when the detector allows, and
 * technical metadata is re-read when core fields are missing. A new file gets a MediaItem built
 * from filename parsing and probed technical data, then VR and series fields and a
 * portable-metadata restore, before it is inserted. MediaScanResult counters record each outcome,
 * and progress is reported per file plus a final completion report.
 */
using System.Text.RegularExpressions;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services;

public class MediaScannerService
{
    /// <summary>
    /// Matches a whole folder name made of a season marker and one or two digits, with optional
    /// whitespace between them, so "Season 2" gives 2 and "S03" gives 3. Because of the anchors, a
    /// name with extra text such as "Season 2 extras" does not match.
    /// </summary>
    private static readonly Regex SeasonFolderRegex = new(
        @"^(?:S|Season|Serie|Sezona)\s*(?<season>\d{1,2})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Has two alternatives: "S01E05" fills season/episode and "1x05" fills seasonAlt/episodeAlt.
    /// The pattern is unanchored, so the first match anywhere in the file name is used.
    /// </summary>
    private static readonly Regex EpisodeNumberRegex = new(
        @"S(?<season>\d{1,2})E(?<episode>\d{1,3})|(?<seasonAlt>\d{1,2})x(?<episodeAlt>\d{1,3})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Matching ignores case, so "Movie.MKV" is scanned. Path.GetExtension returns the leading dot,
    /// which is why every entry includes it.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mkv",
        ".avi",
        ".mov",
        ".wmv",
        ".m4v",
        ".mpg",
        ".mpeg"
    };

    private readonly string _libraryRoot;
    private readonly DatabaseService _databaseService;
    private readonly VideoMetadataService _videoMetadataService;
    /// <summary>
    /// Copied into a list at construction and passed to every per-file filename parse during a
    /// scan.
    /// </summary>
    private readonly List<ImportMask> _importMasks;
    private readonly string _mkvToolNixPath;

    /// <summary>
    /// The ffmpeg path goes to the VideoMetadataService created here. A null mask sequence becomes
    /// an empty list.
    /// </summary>
    public MediaScannerService(
        string libraryRoot,
        DatabaseService databaseService,
        string ffmpegPath = "",
        IEnumerable<ImportMask>? importMasks = null,
        string mkvToolNixPath = "")
    {
        _libraryRoot = libraryRoot;
        _databaseService = databaseService;
        _videoMetadataService = new VideoMetadataService(ffmpegPath);
        _importMasks = importMasks?.ToList() ?? new List<ImportMask>();
        _mkvToolNixPath = mkvToolNixPath;
    }

    /// <summary>
    /// Runs synchronously and blocks on the async portable-metadata restore. Cancellation is
    /// checked only before each file, so a file already being processed finishes first.
    /// </summary>
    public MediaScanResult Scan(IProgress<MediaScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = new MediaScanResult();

        // The root is created if absent so the enumeration below does not fail, and the database
        // is initialized before any items are read from it.
        Directory.CreateDirectory(_libraryRoot);
        _databaseService.InitializeDatabase();

        // Keys ignore case, so a file whose path differs from a stored path only in letter case is
        // treated as existing. ToDictionary throws if two stored items share such a path.
        var existingItems = _databaseService.GetAllMediaItems()
            .ToDictionary(item => item.RelativePath, StringComparer.OrdinalIgnoreCase);

        // IgnoreInaccessible skips unreadable folders instead of aborting the whole enumeration.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        // The list is materialized up front so the total count is known for every progress report.
        var filePaths = Directory.EnumerateFiles(_libraryRoot, "*.*", enumerationOptions)
            .Where(filePath => !IsInIgnoredDirectory(filePath))
            .Where(filePath => VideoExtensions.Contains(Path.GetExtension(filePath)))
            .ToList();

        for (var index = 0; index < filePaths.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var filePath = filePaths[index];
            // The index is zero-based and counts finished files, so the first report for 10 files
            // is 0 of 10.
            progress?.Report(new MediaScanProgress(index, filePaths.Count, filePath));

            result.FoundFiles++;

            var relativePath = Path.GetRelativePath(_libraryRoot, filePath);
            var category = GetCategoryFromPath(relativePath);

            if (existingItems.TryGetValue(relativePath, out var existingItem))
            {
                // Filename data is parsed again on every scan, so import masks can fill fields on
                // items stored by earlier scans.
                var existingFilenameMetadata = FilenameMetadataService.Parse(filePath, _importMasks, category);
                var missingFilenameMetadataApplied = ApplyMissingFilenameMetadata(existingItem, existingFilenameMetadata);
                // Series fields are recomputed from the path on every scan. This overwrites the
                // stored title, year, dubbing and subtitles for items under the series folder, and
                // marks every other item as a Movie.
                ApplySeriesMetadata(existingItem, relativePath, existingFilenameMetadata);
                var vrDetection = VrDetectionService.Detect(
                    category,
                    relativePath,
                    filePath,
                    existingItem.VideoWidth,
                    existingItem.VideoHeight);
                // VR values are written only when the detector decides they should replace the
                // stored ones. Setting the flag forces the filename-metadata update below for
                // non-series items as well.
                if (VrDetectionService.ShouldApply(existingItem, vrDetection))
                {
                    VrDetectionService.Apply(existingItem, vrDetection);
                    _databaseService.UpdateMediaItemVrMetadata(
                        relativePath,
                        existingItem.VideoMode,
                        existingItem.Projection,
                        existingItem.StereoLayout);
                    missingFilenameMetadataApplied = true;
                }

                // Series items are written back on every scan because ApplySeriesMetadata always
                // recomputes them, so they are counted as imported even when nothing changed.
                if (existingItem.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase))
                {
                    _databaseService.UpdateMediaItemSeriesMetadata(existingItem);
                    result.ImportedFilenameMetadataItems++;
                }
                else if (missingFilenameMetadataApplied)
                {
                    _databaseService.UpdateMediaItemMissingFilenameMetadata(existingItem);
                    result.ImportedFilenameMetadataItems++;
                }

                // An item is re-probed only when a core technical field is blank or zero. A failed
                // probe writes nothing, so that file is retried on every later scan.
                if (HasMissingTechnicalMetadata(existingItem))
                {
                    UpdateTechnicalMetadata(relativePath, filePath, result);
                }

                // An existing file counts as skipped even when metadata was updated above.
                result.SkippedExistingItems++;
                continue;
            }

            var fileInfo = new FileInfo(filePath);
            var filenameMetadata = FilenameMetadataService.Parse(filePath, _importMasks, category);
            // A null result means the probe failed. The item is still added, with zero and empty
            // technical fields, and HasMissingTechnicalMetadata makes a later scan re-probe it.
            var metadata = _videoMetadataService.ReadMetadata(filePath);

            if (metadata is null)
            {
                result.FailedTechnicalMetadataItems++;
            }

            // Descriptive fields come from the filename parse, and its language-info text becomes
            // the initial Description. Quality is whichever of the filename and probe values ranks
            // higher.
            var mediaItem = new MediaItem
            {
                Title = filenameMetadata.Title,
                RelativePath = relativePath,
                Category = category,
                Genre = "",
                Description = filenameMetadata.LanguageInfoDescription,
                OriginalTitle = filenameMetadata.OriginalTitle,
                Actors = filenameMetadata.Actors,
                Dubbing = filenameMetadata.Dubbing,
                Subtitles = filenameMetadata.Subtitles,
                Year = filenameMetadata.Year,
                VideoWidth = metadata?.Width ?? 0,
                VideoHeight = metadata?.Height ?? 0,
                VideoQuality = ChoosePreferredQuality(filenameMetadata.Quality, metadata?.Quality ?? ""),
                DurationSeconds = metadata?.DurationSeconds ?? 0,
                VideoCodec = metadata?.VideoCodec ?? "",
                AudioCodec = metadata?.AudioCodec ?? "",
                AudioChannels = metadata?.AudioChannels ?? 0,
                AudioLanguages = metadata?.AudioLanguages ?? "",
                SubtitleLanguages = metadata?.SubtitleLanguages ?? "",
                ContainerFormat = metadata?.ContainerFormat ?? "",
                VideoBitRate = metadata?.VideoBitRate ?? 0,
                OverallBitRate = metadata?.OverallBitRate ?? 0,
                FileSize = fileInfo.Length,
                AddedDate = DateTime.Now
            };

            // Rounds the duration to the nearest minute: 89 s gives (89+30)/60 = 1 and 90 s gives
            // 2. Runtime is filled only when it is not already positive.
            if (mediaItem.RuntimeMinutes <= 0 && mediaItem.DurationSeconds > 0)
            {
                mediaItem.RuntimeMinutes = (mediaItem.DurationSeconds + 30) / 60;
            }

            var vrDetectionForNewItem = VrDetectionService.Detect(
                category,
                relativePath,
                filePath,
                mediaItem.VideoWidth,
                mediaItem.VideoHeight);
            // New items always take the detected VR values, unlike existing items, which go
            // through ShouldApply.
            VrDetectionService.Apply(mediaItem, vrDetectionForNewItem);

            // Series fields are set before the item is handed to the portable-metadata restore.
            ApplySeriesMetadata(mediaItem, relativePath, filenameMetadata);
            // The async restore is blocked on here. Its result feeds three counters, and the
            // actor-photo count is added as a number rather than a flag.
            var restoreResult = new EvrivoPortableMetadataRestoreService()
                .RestoreAsync(mediaItem, filePath, _libraryRoot, _databaseService, _mkvToolNixPath, true)
                .GetAwaiter()
                .GetResult();
            if (restoreResult.AnyMetadataRestored)
            {
                result.RestoredPortableMetadataItems++;
            }
            if (restoreResult.PosterRestored)
            {
                result.RestoredEmbeddedPosters++;
            }
            result.RestoredActorPhotos += restoreResult.ActorPhotosRestored;

            _databaseService.AddMediaItem(mediaItem);
            // Registering the new item makes a later file in this scan with the same
            // case-insensitive relative path take the existing-item branch.
            existingItems.Add(relativePath, mediaItem);
            result.AddedItems++;

            // The item counts as filename-imported when parsing gave more than the bare file name.
            // That means a year, a title different from the file name, any quality, actors,
            // dubbing or subtitles, or a series classification.
            if (filenameMetadata.Year is not null
                || !string.Equals(filenameMetadata.Title, Path.GetFileNameWithoutExtension(filePath), StringComparison.Ordinal)
                || !string.IsNullOrWhiteSpace(filenameMetadata.Quality)
                || !string.IsNullOrWhiteSpace(filenameMetadata.Actors)
                || !string.IsNullOrWhiteSpace(filenameMetadata.Dubbing)
                || !string.IsNullOrWhiteSpace(filenameMetadata.Subtitles)
                || mediaItem.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase))
            {
                result.ImportedFilenameMetadataItems++;
            }
        }

        // The final report, with index equal to count and an empty path, signals completion.
        progress?.Report(new MediaScanProgress(filePaths.Count, filePaths.Count, ""));

        return result;
    }

    /// <summary>
    /// Probes the file again and writes the technical fields by relative path. A failed probe only
    /// increments the failure counter and leaves the stored row untouched.
    /// </summary>
    private void UpdateTechnicalMetadata(string relativePath, string filePath, MediaScanResult result)
    {
        var metadata = _videoMetadataService.ReadMetadata(filePath);
        if (metadata is null)
        {
            result.FailedTechnicalMetadataItems++;
            return;
        }

        _databaseService.UpdateMediaItemTechnicalMetadata(relativePath, metadata);
        result.UpdatedTechnicalMetadataItems++;
    }

    /// <summary>
    /// Any of these six fields being blank or non-positive triggers a re-probe.
    /// </summary>
    private static bool HasMissingTechnicalMetadata(MediaItem item)
    {
        return item.VideoWidth <= 0
            || item.VideoHeight <= 0
            || string.IsNullOrWhiteSpace(item.VideoQuality)
            || item.DurationSeconds <= 0
            || string.IsNullOrWhiteSpace(item.VideoCodec)
            || string.IsNullOrWhiteSpace(item.ContainerFormat);
    }

    /// <summary>
    /// Fills blank fields only, with three exceptions. Quality is also replaced when the filename
    /// value ranks strictly higher. Title is replaced whenever an import mask produced a different
    /// non-blank title. Year fills only when null. The return value tells the caller whether to
    /// persist.
    /// </summary>
    private static bool ApplyMissingFilenameMetadata(MediaItem item, FilenameMetadata filenameMetadata)
    {
        var changed = false;

        if (string.IsNullOrWhiteSpace(item.Actors) && !string.IsNullOrWhiteSpace(filenameMetadata.Actors))
        {
            item.Actors = filenameMetadata.Actors;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(item.Dubbing) && !string.IsNullOrWhiteSpace(filenameMetadata.Dubbing))
        {
            item.Dubbing = filenameMetadata.Dubbing;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(item.Subtitles) && !string.IsNullOrWhiteSpace(filenameMetadata.Subtitles))
        {
            item.Subtitles = filenameMetadata.Subtitles;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(item.VideoQuality) && !string.IsNullOrWhiteSpace(filenameMetadata.Quality))
        {
            item.VideoQuality = filenameMetadata.Quality;
            changed = true;
        }
        else if (!string.IsNullOrWhiteSpace(filenameMetadata.Quality)
            && IsMoreSpecificQuality(filenameMetadata.Quality, item.VideoQuality))
        {
            item.VideoQuality = filenameMetadata.Quality;
            changed = true;
        }

        if (filenameMetadata.IsFromImportMask
            && !string.IsNullOrWhiteSpace(filenameMetadata.Title)
            && !item.Title.Equals(filenameMetadata.Title, StringComparison.Ordinal))
        {
            item.Title = filenameMetadata.Title;
            changed = true;
        }

        if (item.Year is null && filenameMetadata.Year is not null)
        {
            item.Year = filenameMetadata.Year;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A blank value on either side returns the other value. On a rank tie, such as "1080p" against
    /// "1080P", the probed technical value is kept.
    /// </summary>
    private static string ChoosePreferredQuality(string filenameQuality, string technicalQuality)
    {
        if (string.IsNullOrWhiteSpace(filenameQuality))
        {
            return technicalQuality;
        }

        if (string.IsNullOrWhiteSpace(technicalQuality))
        {
            return filenameQuality;
        }

        return IsMoreSpecificQuality(filenameQuality, technicalQuality)
            ? filenameQuality
            : technicalQuality;
    }

    private static bool IsMoreSpecificQuality(string candidateQuality, string currentQuality)
    {
        return GetQualityRank(candidateQuality) > GetQualityRank(currentQuality);
    }

    /// <summary>
    /// Maps a label to a comparable number: "4K" gives 4000, "1080p" gives 1080, "UHD" 4000, "HD"
    /// 720, "SD" 480. Blanks and anything else, such as "8bit", give 0. A bare "K" or "P" fails int
    /// parsing, falls through to the switch and gives 0.
    /// </summary>
    private static int GetQualityRank(string quality)
    {
        if (string.IsNullOrWhiteSpace(quality))
        {
            return 0;
        }

        var normalized = quality.Trim().ToUpperInvariant();
        // The input is trimmed and upper-cased first, so " 4k " ranks 4000 and "720p" ranks 720.
        if (normalized.EndsWith("K", StringComparison.Ordinal)
            && int.TryParse(normalized[..^1], out var numericK))
        {
            return numericK * 1000;
        }

        if (normalized.EndsWith("P", StringComparison.Ordinal)
            && int.TryParse(normalized[..^1], out var numericP))
        {
            return numericP;
        }

        return normalized switch
        {
            "UHD" => 4000,
            "HD" => 720,
            "SD" => 480,
            _ => 0
        };
    }

    /// <summary>
    /// The category is the first folder under the root, or the second when the first is "media".
    /// Both "Filmy/a.mkv" and "media/Filmy/a.mkv" give "Filmy". A file directly in the root gives
    /// an empty category.
    /// </summary>
    private static string GetCategoryFromPath(string relativePath)
    {
        var parts = relativePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length >= 2 && parts[0].Equals("media", StringComparison.OrdinalIgnoreCase))
        {
            return parts[1];
        }

        return parts.Length >= 2 ? parts[0] : "";
    }

    /// <summary>
    /// A file is a series episode only when at least two more path parts follow a "Serialy"
    /// category folder, after an optional leading "media". The part after the series folder fills
    /// the season-folder slot, so in "Serialy/Show/e.mkv" that slot holds the file name and simply
    /// fails the season regex. Every other file becomes a Movie and keeps its other fields.
    /// </summary>
    public static void ApplySeriesMetadata(MediaItem item, string relativePath, FilenameMetadata fileMetadata)
    {
        var parts = relativePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        var categoryOffset = parts.Length >= 2 && parts[0].Equals("media", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        if (parts.Length <= categoryOffset + 2 || !parts[categoryOffset].Equals("Serialy", StringComparison.OrdinalIgnoreCase))
        {
            item.MediaType = "Movie";
            return;
        }

        var seriesFolder = parts[categoryOffset + 1];
        var seasonFolder = parts[categoryOffset + 2];
        // The series folder name is parsed without masks or category. Its original title and year
        // win over the file's values, while the file's dubbing and subtitles win over the
        // folder's.
        var seriesMetadata = FilenameMetadataService.Parse(seriesFolder);
        var seriesTitle = string.IsNullOrWhiteSpace(seriesMetadata.Title) ? seriesFolder : seriesMetadata.Title;

        var episodeMatch = EpisodeNumberRegex.Match(Path.GetFileNameWithoutExtension(relativePath));
        // A season taken from a folder such as "Season 2" beats the season in the file name, and
        // the episode always comes from the file name. Both numbers are needed to build the tag,
        // which is padded to two digits: "S02E05", while episode 123 stays "S01E123".
        var seasonNumberFromFolder = TryParseSeasonFolder(seasonFolder);
        var seasonNumber = seasonNumberFromFolder ?? TryParseEpisodePart(episodeMatch, "season");
        var episodeNumber = TryParseEpisodePart(episodeMatch, "episode");
        var seasonEpisodeText = seasonNumber is not null && episodeNumber is not null
            ? $"S{seasonNumber.Value:00}E{episodeNumber.Value:00}"
            : "";

        item.MediaType = "Series";
        item.SeriesTitle = seriesTitle;
        item.SeasonNumber = seasonNumber;
        item.EpisodeNumber = episodeNumber;
        item.EpisodeTitle = ExtractEpisodeTitle(Path.GetFileNameWithoutExtension(relativePath), seriesTitle, seasonEpisodeText);
        // The title becomes "<series> S02E05", or just the series title when either number is
        // missing.
        item.Title = string.IsNullOrWhiteSpace(seasonEpisodeText) ? seriesTitle : $"{seriesTitle} {seasonEpisodeText}";
        item.OriginalTitle = string.IsNullOrWhiteSpace(seriesMetadata.OriginalTitle) ? fileMetadata.OriginalTitle : seriesMetadata.OriginalTitle;
        item.Year = seriesMetadata.Year ?? fileMetadata.Year;
        item.Dubbing = string.IsNullOrWhiteSpace(fileMetadata.Dubbing) ? seriesMetadata.Dubbing : fileMetadata.Dubbing;
        item.Subtitles = string.IsNullOrWhiteSpace(fileMetadata.Subtitles) ? seriesMetadata.Subtitles : fileMetadata.Subtitles;

        if (string.IsNullOrWhiteSpace(item.Description) && !string.IsNullOrWhiteSpace(seriesMetadata.LanguageInfoDescription))
        {
            item.Description = seriesMetadata.LanguageInfoDescription;
        }
    }

    private static int? TryParseSeasonFolder(string value)
    {
        var match = SeasonFolderRegex.Match(value);
        return match.Success && int.TryParse(match.Groups["season"].Value, out var season)
            ? season
            : null;
    }

    /// <summary>
    /// Falls back to the Alt group because only one alternative of the pattern can match. In "Show
    /// 2x07" the "season" group does not participate, so "seasonAlt" supplies 2.
    /// </summary>
    private static int? TryParseEpisodePart(Match match, string groupName)
    {
        if (!match.Success)
        {
            return null;
        }

        var value = match.Groups[groupName].Success
            ? match.Groups[groupName].Value
            : match.Groups[$"{groupName}Alt"].Value;

        return int.TryParse(value, out var episode) ? episode : null;
    }

    /// <summary>
    /// Removes the series title, the tag, parenthesized text and a fixed list of release and
    /// language tokens. It then turns dots, underscores and hyphens into spaces and collapses
    /// whitespace. "Show.S01E02.The.Pilot.CZ" with series "Show" gives "The Pilot". A "1x02" marker
    /// is not removed because the tag is always rebuilt in SxxEyy form.
    /// </summary>
    private static string ExtractEpisodeTitle(string fileName, string seriesTitle, string seasonEpisodeText)
    {
        var cleaned = fileName.Replace(seriesTitle, "", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(seasonEpisodeText))
        {
            cleaned = cleaned.Replace(seasonEpisodeText, "", StringComparison.OrdinalIgnoreCase);
        }

        cleaned = Regex.Replace(cleaned, @"\([^\)]*\)", " ");
        cleaned = Regex.Replace(cleaned, @"\b(dvb|xvid|dcz|cz|sk|dab|tit)\b", " ", RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"[\._-]+", " ");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();

        return cleaned.Equals(seriesTitle, StringComparison.OrdinalIgnoreCase)
            ? ""
            : cleaned;
    }

    /// <summary>
    /// Checks every ancestor folder, so a video anywhere beneath posters, thumbnails, people,
    /// dlna-cache or the remux quarantine folder is skipped. Folders above the library root are
    /// checked too, so a root inside such a folder excludes everything.
    /// </summary>
    private static bool IsInIgnoredDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        while (!string.IsNullOrEmpty(directory))
        {
            var directoryName = Path.GetFileName(directory);
            if (directoryName.Equals("posters", StringComparison.OrdinalIgnoreCase)
                || directoryName.Equals("thumbnails", StringComparison.OrdinalIgnoreCase)
                || directoryName.Equals("people", StringComparison.OrdinalIgnoreCase)
                || directoryName.Equals("dlna-cache", StringComparison.OrdinalIgnoreCase)
                || directoryName.Equals(RemuxOriginalFileService.QuarantineDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            directory = Path.GetDirectoryName(directory);
        }

        return false;
    }
}

/// <summary>
/// Holds the counters from one Scan call. Each found file counts as exactly one of added or
/// skipped-existing, while the remaining counters can overlap with those two.
/// </summary>
public class MediaScanResult
{
    public int FoundFiles { get; set; }
    public int AddedItems { get; set; }
    public int SkippedExistingItems { get; set; }
    public int ImportedFilenameMetadataItems { get; set; }
    public int UpdatedTechnicalMetadataItems { get; set; }
    /// <summary>
    /// Incremented both for new items whose probe failed and for existing items whose re-probe
    /// failed.
    /// </summary>
    public int FailedTechnicalMetadataItems { get; set; }
    public int RestoredPortableMetadataItems { get; set; }
    public int RestoredEmbeddedPosters { get; set; }
    /// <summary>
    /// A summed number of photos, not a count of items.
    /// </summary>
    public int RestoredActorPhotos { get; set; }
}
