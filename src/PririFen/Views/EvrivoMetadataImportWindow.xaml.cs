/*
 * Shows the given metadata comparison fields in a grid with translated names and lets the user
 * choose which ones to import, either in the grid or with the bulk selection buttons. Any
 * IsSelected change on a field refreshes a selected-of-total summary line. The caller reads
 * SelectedKeys after Apply closes the dialog.
 */
using System.ComponentModel;
using System.Windows;
using PririFen.Helpers;
using PririFen.Models.PortableMetadata;
using PririFen.Services;

namespace PririFen.Views;

public partial class EvrivoMetadataImportWindow : Window
{
    private readonly LanguageService _languageService = new();
    private readonly List<EvrivoMetadataComparisonField> _fields;

    public EvrivoMetadataImportWindow(IEnumerable<EvrivoMetadataComparisonField> fields)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);

        // The sequence is materialised once, so the grid, the counts and SelectedKeys all work on
        // the same field objects.
        _fields = fields.ToList();
        foreach (var field in _fields)
        {
            field.DisplayName = T(field.LabelKey);
            field.PropertyChanged += Field_PropertyChanged;
        }

        ComparisonDataGrid.ItemsSource = _fields;
        UpdateSelectionSummary();
    }

    public IReadOnlyList<string> SelectedKeys =>
        _fields.Where(item => item.IsSelected).Select(item => item.Key).ToList();

    protected override void OnClosed(System.EventArgs e)
    {
        // The handlers are detached so that the fields hold no references back to the closed
        // window.
        foreach (var field in _fields)
            field.PropertyChanged -= Field_PropertyChanged;

        base.OnClosed(e);
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        SetSelection(_ => true);
    }

    private void SelectEmptyButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects only fields that are empty in the database and have non-whitespace text in the
        // file; all other fields are deselected.
        SetSelection(field => field.DatabaseValueIsEmpty && !string.IsNullOrWhiteSpace(field.FileValue));
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        SetSelection(_ => false);
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!SelectedKeys.Any())
        {
            AppMessageBox.Show(this, T("MetadataImport.NothingSelected"), T("MetadataImport.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void SetSelection(System.Func<EvrivoMetadataComparisonField, bool> predicate)
    {
        foreach (var field in _fields)
            field.IsSelected = predicate(field);

        UpdateSelectionSummary();
    }

    private void Field_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EvrivoMetadataComparisonField.IsSelected))
            UpdateSelectionSummary();
    }

    private void UpdateSelectionSummary()
    {
        // Placeholder 0 is the selected count and placeholder 1 is the total, so 3 ticked out of
        // 10 fills in 3 and 10.
        SelectionSummaryTextBlock.Text = string.Format(
            T("MetadataImport.SelectionSummary"),
            _fields.Count(field => field.IsSelected),
            _fields.Count);
    }

    private string T(string key) => _languageService.Translate(key);
}
