/*
 * Lets the user pick a UPnP renderer found on the local network and control playback of one
 * library item on it. Discovery runs once when the window loads. Play gets a resource for the item
 * from the application's DLNA service, converts it first when needed, and starts a one-second poll
 * of transport state. The _device field marks the renderer now playing, and pause, stop, seek and
 * volume do nothing unless it is set. Every renderer call goes through RunAsync, which shows
 * failures in the status line and ignores cancellation once the window has closed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PririFen.Models;
using PririFen.Services;
using PririFen.Services.MediaServer;

namespace PririFen.Views;

/// <summary>
/// Plays a library item on a UPnP renderer through the running DLNA server and controls it.
/// </summary>
public partial class CastWindow : Window
{
    private readonly MediaItemListRow _item;
    private readonly string _libraryId;
    private readonly LanguageService _languageService = new();
    private readonly UpnpRendererController _controller = new();
    /// <summary>
    /// One token is shared by discovery, preparation and every renderer call, and it is cancelled
    /// on close.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly DispatcherTimer _stateTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the renderer that last accepted PlayAsync. It is null before Play and after Stop, and
    /// Play compares against it to resume rather than restart.
    /// </summary>
    private UpnpRendererDevice? _device;

    public CastWindow(MediaItemListRow item, string libraryId)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        _item = item;
        _libraryId = libraryId;
        Title = T("Cast.Title");
        ItemTitleTextBlock.Text = item.Title;
        VolumeTextBlock.Text = T("Cast.Volume");
        PlayButton.Content = T("Common.Play");
        PauseButton.Content = T("Player.Pause");
        StopButton.Content = T("Cast.Stop");
        // The tick runs on the UI thread and awaits inside RunAsync, so a failed state query shows
        // in the status line instead of escaping the event.
        _stateTimer.Tick += async (_, _) => await RunAsync(ShowStateAsync);
        Loaded += async (_, _) => await DiscoverRenderersAsync();
        Closed += (_, _) =>
        {
            // The poll is stopped first and pending calls are cancelled before the controller is
            // disposed, so a late tick cannot start a request on a disposed controller.
            _stateTimer.Stop();
            _cancellation.Cancel();
            _controller.Dispose();
        };
    }

    private string T(string key) => _languageService.Translate(key);

    private string Format(string key, params object[] args) => string.Format(T(key), args);

    private async Task DiscoverRenderersAsync()
    {
        StatusTextBlock.Text = T("Settings.Dlna.DevicesSearching");
        // Discovery needs a local IPv4 address. Without one the list stays empty, and Play returns
        // early because nothing is selected.
        var address = NetworkAddressSelector.SelectLocalIpv4Address(null);
        if (address is null)
        {
            StatusTextBlock.Text = T("Settings.Dlna.DevicesNoNetwork");
            return;
        }

        await RunAsync(async () =>
        {
            var devices = await new UpnpRendererDiscoveryService(address).DiscoverAsync(cancellationToken: _cancellation.Token);
            RenderersComboBox.ItemsSource = devices;
            // The first renderer is selected so Play works without a manual choice, and -1 clears
            // the selection when the list is empty.
            RenderersComboBox.SelectedIndex = devices.Count > 0 ? 0 : -1;
            StatusTextBlock.Text = devices.Count == 0
                ? T("Settings.Dlna.DevicesNoneFound")
                : Format("Settings.Dlna.DevicesFound", devices.Count);
        });
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (RenderersComboBox.SelectedItem is not UpnpRendererDevice device)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // On the same renderer as the current session, Play acts as resume after Pause.
            // Choosing another renderer falls through and starts the item on it.
            if (_device == device)
            {
                await _controller.ResumeAsync(device, _cancellation.Token);
                return;
            }

            var dlnaService = (Application.Current as App)?.DlnaService;
            // A missing App service, a false result and a null resource all lead to the not-shared
            // message.
            if (dlnaService is null || !dlnaService.TryGetPlaybackResource(_libraryId, _item.Id, out var resource) || resource is null)
            {
                StatusTextBlock.Text = T("Cast.NotShared");
                return;
            }

            // Progress<T> captures the UI context here, so its callback can set the bar and status
            // directly.
            if (DlnaCompatibilityService.RequiresConversion(resource))
            {
                var preparation = await dlnaService.PrepareCompatiblePlaybackAsync(
                    resource,
                    new Progress<DlnaCompatibilityProgress>(progress =>
                    {
                        PreparationProgressBar.Value = progress.Percent;
                        // The percent is truncated for display, so 42.7 shows as 42.
                        StatusTextBlock.Text = Format("Cast.Preparing", (int)progress.Percent);
                    }),
                    _cancellation.Token);
                if (!preparation.IsSuccess || preparation.Resource is null)
                {
                    StatusTextBlock.Text = Format("Cast.PrepareFailed", preparation.Error);
                    return;
                }

                resource = preparation.Resource;
            }

            await _controller.PlayAsync(device, resource, _cancellation.Token);
            // This is set only after PlayAsync succeeds, so a failed start leaves the other
            // controls inert.
            _device = device;
            // A null volume from the renderer shows as 0.
            VolumeSlider.Value = await _controller.GetVolumeAsync(device, _cancellation.Token) ?? 0;
            _stateTimer.Start();
        });
    }

    private async void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_device is { } device)
        {
            await RunAsync(() => _controller.PauseAsync(device, _cancellation.Token));
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_device is { } device)
        {
            // The timer stops and _device is cleared before the await. A tick during the stop
            // request then skips polling, and the next Play starts fresh instead of resuming.
            _stateTimer.Stop();
            _device = null;
            await RunAsync(() => _controller.StopAsync(device, _cancellation.Token));
        }
    }

    private async void PositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_device is { } device)
        {
            // The seek is sent only on mouse release, using the slider value in seconds, which
            // ShowStateAsync keeps in step with the renderer.
            await RunAsync(() => _controller.SeekAsync(device, TimeSpan.FromSeconds(PositionSlider.Value), _cancellation.Token));
        }
    }

    private async void VolumeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_device is { } device)
        {
            // The slider value is truncated, so 37.8 sends volume 37.
            await RunAsync(() => _controller.SetVolumeAsync(device, (int)VolumeSlider.Value, _cancellation.Token));
        }
    }

    private async Task ShowStateAsync()
    {
        if (_device is not { } device)
        {
            return;
        }

        var state = await _controller.GetPlaybackStateAsync(device, _cancellation.Token);
        // The escaped colons form a TimeSpan custom format, so a position of 1:05:09 shows as
        // 01:05:09.
        StatusTextBlock.Text = $"{state.TransportState}  {state.Position:hh\\:mm\\:ss} / {state.Duration:hh\\:mm\\:ss}";
        // While the user drags the slider, the poll leaves it alone. Otherwise each tick would
        // pull the thumb back before release sends the seek.
        if (!PositionSlider.IsMouseCaptureWithin)
        {
            PositionSlider.Maximum = state.Duration.TotalSeconds;
            PositionSlider.Value = state.Position.TotalSeconds;
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Any other exception, including cancellation while the window is still open, ends up in
        // the status line instead of propagating out of the async void handlers.
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = Format("Main.OperationFailed", ex.Message);
        }
    }
}
