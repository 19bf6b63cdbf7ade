/*
 * Holds the state and handlers of the settings window. The constructor loads one AppConfig into
 * _config and fills every tab from it. Edits change that object in memory, and each save passes
 * the whole object to ConfigService.Save, then usually sets HasChanges. Remux and integrity jobs
 * go through a static BatchOperationQueueService shared across windows; each window attaches a
 * JobChanged handler and detaches it on Closed. DLNA sharing rows merge the window's current
 * selections, the configured shares and the categories read from each library's database.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using PririFen.Services.WebServer;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    private readonly ConfigService _configService = new();
    private readonly LanguageService _languageService = new();
    private readonly WebUserRepository _webUserRepository = new();
    /// <summary>
    /// Built in the constructor from the same repository instance as _webUserRepository.
    /// </summary>
    private readonly WebAccountService _webAccountService;
    /// <summary>
    /// Loaded once per window. Each Save call writes this whole object, so unsaved in-memory edits
    /// from another tab, such as added or removed libraries, reach disk with it.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Rebuilt by RefreshDlnaLibraryShares, which reads the old rows by LibraryId to keep the
    /// window's checkbox state.
    /// </summary>
    private List<DlnaLibraryShareRow> _dlnaLibraryShareRows = [];
    private List<WebLibraryShareRow> _webLibraryShareRows = [];
    private CancellationTokenSource? _dlnaCompatibilityCancellation;

    public SettingsWindow()
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        // Must run before the display methods below, since they all read _config.
        _config = _configService.Load();
        _webAccountService = new WebAccountService(_webUserRepository);
        RefreshLibraryList();
        UpdateLibraryRootDisplay();
        GenreListBox.ItemsSource = _config.Genres;
        RefreshImportMaskList();
        UpdateMetadataSettingsDisplay();
        UpdateThumbnailSettingsDisplay();
        UpdatePlaybackSettingsDisplay();
        UpdateLanguageSettingsDisplay();
        UpdateUpdateSettingsDisplay();
        UpdateInfoSettingsDisplay();
        UpdateDlnaSettingsDisplay();
        UpdateWebServerSettingsDisplay();
        // Called for its side effect: it creates or reuses the shared queue and attaches this
        // window's JobChanged handler, so RefreshBatchJobs then lists the live jobs.
        GetBatchOperationQueue();
        RefreshBatchJobs();
        // Detaches the handler so the static queue stops calling into a closed window.
        Closed += (_, _) => UnsubscribeBatchOperationQueue();
    }

    /// <summary>
    /// Set to true by saves, a completed batch job or a portable metadata recovery that may have
    /// changed the database; nothing here resets it to false.
    /// </summary>
    public bool HasChanges { get; private set; }

    private string T(string key) => _languageService.Translate(key);

    /// <summary>
    /// The translated text is the format pattern, so it needs at least as many values as it has
    /// placeholders, or string.Format throws FormatException.
    /// </summary>
    private string Format(string key, params object[] values) => string.Format(T(key), values);

    private void AddStatusMessage(string message)
    {
        // Prefixes a 24-hour timestamp, for example "14:03:07  Saved", and scrolls so the newest
        // line stays visible.
        StatusTextBox.AppendText($"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}");
        StatusTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Editable boxes take the text directly. Otherwise the first ComboBoxItem whose Content
    /// matches, ignoring case, is selected; with no match SelectedItem becomes null and the
    /// selection is cleared.
    /// </summary>
    private static void SetComboBoxValue(ComboBox comboBox, string value)
    {
        if (comboBox.IsEditable)
        {
            comboBox.Text = value;
            return;
        }

        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetSelectedComboBoxText(ComboBox comboBox, string fallback)
    {
        // A non-editable box with no selection yields "", so blank or whitespace text falls back,
        // and any other text is trimmed.
        string text = comboBox.IsEditable ? comboBox.Text : (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
    }

    private static void SetComboBoxTagOrContentValue(ComboBox comboBox, string value)
    {
        // Tag wins over Content when set, so an item tagged "Thorough" matches that stored value
        // whatever text it displays.
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals((item.Tag ?? item.Content)?.ToString(), value, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetSelectedComboBoxTagOrContentValue(ComboBox comboBox, string fallback)
    {
        // Falls back when nothing is selected or the item has neither Tag nor Content.
        return comboBox.SelectedItem is ComboBoxItem item ? (item.Tag ?? item.Content)?.ToString() ?? fallback : fallback;
    }

    private string GetDatabasePath() => Path.Combine(_config.LibraryRoot, "database.sqlite");

    private void UpdateLibraryRootDisplay() => LibraryRootTextBlock.Text = _config.LibraryRoot;

    /// <summary>
    /// "g" is the culture's short date and short time; a missing check shows "-".
    /// </summary>
    private void UpdateInfoSettingsDisplay() => LastUpdateCheckTextBlock.Text = _config.LastUpdateCheck?.ToString("g") ?? "-";

    private void AddLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new LibraryEditWindow(new MediaLibraryConfig(), true) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // The list change stays in memory until the next Save of _config.
            _config.Libraries.Add(window.Library);
            RefreshLibraryList(window.Library);
        }
    }

    private void EditLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryDataGrid.SelectedItem is not MediaLibraryConfig library)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        // Edits a clone, so a cancelled dialog leaves the listed library untouched. On OK the
        // clone's result replaces it at the same index.
        var window = new LibraryEditWindow(CloneLibrary(library), false) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _config.Libraries[_config.Libraries.IndexOf(library)] = window.Library;
            RefreshLibraryList(window.Library);
        }
    }

    private void RemoveLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryDataGrid.SelectedItem is MediaLibraryConfig library)
        {
            // Only removed in memory; it is written with the next Save of _config.
            _config.Libraries.Remove(library);
            RefreshLibraryList();
        }
    }

    private void SaveLibrariesButton_Click(object sender, RoutedEventArgs e)
    {
        SaveLibrarySettingsFromForm();
    }

    private async void InitializeDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", InitializeLibrary);
        // Keeps the previously selected library selected after the refresh.
        RefreshLibraryList(LibraryDataGrid.SelectedItem as MediaLibraryConfig);
    }

    private async void ScanLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", ScanLibrary);
        RefreshLibraryList(LibraryDataGrid.SelectedItem as MediaLibraryConfig);
    }

    private async void CheckDuplicatesButton_Click(object sender, RoutedEventArgs e)
    {
        List<DuplicateMediaItemRow> rows = [];
        // Snapshot of enabled libraries, taken before the await so later list edits do not affect
        // this run.
        List<MediaLibraryConfig> libraries = _config.Libraries.Where(library => library.IsEnabled).ToList();
        await RunSettingsOperationAsync("", () => rows = FindDuplicateMediaRows(
            libraries, T("Settings.Duplicates.ExactMatch"), T("Settings.Duplicates.TechnicalMatch")));
        // Group count is the number of distinct GroupNumber values. For example, rows in groups 1,
        // 1 and 2 give 2 groups and 3 items. The dialog opens even when no rows were found.
        string summary = Format("Settings.Duplicates.Summary", rows.Select(row => row.GroupNumber).Distinct().Count(), rows.Count);
        AddStatusMessage(summary);
        new DuplicateCheckWindow(rows, summary) { Owner = this }.ShowDialog();
    }

    private async void CleanupPostersButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", CleanupUnusedPosters);
    }

    private async void GenerateThumbnailsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", () => GenerateThumbnails());
    }

    private async void RegenerateThumbnailsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", () => GenerateThumbnails(true));
    }

    private async void RefreshSeriesMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSettingsOperationAsync("", RefreshAllSeriesMetadataAsync);
    }

    private void RestorePortableMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedMaintenanceLibrary() is not { } library)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        var window = new PortableMetadataRecoveryWindow(library, _config) { Owner = this };
        window.ShowDialog();
        // Only a recovery that may have touched the database marks changes and reloads the list.
        if (window.DatabaseMayHaveChanged)
        {
            HasChanges = true;
            RefreshLibraryList(library);
        }
    }

    private void LibraryDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reads categories from the selected library's database, drops blanks and keeps the first
        // spelling of each case-insensitive duplicate; with no library selected the list is null.
        BatchCategoryComboBox.ItemsSource = LibraryDataGrid.SelectedItem is MediaLibraryConfig library
            ? LoadLibraryCategories(library).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : null;
        // Selects the first category; with an empty or null list nothing is selected, and remux
        // then asks for a category.
        BatchCategoryComboBox.SelectedIndex = 0;
    }

    private void BatchRemuxButton_Click(object sender, RoutedEventArgs e)
    {
        if (BatchCategoryComboBox.SelectedItem is not string category)
        {
            AddStatusMessage(T("Settings.Batch.SelectCategory"));
            return;
        }

        EnqueueBatchOperation(BatchOperationKind.Remux, category);
    }

    private void LibraryIntegrityButton_Click(object sender, RoutedEventArgs e)
    {
        // An integrity check is not limited to a category, so it queues "".
        EnqueueBatchOperation(BatchOperationKind.IntegrityCheck, "");
    }

    private void EnqueueBatchOperation(BatchOperationKind kind, string category)
    {
        if (GetSelectedMaintenanceLibrary() is not { } library)
        {
            AddStatusMessage(T("Settings.Status.SelectLibraryFirst"));
            return;
        }

        // Goes through GetBatchOperationQueue so a queue whose jobs have all finished is replaced
        // before the new job is added.
        BatchOperationJob job = GetBatchOperationQueue().Enqueue(library, kind, category);
        RefreshBatchJobs();
        AddStatusMessage(Format("Settings.Batch.Queued", job.OperationText, job.LibraryName));
    }

    private void BatchOperationQueueButton_Click(object sender, RoutedEventArgs e)
    {
        GetBatchOperationQueue().Start();
        RefreshBatchJobs();
    }

    private void BatchJobsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (BatchJobsDataGrid.SelectedItem is BatchOperationJob job)
        {
            new BatchOperationReportWindow(job) { Owner = this }.ShowDialog();
        }
    }

    // One queue per process: a job keeps running after the window closes and must not be started twice.
    private static BatchOperationQueueService? _batchOperationQueue;
    private BatchOperationQueueService? _subscribedBatchOperationQueue;

    /// <summary>
    /// Reuses the shared queue while any job is Queued or Running, and otherwise creates a new,
    /// empty one. Example: if every job is Completed, the next call drops that list. A queue with
    /// no jobs at all is also replaced on each call.
    /// </summary>
    private BatchOperationQueueService GetBatchOperationQueue()
    {
        if (_batchOperationQueue is null || !_batchOperationQueue.Jobs.Any(job => job.State is BatchOperationState.Queued or BatchOperationState.Running))
        {
            _batchOperationQueue = new BatchOperationQueueService(_configService, _config);
        }

        // Reference check: moving to a new queue first detaches from the old one, so the handler
        // is never attached twice.
        if (_subscribedBatchOperationQueue != _batchOperationQueue)
        {
            UnsubscribeBatchOperationQueue();
            _subscribedBatchOperationQueue = _batchOperationQueue;
            _subscribedBatchOperationQueue.JobChanged += BatchOperationQueue_JobChanged;
        }

        return _batchOperationQueue;
    }

    private void UnsubscribeBatchOperationQueue()
    {
        if (_subscribedBatchOperationQueue is not null)
        {
            _subscribedBatchOperationQueue.JobChanged -= BatchOperationQueue_JobChanged;
        }
    }

    /// <summary>
    /// Captures the state when the event is raised; the queued callback may see a later job.State.
    /// </summary>
    private void BatchOperationQueue_JobChanged(object? sender, BatchOperationJob job)
    {
        // The state at this notification: only the job's last one carries Completed, so the question comes once.
        BatchOperationState state = job.State;
        // BeginInvoke queues the UI work on the window's dispatcher without waiting for it.
        Dispatcher.BeginInvoke(() =>
        {
            // OR-assignment: once true, HasChanges stays true.
            HasChanges |= job.State == BatchOperationState.Completed;
            RefreshBatchJobs();
            if (state == BatchOperationState.Completed)
            {
                AskToQuarantineOriginals(job);
            }
        });
    }

    private void AskToQuarantineOriginals(BatchOperationJob job)
    {
        // Only remux entries still marked as awaiting a decision are offered; with none, or any
        // answer but Yes, nothing moves.
        List<BatchOperationReportEntry> awaiting = job.ReportEntries
            .Where(entry => entry.MessageKey == "BatchQueue.Remux.OriginalAwaitingDecision")
            .ToList();
        if (awaiting.Count == 0 ||
            AppMessageBox.Show(
                this,
                Format("Settings.Batch.MoveOriginalsConfirmation", awaiting.Count),
                T("BatchQueue.Operation.Remux"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        RemuxOriginalFileService originalFileService = new();
        foreach (BatchOperationReportEntry entry in awaiting)
        {
            try
            {
                // Each original is moved on its own. A failure is logged and the loop continues,
                // and only moved entries change key, so failed ones stay awaiting. Exceptions of
                // other types propagate.
                originalFileService.MoveToQuarantine(entry.SourcePath, job.LibraryRoot);
                entry.MessageKey = "BatchQueue.Remux.OriginalQuarantined";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AddStatusMessage(exception.Message);
            }
        }
    }

    private void RefreshBatchJobs()
    {
        // With no queue yet the list is empty; jobs are shown newest first by CreatedUtc.
        List<BatchOperationJob> jobs = (_batchOperationQueue?.Jobs ?? []).OrderByDescending(job => job.CreatedUtc).ToList();
        foreach (BatchOperationJob job in jobs)
        {
            // Keys come from enum names, for example "BatchQueue.State.Running", and are written
            // onto the job objects before binding.
            job.OperationText = T("BatchQueue.Operation." + job.Kind);
            job.StateText = T("BatchQueue.State." + job.State);
        }

        BatchJobsDataGrid.ItemsSource = jobs;
    }

    private bool AddGenre(string genre)
    {
        // Case-insensitive, so adding "drama" when "Drama" exists returns false. The caller must
        // save afterwards.
        if (_config.Genres.Any(existing => existing.Equals(genre, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        _config.Genres.Add(genre);
        return true;
    }

    private void SaveGenres()
    {
        _config.Genres.Sort(StringComparer.CurrentCultureIgnoreCase);
        _configService.Save(_config);
        HasChanges = true;
        // A List<T> raises no change events, so the source is cleared and set again to make the
        // ListBox re-read the same list.
        GenreListBox.ItemsSource = null;
        GenreListBox.ItemsSource = _config.Genres;
    }

    private static IEnumerable<string> SplitGenres(string genreText)
    {
        // Trims and drops empty parts, for example "Action, Drama ,,Comedy" gives Action, Drama
        // and Comedy.
        return genreText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void SaveImportMasksFromGrid()
    {
        // Commits the row being edited so typed values are in the list before blank patterns are
        // filtered out. Nothing is saved here.
        ImportMasksDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Assigns a new list, which is why the grid is rebound below.
        _config.ImportMasks = _config.ImportMasks.Where(mask => !string.IsNullOrWhiteSpace(mask.Pattern)).ToList();
        RefreshImportMaskList();
    }

    private void RefreshImportMaskList()
    {
        ImportMasksDataGrid.ItemsSource = null;
        ImportMasksDataGrid.ItemsSource = _config.ImportMasks;
    }

    private void SaveMetadataSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SaveMetadataSettingsFromForm();
        AddStatusMessage(T("Settings.Metadata.Saved"));
    }

    private bool TrySaveThumbnailSettings()
    {
        // Accepts only a non-negative integer after trimming. For example "-5" or "abc" logs an
        // error, refocuses the box and saves nothing.
        if (!int.TryParse(ThumbnailCaptureSecondsTextBox.Text.Trim(), out int captureSeconds) || captureSeconds < 0)
        {
            AddStatusMessage(T("Settings.Thumbnails.InvalidCaptureSeconds"));
            ThumbnailCaptureSecondsTextBox.Focus();
            return false;
        }

        _config.ThumbnailCaptureSeconds = captureSeconds;
        _config.FfmpegPath = FfmpegPathTextBox.Text.Trim();
        _config.MkvToolNixPath = MkvToolNixPathTextBox.Text.Trim();
        // Exact, case-sensitive match: only "Thorough" enables decode verification, and no
        // selection falls back to "Quick", which disables it.
        _config.VerifyRemuxByDecoding = GetSelectedComboBoxTagOrContentValue(RemuxVerificationComboBox, "Quick") == "Thorough";
        _config.RemuxOriginalFileAction = GetSelectedComboBoxTagOrContentValue(RemuxOriginalActionComboBox, "Ask");
        _configService.Save(_config);
        HasChanges = true;
        return true;
    }

    private void SaveThumbnailSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (TrySaveThumbnailSettings())
        {
            AddStatusMessage(T("Settings.Thumbnails.Saved"));
        }
    }

    private async void CheckExternalToolsButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the current text boxes, not the saved config, so paths can be checked before
        // saving.
        var locator = new ExternalToolLocator(FfmpegPathTextBox.Text.Trim());
        string mkvmergePath = Path.Combine(
            BundledToolPaths.ResolveConfiguredLocation(MkvToolNixPathTextBox.Text.Trim()),
            OperatingSystem.IsWindows() ? "mkvmerge.exe" : "mkvmerge");
        await RunSettingsOperationAsync("", async () =>
        {
            await CheckExternalToolAsync("FFmpeg", locator.FindFfmpeg(), "-version");
            await CheckExternalToolAsync("FFprobe", locator.FindFfprobe(), "-version");
            // A missing mkvmerge file is passed as null and reported missing without starting a
            // process.
            await CheckExternalToolAsync("MKVToolNix", File.Exists(mkvmergePath) ? mkvmergePath : null, "--version");
        });
    }

    private async Task CheckExternalToolAsync(string name, string? path, string versionArgument)
    {
        bool isAvailable = false;
        try
        {
            // Available only when the process reports success within 30 seconds. A Win32Exception,
            // such as an executable that cannot be started, counts as unavailable; other
            // exceptions propagate.
            isAvailable = path is not null
                && (await new ExternalProcessRunner().RunAsync(path, [versionArgument], TimeSpan.FromSeconds(30))).IsSuccess;
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        AddStatusMessage(isAvailable
            ? Format("Settings.Tools.Available", name, path!)
            : Format("Settings.Tools.Missing", name));
    }

    private void SavePlaybackSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _config.PlaybackMode = GetSelectedComboBoxTagOrContentValue(PlaybackModeComboBox, "IntegratedVlc");
        // Parsing uses the current culture. Invalid text keeps the old value, and valid numbers
        // are clamped: volume to 0–100 (150 becomes 100), threshold to 50–100 (30 becomes 50),
        // field of view to 35–100.
        _config.PlayerVolume = int.TryParse(PlayerVolumeTextBox.Text, out int volume) ? Math.Clamp(volume, 0, 100) : _config.PlayerVolume;
        _config.WatchedThresholdPercent = int.TryParse(WatchedThresholdTextBox.Text, out int threshold)
            ? Math.Clamp(threshold, 50, 100)
            : _config.WatchedThresholdPercent;
        _config.VrDefaultFov = double.TryParse(VrDefaultFovTextBox.Text, out double fov) ? Math.Clamp(fov, 35, 100) : _config.VrDefaultFov;
        _config.StartPlaybackFullscreen = StartPlaybackFullscreenCheckBox.IsChecked == true;
        _config.AutoResumePlayback = AutoResumePlaybackCheckBox.IsChecked == true;
        _config.VrSwapStereoEyes = VrSwapStereoEyesCheckBox.IsChecked == true;
        _configService.Save(_config);
        HasChanges = true;
        // Redisplays so clamped values show in the form.
        UpdatePlaybackSettingsDisplay();
        AddStatusMessage(T("Settings.Playback.Saved"));
    }

    private void SaveUpdateSettingsFromForm()
    {
        _config.UpdateSource = UpdateSourceTextBox.Text.Trim();
        _config.FallbackUpdateSource = FallbackUpdateSourceTextBox.Text.Trim();
        _config.UpdateChannel = GetSelectedComboBoxTagOrContentValue(UpdateChannelComboBox, "Stable");
        _config.CheckForUpdatesOnStartup = CheckForUpdatesOnStartupCheckBox.IsChecked == true;
        // Unlike the other save paths, this one leaves HasChanges unchanged.
        _configService.Save(_config);
    }

    private void SaveUpdateSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SaveUpdateSettingsFromForm();
        AddStatusMessage(T("Settings.Updates.Saved"));
    }

    private string GetUpdateCheckMessage(UpdateCheckResult result)
    {
        // Any status not listed falls through to the failure text with result.Message.
        return result.Status switch
        {
            UpdateCheckStatus.SourceMissing => T("Settings.Updates.SourceMissing"),
            UpdateCheckStatus.SourceUnavailable => Format("Settings.Updates.SourceUnavailable", result.Message),
            UpdateCheckStatus.NotInstalled => Format("Settings.Updates.NotInstalled", result.CurrentVersion),
            UpdateCheckStatus.NoUpdates => Format("Settings.Updates.NoUpdates", result.CurrentVersion),
            UpdateCheckStatus.UpdateAvailable => Format("Settings.Updates.Available", result.AvailableVersion),
            _ => Format("Settings.Updates.Failed", result.Message)
        };
    }

    private bool ShowUpdatePrompt(string message, string title)
    {
        // Closing the dialog or choosing No both return false.
        return new UpdatePromptWindow(title, message, T("Common.Yes"), T("Common.No")) { Owner = this }.ShowDialog() == true;
    }

    private static string GetCurrentApplicationVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
    }

    private static string NormalizeSeriesKey(string seriesTitle, string title)
    {
        // Falls back to the title when the series title is blank, for example ("", " Foo ") gives
        // "Foo".
        return (string.IsNullOrWhiteSpace(seriesTitle) ? title : seriesTitle).Trim();
    }

    private static string GetSeriesDisplayTitle(MediaItem item)
    {
        return string.IsNullOrWhiteSpace(item.SeriesTitle) ? item.Title : item.SeriesTitle;
    }

    private static string GetSeriesSearchTitle(MediaItem item) => GetSeriesDisplayTitle(item).Trim();

    private static bool TitlesMatch(string? left, string? right)
    {
        // A blank left side never matches, even against a blank right side; a null right side is
        // compared as "".
        return !string.IsNullOrWhiteSpace(left) && NormalizeDuplicateText(left) == NormalizeDuplicateText(right ?? "");
    }

    private IEnumerable<string> LoadLibraryCategories(MediaLibraryConfig library)
    {
        try
        {
            // A missing database file gives no categories. IO, access and SQLite errors are
            // swallowed to an empty result, while other exceptions propagate.
            return File.Exists(library.DatabasePath)
                ? new DatabaseService(library.DatabasePath).GetAllMediaItems().Select(item => item.Category)
                : [];
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException)
        {
            return [];
        }
    }

    private void RefreshDlnaLibraryShares(string? selectedLibraryId = null)
    {
        // Returns without work while either control is still null.
        if (DlnaLibrariesDataGrid is null || DlnaCategoriesListBox is null) return;

        var previousRows = _dlnaLibraryShareRows.ToDictionary(row => row.LibraryId, StringComparer.OrdinalIgnoreCase);
        // Ignores shares with a blank LibraryId; when several share an id, ignoring case, the
        // first one wins.
        var configuredShares = _config.Dlna.LibraryShares
            .Where(share => !string.IsNullOrWhiteSpace(share.LibraryId))
            .GroupBy(share => share.LibraryId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // An explicit id overrides the grid's current selection.
        var previousSelectionId = selectedLibraryId ?? (DlnaLibrariesDataGrid.SelectedItem as DlnaLibraryShareRow)?.LibraryId;

        _dlnaLibraryShareRows = _config.Libraries
            .Where(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.Id))
            .Select(library =>
            {
                previousRows.TryGetValue(library.Id, out var previous);
                configuredShares.TryGetValue(library.Id, out var configured);
                // Precedence is the window's current row, then the configured share, then nothing,
                // so unsaved checkbox changes survive a refresh; IsShared follows the same order.
                var selectedCategorySet = (previous?.Categories.Where(category => category.IsSelected).Select(category => category.Name)
                                           ?? configured?.Categories
                                           ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
                return new DlnaLibraryShareRow
                {
                    LibraryId = library.Id,
                    LibraryName = library.Name,
                    IsShared = previous?.IsShared ?? configured?.IsEnabled ?? false,
                    Categories = LoadLibraryCategories(library)
                        .Concat(selectedCategorySet)
                        .Where(category => !string.IsNullOrWhiteSpace(category))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
                        .Select(category => new DlnaCategoryShareRow { Name = category, IsSelected = selectedCategorySet.Contains(category) })
                        .ToList()
                };
            })
            .OrderBy(row => row.LibraryName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        DlnaLibrariesDataGrid.ItemsSource = null;
        DlnaLibrariesDataGrid.ItemsSource = _dlnaLibraryShareRows;
        // Restores the previous selection by id, else the first row; with no rows the selection is
        // null.
        DlnaLibrariesDataGrid.SelectedItem = _dlnaLibraryShareRows.FirstOrDefault(row => row.LibraryId.Equals(previousSelectionId, StringComparison.OrdinalIgnoreCase))
                                             ?? _dlnaLibraryShareRows.FirstOrDefault();

        UpdateDlnaCategorySelection();
    }

    private void UpdateDlnaCategorySelection()
    {
        DlnaCategoriesListBox.ItemsSource = (DlnaLibrariesDataGrid.SelectedItem as DlnaLibraryShareRow)?.Categories;
    }

    private void SetAllDlnaCategories(bool isSelected)
    {
        // Applies only to the selected library's categories.
        if (DlnaLibrariesDataGrid.SelectedItem is not DlnaLibraryShareRow selected) return;

        foreach (var category in selected.Categories)
        {
            category.IsSelected = isSelected;
        }

        // DlnaCategoryShareRow raises no change events, so rebinding makes the checkboxes show the
        // new values.
        DlnaCategoriesListBox.ItemsSource = null;
        DlnaCategoriesListBox.ItemsSource = selected.Categories;
    }

    /// <summary>
    /// One row per enabled library with a non-blank id, with every category checkbox for it in
    /// Categories.
    /// </summary>
    private sealed class DlnaLibraryShareRow
    {
        public string LibraryId { get; init; } = "";
        public string LibraryName { get; init; } = "";
        public bool IsShared { get; set; }
        public List<DlnaCategoryShareRow> Categories { get; init; } = [];
    }

    private sealed class DlnaCategoryShareRow
    {
        public bool IsSelected { get; set; }
        public string Name { get; init; } = "";
    }

    private sealed partial class WebLibraryShareRow
    {
        public bool IsShared { get; set; }
    }

    private sealed record DuplicateCandidate(
        string UniqueId,
        string LibraryName,
        string Title,
        string RelativePath,
        long FileSize,
        int DurationSeconds,
        string NormalizedTitle);
}
