/*
 * Displays a ready-made list of duplicate rows and a summary string in a window centred over the
 * main window. It does no duplicate detection itself and only closes when its button is clicked.
 */
using System.Windows;
using PririFen.Models;

namespace PririFen.Views
{
    public partial class DuplicateCheckWindow : Window
    {
        public DuplicateCheckWindow(IReadOnlyCollection<DuplicateMediaItemRow> duplicateRows, string summary)
        {
            InitializeComponent();
            WindowIconHelper.Apply(this);
            WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
            SummaryTextBlock.Text = summary;
            DuplicateDataGrid.ItemsSource = duplicateRows;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
