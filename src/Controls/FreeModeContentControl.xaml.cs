/*
 * Runs a single toggle that connects or disconnects the free tier. Checking it waits with the
 * toggle disabled and shows a connecting label. It then requires UserEmail, posts that e-mail to
 * the server and passes the returned config text to the host through ConnectRequested. Unchecking
 * waits the same way and raises DisconnectRequested. Both handlers share _isActionInProgress, so
 * only one action runs at a time. Any connect failure shows a message and unchecks the toggle
 * through SetConnectedState.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation; 
using System.Windows.Media; 
using System.Threading.Tasks;
using System.Text.Json; 

namespace dravira.Controls
{
    public partial class FreeModeContentControl : UserControl
    {
        /// <summary>
        /// The host must set this before the toggle is checked; null or whitespace stops the
        /// connect with a sign-in warning.
        /// </summary>
        public string UserEmail { get; set; }
        /// <summary>
        /// Only chooses the connecting label text; it does not block connecting.
        /// </summary>
        public bool IsSubscriptionExpired { get; set; } 
        /// <summary>
        /// Set before the first await and cleared in each finally, so a toggle change raised while
        /// an action is pending returns without doing anything.
        /// </summary>
        private bool _isActionInProgress = false;

        /// <summary>
        /// Raised only after a non-blank config was fetched, with that config text as its argument.
        /// </summary>
        public event Action<string> ConnectRequested; 
        public event Action DisconnectRequested;
    /// <summary>
    /// Wait before each connect or disconnect, during which the toggle stays disabled.
    /// </summary>
    private readonly TimeSpan _toggleDelay = TimeSpan.FromMilliseconds(800);

        public FreeModeContentControl()
        {
            InitializeComponent();
            Loaded += FreeModeContentControl_Loaded;
            Unloaded += FreeModeContentControl_Unloaded;
        }

        private void FreePrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            try { System.Windows.MessageBox.Show("Free Mode action clicked.", "Free Mode", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); } catch { }
        }

        private void StartSpeedTimer() { }
        private void StopSpeedTimer() { }

        private void FreeModeContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            try { if (ConnectToggleButton?.IsChecked == true) StartSpeedTimer(); else StopSpeedTimer(); } catch { }
        }

        private void FreeModeContentControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void SpeedTimer_Tick(object sender, EventArgs e)
        {
        }

        private static long GetTotalBytesReceived()
        {
            return 0;
        }

        private async void ConnectToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Before the try, so this return leaves the pending action's guard and toggle alone.
            if (_isActionInProgress) return;
            try
            {
                _isActionInProgress = true;
                if (ConnectToggleButton != null) ConnectToggleButton.IsEnabled = false;
                await Task.Delay(_toggleDelay);
                
                // A missing brush resource only skips the colour change; the label is still shown.
                try { if (ConnectingLabel != null) { ConnectingLabel.Text = IsSubscriptionExpired ? "Connecting Discord" : "Connecting VPN"; try { ConnectingLabel.Foreground = (System.Windows.Media.Brush)FindResource("ConnectingGreen"); } catch { } ConnectingLabel.Visibility = System.Windows.Visibility.Visible; } } catch { }
                
                if (string.IsNullOrWhiteSpace(this.UserEmail))
                {
                    System.Windows.MessageBox.Show("ابتدا وارد حساب شوید.", "Free Mode", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    // Unchecking here raises Unchecked at once while _isActionInProgress is still
                    // true, so that handler returns early and DisconnectRequested is not raised
                    // for a connect that never happened.
                    SetConnectedState(false);
                    if (ConnectingLabel != null) ConnectingLabel.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                
                string cfg = await FetchPermanentFreeConfigByEmailAsync(this.UserEmail);
                if (string.IsNullOrWhiteSpace(cfg))
                {
                    System.Windows.MessageBox.Show("کانفیگ رایگان در دسترس نیست.", "Free Mode", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    SetConnectedState(false);
                    if (ConnectingLabel != null) ConnectingLabel.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                
                // If a handler throws, the exception is ignored, so the timer still starts and the
                // toggle stays checked.
                try { ConnectRequested?.Invoke(cfg); } catch { }
                StartSpeedTimer();
            }
            catch (Exception ex)
            {
                // Reached on network errors, a non-success status, malformed JSON or a non-boolean
                // success field.
                System.Windows.MessageBox.Show("خطا در دریافت کانفیگ فری: " + ex.Message, "Free Mode", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                SetConnectedState(false);
                if (ConnectingLabel != null) ConnectingLabel.Visibility = System.Windows.Visibility.Collapsed;
            }
            finally
            {
                // Runs on every path, including the early returns above, so the toggle is always
                // enabled again.
                if (ConnectToggleButton != null) ConnectToggleButton.IsEnabled = true;
                _isActionInProgress = false;
            }
        }

        private async void ConnectToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Before the try, so this return leaves the pending action's guard and toggle alone.
            if (_isActionInProgress) return;
            try
            {
                _isActionInProgress = true;
                if (ConnectToggleButton != null) ConnectToggleButton.IsEnabled = false;
                await Task.Delay(_toggleDelay);
                try { DisconnectRequested?.Invoke(); } catch { }
                try { StopSpeedTimer(); } catch { }
                
                if (ConnectingLabel != null) { try { ConnectingLabel.Foreground = (System.Windows.Media.Brush)FindResource("ConnectingVPNBrush"); } catch { } ConnectingLabel.Visibility = System.Windows.Visibility.Collapsed; }
            }
            finally
            {
                if (ConnectToggleButton != null) ConnectToggleButton.IsEnabled = true;
                _isActionInProgress = false;
            }
        }

        /// <summary>
        /// Changing IsChecked raises the matching toggle handler, so a host call with true starts
        /// the full connect flow unless an action is already running.
        /// </summary>
        public void SetConnectedState(bool connected)
        {
            try { if (ConnectToggleButton != null) ConnectToggleButton.IsChecked = connected; } catch { }
        }

        private async Task<string> FetchPermanentFreeConfigByEmailAsync(string email)
        {
            // Uses the client from LoginControl.SharedClient when it is set, otherwise a new one.
            var client = LoginControl.SharedClient ?? new HttpClient();
            using (var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("email", email) }))
            {
                var resp = await client.PostAsync("https://vpn-service.example/free_get_by_email.php", form);
                // Throws on a non-2xx status, which the caller's catch reports as an error.
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync();
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    var root = doc.RootElement;
                    // Returns a config only when success is true and config_text exists. For
                    // example, {"success":false} gives null, which the caller reports as no free
                    // config available.
                    if (root.TryGetProperty("success", out var s) && s.GetBoolean() && root.TryGetProperty("config_text", out var cfg))
                        return cfg.GetString();
                }
            }
            return null;
        }
    }
}
