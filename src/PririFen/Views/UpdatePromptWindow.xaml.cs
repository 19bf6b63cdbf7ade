/*
 * Asks a yes-or-no question using caller-supplied title, message and button labels.
 */
using System.Windows;

namespace PririFen.Views;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string title, string message, string yesText, string noText)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        Title = title;
        MessageTextBlock.Text = message;
        YesButton.Content = yesText;
        NoButton.Content = noText;
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog return
        // true.
        DialogResult = true;
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
