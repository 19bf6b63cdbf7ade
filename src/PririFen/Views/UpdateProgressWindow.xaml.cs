/*
 * Displays a titled message with a progress bar that callers advance through SetProgress, starting
 * at zero.
 */
using System.Windows;

namespace PririFen.Views;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow(string title, string message)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        Title = title;
        MessageTextBlock.Text = message;
        SetProgress(0);
    }

    public void SetProgress(int progress)
    {
        // Clamping means 150 shows as 100 % and -5 as 0 %.
        var value = System.Math.Clamp(progress, 0, 100);
        DownloadProgressBar.Value = value;
        PercentTextBlock.Text = $"{value} %";
    }
}
