/*
 * Builds the XML that the media server returns to UPnP clients: the device description, the SCPD
 * documents for ContentDirectory and ConnectionManager, and SOAP responses. Browse answers wrap a
 * DIDL-Lite document that lists either category containers or the items of a catalog page. Each
 * item gets one res element per playable stream: the cached compatible MP4 if present, the
 * original file, and each subtitle. Media URLs are formed by appending paths to baseUrl, so
 * baseUrl must end with a slash.
 */
using System.Globalization;
using System.Xml.Linq;
using PririFen.Models;

namespace PririFen.Services.MediaServer;

/// <summary>
/// Builds the UPnP device description, the service descriptions and the SOAP/DIDL-Lite answers of the media server.
/// </summary>
public static class DlnaXmlBuilder
{
    /// <summary>
    /// The service type URNs also serve as the namespaces of SOAP response elements.
    /// </summary>
    private const string ContentDirectoryService = "urn:schemas-upnp-org:service:ContentDirectory:1";
    private const string ConnectionManagerService = "urn:schemas-upnp-org:service:ConnectionManager:1";
    /// <summary>
    /// Appended to the protocolInfo of every video res element.
    /// </summary>
    private const string DlnaFeatures = "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";
    private static readonly XNamespace DeviceNamespace = "urn:schemas-upnp-org:device-1-0";
    private static readonly XNamespace ServiceNamespace = "urn:schemas-upnp-org:service-1-0";
    private static readonly XNamespace DlnaNamespace = "urn:schemas-dlna-org:device-1-0";
    private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace DidlNamespace = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
    private static readonly XNamespace DcNamespace = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace UpnpNamespace = "urn:schemas-upnp-org:metadata-1-0/upnp/";

    /// <summary>
    /// Service entries give root-relative SCPD and control paths, which clients resolve against
    /// URLBase.
    /// </summary>
    public static string CreateDeviceDescription(string friendlyName, string deviceUuid, string baseUrl)
    {
        var ns = DeviceNamespace;
        return ToXml(new XElement(ns + "root",
            new XAttribute(XNamespace.Xmlns + "dlna", DlnaNamespace),
            new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
            new XElement(ns + "URLBase", baseUrl),
            new XElement(ns + "device",
                new XElement(ns + "deviceType", "urn:schemas-upnp-org:device:MediaServer:1"),
                new XElement(DlnaNamespace + "X_DLNADOC", "DMS-1.50"),
                new XElement(ns + "friendlyName", friendlyName),
                new XElement(ns + "manufacturer", "Evrivo"),
                new XElement(ns + "modelName", "Evrivo Media Server"),
                new XElement(ns + "UDN", "uuid:" + deviceUuid),
                new XElement(ns + "serviceList",
                    CreateService(ContentDirectoryService, "ContentDirectory", "/dlna/content-directory.xml", "/dlna/control/content-directory"),
                    CreateService(ConnectionManagerService, "ConnectionManager", "/dlna/connection-manager.xml", "/dlna/control/connection-manager")))));
    }

    public static string CreateContentDirectoryScpd()
    {
        return CreateScpd(
            [
                ("Browse",
                [
                    ("ObjectID", "in", "A_ARG_TYPE_ObjectID"), ("BrowseFlag", "in", "A_ARG_TYPE_BrowseFlag"),
                    ("Filter", "in", "A_ARG_TYPE_Filter"), ("StartingIndex", "in", "A_ARG_TYPE_Index"),
                    ("RequestedCount", "in", "A_ARG_TYPE_Count"), ("SortCriteria", "in", "A_ARG_TYPE_SortCriteria"),
                    ("Result", "out", "A_ARG_TYPE_Result"), ("NumberReturned", "out", "A_ARG_TYPE_Count"),
                    ("TotalMatches", "out", "A_ARG_TYPE_Count"), ("UpdateID", "out", "A_ARG_TYPE_UpdateID")
                ]),
                ("GetSearchCapabilities", [("SearchCaps", "out", "SearchCapabilities")]),
                ("GetSortCapabilities", [("SortCaps", "out", "SortCapabilities")]),
                ("GetSystemUpdateID", [("Id", "out", "SystemUpdateID")])
            ],
            [
                ("A_ARG_TYPE_ObjectID", "string"), ("A_ARG_TYPE_BrowseFlag", "string"), ("A_ARG_TYPE_Filter", "string"),
                ("A_ARG_TYPE_Index", "ui4"), ("A_ARG_TYPE_Count", "ui4"), ("A_ARG_TYPE_SortCriteria", "string"),
                ("A_ARG_TYPE_Result", "string"), ("A_ARG_TYPE_UpdateID", "ui4"), ("SearchCapabilities", "string"),
                ("SortCapabilities", "string"), ("SystemUpdateID", "ui4")
            ]);
    }

    public static string CreateConnectionManagerScpd()
    {
        return CreateScpd(
            [
                ("GetProtocolInfo", [("Source", "out", "SourceProtocolInfo"), ("Sink", "out", "SinkProtocolInfo")]),
                ("GetCurrentConnectionIDs", [("ConnectionIDs", "out", "CurrentConnectionIDs")])
            ],
            [("SourceProtocolInfo", "string"), ("SinkProtocolInfo", "string"), ("CurrentConnectionIDs", "string")]);
    }

    /// <summary>
    /// Root "0" lists the shared categories, a category lists its items; BrowseMetadata describes the object itself.
    /// </summary>
    public static string CreateBrowseResponse(
        string objectId,
        MediaCatalogSnapshot snapshot,
        MediaCatalogPage page,
        string baseUrl,
        bool metadataOnly,
        int startingIndex,
        int requestedCount)
    {
        // Declares the dc, upnp and dlna prefixes once on the DIDL root, so child elements reuse
        // them.
        var didl = new XElement(DidlNamespace + "DIDL-Lite",
            new XAttribute(XNamespace.Xmlns + "dc", DcNamespace),
            new XAttribute(XNamespace.Xmlns + "upnp", UpnpNamespace),
            new XAttribute(XNamespace.Xmlns + "dlna", DlnaNamespace));
        int totalMatches;
        if (objectId == "0")
        {
            // Categories are merged across libraries ignoring case, so "Movies" shared by two
            // libraries appears once. They are then sorted in the current culture.
            var categories = snapshot.Libraries
                .SelectMany(library => library.SharedCategories)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // BrowseMetadata on the root describes the root itself: one container with parent -1
            // and childCount equal to the number of categories, with TotalMatches 1.
            if (metadataOnly)
            {
                didl.Add(CreateContainer("0", "-1", "root", categories.Count));
                totalMatches = 1;
            }
            else
            {
                // StartingIndex skips categories, and a RequestedCount of 0 returns all the rest.
                // Example: 5 categories with start 2 and count 2 return the third and fourth,
                // while TotalMatches stays 5.
                var pageCategories = categories.Skip(startingIndex);
                // Each category's childCount counts matching items across the whole snapshot,
                // ignoring case, not just one page.
                didl.Add((requestedCount > 0 ? pageCategories.Take(requestedCount) : pageCategories)
                    .Select(category => CreateContainer(
                        DlnaContainerId.CreateCategoryId(category),
                        "0",
                        category,
                        snapshot.Items.Count(item => item.MediaItem.Category.Equals(category, StringComparison.OrdinalIgnoreCase)))));
                totalMatches = categories.Count;
            }
        }
        else if (metadataOnly && DlnaContainerId.TryParseCategoryId(objectId, out var category))
        {
            // Metadata for a category takes its childCount from page.TotalMatches and names the
            // root as its parent.
            didl.Add(CreateContainer(objectId, "0", category, page.TotalMatches));
            totalMatches = 1;
        }
        else
        {
            // Any other object ID, including a category browsed for children, lists the page's
            // items as given. startingIndex and requestedCount are not applied here.
            didl.Add(page.Items.Select(item => CreateItem(item, baseUrl)));
            totalMatches = page.TotalMatches;
        }

        // Result carries the DIDL-Lite as a string, so it is escaped inside the SOAP body.
        // NumberReturned counts the top-level DIDL elements, and UpdateID is the snapshot version.
        return CreateSoapResponse(
            ContentDirectoryService,
            "Browse",
            ("Result", didl.ToString(SaveOptions.DisableFormatting)),
            ("NumberReturned", didl.Elements().Count().ToString(CultureInfo.InvariantCulture)),
            ("TotalMatches", totalMatches.ToString(CultureInfo.InvariantCulture)),
            ("UpdateID", snapshot.Version.ToString(CultureInfo.InvariantCulture)));
    }

    public static string CreateSimpleSoapResponse(string action, params (string Name, string Value)[] values)
    {
        // Only the two ConnectionManager actions use that service's namespace; any other action
        // name is answered as ContentDirectory.
        var service = action is "GetProtocolInfo" or "GetCurrentConnectionIDs" ? ConnectionManagerService : ContentDirectoryService;
        return CreateSoapResponse(service, action, values);
    }

    private static string CreateSoapResponse(string service, string action, params (string Name, string Value)[] values)
    {
        XNamespace serviceNamespace = service;
        // The response element is named action + "Response" in the service namespace with prefix
        // u, while its argument elements carry no namespace.
        return ToXml(new XElement(SoapNamespace + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", SoapNamespace),
            new XAttribute(SoapNamespace + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(SoapNamespace + "Body",
                new XElement(serviceNamespace + (action + "Response"),
                    new XAttribute(XNamespace.Xmlns + "u", serviceNamespace),
                    values.Select(value => new XElement(value.Name, value.Value))))));
    }

    private static XElement CreateContainer(string id, string parentId, string title, int childCount)
    {
        return new XElement(DidlNamespace + "container",
            new XAttribute("id", id),
            new XAttribute("parentID", parentId),
            new XAttribute("restricted", "1"),
            new XAttribute("childCount", childCount),
            new XElement(DcNamespace + "title", title),
            new XElement(UpnpNamespace + "class", "object.container.storageFolder"));
    }

    private static XElement CreateItem(MediaCatalogItem item, string baseUrl)
    {
        var media = item.MediaItem;
        // The object ID is escaped only where it goes into URLs; the id attribute keeps the raw
        // value.
        var objectId = Uri.EscapeDataString(item.ObjectId);
        var duration = TimeSpan.FromSeconds(media.DurationSeconds);
        // Hours do not wrap at 24: 3725 seconds gives "1:02:05.000" and 90000 seconds gives
        // "25:00:00.000".
        var durationText = $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}.000";
        var element = new XElement(DidlNamespace + "item",
            new XAttribute("id", item.ObjectId),
            new XAttribute("parentID", DlnaContainerId.CreateCategoryId(media.Category)),
            new XAttribute("restricted", "1"),
            new XElement(DcNamespace + "title", media.Title),
            new XElement(UpnpNamespace + "class", "object.item.videoItem"));
        if (media.Year is { } year)
        {
            // Only the year is known, so the date is January 1 of that year, e.g. 1999-01-01.
            element.Add(new XElement(DcNamespace + "date", $"{year:0000}-01-01"));
        }

        if (!string.IsNullOrWhiteSpace(media.Genre))
        {
            element.Add(new XElement(UpnpNamespace + "genre", media.Genre));
        }

        if (!string.IsNullOrWhiteSpace(media.Description))
        {
            element.Add(new XElement(DcNamespace + "description", media.Description));
        }

        // Artwork is advertised when either a poster file or a thumbnail file exists.
        if (File.Exists(item.PosterPath) || File.Exists(item.ThumbnailPath))
        {
            element.Add(new XElement(UpnpNamespace + "albumArtURI", baseUrl + "dlna/artwork/" + objectId));
        }

        // The compatible copy's res comes before the original's and is added only when the copy of
        // the default tracks already exists.
        var compatibleCopy = DlnaCompatibilityService.GetStatus(item);
        if (compatibleCopy.Exists)
        {
            element.Add(CreateVideoResource(baseUrl + "dlna/compatible/" + objectId, "video/mp4", new FileInfo(compatibleCopy.Path).Length, durationText, media));
        }

        // The original's MIME type is derived from its file path, and its size comes from the
        // catalog entry.
        element.Add(CreateVideoResource(baseUrl + "dlna/media/" + objectId, MediaMimeTypes.GetVideoMimeType(item.MediaPath), media.FileSize, durationText, media));
        // Subtitles are addressed by their position in SubtitlePaths, so the first one is served
        // as .../0.srt.
        element.Add(item.SubtitlePaths.Select((_, index) => new XElement(DidlNamespace + "res",
            new XAttribute("protocolInfo", "http-get:*:text/srt:*"),
            baseUrl + "dlna/subtitle/" + objectId + "/" + index.ToString(CultureInfo.InvariantCulture) + ".srt")));
        return element;
    }

    private static XElement CreateVideoResource(string url, string mimeType, long size, string duration, MediaItem media)
    {
        var resource = new XElement(DidlNamespace + "res",
            new XAttribute("protocolInfo", $"http-get:*:{mimeType}:{DlnaFeatures}"),
            new XAttribute("size", size),
            new XAttribute("duration", duration),
            url);
        // Resolution is omitted unless both dimensions are positive.
        if (media.VideoWidth > 0 && media.VideoHeight > 0)
        {
            resource.Add(new XAttribute("resolution", $"{media.VideoWidth}x{media.VideoHeight}"));
        }

        return resource;
    }

    private static XElement CreateService(string serviceType, string name, string scpdUrl, string controlUrl)
    {
        var ns = DeviceNamespace;
        // eventSubURL is written but left empty, and the service ID is built from the short
        // service name.
        return new XElement(ns + "service",
            new XElement(ns + "serviceType", serviceType),
            new XElement(ns + "serviceId", "urn:upnp-org:serviceId:" + name),
            new XElement(ns + "SCPDURL", scpdUrl),
            new XElement(ns + "controlURL", controlUrl),
            new XElement(ns + "eventSubURL", ""));
    }

    private static string CreateScpd(
        (string Name, (string Name, string Direction, string StateVariable)[] Arguments)[] actions,
        (string Name, string DataType)[] stateVariables)
    {
        var ns = ServiceNamespace;
        // Actions keep the order given, each listing its arguments with direction and related
        // state variable. Every state variable is written with sendEvents="no".
        return ToXml(new XElement(ns + "scpd",
            new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
            new XElement(ns + "actionList", actions.Select(action => new XElement(ns + "action",
                new XElement(ns + "name", action.Name),
                new XElement(ns + "argumentList", action.Arguments.Select(argument => new XElement(ns + "argument",
                    new XElement(ns + "name", argument.Name),
                    new XElement(ns + "direction", argument.Direction),
                    new XElement(ns + "relatedStateVariable", argument.StateVariable))))))),
            new XElement(ns + "serviceStateTable", stateVariables.Select(variable => new XElement(ns + "stateVariable",
                new XAttribute("sendEvents", "no"),
                new XElement(ns + "name", variable.Name),
                new XElement(ns + "dataType", variable.DataType))))));
    }

    private static string ToXml(XElement root)
    {
        // XElement.ToString omits the XML declaration, so it is prepended here; the output is
        // unindented.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting);
    }
}
