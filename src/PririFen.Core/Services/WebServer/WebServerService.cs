/*
 * Manages one web host built from the saved configuration. Applying configuration always restarts
 * it, and it can be stopped on request or at disposal. Every start, stop and restart runs under
 * one semaphore, so these calls are serialized and the host field is never replaced while another
 * call is using it. Status comes from the live host when one exists, and otherwise from the last
 * recorded status, which keeps a start error after the failed host is dropped.
 */
namespace PririFen.Services.WebServer;

public sealed class WebServerService : IAsyncDisposable
{
    private readonly ConfigService _configService;
    private EvrivoWebHost? _host;
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private WebServerStatus _lastStatus = WebServerStatus.Stopped;

    public WebServerService(ConfigService configService)
    {
        _configService = configService;
    }

    public WebServerStatus Status => _host?.Status ?? _lastStatus;

    public async Task ApplyConfigurationAsync(
        bool applicationStartup = false,
        CancellationToken cancellationToken = default)
    {
        // If cancellation happens while waiting, the try block is never entered, so the semaphore
        // is not released.
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Any running host is stopped first, so applying unchanged settings still restarts it
            // and reloads the configuration.
            if (_host is not null)
            {
                await _host.StopAsync().ConfigureAwait(false);
                _host = null;
            }

            var config = _configService.Load();
            // At application startup the server also needs AutoStart. A later explicit apply needs
            // only IsEnabled.
            if (!config.WebServer.IsEnabled || (applicationStartup && !config.WebServer.AutoStart))
            {
                _lastStatus = WebServerStatus.Stopped;
                return;
            }

            var repository = new WebUserRepository();
            var accountService = new WebAccountService(repository);
            var translations = new LanguageService().LoadTranslationsByPrefix(config.UiLanguage, "Web.");
            _host = new EvrivoWebHost(config, accountService, repository, translations);
            try
            {
                await _host.StartAsync(cancellationToken).ConfigureAwait(false);
                _lastStatus = _host.Status;
            }
            catch (Exception ex)
            {
                // The error status is copied from the host's own status with Error state and the
                // exception message. The host is then disposed and cleared, so Status reads this
                // stored value.
                _lastStatus = _host.Status with
                {
                    State = WebServerState.Error,
                    Message = ex.Message
                };
                await _host.DisposeAsync().ConfigureAwait(false);
                _host = null;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_host is not null)
            {
                await _host.StopAsync().ConfigureAwait(false);
                _host = null;
            }

            _lastStatus = WebServerStatus.Stopped;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops before disposing the semaphore, because StopAsync still needs to acquire it.
        await StopAsync().ConfigureAwait(false);
        _lifecycleLock.Dispose();
    }
}
