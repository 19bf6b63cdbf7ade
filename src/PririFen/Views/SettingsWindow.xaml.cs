/*
 * Backs the settings window's DLNA, web server, account, update and language controls. Each save
 * handler checks the form in a fixed order and stops at the first bad field. It then copies the
 * values into the shared _config, passes it to _configService.Save and asks the running App to
 * apply the new settings. Web accounts go through _webAccountService and _webUserRepository, with
 * permissions built from the current library-share grid. DLNA renderer discovery and compatibility
 * preparation run asynchronously; _dlnaCompatibilityCancellation holds at most one preparation
 * batch, and closing the window cancels it.
 */
using System.Windows;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using PririFen.Services;
using PririFen.Config;
using PririFen.Models.WebServer;
using PririFen.Services.MediaServer;
using PririFen.Views.WebServer;
using Microsoft.Data.Sqlite;
using System.Windows.Controls;

namespace PririFen.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The checks run in order: name, port, shared categories. Any failure shows a status
        /// message, focuses the bad field where there is one, and returns before _config is
        /// touched. So a rejected save leaves the earlier settings fully in place.
        /// </summary>
        private async void SaveDlnaSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string friendlyName = DlnaFriendlyNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                AddStatusMessage(T("Settings.Dlna.InvalidName"));
                DlnaFriendlyNameTextBox.Focus();
                return;
            }

            // Only whole numbers from 1024 to 65535 inclusive pass. For example, "8200" is
            // accepted, "80" parses but is below the range, and "abc" fails TryParse.
            if (!int.TryParse(DlnaHttpPortTextBox.Text.Trim(), out int httpPort)
                || httpPort < 1024
                || httpPort > 65535)
            {
                AddStatusMessage(T("Settings.Dlna.InvalidPort"));
                DlnaHttpPortTextBox.Focus();
                return;
            }

            // Committing the cell and then the row pushes any checkbox still being edited into the
            // row objects. Without this, the last click in the grid could be missing from both the
            // check below and the saved shares.
            DlnaLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            DlnaLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // A share is required only when the server is enabled. A disabled server can be saved
            // with nothing shared.
            if (DlnaEnabledCheckBox.IsChecked == true &&
                !_dlnaLibraryShareRows.Any(row => row.IsShared && row.Categories.Any(category => category.IsSelected)))
            {
                AddStatusMessage(T("Settings.Dlna.NoSharedCategories"));
                return;
            }

            _config.Dlna.IsEnabled = DlnaEnabledCheckBox.IsChecked == true;
            _config.Dlna.AutoStart = DlnaAutoStartCheckBox.IsChecked == true;
            _config.Dlna.FriendlyName = friendlyName;
            _config.Dlna.HttpPort = httpPort;
            // Every row is stored, including unshared ones (IsEnabled false), so their category
            // choices survive. Categories are de-duplicated ignoring case, and Distinct keeps the
            // first spelling seen. They are then sorted by current culture: "movies", "Movies",
            // "Anime" becomes "Anime", "movies".
            _config.Dlna.LibraryShares = _dlnaLibraryShareRows
                .Select(row => new DlnaLibraryShareConfig
                {
                    LibraryId = row.LibraryId,
                    IsEnabled = row.IsShared,
                    Categories = row.Categories
                        .Where(category => category.IsSelected)
                        .Select(category => category.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
                        .ToList()
                })
                .ToList();

            // The configuration is saved and HasChanges is set before the running service is
            // reconfigured. If Application.Current is not an App, only the stored settings change.
            _configService.Save(_config);
            HasChanges = true;
            AddStatusMessage(T("Settings.Dlna.Saved"));

            if (Application.Current is App app)
            {
                await app.ApplyDlnaConfigurationAsync();
            }

            // Runs after the awaited apply, so the displayed status reflects the reconfigured
            // service.
            UpdateDlnaRuntimeStatus();
        }

        private void DlnaLibrariesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the category checkboxes for whichever library row is now selected.
            UpdateDlnaCategorySelection();
        }

        private void SelectAllDlnaCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllDlnaCategories(true);
        }

        private void ClearDlnaCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllDlnaCategories(false);
        }

        /// <summary>
        /// Follows the same validate, commit, save and apply sequence as the DLNA handler, with one
        /// extra check for the session timeout.
        /// </summary>
        private async void SaveWebServerSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string friendlyName = WebServerFriendlyNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                AddStatusMessage(T("Settings.WebServer.InvalidName"));
                WebServerFriendlyNameTextBox.Focus();
                return;
            }

            if (!int.TryParse(WebServerHttpPortTextBox.Text.Trim(), out int httpPort)
                || httpPort < 1024
                || httpPort > 65535)
            {
                AddStatusMessage(T("Settings.WebServer.InvalidPort"));
                WebServerHttpPortTextBox.Focus();
                return;
            }

            // The timeout is stored as SessionTimeoutMinutes, so the accepted range of 5 to 43200
            // spans five minutes to 30 days (43200 / 60 / 24 = 30).
            if (!int.TryParse(WebServerSessionTimeoutTextBox.Text.Trim(), out int sessionTimeout)
                || sessionTimeout < 5
                || sessionTimeout > 43200)
            {
                AddStatusMessage(T("Settings.WebServer.InvalidSessionTimeout"));
                WebServerSessionTimeoutTextBox.Focus();
                return;
            }

            // This commit happens before the shared-category check, for the same reason as in the
            // DLNA handler.
            WebLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            WebLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (WebServerEnabledCheckBox.IsChecked == true &&
                !_webLibraryShareRows.Any(row => row.IsShared && row.Categories.Any(category => category.IsSelected)))
            {
                AddStatusMessage(T("Settings.WebServer.NoSharedCategories"));
                return;
            }

            _config.WebServer.IsEnabled = WebServerEnabledCheckBox.IsChecked == true;
            _config.WebServer.AutoStart = WebServerAutoStartCheckBox.IsChecked == true;
            _config.WebServer.FriendlyName = friendlyName;
            _config.WebServer.HttpPort = httpPort;
            _config.WebServer.SessionTimeoutMinutes = sessionTimeout;
            // This projection matches the DLNA one: unshared rows are kept, and category names are
            // de-duplicated ignoring case and sorted.
            _config.WebServer.LibraryShares = _webLibraryShareRows.Select(row => new WebLibraryShareConfig
            {
                LibraryId = row.LibraryId,
                IsEnabled = row.IsShared,
                Categories = row.Categories.Where(category => category.IsSelected)
                    .Select(category => category.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase).ToList()
            }).ToList();
            _configService.Save(_config);
            HasChanges = true;
            AddStatusMessage(T("Settings.WebServer.Saved"));
            if (Application.Current is App app) await app.ApplyWebServerConfigurationAsync();
            UpdateWebServerRuntimeStatus();
        }

        private void WebLibrariesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWebCategorySelection();
        }

        private void SelectAllWebCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllWebCategories(true);
        }

        private void ClearAllWebCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllWebCategories(false);
        }

        /// <summary>
        /// If the dialog is cancelled, nothing is written. CreateUser does not receive the enabled
        /// flag, so UpdateUser writes it in a second step. Permissions are stored after that, keyed
        /// by the new user's Id.
        /// </summary>
        private void AddWebUserButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new WebUserEditWindow(null, true, BuildWebPermissionOptions(null)) { Owner = this };
            if (window.ShowDialog() != true)
            {
                return;
            }

            try
            {
                WebUser newUser = _webAccountService.CreateUser(window.Username, window.DisplayName, window.Password, window.Role);
                newUser.IsEnabled = window.AccountEnabled;
                _webUserRepository.UpdateUser(newUser);
                SaveWebUserPermissions(newUser, window.PermissionLibraries);
                // Reloads the account grid and reselects the user just created.
                RefreshWebUsers(newUser.Id);
                AddStatusMessage(Format("Settings.WebServer.AccountAdded", newUser.Username));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or SqliteException)
            {
                AppMessageBox.Show(this, T("Settings.WebServer.AccountSaveFailed"),
                    T("Settings.WebServer.AccountsSection"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void EditWebUserButton_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedWebUser();
        }

        private void WebUsersDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Requiring a selected row keeps a double-click on empty grid space from raising the
            // select-account message.
            if (WebUsersDataGrid.SelectedItem is WebUserRow)
            {
                EditSelectedWebUser();
            }
        }

        /// <summary>
        /// Both the Edit button and a row double-click come here. The dialog starts from the
        /// selected user's current values and permissions.
        /// </summary>
        private void EditSelectedWebUser()
        {
            if (WebUsersDataGrid.SelectedItem is not WebUserRow selectedUser)
            {
                AddStatusMessage(T("Settings.WebServer.SelectAccount"));
                return;
            }

            WebUser user = selectedUser.User;
            var window = new WebUserEditWindow(user, false, BuildWebPermissionOptions(user)) { Owner = this };
            if (window.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Edits go to a copy, so the grid row's User object keeps its old values if
                // UpdateUser or a later step throws.
                var updatedUser = CloneWebUser(user);
                updatedUser.Username = window.Username;
                updatedUser.DisplayName = window.DisplayName;
                updatedUser.Role = window.Role;
                updatedUser.IsEnabled = window.AccountEnabled;
                _webUserRepository.UpdateUser(updatedUser);
                // A blank password box leaves the existing password hash unchanged. Otherwise
                // SetPassword runs after UpdateUser has stored the other fields.
                if (!string.IsNullOrEmpty(window.Password))
                {
                    _webAccountService.SetPassword(updatedUser, window.Password);
                }
                SaveWebUserPermissions(updatedUser, window.PermissionLibraries);
                RefreshWebUsers(updatedUser.Id);
                AddStatusMessage(Format("Settings.WebServer.AccountUpdated", updatedUser.Username));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or SqliteException)
            {
                AppMessageBox.Show(this, T("Settings.WebServer.AccountSaveFailed"),
                    T("Settings.WebServer.AccountsSection"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DeleteWebUserButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebUsersDataGrid.SelectedItem is not WebUserRow selectedUser)
            {
                AddStatusMessage(T("Settings.WebServer.SelectAccount"));
                return;
            }

            // Any answer other than Yes, including closing the box, leaves the account in place.
            var result = AppMessageBox.Show(
                this,
                Format("Settings.WebServer.DeleteAccountConfirmation", selectedUser.Username),
                T("Settings.WebServer.DeleteAccount"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // This call sits outside any try/catch, so a repository exception here propagates from
            // the handler.
            _webUserRepository.DeleteUser(selectedUser.User.Id);
            // Passing null reloads the grid without reselecting anything, because the deleted row
            // no longer exists.
            RefreshWebUsers(null);
            AddStatusMessage(Format("Settings.WebServer.AccountDeleted", selectedUser.Username));
        }

        /// <summary>
        /// Options come from the current, possibly unsaved, grid state rather than from _config, so
        /// the grid edits are committed first. Only shared libraries with selected categories are
        /// offered. The final Where drops a shared library whose categories are all unchecked.
        /// </summary>
        private List<WebPermissionLibraryOption> BuildWebPermissionOptions(WebUser? user)
        {
            WebLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            WebLibrariesDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Stored permissions become keys of library id, a NUL character and the category,
            // compared ignoring case. For example, library 3 with "movies" gives "3\0movies",
            // which matches the grid category "Movies". A new user (null) starts with nothing
            // preselected.
            HashSet<string> selectedPermissions = user is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : _webUserRepository.GetPermissions(user.Id)
                    .Select(item => item.LibraryId + "\0" + item.Category).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return _webLibraryShareRows.Where(row => row.IsShared).Select(row => new WebPermissionLibraryOption
            {
                LibraryId = row.LibraryId,
                LibraryName = row.LibraryName,
                Categories = row.Categories.Where(category => category.IsSelected).Select(category => new WebPermissionCategoryOption
                {
                    Name = category.Name,
                    IsSelected = selectedPermissions.Contains(row.LibraryId + "\0" + category.Name)
                }).ToList()
            }).Where(row => row.Categories.Count > 0).ToList();
        }

        private void SaveWebUserPermissions(WebUser user, IEnumerable<WebPermissionLibraryOption> libraries)
        {
            // An Administrator gets an empty list, so ReplacePermissions clears any per-category
            // rows stored earlier. Other roles get one WebUserPermission for each checked category
            // in each library.
            List<WebUserPermission> permissions = user.Role == WebUserRole.Administrator ? [] : libraries
                .SelectMany(library => library.Categories.Where(category => category.IsSelected)
                    .Select(category => new WebUserPermission(user.Id, library.LibraryId, category.Name)))
                .ToList();
            _webUserRepository.ReplacePermissions(user.Id, permissions);
        }

        /// <summary>
        /// Copies each listed property into a new WebUser. The copy is edited and written back
        /// while the grid's original object stays unchanged.
        /// </summary>
        private static WebUser CloneWebUser(WebUser user)
        {
            return new WebUser
            {
                Id = user.Id,
                Username = user.Username,
                NormalizedUsername = user.NormalizedUsername,
                DisplayName = user.DisplayName,
                PasswordHash = user.PasswordHash,
                Role = user.Role,
                IsEnabled = user.IsEnabled,
                CreatedUtc = user.CreatedUtc,
                UpdatedUtc = user.UpdatedUtc,
                LastLoginUtc = user.LastLoginUtc
            };
        }

        /// <summary>
        /// The button is disabled and old results are cleared while the search runs. The finally
        /// block re-enables the button on every path, including the early return when no network
        /// address is found.
        /// </summary>
        private async void DiscoverDlnaDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            DiscoverDlnaDevicesButton.IsEnabled = false;
            DlnaDevicesDataGrid.ItemsSource = null;
            DlnaDevicesStatusTextBlock.Text = T("Settings.Dlna.DevicesSearching");

            try
            {
                // Only an IPv4 address chosen by NetworkAddressSelector is used. The discovery
                // service is created for that one address.
                var address = NetworkAddressSelector.SelectLocalIpv4Address(null);
                if (address is null)
                {
                    DlnaDevicesStatusTextBlock.Text = T("Settings.Dlna.DevicesNoNetwork");
                    return;
                }

                var discovery = new UpnpRendererDiscoveryService(address);
                var devices = await discovery.DiscoverAsync();
                // The localized yes/no strings are looked up once and reused for the three
                // capability columns of every device.
                string yes = T("Common.Yes");
                string no = T("Common.No");

                var rows = devices.Select(device => new DlnaRendererDeviceRow(
                    device.FriendlyName,
                    device.IpAddress,
                    device.Manufacturer,
                    device.ModelName,
                    device.SupportsAvTransport ? yes : no,
                    device.SupportsRenderingControl ? yes : no,
                    device.SupportsConnectionManager ? yes : no,
                    device.Uuid,
                    device.Location)).ToList();

                DlnaDevicesDataGrid.ItemsSource = rows;
                DlnaDevicesStatusTextBlock.Text = rows.Count == 0
                    ? T("Settings.Dlna.DevicesNoneFound")
                    : Format("Settings.Dlna.DevicesFound", rows.Count);
                AddStatusMessage(DlnaDevicesStatusTextBlock.Text);
            }
            catch (Exception ex) when (ex is SocketException or HttpRequestException or IOException)
            {
                DlnaDevicesStatusTextBlock.Text = Format("Settings.Dlna.DevicesError", ex.Message);
                AddStatusMessage(DlnaDevicesStatusTextBlock.Text);
            }
            finally
            {
                DiscoverDlnaDevicesButton.IsEnabled = true;
            }
        }

        private void CheckDlnaCompatibilityButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDlnaCompatibilityAnalysis();
        }

        /// <summary>
        /// Preparation needs a running DlnaService that reports itself available. When nothing is
        /// missing, the handler shows the current analysis and starts no batch.
        /// </summary>
        private async void PrepareDlnaCompatibilityButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App app || app.DlnaService is not { } service)
            {
                DlnaCompatibilitySummaryTextBlock.Text = T("Settings.Dlna.CompatibilityServerRequired");
                return;
            }

            DlnaCompatibilityAnalysis analysis = service.AnalyzeCompatibility();
            if (!analysis.IsAvailable)
            {
                DlnaCompatibilitySummaryTextBlock.Text = T("Settings.Dlna.CompatibilityServerRequired");
                return;
            }
            if (analysis.MissingItems == 0)
            {
                ShowDlnaCompatibilityAnalysis();
                DlnaCompatibilityProgressTextBlock.Text = T("Settings.Dlna.CompatibilityNothingToPrepare");
                return;
            }

            // Any earlier token source is cancelled and disposed before a new one is created. This
            // keeps one batch tied to the Cancel button at a time.
            _dlnaCompatibilityCancellation?.Cancel();
            _dlnaCompatibilityCancellation?.Dispose();
            _dlnaCompatibilityCancellation = new CancellationTokenSource();
            SetDlnaCompatibilityBusy(true);
            DlnaCompatibilityProgressBar.Value = 0;
            // Progress<T> is built here on the UI thread, so its callback is posted back to that
            // thread and can update the controls directly.
            var progress = new Progress<DlnaCompatibilityBatchProgress>(value =>
            {
                DlnaCompatibilityProgressBar.Value = value.Percent;
                DlnaCompatibilityProgressTextBlock.Text = Format(
                    "Settings.Dlna.CompatibilityProgress",
                    value.CurrentItem,
                    value.TotalItems,
                    value.Percent,
                    value.Title);
            });

            try
            {
                DlnaCompatibilityBatchResult result = await service.PrepareMissingCompatibilityCopiesAsync(
                    progress,
                    _dlnaCompatibilityCancellation.Token);

                if (!result.IsAvailable)
                {
                    DlnaCompatibilitySummaryTextBlock.Text = T("Settings.Dlna.CompatibilityServerRequired");
                    return;
                }

                // The bar is set to 100 explicitly, so it reads complete even if the last progress
                // report was below 100.
                DlnaCompatibilityProgressBar.Value = 100;
                DlnaCompatibilityProgressTextBlock.Text = Format(
                    "Settings.Dlna.CompatibilityCompleted",
                    result.PreparedItems,
                    result.Failures.Count);
                if (result.Failures.Count > 0)
                {
                    // Only the first five failures are listed, while the count in the message
                    // gives the total. For example, 12 failures show "12" and five detail lines.
                    string failureDetails = string.Join(Environment.NewLine, result.Failures.Take(5));
                    AddStatusMessage(Format(
                        "Settings.Dlna.CompatibilityFailures",
                        result.Failures.Count,
                        Environment.NewLine,
                        failureDetails));
                }
                ShowDlnaCompatibilityAnalysis();
            }
            catch (OperationCanceledException)
            {
                DlnaCompatibilityProgressTextBlock.Text = T("Settings.Dlna.CompatibilityCancelled");
                ShowDlnaCompatibilityAnalysis();
            }
            finally
            {
                // Buttons are restored and the source released on every path.
                // _dlnaCompatibilityCancellation is set to null so that Cancel and OnClosed find
                // nothing left to cancel.
                SetDlnaCompatibilityBusy(false);
                _dlnaCompatibilityCancellation?.Dispose();
                _dlnaCompatibilityCancellation = null;
            }
        }

        private void CancelDlnaCompatibilityButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no batch is running, because the field is null then.
            _dlnaCompatibilityCancellation?.Cancel();
        }

        private void ShowDlnaCompatibilityAnalysis()
        {
            // Falls back to DlnaCompatibilityAnalysis.Unavailable when there is no App or no DLNA
            // service, so the summary asks for the server instead of throwing.
            DlnaCompatibilityAnalysis analysis = (Application.Current as App)?.DlnaService?.AnalyzeCompatibility() ?? DlnaCompatibilityAnalysis.Unavailable;
            DlnaCompatibilitySummaryTextBlock.Text = analysis.IsAvailable
                ? Format("Settings.Dlna.CompatibilitySummary", analysis.TotalItems, analysis.DirectPlayItems,
                    analysis.IncompatibleItems, analysis.PreparedItems, analysis.MissingItems)
                : T("Settings.Dlna.CompatibilityServerRequired");
        }

        /// <summary>
        /// Check and Prepare are disabled while busy, and Cancel is enabled only while busy. This
        /// prevents a second batch from starting over a running one.
        /// </summary>
        private void SetDlnaCompatibilityBusy(bool isBusy)
        {
            CheckDlnaCompatibilityButton.IsEnabled = !isBusy;
            PrepareDlnaCompatibilityButton.IsEnabled = !isBusy;
            CancelDlnaCompatibilityButton.IsEnabled = isBusy;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels a running preparation batch so that it stops once the window is gone.
            _dlnaCompatibilityCancellation?.Cancel();
            _dlnaCompatibilityCancellation?.Dispose();
            base.OnClosed(e);
        }

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            // The update settings on the form are saved first. The check then runs through
            // RunSettingsOperationAsync with the "checking" message.
            SaveUpdateSettingsFromForm();
            await RunSettingsOperationAsync(T("Settings.Updates.Checking"), CheckForUpdatesAsync);
        }

        /// <summary>
        /// The selected UI language first sets its own default metadata language. A non-blank
        /// choice in the metadata combo then overrides it. For example, a language whose default is
        /// X, with Y chosen in the combo, saves Y.
        /// </summary>
        private void SaveLanguageSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (UiLanguageComboBox.SelectedItem is LanguageOption selectedLanguage)
            {
                _config.UiLanguage = selectedLanguage.Code;
                _config.MetadataLanguage = selectedLanguage.MetadataLanguage;
            }

            string metadataLanguage = GetSelectedComboBoxText(MetadataLanguageByUiComboBox, _config.MetadataLanguage);
            _config.MetadataLanguage = string.IsNullOrWhiteSpace(metadataLanguage)
                ? _config.MetadataLanguage
                : metadataLanguage;

            _configService.Save(_config);
            _languageService.ApplyLanguage(_config.UiLanguage);
            UpdateMetadataSettingsDisplay();
            HasChanges = true;
            // The text is translated after ApplyLanguage, so the confirmation follows the newly
            // applied language.
            AddStatusMessage(_languageService.Translate("Settings.Language.Saved"));
        }

        private void UiLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the UI language presets the metadata combo to that language's default. The
            // user can still pick another value before saving.
            if (UiLanguageComboBox.SelectedItem is LanguageOption selectedLanguage)
            {
                SetComboBoxValue(MetadataLanguageByUiComboBox, selectedLanguage.MetadataLanguage);
            }
        }
    }
}
