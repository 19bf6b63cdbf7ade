/*
 * Handles the library, genre, import-mask, language, metadata and update parts of the settings
 * window. Every handler edits the shared _config object in place and persists it through
 * _configService.Save, and HasChanges becomes the window's DialogResult on close. Library work
 * first runs NormalizeLibraries so that Ids, names and LibraryRoot are consistent before a library
 * is picked or shown. Status, size and item counts are read live from disk and from each library's
 * database. Duplicate detection merges the items of every library's database into candidates and
 * groups them, first by title and then by size and duration.
 */
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    private void UpdateLanguageSettingsDisplay()
    {
        // Selects the configured UI language when a case-insensitive match exists; otherwise it
        // falls back to the first available language's code.
        var availableLanguages = _languageService.GetAvailableLanguages();
        UiLanguageComboBox.ItemsSource = availableLanguages;
        UiLanguageComboBox.SelectedValue = availableLanguages.Any(language => language.Code.Equals(_config.UiLanguage, StringComparison.OrdinalIgnoreCase))
            ? _config.UiLanguage
            : availableLanguages.First().Code;
        // A blank configured metadata language shows as "cs-CZ" rather than leaving the box
        // unselected.
        SetComboBoxValue(MetadataLanguageByUiComboBox, string.IsNullOrWhiteSpace(_config.MetadataLanguage) ? "cs-CZ" : _config.MetadataLanguage);
    }

    private void SaveMetadataSettingsFromForm()
    {
        // Each combo box read passes the same default that the display side assumes, and the API
        // keys are trimmed so stray whitespace from pasting is not stored.
        _config.MetadataProvider = GetSelectedComboBoxText(MetadataProviderComboBox, "TMDb");
        _config.MetadataLanguage = GetSelectedComboBoxText(MetadataLanguageComboBox, "cs-CZ");
        _config.TmdbApiKey = TmdbApiKeyTextBox.Text.Trim();
        _config.OmdbApiKey = OmdbApiKeyTextBox.Text.Trim();
        _configService.Save(_config);
        HasChanges = true;
    }

    private void AddGenreButton_Click(object sender, RoutedEventArgs e)
    {
        var genre = NewGenreTextBox.Text.Trim();
        // Blank input is ignored silently.
        if (string.IsNullOrWhiteSpace(genre))
        {
            return;
        }

        // The box is cleared and genres are saved only when AddGenre reports true, so a rejected
        // entry stays in the text box.
        if (AddGenre(genre))
        {
            NewGenreTextBox.Text = "";
            SaveGenres();
            AddStatusMessage(Format("Settings.Status.GenreAdded", genre));
        }
    }

    private void RemoveGenreButton_Click(object sender, RoutedEventArgs e)
    {
        if (GenreListBox.SelectedItem is not string selectedGenre)
        {
            return;
        }

        // Removes every casing variant of the selected genre, so "Drama" and "drama" both go.
        _config.Genres.RemoveAll(genre => genre.Equals(selectedGenre, StringComparison.OrdinalIgnoreCase));
        SaveGenres();
        AddStatusMessage(Format("Settings.Status.GenreRemoved", selectedGenre));
    }

    private void ImportGenresFromLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedLibrary = GetSelectedMaintenanceLibrary();
        if (selectedLibrary == null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        // Points LibraryRoot at the chosen library before GetDatabasePath is called;
        // InitializeLibrary uses the same order.
        _config.LibraryRoot = selectedLibrary.RootPath;
        var databasePath = GetDatabasePath();
        if (!File.Exists(databasePath))
        {
            AddStatusMessage(T("Settings.Status.DatabaseMissing"));
            return;
        }

        try
        {
            var databaseService = new DatabaseService(databasePath);
            var importedGenreCount = 0;
            // Each item's genre text is split into separate genres. Only genres for which AddGenre
            // returns true are counted, so the reported number can be lower than the number of
            // genres read.
            foreach (var genre in databaseService
                         .GetAllMediaItems()
                         .SelectMany(item => SplitGenres(item.Genre)))
            {
                if (AddGenre(genre))
                {
                    importedGenreCount++;
                }
            }

            // If an exception is thrown mid-loop, genres already added stay in _config.Genres, but
            // this save is skipped.
            SaveGenres();
            AddStatusMessage(Format("Settings.Status.GenresImported", importedGenreCount));
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.GenresImportFailed", ex.Message));
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a modal WPF window and tells the caller whether anything was
        // saved.
        DialogResult = HasChanges;
    }

    private async Task RunSettingsOperationAsync(string message, Action operation)
    {
        // The controls stay disabled until the finally block, which re-enables them even when the
        // operation throws; the exception still reaches the awaiting caller.
        SetSettingsOperationInProgress(true, message);

        try
        {
            // The short await returns control to the dispatcher so the disabled buttons and
            // progress text can render before the operation runs and occupies the UI thread.
            await Task.Delay(50);
            operation();
        }
        finally
        {
            SetSettingsOperationInProgress(false, string.Empty);
        }
    }

    /// <summary>
    /// Async overload: the operation is awaited inside the same disable/re-enable bracket.
    /// </summary>
    private async Task RunSettingsOperationAsync(string message, Func<Task> operation)
    {
        SetSettingsOperationInProgress(true, message);

        try
        {
            await Task.Delay(50);
            await operation();
        }
        finally
        {
            SetSettingsOperationInProgress(false, string.Empty);
        }
    }

    private void SaveImportMasksButton_Click(object sender, RoutedEventArgs e)
    {
        SaveImportMasksFromGrid();
        _configService.Save(_config);
        HasChanges = true;
        AddStatusMessage(T("Settings.ImportMasks.Saved"));
    }

    private void DeleteImportMaskButton_Click(object sender, RoutedEventArgs e)
    {
        if (ImportMasksDataGrid.SelectedItem is not ImportMask selectedMask)
        {
            return;
        }

        // Commits any pending row edit before the item is removed from the bound list.
        ImportMasksDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _config.ImportMasks.Remove(selectedMask);
        RefreshImportMaskList();
    }

    private void RestoreDefaultImportMasksButton_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the whole mask list with a fresh default set, discarding edits. Nothing is
        // saved here; persistence happens through the Save button.
        _config.ImportMasks = ConfigService.CreateDefaultImportMasks();
        RefreshImportMaskList();
        AddStatusMessage(T("Settings.ImportMasks.DefaultsRestored"));
    }

    private async Task CheckForUpdatesAsync()
    {
        var updateService = new UpdateService();
        var result = await updateService.CheckForUpdatesAsync(
            _config.UpdateSource,
            _config.UpdateChannel,
            _config.FallbackUpdateSource);

        // The check time is recorded and saved whatever the result, including failures.
        _config.LastUpdateCheck = DateTime.Now;
        _configService.Save(_config);
        UpdateInfoSettingsDisplay();
        AddStatusMessage(GetUpdateCheckMessage(result));

        // The user is prompted only when the service reports an available update.
        if (result.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return;
        }

        var shouldDownload = ShowUpdatePrompt(
            Format("Settings.Updates.DownloadPrompt", result.AvailableVersion),
            T("Settings.Updates.DownloadPrompt.Title"));

        if (!shouldDownload)
        {
            return;
        }

        await DownloadUpdatesAndRestartAsync(updateService);
    }

    private async Task DownloadUpdatesAndRestartAsync(UpdateService updateService)
    {
        // Switches the shared progress bar from indeterminate to determinate at 0%.
        SetDownloadProgress(0);
        AddStatusMessage(T("Settings.Updates.Downloading"));

        var progressWindow = new UpdateProgressWindow(
            T("Settings.Updates.DownloadPrompt.Title"),
            T("Settings.Updates.Downloading"))
        {
            Owner = this
        };
        progressWindow.Show();

        var result = await updateService.DownloadUpdatesAndRestartAsync(
            _config.UpdateSource,
            _config.UpdateChannel,
            _config.FallbackUpdateSource,
            progress => Dispatcher.Invoke(() =>
            {
                SetDownloadProgress(progress);
                progressWindow.SetProgress(progress);
            }));

        progressWindow.Close();

        // A message is added only when the download call's status is anything other than
        // UpdateAvailable.
        if (result.Status != UpdateCheckStatus.UpdateAvailable)
        {
            AddStatusMessage(GetUpdateCheckMessage(result));
        }
    }

    private void SetSettingsOperationInProgress(bool isInProgress, string message)
    {
        // Every listed maintenance and update button is disabled while an operation runs. When the
        // operation ends, the bar collapses and the caller's empty message clears the text.
        InitializeDatabaseButton.IsEnabled = !isInProgress;
        ScanLibraryButton.IsEnabled = !isInProgress;
        CheckDuplicatesButton.IsEnabled = !isInProgress;
        RestorePortableMetadataButton.IsEnabled = !isInProgress;
        BatchOperationQueueButton.IsEnabled = !isInProgress;
        BatchRemuxButton.IsEnabled = !isInProgress;
        LibraryIntegrityButton.IsEnabled = !isInProgress;
        AddLibraryButton.IsEnabled = !isInProgress;
        EditLibraryButton.IsEnabled = !isInProgress;
        RemoveLibraryButton.IsEnabled = !isInProgress;
        SaveLibrariesButton.IsEnabled = !isInProgress;
        CleanupPostersButton.IsEnabled = !isInProgress;
        GenerateThumbnailsButton.IsEnabled = !isInProgress;
        RegenerateThumbnailsButton.IsEnabled = !isInProgress;
        RefreshSeriesMetadataButton.IsEnabled = !isInProgress;
        CheckUpdatesButton.IsEnabled = !isInProgress;
        CheckExternalToolsButton.IsEnabled = !isInProgress;
        SettingsProgressBar.Visibility = isInProgress ? Visibility.Visible : Visibility.Collapsed;
        SettingsProgressBar.IsIndeterminate = isInProgress;
        SettingsProgressTextBlock.Text = message;
    }

    private void SetDownloadProgress(int progress)
    {
        SettingsProgressBar.Visibility = Visibility.Visible;
        SettingsProgressBar.IsIndeterminate = false;
        // Clamps progress into 0–100, so a report of 120 shows as 100 and -5 as 0.
        SettingsProgressBar.Value = Math.Clamp(progress, 0, 100);
        SettingsProgressTextBlock.Text = Format("Settings.Updates.DownloadProgress", Math.Clamp(progress, 0, 100));
    }

    private void SaveLibrarySettingsFromForm()
    {
        NormalizeLibraries();
        _configService.Save(_config);
        HasChanges = true;
        // Passes the current grid selection so the refresh keeps it selected.
        RefreshLibraryList(LibraryDataGrid.SelectedItem as MediaLibraryConfig);
        RefreshDlnaLibraryShares();
        RefreshWebLibraryShares();
        UpdateLibraryRootDisplay();
        AddStatusMessage(T("Settings.Library.Status.Saved"));
    }

    private void RefreshLibraryList(MediaLibraryConfig? selectedLibrary = null)
    {
        NormalizeLibraries();
        RefreshLibraryStatuses();
        // Clearing ItemsSource before reassigning the same list forces the grid to re-read items
        // and refreshed status fields; assigning the same reference alone is not treated as a
        // change.
        LibraryDataGrid.ItemsSource = null;
        LibraryDataGrid.ItemsSource = _config.Libraries;
        // Selection falls back from the requested library, to the first enabled one, to the first
        // of any kind. An empty list leaves nothing selected.
        var library = selectedLibrary
                      ?? _config.Libraries.FirstOrDefault(library => library.IsEnabled)
                      ?? _config.Libraries.FirstOrDefault();
        if (library != null)
        {
            LibraryDataGrid.SelectedItem = library;
            LibraryDataGrid.ScrollIntoView(library);
        }
    }

    private void RefreshLibraryStatuses()
    {
        foreach (var library in _config.Libraries)
        {
            RefreshLibraryStatus(library);
        }
    }

    private void RefreshLibraryStatus(MediaLibraryConfig library)
    {
        // The database is treated as present only when the root folder also exists.
        library.IsPathAvailable = !string.IsNullOrWhiteSpace(library.RootPath) && Directory.Exists(library.RootPath);
        library.PathStatusText = library.IsPathAvailable
            ? T("Settings.Library.Status.PathAvailable")
            : T("Settings.Library.Status.PathMissing");

        var databasePath = library.DatabasePath;
        library.DatabaseExists = library.IsPathAvailable && File.Exists(databasePath);
        library.DatabaseStatusText = library.DatabaseExists
            ? T("Settings.Library.Status.DatabaseExists")
            : T("Settings.Library.Status.DatabaseMissing");

        // Counts reset first so a missing database shows "-". The count loads every item from the
        // database. Only I/O, access and SQLite errors become "unavailable"; other exceptions
        // propagate.
        library.ItemCount = 0;
        library.ItemCountText = "-";
        if (library.DatabaseExists)
        {
            try
            {
                var databaseService = new DatabaseService(databasePath);
                library.ItemCount = databaseService.GetAllMediaItems().Count;
                library.ItemCountText = library.ItemCount.ToString();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException)
            {
                library.ItemCountText = T("Settings.Library.Status.Unavailable");
            }
        }

        // The size walks the whole folder tree on every refresh, so refresh time grows with the
        // number of files.
        library.LibrarySizeBytes = library.IsPathAvailable
            ? CalculateDirectorySize(library.RootPath)
            : 0;
        library.LibrarySizeText = library.IsPathAvailable
            ? FormatFileSize(library.LibrarySizeBytes)
            : "-";
    }

    private static long CalculateDirectorySize(string directoryPath)
    {
        try
        {
            long totalSize = 0;
            // IgnoreInaccessible skips folders that cannot be opened instead of aborting the
            // recursive walk.
            var enumerationOptions = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                ReturnSpecialDirectories = false
            };

            foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*", enumerationOptions))
            {
                // A file that vanishes or is locked between enumeration and FileInfo is skipped
                // rather than failing the total.
                try
                {
                    totalSize += new FileInfo(filePath).Length;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return totalSize;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Negative input is shown as 0 B. Each step divides by 1024 until the value is below 1024
        // or TB is reached. For example, 1536 gives "1.5 KB" and 500 gives "500 B", with no
        // decimals for plain bytes.
        var value = (double)Math.Max(0, bytes);
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{value:0} {units[unitIndex]}"
            : $"{value:0.##} {units[unitIndex]}";
    }

    private void NormalizeLibraries()
    {
        // Creates an empty list when none is stored. A list that is still empty, with a
        // LibraryRoot set, becomes one enabled library built from that path.
        _config.Libraries ??= [];

        if (_config.Libraries.Count == 0 && !string.IsNullOrWhiteSpace(_config.LibraryRoot))
        {
            _config.Libraries.Add(new MediaLibraryConfig
            {
                Name = CreateLibraryDisplayName(_config.LibraryRoot),
                RootPath = _config.LibraryRoot,
                IsEnabled = true
            });
        }

        foreach (var library in _config.Libraries)
        {
            // Ids are generated only when blank, so repeated calls keep existing Ids stable.
            if (string.IsNullOrWhiteSpace(library.Id))
            {
                library.Id = Guid.NewGuid().ToString();
            }

            library.Name = string.IsNullOrWhiteSpace(library.Name)
                ? CreateLibraryDisplayName(library.RootPath)
                : library.Name.Trim();
            library.RootPath = library.RootPath.Trim();
        }

        // LibraryRoot becomes the first enabled library with a path, else the first library with
        // any path, else an empty string.
        _config.LibraryRoot = _config.Libraries.FirstOrDefault(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.RootPath))?.RootPath
                              ?? _config.Libraries.FirstOrDefault(library => !string.IsNullOrWhiteSpace(library.RootPath))?.RootPath
                              ?? "";
    }

    private static MediaLibraryConfig CloneLibrary(MediaLibraryConfig library)
    {
        // Only the five stored settings are copied; status fields such as IsPathAvailable and
        // ItemCount start at their defaults in the copy.
        return new MediaLibraryConfig
        {
            Id = library.Id,
            Name = library.Name,
            RootPath = library.RootPath,
            IsEnabled = library.IsEnabled,
            IsReadOnly = library.IsReadOnly
        };
    }

    private MediaLibraryConfig? GetSelectedMaintenanceLibrary()
    {
        NormalizeLibraries();

        // An enabled grid selection with a path wins. Otherwise exactly one enabled library is
        // auto-selected and returned. Zero or several yield null, so callers ask the user to
        // choose.
        if (LibraryDataGrid.SelectedItem is MediaLibraryConfig selectedLibrary
            && selectedLibrary.IsEnabled
            && !string.IsNullOrWhiteSpace(selectedLibrary.RootPath))
        {
            return selectedLibrary;
        }

        var enabledLibraries = _config.Libraries
            .Where(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.RootPath))
            .ToList();

        if (enabledLibraries.Count == 1)
        {
            LibraryDataGrid.SelectedItem = enabledLibraries[0];
            return enabledLibraries[0];
        }

        return null;
    }

    private static List<DuplicateMediaItemRow> FindDuplicateMediaRows(
        IReadOnlyCollection<MediaLibraryConfig> libraries,
        string exactMatchText,
        string technicalMatchText)
    {
        var candidates = new List<DuplicateCandidate>();
        foreach (var library in libraries)
        {
            // Libraries without an existing database, or whose database throws I/O, access or
            // SQLite errors, are skipped without notice.
            if (string.IsNullOrWhiteSpace(library.DatabasePath) || !File.Exists(library.DatabasePath))
            {
                continue;
            }

            List<MediaItem> items;
            try
            {
                items = new PririFen.Database.DatabaseService(library.DatabasePath).GetAllMediaItems();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException)
            {
                continue;
            }

            foreach (var item in items)
            {
                // A blank title falls back to the file name without extension. An item with no
                // usable title, size or duration can never match, so it is dropped.
                var title = string.IsNullOrWhiteSpace(item.Title) ? Path.GetFileNameWithoutExtension(item.RelativePath) : item.Title.Trim();
                var normalizedTitle = NormalizeDuplicateText(title);
                if (string.IsNullOrWhiteSpace(normalizedTitle) && item.FileSize <= 0 && item.DurationSeconds <= 0)
                {
                    continue;
                }

                candidates.Add(new DuplicateCandidate(
                    $"{library.Id}:{item.Id}",
                    library.Name,
                    title,
                    item.RelativePath,
                    item.FileSize,
                    item.DurationSeconds,
                    normalizedTitle));
            }
        }

        var rows = new List<DuplicateMediaItemRow>();
        var groupedCandidateIds = new HashSet<string>(StringComparer.Ordinal);
        var groupNumber = 1;

        // First pass: items whose normalized titles are equal are grouped. A group is kept only if
        // it spans at least two distinct library names (case-insensitive); copies inside a single
        // library are not reported. Every member of a kept group is recorded so the second pass
        // cannot list it again.
        foreach (var group in candidates
                     .Where(candidate => !string.IsNullOrWhiteSpace(candidate.NormalizedTitle))
                     .GroupBy(candidate => candidate.NormalizedTitle)
                     .Where(group => group.Select(candidate => candidate.LibraryName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() > 1)
                     .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                     .ToList())
        {
            var groupRows = CreateDuplicateRows(groupNumber, exactMatchText, group);
            rows.AddRange(groupRows);
            foreach (var candidate in group)
            {
                groupedCandidateIds.Add(candidate.UniqueId);
            }
            groupNumber++;
        }

        // Second pass over the remaining items: exact file size plus a three-second duration
        // bucket form the key. Keys sort as text, so "1000|40" comes before "200|40". Group
        // numbers continue from the first pass.
        foreach (var group in candidates
                     .Where(candidate => !groupedCandidateIds.Contains(candidate.UniqueId) && (candidate.FileSize > 0 || candidate.DurationSeconds > 0))
                     .GroupBy(candidate => $"{candidate.FileSize}|{GetDurationBucket(candidate.DurationSeconds)}")
                     .Where(group => group.Select(candidate => candidate.LibraryName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() > 1)
                     .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                     .ToList())
        {
            rows.AddRange(CreateDuplicateRows(groupNumber, technicalMatchText, group));
            groupNumber++;
        }

        return rows;
    }

    private static IEnumerable<DuplicateMediaItemRow> CreateDuplicateRows(
        int groupNumber,
        string matchType,
        IEnumerable<DuplicateCandidate> candidates)
    {
        // Rows within a group are ordered by library name, then title.
        return candidates
            .OrderBy(candidate => candidate.LibraryName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(candidate => candidate.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(candidate => new DuplicateMediaItemRow
            {
                GroupNumber = groupNumber,
                MatchType = matchType,
                LibraryName = candidate.LibraryName,
                Title = candidate.Title,
                RelativePath = candidate.RelativePath,
                FileSize = candidate.FileSize,
                FileSizeText = FormatFileSize(candidate.FileSize),
                DurationSeconds = candidate.DurationSeconds,
                DurationText = FormatDuration(candidate.DurationSeconds)
            });
    }

    private static string NormalizeDuplicateText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Every character that is not a letter or digit becomes a space and letters are lowered;
        // runs of spaces then collapse. For example, "The.Matrix (1999)" becomes "the matrix
        // 1999".
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }

        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static int GetDurationBucket(int durationSeconds)
    {
        // Non-positive durations share bucket 0. Otherwise seconds are divided by 3 and rounded:
        // 5400 and 5401 both give 1800, but 5402 gives 1801. Near-equal durations that straddle a
        // boundary therefore land in different buckets.
        return durationSeconds <= 0 ? 0 : (int)Math.Round(durationSeconds / 3.0, MidpointRounding.AwayFromZero);
    }

    private static string FormatDuration(int durationSeconds)
    {
        if (durationSeconds <= 0)
        {
            return "-";
        }

        // Durations of an hour or more show hours without a day rollover: 3725 gives "1:02:05" and
        // 90000 gives "25:00:00". Shorter ones give "2:05" for 125.
        var span = TimeSpan.FromSeconds(durationSeconds);
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    private static string CreateLibraryDisplayName(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return "Library";
        }

        // Trailing separators are trimmed so "D:\Movies\" yields "Movies". When no final segment
        // remains, as for a drive root, the untrimmed path is used.
        var directoryName = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(directoryName) ? rootPath : directoryName;
    }

    private void InitializeLibrary()
    {
        // The config is normalized and saved before a library is chosen, so generated Ids and
        // names persist even when no library can be selected.
        NormalizeLibraries();
        _configService.Save(_config);
        var selectedLibrary = GetSelectedMaintenanceLibrary();
        if (selectedLibrary == null)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFolderFirst"));
            return;
        }

        // This LibraryRoot assignment is made after the save above and is not persisted by this
        // method.
        _config.LibraryRoot = selectedLibrary.RootPath;

        try
        {
            // CreateDirectory does nothing for an existing folder. HasChanges is set only after
            // the folders and the database are initialized; any failure is reported as a status
            // message.
            Directory.CreateDirectory(_config.LibraryRoot);
            CreateLibraryFolders();

            var databasePath = GetDatabasePath();
            var databaseService = new DatabaseService(databasePath);
            databaseService.InitializeDatabase();

            HasChanges = true;
            AddStatusMessage(Format("Settings.Status.LibraryPrepared", _config.LibraryRoot));
            AddStatusMessage(Format("Settings.Status.DatabaseInitialized", databasePath));
        }
        catch (Exception ex)
        {
            AddStatusMessage(Format("Settings.Status.LibraryInitializeFailed", ex.Message));
        }
    }
}
