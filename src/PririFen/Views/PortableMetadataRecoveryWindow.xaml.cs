/*
 * Runs a portable metadata recovery for one media library in a dialog. Once the window loads, it
 * starts the recovery service against the library's database and feeds its progress reports into
 * the progress bar and text. When the run finishes, it fills the results grid and writes a
 * translated summary. One token source carries cancellation from the Cancel button and from close
 * attempts, and while a run is active the window turns a close into a cancel request. Report and
 * DatabaseMayHaveChanged expose the outcome once the run ends.
 */
using System.ComponentModel;
using System.Windows;
using PririFen.Config;
using PririFen.Database;
using PririFen.Services;

namespace PririFen.Views;

public partial class PortableMetadataRecoveryWindow : Window
{
    private readonly MediaLibraryConfig _library;
    private readonly AppConfig _config;
    private readonly LanguageService _languageService = new();
    /// <summary>
    /// The token source is shared by the Cancel button, the closing handler and the recovery call,
    /// and it is never replaced.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// While this is true, Window_Closing vetoes every close attempt.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Keeps the recovery from starting twice if Loaded fires again.
    /// </summary>
    private bool _started;

    public PortableMetadataRecoveryWindow(MediaLibraryConfig library, AppConfig config)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        _library = library;
        _config = config;
        LibraryTextBlock.Text = Format("PortableRecovery.Library", library.Name, library.RootPath);
        SummaryTextBlock.Text = T("PortableRecovery.Preparing");
        Loaded += Window_Loaded;
        Closing += Window_Closing;
    }

    public PortableMetadataRecoveryReport? Report { get; private set; }

    /// <summary>
    /// Set to true before the run starts, so it stays true after a failure or a cancel, because the
    /// work may already have touched the database.
    /// </summary>
    public bool DatabaseMayHaveChanged { get; private set; }

    /// <summary>
    /// An async void event handler, so every exception is caught here, and the finally block always
    /// puts the buttons into their finished state.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_started) return;
        _started = true;
        _isRunning = true;
        DatabaseMayHaveChanged = true;
        // Created on the UI thread, so its callbacks are posted back there and UpdateProgress can
        // touch controls directly.
        var progress = new Progress<PortableMetadataRecoveryProgress>(UpdateProgress);
        try
        {
            var database = new DatabaseService(_library.DatabasePath);
            Report = await new PortableMetadataRecoveryService(_library.RootPath, database, _config.FfmpegPath, _config.ImportMasks, _config.MkvToolNixPath).RecoverAsync(progress, _cancellationTokenSource.Token);
            ResultsDataGrid.ItemsSource = Report.Items.Select(CreateDisplayRow).ToList();
            SummaryTextBlock.Text = Format("PortableRecovery.Summary", Report.ScanResult.AddedItems, Report.RestoredItems, Report.NoMetadataItems, Report.MissingFiles, Report.FailedItems, Report.RestoredPosters, Report.RestoredActorPhotos);
        }
        catch (OperationCanceledException)
        {
            SummaryTextBlock.Text = T("PortableRecovery.Cancelled");
        }
        catch (Exception ex)
        {
            SummaryTextBlock.Text = Format("PortableRecovery.Failed", ex.Message);
        }
        finally
        {
            // Clearing the flag lets the next close attempt through instead of turning it into
            // another cancel.
            _isRunning = false;
            RecoveryProgressBar.IsIndeterminate = false;
            CancelButton.IsEnabled = false;
            CloseButton.IsEnabled = true;
        }
    }

    private void UpdateProgress(PortableMetadataRecoveryProgress progress)
    {
        if (progress.Stage == PortableMetadataRecoveryStage.Scanning)
        {
            RecoveryProgressBar.IsIndeterminate = true;
            ProgressTextBlock.Text = T("PortableRecovery.Scanning");
            return;
        }

        RecoveryProgressBar.IsIndeterminate = false;
        // For example, 3 of 12 items processed gives 25; a total of zero or less shows 0 rather
        // than dividing by zero.
        RecoveryProgressBar.Value = progress.TotalItems <= 0 ? 0 : progress.ProcessedItems * 100d / progress.TotalItems;
        ProgressTextBlock.Text = progress.Stage == PortableMetadataRecoveryStage.Completed
            ? T("PortableRecovery.Completed")
            : Format("PortableRecovery.Progress", Math.Min(progress.ProcessedItems + 1, progress.TotalItems), progress.TotalItems, progress.RelativePath);
    }

    private PortableMetadataRecoveryDisplayRow CreateDisplayRow(PortableMetadataRecoveryItemResult item)
    {
        return new PortableMetadataRecoveryDisplayRow
        {
            RelativePath = item.RelativePath,
            Status = T($"PortableRecovery.Status.{item.Status}"),
            Source = T($"PortableRecovery.Source.{item.Source}"),
            PosterRestored = item.PosterRestored,
            ActorPhotosRestored = item.ActorPhotosRestored,
            Message = item.Message
        };
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        ProgressTextBlock.Text = T("PortableRecovery.Cancelling");
        // If RecoverAsync then throws OperationCanceledException, the Loaded handler shows the
        // cancelled summary.
        _cancellationTokenSource.Cancel();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_isRunning) return;
        // A close during the run only requests cancellation, so Close must be pressed again after
        // the run ends.
        e.Cancel = true;
        CancelButton_Click(this, new RoutedEventArgs());
    }

    private string T(string key) => _languageService.Translate(key);

    private string Format(string key, params object[] values) => string.Format(T(key), values);
}

/// <summary>
/// A flat row of already-translated text, used as the items of the results grid.
/// </summary>
public sealed class PortableMetadataRecoveryDisplayRow
{
    public string RelativePath { get; init; } = "";
    public string Status { get; init; } = "";
    public string Source { get; init; } = "";
    public bool PosterRestored { get; init; }
    public int ActorPhotosRestored { get; init; }
    public string Message { get; init; } = "";
}
