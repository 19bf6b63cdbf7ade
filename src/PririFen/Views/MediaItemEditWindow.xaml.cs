/*
 * Edits a single media library entry in a dialog. The constructor copies the row's values into
 * controls and private working fields, the buttons change those copies, and SaveButton_Click
 * writes them through DatabaseService and then closes the dialog with DialogResult true. Poster,
 * thumbnail, backdrop, logo and actor photos are copied or downloaded into folders under the
 * library root with timestamped names. Each file they replace is queued in _replacedArtwork and
 * deleted only after the database writes on save. Genre checkboxes and the comma-separated genre
 * text keep each other in step through the _isUpdatingGenreChoices guard. Two actions take effect
 * at once instead of waiting for save: reloading technical metadata writes to the database, and
 * generating a video thumbnail deletes the previous one.
 */
using Microsoft.Win32;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PririFen.Views;

public partial class MediaItemEditWindow : Window
{
    /// <summary>
    /// Width in pixels that CreateThumbnail decodes poster thumbnails to; the height follows from
    /// the source's aspect ratio.
    /// </summary>
    private const int ThumbnailPixelWidth = 300;
    /// <summary>
    /// Passed to each new DatabaseService; every action that touches the database opens its own
    /// service instead of sharing one.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Base folder that every stored artwork path is relative to, and the bound that
    /// GetSafeLibraryPath checks resolved paths against.
    /// </summary>
    private readonly string _libraryRoot;
    /// <summary>
    /// Row being edited; reloading technical metadata and filename import write into it directly,
    /// while the other edits stay in fields and controls until save.
    /// </summary>
    private readonly MediaItemListRow _item;
    /// <summary>
    /// Loaded once in the constructor and used for genres, API keys, provider, ffmpeg path and the
    /// default capture second.
    /// </summary>
    private readonly AppConfig _config;
    private readonly LanguageService _languageService = new();
    /// <summary>
    /// Working copies of stored artwork paths, relative to _libraryRoot; blank means no artwork,
    /// and they reach the database only on save.
    /// </summary>
    private string _posterRelativePath;
    private string _backdropRelativePath;
    private string _logoRelativePath;
    private string _thumbnailRelativePath;
    /// <summary>
    /// Pipe-separated relative photo paths whose positions match the comma-separated names in
    /// ActorsTextBox; empty entries keep that alignment for actors without a photo.
    /// </summary>
    private string _actorPhotoRelativePaths;
    /// <summary>
    /// Values with no edit control of their own: they start from the row, can be replaced by online
    /// metadata (original title also by filename import), and are passed through unchanged on save.
    /// </summary>
    private int _tmdbId;
    private string _imdbId;
    private string _originalTitle;
    private string _originalLanguage;
    private int _runtimeMinutes;
    private string _tagline;
    private double _tmdbRating;
    private int _tmdbVoteCount;
    /// <summary>
    /// Set when filename import fills in video quality, so save also writes the technical metadata
    /// stored on _item.
    /// </summary>
    private bool _technicalMetadataChanged;
    /// <summary>
    /// Re-entrancy guard: while the checkboxes or the genre text are being set in code, the two
    /// change handlers return at once instead of rewriting each other.
    /// </summary>
    private bool _isUpdatingGenreChoices;
    /// <summary>
    /// Online metadata bundle kept until save and linked there to this item; null when nothing was
    /// chosen or the chosen result had no snapshots.
    /// </summary>
    private OnlineMetadataBundle? _pendingOnlineMetadata;
    // Replaced or removed artwork is deleted on save: until then the database still refers to it.
    private readonly List<(string? PreviousPath, string NewPath)> _replacedArtwork = [];

    public MediaItemEditWindow(
        MediaItemListRow item,
        string libraryRoot,
        string databasePath)
    {
        // InitializeComponent must run first, because every control assignment below needs the
        // named controls from XAML to exist.
        InitializeComponent();

        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);

        _item = item;
        _libraryRoot = libraryRoot;
        _databasePath = databasePath;
        _config = new ConfigService().Load();
        _posterRelativePath = item.PosterRelativePath;
        _backdropRelativePath = item.BackdropRelativePath;
        _logoRelativePath = item.LogoRelativePath;
        _thumbnailRelativePath = item.ThumbnailRelativePath;
        _actorPhotoRelativePaths = item.ActorPhotoRelativePaths;
        _tmdbId = item.TmdbId;
        _imdbId = item.ImdbId;
        _originalTitle = item.OriginalTitle;
        _originalLanguage = item.OriginalLanguage;
        _runtimeMinutes = item.RuntimeMinutes;
        _tagline = item.Tagline;
        _tmdbRating = item.TmdbRating;
        _tmdbVoteCount = item.TmdbVoteCount;

        TitleTextBox.Text = item.Title;
        CategoryTextBox.Text = item.Category;
        GenreTextBox.Text = item.Genre;
        DescriptionTextBox.Text = item.Description;
        NotesTextBox.Text = item.Notes;
        CountryTextBox.Text = item.Country;
        DirectorTextBox.Text = item.Director;
        ActorsTextBox.Text = item.Actors;
        StudioTextBox.Text = item.Studio;
        DubbingTextBox.Text = item.Dubbing;
        SubtitlesTextBox.Text = item.Subtitles;
        YearTextBox.Text = item.Year;
        InitializeVrControls();
        RatingComboBox.ItemsSource = new[]
        {
            T("Main.Filter.NoRating"),
            T("Main.Rating.OneStar"),
            T("Main.Rating.TwoStars"),
            T("Main.Rating.ThreeStars"),
            T("Main.Rating.FourStars"),
            T("Main.Rating.FiveStars"),
        };
        // Maps the stored rating onto the six entries above, where index 0 means no rating; for
        // example 7 selects five stars and -1 selects no rating.
        RatingComboBox.SelectedIndex = Math.Clamp(item.Rating, 0, 5);
        FavoriteCheckBox.IsChecked = item.IsFavorite;
        PathTextBox.Text = item.RelativePath;
        ThumbnailCaptureSecondsTextBox.Text = _config.ThumbnailCaptureSeconds.ToString();
        // Shows resolution, quality and the summary line from the values already on _item.
        UpdateTechnicalMetadataDisplay();
        PosterPathTextBox.Text = string.IsNullOrWhiteSpace(_posterRelativePath)
            ? T("MediaEdit.PosterNotSelected")
            : _posterRelativePath;
        BackdropPathTextBox.Text = GetArtworkPathDisplay(_backdropRelativePath);
        LogoPathTextBox.Text = GetArtworkPathDisplay(_logoRelativePath);
        RelativePathTextBlock.Text = item.RelativePath;
        // Builds the checkboxes only after GenreTextBox has its text, so the checked state can be
        // read from it.
        InitializeGenreChoices();
        // The preview uses the video-thumbnail shape only when no poster path is stored;
        // GetCurrentArtworkPreviewPath falls back to the thumbnail when the poster file is
        // missing.
        LoadArtworkPreview(GetCurrentArtworkPreviewPath(), string.IsNullOrWhiteSpace(_posterRelativePath));
        RefreshActorPhotosDisplay();
    }

    /// <summary>
    /// Keeps the checkboxes matching typed genres; skipped when the text change comes from
    /// GenreChoiceCheckBox_Changed itself.
    /// </summary>
    private void GenreTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingGenreChoices)
        {
            return;
        }

        UpdateGenreChoiceSelection();
    }

    /// <summary>
    /// Fills the three VR lists with fixed values and selects the stored ones; UpdateVrControlState
    /// then enforces the rules between them.
    /// </summary>
    private void InitializeVrControls()
    {
        VideoModeComboBox.ItemsSource = new[] { "2D", "VR180", "VR360" };
        ProjectionComboBox.ItemsSource = new[] { "Flat", "Equirectangular" };
        StereoLayoutComboBox.ItemsSource = new[] { "None", "SBS", "OU" };
        SetComboBoxValue(VideoModeComboBox, _item.VideoMode, "2D");
        SetComboBoxValue(ProjectionComboBox, _item.Projection, "Flat");
        SetComboBoxValue(StereoLayoutComboBox, _item.StereoLayout, "None");
        UpdateVrControlState();
    }

    /// <summary>
    /// Items.Contains uses ordinary string equality, which is case-sensitive. A stored "vr180"
    /// therefore does not match "VR180" and falls back, and so does a blank value.
    /// </summary>
    private static void SetComboBoxValue(ComboBox comboBox, string value, string fallback)
    {
        comboBox.SelectedItem = !string.IsNullOrWhiteSpace(value) && comboBox.Items.Contains(value)
            ? value
            : fallback;
    }

    private void VideoModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateVrControlState();
    }

    /// <summary>
    /// For 2D the projection and stereo lists are disabled and forced to Flat and None. For VR180
    /// or VR360 they are enabled, and a Flat projection is switched to Equirectangular; the stereo
    /// layout is left as it is.
    /// </summary>
    private void UpdateVrControlState()
    {
        bool isVideoVr = !GetSelectedComboBoxValue(
            VideoModeComboBox,
            "2D").Equals(
            "2D",
            StringComparison.OrdinalIgnoreCase);
        ProjectionComboBox.IsEnabled = isVideoVr;
        StereoLayoutComboBox.IsEnabled = isVideoVr;

        if (!isVideoVr)
        {
            ProjectionComboBox.SelectedItem = "Flat";
            StereoLayoutComboBox.SelectedItem = "None";
            return;
        }

        if (GetSelectedComboBoxValue(
            ProjectionComboBox,
            "Flat").Equals(
            "Flat",
            StringComparison.OrdinalIgnoreCase))
        {
            ProjectionComboBox.SelectedItem = "Equirectangular";
        }
    }

    /// <summary>
    /// Returns the fallback when nothing is selected, so save always has a value for each VR
    /// column.
    /// </summary>
    private static string GetSelectedComboBoxValue(ComboBox comboBox, string fallback)
    {
        return comboBox.SelectedItem?.ToString() ?? fallback;
    }

    /// <summary>
    /// Rebuilds the genre text from the checked boxes plus any typed genres that don't match a
    /// configured genre. For example, configured genres Comedy and Drama, text "Drama, Noir", and
    /// Comedy just checked give "Comedy, Drama, Noir".
    /// </summary>
    private void GenreChoiceCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingGenreChoices)
        {
            return;
        }

        try
        {
            // Set before the text is assigned, so the TextChanged it raises does not re-run
            // UpdateGenreChoiceSelection in the middle of this update.
            _isUpdatingGenreChoices = true;
            var checkedGenres = GenreChoicesPanel.Children
                .OfType<CheckBox>()
                .Where(checkBox => checkBox.IsChecked == true)
                .Select(checkBox => checkBox.Content?.ToString() ?? string.Empty)
                .Where(genre => !string.IsNullOrWhiteSpace(genre));
            // Custom genres are kept by testing them against the configured list, not against the
            // checkboxes; this way a configured genre that was just unchecked drops out of the
            // text.
            var customGenres = SplitGenres(GenreTextBox.Text)
                .Where(genre => !_config.Genres.Any(
                    configGenre => configGenre.Equals(genre, StringComparison.OrdinalIgnoreCase)));
            // Checked genres come first in panel order, then custom ones; Distinct with the
            // ignore-case comparer keeps the first spelling of any duplicate.
            GenreTextBox.Text = string.Join(", ", checkedGenres.Concat(customGenres).Distinct(StringComparer.OrdinalIgnoreCase));
        }
        finally
        {
            _isUpdatingGenreChoices = false;
        }
    }

    /// <summary>
    /// Fills fields from what FilenameMetadataService finds in the item's relative path, and
    /// reports which fields changed. Only non-blank results overwrite anything, so a second import
    /// cannot erase data.
    /// </summary>
    private void ImportFilenameMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        // Loads configuration again here rather than using _config from construction, so the
        // import masks in effect are the ones stored right now.
        var config = new ConfigService().Load();
        var metadata = FilenameMetadataService.Parse(
            _item.RelativePath,
            config.ImportMasks,
            _item.Category);

        var imported = new List<string>();
        if (!string.IsNullOrWhiteSpace(metadata.Title))
        {
            TitleTextBox.Text = metadata.Title;
            imported.Add(T("MediaEdit.Name").ToLowerInvariant());
        }
        if (metadata.Year.HasValue)
        {
            YearTextBox.Text = metadata.Year.Value.ToString();
            imported.Add("rok");
        }
        if (!string.IsNullOrWhiteSpace(metadata.OriginalTitle))
        {
            _originalTitle = metadata.OriginalTitle;
            imported.Add(T("MediaDetail.OriginalTitle").ToLowerInvariant());
        }
        if (!string.IsNullOrWhiteSpace(metadata.Actors))
        {
            ActorsTextBox.Text = metadata.Actors;
            imported.Add(T("MediaDetail.Actors").ToLowerInvariant());
        }
        if (!string.IsNullOrWhiteSpace(metadata.Dubbing))
        {
            DubbingTextBox.Text = metadata.Dubbing;
            imported.Add("dabing");
        }
        if (!string.IsNullOrWhiteSpace(metadata.Subtitles))
        {
            SubtitlesTextBox.Text = metadata.Subtitles;
            imported.Add("titulky");
        }
        // The language note is appended only if the description does not already contain it
        // (ignoring case), so repeating the import does not add it twice.
        if (!string.IsNullOrWhiteSpace(metadata.LanguageInfoDescription) &&
            !DescriptionTextBox.Text.Contains(
                metadata.LanguageInfoDescription,
                StringComparison.OrdinalIgnoreCase))
        {
            DescriptionTextBox.Text = string.IsNullOrWhiteSpace(DescriptionTextBox.Text)
                ? metadata.LanguageInfoDescription
                : DescriptionTextBox.Text.Trim() +
                  Environment.NewLine +
                  metadata.LanguageInfoDescription;
            imported.Add(T("MediaEdit.LanguageInfoDescription").ToLowerInvariant());
        }
        // Quality is filled only when the item has none. It goes onto _item and is flagged,
        // because it has no text box and save writes it as technical metadata.
        if (!string.IsNullOrWhiteSpace(metadata.Quality) &&
            string.IsNullOrWhiteSpace(_item.VideoQuality))
        {
            _item.VideoQuality = metadata.Quality;
            _technicalMetadataChanged = true;
            UpdateTechnicalMetadataDisplay();
            imported.Add("kvalita");
        }

        // With nothing imported a separate message is shown; otherwise the translated template
        // receives the comma-joined list of field labels.
        var message = imported.Count == 0
            ? T("MediaEdit.NoNewFilenameMetadata")
            : Format("MediaEdit.FilenameMetadataImported", string.Join(", ", imported));

        AppMessageBox.Show(
            this,
            message,
            T("MediaEdit.ImportFromFilename"),
            icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Removes poster and thumbnail together. Nothing is asked when both are already blank. The
    /// files are only queued for deletion, so cancelling the dialog leaves them and the stored
    /// paths as they were.
    /// </summary>
    private void RemovePosterButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_posterRelativePath) &&
            string.IsNullOrWhiteSpace(_thumbnailRelativePath))
        {
            return;
        }

        var confirmation = AppMessageBox.Show(
            this,
            T("MediaEdit.RemovePosterConfirmation"),
            T("MediaEdit.RemovePoster"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Full paths are resolved before the fields are cleared; a blank or out-of-library path
        // becomes null, and DeletePreviousArtwork ignores such entries.
        var previousPosterFullPath = GetSafeLibraryPath(_posterRelativePath);
        var previousThumbnailFullPath = GetSafeLibraryPath(_thumbnailRelativePath);

        _posterRelativePath = "";
        _thumbnailRelativePath = "";
        PosterPathTextBox.Text = T("MediaEdit.PosterNotSelected");
        PosterImage.Source = null;
        PosterPlaceholderTextBlock.Visibility = Visibility.Visible;
        // Uses the poster shape again even though the preview is now empty.
        SetArtworkPreviewLayout(false);
        _replacedArtwork.Add((previousPosterFullPath, ""));
        _replacedArtwork.Add((previousThumbnailFullPath, ""));
    }

    /// <summary>
    /// Opens the search dialog with the current title and year and applies the chosen result.
    /// Without a usable API key the user gets a warning and no search window.
    /// </summary>
    private async void SearchOnlineMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        var service = CreateOnlineMetadataService();
        if (service == null)
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.NoOnlineApiKey"),
                T("Settings.OnlineMetadata"),
                icon: MessageBoxImage.Warning);
            return;
        }

        var window = new OnlineMetadataSearchWindow(
            service,
            TitleTextBox.Text.Trim(),
            YearTextBox.Text.Trim())
        {
            Owner = this,
        };

        if (window.ShowDialog() == true && window.SelectedMetadata != null)
        {
            await ApplyOnlineMetadataAsync(window.SelectedMetadata);
        }
    }

    /// <summary>
    /// Builds the metadata source from configuration. A blank provider setting means TMDb. Each
    /// provider named in the setting is used only when its API key is set. A setting naming both
    /// providers with both keys gives a composite service, and a setting with no usable key gives
    /// null.
    /// </summary>
    private IOnlineMetadataService? CreateOnlineMetadataService()
    {
        var provider = string.IsNullOrWhiteSpace(_config.MetadataProvider)
            ? "TMDb"
            : _config.MetadataProvider;
        var services = new List<IOnlineMetadataService>();

        if (provider.Contains("TMDb", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_config.TmdbApiKey))
        {
            services.Add(new TmdbMetadataService(
                _config.TmdbApiKey,
                _config.MetadataLanguage));
        }

        if (provider.Contains("OMDb", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_config.OmdbApiKey))
        {
            services.Add(new OmdbMetadataService(_config.OmdbApiKey));
        }

        return services.Count switch
        {
            0 => null,
            1 => services[0],
            _ => new CompositeOnlineMetadataService(services),
        };
    }

    /// <summary>
    /// Overwrites the text fields with the chosen result, blank values included, then downloads
    /// poster, backdrop, logo and actor photos one by one. Each download has its own catch, so a
    /// failed one shows a warning and the rest still run. The final confirmation is shown in every
    /// case.
    /// </summary>
    private async Task ApplyOnlineMetadataAsync(OnlineMetadataDetails metadata)
    {
        _pendingOnlineMetadata = metadata.MetadataBundle.Snapshots.Count == 0
            ? null
            : metadata.MetadataBundle;
        TitleTextBox.Text = metadata.Title;
        YearTextBox.Text = metadata.Year?.ToString() ?? "";
        GenreTextBox.Text = metadata.Genre;
        DescriptionTextBox.Text = metadata.Description;
        CountryTextBox.Text = metadata.Country;
        DirectorTextBox.Text = metadata.Director;
        ActorsTextBox.Text = metadata.Actors;
        StudioTextBox.Text = metadata.Studio;
        _tmdbId = metadata.TmdbId;
        _imdbId = metadata.ImdbId;
        _originalTitle = metadata.OriginalTitle;
        _originalLanguage = metadata.OriginalLanguage;
        _runtimeMinutes = metadata.RuntimeMinutes;
        _tagline = metadata.Tagline;
        _tmdbRating = metadata.TmdbRating;
        _tmdbVoteCount = metadata.TmdbVoteCount;
        // Re-syncs the checkboxes, because setting GenreTextBox raises TextChanged, and the code
        // here needs the boxes to match the new genres.
        UpdateGenreChoiceSelection();

        if (!string.IsNullOrWhiteSpace(metadata.PosterUrl))
        {
            try
            {
                await DownloadAndApplyPosterAsync(metadata.PosterUrl);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is HttpRequestException ||
                exception is NotSupportedException ||
                exception is FileFormatException ||
                exception is TaskCanceledException)
            {
                AppMessageBox.Show(
                    this,
                    Format("MediaEdit.PosterDownloadFailed", exception.Message),
                    T("Settings.OnlineMetadata"),
                    icon: MessageBoxImage.Warning);
            }
        }

        if (!string.IsNullOrWhiteSpace(metadata.BackdropUrl))
        {
            try
            {
                _backdropRelativePath = await DownloadAndApplyAdditionalArtworkAsync(
                    metadata.BackdropUrl,
                    "backdrops",
                    "backdrop",
                    _backdropRelativePath);
                BackdropPathTextBox.Text = GetArtworkPathDisplay(_backdropRelativePath);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is HttpRequestException ||
                exception is NotSupportedException ||
                exception is TaskCanceledException)
            {
                AppMessageBox.Show(
                    this,
                    Format("MediaEdit.AdditionalArtworkDownloadFailed", T("OnlineSearch.Backdrops"), exception.Message),
                    T("Settings.OnlineMetadata"),
                    icon: MessageBoxImage.Warning);
            }
        }

        if (!string.IsNullOrWhiteSpace(metadata.LogoUrl))
        {
            try
            {
                _logoRelativePath = await DownloadAndApplyAdditionalArtworkAsync(
                    metadata.LogoUrl,
                    "logos",
                    "logo",
                    _logoRelativePath);
                LogoPathTextBox.Text = GetArtworkPathDisplay(_logoRelativePath);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is HttpRequestException ||
                exception is NotSupportedException ||
                exception is TaskCanceledException)
            {
                AppMessageBox.Show(
                    this,
                    Format("MediaEdit.AdditionalArtworkDownloadFailed", T("OnlineSearch.Logos"), exception.Message),
                    T("Settings.OnlineMetadata"),
                    icon: MessageBoxImage.Warning);
            }
        }

        // Actor photos are downloaded only when the result carries actor entries; otherwise the
        // existing photo paths stay.
        if (metadata.ActorPhotos.Count > 0)
        {
            try
            {
                _actorPhotoRelativePaths = await DownloadActorPhotosAsync(metadata.ActorPhotos);
                RefreshActorPhotosDisplay();
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is HttpRequestException ||
                exception is NotSupportedException ||
                exception is TaskCanceledException)
            {
                AppMessageBox.Show(
                    this,
                    Format("MediaEdit.ActorPhotosDownloadFailed", exception.Message),
                    T("Settings.OnlineMetadata"),
                    icon: MessageBoxImage.Warning);
            }
        }

        AppMessageBox.Show(
            this,
            T("MediaEdit.OnlineMetadataApplied"),
            T("Settings.OnlineMetadata"),
            icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Downloads the poster to posters and derives a JPEG thumbnail in thumbnails. Both files share
    /// one name, the item id plus a millisecond timestamp, and always end in ".jpg" whatever the
    /// source format is. The old pair is queued for deletion only after both new files exist.
    /// </summary>
    private async Task DownloadAndApplyPosterAsync(string posterUrl)
    {
        var postersDirectory = Path.Combine(_libraryRoot, "posters");
        var thumbnailsDirectory = Path.Combine(_libraryRoot, "thumbnails");
        Directory.CreateDirectory(postersDirectory);
        Directory.CreateDirectory(thumbnailsDirectory);
        var uniqueVersion = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        var posterFileName = $"{_item.Id}-{uniqueVersion}.jpg";
        var thumbnailFileName = $"{_item.Id}-{uniqueVersion}.jpg";
        var destinationPath = Path.Combine(postersDirectory, posterFileName);
        var thumbnailPath = Path.Combine(thumbnailsDirectory, thumbnailFileName);
        var previousPosterPath = GetSafeLibraryPath(_posterRelativePath);
        var previousThumbnailPath = GetSafeLibraryPath(_thumbnailRelativePath);

        using var httpClient = new HttpClient();
        // FileMode.CreateNew throws IOException if the name already exists instead of overwriting
        // it; ApplyOnlineMetadataAsync catches that as a failed download.
        await using (var sourceStream = await httpClient.GetStreamAsync(posterUrl))
        await using (var targetStream = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            await sourceStream.CopyToAsync(targetStream);
        }

        // If decoding throws here, the fields and the deletion list stay as they were, because
        // those updates come after this call.
        CreateThumbnail(destinationPath, thumbnailPath);
        _replacedArtwork.Add((previousPosterPath, destinationPath));
        _replacedArtwork.Add((previousThumbnailPath, thumbnailPath));
        _posterRelativePath = Path.GetRelativePath(_libraryRoot, destinationPath);
        _thumbnailRelativePath = Path.GetRelativePath(_libraryRoot, thumbnailPath);
        PosterPathTextBox.Text = _posterRelativePath;
        LoadArtworkPreview(destinationPath, false);
    }

    /// <summary>
    /// Downloads one backdrop or logo into the named folder and returns its path relative to the
    /// library root. The caller stores the returned path, and the file it replaces is queued for
    /// deletion.
    /// </summary>
    private async Task<string> DownloadAndApplyAdditionalArtworkAsync(
        string artworkUrl,
        string directoryName,
        string fileRole,
        string previousRelativePath)
    {
        var artworkDirectory = Path.Combine(_libraryRoot, directoryName);
        Directory.CreateDirectory(artworkDirectory);
        var extension = GetPortableArtworkExtension(artworkUrl);
        var fileName =
            $"{_item.Id}-{fileRole}-{DateTime.Now:yyyyMMddHHmmssfff}{extension}";
        var destinationPath = Path.Combine(artworkDirectory, fileName);
        var previousPath = GetSafeLibraryPath(previousRelativePath);

        using var httpClient = new HttpClient();
        await using (var sourceStream = await httpClient.GetStreamAsync(artworkUrl))
        await using (var targetStream = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            await sourceStream.CopyToAsync(targetStream);
        }

        _replacedArtwork.Add((previousPath, destinationPath));
        return Path.GetRelativePath(_libraryRoot, destinationPath);
    }

    /// <summary>
    /// Keeps ".jpg" or ".png" from the URL path and uses ".jpg" for anything else. A path ending in
    /// "/a.PNG" gives ".png", while ".jpeg", ".webp" or a relative URL give ".jpg"; the query
    /// string plays no part, since AbsolutePath excludes it.
    /// </summary>
    private static string GetPortableArtworkExtension(string artworkUrl)
    {
        if (Uri.TryCreate(artworkUrl, UriKind.Absolute, out var sourceUri))
        {
            var extension = Path.GetExtension(sourceUri.AbsolutePath).ToLowerInvariant();
            if (extension is ".jpg" or ".png")
            {
                return extension;
            }
        }

        return ".jpg";
    }

    /// <summary>
    /// Downloads one photo per actor in result order and returns the pipe-joined relative paths,
    /// with an empty entry for actors without a profile URL. For example, three actors where only
    /// the second lacks a photo give "people/a.jpg||people/c.jpg".
    /// </summary>
    private async Task<string> DownloadActorPhotosAsync(IReadOnlyList<OnlineActorInfo> actors)
    {
        var peopleDirectory = Path.Combine(_libraryRoot, "people");
        Directory.CreateDirectory(peopleDirectory);
        // The old photos are collected before any download. Only paths that GetActorPhotos returns
        // are included: files that exist and have a name at the same position in ActorsTextBox.
        var previousActorPhotoPaths = GetActorPhotos()
            .Select(photo => photo.PhotoPath)
            .ToList();

        var relativePaths = new List<string>();
        var version = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        using var httpClient = new HttpClient();

        for (var index = 0; index < actors.Count; index++)
        {
            var actor = actors[index];
            if (string.IsNullOrWhiteSpace(actor.ProfileUrl))
            {
                relativePaths.Add("");
                continue;
            }

            var safeName = MakeSafeFileName(actor.Name);
            // The two-digit position keeps names distinct when two actors share a name; for
            // example, the third actor gives "-03-".
            var fileName = $"{_item.Id}-{version}-{index + 1:00}-{safeName}.jpg";
            var destinationPath = Path.Combine(peopleDirectory, fileName);

            await using (var sourceStream = await httpClient.GetStreamAsync(actor.ProfileUrl))
            await using (var targetStream = new FileStream(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                await sourceStream.CopyToAsync(targetStream);
            }

            relativePaths.Add(Path.GetRelativePath(_libraryRoot, destinationPath));
        }

        // Old photos are queued only after every download has succeeded. If one download throws,
        // the exception leaves this method and the stored paths and deletion list stay as they
        // were.
        foreach (var previousActorPhotoPath in previousActorPhotoPaths)
        {
            _replacedArtwork.Add((previousActorPhotoPath, ""));
        }

        return string.Join("|", relativePaths);
    }

    /// <summary>
    /// Reads technical metadata from the video file with ffmpeg and writes it to the database at
    /// once, by relative path; it does not wait for save. It then copies the values onto _item so
    /// the display and a later save use them.
    /// </summary>
    private void ReloadTechnicalMetadataButton_Click(object sender, RoutedEventArgs e)
    {
        var filePath = GetSafeLibraryPath(_item.RelativePath);

        // A path outside the library comes back null from GetSafeLibraryPath and is reported the
        // same way as a missing file.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AppMessageBox.Show(
                this,
                T("MediaDetail.VideoFileMissing"),
                T("MediaEdit.TechnicalMetadataTitle"),
                icon: MessageBoxImage.Warning);
            return;
        }

        var metadataService = new VideoMetadataService(_config.FfmpegPath);
        var metadata = metadataService.ReadMetadata(filePath);

        if (metadata == null)
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.TechnicalMetadataUnavailable"),
                T("MediaEdit.TechnicalMetadataTitle"),
                icon: MessageBoxImage.Warning);
            return;
        }

        var database = new DatabaseService(_databasePath);
        database.UpdateMediaItemTechnicalMetadata(_item.RelativePath, metadata);

        _item.VideoWidth = metadata.Width;
        _item.VideoHeight = metadata.Height;
        _item.VideoQuality = metadata.Quality;
        _item.DurationSeconds = metadata.DurationSeconds;
        _item.VideoCodec = metadata.VideoCodec;
        _item.AudioCodec = metadata.AudioCodec;
        _item.AudioChannels = metadata.AudioChannels;
        _item.AudioLanguages = metadata.AudioLanguages;
        _item.SubtitleLanguages = metadata.SubtitleLanguages;
        _item.ContainerFormat = metadata.ContainerFormat;
        _item.VideoBitRate = metadata.VideoBitRate;
        _item.OverallBitRate = metadata.OverallBitRate;

        // Fills in runtime only when none is set, rounding the duration to the nearest minute:
        // 5430 s gives (5430 + 30) / 60 = 91, and 5400 s gives 90.
        if (_item.RuntimeMinutes <= 0 && metadata.DurationSeconds > 0)
        {
            _item.RuntimeMinutes = (metadata.DurationSeconds + 30) / 60;
        }

        UpdateTechnicalMetadataDisplay();

        AppMessageBox.Show(
            this,
            Format("MediaEdit.TechnicalMetadataLoaded", _item.VideoResolutionText, _item.VideoQuality),
            T("MediaEdit.TechnicalMetadataTitle"),
            icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Captures a frame at the given second through ThumbnailGenerationService. Negative or
    /// non-numeric input is rejected before anything runs.
    /// </summary>
    private void GenerateVideoThumbnailButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ThumbnailCaptureSecondsTextBox.Text.Trim(), out var seconds) || seconds < 0)
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.InvalidThumbnailTime"),
                T("MediaEdit.GenerateThumbnail"),
                icon: MessageBoxImage.Warning);
            return;
        }

        try
        {
            var previousThumbnailPath = GetSafeLibraryPath(_thumbnailRelativePath);
            var database = new DatabaseService(_databasePath);
            var thumbnailService = new ThumbnailGenerationService(
                _libraryRoot,
                database,
                seconds,
                _config.FfmpegPath);
            _thumbnailRelativePath = thumbnailService.GenerateVideoThumbnailForItem(_item, seconds);
            // Unlike the other artwork changes, the old thumbnail is deleted at once rather than
            // queued. It is kept when the generated path resolves to the same file.
            DeletePreviousArtwork(previousThumbnailPath, GetSafeLibraryPath(_thumbnailRelativePath) ?? "");
            // The new thumbnail takes the video shape only when there is no poster; otherwise it
            // appears in the poster frame.
            LoadArtworkPreview(
                GetSafeLibraryPath(_thumbnailRelativePath) ?? "",
                string.IsNullOrWhiteSpace(_posterRelativePath));
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                this,
                Format("MediaEdit.ThumbnailGenerateFailed", exception.Message),
                T("MediaEdit.GenerateThumbnail"),
                icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies a user-chosen image into posters with its own extension and writes a 300-pixel JPEG
    /// thumbnail next to it in thumbnails. Both names share the item id and a millisecond
    /// timestamp, and the old pair is queued for deletion.
    /// </summary>
    private void SelectPosterButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("MediaEdit.SelectPosterTitle"),
            Filter = T("MediaEdit.ImageFileFilter"),
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var postersDirectory = Path.Combine(_libraryRoot, "posters");
        var thumbnailsDirectory = Path.Combine(_libraryRoot, "thumbnails");
        Directory.CreateDirectory(postersDirectory);
        Directory.CreateDirectory(thumbnailsDirectory);
        var extension = Path.GetExtension(dialog.FileName);
        var uniqueVersion = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        var posterFileName = $"{_item.Id}-{uniqueVersion}{extension}";
        var thumbnailFileName = $"{_item.Id}-{uniqueVersion}.jpg";
        var destinationPath = Path.Combine(postersDirectory, posterFileName);
        var thumbnailPath = Path.Combine(thumbnailsDirectory, thumbnailFileName);
        var previousPosterPath = GetSafeLibraryPath(_posterRelativePath);
        var previousThumbnailPath = GetSafeLibraryPath(_thumbnailRelativePath);

        // Overwrite is allowed here, unlike the downloads, which use CreateNew.
        File.Copy(dialog.FileName, destinationPath, true);
        try
        {
            // The thumbnail is decoded from the chosen source file, not from the copy.
            CreateThumbnail(dialog.FileName, thumbnailPath);
        }
        catch (Exception exception) when (exception is NotSupportedException || exception is FileFormatException)
        {
            // Not a picture that can be decoded: the copy goes and the poster stays as it was.
            File.Delete(destinationPath);
            AppMessageBox.Show(
                this,
                Format("MediaEdit.ThumbnailGenerateFailed", exception.Message),
                T("MediaEdit.SelectPosterTitle"),
                icon: MessageBoxImage.Warning);
            return;
        }

        _replacedArtwork.Add((previousPosterPath, destinationPath));
        _replacedArtwork.Add((previousThumbnailPath, thumbnailPath));

        _posterRelativePath = Path.GetRelativePath(_libraryRoot, destinationPath);
        _thumbnailRelativePath = Path.GetRelativePath(_libraryRoot, thumbnailPath);
        PosterPathTextBox.Text = _posterRelativePath;
        LoadArtworkPreview(destinationPath, false);
    }

    /// <summary>
    /// Stores the copied backdrop path only when a file was actually copied; null means the dialog
    /// was cancelled or the file was rejected.
    /// </summary>
    private void SelectBackdropButton_Click(object sender, RoutedEventArgs e)
    {
        var relativePath = SelectAdditionalArtwork(
            "MediaEdit.SelectBackdropTitle",
            "backdrops",
            "backdrop",
            _backdropRelativePath);

        if (relativePath == null)
        {
            return;
        }

        _backdropRelativePath = relativePath;
        BackdropPathTextBox.Text = GetArtworkPathDisplay(_backdropRelativePath);
    }

    /// <summary>
    /// Queues the current backdrop for deletion and clears the path. With no backdrop set, the
    /// queued entry is null and DeletePreviousArtwork skips it.
    /// </summary>
    private void RemoveBackdropButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmAdditionalArtworkRemoval("MediaEdit.RemoveBackdropConfirmation"))
        {
            return;
        }

        _replacedArtwork.Add((GetSafeLibraryPath(_backdropRelativePath), ""));
        _backdropRelativePath = "";
        BackdropPathTextBox.Text = GetArtworkPathDisplay("");
    }

    /// <summary>
    /// Same flow as the backdrop, using the logos folder and the "logo" role in the file name.
    /// </summary>
    private void SelectLogoButton_Click(object sender, RoutedEventArgs e)
    {
        var relativePath = SelectAdditionalArtwork(
            "MediaEdit.SelectLogoTitle",
            "logos",
            "logo",
            _logoRelativePath);

        if (relativePath == null)
        {
            return;
        }

        _logoRelativePath = relativePath;
        LogoPathTextBox.Text = GetArtworkPathDisplay(_logoRelativePath);
    }

    private void RemoveLogoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmAdditionalArtworkRemoval("MediaEdit.RemoveLogoConfirmation"))
        {
            return;
        }

        _replacedArtwork.Add((GetSafeLibraryPath(_logoRelativePath), ""));
        _logoRelativePath = "";
        LogoPathTextBox.Text = GetArtworkPathDisplay("");
    }

    /// <summary>
    /// Copies a chosen JPEG or PNG into the given folder under "{item id}-{role}-{timestamp}{ext}"
    /// and queues the replaced file. It returns the new relative path, or null when the dialog is
    /// cancelled or the extension is not allowed.
    /// </summary>
    private string? SelectAdditionalArtwork(
        string dialogTitleKey,
        string directoryName,
        string fileRole,
        string previousRelativePath)
    {
        var dialog = new OpenFileDialog
        {
            Title = T(dialogTitleKey),
            Filter = T("MediaEdit.PortableArtworkFileFilter"),
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return null;
        }

        // The extension is lower-cased and kept as it is, so a ".jpeg" file is stored as ".jpeg".
        // Other formats are refused even when the file dialog filter would show them.
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png"))
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.PortableArtworkUnsupported"),
                T(dialogTitleKey),
                icon: MessageBoxImage.Warning);
            return null;
        }

        var artworkDirectory = Path.Combine(_libraryRoot, directoryName);
        Directory.CreateDirectory(artworkDirectory);
        var fileName = $"{_item.Id}-{fileRole}-{DateTime.Now:yyyyMMddHHmmssfff}{extension}";
        var destinationPath = Path.Combine(artworkDirectory, fileName);
        // Overwrite is false, so File.Copy throws if a file with this timestamped name already
        // exists; nothing here catches it.
        File.Copy(dialog.FileName, destinationPath, false);
        _replacedArtwork.Add((GetSafeLibraryPath(previousRelativePath), destinationPath));
        return Path.GetRelativePath(_libraryRoot, destinationPath);
    }

    private bool ConfirmAdditionalArtworkRemoval(string messageKey)
    {
        return AppMessageBox.Show(
            this,
            T(messageKey),
            T("MediaEdit.RemoveArtworkTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private string GetArtworkPathDisplay(string relativePath)
    {
        return string.IsNullOrWhiteSpace(relativePath)
            ? T("MediaEdit.ArtworkNotSelected")
            : relativePath;
    }

    /// <summary>
    /// Saves the whole edit. Title and year are validated first. Then metadata, poster and
    /// thumbnail, backdrop and logo, any pending online snapshots and flagged technical metadata
    /// are written, and the queued old files are deleted last. Setting DialogResult to true closes
    /// the dialog.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.TitleRequired"),
                T("MediaEdit.Title"),
                icon: MessageBoxImage.Warning);
            return;
        }

        // A blank year is valid and clears the stored year; only text that is not an integer stops
        // the save.
        if (!TryParseYear(YearTextBox.Text, out var year))
        {
            AppMessageBox.Show(
                this,
                T("MediaEdit.YearInvalid"),
                T("MediaEdit.Title"),
                icon: MessageBoxImage.Warning);
            return;
        }

        var database = new DatabaseService(_databasePath);
        database.UpdateMediaItemMetadata(
            _item.Id,
            title,
            GenreTextBox.Text.Trim(),
            DescriptionTextBox.Text.Trim(),
            NotesTextBox.Text.Trim(),
            CountryTextBox.Text.Trim(),
            DirectorTextBox.Text.Trim(),
            ActorsTextBox.Text.Trim(),
            _actorPhotoRelativePaths,
            StudioTextBox.Text.Trim(),
            DubbingTextBox.Text.Trim(),
            SubtitlesTextBox.Text.Trim(),
            _tmdbId,
            _imdbId,
            _originalTitle,
            _originalLanguage,
            _runtimeMinutes,
            _tagline,
            _tmdbRating,
            _tmdbVoteCount,
            year,
            RatingComboBox.SelectedIndex,
            FavoriteCheckBox.IsChecked == true,
            GetSelectedComboBoxValue(VideoModeComboBox, "2D"),
            GetSelectedComboBoxValue(ProjectionComboBox, "Flat"),
            GetSelectedComboBoxValue(StereoLayoutComboBox, "None"));
        // Poster and thumbnail are always written as a pair, matching how every poster action here
        // changes both.
        database.UpdateMediaItemArtwork(_item.Id, _posterRelativePath, _thumbnailRelativePath);
        database.UpdateMediaItemAdditionalArtwork(
            _item.Id,
            _backdropRelativePath,
            _logoRelativePath);

        if (_pendingOnlineMetadata != null)
        {
            foreach (var snapshot in _pendingOnlineMetadata.Snapshots)
            {
                // Each snapshot is linked to this item alone before saving, replacing whatever
                // links it carried.
                snapshot.LinkedMediaItemIds = new List<string> { _item.Id };
            }

            database.SaveOnlineMetadata(_pendingOnlineMetadata);
        }

        if (_technicalMetadataChanged)
        {
            database.UpdateMediaItemTechnicalMetadata(
                _item.RelativePath,
                new VideoTechnicalMetadata
                {
                    Width = _item.VideoWidth,
                    Height = _item.VideoHeight,
                    Quality = _item.VideoQuality,
                    DurationSeconds = _item.DurationSeconds,
                    VideoCodec = _item.VideoCodec,
                    AudioCodec = _item.AudioCodec,
                    AudioChannels = _item.AudioChannels,
                    AudioLanguages = _item.AudioLanguages,
                    SubtitleLanguages = _item.SubtitleLanguages,
                    ContainerFormat = _item.ContainerFormat,
                    VideoBitRate = _item.VideoBitRate,
                    OverallBitRate = _item.OverallBitRate,
                });
        }

        // Deletion runs after all database writes, so if a write throws, the old files remain on
        // disk. Entries whose new path resolves to the old file are skipped.
        foreach (var (previousPath, newPath) in _replacedArtwork)
        {
            DeletePreviousArtwork(previousPath, newPath);
        }

        DialogResult = true;
    }

    /// <summary>
    /// Shows a placeholder text when resolution or quality is blank; the summary line covers the
    /// other technical fields.
    /// </summary>
    private void UpdateTechnicalMetadataDisplay()
    {
        VideoResolutionTextBox.Text = string.IsNullOrWhiteSpace(_item.VideoResolutionText)
            ? T("MediaEdit.ResolutionMissing")
            : _item.VideoResolutionText;
        VideoQualityTextBox.Text = string.IsNullOrWhiteSpace(_item.VideoQuality)
            ? T("MediaEdit.QualityMissing")
            : _item.VideoQuality;
        TechnicalMetadataSummaryTextBlock.Text = CreateTechnicalMetadataSummary();
    }

    /// <summary>
    /// Joins each non-blank field as "label: value" with bullets, for example "Video codec: h264 •
    /// Container: mkv". When all fields are blank it returns a placeholder text instead.
    /// </summary>
    private string CreateTechnicalMetadataSummary()
    {
        var parts = new List<string>();

        AddPart(parts, T("MediaDetail.DurationFromFile"), _item.DurationText);
        AddPart(parts, T("MediaDetail.VideoCodec"), _item.VideoCodec);
        AddPart(parts, T("MediaDetail.AudioCodec"), _item.AudioCodec);
        AddPart(parts, T("MediaDetail.AudioLanguages"), _item.AudioLanguages);
        AddPart(parts, T("Main.Filters.Subtitles"), _item.SubtitleLanguages);
        AddPart(parts, T("MediaDetail.Container"), _item.ContainerFormat);
        AddPart(parts, "Bitrate", _item.OverallBitRateText);

        return parts.Count == 0
            ? T("MediaEdit.AdditionalMetadataMissing")
            : string.Join(" • ", parts);
    }

    private static void AddPart(List<string> parts, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add($"{label}: {value}");
        }
    }

    /// <summary>
    /// Creates one checkbox per configured genre, sorted with the default string order. Both
    /// Checked and Unchecked go to the same handler, and the initial ticks come from the current
    /// genre text.
    /// </summary>
    private void InitializeGenreChoices()
    {
        GenreChoicesPanel.Children.Clear();

        foreach (var genre in _config.Genres.OrderBy(genre => genre))
        {
            var checkBox = new CheckBox
            {
                Content = genre,
                Margin = new Thickness(0, 0, 12, 6),
            };
            checkBox.Checked += GenreChoiceCheckBox_Changed;
            checkBox.Unchecked += GenreChoiceCheckBox_Changed;
            GenreChoicesPanel.Children.Add(checkBox);
        }

        UpdateGenreChoiceSelection();
    }

    /// <summary>
    /// Ticks exactly the boxes whose genre appears in the text, ignoring case. While the flag is
    /// set, the Checked and Unchecked events this raises cannot rewrite the text.
    /// </summary>
    private void UpdateGenreChoiceSelection()
    {
        try
        {
            _isUpdatingGenreChoices = true;
            var selectedGenres = SplitGenres(GenreTextBox.Text)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var checkBox in GenreChoicesPanel.Children.OfType<CheckBox>())
            {
                var genre = checkBox.Content?.ToString() ?? string.Empty;
                checkBox.IsChecked = selectedGenres.Contains(genre);
            }
        }
        finally
        {
            _isUpdatingGenreChoices = false;
        }
    }

    /// <summary>
    /// Splits on commas and drops blanks, so "Drama, , Noir ," gives Drama and Noir.
    /// </summary>
    private static IEnumerable<string> SplitGenres(string genreText)
    {
        return genreText
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(genre => !string.IsNullOrWhiteSpace(genre));
    }

    private void RefreshActorPhotosDisplay()
    {
        ActorPhotosItemsControl.ItemsSource = GetActorPhotos();
    }

    /// <summary>
    /// Pairs actor names with photo paths by position and keeps only pairs whose file exists inside
    /// the library. With names "A, B, C" and paths "a.jpg||c.jpg", B is skipped because its path is
    /// empty. Extra names or paths beyond the shorter list are ignored.
    /// </summary>
    private List<ActorPhotoViewModel> GetActorPhotos()
    {
        var actorNames = ActorsTextBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // No RemoveEmptyEntries here: empty entries must stay so that positions keep matching the
        // names.
        var relativePaths = _actorPhotoRelativePaths
            .Split('|', StringSplitOptions.TrimEntries)
            .ToList();
        var photos = new List<ActorPhotoViewModel>();

        for (var index = 0; index < Math.Min(actorNames.Count, relativePaths.Count); index++)
        {
            var photoPath = GetSafeLibraryPath(relativePaths[index]);
            if (string.IsNullOrWhiteSpace(photoPath) || !File.Exists(photoPath))
            {
                continue;
            }

            photos.Add(new ActorPhotoViewModel
            {
                Name = actorNames[index],
                PhotoPath = photoPath,
            });
        }

        return photos;
    }

    /// <summary>
    /// Prefers the poster when its file exists; otherwise it returns the thumbnail path, or "" when
    /// that is blank or outside the library.
    /// </summary>
    private string GetCurrentArtworkPreviewPath()
    {
        var posterPath = GetSafeLibraryPath(_posterRelativePath);
        if (!string.IsNullOrWhiteSpace(posterPath) && File.Exists(posterPath))
        {
            return posterPath;
        }

        return GetSafeLibraryPath(_thumbnailRelativePath) ?? "";
    }

    /// <summary>
    /// Sets the preview shape, then shows the image or the placeholder when the path is blank or
    /// the file is missing.
    /// </summary>
    private void LoadArtworkPreview(string artworkPath, bool isVideoThumbnail)
    {
        SetArtworkPreviewLayout(isVideoThumbnail);

        if (string.IsNullOrWhiteSpace(artworkPath) || !File.Exists(artworkPath))
        {
            PosterImage.Source = null;
            PosterPlaceholderTextBlock.Visibility = Visibility.Visible;
            return;
        }

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the file is not held open and can be
        // replaced or deleted afterwards; Freeze makes the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(artworkPath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        PosterImage.Source = image;
        PosterPlaceholderTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A video thumbnail gets a 160×90 (16:9) frame showing the whole image; a poster gets 160×236
    /// and is cropped to fill it.
    /// </summary>
    private void SetArtworkPreviewLayout(bool isVideoThumbnail)
    {
        ArtworkPreviewBorder.Width = 160;
        ArtworkPreviewBorder.Height = isVideoThumbnail
            ? 90
            : 236;
        PosterImage.Stretch = isVideoThumbnail
            ? Stretch.Uniform
            : Stretch.UniformToFill;
    }

    /// <summary>
    /// Returns true with a null year for blank input, and true with the number for any integer
    /// after trimming, so " 1999 " gives 1999. Only non-numeric text returns false.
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

    /// <summary>
    /// Replaces each character that is invalid in file names with an underscore, so "A/B" becomes
    /// "A_B". A name that is blank, or becomes blank, turns into "actor".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidCharacter, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "actor" : value.Trim();
    }

    /// <summary>
    /// Resolves a stored relative path against the library root. It returns null for blank input,
    /// and for any result that doesn't start with the root's full path (ignoring case). For
    /// example, "..\x" under the root resolves outside it and gives null.
    /// </summary>
    private string? GetSafeLibraryPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var rootPath = Path.GetFullPath(_libraryRoot);
        var fullPath = Path.GetFullPath(Path.Combine(_libraryRoot, relativePath));

        if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return fullPath;
    }

    /// <summary>
    /// Decodes the source scaled to ThumbnailPixelWidth wide and saves it as a JPEG at quality 85.
    /// File.Create overwrites any file already at the destination.
    /// </summary>
    private static void CreateThumbnail(string sourcePath, string destinationPath)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = ThumbnailPixelWidth;
        image.UriSource = new Uri(sourcePath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        var encoder = new JpegBitmapEncoder
        {
            QualityLevel = 85,
        };
        encoder.Frames.Add(BitmapFrame.Create(image));

        using var outputStream = File.Create(destinationPath);
        encoder.Save(outputStream);
    }

    /// <summary>
    /// Deletes an old artwork file. It does nothing when the path is blank or the file is missing.
    /// It also keeps the file when the new path resolves to the same file, ignoring case, so an
    /// unchanged file is never removed. The I/O and path errors listed below are swallowed, leaving
    /// the file in place.
    /// </summary>
    private static void DeletePreviousArtwork(string? previousPath, string newPath)
    {
        if (string.IsNullOrWhiteSpace(previousPath) || !File.Exists(previousPath))
        {
            return;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(newPath) &&
                Path.GetFullPath(previousPath).Equals(
                    Path.GetFullPath(newPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            File.Delete(previousPath);
        }
        catch (IOException)
        {
            // Old artwork can be left behind if another process is using it.
        }
        catch (UnauthorizedAccessException)
        {
            // Old artwork can be left behind if permissions are not enough.
        }
        catch (ArgumentException)
        {
            // Invalid stored paths are ignored.
        }
        catch (NotSupportedException)
        {
            // Unsupported paths are ignored.
        }
    }

    /// <summary>
    /// Looks up the UI text for a resource key through LanguageService.
    /// </summary>
    private string T(string key)
    {
        return _languageService.Translate(key);
    }

    /// <summary>
    /// Fills the translated template's numbered placeholders with the arguments through
    /// string.Format.
    /// </summary>
    private string Format(string key, params object[] args)
    {
        return string.Format(T(key), args);
    }
}
