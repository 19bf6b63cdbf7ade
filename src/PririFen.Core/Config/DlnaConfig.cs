/*
 * Holds the DLNA server settings: an enabled flag, HTTP port 8765 by default, and per-library
 * shares that each carry their own enabled flag and category list.
 */
namespace PririFen.Config;

public class DlnaConfig
{
    public bool IsEnabled { get; set; }
    public bool AutoStart { get; set; } = true;
    public string FriendlyName { get; set; } = "PririFen";
    public int HttpPort { get; set; } = 8765;
    public string NetworkInterfaceId { get; set; } = "";
    public string DeviceUuid { get; set; } = "";
    /// <summary>
    /// Each share holds a library Id string, not a reference to the library object.
    /// </summary>
    public List<DlnaLibraryShareConfig> LibraryShares { get; set; } = [];
}

public class DlnaLibraryShareConfig
{
    public string LibraryId { get; set; } = "";
    public bool IsEnabled { get; set; }
    public List<string> Categories { get; set; } = [];
}
