using System.Windows;
using PririFen.Services;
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

    protected override void OnStartup(StartupEventArgs e)
    {
        var config = new ConfigService().Load();
        new LanguageService().ApplyLanguage(config.UiLanguage);

        // The issues that bring DlnaService and WebServerService into the build add them here: the DlnaService and
        // WebServerService properties, ApplyDlnaConfigurationAsync() and ApplyWebServerConfigurationAsync() run with
        // applicationStartup: true, and both services disposed in OnExit.
        base.OnStartup(e);
    }
}
