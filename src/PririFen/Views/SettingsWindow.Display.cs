/*
 * Fills the settings window's controls from the shared _config object, showing fallback values
 * when stored ones are blank or out of range, and creates the library folder tree under the
 * configured root. The DLNA and web server sections first replace a null sub-configuration or
 * share list with an empty one, then rebuild their grids and read live status from the running
 * App's services. Web library share rows are rebuilt from the enabled libraries. Checkbox states
 * the user has already changed in the grid are kept, and the saved share configuration is used
 * otherwise, so a refresh keeps unsaved edits.
 */
using System.IO;
using System.Windows;
using PririFen.Config;
using DlnaServers = PririFen.Services.MediaServer;
using WebServers = PririFen.Services.WebServer;
using WebModels = PririFen.Models.WebServer;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Directory.CreateDirectory also creates any missing parent folders, including LibraryRoot
    /// itself, and does nothing for folders that already exist, so this can run again on an
    /// existing library. An invalid or inaccessible root throws out of this method before the
    /// status message is added.
    /// </summary>
    private void CreateLibraryFolders()
    {
        var mediaDirectory = Path.Combine(_config.LibraryRoot, "media");

        Directory.CreateDirectory(mediaDirectory);
        Directory.CreateDirectory(Path.Combine(_config.LibraryRoot, "posters"));
        Directory.CreateDirectory(Path.Combine(_config.LibraryRoot, "backdrops"));
        Directory.CreateDirectory(Path.Combine(_config.LibraryRoot, "logos"));
        Directory.CreateDirectory(Path.Combine(_config.LibraryRoot, "thumbnails"));
        Directory.CreateDirectory(Path.Combine(_config.LibraryRoot, "people"));

        // The three content folders sit under media, not directly under the library root.
        Directory.CreateDirectory(Path.Combine(mediaDirectory, "Filmy"));
        Directory.CreateDirectory(Path.Combine(mediaDirectory, "Serialy"));
        Directory.CreateDirectory(Path.Combine(mediaDirectory, "Videa"));

        AddStatusMessage(T("Settings.Status.LibraryStructurePrepared"));
    }

    private void UpdateThumbnailSettingsDisplay()
    {
        ThumbnailCaptureSecondsTextBox.Text =
            _config.ThumbnailCaptureSeconds.ToString();

        FfmpegPathTextBox.Text = _config.FfmpegPath;
        MkvToolNixPathTextBox.Text = _config.MkvToolNixPath;
        // The setting is stored as a boolean, but the combo box works with named choices, so true
        // is shown as "Thorough" and false as "Quick".
        SetComboBoxTagOrContentValue(
            RemuxVerificationComboBox,
            _config.VerifyRemuxByDecoding ? "Thorough" : "Quick");

        // A blank stored action is shown as "Ask".
        SetComboBoxTagOrContentValue(
            RemuxOriginalActionComboBox,
            string.IsNullOrWhiteSpace(_config.RemuxOriginalFileAction)
                ? "Ask"
                : _config.RemuxOriginalFileAction);
    }

    private void UpdateMetadataSettingsDisplay()
    {
        // A blank provider is shown as "TMDb", and a blank language as "cs-CZ".
        SetComboBoxValue(
            MetadataProviderComboBox,
            string.IsNullOrWhiteSpace(_config.MetadataProvider) ? "TMDb" : _config.MetadataProvider);
        SetComboBoxValue(
            MetadataLanguageComboBox,
            string.IsNullOrWhiteSpace(_config.MetadataLanguage) ? "cs-CZ" : _config.MetadataLanguage);
        // Both language combo boxes receive the same MetadataLanguage value.
        SetComboBoxValue(
            MetadataLanguageByUiComboBox,
            string.IsNullOrWhiteSpace(_config.MetadataLanguage) ? "cs-CZ" : _config.MetadataLanguage);

        // API keys are shown exactly as stored, with no fallback.
        TmdbApiKeyTextBox.Text = _config.TmdbApiKey;
        OmdbApiKeyTextBox.Text = _config.OmdbApiKey;
    }

    private void UpdateUpdateSettingsDisplay()
    {
        // The version comes from the running application, not from _config.
        CurrentVersionTextBlock.Text = GetCurrentApplicationVersion();
        UpdateSourceTextBox.Text = _config.UpdateSource;
        FallbackUpdateSourceTextBox.Text = _config.FallbackUpdateSource;
        SetComboBoxTagOrContentValue(UpdateChannelComboBox,
            string.IsNullOrWhiteSpace(_config.UpdateChannel) ? "Stable" : _config.UpdateChannel);
        CheckForUpdatesOnStartupCheckBox.IsChecked = _config.CheckForUpdatesOnStartup;
    }

    private void UpdatePlaybackSettingsDisplay()
    {
        SetComboBoxTagOrContentValue(
            PlaybackModeComboBox,
            string.IsNullOrWhiteSpace(_config.PlaybackMode) ? "IntegratedVlc" : _config.PlaybackMode);

        // Clamping changes only what is displayed, and _config keeps its value. For example, a
        // stored volume of 150 shows as 100, and a watched threshold of 30 shows as 50.
        PlayerVolumeTextBox.Text = Math.Clamp(_config.PlayerVolume, 0, 100).ToString();
        WatchedThresholdTextBox.Text = Math.Clamp(_config.WatchedThresholdPercent, 50, 100).ToString();
        VrDefaultFovTextBox.Text = Math.Clamp(_config.VrDefaultFov, 35, 100).ToString();
        StartPlaybackFullscreenCheckBox.IsChecked = _config.StartPlaybackFullscreen;
        AutoResumePlaybackCheckBox.IsChecked = _config.AutoResumePlayback;
        VrSwapStereoEyesCheckBox.IsChecked = _config.VrSwapStereoEyes;
    }

    private void UpdateDlnaSettingsDisplay()
    {
        // The ??= assignments write into _config itself, so later code such as
        // RefreshDlnaLibraryShares can rely on Dlna and its share list being non-null.
        _config.Dlna ??= new DlnaConfig();
        _config.Dlna.LibraryShares ??= [];

        DlnaEnabledCheckBox.IsChecked = _config.Dlna.IsEnabled;
        DlnaAutoStartCheckBox.IsChecked = _config.Dlna.AutoStart;
        DlnaFriendlyNameTextBox.Text = string.IsNullOrWhiteSpace(_config.Dlna.FriendlyName)
            ? "PririFen"
            : _config.Dlna.FriendlyName;
        // A port outside 1024–65535 is displayed as 8765; for example, a stored 80 shows 8765
        // while _config still holds 80.
        DlnaHttpPortTextBox.Text = (_config.Dlna.HttpPort is >= 1024 and <= 65535 ? _config.Dlna.HttpPort : 8765).ToString();

        // These run after the fields above are filled, so shares, status and the compatibility
        // analysis are shown for the repaired Dlna configuration.
        RefreshDlnaLibraryShares();
        UpdateDlnaRuntimeStatus();
        ShowDlnaCompatibilityAnalysis();
    }

    private void UpdateWebServerSettingsDisplay()
    {
        // _config.WebServer and its share list must be non-null before RefreshWebLibraryShares
        // reads them.
        _config.WebServer ??= new WebServerConfig();
        _config.WebServer.LibraryShares ??= [];

        WebServerEnabledCheckBox.IsChecked = _config.WebServer.IsEnabled;
        WebServerAutoStartCheckBox.IsChecked = _config.WebServer.AutoStart;
        WebServerFriendlyNameTextBox.Text = string.IsNullOrWhiteSpace(_config.WebServer.FriendlyName)
            ? "PririFen"
            : _config.WebServer.FriendlyName;
        // The web port falls back to 8770, a different value from the DLNA fallback of 8765.
        WebServerHttpPortTextBox.Text = (_config.WebServer.HttpPort is >= 1024 and <= 65535 ? _config.WebServer.HttpPort : 8770).ToString();
        // The timeout range is 5 to 43200 minutes (30 days); any other value is displayed as 1440,
        // one day.
        WebServerSessionTimeoutTextBox.Text = (_config.WebServer.SessionTimeoutMinutes is >= 5 and <= 43200 ? _config.WebServer.SessionTimeoutMinutes : 1440).ToString();

        RefreshWebLibraryShares();
        RefreshWebUsers();
        UpdateWebServerRuntimeStatus();
    }

    private void UpdateWebServerRuntimeStatus()
    {
        // If the current application is not an App, or it has no web server service, the display
        // uses the Stopped status.
        var status = (System.Windows.Application.Current as App)?.WebServerService?.Status
                     ?? WebServers.WebServerStatus.Stopped;

        WebServerStatusTextBlock.Text = status.State switch
        {
            WebServers.WebServerState.Starting => T("Settings.WebServer.Status.Starting"),
            WebServers.WebServerState.Running => T("Settings.WebServer.Status.Running"),
            WebServers.WebServerState.Stopping => T("Settings.WebServer.Status.Stopping"),
            WebServers.WebServerState.Error => Format("Settings.WebServer.Status.Error", status.Message),
            _ => T("Settings.WebServer.Status.Stopped")
        };
        WebServerStatusTextBlock.Foreground = status.State switch
        {
            WebServers.WebServerState.Running => System.Windows.Media.Brushes.Green,
            WebServers.WebServerState.Error => System.Windows.Media.Brushes.Red,
            _ => System.Windows.SystemColors.ControlTextBrush
        };
        // An address is shown only while the server is Running, built from the status's local
        // address and port; every other state shows "-".
        WebServerAddressTextBlock.Text = status.State == WebServers.WebServerState.Running
            ? $"http://{status.LocalAddress}:{status.Port}/"
            : "-";
    }

    private void RefreshWebLibraryShares(string? selectedLibraryId = null)
    {
        // Returns without doing anything if either control is still null.
        if (WebLibrariesDataGrid is null || WebCategoriesListBox is null) return;

        // Snapshot of the current rows, keyed case-insensitively, so checkbox changes not yet
        // saved survive the rebuild.
        var previousRows = _webLibraryShareRows.ToDictionary(row => row.LibraryId, StringComparer.OrdinalIgnoreCase);
        // Saved shares with a blank LibraryId are dropped, and when several share the same id
        // (ignoring case) the first is kept.
        var configuredShares = _config.WebServer.LibraryShares
            .Where(share => !string.IsNullOrWhiteSpace(share.LibraryId))
            .GroupBy(share => share.LibraryId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // An explicit id wins over the grid's current selection. The selection is read here,
        // before ItemsSource is replaced below.
        var previousSelectionId = selectedLibraryId ?? (WebLibrariesDataGrid.SelectedItem as WebLibraryShareRow)?.LibraryId;

        // Only enabled libraries with an id get a row, and rows are ordered by name, culture-aware
        // and ignoring case.
        _webLibraryShareRows = _config.Libraries
            .Where(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.Id))
            .Select(library => CreateWebLibraryShareRow(library, previousRows, configuredShares))
            .OrderBy(row => row.LibraryName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        WebLibrariesDataGrid.ItemsSource = null;
        WebLibrariesDataGrid.ItemsSource = _webLibraryShareRows;
        // Restores the earlier selection by id, otherwise selects the first row, or nothing when
        // the list is empty.
        WebLibrariesDataGrid.SelectedItem = _webLibraryShareRows.FirstOrDefault(row => row.LibraryId.Equals(previousSelectionId, StringComparison.OrdinalIgnoreCase))
                                            ?? _webLibraryShareRows.FirstOrDefault();

        // Points the category list at the newly selected row.
        UpdateWebCategorySelection();
    }

    private WebLibraryShareRow CreateWebLibraryShareRow(
        MediaLibraryConfig library,
        IReadOnlyDictionary<string, WebLibraryShareRow> previousRows,
        IReadOnlyDictionary<string, WebLibraryShareConfig> configuredShares)
    {
        // Each lookup leaves its variable null when the library has no entry.
        previousRows.TryGetValue(library.Id, out var previous);
        configuredShares.TryGetValue(library.Id, out var configured);

        // An existing grid row takes precedence over saved config. If that row exists but has no
        // ticked categories, the set is empty and the saved categories are not used, because ??
        // only falls through when previous is null.
        var selectedCategorySet = (previous?.Categories
                                       .Where(category => category.IsSelected)
                                       .Select(category => category.Name)
                                   ?? configured?.Categories
                                   ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Selected names are merged in so that a saved category no longer found in the library
        // still appears. For example, library ["Drama","Comedy"] plus selected {"drama","Horror"}
        // gives Comedy, Drama, Horror, with Drama and Horror ticked. The library's spelling is
        // kept because Distinct keeps the first occurrence.
        var categories = LoadLibraryCategories(library)
            .Concat(selectedCategorySet)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
            .Select(category => new WebCategoryShareRow
            {
                Name = category,
                IsSelected = selectedCategorySet.Contains(category)
            })
            .ToList();

        return new WebLibraryShareRow
        {
            LibraryId = library.Id,
            LibraryName = library.Name,
            DatabaseStatus = File.Exists(library.DatabasePath) ? T("Settings.WebServer.DatabaseAvailable") : T("Settings.WebServer.DatabaseMissing"),
            IsShared = previous?.IsShared ?? configured?.IsEnabled ?? false,
            Categories = categories
        };
    }

    private void UpdateWebCategorySelection()
    {
        // With no row selected, a prompt is shown and the category list is emptied.
        if (WebLibrariesDataGrid.SelectedItem is not WebLibraryShareRow selected)
        {
            WebSelectedLibraryTextBlock.Text = T("Settings.WebServer.SelectLibrary");
            WebCategoriesListBox.ItemsSource = null;
            return;
        }

        WebSelectedLibraryTextBlock.Text = selected.LibraryName;
        WebCategoriesListBox.ItemsSource = selected.Categories;
    }

    private void SetAllWebCategories(bool isSelected)
    {
        if (WebLibrariesDataGrid.SelectedItem is not WebLibraryShareRow selected) return;

        // Changes the selected row's items in place, so the change also survives a later
        // RefreshWebLibraryShares through previousRows.
        foreach (var category in selected.Categories)
        {
            category.IsSelected = isSelected;
        }

        // Setting ItemsSource to the same list again is not a change, so it is cleared first to
        // make the list box rebuild its items and show the new IsSelected values.
        WebCategoriesListBox.ItemsSource = null;
        WebCategoriesListBox.ItemsSource = selected.Categories;
    }

    private void RefreshWebUsers(string? selectedUserId = null)
    {
        // Administrators show a label for all permissions instead of a count. Other users show the
        // count from one repository lookup per user. The last login is converted to local time as
        // day.month.year hours:minutes, or "never" when absent.
        var rows = _webUserRepository.GetUsers()
            .Select(user => new WebUserRow(
                user,
                user.Role == WebModels.WebUserRole.Administrator ? T("WebUserEdit.Role.Administrator") : T("WebUserEdit.Role.User"),
                user.LastLoginUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? T("Settings.WebServer.Never"),
                user.Role == WebModels.WebUserRole.Administrator
                    ? T("Settings.WebServer.AllPermissions")
                    : _webUserRepository.GetPermissions(user.Id).Count.ToString()))
            .ToList();

        WebUsersDataGrid.ItemsSource = rows;
        // Reselects the user by id, otherwise the first row; a null id falls back to the first
        // row.
        WebUsersDataGrid.SelectedItem = rows.FirstOrDefault(row => row.User.Id == selectedUserId) ?? rows.FirstOrDefault();
    }

    private void UpdateDlnaRuntimeStatus()
    {
        // Uses the same mapping as the web server status. If the application has no DLNA service,
        // the status is Stopped, and an address is shown only while Running.
        var status = (System.Windows.Application.Current as App)?.DlnaService?.Status ?? DlnaServers.DlnaServerStatus.Stopped;
        DlnaStatusTextBlock.Text = status.State switch
        {
            DlnaServers.DlnaServerState.Starting => T("Settings.Dlna.Status.Starting"),
            DlnaServers.DlnaServerState.Running => T("Settings.Dlna.Status.Running"),
            DlnaServers.DlnaServerState.Stopping => T("Settings.Dlna.Status.Stopping"),
            DlnaServers.DlnaServerState.Error => Format("Settings.Dlna.Status.Error", status.Message),
            _ => T("Settings.Dlna.Status.Stopped")
        };
        DlnaStatusTextBlock.Foreground = status.State switch
        {
            DlnaServers.DlnaServerState.Running => System.Windows.Media.Brushes.Green,
            DlnaServers.DlnaServerState.Error => System.Windows.Media.Brushes.Red,
            _ => System.Windows.SystemColors.ControlTextBrush
        };
        DlnaAddressTextBlock.Text = status.State == DlnaServers.DlnaServerState.Running
            ? $"http://{status.LocalAddress}:{status.Port}/"
            : "-";
    }
}
