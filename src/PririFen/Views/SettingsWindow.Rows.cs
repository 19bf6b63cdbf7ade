using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using PririFen.Config;
using PririFen.Models;
using PririFen.Models.WebServer;
using PririFen.Services;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace PririFen.Views;

public partial class SettingsWindow : Window
{
    private sealed partial class WebLibraryShareRow
    {
        public string LibraryId { get; init; } = "";
        public string LibraryName { get; init; } = "";
        public string DatabaseStatus { get; init; } = "";
        public List<WebCategoryShareRow> Categories { get; init; } = [];
    }

    private sealed class WebCategoryShareRow
    {
        public bool IsSelected { get; set; }
        public string Name { get; init; } = "";
    }

    private sealed record WebUserRow(
        WebUser User,
        string RoleText,
        string LastLoginText,
        string PermissionCount)
    {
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
