/*
 * A dialog that searches an online metadata service for movies by title and optional year,
 * previews the selected hit, and returns the chosen details through SelectedMetadata with
 * DialogResult set to true. A search fills the results grid and selects the first row, which fires
 * the selection handler that loads details, actor photos and poster, backdrop and logo lists. A
 * version counter drops preview responses that arrive after the user has moved to another row.
 * Confirming reuses the cached preview details when they belong to the selected row, otherwise
 * fetches them, then overlays the artwork URLs picked in the three lists.
 */
using System.Windows;
using System.Windows.Input;
using PririFen.Services;

namespace PririFen.Views;

public partial class OnlineMetadataSearchWindow : Window
{
    private readonly IOnlineMetadataService _metadataService;
    private readonly LanguageService _languageService = new();
    /// <summary>
    /// Details from the last preview that completed for the current row, kept so that confirming
    /// can skip a second detail request.
    /// </summary>
    private OnlineMetadataDetails? _selectedDetails;
    /// <summary>
    /// Bumped by every preview load, so a load whose captured value no longer matches has been
    /// replaced by a newer one.
    /// </summary>
    private int _previewRequestVersion;
    /// <summary>
    /// Holds the row id that _selectedDetails belongs to, and stays empty when nothing is cached or
    /// the detail call returned null.
    /// </summary>
    private string _selectedSourceItemId = "";

    public OnlineMetadataSearchWindow(IOnlineMetadataService metadataService, string initialTitle, string initialYear)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);

        _metadataService = metadataService;
        SearchTextBox.Text = initialTitle;
        YearTextBox.Text = initialYear;
    }

    /// <summary>
    /// Stays null until a confirm succeeds, and is assigned before DialogResult is set.
    /// </summary>
    public OnlineMetadataDetails? SelectedMetadata { get; private set; }

    private string T(string key) => _languageService.Translate(key);

    private string Format(string key, params object[] args) => string.Format(T(key), args);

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

    private async Task SearchAsync()
    {
        var title = SearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusTextBlock.Text = T("OnlineSearch.EnterMovieTitle");
            return;
        }

        // A blank year passes as no filter, while text such as "19x9" stops here before any
        // network call.
        if (!TryParseYear(YearTextBox.Text, out var year))
        {
            StatusTextBlock.Text = T("OnlineSearch.YearInvalid");
            return;
        }

        SetBusy(true, T("OnlineSearch.Searching"));

        try
        {
            var results = await _metadataService.SearchMoviesAsync(title, year);
            ResultsDataGrid.ItemsSource = results;
            // Selecting index 0 raises SelectionChanged, which starts the preview load for the
            // first result.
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
            // Runs on success and on failure alike, so the window is always re-enabled.
            SetBusy(false);
        }
    }

    private async Task UseSelectedAsync()
    {
        if (ResultsDataGrid.SelectedItem is not OnlineMetadataSearchResult result)
        {
            StatusTextBlock.Text = T("OnlineSearch.SelectResultFirst");
            return;
        }

        SetBusy(true, T("OnlineSearch.LoadingDetail"));

        try
        {
            // Uses the cached preview details only when the helper reports that they belong to the
            // selected row, and otherwise requests them again.
            SelectedMetadata = GetSelectedDetailsSourceItemId() == result.SourceItemId
                ? _selectedDetails
                : await _metadataService.GetMovieDetailsAsync(result.SourceItemId);
            if (SelectedMetadata == null)
            {
                StatusTextBlock.Text = T("OnlineSearch.DetailLoadFailed");
                return;
            }

            // Artwork picked in a list replaces the URL from the details, and a list with no
            // selection leaves that URL as it is. When the cached object is reused, these
            // assignments also change _selectedDetails.
            if (PostersListBox.SelectedItem is OnlinePosterImage poster)
            {
                SelectedMetadata.PosterUrl = poster.Url;
            }
            if (BackdropsListBox.SelectedItem is OnlinePosterImage backdrop)
            {
                SelectedMetadata.BackdropUrl = backdrop.Url;
            }

            if (LogosListBox.SelectedItem is OnlinePosterImage logo)
            {
                SelectedMetadata.LogoUrl = logo.Url;
            }

            // Setting DialogResult closes a window that was opened with ShowDialog. The finally
            // block still runs afterwards.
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

    private async Task LoadPreviewForSelectedResultAsync()
    {
        // Captured before any await. For example, if row A takes version 1 and row B is selected
        // before A's details arrive, B takes version 2 and A's later checks fail.
        var requestVersion = ++_previewRequestVersion;
        if (ResultsDataGrid.SelectedItem is not OnlineMetadataSearchResult result)
        {
            // Reached when the selection is cleared, for example by a search with no results, and
            // it wipes the preview together with the cache.
            PostersListBox.ItemsSource = null;
            BackdropsListBox.ItemsSource = null;
            LogosListBox.ItemsSource = null;
            ActorsItemsControl.ItemsSource = null;
            _selectedDetails = null;
            _selectedSourceItemId = "";
            return;
        }

        StatusTextBlock.Text = T("OnlineSearch.LoadingDetailAndPosters");
        // The previous result's artwork must not be applied to this one while its own is loading.
        PostersListBox.ItemsSource = null;
        BackdropsListBox.ItemsSource = null;
        LogosListBox.ItemsSource = null;
        try
        {
            var details = await _metadataService.GetMovieDetailsAsync(result.SourceItemId);
            // The selection may have changed while the request was awaited, so a stale result is
            // discarded.
            if (!IsCurrentPreviewRequest(requestVersion, result.SourceItemId))
            {
                return;
            }

            _selectedDetails = details;
            // Null details leave the id empty, so a later confirm fetches the details again.
            _selectedSourceItemId = _selectedDetails == null ? "" : result.SourceItemId;
            ActorsItemsControl.ItemsSource = _selectedDetails?.ActorPhotos ?? new List<OnlineActorInfo>();
            // Details and actors are shown before artwork is requested, and if the artwork call
            // throws, the catch clears them as well.
            var artwork = await _metadataService.GetMovieArtworkAsync(result.SourceItemId);
            if (!IsCurrentPreviewRequest(requestVersion, result.SourceItemId))
            {
                return;
            }

            PostersListBox.ItemsSource = artwork.Posters;
            BackdropsListBox.ItemsSource = artwork.Backdrops;
            LogosListBox.ItemsSource = artwork.Logos;
            // Preselecting the first image makes confirm apply it by default.
            PostersListBox.SelectedIndex = artwork.Posters.Count > 0 ? 0 : -1;
            BackdropsListBox.SelectedIndex = artwork.Backdrops.Count > 0 ? 0 : -1;
            LogosListBox.SelectedIndex = artwork.Logos.Count > 0 ? 0 : -1;
            if (artwork.Posters.Count > 0 || artwork.Backdrops.Count > 0 || artwork.Logos.Count > 0)
            {
                StatusTextBlock.Text = Format(
                    "OnlineSearch.ArtworkLoaded",
                    artwork.Posters.Count,
                    artwork.Backdrops.Count,
                    artwork.Logos.Count,
                    _selectedDetails?.ActorPhotos.Count ?? 0);
            }
            else
            {
                StatusTextBlock.Text = Format("OnlineSearch.ArtworkNotFound", _selectedDetails?.ActorPhotos.Count ?? 0);
            }
        }
        catch (Exception ex)
        {
            // A failure from a superseded request is ignored so that it does not wipe the newer
            // preview.
            if (!IsCurrentPreviewRequest(requestVersion, result.SourceItemId))
            {
                return;
            }

            PostersListBox.ItemsSource = null;
            BackdropsListBox.ItemsSource = null;
            LogosListBox.ItemsSource = null;
            ActorsItemsControl.ItemsSource = null;
            _selectedDetails = null;
            _selectedSourceItemId = "";
            StatusTextBlock.Text = Format("OnlineSearch.DetailLoadFailedWithError", ex.Message);
        }
    }

    private bool IsCurrentPreviewRequest(int requestVersion, string sourceItemId)
    {
        // The request counts as current only if it is still the latest and the selected row has
        // the same id, compared ignoring case.
        return requestVersion == _previewRequestVersion
            && ResultsDataGrid.SelectedItem is OnlineMetadataSearchResult result
            && result.SourceItemId.Equals(sourceItemId, StringComparison.OrdinalIgnoreCase);
    }

    private void SetBusy(bool isBusy, string? message = null)
    {
        // Disabling the whole window blocks new clicks and selection changes while a request runs.
        // With no message, the last status text stays.
        IsEnabled = !isBusy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusTextBlock.Text = message;
        }
    }

    private string GetSelectedDetailsSourceItemId()
    {
        // Returns empty when no row is selected, nothing is cached, or the cache belongs to a
        // different row.
        if (ResultsDataGrid.SelectedItem is not OnlineMetadataSearchResult result || _selectedDetails == null)
        {
            return "";
        }

        return _selectedSourceItemId.Equals(result.SourceItemId, StringComparison.OrdinalIgnoreCase)
            ? _selectedSourceItemId
            : "";
    }

    /// <summary>
    /// Returns true with null for blank input and trims before parsing, so " 1999 " gives 1999. Any
    /// integer is accepted.
    /// </summary>
    private static bool TryParseYear(string value, out int? year)
    {
        year = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (int.TryParse(value.Trim(), out var parsed))
        {
            year = parsed;
            return true;
        }

        return false;
    }
}
