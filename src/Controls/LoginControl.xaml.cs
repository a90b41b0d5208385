/*
 * Signs the user in: posts the email and password to the login endpoint through the shared
 * client, whose cookie container keeps the session for the later configs, days-left and free-mode
 * requests. On success the credentials are saved and LoginSucceeded is raised with the email.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace dravira.Controls
{
    public partial class LoginControl : UserControl
    {
        private const string LoginApiUrl = "https://dravira.example/login.php";

        /// <summary>
        /// Set up once, in this order; the host's logout replaces all three so no old cookie is sent.
        /// </summary>
        public static CookieContainer SharedCookieContainer = new CookieContainer();
        public static HttpClientHandler SharedHandler = new HttpClientHandler { CookieContainer = SharedCookieContainer, UseCookies = true };
        public static HttpClient SharedClient = new HttpClient(SharedHandler);

        public event Action<string> LoginSucceeded;

        public LoginControl()
        {
            InitializeComponent();
            var (email, password) = ConfigManager.LoadCredentials();
            EmailTextBox.Text = email ?? string.Empty;
            PasswordBox.Password = password ?? string.Empty;
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text?.Trim() ?? string.Empty;
            var password = PasswordBox.Password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                StatusText.Text = "Please enter your email and password.";
                return;
            }

            LoginButton.IsEnabled = false;
            StatusText.Text = "Logging in...";
            try
            {
                var fields = new[] { new KeyValuePair<string, string>("email", email), new KeyValuePair<string, string>("password", password) };
                using (var form = new FormUrlEncodedContent(fields))
                using (var response = await SharedClient.PostAsync(LoginApiUrl, form))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    using (var doc = JsonDocument.Parse(body))
                    {
                        var root = doc.RootElement;
                        if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
                        {
                            StatusText.Text = string.Empty;
                            ConfigManager.SaveCredentials(email, password);
                            LoginSucceeded?.Invoke(email);
                            return;
                        }
                        string message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                        StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Login failed." : message;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }
    }
}
