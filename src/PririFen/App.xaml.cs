/*
 * Starts the application: Main runs Velopack's startup handling first, then starts WPF. OnStartup
 * applies the saved UI language, then creates the DLNA service and the web server service in that
 * order, and each one applies its configuration with the startup flag set. OnExit disposes both
 * services synchronously.
 */
using System.Windows;
using PririFen.Services;
using PririFen.Services.MediaServer;
using PririFen.Services.WebServer;
using Velopack;

namespace PririFen;

public partial class App : Application
{
    private readonly ConfigService _configService = new();

    public DlnaService? DlnaService { get; private set; }

    public WebServerService? WebServerService { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // Runs before any WPF object is created.
        VelopackApp.Build().Run();
        App app = new();
        app.InitializeComponent();
        app.Run();
    }

    public Task ApplyDlnaConfigurationAsync(bool applicationStartup = false)
    {
        // Returns a completed task while the service does not exist yet.
        return DlnaService?.ApplyConfigurationAsync(applicationStartup) ?? Task.CompletedTask;
    }

    public Task ApplyWebServerConfigurationAsync(bool applicationStartup = false)
    {
        return WebServerService?.ApplyConfigurationAsync(applicationStartup) ?? Task.CompletedTask;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        var config = _configService.Load();
        // The language is applied before base.OnStartup runs.
        new LanguageService().ApplyLanguage(config.UiLanguage);
        base.OnStartup(e);

        DlnaService = new DlnaService(_configService);
        await ApplyDlnaConfigurationAsync(applicationStartup: true);
        WebServerService = new WebServerService(_configService);
        await ApplyWebServerConfigurationAsync(applicationStartup: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit cannot await, so disposal blocks here; DLNA is disposed before the web server.
        DlnaService?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        WebServerService?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
