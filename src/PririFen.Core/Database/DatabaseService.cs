/*
 * Persists a media library and fetched online metadata in one SQLite database. InitializeDatabase
 * must run first. It creates or upgrades MediaItems, drops rows whose RelativePath differs only by
 * letter case, adds a case-insensitive unique index on that path and creates the OnlineMetadata
 * tables. Every other public method opens its own connection, runs parameterized SQL and disposes
 * it, so calls share no connection state. Rows are found by Id or by RelativePath compared without
 * case, and multi-row writes commit in one transaction. SaveOnlineMetadata upserts provider
 * snapshots and rebuilds their normalized child rows from each snapshot's raw JSON.
 */
using PririFen.Models;
using PririFen.Models.PortableMetadata;
using PririFen.Services;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PririFen.Database;

/// <summary>
/// Holds only the database path. Each operation builds a fresh SqliteConnection from it, so one
/// instance can serve any number of calls without being opened or closed explicitly.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Path of the SQLite file. InitializeDatabase also creates the directory that contains it.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>
    /// Only records the path. Nothing touches disk until a method opens a connection, so a bad path
    /// fails at the first call rather than here.
    /// </summary>
    public DatabaseService(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Rebuilt on every access from the path alone. No other options are set, so every method
    /// connects with the provider's default settings.
    /// </summary>
    private string ConnectionString =>
        $"Data Source={_databasePath}";

    /// <summary>
    /// Creates or upgrades the schema and must finish before other methods are used. The steps run
    /// in a fixed order: table creation, missing-column additions, duplicate-path cleanup, the
    /// unique index, then the online metadata tables. Each statement either uses IF NOT EXISTS or
    /// checks first, and once the index exists the cleanup finds nothing. A repeat run therefore
    /// changes nothing.
    /// </summary>
    public void InitializeDatabase()
    {
        // SQLite cannot create the database file unless its directory exists. CreateDirectory does
        // nothing when the directory is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);

        using var connection = new SqliteConnection(ConnectionString);
        // Opening a connection to a file that does not exist creates an empty database, which the
        // statements below then fill.
        connection.Open();

        using var command = connection.CreateCommand();
        // Full current schema for a new database. When MediaItems already exists this statement is
        // skipped entirely, so a column added here also needs an EnsureColumnExists call below, or
        // existing databases will lack it. Only SeasonNumber, EpisodeNumber and Year are nullable.
        // Every other column uses an empty string or zero as its default, and dates are stored as
        // round-trip text with '' for none.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS MediaItems (
    Id TEXT PRIMARY KEY,
    Title TEXT NOT NULL,
    RelativePath TEXT NOT NULL,
    Category TEXT NOT NULL,
    Genre TEXT NOT NULL,
    MediaType TEXT NOT NULL DEFAULT 'Movie',
    SeriesTitle TEXT NOT NULL DEFAULT '',
    SeasonNumber INTEGER NULL,
    EpisodeNumber INTEGER NULL,
    EpisodeTitle TEXT NOT NULL DEFAULT '',
    SeriesDescription TEXT NOT NULL DEFAULT '',
    SeasonTitle TEXT NOT NULL DEFAULT '',
    SeasonDescription TEXT NOT NULL DEFAULT '',
    SeasonPosterRelativePath TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT '',
    Notes TEXT NOT NULL DEFAULT '',
    Country TEXT NOT NULL DEFAULT '',
    Director TEXT NOT NULL DEFAULT '',
    Actors TEXT NOT NULL DEFAULT '',
    ActorPhotoRelativePaths TEXT NOT NULL DEFAULT '',
    Studio TEXT NOT NULL DEFAULT '',
    Dubbing TEXT NOT NULL DEFAULT '',
    Subtitles TEXT NOT NULL DEFAULT '',
    TmdbId INTEGER NOT NULL DEFAULT 0,
    TvmazeId INTEGER NOT NULL DEFAULT 0,
    ImdbId TEXT NOT NULL DEFAULT '',
    OriginalTitle TEXT NOT NULL DEFAULT '',
    OriginalLanguage TEXT NOT NULL DEFAULT '',
    RuntimeMinutes INTEGER NOT NULL DEFAULT 0,
    Tagline TEXT NOT NULL DEFAULT '',
    TmdbRating REAL NOT NULL DEFAULT 0,
    TmdbVoteCount INTEGER NOT NULL DEFAULT 0,
    PosterRelativePath TEXT NOT NULL DEFAULT '',
    BackdropRelativePath TEXT NOT NULL DEFAULT '',
    LogoRelativePath TEXT NOT NULL DEFAULT '',
    ThumbnailRelativePath TEXT NOT NULL DEFAULT '',
    Year INTEGER NULL,
    Rating INTEGER NOT NULL DEFAULT 0,
    IsFavorite INTEGER NOT NULL DEFAULT 0,
    IsWatched INTEGER NOT NULL DEFAULT 0,
    WatchedDate TEXT NOT NULL DEFAULT '',
    LastPlaybackPositionSeconds INTEGER NOT NULL DEFAULT 0,
    LastPlayedDate TEXT NOT NULL DEFAULT '',
    VideoWidth INTEGER NOT NULL DEFAULT 0,
    VideoHeight INTEGER NOT NULL DEFAULT 0,
    VideoQuality TEXT NOT NULL DEFAULT '',
    DurationSeconds INTEGER NOT NULL DEFAULT 0,
    VideoCodec TEXT NOT NULL DEFAULT '',
    AudioCodec TEXT NOT NULL DEFAULT '',
    AudioChannels INTEGER NOT NULL DEFAULT 0,
    AudioLanguages TEXT NOT NULL DEFAULT '',
    SubtitleLanguages TEXT NOT NULL DEFAULT '',
    ContainerFormat TEXT NOT NULL DEFAULT '',
    VideoMode TEXT NOT NULL DEFAULT '2D',
    Projection TEXT NOT NULL DEFAULT 'Flat',
    StereoLayout TEXT NOT NULL DEFAULT 'None',
    VideoBitRate INTEGER NOT NULL DEFAULT 0,
    OverallBitRate INTEGER NOT NULL DEFAULT 0,
    FileSize INTEGER NOT NULL,
    AddedDate TEXT NOT NULL,
    HasPortableMetadata INTEGER NOT NULL DEFAULT 0,
    PortableMetadataSyncStatus TEXT NOT NULL DEFAULT 'NotChecked',
    PortableMetadataLastCheckedDate TEXT NOT NULL DEFAULT '',
    PortableMetadataLastReadDate TEXT NOT NULL DEFAULT '',
    PortableMetadataLastWriteDate TEXT NOT NULL DEFAULT '',
    PortableMetadataSchemaVersion INTEGER NOT NULL DEFAULT 0,
    PortableMetadataRevision INTEGER NOT NULL DEFAULT 0,
    PortableMetadataFileFingerprint TEXT NOT NULL DEFAULT '',
    PortableMetadataSyncedFingerprint TEXT NOT NULL DEFAULT '',
    PortableMetadataLastError TEXT NOT NULL DEFAULT '',
    SmiMetadataJson TEXT NOT NULL DEFAULT '',
    FileHashSha256 TEXT NOT NULL DEFAULT '',
    FileHashLastCheckedDate TEXT NOT NULL DEFAULT ''
);";
        command.ExecuteNonQuery();
        // Upgrades an existing table one column at a time, and existing rows receive the DEFAULT.
        // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given, which is
        // why every NOT NULL definition here carries a DEFAULT. Id, Title, RelativePath, Category,
        // Genre, FileSize and AddedDate are not in this list and must already exist in any
        // existing table.
        EnsureColumnExists(connection, "PosterRelativePath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "BackdropRelativePath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "LogoRelativePath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "ThumbnailRelativePath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Year", "INTEGER NULL");
        EnsureColumnExists(connection, "Rating", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "MediaType", "TEXT NOT NULL DEFAULT 'Movie'");
        EnsureColumnExists(connection, "SeriesTitle", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SeasonNumber", "INTEGER NULL");
        EnsureColumnExists(connection, "EpisodeNumber", "INTEGER NULL");
        EnsureColumnExists(connection, "EpisodeTitle", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SeriesDescription", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SeasonTitle", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SeasonDescription", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SeasonPosterRelativePath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Description", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Notes", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Country", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Director", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Actors", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "ActorPhotoRelativePaths", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Studio", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Dubbing", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "Subtitles", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "TmdbId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "TvmazeId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "ImdbId", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "OriginalTitle", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "OriginalLanguage", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "RuntimeMinutes", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "Tagline", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "TmdbRating", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "TmdbVoteCount", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "VideoWidth", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "VideoHeight", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "VideoQuality", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "DurationSeconds", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "VideoCodec", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "AudioCodec", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "AudioChannels", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "AudioLanguages", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SubtitleLanguages", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "ContainerFormat", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "VideoMode", "TEXT NOT NULL DEFAULT '2D'");
        EnsureColumnExists(connection, "Projection", "TEXT NOT NULL DEFAULT 'Flat'");
        EnsureColumnExists(connection, "StereoLayout", "TEXT NOT NULL DEFAULT 'None'");
        EnsureColumnExists(connection, "VideoBitRate", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "OverallBitRate", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "IsFavorite", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "IsWatched", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "WatchedDate", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "LastPlaybackPositionSeconds", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "LastPlayedDate", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "HasPortableMetadata", "INTEGER NOT NULL DEFAULT 0");
        // Rows that existed before this column start as 'NotChecked'. New rows from AddMediaItem
        // get the same value, since that method never sets the sync columns.
        EnsureColumnExists(connection, "PortableMetadataSyncStatus", "TEXT NOT NULL DEFAULT 'NotChecked'");
        EnsureColumnExists(connection, "PortableMetadataLastCheckedDate", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "PortableMetadataLastReadDate", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "PortableMetadataLastWriteDate", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "PortableMetadataSchemaVersion", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "PortableMetadataRevision", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "PortableMetadataFileFingerprint", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "PortableMetadataSyncedFingerprint", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "PortableMetadataLastError", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "SmiMetadataJson", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "FileHashSha256", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(connection, "FileHashLastCheckedDate", "TEXT NOT NULL DEFAULT ''");

        // Removes rows whose RelativePath matches another row's when case is ignored, keeping the
        // one with the lowest rowid. For example, rowid 3 'Movies/A.mkv' and rowid 7
        // 'movies/a.mkv' form one group whose MIN is 3, so row 7 is deleted. This must run before
        // the unique index is created, because CREATE UNIQUE INDEX fails on a table that already
        // holds duplicates. NOCASE folds only ASCII letters, so paths that differ in non-ASCII
        // case are not merged.
        command.CommandText = @"
DELETE FROM MediaItems
WHERE rowid NOT IN (
    SELECT MIN(rowid)
    FROM MediaItems
    GROUP BY RelativePath COLLATE NOCASE
);";
        command.ExecuteNonQuery();

        // Makes RelativePath unique when case is ignored. Because of this index, AddMediaItem's
        // INSERT OR IGNORE silently skips a second row with the same path. The path-matched
        // updates compare with the same NOCASE collation.
        command.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS IX_MediaItems_RelativePath
ON MediaItems (RelativePath COLLATE NOCASE);";
        command.ExecuteNonQuery();

        // Reuses the open connection outside any transaction, like the steps above, so a failure
        // partway leaves the earlier steps applied.
        CreateOnlineMetadataTables(connection);
    }

    /// <summary>
    /// Creates the raw-snapshot table and the normalized tables derived from it. Child tables refer
    /// to OnlineMetadataSnapshots only through a SnapshotId column with no foreign key, so cleanup
    /// depends on SaveOnlineMetadata and DeleteMediaItem. Every statement uses IF NOT EXISTS, so
    /// existing tables keep their columns and nothing here upgrades them.
    /// </summary>
    private static void CreateOnlineMetadataTables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // The UNIQUE key on OnlineMetadataSnapshots is the conflict target in
        // UpsertOnlineMetadataSnapshot and must list the same five columns. Tables with a
        // composite primary key get their duplicate handling from INSERT OR IGNORE or REPLACE in
        // InsertNormalizedOnlineMetadata. Credits, AlternativeTitles and Facts use AUTOINCREMENT
        // ids instead and accept repeats. The two indexes serve lookups by media item, and by
        // provider entity without language or region.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS OnlineMetadataSnapshots (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Provider TEXT NOT NULL,
    EntityType TEXT NOT NULL,
    ProviderEntityId TEXT NOT NULL,
    ParentProviderEntityId TEXT NOT NULL DEFAULT '',
    Language TEXT NOT NULL DEFAULT '',
    Region TEXT NOT NULL DEFAULT '',
    RetrievedUtc TEXT NOT NULL,
    SchemaVersion INTEGER NOT NULL DEFAULT 1,
    RawJson TEXT NOT NULL,
    UNIQUE (Provider, EntityType, ProviderEntityId, Language, Region)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataMediaLinks (
    SnapshotId INTEGER NOT NULL,
    MediaItemId TEXT NOT NULL,
    PRIMARY KEY (SnapshotId, MediaItemId)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataCredits (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SnapshotId INTEGER NOT NULL,
    PersonId TEXT NOT NULL DEFAULT '',
    CreditId TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL DEFAULT '',
    CreditType TEXT NOT NULL DEFAULT '',
    CharacterName TEXT NOT NULL DEFAULT '',
    Department TEXT NOT NULL DEFAULT '',
    Job TEXT NOT NULL DEFAULT '',
    DisplayOrder INTEGER NOT NULL DEFAULT 0,
    ProfilePath TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS OnlineMetadataExternalIds (
    SnapshotId INTEGER NOT NULL,
    Source TEXT NOT NULL,
    Value TEXT NOT NULL,
    PRIMARY KEY (SnapshotId, Source)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataKeywords (
    SnapshotId INTEGER NOT NULL,
    ProviderId TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL,
    PRIMARY KEY (SnapshotId, ProviderId, Name)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataCompanies (
    SnapshotId INTEGER NOT NULL,
    ProviderId TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL,
    CompanyType TEXT NOT NULL DEFAULT '',
    OriginCountry TEXT NOT NULL DEFAULT '',
    LogoPath TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (SnapshotId, ProviderId, Name, CompanyType)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataAlternativeTitles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SnapshotId INTEGER NOT NULL,
    Country TEXT NOT NULL DEFAULT '',
    Title TEXT NOT NULL,
    TitleType TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS OnlineMetadataTranslations (
    SnapshotId INTEGER NOT NULL,
    Language TEXT NOT NULL DEFAULT '',
    Country TEXT NOT NULL DEFAULT '',
    EnglishName TEXT NOT NULL DEFAULT '',
    LocalName TEXT NOT NULL DEFAULT '',
    DataJson TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (SnapshotId, Language, Country)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataVideos (
    SnapshotId INTEGER NOT NULL,
    ProviderId TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL DEFAULT '',
    VideoKey TEXT NOT NULL DEFAULT '',
    Site TEXT NOT NULL DEFAULT '',
    VideoType TEXT NOT NULL DEFAULT '',
    Language TEXT NOT NULL DEFAULT '',
    Country TEXT NOT NULL DEFAULT '',
    Size INTEGER NOT NULL DEFAULT 0,
    IsOfficial INTEGER NOT NULL DEFAULT 0,
    PublishedAt TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (SnapshotId, ProviderId, VideoKey)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataArtwork (
    SnapshotId INTEGER NOT NULL,
    ArtworkType TEXT NOT NULL,
    FilePath TEXT NOT NULL,
    Language TEXT NOT NULL DEFAULT '',
    Width INTEGER NOT NULL DEFAULT 0,
    Height INTEGER NOT NULL DEFAULT 0,
    AspectRatio REAL NOT NULL DEFAULT 0,
    VoteAverage REAL NOT NULL DEFAULT 0,
    VoteCount INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (SnapshotId, ArtworkType, FilePath)
);

CREATE TABLE IF NOT EXISTS OnlineMetadataFacts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SnapshotId INTEGER NOT NULL,
    Namespace TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL,
    Value TEXT NOT NULL DEFAULT '',
    ProviderId TEXT NOT NULL DEFAULT '',
    DisplayOrder INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS IX_OnlineMetadataMediaLinks_MediaItemId
ON OnlineMetadataMediaLinks (MediaItemId);
CREATE INDEX IF NOT EXISTS IX_OnlineMetadataSnapshots_Entity
ON OnlineMetadataSnapshots (Provider, EntityType, ProviderEntityId);";
        // Microsoft.Data.Sqlite runs each semicolon-separated statement of the script in turn
        // within this single call.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts a new row from every column the item carries except the portable-metadata sync and
    /// file-hash columns, which take their schema defaults. Because of INSERT OR IGNORE, a
    /// duplicate Id or a RelativePath already present under any letter case is skipped with no
    /// error and no change to the existing row. Callers cannot tell from this method whether a row
    /// was written; MediaItemIdExists can check beforehand.
    /// </summary>
    public void AddMediaItem(MediaItem item)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // The column list and the VALUES placeholder list must stay the same length and order, and
        // every placeholder needs a matching AddWithValue below.
        command.CommandText = @"
INSERT OR IGNORE INTO MediaItems
(Id, Title, RelativePath, Category, Genre, MediaType, SeriesTitle, SeasonNumber, EpisodeNumber, EpisodeTitle, SeriesDescription, SeasonTitle, SeasonDescription, SeasonPosterRelativePath, Description, Notes, Country, Director, Actors, ActorPhotoRelativePaths, Studio, Dubbing, Subtitles, TmdbId, TvmazeId, ImdbId, OriginalTitle, OriginalLanguage, RuntimeMinutes, Tagline, TmdbRating, TmdbVoteCount, PosterRelativePath, BackdropRelativePath, LogoRelativePath, ThumbnailRelativePath, Year, Rating, IsFavorite, IsWatched, WatchedDate, LastPlaybackPositionSeconds, LastPlayedDate, VideoWidth, VideoHeight, VideoQuality, DurationSeconds, VideoCodec, AudioCodec, AudioChannels, AudioLanguages, SubtitleLanguages, ContainerFormat, VideoMode, Projection, StereoLayout, VideoBitRate, OverallBitRate, FileSize, AddedDate, SmiMetadataJson)
VALUES
($id, $title, $relativePath, $category, $genre, $mediaType, $seriesTitle, $seasonNumber, $episodeNumber, $episodeTitle, $seriesDescription, $seasonTitle, $seasonDescription, $seasonPosterRelativePath, $description, $notes, $country, $director, $actors, $actorPhotoRelativePaths, $studio, $dubbing, $subtitles, $tmdbId, $tvmazeId, $imdbId, $originalTitle, $originalLanguage, $runtimeMinutes, $tagline, $tmdbRating, $tmdbVoteCount, $posterRelativePath, $backdropRelativePath, $logoRelativePath, $thumbnailRelativePath, $year, $rating, $isFavorite, $isWatched, $watchedDate, $lastPlaybackPositionSeconds, $lastPlayedDate, $videoWidth, $videoHeight, $videoQuality, $durationSeconds, $videoCodec, $audioCodec, $audioChannels, $audioLanguages, $subtitleLanguages, $containerFormat, $videoMode, $projection, $stereoLayout, $videoBitRate, $overallBitRate, $fileSize, $addedDate, $smiMetadataJson);";

        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$relativePath", item.RelativePath);
        command.Parameters.AddWithValue("$category", item.Category);
        command.Parameters.AddWithValue("$genre", item.Genre);
        command.Parameters.AddWithValue("$mediaType", item.MediaType);
        command.Parameters.AddWithValue("$seriesTitle", item.SeriesTitle);
        // Empty nullable numbers are bound as DBNull, so the column stores SQL NULL rather than 0.
        // The conditional has type object, which lets either branch be passed.
        command.Parameters.AddWithValue("$seasonNumber", item.SeasonNumber.HasValue ? item.SeasonNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeNumber", item.EpisodeNumber.HasValue ? item.EpisodeNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeTitle", item.EpisodeTitle);
        command.Parameters.AddWithValue("$seriesDescription", item.SeriesDescription);
        command.Parameters.AddWithValue("$seasonTitle", item.SeasonTitle);
        command.Parameters.AddWithValue("$seasonDescription", item.SeasonDescription);
        command.Parameters.AddWithValue("$seasonPosterRelativePath", item.SeasonPosterRelativePath);
        command.Parameters.AddWithValue("$description", item.Description);
        command.Parameters.AddWithValue("$notes", item.Notes);
        command.Parameters.AddWithValue("$country", item.Country);
        command.Parameters.AddWithValue("$director", item.Director);
        command.Parameters.AddWithValue("$actors", item.Actors);
        command.Parameters.AddWithValue("$actorPhotoRelativePaths", item.ActorPhotoRelativePaths);
        command.Parameters.AddWithValue("$studio", item.Studio);
        command.Parameters.AddWithValue("$dubbing", item.Dubbing);
        command.Parameters.AddWithValue("$subtitles", item.Subtitles);
        command.Parameters.AddWithValue("$tmdbId", item.TmdbId);
        command.Parameters.AddWithValue("$tvmazeId", item.TvmazeId);
        command.Parameters.AddWithValue("$imdbId", item.ImdbId);
        command.Parameters.AddWithValue("$originalTitle", item.OriginalTitle);
        command.Parameters.AddWithValue("$originalLanguage", item.OriginalLanguage);
        command.Parameters.AddWithValue("$runtimeMinutes", item.RuntimeMinutes);
        command.Parameters.AddWithValue("$tagline", item.Tagline);
        command.Parameters.AddWithValue("$tmdbRating", item.TmdbRating);
        command.Parameters.AddWithValue("$tmdbVoteCount", item.TmdbVoteCount);
        command.Parameters.AddWithValue("$posterRelativePath", item.PosterRelativePath);
        command.Parameters.AddWithValue("$backdropRelativePath", item.BackdropRelativePath);
        command.Parameters.AddWithValue("$logoRelativePath", item.LogoRelativePath);
        command.Parameters.AddWithValue("$thumbnailRelativePath", item.ThumbnailRelativePath);
        command.Parameters.AddWithValue("$year", item.Year.HasValue ? item.Year : DBNull.Value);
        command.Parameters.AddWithValue("$rating", item.Rating);
        // Booleans are stored as 1 or 0; GetAllMediaItems treats any nonzero value as true.
        command.Parameters.AddWithValue("$isFavorite", item.IsFavorite ? 1 : 0);
        command.Parameters.AddWithValue("$isWatched", item.IsWatched ? 1 : 0);
        // Dates are written in the 'O' round-trip format, or as an empty string when absent, which
        // is the text form the read path expects.
        command.Parameters.AddWithValue("$watchedDate", item.WatchedDate?.ToString("O") ?? "");
        command.Parameters.AddWithValue("$lastPlaybackPositionSeconds", item.LastPlaybackPositionSeconds);
        command.Parameters.AddWithValue("$lastPlayedDate", item.LastPlayedDate?.ToString("O") ?? "");
        command.Parameters.AddWithValue("$videoWidth", item.VideoWidth);
        command.Parameters.AddWithValue("$videoHeight", item.VideoHeight);
        command.Parameters.AddWithValue("$videoQuality", item.VideoQuality);
        command.Parameters.AddWithValue("$durationSeconds", item.DurationSeconds);
        command.Parameters.AddWithValue("$videoCodec", item.VideoCodec);
        command.Parameters.AddWithValue("$audioCodec", item.AudioCodec);
        command.Parameters.AddWithValue("$audioChannels", item.AudioChannels);
        command.Parameters.AddWithValue("$audioLanguages", item.AudioLanguages);
        command.Parameters.AddWithValue("$subtitleLanguages", item.SubtitleLanguages);
        command.Parameters.AddWithValue("$containerFormat", item.ContainerFormat);
        command.Parameters.AddWithValue("$videoMode", item.VideoMode);
        command.Parameters.AddWithValue("$projection", item.Projection);
        command.Parameters.AddWithValue("$stereoLayout", item.StereoLayout);
        command.Parameters.AddWithValue("$videoBitRate", item.VideoBitRate);
        command.Parameters.AddWithValue("$overallBitRate", item.OverallBitRate);
        command.Parameters.AddWithValue("$fileSize", item.FileSize);
        // AddedDate is required. GetAllMediaItems parses it with DateTime.Parse, so it must always
        // be written in a parseable form like this one.
        command.Parameters.AddWithValue("$addedDate", item.AddedDate.ToString("O"));
        command.Parameters.AddWithValue("$smiMetadataJson", item.SmiMetadataJson);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns false for a null or blank id without touching the database. Otherwise it counts
    /// exact matches on Id, which are case-sensitive because Id uses SQLite's default BINARY
    /// collation.
    /// </summary>
    public bool MediaItemIdExists(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM MediaItems WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Binds the twelve technical parameters used by UpdateMediaItemTechnicalMetadata's statement,
    /// and each name must match a placeholder there. DurationSeconds is also read by that
    /// statement's RuntimeMinutes expression.
    /// </summary>
    private static void AddTechnicalMetadataParameters(SqliteCommand command, VideoTechnicalMetadata metadata)
    {
        command.Parameters.AddWithValue("$videoWidth", metadata.Width);
        command.Parameters.AddWithValue("$videoHeight", metadata.Height);
        command.Parameters.AddWithValue("$videoQuality", metadata.Quality);
        command.Parameters.AddWithValue("$durationSeconds", metadata.DurationSeconds);
        command.Parameters.AddWithValue("$videoCodec", metadata.VideoCodec);
        command.Parameters.AddWithValue("$audioCodec", metadata.AudioCodec);
        command.Parameters.AddWithValue("$audioChannels", metadata.AudioChannels);
        command.Parameters.AddWithValue("$audioLanguages", metadata.AudioLanguages);
        command.Parameters.AddWithValue("$subtitleLanguages", metadata.SubtitleLanguages);
        command.Parameters.AddWithValue("$containerFormat", metadata.ContainerFormat);
        command.Parameters.AddWithValue("$videoBitRate", metadata.VideoBitRate);
        command.Parameters.AddWithValue("$overallBitRate", metadata.OverallBitRate);
    }

    /// <summary>
    /// Overwrites the user-editable fields of the row with this Id with exactly the values given,
    /// including empty strings. Callers must therefore pass the current values of any fields they
    /// do not mean to change. Series, episode, poster and other artwork paths (actor photos aside),
    /// technical, watch-state and TvmazeId columns are left alone. An unknown Id updates nothing
    /// and raises no error.
    /// </summary>
    public void UpdateMediaItemMetadata(
        string id,
        string title,
        string genre,
        string description,
        string notes,
        string country,
        string director,
        string actors,
        string actorPhotoRelativePaths,
        string studio,
        string dubbing,
        string subtitles,
        int tmdbId,
        string imdbId,
        string originalTitle,
        string originalLanguage,
        int runtimeMinutes,
        string tagline,
        double tmdbRating,
        int tmdbVoteCount,
        int? year,
        int rating,
        bool isFavorite,
        string videoMode,
        string projection,
        string stereoLayout)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // Matched by Id only; the row's RelativePath plays no part here.
        command.CommandText = @"
UPDATE MediaItems
SET Title = $title,
    Genre = $genre,
    Description = $description,
    Notes = $notes,
    Country = $country,
    Director = $director,
    Actors = $actors,
    ActorPhotoRelativePaths = $actorPhotoRelativePaths,
    Studio = $studio,
    Dubbing = $dubbing,
    Subtitles = $subtitles,
    TmdbId = $tmdbId,
    ImdbId = $imdbId,
    OriginalTitle = $originalTitle,
    OriginalLanguage = $originalLanguage,
    RuntimeMinutes = $runtimeMinutes,
    Tagline = $tagline,
    TmdbRating = $tmdbRating,
    TmdbVoteCount = $tmdbVoteCount,
    Year = $year,
    Rating = $rating,
    IsFavorite = $isFavorite,
    VideoMode = $videoMode,
    Projection = $projection,
    StereoLayout = $stereoLayout
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$genre", genre);
        command.Parameters.AddWithValue("$description", description);
        command.Parameters.AddWithValue("$notes", notes);
        command.Parameters.AddWithValue("$country", country);
        command.Parameters.AddWithValue("$director", director);
        command.Parameters.AddWithValue("$actors", actors);
        command.Parameters.AddWithValue("$actorPhotoRelativePaths", actorPhotoRelativePaths);
        command.Parameters.AddWithValue("$studio", studio);
        command.Parameters.AddWithValue("$dubbing", dubbing);
        command.Parameters.AddWithValue("$subtitles", subtitles);
        command.Parameters.AddWithValue("$tmdbId", tmdbId);
        command.Parameters.AddWithValue("$imdbId", imdbId);
        command.Parameters.AddWithValue("$originalTitle", originalTitle);
        command.Parameters.AddWithValue("$originalLanguage", originalLanguage);
        command.Parameters.AddWithValue("$runtimeMinutes", runtimeMinutes);
        command.Parameters.AddWithValue("$tagline", tagline);
        command.Parameters.AddWithValue("$tmdbRating", tmdbRating);
        command.Parameters.AddWithValue("$tmdbVoteCount", tmdbVoteCount);
        // A null year clears the stored Year to NULL.
        command.Parameters.AddWithValue("$year", year.HasValue ? year : DBNull.Value);
        command.Parameters.AddWithValue("$rating", rating);
        command.Parameters.AddWithValue("$isFavorite", isFavorite ? 1 : 0);
        command.Parameters.AddWithValue("$videoMode", videoMode);
        command.Parameters.AddWithValue("$projection", projection);
        command.Parameters.AddWithValue("$stereoLayout", stereoLayout);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies the fields carried by portable metadata from the item onto the row with the same Id,
    /// overwriting them unconditionally. Notes, Rating, favorite and watch state, artwork and
    /// actor-photo paths, SeriesDescription, SeasonDescription and TmdbVoteCount are not in the SET
    /// list and stay as stored. A null item throws; an Id with no row changes nothing.
    /// </summary>
    public void UpdateMediaItemPortableMetadata(MediaItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET Title = $title,
    Genre = $genre,
    MediaType = $mediaType,
    SeriesTitle = $seriesTitle,
    SeasonNumber = $seasonNumber,
    EpisodeNumber = $episodeNumber,
    EpisodeTitle = $episodeTitle,
    SeasonTitle = $seasonTitle,
    Description = $description,
    Country = $country,
    Director = $director,
    Actors = $actors,
    Studio = $studio,
    Dubbing = $dubbing,
    Subtitles = $subtitles,
    TmdbId = $tmdbId,
    TvmazeId = $tvmazeId,
    ImdbId = $imdbId,
    OriginalTitle = $originalTitle,
    OriginalLanguage = $originalLanguage,
    RuntimeMinutes = $runtimeMinutes,
    Tagline = $tagline,
    TmdbRating = $tmdbRating,
    Year = $year,
    VideoMode = $videoMode,
    Projection = $projection,
    StereoLayout = $stereoLayout,
    SmiMetadataJson = $smiMetadataJson
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$genre", item.Genre);
        command.Parameters.AddWithValue("$mediaType", item.MediaType);
        command.Parameters.AddWithValue("$seriesTitle", item.SeriesTitle);
        command.Parameters.AddWithValue("$seasonNumber", item.SeasonNumber.HasValue ? item.SeasonNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeNumber", item.EpisodeNumber.HasValue ? item.EpisodeNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeTitle", item.EpisodeTitle);
        command.Parameters.AddWithValue("$seasonTitle", item.SeasonTitle);
        command.Parameters.AddWithValue("$description", item.Description);
        command.Parameters.AddWithValue("$country", item.Country);
        command.Parameters.AddWithValue("$director", item.Director);
        command.Parameters.AddWithValue("$actors", item.Actors);
        command.Parameters.AddWithValue("$studio", item.Studio);
        command.Parameters.AddWithValue("$dubbing", item.Dubbing);
        command.Parameters.AddWithValue("$subtitles", item.Subtitles);
        command.Parameters.AddWithValue("$tmdbId", item.TmdbId);
        command.Parameters.AddWithValue("$tvmazeId", item.TvmazeId);
        command.Parameters.AddWithValue("$imdbId", item.ImdbId);
        command.Parameters.AddWithValue("$originalTitle", item.OriginalTitle);
        command.Parameters.AddWithValue("$originalLanguage", item.OriginalLanguage);
        command.Parameters.AddWithValue("$runtimeMinutes", item.RuntimeMinutes);
        command.Parameters.AddWithValue("$tagline", item.Tagline);
        command.Parameters.AddWithValue("$tmdbRating", item.TmdbRating);
        command.Parameters.AddWithValue("$year", item.Year.HasValue ? item.Year : DBNull.Value);
        command.Parameters.AddWithValue("$videoMode", item.VideoMode);
        command.Parameters.AddWithValue("$projection", item.Projection);
        command.Parameters.AddWithValue("$stereoLayout", item.StereoLayout);
        command.Parameters.AddWithValue("$smiMetadataJson", item.SmiMetadataJson);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records the result of a portable-metadata check for one row, after validating both arguments
    /// before any connection opens. CheckedUtc is always written, while missing read or write times
    /// become empty strings. The status is stored as its ToString() text, which GetAllMediaItems
    /// returns unchanged as PortableMetadataSyncStatus.
    /// </summary>
    public void UpdateMediaItemPortableMetadataSyncState(string id, EvrivoMetadataSyncState state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(state);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE MediaItems
SET HasPortableMetadata = $hasPortableMetadata,
    PortableMetadataSyncStatus = $syncStatus,
    PortableMetadataLastCheckedDate = $lastCheckedDate,
    PortableMetadataLastReadDate = $lastReadDate,
    PortableMetadataLastWriteDate = $lastWriteDate,
    PortableMetadataSchemaVersion = $schemaVersion,
    PortableMetadataRevision = $revision,
    PortableMetadataFileFingerprint = $fileFingerprint,
    PortableMetadataSyncedFingerprint = $syncedFingerprint,
    PortableMetadataLastError = $lastError
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$hasPortableMetadata", state.HasPortableMetadata ? 1 : 0);
        command.Parameters.AddWithValue("$syncStatus", state.Status.ToString());
        command.Parameters.AddWithValue("$lastCheckedDate", state.CheckedUtc.ToString("O"));
        command.Parameters.AddWithValue("$lastReadDate", state.ReadUtc?.ToString("O") ?? "");
        command.Parameters.AddWithValue("$lastWriteDate", state.WriteUtc?.ToString("O") ?? "");
        command.Parameters.AddWithValue("$schemaVersion", state.SchemaVersion);
        command.Parameters.AddWithValue("$revision", state.Revision);
        command.Parameters.AddWithValue("$fileFingerprint", state.FileFingerprint);
        command.Parameters.AddWithValue("$syncedFingerprint", state.SyncedFingerprint);
        command.Parameters.AddWithValue("$lastError", state.Error);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the poster and clears ThumbnailRelativePath, because it passes '' as the thumbnail to
    /// UpdateMediaItemArtwork.
    /// </summary>
    public void UpdateMediaItemPoster(string id, string posterRelativePath)
    {
        UpdateMediaItemArtwork(id, posterRelativePath, "");
    }

    /// <summary>
    /// Writes both paths as given, so an empty argument clears the stored path. Backdrop, logo and
    /// season poster are untouched.
    /// </summary>
    public void UpdateMediaItemArtwork(string id, string posterRelativePath, string thumbnailRelativePath)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET PosterRelativePath = $posterRelativePath,
    ThumbnailRelativePath = $thumbnailRelativePath
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$posterRelativePath", posterRelativePath);
        command.Parameters.AddWithValue("$thumbnailRelativePath", thumbnailRelativePath);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same pattern as UpdateMediaItemArtwork, applied to the backdrop and logo of the row with
    /// this Id.
    /// </summary>
    public void UpdateMediaItemAdditionalArtwork(string id, string backdropRelativePath, string logoRelativePath)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE MediaItems
SET BackdropRelativePath = $backdropRelativePath,
    LogoRelativePath = $logoRelativePath
WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$backdropRelativePath", backdropRelativePath);
        command.Parameters.AddWithValue("$logoRelativePath", logoRelativePath);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Replaces the whole stored actor-photo string with no merging with the existing value.
    /// </summary>
    public void UpdateMediaItemActorPhotos(string id, string actorPhotoRelativePaths)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE MediaItems
SET ActorPhotoRelativePaths = $actorPhotoRelativePaths
WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$actorPhotoRelativePaths", actorPhotoRelativePaths);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches by RelativePath ignoring case rather than by Id, so it works from a file path alone;
    /// with the unique index, at most one row matches. RuntimeMinutes is filled only when it is
    /// still 0 and the new duration is positive, rounded to the nearest minute. For example, 5429
    /// seconds gives (5429 + 30) / 60 = 90, and 5430 gives 91. A non-zero runtime set earlier is
    /// kept.
    /// </summary>
    public void UpdateMediaItemTechnicalMetadata(
        string relativePath,
        VideoTechnicalMetadata metadata)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET VideoWidth = $videoWidth,
    VideoHeight = $videoHeight,
    VideoQuality = $videoQuality,
    DurationSeconds = $durationSeconds,
    RuntimeMinutes = CASE WHEN RuntimeMinutes = 0 AND $durationSeconds > 0 THEN CAST(($durationSeconds + 30) / 60 AS INTEGER) ELSE RuntimeMinutes END,
    VideoCodec = $videoCodec,
    AudioCodec = $audioCodec,
    AudioChannels = $audioChannels,
    AudioLanguages = $audioLanguages,
    SubtitleLanguages = $subtitleLanguages,
    ContainerFormat = $containerFormat,
    VideoBitRate = $videoBitRate,
    OverallBitRate = $overallBitRate
WHERE RelativePath COLLATE NOCASE = $relativePath;";

        command.Parameters.AddWithValue("$relativePath", relativePath);
        AddTechnicalMetadataParameters(command, metadata);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Points a row at a different file inside one transaction and reports whether it did. It
    /// returns false without connecting when any string is blank. It also returns false after a
    /// rollback when another row already uses newRelativePath (ignoring case), or when no row has
    /// both this Id and currentRelativePath. On success the size is replaced, ContainerFormat
    /// becomes 'MKV/WebM' and HasPortableMetadata becomes 1. The sync and hash columns are reset to
    /// their unchecked defaults.
    /// </summary>
    public bool TrySwitchMediaItemFile(string id, string currentRelativePath, string newRelativePath, long newFileSize)
    {
        if (string.IsNullOrWhiteSpace(id)
            || string.IsNullOrWhiteSpace(currentRelativePath)
            || string.IsNullOrWhiteSpace(newRelativePath))
        {
            return false;
        }

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        // The check and the update share this transaction and are rolled back together on every
        // false path.
        using var transaction = connection.BeginTransaction();

        // Excluding the row's own Id lets a rename that only changes letter case, such as 'a.mkv'
        // to 'A.mkv', pass this check.
        using (var collisionCommand = connection.CreateCommand())
        {
            collisionCommand.Transaction = transaction;
            collisionCommand.CommandText = @"SELECT COUNT(1)
FROM MediaItems
WHERE RelativePath COLLATE NOCASE = $newRelativePath
  AND Id <> $id;";
            collisionCommand.Parameters.AddWithValue("$id", id);
            collisionCommand.Parameters.AddWithValue("$newRelativePath", newRelativePath);
            if (Convert.ToInt32(collisionCommand.ExecuteScalar()) > 0)
            {
                transaction.Rollback();
                return false;
            }
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The WHERE clause also requires the current path, so if the row's path no longer matches
        // what the caller read, nothing is updated.
        command.CommandText = @"UPDATE MediaItems
SET RelativePath = $newRelativePath,
    FileSize = $newFileSize,
    ContainerFormat = 'MKV/WebM',
    HasPortableMetadata = 1,
    PortableMetadataSyncStatus = 'NotChecked',
    PortableMetadataLastCheckedDate = '',
    PortableMetadataFileFingerprint = '',
    PortableMetadataSyncedFingerprint = '',
    PortableMetadataLastError = '',
    FileHashSha256 = '',
    FileHashLastCheckedDate = ''
WHERE Id = $id
  AND RelativePath COLLATE NOCASE = $currentRelativePath;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$currentRelativePath", currentRelativePath);
        command.Parameters.AddWithValue("$newRelativePath", newRelativePath);
        // A negative size is stored as 0.
        command.Parameters.AddWithValue("$newFileSize", Math.Max(0L, newFileSize));

        // Any count other than exactly one row means the guard did not match, so the transaction
        // is rolled back and the caller gets false.
        if (command.ExecuteNonQuery() != 1)
        {
            transaction.Rollback();
            return false;
        }

        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Sets the three VR fields on the row whose path matches ignoring case. The values are stored
    /// as given, without checks.
    /// </summary>
    public void UpdateMediaItemVrMetadata(
        string relativePath,
        string videoMode,
        string projection,
        string stereoLayout)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET VideoMode = $videoMode,
    Projection = $projection,
    StereoLayout = $stereoLayout
WHERE RelativePath COLLATE NOCASE = $relativePath;";

        command.Parameters.AddWithValue("$relativePath", relativePath);
        command.Parameters.AddWithValue("$videoMode", videoMode);
        command.Parameters.AddWithValue("$projection", projection);
        command.Parameters.AddWithValue("$stereoLayout", stereoLayout);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets or clears the watched flag and date for one Id. The resume position is reset to 0
    /// either way, and a null date is stored as an empty string.
    /// </summary>
    public void UpdateMediaItemWatchState(
        string id,
        bool isWatched,
        DateTime? watchedDate)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET IsWatched = $isWatched,
    WatchedDate = $watchedDate,
    LastPlaybackPositionSeconds = 0
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$isWatched", isWatched ? 1 : 0);
        command.Parameters.AddWithValue(
            "$watchedDate",
            watchedDate?.ToString("O") ?? "");

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves the resume position for a row and marks it watched once enough has been played. A
    /// blank id returns without database work. Negative inputs become 0, positions under 5 seconds
    /// are stored as 0, and the position is capped at a known duration. The threshold is clamped to
    /// 50..100 percent, so 30 acts as 50. With duration 3600 and threshold 90, position 3300 meets
    /// 3240 and completes; with duration 0 nothing ever completes.
    /// </summary>
    public void UpdateMediaItemPlaybackProgress(
        string id,
        int positionSeconds,
        int durationSeconds,
        int watchedThresholdPercent)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        var position = Math.Max(0, positionSeconds);
        var duration = Math.Max(0, durationSeconds);
        var threshold = Math.Clamp(watchedThresholdPercent, 50, 100);
        if (position < 5)
        {
            position = 0;
        }

        // When the duration is unknown (0), the position is stored without a cap.
        if (duration > 0)
        {
            position = Math.Min(position, duration);
        }

        // 100d forces floating-point division. With integer division, 90 / 100 would be 0 and
        // every position, even 0, would count as complete.
        var completed = duration > 0 && position >= duration * (threshold / 100d);
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // Reaching the threshold can set IsWatched but never clear it. When $isWatched is 0, the
        // stored flag and WatchedDate are kept, so replaying a finished item does not unmark it.
        // LastPlayedDate changes on every call.
        command.CommandText = @"
UPDATE MediaItems
SET LastPlaybackPositionSeconds = $lastPlaybackPositionSeconds,
    LastPlayedDate = $lastPlayedDate,
    IsWatched = CASE WHEN $isWatched = 1 THEN 1 ELSE IsWatched END,
    WatchedDate = CASE WHEN $isWatched = 1 THEN $watchedDate ELSE WatchedDate END
WHERE Id = $id;";

        // Local time. The same instant goes to LastPlayedDate and, when completed, to WatchedDate.
        var now = DateTime.Now;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$lastPlaybackPositionSeconds", position);
        command.Parameters.AddWithValue("$lastPlayedDate", now.ToString("O"));
        command.Parameters.AddWithValue("$isWatched", completed ? 1 : 0);
        command.Parameters.AddWithValue("$watchedDate", completed ? now.ToString("O") : "");

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates one row by Id; an unknown Id is a silent no-op.
    /// </summary>
    public void UpdateMediaItemFavoriteState(string id, bool isFavorite)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET IsFavorite = $isFavorite
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$isFavorite", isFavorite ? 1 : 0);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Applies the same favorite value to every Id in one transaction. Either all updates commit,
    /// or, if one throws, disposing the uncommitted transaction rolls them all back. The sequence
    /// is enumerated once, and an empty one commits an empty transaction.
    /// </summary>
    public void UpdateMediaItemsFavoriteState(IEnumerable<string> ids, bool isFavorite)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var transaction = connection.BeginTransaction();

        foreach (var id in ids)
        {
            // Each command must have Transaction set, because Microsoft.Data.Sqlite refuses to run
            // a command on a connection with a pending transaction otherwise.
            using var command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText =
                @"
                UPDATE MediaItems
                SET IsFavorite = $isFavorite
                WHERE Id = $id;";

            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$isFavorite", isFavorite ? 1 : 0);

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Bulk form of UpdateMediaItemWatchState: every Id gets the same flag and date and has its
    /// resume position reset to 0, and all the updates commit together.
    /// </summary>
    public void UpdateMediaItemsWatchState(
        IEnumerable<string> ids,
        bool isWatched,
        DateTime? watchedDate)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var transaction = connection.BeginTransaction();

        foreach (var id in ids)
        {
            using var command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText =
                @"
                UPDATE MediaItems
                SET IsWatched = $isWatched,
                    WatchedDate = $watchedDate,
                    LastPlaybackPositionSeconds = 0
                WHERE Id = $id;";

            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$isWatched", isWatched ? 1 : 0);
            command.Parameters.AddWithValue("$watchedDate", watchedDate?.ToString("O") ?? "");

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Merges series and episode data into the row whose RelativePath matches ignoring case, using
    /// one of three rules per column. Title, MediaType, season and episode numbers, EpisodeTitle,
    /// OriginalTitle, Year and Description are always overwritten. SeriesTitle, Genre, Country,
    /// Director, Actors, Studio, Dubbing, Subtitles, OriginalLanguage, RuntimeMinutes, TmdbId,
    /// TvmazeId, TmdbRating and TmdbVoteCount are filled only when the stored value is '' or 0.
    /// SeriesDescription, SeasonTitle, SeasonDescription, SeasonPosterRelativePath and
    /// ActorPhotoRelativePaths are replaced only by a non-empty incoming value.
    /// </summary>
    public void UpdateMediaItemSeriesMetadata(MediaItem item)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // For example, a stored Genre 'Drama' with an incoming 'Crime' stays 'Drama'. A stored
        // SeasonTitle with an incoming '' is kept, and any non-empty incoming SeasonTitle replaces
        // it.
        command.CommandText = @"
UPDATE MediaItems
SET Title = $title,
    MediaType = $mediaType,
    SeriesTitle = CASE WHEN SeriesTitle = '' THEN $seriesTitle ELSE SeriesTitle END,
    SeasonNumber = $seasonNumber,
    EpisodeNumber = $episodeNumber,
    EpisodeTitle = $episodeTitle,
    SeriesDescription = CASE WHEN $seriesDescription = '' THEN SeriesDescription ELSE $seriesDescription END,
    SeasonTitle = CASE WHEN $seasonTitle = '' THEN SeasonTitle ELSE $seasonTitle END,
    SeasonDescription = CASE WHEN $seasonDescription = '' THEN SeasonDescription ELSE $seasonDescription END,
    SeasonPosterRelativePath = CASE WHEN $seasonPosterRelativePath = '' THEN SeasonPosterRelativePath ELSE $seasonPosterRelativePath END,
    Genre = CASE WHEN Genre = '' THEN $genre ELSE Genre END,
    Country = CASE WHEN Country = '' THEN $country ELSE Country END,
    Director = CASE WHEN Director = '' THEN $director ELSE Director END,
    Actors = CASE WHEN Actors = '' THEN $actors ELSE Actors END,
    ActorPhotoRelativePaths = CASE WHEN $actorPhotoRelativePaths = '' THEN ActorPhotoRelativePaths ELSE $actorPhotoRelativePaths END,
    Studio = CASE WHEN Studio = '' THEN $studio ELSE Studio END,
    RuntimeMinutes = CASE WHEN RuntimeMinutes = 0 THEN $runtimeMinutes ELSE RuntimeMinutes END,
    TmdbId = CASE WHEN TmdbId = 0 THEN $tmdbId ELSE TmdbId END,
    TvmazeId = CASE WHEN TvmazeId = 0 THEN $tvmazeId ELSE TvmazeId END,
    OriginalLanguage = CASE WHEN OriginalLanguage = '' THEN $originalLanguage ELSE OriginalLanguage END,
    TmdbRating = CASE WHEN TmdbRating = 0 THEN $tmdbRating ELSE TmdbRating END,
    TmdbVoteCount = CASE WHEN TmdbVoteCount = 0 THEN $tmdbVoteCount ELSE TmdbVoteCount END,
    OriginalTitle = $originalTitle,
    Year = $year,
    Dubbing = CASE WHEN Dubbing = '' THEN $dubbing ELSE Dubbing END,
    Subtitles = CASE WHEN Subtitles = '' THEN $subtitles ELSE Subtitles END,
    Description = $description
WHERE RelativePath COLLATE NOCASE = $relativePath;";

        // The row is located by path, so the item's Id is never read and need not be set.
        command.Parameters.AddWithValue("$relativePath", item.RelativePath);
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$mediaType", item.MediaType);
        command.Parameters.AddWithValue("$seriesTitle", item.SeriesTitle);
        command.Parameters.AddWithValue("$seasonNumber", item.SeasonNumber.HasValue ? item.SeasonNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeNumber", item.EpisodeNumber.HasValue ? item.EpisodeNumber : DBNull.Value);
        command.Parameters.AddWithValue("$episodeTitle", item.EpisodeTitle);
        command.Parameters.AddWithValue("$seriesDescription", item.SeriesDescription);
        command.Parameters.AddWithValue("$seasonTitle", item.SeasonTitle);
        command.Parameters.AddWithValue("$seasonDescription", item.SeasonDescription);
        command.Parameters.AddWithValue("$seasonPosterRelativePath", item.SeasonPosterRelativePath);
        command.Parameters.AddWithValue("$genre", item.Genre);
        command.Parameters.AddWithValue("$country", item.Country);
        command.Parameters.AddWithValue("$director", item.Director);
        command.Parameters.AddWithValue("$actors", item.Actors);
        command.Parameters.AddWithValue("$actorPhotoRelativePaths", item.ActorPhotoRelativePaths);
        command.Parameters.AddWithValue("$studio", item.Studio);
        command.Parameters.AddWithValue("$runtimeMinutes", item.RuntimeMinutes);
        command.Parameters.AddWithValue("$tmdbId", item.TmdbId);
        command.Parameters.AddWithValue("$tvmazeId", item.TvmazeId);
        command.Parameters.AddWithValue("$originalLanguage", item.OriginalLanguage);
        command.Parameters.AddWithValue("$tmdbRating", item.TmdbRating);
        command.Parameters.AddWithValue("$tmdbVoteCount", item.TmdbVoteCount);
        command.Parameters.AddWithValue("$originalTitle", item.OriginalTitle);
        command.Parameters.AddWithValue("$year", item.Year.HasValue ? item.Year : DBNull.Value);
        command.Parameters.AddWithValue("$dubbing", item.Dubbing);
        command.Parameters.AddWithValue("$subtitles", item.Subtitles);
        command.Parameters.AddWithValue("$description", item.Description);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Applies values parsed from a file name to the row matched by path. Title and VideoQuality
    /// are always overwritten. Actors, Dubbing and Subtitles are filled only when empty, and Year
    /// only when it is NULL. A year already stored is therefore kept, and a null incoming year
    /// leaves a NULL year unchanged.
    /// </summary>
    public void UpdateMediaItemMissingFilenameMetadata(MediaItem item)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE MediaItems
SET Title = $title,
    Actors = CASE WHEN Actors = '' THEN $actors ELSE Actors END,
    Dubbing = CASE WHEN Dubbing = '' THEN $dubbing ELSE Dubbing END,
    Subtitles = CASE WHEN Subtitles = '' THEN $subtitles ELSE Subtitles END,
    VideoQuality = $videoQuality,
    Year = CASE WHEN Year IS NULL THEN $year ELSE Year END
WHERE RelativePath COLLATE NOCASE = $relativePath;";

        // Only RelativePath locates the row; the item's Id is not read.
        command.Parameters.AddWithValue("$relativePath", item.RelativePath);
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$actors", item.Actors);
        command.Parameters.AddWithValue("$dubbing", item.Dubbing);
        command.Parameters.AddWithValue("$subtitles", item.Subtitles);
        command.Parameters.AddWithValue("$videoQuality", item.VideoQuality);
        command.Parameters.AddWithValue("$year", item.Year.HasValue ? item.Year : DBNull.Value);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes group-level fields to each listed item by Id in one transaction. Every column in the
    /// SET list is overwritten from the item, including empty strings and a null Year. Title
    /// changes only when updateEpisodeTitles is true. Director, season and episode numbers, and the
    /// technical and watch columns are not touched.
    /// </summary>
    public void UpdateSeriesGroupMetadata(IEnumerable<MediaItem> items, bool updateEpisodeTitles)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var transaction = connection.BeginTransaction();

        foreach (var item in items)
        {
            using var command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText = @"
UPDATE MediaItems
SET Title = CASE WHEN $updateEpisodeTitles THEN $title ELSE Title END,
    SeriesTitle = $seriesTitle,
    SeriesDescription = $seriesDescription,
    Genre = $genre,
    Description = $description,
    Notes = $notes,
    Country = $country,
    Actors = $actors,
    Studio = $studio,
    Dubbing = $dubbing,
    Subtitles = $subtitles,
    OriginalTitle = $originalTitle,
    Year = $year,
    Rating = $rating
WHERE Id = $id;";

            command.Parameters.AddWithValue("$id", item.Id);
            // Bound as 1 or 0 because SQLite has no boolean type; CASE WHEN treats 1 as true and 0
            // as false.
            command.Parameters.AddWithValue("$updateEpisodeTitles", updateEpisodeTitles ? 1 : 0);
            command.Parameters.AddWithValue("$title", item.Title);
            command.Parameters.AddWithValue("$seriesTitle", item.SeriesTitle);
            command.Parameters.AddWithValue("$seriesDescription", item.SeriesDescription);
            command.Parameters.AddWithValue("$genre", item.Genre);
            command.Parameters.AddWithValue("$description", item.Description);
            command.Parameters.AddWithValue("$notes", item.Notes);
            command.Parameters.AddWithValue("$country", item.Country);
            command.Parameters.AddWithValue("$actors", item.Actors);
            command.Parameters.AddWithValue("$studio", item.Studio);
            command.Parameters.AddWithValue("$dubbing", item.Dubbing);
            command.Parameters.AddWithValue("$subtitles", item.Subtitles);
            command.Parameters.AddWithValue("$originalTitle", item.OriginalTitle);
            command.Parameters.AddWithValue("$year", item.Year.HasValue ? item.Year : DBNull.Value);
            command.Parameters.AddWithValue("$rating", item.Rating);

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Removes one item together with its snapshot links. Snapshots and their normalized rows are
    /// kept even when no links to them remain. An unknown Id deletes nothing.
    /// </summary>
    public void DeleteMediaItem(string id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        // The links are deleted first and both deletes commit together, so after a successful call
        // no link to the removed Id remains.
        using var transaction = connection.BeginTransaction();

        using (var linkCommand = connection.CreateCommand())
        {
            linkCommand.Transaction = transaction;
            linkCommand.CommandText = "DELETE FROM OnlineMetadataMediaLinks WHERE MediaItemId = $id;";
            linkCommand.Parameters.AddWithValue("$id", id);
            linkCommand.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM MediaItems WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Loads every row, ordered by Title. SQLite's default BINARY collation orders by code point,
    /// so titles starting with uppercase letters sort before lowercase ones.
    /// </summary>
    public List<MediaItem> GetAllMediaItems()
    {
        var items = new List<MediaItem>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // The SELECT order differs from the table's own order (the thumbnail comes before Year;
        // backdrop, logo and SmiMetadataJson come last at 70 to 72). The ordinals below follow
        // this list, so a new column must be appended at the end and read at the next index.
        command.CommandText =
        @"
SELECT Id, Title, RelativePath, Category, Genre, MediaType, SeriesTitle, SeasonNumber, EpisodeNumber, EpisodeTitle, SeriesDescription, SeasonTitle, SeasonDescription, SeasonPosterRelativePath, Description, Notes, Country, Director, Actors, ActorPhotoRelativePaths, Studio, Dubbing, Subtitles, TmdbId, TvmazeId, ImdbId, OriginalTitle, OriginalLanguage, RuntimeMinutes, Tagline, TmdbRating, TmdbVoteCount, PosterRelativePath, ThumbnailRelativePath, Year, Rating, IsFavorite, IsWatched, WatchedDate, VideoWidth, VideoHeight, VideoQuality, DurationSeconds, VideoCodec, AudioCodec, AudioChannels, AudioLanguages, SubtitleLanguages, ContainerFormat, VideoMode, Projection, StereoLayout, VideoBitRate, OverallBitRate, FileSize, AddedDate, LastPlaybackPositionSeconds, LastPlayedDate, HasPortableMetadata, PortableMetadataSyncStatus, PortableMetadataLastCheckedDate, PortableMetadataLastReadDate, PortableMetadataLastWriteDate, PortableMetadataSchemaVersion, PortableMetadataRevision, PortableMetadataFileFingerprint, PortableMetadataSyncedFingerprint, PortableMetadataLastError, FileHashSha256, FileHashLastCheckedDate, BackdropRelativePath, LogoRelativePath, SmiMetadataJson
FROM MediaItems
ORDER BY Title;
";

        // All rows are read into memory. The reader and connection are disposed when the method
        // returns.
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Only SeasonNumber, EpisodeNumber and Year are checked with IsDBNull, because they
            // are the only nullable columns; every other column is read directly. VideoBitRate,
            // OverallBitRate and FileSize are read as 64-bit values. A blank WatchedDate becomes
            // null and any other text goes to DateTime.Parse. LastPlayedDate, the
            // portable-metadata dates and FileHashLastCheckedDate go through ParseOptionalDateTime
            // instead.
            items.Add(new MediaItem
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                RelativePath = reader.GetString(2),
                Category = reader.GetString(3),
                Genre = reader.GetString(4),
                MediaType = reader.GetString(5),
                SeriesTitle = reader.GetString(6),
                SeasonNumber = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                EpisodeNumber = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                EpisodeTitle = reader.GetString(9),
                SeriesDescription = reader.GetString(10),
                SeasonTitle = reader.GetString(11),
                SeasonDescription = reader.GetString(12),
                SeasonPosterRelativePath = reader.GetString(13),
                Description = reader.GetString(14),
                Notes = reader.GetString(15),
                Country = reader.GetString(16),
                Director = reader.GetString(17),
                Actors = reader.GetString(18),
                ActorPhotoRelativePaths = reader.GetString(19),
                Studio = reader.GetString(20),
                Dubbing = reader.GetString(21),
                Subtitles = reader.GetString(22),
                TmdbId = reader.GetInt32(23),
                TvmazeId = reader.GetInt32(24),
                ImdbId = reader.GetString(25),
                OriginalTitle = reader.GetString(26),
                OriginalLanguage = reader.GetString(27),
                RuntimeMinutes = reader.GetInt32(28),
                Tagline = reader.GetString(29),
                TmdbRating = reader.GetDouble(30),
                TmdbVoteCount = reader.GetInt32(31),
                PosterRelativePath = reader.GetString(32),
                ThumbnailRelativePath = reader.GetString(33),
                Year = reader.IsDBNull(34) ? null : reader.GetInt32(34),
                Rating = reader.GetInt32(35),
                IsFavorite = reader.GetInt32(36) != 0,
                IsWatched = reader.GetInt32(37) != 0,
                WatchedDate = string.IsNullOrWhiteSpace(reader.GetString(38))
                    ? null
                    : DateTime.Parse(reader.GetString(38)),
                VideoWidth = reader.GetInt32(39),
                VideoHeight = reader.GetInt32(40),
                VideoQuality = reader.GetString(41),
                DurationSeconds = reader.GetInt32(42),
                VideoCodec = reader.GetString(43),
                AudioCodec = reader.GetString(44),
                AudioChannels = reader.GetInt32(45),
                AudioLanguages = reader.GetString(46),
                SubtitleLanguages = reader.GetString(47),
                ContainerFormat = reader.GetString(48),
                VideoMode = reader.GetString(49),
                Projection = reader.GetString(50),
                StereoLayout = reader.GetString(51),
                VideoBitRate = reader.GetInt64(52),
                OverallBitRate = reader.GetInt64(53),
                FileSize = reader.GetInt64(54),
                AddedDate = DateTime.Parse(reader.GetString(55)),
                LastPlaybackPositionSeconds = reader.GetInt32(56),
                LastPlayedDate = ParseOptionalDateTime(reader.GetString(57)),
                HasPortableMetadata = reader.GetInt32(58) != 0,
                PortableMetadataSyncStatus = reader.GetString(59),
                PortableMetadataLastCheckedDate = ParseOptionalDateTime(reader.GetString(60)),
                PortableMetadataLastReadDate = ParseOptionalDateTime(reader.GetString(61)),
                PortableMetadataLastWriteDate = ParseOptionalDateTime(reader.GetString(62)),
                PortableMetadataSchemaVersion = reader.GetInt32(63),
                PortableMetadataRevision = reader.GetInt32(64),
                PortableMetadataFileFingerprint = reader.GetString(65),
                PortableMetadataSyncedFingerprint = reader.GetString(66),
                PortableMetadataLastError = reader.GetString(67),
                FileHashSha256 = reader.GetString(68),
                FileHashLastCheckedDate = ParseOptionalDateTime(reader.GetString(69)),
                BackdropRelativePath = reader.GetString(70),
                LogoRelativePath = reader.GetString(71),
                SmiMetadataJson = reader.GetString(72)
            });
        }

        return items;
    }

    /// <summary>
    /// Stores a file's SHA-256 text and the time it was checked, by Id. The hash is stored as
    /// given, and TrySwitchMediaItemFile clears both columns when the file changes.
    /// </summary>
    public void UpdateMediaItemIntegrity(string id, string sha256, DateTime checkedDate)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE MediaItems
SET FileHashSha256 = $sha256,
    FileHashLastCheckedDate = $checkedDate
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$sha256", sha256);
        // Written in round-trip form so ParseOptionalDateTime can read it back as
        // FileHashLastCheckedDate.
        command.Parameters.AddWithValue("$checkedDate", checkedDate.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores fetched provider data atomically. For every valid snapshot, the snapshot is upserted,
    /// its media links are replaced, its old normalized rows are deleted and new ones are inserted
    /// from its raw JSON. One commit at the end makes all of it visible. An empty bundle returns
    /// before connecting. If normalizing or any insert throws, disposing the uncommitted
    /// transaction rolls everything back.
    /// </summary>
    public void SaveOnlineMetadata(OnlineMetadataBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (bundle.Snapshots.Count == 0)
        {
            return;
        }

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        // Snapshots missing a provider, entity type, entity id or raw JSON are filtered out and
        // leave no trace, not even link changes.
        foreach (var snapshot in bundle.Snapshots.Where(IsValidOnlineMetadataSnapshot))
        {
            // The row id is read back inside the same transaction, so the child writes below use
            // it whether the snapshot was new or updated.
            var snapshotId = UpsertOnlineMetadataSnapshot(connection, transaction, snapshot);
            ReplaceOnlineMetadataLinks(connection, transaction, snapshotId, snapshot.LinkedMediaItemIds);
            // Deleting before inserting makes each save replace the normalized rows. Without it,
            // Credits, AlternativeTitles and Facts, which have no natural key, would gain another
            // copy on every save.
            DeleteNormalizedOnlineMetadata(connection, transaction, snapshotId);
            // Only RawJson feeds the normalized tables, and the same normalizer is called whatever
            // the snapshot's Provider is.
            var normalized = TmdbMetadataNormalizer.Normalize(snapshot.RawJson);
            InsertNormalizedOnlineMetadata(connection, transaction, snapshotId, normalized);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Rejects snapshots with blank identity fields or blank RawJson. Language, Region and
    /// ParentProviderEntityId may be empty, and the schema stores them as ''.
    /// </summary>
    private static bool IsValidOnlineMetadataSnapshot(OnlineMetadataSnapshot snapshot)
    {
        return !string.IsNullOrWhiteSpace(snapshot.Provider)
            && !string.IsNullOrWhiteSpace(snapshot.EntityType)
            && !string.IsNullOrWhiteSpace(snapshot.ProviderEntityId)
            && !string.IsNullOrWhiteSpace(snapshot.RawJson);
    }

    /// <summary>
    /// Inserts the snapshot, or, when a row with the same Provider, EntityType, ProviderEntityId,
    /// Language and Region exists, updates its parent id, retrieval time, schema version and raw
    /// JSON in place. The Id and the rows keyed by it therefore survive. Returns that Id by
    /// selecting on the same five trimmed values.
    /// </summary>
    private static long UpsertOnlineMetadataSnapshot(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OnlineMetadataSnapshot snapshot)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO OnlineMetadataSnapshots
    (Provider, EntityType, ProviderEntityId, ParentProviderEntityId, Language, Region, RetrievedUtc, SchemaVersion, RawJson)
VALUES
    ($provider, $entityType, $providerEntityId, $parentProviderEntityId, $language, $region, $retrievedUtc, $schemaVersion, $rawJson)
ON CONFLICT (Provider, EntityType, ProviderEntityId, Language, Region) DO UPDATE SET
    ParentProviderEntityId = excluded.ParentProviderEntityId,
    RetrievedUtc = excluded.RetrievedUtc,
    SchemaVersion = excluded.SchemaVersion,
    RawJson = excluded.RawJson;";
            // Identity values are trimmed here and in the select below in the same way. If the two
            // differed, the select would miss the row just written, ExecuteScalar would return
            // null, and Convert.ToInt64 would turn that into 0.
            command.Parameters.AddWithValue("$provider", snapshot.Provider.Trim());
            command.Parameters.AddWithValue("$entityType", snapshot.EntityType.Trim());
            command.Parameters.AddWithValue("$providerEntityId", snapshot.ProviderEntityId.Trim());
            command.Parameters.AddWithValue("$parentProviderEntityId", snapshot.ParentProviderEntityId.Trim());
            command.Parameters.AddWithValue("$language", snapshot.Language.Trim());
            command.Parameters.AddWithValue("$region", snapshot.Region.Trim());
            // Converted to UTC before formatting, so the 'O' text ends in Z. ToUniversalTime
            // treats an Unspecified value as local time.
            command.Parameters.AddWithValue("$retrievedUtc", snapshot.RetrievedUtc.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$schemaVersion", snapshot.SchemaVersion);
            command.Parameters.AddWithValue("$rawJson", snapshot.RawJson);
            command.ExecuteNonQuery();
        }

        // A separate SELECT is used because SQLite's last_insert_rowid() does not reflect a row
        // changed by the DO UPDATE branch.
        using var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = transaction;
        selectCommand.CommandText = @"SELECT Id FROM OnlineMetadataSnapshots
WHERE Provider = $provider
  AND EntityType = $entityType
  AND ProviderEntityId = $providerEntityId
  AND Language = $language
  AND Region = $region;";
        selectCommand.Parameters.AddWithValue("$provider", snapshot.Provider.Trim());
        selectCommand.Parameters.AddWithValue("$entityType", snapshot.EntityType.Trim());
        selectCommand.Parameters.AddWithValue("$providerEntityId", snapshot.ProviderEntityId.Trim());
        selectCommand.Parameters.AddWithValue("$language", snapshot.Language.Trim());
        selectCommand.Parameters.AddWithValue("$region", snapshot.Region.Trim());
        return Convert.ToInt64(selectCommand.ExecuteScalar());
    }

    /// <summary>
    /// Replaces the snapshot's link set rather than adding to it: all existing links for the
    /// snapshot are deleted, then each non-blank id is inserted once. Distinct ignores case and
    /// keeps the first spelling seen, so ['abc', 'ABC', ' '] yields one link, 'abc'. INSERT OR
    /// IGNORE covers any remaining primary-key clash.
    /// </summary>
    private static void ReplaceOnlineMetadataLinks(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long snapshotId,
        IEnumerable<string> mediaItemIds)
    {
        ExecuteSnapshotCommand(
            connection,
            transaction,
            "DELETE FROM OnlineMetadataMediaLinks WHERE SnapshotId = $snapshotId;",
            snapshotId);

        foreach (var mediaItemId in mediaItemIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var command = CreateSnapshotCommand(
                connection,
                transaction,
                "INSERT OR IGNORE INTO OnlineMetadataMediaLinks (SnapshotId, MediaItemId) VALUES ($snapshotId, $mediaItemId);",
                snapshotId);
            command.Parameters.AddWithValue("$mediaItemId", mediaItemId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Clears every normalized table for one snapshot. The names come from this fixed array and are
    /// interpolated because identifiers cannot be bound as parameters. The array must name every
    /// table InsertNormalizedOnlineMetadata writes, or old rows in a missing table would stay
    /// beside the new ones.
    /// </summary>
    private static void DeleteNormalizedOnlineMetadata(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long snapshotId)
    {
        foreach (var table in new[]
        {
            "OnlineMetadataCredits",
            "OnlineMetadataExternalIds",
            "OnlineMetadataKeywords",
            "OnlineMetadataCompanies",
            "OnlineMetadataAlternativeTitles",
            "OnlineMetadataTranslations",
            "OnlineMetadataVideos",
            "OnlineMetadataArtwork",
            "OnlineMetadataFacts"
        })
        {
            ExecuteSnapshotCommand(
                connection,
                transaction,
                $"DELETE FROM {table} WHERE SnapshotId = $snapshotId;",
                snapshotId);
        }
    }

    /// <summary>
    /// Writes each normalized list for one snapshot. Keywords and companies need a non-blank Name,
    /// alternative titles a Title, artwork a FilePath and facts a Value. Credits, external ids,
    /// translations and videos are written unfiltered. The insert verb chosen per table decides
    /// what happens to duplicates within one save.
    /// </summary>
    private static void InsertNormalizedOnlineMetadata(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long snapshotId,
        OnlineMetadataNormalizedData data)
    {
        // Plain INSERT, so every credit, repeats included, becomes a row; DisplayOrder is stored
        // as given.
        foreach (var credit in data.Credits)
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                @"INSERT INTO OnlineMetadataCredits (SnapshotId, PersonId, CreditId, Name, CreditType, CharacterName, Department, Job, DisplayOrder, ProfilePath) VALUES ($snapshotId, $personId, $creditId, $name, $creditType, $characterName, $department, $job, $displayOrder, $profilePath);",
                ("$personId", credit.PersonId), ("$creditId", credit.CreditId), ("$name", credit.Name),
                ("$creditType", credit.CreditType), ("$characterName", credit.CharacterName), ("$department", credit.Department),
                ("$job", credit.Job), ("$displayOrder", credit.DisplayOrder), ("$profilePath", credit.ProfilePath));
        }

        // INSERT OR REPLACE on the key (SnapshotId, Source): when two entries share a Source, the
        // later one wins.
        foreach (var externalId in data.ExternalIds)
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR REPLACE INTO OnlineMetadataExternalIds (SnapshotId, Source, Value) VALUES ($snapshotId, $source, $value);",
                ("$source", externalId.Source), ("$value", externalId.Value));
        }

        // INSERT OR IGNORE: a repeated ProviderId and Name pair keeps the first entry.
        foreach (var keyword in data.Keywords.Where(value => !string.IsNullOrWhiteSpace(value.Name)))
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR IGNORE INTO OnlineMetadataKeywords (SnapshotId, ProviderId, Name) VALUES ($snapshotId, $providerId, $name);",
                ("$providerId", keyword.ProviderId), ("$name", keyword.Name));
        }

        // Keyed by ProviderId, Name and CompanyType. Duplicates keep the first entry, so its
        // OriginCountry and LogoPath are the ones stored.
        foreach (var company in data.Companies.Where(value => !string.IsNullOrWhiteSpace(value.Name)))
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR IGNORE INTO OnlineMetadataCompanies (SnapshotId, ProviderId, Name, CompanyType, OriginCountry, LogoPath) VALUES ($snapshotId, $providerId, $name, $companyType, $originCountry, $logoPath);",
                ("$providerId", company.ProviderId), ("$name", company.Name), ("$companyType", company.CompanyType),
                ("$originCountry", company.OriginCountry), ("$logoPath", company.LogoPath));
        }

        // Plain INSERT with an AUTOINCREMENT key, so identical titles are all stored.
        foreach (var title in data.AlternativeTitles.Where(value => !string.IsNullOrWhiteSpace(value.Title)))
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT INTO OnlineMetadataAlternativeTitles (SnapshotId, Country, Title, TitleType) VALUES ($snapshotId, $country, $title, $titleType);",
                ("$country", title.Country), ("$title", title.Title), ("$titleType", title.TitleType));
        }

        // One row per Language and Country pair; a later translation for the same pair replaces
        // the earlier one.
        foreach (var translation in data.Translations)
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR REPLACE INTO OnlineMetadataTranslations (SnapshotId, Language, Country, EnglishName, LocalName, DataJson) VALUES ($snapshotId, $language, $country, $englishName, $localName, $dataJson);",
                ("$language", translation.Language), ("$country", translation.Country), ("$englishName", translation.EnglishName),
                ("$localName", translation.LocalName), ("$dataJson", translation.DataJson));
        }

        // Keyed by ProviderId and the video's Key, with later duplicates replacing earlier ones.
        // IsOfficial is stored as 1 or 0.
        foreach (var video in data.Videos)
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR REPLACE INTO OnlineMetadataVideos (SnapshotId, ProviderId, Name, VideoKey, Site, VideoType, Language, Country, Size, IsOfficial, PublishedAt) VALUES ($snapshotId, $providerId, $name, $videoKey, $site, $videoType, $language, $country, $size, $isOfficial, $publishedAt);",
                ("$providerId", video.ProviderId), ("$name", video.Name), ("$videoKey", video.Key), ("$site", video.Site),
                ("$videoType", video.VideoType), ("$language", video.Language), ("$country", video.Country),
                ("$size", video.Size), ("$isOfficial", video.IsOfficial ? 1 : 0), ("$publishedAt", video.PublishedAt));
        }

        // Keyed by ArtworkType and FilePath; for duplicates, the last entry's size and vote values
        // are kept.
        foreach (var artwork in data.Artwork.Where(value => !string.IsNullOrWhiteSpace(value.FilePath)))
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT OR REPLACE INTO OnlineMetadataArtwork (SnapshotId, ArtworkType, FilePath, Language, Width, Height, AspectRatio, VoteAverage, VoteCount) VALUES ($snapshotId, $artworkType, $filePath, $language, $width, $height, $aspectRatio, $voteAverage, $voteCount);",
                ("$artworkType", artwork.ArtworkType), ("$filePath", artwork.FilePath), ("$language", artwork.Language),
                ("$width", artwork.Width), ("$height", artwork.Height), ("$aspectRatio", artwork.AspectRatio),
                ("$voteAverage", artwork.VoteAverage), ("$voteCount", artwork.VoteCount));
        }

        // Facts with a blank Value are dropped even when Name is set. Plain INSERT keeps repeated
        // facts.
        foreach (var fact in data.Facts.Where(value => !string.IsNullOrWhiteSpace(value.Value)))
        {
            ExecuteOnlineMetadataInsert(
                connection,
                transaction,
                snapshotId,
                "INSERT INTO OnlineMetadataFacts (SnapshotId, Namespace, Name, Value, ProviderId, DisplayOrder) VALUES ($snapshotId, $namespace, $name, $value, $providerId, $displayOrder);",
                ("$namespace", fact.Namespace), ("$name", fact.Name), ("$value", fact.Value), ("$providerId", fact.ProviderId),
                ("$displayOrder", fact.DisplayOrder));
        }
    }

    /// <summary>
    /// Creates a command bound to the snapshot, adds each (name, value) pair with AddWithValue and
    /// runs it. CreateSnapshotCommand adds $snapshotId, so callers list only the other
    /// placeholders. Every placeholder in commandText needs a pair, because Microsoft.Data.Sqlite
    /// refuses to execute with an unbound parameter.
    /// </summary>
    private static void ExecuteOnlineMetadataInsert(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long snapshotId,
        string commandText,
        params (string Name, object? Value)[] parameters)
    {
        using var command = CreateSnapshotCommand(connection, transaction, commandText, snapshotId);
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs a statement whose only parameter is $snapshotId; used for the per-snapshot deletes.
    /// </summary>
    private static void ExecuteSnapshotCommand(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string commandText,
        long snapshotId)
    {
        using var command = CreateSnapshotCommand(connection, transaction, commandText, snapshotId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns a command already enlisted in the transaction with $snapshotId bound. The caller
    /// owns it and disposes it with using. Setting Transaction is required because the connection
    /// has a pending transaction whenever these helpers run.
    /// </summary>
    private static SqliteCommand CreateSnapshotCommand(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string commandText,
        long snapshotId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        command.Parameters.AddWithValue("$snapshotId", snapshotId);
        return command;
    }

    /// <summary>
    /// Turns stored date text back into a DateTime and returns null for empty or unparseable text.
    /// RoundtripKind keeps the kind encoded by 'O': text ending in Z comes back as Utc, text with
    /// an offset as Local, and text with neither as Unspecified. The null format provider means the
    /// current culture applies to non-round-trip text.
    /// </summary>
    private static DateTime? ParseOptionalDateTime(string value)
    {
        return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var result)
            ? result
            : null;
    }

    private void EnsureColumnExists(
        SqliteConnection connection,
        string columnName,
        string columnDefinition)
    {
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT COUNT(*)
FROM pragma_table_info('MediaItems')
WHERE name = $columnName;";

        command.Parameters.AddWithValue("$columnName", columnName);

        // For a single name the count is 0 or 1, since a table cannot hold two columns with the
        // same name.
        var exists = Convert.ToInt32(command.ExecuteScalar()) > 0;

        if (exists)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();

        alterCommand.CommandText =
            $"ALTER TABLE MediaItems ADD COLUMN {columnName} {columnDefinition};";

        // Existing rows read back the column's DEFAULT, and an INTEGER NULL column reads back NULL
        // for them.
        alterCommand.ExecuteNonQuery();
    }
}
