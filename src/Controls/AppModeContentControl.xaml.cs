/*
 * Lets the user choose applications by checkboxes whose Tag strings hold one or more names
 * separated by '|'. When the control is built, the saved list is loaded, matched against each tag
 * without regard to case to tick the boxes, shown as display labels, and passed on through the
 * static AppsSelected event. Opening the selection overlay hides the window buttons through
 * ToggleWindowButtons, and Done or Back collects the ticked tags, saves them, raises AppsSelected
 * and returns to the main view. A request panel inside the overlay posts an app name and the
 * stored email as JSON, and RequestAppSubmitted is raised only on a success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace dravira.Controls
{
    public partial class AppModeContentControl : UserControl
    {
        /// <summary>
        /// Endpoint that SubmitAppRequestButton_Click posts the JSON request to.
        /// </summary>
        private const string AppRequestApiUrl = "https://dravira.example/request_app.php";
        /// <summary>
        /// One static client serves every instance and every request; it is reused rather than
        /// created for each submit.
        /// </summary>
        private static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
        /// <summary>
        /// Static, so handlers attached to the class receive calls from any instance. It carries
        /// tag strings rather than display labels, and the constructor raises it, so a handler must
        /// be attached before construction to see the startup list.
        /// </summary>
        public static event Action<List<string>> AppsSelected;
        /// <summary>
        /// Raised with false whenever the overlay or the request panel opens, and with true when
        /// the main view returns.
        /// </summary>
        public static event Action<bool> ToggleWindowButtons;
        /// <summary>
        /// Raised with the trimmed app name, only after the service answers with a success status.
        /// </summary>
        public static event Action<string> RequestAppSubmitted;

        public AppModeContentControl()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the named checkboxes it reads are null
            // until the XAML has loaded.
            ApplySavedSelection();
        }

        /// <summary>
        /// Switches back to the main view, drops unconfirmed ticks by re-ticking the boxes from the
        /// saved list, and raises ToggleWindowButtons with true.
        /// </summary>
        private void ShowMainMode()
        {
            MainPanel.Visibility = Visibility.Visible;
            AppSelectionPanel.Visibility = Visibility.Collapsed;
            SelectedAppsBorder.Visibility = Visibility.Visible;
            DiscordCheckBox.IsChecked = false;
            SpotifyCheckBox.IsChecked = false;
            EpicGamesCheckBox.IsChecked = false;
            RiotClientCheckBox.IsChecked = false;
            BattleNetCheckBox.IsChecked = false;
            EACheckBox.IsChecked = false;
            SteamCheckBox.IsChecked = false;
            ChatGPTCheckBox.IsChecked = false;
            RazerCheckBox.IsChecked = false;
            // FindName returns null when no element has that name, and the pattern test then skips
            // the assignment.
            if (FindName("WindsurfCheckBox") is CheckBox windsurf) windsurf.IsChecked = false;
            if (FindName("FACEITCheckBox") is CheckBox faceit) faceit.IsChecked = false;
            ApplySavedSelection(raiseAppsSelected: false);
            ToggleWindowButtons?.Invoke(true);
        }

        /// <summary>
        /// Public way for other code to return the control to its main view; it does the same as
        /// ShowMainMode.
        /// </summary>
        public void ResetToMainMode()
        {
            ShowMainMode();
        }

        /// <summary>
        /// Resets ticks and the summary text only; nothing is saved, no event is raised, and any
        /// exception is swallowed.
        /// </summary>
        public void ClearSelections()
        {
            try
            {
                DiscordCheckBox.IsChecked = false;
                SpotifyCheckBox.IsChecked = false;
                EpicGamesCheckBox.IsChecked = false;
                RiotClientCheckBox.IsChecked = false;
                BattleNetCheckBox.IsChecked = false;
                EACheckBox.IsChecked = false;
                SteamCheckBox.IsChecked = false;
                ChatGPTCheckBox.IsChecked = false;
                RazerCheckBox.IsChecked = false;
                if (FindName("WindsurfCheckBox") is CheckBox windsurf) windsurf.IsChecked = false;
                if (FindName("FACEITCheckBox") is CheckBox faceit) faceit.IsChecked = false;
                if (SelectedAppsText != null) SelectedAppsText.Text = "No applications selected";
            }
            catch { }
        }

        private void ApplySavedSelection(bool raiseAppsSelected = true)
        {
            try
            {
                // With a null or empty list the boxes keep their XAML default of unticked and no
                // event is raised. Any exception later in this method is swallowed, so boxes set
                // before it stay as they are.
                var saved = ConfigManager.LoadSelectedApps();
                if (saved == null || saved.Count == 0)
                {
                    SelectedAppsText.Text = "No applications selected";
                    return;
                }
                // هر تگ را به | تقسیم و داخل لیست saved بررسی کن
                bool MatchSaved(string tag)
                {
                    if (string.IsNullOrWhiteSpace(tag)) return false;
                    // Parts are trimmed and blank ones dropped, so a tag such as "A||B" yields
                    // just "A" and "B".
                    var parts = tag.Split('|').Select(p=>p.Trim()).Where(p=>p.Length>0);
                    // Example: the tag "RazerCentral|Razer Synapse" gives two parts; a saved entry
                    // "razer synapse" equals the second under OrdinalIgnoreCase, so the Razer box
                    // is ticked.
                    return parts.Any(p => saved.Any(s => string.Equals(s, p, StringComparison.OrdinalIgnoreCase)));
                }
                // A missing Tag becomes an empty string, and MatchSaved returns false for it, so
                // the box is unticked.
                DiscordCheckBox.IsChecked = MatchSaved(DiscordCheckBox.Tag?.ToString() ?? string.Empty);
                SpotifyCheckBox.IsChecked = MatchSaved(SpotifyCheckBox.Tag?.ToString() ?? string.Empty);
                EpicGamesCheckBox.IsChecked = MatchSaved(EpicGamesCheckBox.Tag?.ToString() ?? string.Empty);
                RiotClientCheckBox.IsChecked = MatchSaved(RiotClientCheckBox.Tag?.ToString() ?? string.Empty);
                BattleNetCheckBox.IsChecked = MatchSaved(BattleNetCheckBox.Tag?.ToString() ?? string.Empty);
                EACheckBox.IsChecked = MatchSaved(EACheckBox.Tag?.ToString() ?? string.Empty);
                SteamCheckBox.IsChecked = MatchSaved(SteamCheckBox.Tag?.ToString() ?? string.Empty);
                ChatGPTCheckBox.IsChecked = MatchSaved(ChatGPTCheckBox.Tag?.ToString() ?? string.Empty);
                RazerCheckBox.IsChecked = MatchSaved(RazerCheckBox.Tag?.ToString() ?? string.Empty);
                var windsurf = FindName("WindsurfCheckBox") as CheckBox;
                if (windsurf != null)
                    windsurf.IsChecked = MatchSaved(windsurf.Tag?.ToString() ?? string.Empty);
                var faceit = FindName("FACEITCheckBox") as CheckBox;
                if (faceit != null)
                    faceit.IsChecked = MatchSaved(faceit.Tag?.ToString() ?? string.Empty);

                // These are display labels, not tags; for example the box tagged
                // "EpicGamesLauncher" is shown as "EpicGames".
                var selected = new List<string>();
                if (DiscordCheckBox.IsChecked == true) selected.Add("Discord");
                if (SpotifyCheckBox.IsChecked == true) selected.Add("Spotify");
                if (EpicGamesCheckBox.IsChecked == true) selected.Add("EpicGames");
                if (RiotClientCheckBox.IsChecked == true) selected.Add("Riot Client");
                if (BattleNetCheckBox.IsChecked == true) selected.Add("Battle.net");
                if (EACheckBox.IsChecked == true) selected.Add("EA");
                if (SteamCheckBox.IsChecked == true) selected.Add("Steam");
                if (ChatGPTCheckBox.IsChecked == true) selected.Add("ChatGPT");
                if (RazerCheckBox.IsChecked == true) selected.Add("Razer");
                if (windsurf!=null && windsurf.IsChecked == true) selected.Add("Windsurf");
                if (faceit!=null && faceit.IsChecked == true) selected.Add("FACEIT");
                // Each label goes on its own line of the summary.
                SelectedAppsText.Text = selected.Count > 0 ? string.Join("\n", selected) : "No applications selected";

                // Passes the list exactly as loaded, including entries that match no box, not the
                // labels built above.
                if (saved.Count > 0 && raiseAppsSelected)
                    AppsSelected?.Invoke(saved);
            }
            catch { }
        }

        /// <summary>
        /// The overlay spans both grid rows, so the main panel and the summary border are collapsed
        /// while it is shown.
        /// </summary>
        private void SelectAppButton_Click(object sender, RoutedEventArgs e)
        {
            MainPanel.Visibility = Visibility.Collapsed;
            AppSelectionPanel.Visibility = Visibility.Visible;
            SelectedAppsBorder.Visibility = Visibility.Collapsed;
            ToggleWindowButtons?.Invoke(false);
        }

        /// <summary>
        /// Each ticked box adds its tag to selectedApps and its label to selectedNames. Razer and
        /// FACEIT tags are split on '|', so ticking Razer adds "RazerCentral" and "Razer Synapse"
        /// as two entries but only one label. Back confirms the selection just as Done does.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedApps = new List<string>();
                var selectedNames = new List<string>();

                if (DiscordCheckBox.IsChecked == true && (DiscordCheckBox.Tag?.ToString() is string d)) { selectedApps.Add(d); selectedNames.Add("Discord"); }
                if (SpotifyCheckBox.IsChecked == true && (SpotifyCheckBox.Tag?.ToString() is string s2)) { selectedApps.Add(s2); selectedNames.Add("Spotify"); }
                if (EpicGamesCheckBox.IsChecked == true && (EpicGamesCheckBox.Tag?.ToString() is string ep)) { selectedApps.Add(ep); selectedNames.Add("EpicGames"); }
                if (RiotClientCheckBox.IsChecked == true && (RiotClientCheckBox.Tag?.ToString() is string rc)) { selectedApps.Add(rc); selectedNames.Add("Riot Client"); }
                if (BattleNetCheckBox.IsChecked == true && (BattleNetCheckBox.Tag?.ToString() is string bn)) { selectedApps.Add(bn); selectedNames.Add("Battle.net"); }
                if (EACheckBox.IsChecked == true && (EACheckBox.Tag?.ToString() is string ea)) { selectedApps.Add(ea); selectedNames.Add("EA"); }
                if (SteamCheckBox.IsChecked == true && (SteamCheckBox.Tag?.ToString() is string st)) { selectedApps.Add(st); selectedNames.Add("Steam"); }
                if (ChatGPTCheckBox.IsChecked == true && (ChatGPTCheckBox.Tag?.ToString() is string ch)) { selectedApps.Add(ch); selectedNames.Add("ChatGPT"); }
                // Parts are trimmed, so the saved entries compare equal to the trimmed parts that
                // MatchSaved builds at the next startup.
                if (RazerCheckBox.IsChecked == true && (RazerCheckBox.Tag?.ToString() is string rz)) { foreach (var p in rz.Split('|')) selectedApps.Add(p.Trim()); selectedNames.Add("Razer"); }
                if (FindName("WindsurfCheckBox") is CheckBox ws && ws.IsChecked == true && (ws.Tag?.ToString() is string wsTag)) { selectedApps.Add(wsTag); selectedNames.Add("Windsurf"); }
                if (FindName("FACEITCheckBox") is CheckBox fc && fc.IsChecked == true && (fc.Tag?.ToString() is string fcTag)) {
                    // Blank parts are skipped, so a trailing '|' adds no empty entry.
                    foreach (var p in fcTag.Split('|')) { var t=p.Trim(); if(t.Length>0) selectedApps.Add(t); }
                    selectedNames.Add("FACEIT");
                }

                if (SelectedAppsText != null)
                    SelectedAppsText.Text = selectedNames.Count > 0 ? string.Join("\n", selectedNames) : "No applications selected";
                // A failed log call is swallowed so that it cannot stop the save that follows.
                try { Logger.Log($"AppMode Back: selectedApps={string.Join(",", selectedApps)}"); } catch {}
                // The saved list is what ApplySavedSelection matches on the next construction;
                // each saved tag part ticks its box again.
                ConfigManager.SaveSelectedApps(selectedApps);
                // Raised even for an empty list, which the startup path never does.
                AppsSelected?.Invoke(selectedApps);
                MainPanel.Visibility = Visibility.Visible;
                AppSelectionPanel.Visibility = Visibility.Collapsed;
                SelectedAppsBorder.Visibility = Visibility.Visible;
                ToggleWindowButtons?.Invoke(true);
            }
            catch (Exception ex)
            {
                // If an exception occurs first, the view-switching lines are skipped and the
                // overlay stays open with the error shown.
                try { MessageBox.Show(ex.Message, "DraviRa", MessageBoxButton.OK, MessageBoxImage.Error); } catch {}
            }
        }

        /// <summary>
        /// Collects, shows, saves and broadcasts exactly as BackButton_Click does, differing only
        /// in the log text.
        /// </summary>
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedApps = new List<string>();
                var selectedNames = new List<string>();

                if (DiscordCheckBox.IsChecked == true && (DiscordCheckBox.Tag?.ToString() is string d)) { selectedApps.Add(d); selectedNames.Add("Discord"); }
                if (SpotifyCheckBox.IsChecked == true && (SpotifyCheckBox.Tag?.ToString() is string s2)) { selectedApps.Add(s2); selectedNames.Add("Spotify"); }
                if (EpicGamesCheckBox.IsChecked == true && (EpicGamesCheckBox.Tag?.ToString() is string ep)) { selectedApps.Add(ep); selectedNames.Add("EpicGames"); }
                if (RiotClientCheckBox.IsChecked == true && (RiotClientCheckBox.Tag?.ToString() is string rc)) { selectedApps.Add(rc); selectedNames.Add("Riot Client"); }
                if (BattleNetCheckBox.IsChecked == true && (BattleNetCheckBox.Tag?.ToString() is string bn)) { selectedApps.Add(bn); selectedNames.Add("Battle.net"); }
                if (EACheckBox.IsChecked == true && (EACheckBox.Tag?.ToString() is string ea)) { selectedApps.Add(ea); selectedNames.Add("EA"); }
                if (SteamCheckBox.IsChecked == true && (SteamCheckBox.Tag?.ToString() is string st)) { selectedApps.Add(st); selectedNames.Add("Steam"); }
                if (ChatGPTCheckBox.IsChecked == true && (ChatGPTCheckBox.Tag?.ToString() is string ch)) { selectedApps.Add(ch); selectedNames.Add("ChatGPT"); }
                if (RazerCheckBox.IsChecked == true && (RazerCheckBox.Tag?.ToString() is string rz)) { foreach (var p in rz.Split('|')) selectedApps.Add(p.Trim()); selectedNames.Add("Razer"); }
                if (FindName("WindsurfCheckBox") is CheckBox ws && ws.IsChecked == true && (ws.Tag?.ToString() is string wsTag)) { selectedApps.Add(wsTag); selectedNames.Add("Windsurf"); }
                if (FindName("FACEITCheckBox") is CheckBox fc && fc.IsChecked == true && (fc.Tag?.ToString() is string fcTag)) {
                    foreach (var p in fcTag.Split('|')) { var t=p.Trim(); if(t.Length>0) selectedApps.Add(t); }
                    selectedNames.Add("FACEIT");
                }

                if (SelectedAppsText != null)
                    SelectedAppsText.Text = selectedNames.Count > 0 ? string.Join("\n", selectedNames) : "No applications selected";
                try { Logger.Log($"AppMode Done: selectedApps={string.Join(",", selectedApps)}"); } catch {}
                // Save comes before the event, as in BackButton_Click.
                ConfigManager.SaveSelectedApps(selectedApps);
                AppsSelected?.Invoke(selectedApps);
                MainPanel.Visibility = Visibility.Visible;
                AppSelectionPanel.Visibility = Visibility.Collapsed;
                SelectedAppsBorder.Visibility = Visibility.Visible;
                ToggleWindowButtons?.Invoke(true);
            }
            catch (Exception ex)
            {
                try { MessageBox.Show(ex.Message, "DraviRa", MessageBoxButton.OK, MessageBoxImage.Error); } catch {}
            }
        }
        /// <summary>
        /// Shows the request panel inside the overlay with an empty, focused name box. Nothing
        /// happens if the panel cannot be found.
        /// </summary>
        private void RequestAppButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var panel = FindName("RequestAppPanel") as FrameworkElement;
                var nameTb = FindName("RequestAppNameTextBox") as TextBox;
                if (panel != null)
                {
                    panel.Visibility = Visibility.Visible;
                    if (nameTb != null) nameTb.Text = string.Empty;
                    // Ensure window buttons stay hidden while requesting
                    ToggleWindowButtons?.Invoke(false);
                    nameTb?.Focus();
                    // The box was just cleared, so this only places the caret ready for typing.
                    nameTb?.SelectAll();
                }
            }
            catch {}
        }

        /// <summary>
        /// Hides the request panel and restores the window buttons only if the selection overlay is
        /// not showing.
        /// </summary>
        private void CancelAppRequestButton_Click(object sender, RoutedEventArgs e)
        {
            var panel = FindName("RequestAppPanel") as FrameworkElement;
            if (panel != null)
            {
                panel.Visibility = Visibility.Collapsed;
                // If main panel is visible, re-show window buttons; else (in selection panel), keep hidden
                bool mainVisible = (AppSelectionPanel == null) || (AppSelectionPanel.Visibility != Visibility.Visible);
                // Opened from the overlay, AppSelectionPanel is Visible, so mainVisible is false
                // and the buttons stay hidden.
                ToggleWindowButtons?.Invoke(mainVisible);
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it; every error is shown in a message box instead of
        /// thrown.
        /// </summary>
        private async void SubmitAppRequestButton_Click(object sender, RoutedEventArgs e)
        {
            var nameTb = FindName("RequestAppNameTextBox") as TextBox;
            var statusLabel = FindName("RequestAppStatusText") as TextBlock;
            // A missing box or text gives an empty name, which the check below rejects before any
            // network call.
            var name = nameTb?.Text?.Trim() ?? string.Empty;
            // Item1 of the stored credentials is sent as the email, and an empty string stands in
            // when it is null.
            var email = ConfigManager.LoadCredentials().Item1 ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter the app name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Default System.Text.Json settings keep the property names as written, giving
                // {"app_name":...,"email":...}.
                var payload = new { app_name = name, email = email };
                var json = System.Text.Json.JsonSerializer.Serialize(payload);
                // The content is disposed when this block ends, after the response has been read.
                using (var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json"))
                {
                    System.Net.Http.HttpResponseMessage resp;
                    try
                    {
                        // Connection failures and timeouts land here and end the method with a
                        // network message, leaving the status label untouched.
                        resp = await http.PostAsync(AppRequestApiUrl, content);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Network error: " + ex.Message, "Request", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // Read for both outcomes, but only used in the failure message.
                    var body = await resp.Content.ReadAsStringAsync();
                    if (resp.IsSuccessStatusCode)
                    {
                        // Subscribers hear of the request before the status text appears.
                        RequestAppSubmitted?.Invoke(name);
                        if (statusLabel != null)
                        {
                            statusLabel.Text = "Your request will be added within 24 hours.";
                            statusLabel.Visibility = Visibility.Visible;
                        }
                        // Clearing and refocusing the name box lets the user type another request
                        // at once.
                        if (nameTb != null) nameTb.Text = string.Empty;
                        nameTb?.Focus();
                        // Hide status after 3s
                        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                        // DispatcherTimer ticks on the UI thread, so it may touch the label. It
                        // stops itself after the first tick, so the label is hidden once, 3 s
                        // after this submit.
                        t.Tick += (s2, e2) => { if (statusLabel != null) statusLabel.Visibility = Visibility.Collapsed; t.Stop(); };
                        t.Start();
                    }
                    else
                    {
                        // Shows the status code and the raw response body.
                        MessageBox.Show($"Submit failed: {resp.StatusCode}\n{body}", "Request", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches the remaining failures, such as an error while reading the response
                // body.
                MessageBox.Show("Unexpected error: " + ex.Message, "Request", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enter submits and Escape cancels; Handled stops the key from routing further. The submit
        /// call returns at its first await, so this handler does not wait for the request.
        /// </summary>
        private void RequestAppNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SubmitAppRequestButton_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelAppRequestButton_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
