/*
 * Centers a window over the main window once it has loaded, when its actual size is known.
 */
using System.Windows;

namespace PririFen.Helpers;

public static class WindowPlacementHelper
{
    public static void CenterOverMainWindowWhenShown(Window window)
    {
        window.Loaded += (_, _) =>
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is null || ReferenceEquals(mainWindow, window))
            {
                return;
            }

            // A maximized main window is replaced by the work area. E.g. main window at Left 100
            // and width 1000, dialog 400 wide: Left = 100 + (1000 − 400) / 2 = 400.
            var area = mainWindow.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea
                : new Rect(mainWindow.Left, mainWindow.Top, mainWindow.ActualWidth, mainWindow.ActualHeight);
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
            window.Top = area.Top + (area.Height - window.ActualHeight) / 2;
        };
    }
}
