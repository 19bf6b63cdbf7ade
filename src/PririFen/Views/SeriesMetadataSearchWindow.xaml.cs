/*
 * Searches an online metadata service for a series and lets the user pick one result and its
 * artwork. Searching fills the results grid and selects the first row, and each selection change
 * loads that result's posters, backdrops and logos into three lists. Confirming fetches the full
 * series details, then replaces the image URLs with the items chosen in those lists. It exposes
 * the outcome through SelectedSeries and closes with DialogResult true. A version counter shared
 * by the preview loads makes sure a slow, stale artwork response never replaces the current one.
 */
using System.Windows;
using System.Windows.Input;
using PririFen.Services;

namespace PririFen.Views;

public partial class SeriesMetadataSearchWindow : Window
{
    private readonly IOnlineSeriesMetadataService _metadataService;
    private readonly LanguageService _languageService = new();
    /// <summary>
    /// Incremented on every preview request, so a finished load can tell whether a newer one has
    /// started since.
    /// </summary>
    private int _previewRequestVersion;

    public SeriesMetadataSearchWindow(IOnlineSeriesMetadataService metadataService, string initialTitle)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        _metadataService = metadataService;
        SearchTextBox.Text = initialTitle;
    }

    /// <summary>
    /// Stays null until a details load succeeds, so callers should read it only after the dialog
    /// returns true.
    /// </summary>
    public OnlineSeriesDetails? SelectedSeries { get; private set; }

    private string T(string key)
    {
        return _languageService.Translate(key);
    }

    private string Format(string key, params object[] args)
    {
        return string.Format(T(key), args);
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
    }

    private async void ResultsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await UseSelectedAsync();
    }

    private async void ResultsDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        await LoadPreviewForSelectedResultAsync();
    }

    private async void UseSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        await UseSelectedAsync();
    }

    /// <summary>
    /// An empty or whitespace query only shows a prompt and does not call the service.
    /// </summary>
    private async Task SearchAsync()
    {
        var query = SearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            StatusTextBlock.Text = T("SeriesSearch.EnterSeriesTitle");
            return;
        }

        SetBusy(true, T("OnlineSearch.Searching"));
        try
        {
            var results = await _metadataService.SearchSeriesAsync(query);
            ResultsDataGrid.ItemsSource = results;
            // Selecting the first row raises SelectionChanged, which starts its artwork preview
            // load.
            ResultsDataGrid.SelectedIndex = results.Count > 0 ? 0 : -1;
            StatusTextBlock.Text = results.Count == 0
                ? T("OnlineSearch.NoResults")
                : Format("OnlineSearch.ResultsFound", results.Count);
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = Format("OnlineSearch.SearchFailed", ex.Message);
        }
        finally
        {
            // Called without a message, so the status text set in the try or catch block stays
            // visible.
            SetBusy(false);
        }
    }

    private async Task UseSelectedAsync()
    {
        // Also reached from a double-click on empty grid space, where nothing is selected.
        if (ResultsDataGrid.SelectedItem is not OnlineSeriesSearchResult result)
        {
            StatusTextBlock.Text = T("OnlineSearch.SelectResultFirst");
            return;
        }

        // The whole window is disabled during the load, so a second confirm cannot start in
        // parallel.
        SetBusy(true, T("SeriesSearch.LoadingEpisodes"));
        try
        {
            SelectedSeries = await _metadataService.GetSeriesDetailsAsync(result.SourceItemId);
            // A null result keeps the dialog open with a status message, and SelectedSeries stays
            // null.
            if (SelectedSeries is null)
            {
                StatusTextBlock.Text = T("SeriesSearch.DetailLoadFailed");
                return;
            }

            // Each picked artwork item overrides the URL the details call returned; an empty list
            // keeps the service's value.
            if (PostersListBox.SelectedItem is OnlinePosterImage poster)
            {
                SelectedSeries.PosterUrl = poster.Url;
            }

            if (BackdropsListBox.SelectedItem is OnlinePosterImage backdrop)
            {
                SelectedSeries.BackdropUrl = backdrop.Url;
            }

            if (LogosListBox.SelectedItem is OnlinePosterImage logo)
            {
                SelectedSeries.LogoUrl = logo.Url;
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = Format("OnlineSearch.DetailLoadFailedWithError", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// For example, selecting A starts version 1 and then selecting B starts version 2; when A's
    /// artwork arrives, 1 no longer matches, so it is dropped.
    /// </summary>
    private async Task LoadPreviewForSelectedResultAsync()
    {
        // The counter is bumped before the selection check, so clearing the selection also
        // invalidates any load still in flight.
        var requestVersion = ++_previewRequestVersion;

        if (ResultsDataGrid.SelectedItem is not OnlineSeriesSearchResult result)
        {
            ClearArtworkPreview();
            return;
        }

        StatusTextBlock.Text = T("OnlineSearch.LoadingDetailAndPosters");
        // The previous result's artwork must not be applied to this one while its own is loading.
        ClearArtworkPreview();
        try
        {
            var artwork = await _metadataService.GetSeriesArtworkAsync(result.SourceItemId);
            if (!IsCurrentPreviewRequest(requestVersion, result.SourceItemId))
            {
                return;
            }

            PostersListBox.ItemsSource = artwork.Posters;
            BackdropsListBox.ItemsSource = artwork.Backdrops;
            LogosListBox.ItemsSource = artwork.Logos;
            PostersListBox.SelectedIndex = artwork.Posters.Count > 0 ? 0 : -1;
            BackdropsListBox.SelectedIndex = artwork.Backdrops.Count > 0 ? 0 : -1;
            LogosListBox.SelectedIndex = artwork.Logos.Count > 0 ? 0 : -1;

            StatusTextBlock.Text = Format("OnlineSearch.ArtworkLoaded", artwork.Posters.Count, artwork.Backdrops.Count, artwork.Logos.Count, 0);
        }
        catch (Exception ex)
        {
            // A failure from a superseded request is ignored, so it cannot overwrite the artwork
            // or status of the current selection.
            if (!IsCurrentPreviewRequest(requestVersion, result.SourceItemId))
            {
                return;
            }

            ClearArtworkPreview();
            StatusTextBlock.Text = Format("OnlineSearch.DetailLoadFailedWithError", ex.Message);
        }
    }

    /// <summary>
    /// Both checks are needed: the version catches newer requests, and the selected id check
    /// catches a selection that moved away; ids are compared ignoring case.
    /// </summary>
    private bool IsCurrentPreviewRequest(int requestVersion, string sourceItemId)
    {
        return requestVersion == _previewRequestVersion
            && ResultsDataGrid.SelectedItem is OnlineSeriesSearchResult selectedResult
            && selectedResult.SourceItemId.Equals(sourceItemId, StringComparison.OrdinalIgnoreCase);
    }

    private void ClearArtworkPreview()
    {
        PostersListBox.ItemsSource = null;
        BackdropsListBox.ItemsSource = null;
        LogosListBox.ItemsSource = null;
    }

    /// <summary>
    /// Disabling the window blocks all input, including new selections, until the call finishes.
    /// </summary>
    private void SetBusy(bool isBusy, string? message = null)
    {
        IsEnabled = !isBusy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusTextBlock.Text = message;
        }
    }
}
