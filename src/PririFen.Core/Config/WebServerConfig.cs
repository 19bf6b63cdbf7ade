/*
 * Holds the built-in web server settings, shaped like the DLNA settings but with its own default
 * port 8770 and a session timeout.
 */
namespace PririFen.Config;

public class WebServerConfig
{
    public bool IsEnabled { get; set; }
    public bool AutoStart { get; set; } = true;
    public string FriendlyName { get; set; } = "PririFen";
    public int HttpPort { get; set; } = 8770;
    public string NetworkInterfaceId { get; set; } = "";
    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = 1440;
    public List<WebLibraryShareConfig> LibraryShares { get; set; } = [];
}

public class WebLibraryShareConfig
{
    public string LibraryId { get; set; } = "";
    public bool IsEnabled { get; set; }
    public List<string> Categories { get; set; } = [];
}
