/*
 * Lists the media of one library at a time. The constructor translates the column headers, the
 * context-menu items and the settings button, then offers the enabled libraries from config;
 * choosing a library reads its SQLite database into grid rows. Each menu action works on the
 * selected rows, where a series row stands for its episodes. It writes through a DatabaseService
 * for the current library and then reloads the grid from the database. When the config asks for
 * it, an update check runs once the window has loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Models.PortableMetadata;
using PririFen.Services;
using PririFen.Views;

namespace PririFen;

public partial class MainWindow : Window
{
    private readonly LanguageService _languageService = new LanguageService();
    /// <summary>
    /// The library whose rows are in the grid. Handlers use it with ! because the grid only gets
    /// rows when it is not null.
    /// </summary>
    private MediaLibraryConfig? _library;

    public MainWindow()
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        TitleColumn.Header = T("Main.Column.Title");
        YearColumn.Header = T("Main.Column.Year");
        CategoryColumn.Header = T("Main.Column.Category");
        QualityColumn.Header = T("Main.Column.Quality");
        DurationColumn.Header = T("Main.Column.Duration");
        // Each menu item's Tag holds the translation key for its header.
        foreach (var menuItem in ItemsContextMenu.Items.OfType<MenuItem>())
        {
            menuItem.Header = T((string)menuItem.Tag);
        }

        SettingsButton.Content = T("Main.Settings");

        var config = new ConfigService().Load();
        LoadLibraries(config);
        // The check is attached to Loaded, so it runs after the window is shown rather than in the
        // constructor.
        if (config.CheckForUpdatesOnStartup)
        {
            Loaded += async (_, _) => await CheckForUpdatesAsync(config);
        }
    }

    private void LoadLibraries(AppConfig config)
    {
        // Only enabled libraries with a non-blank root path are offered. The combo box is hidden
        // unless there are two or more. The first library is selected, or none when the list is
        // empty.
        var libraries = config.Libraries
            .Where(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.RootPath))
            .ToList();
        LibraryComboBox.ItemsSource = libraries;
        LibraryComboBox.Visibility = libraries.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        LibraryComboBox.SelectedIndex = libraries.Count > 0 ? 0 : -1;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow { Owner = this };
        window.ShowDialog();
        // The library list is rebuilt only when the settings window reports changes.
        if (window.HasChanges)
        {
            LoadLibraries(new ConfigService().Load());
        }
    }

    private void LibraryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadLibrary(LibraryComboBox.SelectedItem as MediaLibraryConfig);
    }

    private void LoadLibrary(MediaLibraryConfig? library)
    {
        _library = library;
        try
        {
            // With no library, or no file at the database path, the grid is left empty and no
            // database is opened.
            MediaItemsDataGrid.ItemsSource = library is not null && File.Exists(library.DatabasePath)
                ? MediaItemListRow.CreateRows(new DatabaseService(library.DatabasePath).GetAllMediaItems())
                : null;
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // A database file that was never prepared (maintenance leaves it empty): the library shows empty, as in Settings.
            MediaItemsDataGrid.ItemsSource = null;
        }
    }

    private void EditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (MediaItemsDataGrid.SelectedItem is not MediaItemListRow row)
        {
            return;
        }

        // A row with episodes is a series and gets the series editor; any other row gets the
        // single-item editor. The dialog is modal, and the grid reloads however it was closed.
        Window editWindow = row.SeriesEpisodes.Count > 0
            ? new SeriesEditWindow(row, _library!.DatabasePath)
            : new MediaItemEditWindow(row, _library!.RootPath, _library.DatabasePath);
        editWindow.Owner = this;
        editWindow.ShowDialog();
        LoadLibrary(_library);
    }

    private async void SeriesMetadataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Only series rows with at least one episode qualify.
        if (MediaItemsDataGrid.SelectedItem is not MediaItemListRow { SeriesEpisodes.Count: > 0 } row)
        {
            return;
        }

        var config = new ConfigService().Load();
        // The TMDB and TVMaze services are combined in that order, using the API key and language
        // from the current config.
        var searchWindow = new SeriesMetadataSearchWindow(
            new CompositeOnlineSeriesMetadataService(
            [
                new TmdbSeriesMetadataService(config.TmdbApiKey, config.MetadataLanguage),
                new TvMazeSeriesMetadataService()
            ]),
            row.Title) { Owner = this };
        // A cancelled dialog, or OK with no series chosen, ends here without touching the
        // database.
        if (searchWindow.ShowDialog() != true || searchWindow.SelectedSeries is not { } details)
        {
            return;
        }

        await RunAndReloadAsync(async database =>
        {
            // Episodes are re-read from the database by id, so the applier gets stored records
            // rather than grid rows. An episode that is no longer stored makes the lookup throw,
            // and RunAndReloadAsync reports that.
            var items = database.GetAllMediaItems().ToDictionary(item => item.Id);
            var episodes = row.SeriesEpisodes.Select(episode => items[episode.Id]).ToList();
            await new SeriesMetadataApplier(_library!.RootPath).ApplySeriesMetadataAsync(database, episodes, details);
        });
    }

    private void PlayMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (MediaItemsDataGrid.SelectedItem is not MediaItemListRow row)
        {
            return;
        }

        // Only a 2D row plays in the VLC window. Any other mode goes to the VR player with the
        // row's projection, stereo layout and last position. The player is not modal, and the grid
        // reloads when it closes.
        Window playerWindow = row.VideoMode.Equals("2D", StringComparison.OrdinalIgnoreCase)
            ? new VlcPlayerWindow(row, _library!.RootPath, _library.DatabasePath)
            : new VrPlayerWindow(
                Path.Combine(_library!.RootPath, row.RelativePath),
                row.Title,
                row.VideoMode,
                row.Projection,
                row.StereoLayout,
                mediaItemId: row.Id,
                databasePath: _library.DatabasePath,
                resumePositionSeconds: row.LastPlaybackPositionSeconds,
                durationSeconds: row.DurationSeconds);
        playerWindow.Closed += (_, _) => LoadLibrary(_library);
        playerWindow.Show();
    }

    private void CastMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (MediaItemsDataGrid.SelectedItem is MediaItemListRow row)
        {
            new CastWindow(row, _library!.Id) { Owner = this }.Show();
        }
    }

    private void FavoriteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
        {
            return;
        }

        // A toggle over the whole selection: if every item is already a favorite, all are cleared;
        // otherwise all are set. E.g. three episodes with two favorites gives isFavorite true, so
        // all three become favorites.
        var isFavorite = !items.All(item => item.IsFavorite);
        new DatabaseService(_library!.DatabasePath).UpdateMediaItemsFavoriteState(items.Select(item => item.Id), isFavorite);

        LoadLibrary(_library);
    }

    private void WatchedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
        {
            return;
        }

        // Same toggle as favorites. Marking watched stamps the local current time; unmarking
        // passes null.
        var isWatched = !items.All(item => item.IsWatched);
        new DatabaseService(_library!.DatabasePath).UpdateMediaItemsWatchState(items.Select(item => item.Id), isWatched, isWatched ? DateTime.Now : null);

        LoadLibrary(_library);
    }

    private async void WriteEmbeddedMetadataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The ids go into a set, so an item selected twice is written once.
        var ids = GetSelectedItems().Select(item => item.Id).ToHashSet();
        if (ids.Count == 0)
        {
            return;
        }

        await RunAndReloadAsync(async database =>
        {
            var mkvToolNixPath = new ConfigService().Load().MkvToolNixPath;
            var errors = new List<string>();
            // Items are read fresh from the database. An Error status for one item is collected
            // and the loop goes on, while an exception stops the remaining items and reaches
            // RunAndReloadAsync.
            foreach (var item in database.GetAllMediaItems().Where(item => ids.Contains(item.Id)))
            {
                var state = await new EvrivoPortableMetadataService().WriteAsync(
                    item, Path.Combine(_library!.RootPath, item.RelativePath), _library.RootPath, database, mkvToolNixPath);
                if (state.Status == EvrivoMetadataSyncStatus.Error)
                {
                    errors.Add($"{item.Title}: {state.Error}");
                }
            }

            // All collected errors appear together in one warning, one line per item.
            if (errors.Count > 0)
            {
                AppMessageBox.Show(this, string.Join(Environment.NewLine, errors), T("Main.Menu.WriteEmbeddedMetadata"), icon: MessageBoxImage.Warning);
            }
        });
    }

    private async void ImportEmbeddedMetadataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (MediaItemsDataGrid.SelectedItem is not MediaItemListRow row)
        {
            return;
        }

        await RunAndReloadAsync(async database =>
        {
            // Single throws if the item is no longer in the database; RunAndReloadAsync reports
            // it.
            var item = database.GetAllMediaItems().Single(item => item.Id == row.Id);
            var metadata = await new EvrivoPortableMetadataService().ReadAsync(
                Path.Combine(_library!.RootPath, item.RelativePath), new ConfigService().Load().MkvToolNixPath);
            // Without embedded metadata a notice is shown and nothing changes, though the grid
            // still reloads.
            if (metadata is null)
            {
                AppMessageBox.Show(this, T("Main.EmbeddedMetadataMissing"), T("MetadataImport.Title"));
                return;
            }

            var importService = new EvrivoMetadataImportService();
            var importWindow = new EvrivoMetadataImportWindow(importService.CreateComparison(item, metadata)) { Owner = this };
            // Only the keys selected in the dialog are copied onto the item, and only after OK;
            // the item's portable metadata is then saved.
            if (importWindow.ShowDialog() == true)
            {
                importService.ApplySelected(item, metadata, importWindow.SelectedKeys);
                database.UpdateMediaItemPortableMetadata(item);
            }
        });
    }

    private void RemoveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var items = GetSelectedItems();
        // The count is taken after series rows are expanded, so removing one series asks about its
        // number of episodes.
        if (items.Count == 0 ||
            AppMessageBox.Show(this, string.Format(T("Main.RemoveConfirmation"), items.Count), T("Main.Menu.Remove"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var database = new DatabaseService(_library!.DatabasePath);
        // Each item is deleted on its own, with one reload at the end.
        foreach (var item in items)
        {
            database.DeleteMediaItem(item.Id);
        }

        LoadLibrary(_library);
    }

    /// <summary>
    /// The selected items, a series row standing for all its episodes.
    /// </summary>
    private List<MediaItemListRow> GetSelectedItems()
    {
        // The series row itself is left out, so ids and counts refer only to episodes.
        return MediaItemsDataGrid.SelectedItems
            .Cast<MediaItemListRow>()
            .SelectMany(row => row.SeriesEpisodes.Count > 0 ? row.SeriesEpisodes : [row])
            .ToList();
    }

    /// <summary>
    /// Runs a database action for the current library with a new DatabaseService. Any exception
    /// becomes a warning showing its message, and the grid reloads whether the action succeeded or
    /// failed.
    /// </summary>
    private async Task RunAndReloadAsync(Func<DatabaseService, Task> action)
    {
        try
        {
            await action(new DatabaseService(_library!.DatabasePath));
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, string.Format(T("Main.OperationFailed"), ex.Message), Title, icon: MessageBoxImage.Warning);
        }

        LoadLibrary(_library);
    }

    /// <summary>
    /// Stays silent unless an update is available; the user must agree in the prompt before
    /// anything is downloaded.
    /// </summary>
    private async Task CheckForUpdatesAsync(AppConfig config)
    {
        var updateService = new UpdateService();
        var result = await updateService.CheckForUpdatesAsync(config.UpdateSource, config.UpdateChannel, config.FallbackUpdateSource);
        if (result.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return;
        }

        var title = T("Settings.Updates.DownloadPrompt.Title");
        var promptWindow = new UpdatePromptWindow(
            title,
            string.Format(T("Settings.Updates.DownloadPrompt"), result.AvailableVersion),
            T("Common.Yes"),
            T("Common.No")) { Owner = this };
        if (promptWindow.ShowDialog() != true)
        {
            return;
        }

        // The progress window is shown without blocking, so the download runs while it is open.
        var progressWindow = new UpdateProgressWindow(title, T("Settings.Updates.Downloading")) { Owner = this };
        progressWindow.Show();
        result = await updateService.DownloadUpdatesAndRestartAsync(
            config.UpdateSource,
            config.UpdateChannel,
            config.FallbackUpdateSource,
            progress => Dispatcher.Invoke(() => progressWindow.SetProgress(progress)));
        progressWindow.Close();
        // A non-blank message from the download step is shown as a warning.
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            AppMessageBox.Show(this, result.Message, title, icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Looks up UI text by key through the language service.
    /// </summary>
    private string T(string key) => _languageService.Translate(key);
}
