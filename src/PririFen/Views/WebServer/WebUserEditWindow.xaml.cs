/*
 * A dialog for creating or editing a web user. The constructor fills the controls from the given
 * user, or from defaults when the user is null. After OK sets DialogResult, the caller reads back
 * the trimmed names, the password, the role and the enabled flag. The permission list is shown and
 * handed back as the same instances, so any change to a category's IsSelected is visible to the
 * caller through PermissionLibraries.
 */
using System.Windows;
using PririFen.Models.WebServer;
using PririFen.Services;

namespace PririFen.Views.WebServer;

public partial class WebUserEditWindow : Window
{
    public WebUserEditWindow(WebUser? user, bool isNew, List<WebPermissionLibraryOption> permissionLibraries)
    {
        InitializeComponent();
        WindowIconHelper.Apply(this);
        WindowPlacementHelper.CenterOverMainWindowWhenShown(this);
        var languageService = new LanguageService();
        UsernameTextBox.Text = user?.Username ?? "";
        DisplayNameTextBox.Text = user?.DisplayName ?? "";
        RoleComboBox.ItemsSource = new[] { languageService.Translate("WebUserEdit.Role.User"), languageService.Translate("WebUserEdit.Role.Administrator") };
        // The role mapping relies on the WebUserRole values matching the item positions, with User
        // at 0 and Administrator at 1. The Role property casts the selected index back the same
        // way.
        RoleComboBox.SelectedIndex = (int)(user?.Role ?? WebUserRole.User);
        AccountEnabledCheckBox.IsChecked = user?.IsEnabled ?? true;
        PermissionLibraries = permissionLibraries;
        PermissionsItemsControl.ItemsSource = permissionLibraries;
    }

    public string Username => UsernameTextBox.Text.Trim();

    public string DisplayName => DisplayNameTextBox.Text.Trim();

    /// <summary>
    /// Unlike the name fields, the password is returned untrimmed.
    /// </summary>
    public string Password => PasswordBox.Password;

    public WebUserRole Role => (WebUserRole)RoleComboBox.SelectedIndex;

    public bool AccountEnabled => AccountEnabledCheckBox.IsChecked == true;

    public List<WebPermissionLibraryOption> PermissionLibraries { get; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}

public sealed class WebPermissionLibraryOption
{
    public string LibraryId { get; init; } = "";
    public string LibraryName { get; init; } = "";
    public List<WebPermissionCategoryOption> Categories { get; init; } = [];
}

public sealed class WebPermissionCategoryOption
{
    public string Name { get; init; } = "";
    public bool IsSelected { get; set; }
}
