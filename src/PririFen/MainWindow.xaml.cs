using System.IO;
using System.Windows;
using System.Windows.Controls;
using PririFen.Config;
using PririFen.Database;
using PririFen.Models;
using PririFen.Services;

namespace PririFen;

public partial class MainWindow : Window
{
    private readonly LanguageService _languageService = new LanguageService();

    public MainWindow()
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        TitleColumn.Header = T("Main.Column.Title");
        YearColumn.Header = T("Main.Column.Year");
        CategoryColumn.Header = T("Main.Column.Category");
        QualityColumn.Header = T("Main.Column.Quality");
        DurationColumn.Header = T("Main.Column.Duration");

        var libraries = new ConfigService().Load().Libraries
            .Where(library => library.IsEnabled && !string.IsNullOrWhiteSpace(library.RootPath))
            .ToList();
        LibraryComboBox.ItemsSource = libraries;
        LibraryComboBox.Visibility = libraries.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        LibraryComboBox.SelectedIndex = libraries.Count > 0 ? 0 : -1;
    }

    private void LibraryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadLibrary(LibraryComboBox.SelectedItem as MediaLibraryConfig);
    }

    private void LoadLibrary(MediaLibraryConfig? library)
    {
        MediaItemsDataGrid.ItemsSource = library is not null && File.Exists(library.DatabasePath)
            ? MediaItemListRow.CreateRows(new DatabaseService(library.DatabasePath).GetAllMediaItems())
            : null;
    }

    private string T(string key) => _languageService.Translate(key);
}
