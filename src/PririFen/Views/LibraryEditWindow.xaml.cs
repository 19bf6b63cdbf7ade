/*
 * Edits a MediaLibraryConfig in place. The constructor copies the name, root path and two flags
 * into the controls. Browse fills in the path, and also the name if that is empty. Save validates
 * the input, writes it back to the same object and sets DialogResult to true. The caller reads
 * Library after the dialog returns; only Save assigns the object's properties.
 */
using System.IO;
using System.Windows;
using PririFen.Config;
using PririFen.Services;

namespace PririFen.Views
{
    public partial class LibraryEditWindow : Window
    {
        /// <summary>
        /// This is the instance passed in by the caller, so values assigned by Save are visible
        /// through the caller's own reference.
        /// </summary>
        private readonly MediaLibraryConfig _library;
        private readonly LanguageService _languageService = new LanguageService();

        public LibraryEditWindow(MediaLibraryConfig library, bool isNew)
        {
            InitializeComponent();
            WindowIconHelper.Apply(this);
            WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
            _library = library;
            TitleTextBlock.Text = _languageService.Translate(isNew ? "LibraryEdit.Title.Add" : "LibraryEdit.Title.Edit");
            NameTextBox.Text = _library.Name;
            RootPathTextBox.Text = _library.RootPath;
            IsEnabledCheckBox.IsChecked = _library.IsEnabled;
            IsReadOnlyCheckBox.IsChecked = _library.IsReadOnly;
        }

        public MediaLibraryConfig Library
        {
            get
            {
                return _library;
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog();
            dialog.Title = _languageService.Translate("Settings.Dialog.SelectLibraryTitle");
            // Falls back to the Documents folder when the typed path does not exist, including
            // when the box is empty.
            dialog.InitialDirectory = Directory.Exists(RootPathTextBox.Text.Trim())
                ? RootPathTextBox.Text.Trim()
                : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            dialog.Multiselect = false;
            // ShowDialog returns bool?, and both null and false count as a cancel that leaves the
            // text boxes untouched.
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }

            RootPathTextBox.Text = dialog.FolderName;
            // A name is suggested from the chosen folder only when the user has not typed one, so
            // an existing name is kept.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                NameTextBox.Text = CreateLibraryDisplayName(dialog.FolderName);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string name = NameTextBox.Text.Trim();
            string path = RootPathTextBox.Text.Trim();
            // Both checks run on trimmed text and return before anything is written, so a rejected
            // save leaves _library unchanged.
            if (string.IsNullOrWhiteSpace(name))
            {
                AppMessageBox.Show(this, _languageService.Translate("LibraryEdit.Validation.NameRequired"), _languageService.Translate("LibraryEdit.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                AppMessageBox.Show(this, _languageService.Translate("LibraryEdit.Validation.PathRequired"), _languageService.Translate("LibraryEdit.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _library.Name = name;
            _library.RootPath = path;
            // An indeterminate (null) checkbox state is saved as false.
            _library.IsEnabled = IsEnabledCheckBox.IsChecked.GetValueOrDefault();
            _library.IsReadOnly = IsReadOnlyCheckBox.IsChecked.GetValueOrDefault();
            // Setting DialogResult closes the window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }

        private static string CreateLibraryDisplayName(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return "";
            }

            // Trailing separators are stripped so that "C:\Media\Movies\" yields "Movies". For a
            // drive root like "C:\", GetFileName returns an empty name, so the original path is
            // returned instead.
            string trimmedPath = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string folderName = Path.GetFileName(trimmedPath);
            return string.IsNullOrWhiteSpace(folderName) ? rootPath : folderName;
        }
    }
}
