/*
 * Lets the user edit the metadata shared by one series and save it to all of its episodes at once.
 * The constructor fills the form from the series row, and the Save handler checks the title and
 * year. It then builds one MediaItem per episode, with the common edited fields and each episode's
 * own id, code-suffixed title and description. It passes that list and the episode-title checkbox
 * flag to the database service, and setting DialogResult closes the window.
 */
using System.Windows;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Views;

public partial class SeriesEditWindow : Window
{
    private readonly MediaItemListRow _series;
    /// <summary>
    /// The episode list is copied at construction, so the saved set is the episodes the row held
    /// when the window opened.
    /// </summary>
    private readonly List<MediaItemListRow> _episodes;
    private readonly string _databasePath;
    private readonly LanguageService _languageService = new();

    public SeriesEditWindow(MediaItemListRow series, string databasePath)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);

        _series = series;
        _episodes = series.SeriesEpisodes.ToList();
        _databasePath = databasePath;

        InitializeForm();
    }

    private string T(string key)
    {
        return _languageService.Translate(key);
    }

    /// <summary>
    /// Fills the translated template with the arguments in order, so each placeholder in the
    /// template must match one argument.
    /// </summary>
    private string Format(string key, params object[] args)
    {
        return string.Format(T(key), args);
    }

    private void InitializeForm()
    {
        SummaryTextBlock.Text = Format("SeriesEdit.Summary", _series.SeriesEpisodeCount, _series.SeriesSeasonCount);
        SeriesTitleTextBox.Text = _series.Title;
        OriginalTitleTextBox.Text = _series.OriginalTitle;
        YearTextBox.Text = _series.Year;
        GenreTextBox.Text = _series.Genre;
        CountryTextBox.Text = _series.Country;
        ActorsTextBox.Text = _series.Actors;
        StudioTextBox.Text = _series.Studio;
        DubbingTextBox.Text = _series.Dubbing;
        SubtitlesTextBox.Text = _series.Subtitles;
        // An empty series description falls back to the row's own Description, so the box is not
        // blank for series that only have an episode-level text.
        DescriptionTextBox.Text = string.IsNullOrWhiteSpace(_series.SeriesDescription)
            ? _series.Description
            : _series.SeriesDescription;
        NotesTextBox.Text = _series.Notes;

        // Index 0 is the "no rating" entry and indexes 1 to 5 hold that many stars, so the
        // selected index is the rating value itself.
        RatingComboBox.Items.Clear();
        RatingComboBox.Items.Add(T("Main.Filter.NoRating"));
        for (var rating = 1; rating <= 5; rating++)
        {
            RatingComboBox.Items.Add(new string('★', rating));
        }

        // Out-of-range stored ratings are pulled into the list, so 7 selects five stars and -1
        // selects "no rating".
        RatingComboBox.SelectedIndex = Math.Clamp(_series.Rating, 0, 5);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var title = SeriesTitleTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            AppMessageBox.Show(this, T("SeriesEdit.TitleRequired"), T("SeriesEdit.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryParseYear(YearTextBox.Text, out var year))
        {
            AppMessageBox.Show(this, T("SeriesEdit.YearInvalid"), T("SeriesEdit.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var updateEpisodeTitles = UpdateEpisodeTitlesCheckBox.IsChecked == true;
        // Each episode gets the same edited series fields, while Id and Description stay its own;
        // for title "Show" and code S01E03 the Title becomes "Show S01E03".
        var updatedEpisodes = _episodes.Select(episode =>
        {
            var episodeCode = GetEpisodeCode(episode);
            return new MediaItem
            {
                Id = episode.Id,
                Title = string.IsNullOrWhiteSpace(episodeCode) ? title : $"{title} {episodeCode}",
                SeriesTitle = title,
                Genre = GenreTextBox.Text.Trim(),
                SeriesDescription = DescriptionTextBox.Text.Trim(),
                Description = episode.Description,
                Notes = NotesTextBox.Text.Trim(),
                Country = CountryTextBox.Text.Trim(),
                Actors = ActorsTextBox.Text.Trim(),
                Studio = StudioTextBox.Text.Trim(),
                Dubbing = DubbingTextBox.Text.Trim(),
                Subtitles = SubtitlesTextBox.Text.Trim(),
                OriginalTitle = OriginalTitleTextBox.Text.Trim(),
                Year = year,
                Rating = RatingComboBox.SelectedIndex
            };
        }).ToList();

        var databaseService = new DatabaseService(_databasePath);
        databaseService.UpdateSeriesGroupMetadata(updatedEpisodes, updateEpisodeTitles);
        // Setting DialogResult closes the dialog and reports the save to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Returns the code only when both numbers are present, two-digit padded: season 1, episode 3
    /// gives "S01E03" and season 12, episode 105 gives "S12E105".
    /// </summary>
    private static string GetEpisodeCode(MediaItemListRow episode)
    {
        return episode.SeasonNumber.HasValue && episode.EpisodeNumber.HasValue
            ? $"S{episode.SeasonNumber.Value:00}E{episode.EpisodeNumber.Value:00}"
            : "";
    }

    /// <summary>
    /// A blank value counts as valid and yields null, so the year is cleared; " 1999 " is trimmed
    /// and yields 1999, while "abc" fails.
    /// </summary>
    private static bool TryParseYear(string value, out int? year)
    {
        year = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (!int.TryParse(value.Trim(), out var parsedYear))
        {
            return false;
        }

        year = parsedYear;
        return true;
    }
}
