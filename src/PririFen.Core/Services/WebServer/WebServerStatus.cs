/*
 * State of the web server, with the address and port it reports; Stopped carries neither.
 */
namespace PririFen.Services.WebServer;

public enum WebServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}

public sealed record WebServerStatus(WebServerState State, string LocalAddress, int Port, string Message)
{
    public static WebServerStatus Stopped { get; } = new(WebServerState.Stopped, "", 0, "");
}
