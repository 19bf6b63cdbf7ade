/*
 * Keeps web-server user accounts, their per-library category permissions and their per-item media
 * states (favorite, watched, playback position) in a local SQLite file. Each public method opens
 * its own connection through OpenConnection, which turns on foreign keys and a busy timeout. It
 * then runs one statement, or one transaction, and disposes the connection. InitializeDatabase
 * creates the folder, the three tables and two indexes, and must have run on a new file before the
 * other methods can find their tables. Dates are stored as round-trip "O" text and read back with
 * RoundtripKind, and usernames are matched through the trimmed, upper-cased NormalizedUsername
 * column.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PririFen.Models.WebServer;

namespace PririFen.Services.WebServer;

public sealed class WebUserRepository
{
    /// <summary>
    /// A null, empty or whitespace path puts the file in a PririFen folder under the per-user local
    /// application data folder. Any other path is made absolute once, here, against the current
    /// directory, so a relative "data/web.sqlite" is fixed at construction.
    /// </summary>
    public WebUserRepository(string? databasePath = null)
    {
        DatabasePath = string.IsNullOrWhiteSpace(databasePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririFen", "web-server.sqlite")
            : Path.GetFullPath(databasePath);
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Built anew on each access. ReadWriteCreate lets Open create a missing file, and Shared cache
    /// lets connections in this process share one page cache.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Shared
    }.ToString();

    public void InitializeDatabase()
    {
        // The null-forgiving operator relies on DatabasePath always being a full path with a
        // folder part. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Every CREATE uses IF NOT EXISTS, so calling this again leaves existing tables and data
        // unchanged. WAL mode is stored in the database file and so carries over to later
        // connections. Both child tables cascade on user deletion, which works only because
        // OpenConnection enables foreign_keys.
        command.CommandText = """
PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS WebUsers (
    Id TEXT PRIMARY KEY,
    Username TEXT NOT NULL,
    NormalizedUsername TEXT NOT NULL UNIQUE,
    DisplayName TEXT NOT NULL,
    PasswordHash TEXT NOT NULL,
    Role TEXT NOT NULL,
    IsEnabled INTEGER NOT NULL DEFAULT 1,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    LastLoginUtc TEXT NULL
);

CREATE TABLE IF NOT EXISTS WebUserPermissions (
    UserId TEXT NOT NULL,
    LibraryId TEXT NOT NULL,
    Category TEXT NOT NULL,
    PRIMARY KEY (UserId, LibraryId, Category),
    FOREIGN KEY (UserId) REFERENCES WebUsers(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS WebUserMediaStates (
    UserId TEXT NOT NULL,
    LibraryId TEXT NOT NULL,
    MediaItemId TEXT NOT NULL,
    IsFavorite INTEGER NOT NULL DEFAULT 0,
    IsWatched INTEGER NOT NULL DEFAULT 0,
    LastPlaybackPositionSeconds INTEGER NOT NULL DEFAULT 0,
    LastPlayedUtc TEXT NULL,
    UpdatedUtc TEXT NOT NULL,
    PRIMARY KEY (UserId, LibraryId, MediaItemId),
    FOREIGN KEY (UserId) REFERENCES WebUsers(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS IX_WebUserPermissions_LibraryCategory
    ON WebUserPermissions(LibraryId, Category);
CREATE INDEX IF NOT EXISTS IX_WebUserMediaStates_UserUpdated
    ON WebUserMediaStates(UserId, UpdatedUtc DESC);
""";
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<WebUser> GetUsers()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The column order here and in FindByUsername must match the ordinals read in ReadUser.
        command.CommandText = "SELECT Id, Username, NormalizedUsername, DisplayName, PasswordHash, Role, IsEnabled, CreatedUtc, UpdatedUtc, LastLoginUtc FROM WebUsers ORDER BY DisplayName, Username;";
        using var reader = command.ExecuteReader();
        var users = new List<WebUser>();
        while (reader.Read()) users.Add(ReadUser(reader));
        return users;
    }

    public WebUser? FindByUsername(string username)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Username, NormalizedUsername, DisplayName, PasswordHash, Role, IsEnabled, CreatedUtc, UpdatedUtc, LastLoginUtc FROM WebUsers WHERE NormalizedUsername = $username;";
        // The key passes through the same NormalizeUsername used on write, so " alice " and
        // "ALICE" find the same row. The UNIQUE constraint allows at most one match.
        command.Parameters.AddWithValue("$username", NormalizeUsername(username));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadUser(reader) : null;
    }

    /// <summary>
    /// Mutates the passed object, setting NormalizedUsername and giving both timestamps the same
    /// UtcNow, so the caller holds the stored values. LastLoginUtc is always inserted as NULL. A
    /// repeated Id or normalized username breaks a key constraint, and ExecuteNonQuery throws
    /// SqliteException.
    /// </summary>
    public void CreateUser(WebUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        user.NormalizedUsername = NormalizeUsername(user.Username);
        var now = DateTime.UtcNow;
        user.CreatedUtc = now;
        user.UpdatedUtc = now;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO WebUsers
    (Id, Username, NormalizedUsername, DisplayName, PasswordHash, Role, IsEnabled, CreatedUtc, UpdatedUtc, LastLoginUtc)
VALUES
    ($id, $username, $normalizedUsername, $displayName, $passwordHash, $role, $isEnabled, $createdUtc, $updatedUtc, NULL);
""";
        AddUserParameters(command, user);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites every column but CreatedUtc, matched by Id. An unknown Id changes no row and
    /// raises no error. Renaming to a normalized name another user already holds throws on the
    /// UNIQUE constraint.
    /// </summary>
    public void UpdateUser(WebUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        user.NormalizedUsername = NormalizeUsername(user.Username);
        // UpdatedUtc is replaced with the current time on every update, whatever the caller set.
        user.UpdatedUtc = DateTime.UtcNow;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE WebUsers SET
    Username = $username,
    NormalizedUsername = $normalizedUsername,
    DisplayName = $displayName,
    PasswordHash = $passwordHash,
    Role = $role,
    IsEnabled = $isEnabled,
    UpdatedUtc = $updatedUtc,
    LastLoginUtc = $lastLoginUtc
WHERE Id = $id;
""";
        AddUserParameters(command, user);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The user's permission and media-state rows go with it through ON DELETE CASCADE. An unknown
    /// id deletes nothing.
    /// </summary>
    public void DeleteUser(string userId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM WebUsers WHERE Id = $userId;";
        command.Parameters.AddWithValue("$userId", userId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Persists the whole object through UpdateUser, so any other unsaved changes on it are written
    /// too. UpdateUser then stamps UpdatedUtc with a fresh UtcNow, which can be slightly later than
    /// LastLoginUtc.
    /// </summary>
    public void RecordSuccessfulLogin(WebUser user)
    {
        user.LastLoginUtc = DateTime.UtcNow;
        user.UpdatedUtc = user.LastLoginUtc.Value;
        UpdateUser(user);
    }

    public IReadOnlyList<WebUserPermission> GetPermissions(string userId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UserId, LibraryId, Category FROM WebUserPermissions WHERE UserId = $userId ORDER BY LibraryId, Category;";
        command.Parameters.AddWithValue("$userId", userId);
        using var reader = command.ExecuteReader();
        var permissions = new List<WebUserPermission>();
        while (reader.Read()) permissions.Add(new WebUserPermission(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return permissions;
    }

    /// <summary>
    /// The delete and all inserts share one transaction. If an insert throws before Commit,
    /// disposing the uncommitted transaction rolls it back and the old set remains. An empty
    /// sequence clears all of the user's permissions.
    /// </summary>
    public void ReplacePermissions(string userId, IEnumerable<WebUserPermission> permissions)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM WebUserPermissions WHERE UserId = $userId;";
            delete.Parameters.AddWithValue("$userId", userId);
            delete.ExecuteNonQuery();
        }

        // Entries naming another user, or with a blank library or category, are dropped.
        // Duplicates are compared after trimming and ignoring case, with a NUL separator so
        // ("ab","c") and ("a","bc") stay distinct. The first occurrence wins: "Lib1 "/"Movies"
        // then "lib1"/"MOVIES" stores only "Lib1"/"Movies".
        foreach (var permission in permissions.Where(value => value.UserId.Equals(userId, StringComparison.Ordinal)
                                                              && !string.IsNullOrWhiteSpace(value.LibraryId)
                                                              && !string.IsNullOrWhiteSpace(value.Category))
                     .DistinctBy(value => value.LibraryId.Trim() + "\0" + value.Category.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO WebUserPermissions (UserId, LibraryId, Category) VALUES ($userId, $libraryId, $category);";
            insert.Parameters.AddWithValue("$userId", userId);
            insert.Parameters.AddWithValue("$libraryId", permission.LibraryId.Trim());
            insert.Parameters.AddWithValue("$category", permission.Category.Trim());
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public WebUserMediaState? GetMediaState(string userId, string libraryId, string mediaItemId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UserId, LibraryId, MediaItemId, IsFavorite, IsWatched, LastPlaybackPositionSeconds, LastPlayedUtc, UpdatedUtc FROM WebUserMediaStates WHERE UserId = $userId AND LibraryId = $libraryId AND MediaItemId = $mediaItemId;";
        command.Parameters.AddWithValue("$userId", userId);
        command.Parameters.AddWithValue("$libraryId", libraryId);
        command.Parameters.AddWithValue("$mediaItemId", mediaItemId);
        using var reader = command.ExecuteReader();
        // Returns null when no row exists for that user, library and item.
        return reader.Read() ? ReadMediaState(reader) : null;
    }

    public IReadOnlyList<WebUserMediaState> GetMediaStates(string userId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // There is no ORDER BY, so the order of the returned states is not fixed.
        command.CommandText = "SELECT UserId, LibraryId, MediaItemId, IsFavorite, IsWatched, LastPlaybackPositionSeconds, LastPlayedUtc, UpdatedUtc FROM WebUserMediaStates WHERE UserId = $userId;";
        command.Parameters.AddWithValue("$userId", userId);
        using var reader = command.ExecuteReader();
        var states = new List<WebUserMediaState>();
        while (reader.Read()) states.Add(ReadMediaState(reader));
        return states;
    }

    /// <summary>
    /// Upsert keyed on (UserId, LibraryId, MediaItemId). The first save inserts a row, and later
    /// saves overwrite both flags, the position and both dates. The caller's object is modified in
    /// place.
    /// </summary>
    public void SaveMediaState(WebUserMediaState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Negative positions clamp to zero: -15 is stored as 0, while 90 is kept.
        state.LastPlaybackPositionSeconds = Math.Max(0, state.LastPlaybackPositionSeconds);
        state.UpdatedUtc = DateTime.UtcNow;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO WebUserMediaStates
    (UserId, LibraryId, MediaItemId, IsFavorite, IsWatched, LastPlaybackPositionSeconds, LastPlayedUtc, UpdatedUtc)
VALUES
    ($userId, $libraryId, $mediaItemId, $isFavorite, $isWatched, $position, $lastPlayedUtc, $updatedUtc)
ON CONFLICT (UserId, LibraryId, MediaItemId) DO UPDATE SET
    IsFavorite = excluded.IsFavorite,
    IsWatched = excluded.IsWatched,
    LastPlaybackPositionSeconds = excluded.LastPlaybackPositionSeconds,
    LastPlayedUtc = excluded.LastPlayedUtc,
    UpdatedUtc = excluded.UpdatedUtc;
""";
        command.Parameters.AddWithValue("$userId", state.UserId);
        command.Parameters.AddWithValue("$libraryId", state.LibraryId);
        command.Parameters.AddWithValue("$mediaItemId", state.MediaItemId);
        command.Parameters.AddWithValue("$isFavorite", state.IsFavorite ? 1 : 0);
        command.Parameters.AddWithValue("$isWatched", state.IsWatched ? 1 : 0);
        command.Parameters.AddWithValue("$position", state.LastPlaybackPositionSeconds);
        // A null LastPlayedUtc becomes DBNull, which leaves the column NULL.
        command.Parameters.AddWithValue("$lastPlayedUtc", FormatOptionalDate(state.LastPlayedUtc));
        // UpdatedUtc comes from UtcNow, so the "O" text ends in Z and reads back with Kind Utc.
        command.Parameters.AddWithValue("$updatedUtc", state.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Trim, then invariant upper-casing, so matching does not depend on surrounding spaces or the
    /// current culture: " bob " becomes "BOB".
    /// </summary>
    public static string NormalizeUsername(string username) => username.Trim().ToUpperInvariant();

    /// <summary>
    /// The caller owns the returned connection and must dispose it. SQLite keeps foreign_keys per
    /// connection, so each new connection must set it again for the cascades to fire. busy_timeout
    /// makes a locked database wait up to 5000 ms before the call fails as busy.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Username and DisplayName are trimmed on write, and Role is stored as its enum name for
    /// ReadUser to parse. CreatedUtc and UpdatedUtc are formatted as they stand, while LastLoginUtc
    /// goes through FormatOptionalDate and is converted to UTC.
    /// </summary>
    private static void AddUserParameters(SqliteCommand command, WebUser user)
    {
        command.Parameters.AddWithValue("$id", user.Id);
        command.Parameters.AddWithValue("$username", user.Username.Trim());
        command.Parameters.AddWithValue("$normalizedUsername", user.NormalizedUsername);
        command.Parameters.AddWithValue("$displayName", user.DisplayName.Trim());
        command.Parameters.AddWithValue("$passwordHash", user.PasswordHash);
        command.Parameters.AddWithValue("$role", user.Role.ToString());
        command.Parameters.AddWithValue("$isEnabled", user.IsEnabled ? 1 : 0);
        command.Parameters.AddWithValue("$createdUtc", user.CreatedUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updatedUtc", user.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$lastLoginUtc", FormatOptionalDate(user.LastLoginUtc));
    }

    /// <summary>
    /// Role text that names no WebUserRole member falls back to the enum's default value instead of
    /// throwing. A NULL LastLoginUtc maps to null.
    /// </summary>
    private static WebUser ReadUser(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        Username = reader.GetString(1),
        NormalizedUsername = reader.GetString(2),
        DisplayName = reader.GetString(3),
        PasswordHash = reader.GetString(4),
        Role = Enum.TryParse<WebUserRole>(reader.GetString(5), out var parsedRole) ? parsedRole : default,
        IsEnabled = reader.GetInt32(6) != 0,
        CreatedUtc = ParseDate(reader.GetString(7)),
        UpdatedUtc = ParseDate(reader.GetString(8)),
        LastLoginUtc = reader.IsDBNull(9) ? null : ParseDate(reader.GetString(9))
    };

    /// <summary>
    /// The ordinals follow the SELECT column lists in GetMediaState and GetMediaStates. Only
    /// LastPlayedUtc may be NULL.
    /// </summary>
    private static WebUserMediaState ReadMediaState(SqliteDataReader reader) => new()
    {
        UserId = reader.GetString(0),
        LibraryId = reader.GetString(1),
        MediaItemId = reader.GetString(2),
        IsFavorite = reader.GetInt32(3) != 0,
        IsWatched = reader.GetInt32(4) != 0,
        LastPlaybackPositionSeconds = reader.GetInt32(5),
        LastPlayedUtc = reader.IsDBNull(6) ? null : ParseDate(reader.GetString(6)),
        UpdatedUtc = ParseDate(reader.GetString(7))
    };

    /// <summary>
    /// RoundtripKind restores Kind from the text: a trailing Z gives Utc, an offset gives a Local
    /// value, and neither gives Unspecified.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// ToUniversalTime treats an Unspecified value as local, so a 12:00 value written on a UTC+2
    /// machine is stored as 10:00Z.
    /// </summary>
    private static object FormatOptionalDate(DateTime? value) =>
        value.HasValue ? value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;
}
