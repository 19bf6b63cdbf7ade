using System.Windows;
using PririFen.Services;
using PririFen.Services.MediaServer;
using Velopack;

namespace PririFen;

public partial class App : Application
{
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        App app = new();
        app.InitializeComponent();
        app.Run();
    }

    public DlnaService DlnaService { get; } = new(new ConfigService());

    public Task ApplyDlnaConfigurationAsync(bool applicationStartup = false)
    {
        return DlnaService.ApplyConfigurationAsync(applicationStartup);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        var config = new ConfigService().Load();
        new LanguageService().ApplyLanguage(config.UiLanguage);

        // The issue that brings WebServerService into the build adds it here like DlnaService: the WebServerService
        // property, ApplyWebServerConfigurationAsync() run with applicationStartup: true, and disposed in OnExit.
        base.OnStartup(e);
        await ApplyDlnaConfigurationAsync(applicationStartup: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Task.Run(async () => await DlnaService.DisposeAsync()).Wait();
        base.OnExit(e);
    }
}
