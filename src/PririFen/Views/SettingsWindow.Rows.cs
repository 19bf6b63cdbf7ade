/*
 * Holds private row types for the settings window's lists of web library shares, web users and
 * DLNA renderer devices.
 */
using PririFen.Models.WebServer;
using System.Windows;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    private sealed partial class WebLibraryShareRow
    {
        public string LibraryId { get; init; } = "";
        public string LibraryName { get; init; } = "";
        public string DatabaseStatus { get; init; } = "";
        /// <summary>
        /// Defaults to an empty list, so a row built without categories still gets a non-null list.
        /// </summary>
        public List<WebCategoryShareRow> Categories { get; init; } = [];
    }

    private sealed class WebCategoryShareRow
    {
        /// <summary>
        /// The only member settable after construction, so selection can change while the name
        /// stays fixed.
        /// </summary>
        public bool IsSelected { get; set; }
        public string Name { get; init; } = "";
    }

    private sealed record WebUserRow(
        WebUser User,
        string RoleText,
        string LastLoginText,
        string PermissionCount)
    {
        /// <summary>
        /// These read through to the wrapped user on every access instead of holding copies.
        /// </summary>
        public string Username => User.Username;
        public string DisplayName => User.DisplayName;
        public bool IsEnabled => User.IsEnabled;
    }

    private sealed record DlnaRendererDeviceRow(
        string FriendlyName,
        string IpAddress,
        string Manufacturer,
        string ModelName,
        string AvTransport,
        string RenderingControl,
        string ConnectionManager,
        string Uuid,
        string Location);

}
