/*
 * Runs the whole client window: a splash and login flow hands over to a home page rebuilt in code
 * from the user's server configs, and the other pages are swapped into MainContentControl.
 * Connecting kills any running tunnel client, writes the chosen config plus split-tunnel extension
 * lines to a temp file and starts the client on it. Meanwhile isConnecting and isDisconnecting,
 * guarded by processLock, keep connect and disconnect from overlapping. Timers re-ping every
 * config endpoint, animate the background waves and enforce a click cooldown. Discord presence
 * follows the page or tunnel state through the _vpn fields, and a cached popup measures per-route
 * loss, average and jitter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Collections.Generic;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using System.Windows.Media.Animation;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using DiscordRPC;
using dravira.Controls;
using System.Net;


namespace dravira
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Stays false until a login completes and goes back to false on logout. Selection events
		/// from the mode controls only rebuild the home page while it is true, so they cannot
		/// replace the login screen.
		/// </summary>
		private bool _uiReady = false;
		private string tempConfigPath;
		/// <summary>
		/// First candidate checked by ConnectToWireSock; the other install locations are only tried
		/// when this file does not exist.
		/// </summary>
		private readonly string exactWiresockPath = @"C:\Program Files\WireSock Secure Connect\bin\wiresock-client.exe";
		/// <summary>
		/// The client process started by the most recent successful connect. Disconnect, handler
		/// cleanup and OnClosed all act on whatever instance is held here.
		/// </summary>
		private Process vpnProcess;
		/// <summary>
		/// Cancels the delayed deletion of the temp config. A new connect, a disconnect and window
		/// close each cancel it before the one-second delay can fire.
		/// </summary>
		private System.Threading.CancellationTokenSource configCleanupToken;
		/// <summary>
		/// Guards only the two flags below. Each connect or disconnect checks both and sets its own
		/// inside the lock, so a request arriving mid-operation returns at once instead of waiting.
		/// </summary>
		private readonly object processLock = new object();
		private bool isDisconnecting = false;
		private bool isConnecting = false;
		private TextBlock errorMessageTextBlock;
		/// <summary>
		/// Process names the tunnel is limited to. Together with selectedGames they form the
		/// AllowedApps list, and connecting outside free mode is refused while both are empty.
		/// </summary>
		private List<string> selectedApps = new List<string>();
		private List<string> selectedGames =new List<string>();
		/// <summary>
		/// The Connect/Disconnect button of the latest home page build, kept so the process exit
		/// handler can reset it even after the page was rebuilt.
		/// </summary>
		private Button currentToggleButton;
		private bool isConnected = false;
		/// <summary>
		/// Wave animation state: phase advances by speed on each 30 ms tick, and amplitude is the
		/// peak offset in pixels from each line's baseline.
		/// </summary>
		private DispatcherTimer waveTimer;
		private double phase = 0.0;
		private Polyline[] waveLines;
		private double amplitude = 10;
		private double speed = 0.015;
		/// <summary>
		/// Remembered across home page rebuilds. ShowHomePage creates new combo boxes each time,
		/// and without these it would always fall back to the first country and server.
		/// </summary>
		private string lastSelectedServer = null;
		private string lastSelectedCountry = null;
		private TextBlock loadingTextBlock;
		private ComboBox countryComboBox;
		private ComboBox serverComboBox;
		// Parses displayed text like: "ServerName (record 123 - 138 ms)" and returns "ServerName"
		private string ExtractServerNameFromDisplayText(string displayText)
		{
			// Cuts at the first '(' only when it is not the first character, so 'Alpha (x)' gives
			// 'Alpha'. '(x) Alpha' and text without a bracket come back whole but trimmed.
			// displayText must not be null, because Trim is called on it directly.
			var text = displayText.Trim();
			int idx = text.IndexOf("(");
			if (idx > 0)
			{
				return text.Substring(0, idx).Trim();
			}
			return text;
		}

		// Percentile over a sorted list; p in [0,1]
		private static int Percentile(IList<int> values, double p)
		{
			// An empty or null list yields 0, so a caller with no samples gets 0 ms instead of an
			// exception.
			if (values == null || values.Count == 0) return 0;
			// Sorts a copy, so the caller's list keeps its order and unsorted input is accepted.
			var sorted = values.OrderBy(x => x).ToList();
			if (sorted.Count == 1) return sorted[0];
			// Linear interpolation between neighbouring ranks. For {1,3,5,9} and p = 0.5 the rank
			// is 1.5, so low = 1 and frac = 0.5, giving 3 + 0.5 × (5 − 3) = 4. A p outside 0 to 1
			// can put low outside the list.
			double rank = (sorted.Count - 1) * p;
			int low = (int)Math.Floor(rank);
			double frac = rank - low;
			if (low + 1 < sorted.Count)
				return (int)Math.Round(sorted[low] + frac * (sorted[low + 1] - sorted[low]));
			// Reached when the rank lands exactly on the last element: p = 1 over four values
			// gives rank 3 and returns the largest value, 9 in the example above.
			return sorted[low];
		}

		/// <summary>
		/// Pairs a display title with config text. ToString returns Title, so a list or combo box
		/// holding these shows the title without a template.
		/// </summary>
		public class ConfigItem
		{
			public required string Title { get; set; }
			public required string ConfigText { get; set; }
			public override string ToString() => Title;
		}

		private Dictionary<string, List<ConfigItem>> serverConfigsCache = new Dictionary<string, List<ConfigItem>>();

		/// <summary>
		/// Set from DaysLeftLoaded when the day count is zero or below. It adds the expired banner
		/// on the home page and, in free mode, restricts the tunnel to two listed processes.
		/// </summary>
		private bool isSubscriptionExpired = false;
		/// <summary>
		/// Set only by the Free button and cleared by the Home, Game, App and Settings buttons.
		/// While it is true, connecting skips the app/game requirement and the Game/App extension
		/// lines.
		/// </summary>
		private bool isInFreeMode = false; // بومی برای نشان دادن اینکه کاربر در حالت Free هست
		private Dictionary<string, string> serverConfigMap = new Dictionary<string, string>();

		/// <summary>
		/// Handlers are kept in fields so CleanupEventHandlers can unsubscribe the exact delegates
		/// from the process they were attached to.
		/// </summary>
		private DataReceivedEventHandler currentOutputHandler;
		private DataReceivedEventHandler currentErrorHandler;
		private EventHandler currentExitedHandler;
		/// <summary>
		/// isInCooldown blocks the toggle button for two seconds after each connect or disconnect
		/// click; the timer clears it again.
		/// </summary>
		private DispatcherTimer connectionCooldownTimer;
		private bool isInCooldown = false;

		/// <summary>
		/// A single timer reused by StartAutoPingTimer. Once the home page has been shown, it
		/// re-pings every config every ten seconds.
		/// </summary>
		private DispatcherTimer autoPingTimer;
		/// <summary>
		/// Created once in the constructor and reused across navigation, so the selections inside
		/// them survive page switches. Only notificationsContentControl is replaced, on each visit
		/// to the notifications page.
		/// </summary>
		private dravira.Controls.GameModeContentControl gameModeContentControl;
		private dravira.Controls.AppModeContentControl appModeContentControl;
		private dravira.Controls.FreeModeContentControl freeModeContentControl;
		private dravira.Controls.SettingsContentControl settingsContentControl;
		private dravira.Controls.NotificationsContentControl notificationsContentControl;

		/// <summary>
		/// Created in the constructor with the fixed URL and a 30 second interval, then handed the
		/// last read message. Polling is only started from the notifications button.
		/// </summary>
		private NotificationService notificationService;
		private const string NotificationApiUrl = "https://dravira.example/notify.php";
		private TimeSpan notificationsPollingInterval = TimeSpan.FromSeconds(30);
		private bool hasUnreadNotifications = false;
		private const bool EnableNotificationsPolling = true;

		/// <summary>
		/// Stays null unless InitializeDiscordRichPresence creates it. Every presence method checks
		/// for null and does nothing then.
		/// </summary>
		private DiscordRPC.DiscordRpcClient _discordClient;
		private const bool EnableDiscordPresence = true;
		private const string DiscordClientId = "YOUR_DISCORD_CLIENT_ID"; // Replace with Discord Application ID
		private static string DiscordLargeImageKey = "chatgpt_image_aug_10_2025_02_21_59_am"; // upload asset in Discord app
		private static string DiscordSmallImageKey = ""; // optional flag/country asset
		
		// وضعیت فعلی VPN برای ارتقای ریچ‌پرزنس موقع قطع/وصل
		private bool _vpnIsConnected = false;
		/// <summary>
		/// Tunnel state as Discord sees it. OnVpnConnecting, OnVpnConnected and OnVpnDisconnected
		/// keep these in step, and UpdateDiscordPresence reads them so page changes do not hide a
		/// live connection.
		/// </summary>
		private string _vpnServerName = null;
		private int _vpnPingMs = 0;
		private string _vpnCountryName = null;

		// Live ping popup controls
		private System.Windows.Controls.Primitives.Popup livePingPopup;
		/// <summary>
		/// Token of the current live ping run. Each new run, the close button and every popup close
		/// cancel it.
		/// </summary>
		private System.Threading.CancellationTokenSource livePingCts;
		private const int livePingDefaultCount = 10; // Change count if needed
		private readonly List<string> defaultLivePingTargets = new List<string> { "1.1.1.1", "8.8.8.8" };
		/// <summary>
		/// Routes per country, looked up case-insensitively by the selected country name. A country
		/// missing here falls back to defaultLivePingTargets.
		/// </summary>
		private readonly Dictionary<string, List<string>> livePingTargetsByCountry = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Iran", new List<string> { "ir1.relay.example", "ir2.relay.example" } },
			{ "Germany", new List<string> { "de1.relay.example", "de2.relay.example", "de3.relay.example" } },
			{ "UAE", new List<string> { "ae1.relay.example", "ae2.relay.example" } },
			{ "Turkey", new List<string> { "tr1.relay.example", "tr2.relay.example", "tr3.relay.example" } },
			{ "Russia", new List<string> { "bh1.relay.example", "bh2.relay.example" } },
		};
		/// <summary>
		/// The ListView inside the cached popup. StartLivePingRunAsync returns without pinging
		/// while it is null, that is, before the popup has been built once.
		/// </summary>
		private System.Windows.Controls.ListView livePingResults;
		private System.Windows.Controls.TextBlock livePingTargetsReadonlyLabel;

		/// <summary>
		/// Row model for the live ping list; its values are preformatted strings that hold '-'
		/// until measured. It raises no change notifications, so StartLivePingRunAsync refreshes
		/// the list after filling a row.
		/// </summary>
		private sealed class LivePingRow
		{
			public string Target { get; set; } = string.Empty;
			public string LossPercent { get; set; } = "-";
			public string AvgMs { get; set; } = "-";
			public string JitterMs { get; set; } = "-";
		}

		/// <summary>
		/// Completes synchronously by wrapping the lookup in Task.FromResult and dropping duplicate
		/// hosts case-insensitively. When the lookup throws or yields nothing it returns a fresh
		/// copy of the defaults. Both paths return a new list, so the caller never holds the shared
		/// dictionary or default lists.
		/// </summary>
		private System.Threading.Tasks.Task<List<string>> BuildLivePingTargetsForCurrentCountryAsync()
		{
			try
			{
				var fromMap = GetLivePingTargetsForCurrentCountry();
				if (fromMap != null && fromMap.Count > 0)
				{
					return System.Threading.Tasks.Task.FromResult(fromMap.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
				}
			}
			catch { }
			return System.Threading.Tasks.Task.FromResult(defaultLivePingTargets.ToList());
		}

		/// <summary>
		/// Summary of one RunPingAsync call. LossPercent is derived: 3 lost of 10 sent gives 30, 1
		/// lost of 3 gives 33.3 rounded to 33, and zero sent counts as 100 percent loss.
		/// </summary>
		private sealed class PingStats
		{
			public int Sent { get; set; }
			public int Received { get; set; }
			public int Lost { get; set; }
			public int LossPercent => Sent <= 0 ? 100 : (int)Math.Round(Lost * 100.0 / Sent);
			public int AvgMs { get; set; }
			public int JitterMs { get; set; }
		}

		/// <summary>
		/// One server entry from the configs endpoint. The lower-case names must match the JSON
		/// keys exactly under the default case-sensitive System.Text.Json settings used by
		/// LoadUserConfigsFromServer. The required members make an object that lacks one of them
		/// fail deserialization.
		/// </summary>
		public class UserConfig
		{
			public required string country { get; set; }
			public required string server_name { get; set; }
			public required string config_text { get; set; }
			/// <summary>
			/// Set by PingAllConfigs. It is null when the last ping of this config failed or its
			/// endpoint could not be read.
			/// </summary>
			public int? ping { get; set; } // اضافه کردن پینگ
		}

        /// <summary>
        /// Replaced as a whole on each load and mutated in place by PingAllConfigs from a pool
        /// thread. The home page and the toggle button look configs up in it by country and
        /// server_name.
        /// </summary>
        private List<UserConfig> userConfigs = new List<UserConfig>( );
		private string loggedInEmail;
		/// <summary>
		/// Ping stays −1 and IsSuccessful stays false unless a reply arrives, so a default result
		/// already means failure.
		/// </summary>
		public class PingResult
		{
			public string ServerName { get; set; } = "";
			public int Ping { get; set; } = -1;
			public bool IsSuccessful { get; set; } = false;
		}

		/// <summary>
		/// Shows the splash first and wires the flow splash → login → home. The mode, settings and
		/// notification controls, the wave animation, the saved app selection and the notification
		/// service are all set up here, before the user can press start.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();

			// نمایش صفحه آغازین
			var splash = new dravira.Controls.SplashControl();
			LoginContentControl.Content = splash;
			LoginContentControl.Visibility = Visibility.Visible;
			MainContentControl.Visibility = Visibility.Collapsed;
			SidebarPanel.Visibility = Visibility.Collapsed;
			BackButton.Visibility = Visibility.Collapsed;

			// Discord starts before login, so the initial Home presence is set while the splash is
			// still showing.
			InitializeDiscordRichPresence();

			// The login control is created only when the splash asks for it, and a LoginSucceeded
			// handler is attached to that new instance.
			splash.StartRequested += () =>
			{
				var login = new dravira.Controls.LoginControl();
				LoginContentControl.Content = login;
				LoginContentControl.Visibility = Visibility.Visible;
				login.LoginSucceeded += async (email) =>
				{
					try
					{
						loggedInEmail = email;
						// freeModeContentControl is assigned further down in this constructor,
						// which has finished long before a login can succeed.
						try { freeModeContentControl.UserEmail = loggedInEmail; } catch { }

						LoginContentControl.Content = null;
						LoginContentControl.Visibility = Visibility.Collapsed;
						MainContentControl.Visibility = Visibility.Visible;
						SidebarPanel.Visibility = Visibility.Visible;
						BackButton.Visibility = Visibility.Collapsed;
						// Set before ShowHomePage, so selection events fired from here on may
						// rebuild the page.
						_uiReady = true;
						OnToggleWindowButtons(true);
						ShowHomePage();
						UpdateDiscordPresence("DraviRa", "Home");

						try
						{
							// The home page is first built from whatever configs are already in
							// memory, then configs are fetched and pinged.
							// LoadUserConfigsFromServer reports its own failures, so this catch
							// only covers anything it lets through.
							await LoadUserConfigsFromServer();
						}
						catch (Exception) { }

						// Rebuilt only if the main area still holds a StackPanel and configs were
						// loaded. The combo boxes then pick up the loaded configs, while a mode,
						// settings or no-configs page stays in place.
						if (MainContentControl?.Content is StackPanel && userConfigs.Count > 0)
						{
							ShowHomePage();
						}

						if (settingsContentControl != null)
						{
							try
							{
								// Awaited after the config load, so a slow config fetch delays the
								// days-left request and the settings email text.
								await settingsContentControl.LoadUserDaysLeftAsync(loggedInEmail ?? string.Empty);
							}
							catch (Exception) { }
						}

						var gmailText = settingsContentControl?.GmailText;
						if (gmailText != null)
						{
							gmailText.Text = loggedInEmail ?? string.Empty;
						}
					}
					catch (Exception ex)
					{
						try
						{
							// Any failure in the sequence above ends here. The message box is
							// itself guarded, so nothing can escape this async handler.
							MessageBox.Show("Error after login: " + ex.Message, "DraviRa", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						catch { }
					}
				};
			};

			// The mode controls are created once and kept for the window's lifetime.
			gameModeContentControl = new dravira.Controls.GameModeContentControl();
			appModeContentControl = new dravira.Controls.AppModeContentControl();
			freeModeContentControl = new dravira.Controls.FreeModeContentControl();
			try { freeModeContentControl.IsSubscriptionExpired = isSubscriptionExpired; } catch { }
			try
			{
				// Free mode connects through the same ConnectToServer path. The control is told to
				// show disconnected again whenever the connect returns false or throws.
				freeModeContentControl.ConnectRequested += async (configText) =>
				{
					try
					{
						if (!await ConnectToServer(configText))
						{
							try { freeModeContentControl.SetConnectedState(false); } catch { }
						}
					}
					catch
					{
						try { freeModeContentControl.SetConnectedState(false); } catch { }
					}
				};
				// Disconnect from free mode only calls DisconnectFromServer; isConnected and the
				// Discord fields are not touched here.
				freeModeContentControl.DisconnectRequested += () =>
				{
					try { DisconnectFromServer(); } catch { }
				};
			}
			catch { }

			settingsContentControl = new dravira.Controls.SettingsContentControl();
			notificationsContentControl = new dravira.Controls.NotificationsContentControl();

			// A null day count leaves the expiry flag as it was, while zero or a negative count
			// marks the subscription expired. The home page is rebuilt only when it is the page on
			// screen and configs were loaded.
			settingsContentControl.DaysLeftLoaded += (days) =>
			{
				if (days.HasValue)
				{
					isSubscriptionExpired = days.Value <= 0;
					try { freeModeContentControl.IsSubscriptionExpired = isSubscriptionExpired; } catch { }
					if (_uiReady && MainContentControl?.Content is StackPanel && userConfigs.Count > 0)
					{
						ShowHomePage();
					}
				}
			};

			settingsContentControl.BackRequested += (s, args) =>
			{
				ShowHomePage();
				SidebarPanel.Visibility = Visibility.Visible;
				OnToggleWindowButtons(true);
				UpdateDiscordPresence("DraviRa", "Home");
			};

			// Tears the session down in order: tunnel first, then the loaded configs, the in-memory
			// and saved selections and stored credentials, then the shared HTTP client, and finally
			// a new login control.
			settingsContentControl.LogoutRequested += (s, args) =>
			{
				try
				{
					// Only the home page toggle sets isConnected, so this branch covers a tunnel
					// started from there.
					if (isConnected)
					{
						DisconnectFromServer();
						isConnected = false;
						OnVpnDisconnected();
					}
					loggedInEmail = null;
					try { freeModeContentControl.SetConnectedState(false); } catch { }
					try { freeModeContentControl.UserEmail = null; } catch { }
					userConfigs = new List<UserConfig>();
					lastSelectedCountry = null;
					lastSelectedServer = null;
					selectedApps.Clear();
					selectedGames.Clear();
					_uiReady = false;
					try { appModeContentControl?.ClearSelections(); } catch { }
					try { gameModeContentControl?.ClearSelections(); } catch { }
					// The saved selection is overwritten with an empty list, so the constructor's
					// restore on the next start finds nothing from this session.
					try { ConfigManager.SaveSelectedApps(new List<string>()); } catch { }
					try { ConfigManager.ClearCredentials(); } catch { }

					MainContentControl.Visibility = Visibility.Collapsed;
					SidebarPanel.Visibility = Visibility.Collapsed;
					BackButton.Visibility = Visibility.Collapsed;
					OnToggleWindowButtons(true);

					// ساخت دوباره کلاینت مشترک برای پاک شدن کوکی‌ها
					try { LoginControl.SharedClient?.Dispose(); } catch { }
					try
					{
						// A new cookie container, handler and client replace the shared ones. No
						// cookie from the old session then reaches the next login or the configs
						// request, which uses LoginControl.SharedClient.
						LoginControl.SharedCookieContainer = new CookieContainer();
						LoginControl.SharedHandler = new HttpClientHandler { CookieContainer = LoginControl.SharedCookieContainer, UseCookies = true };
						LoginControl.SharedClient = new HttpClient(LoginControl.SharedHandler);
					}
					catch { }

					var login = new LoginControl();
					LoginContentControl.Content = login;
					LoginContentControl.Visibility = Visibility.Visible;
					// Re-login goes through OnReloginSucceeded instead of the constructor's
					// lambda.
					login.LoginSucceeded += OnReloginSucceeded;
				}
				catch { }
			};

			waveLines = new Polyline[] { WaveLine1, WaveLine2, WaveLine3 };
			StartWaveLinesAnimation();

			// These are static events, so the window subscribes on the classes rather than on the
			// instances. AppsSelected and GamesSelected replace the selection lists wholesale.
			dravira.Controls.AppModeContentControl.AppsSelected += OnAppsSelected;
			dravira.Controls.AppModeContentControl.ToggleWindowButtons += OnToggleWindowButtons;
			dravira.Controls.GameModeContentControl.GamesSelected += OnGamesSelected;
			dravira.Controls.GameModeContentControl.ToggleWindowButtons += OnToggleWindowButtons;

			// The clip needs the border's real size, so it is applied after load and again on
			// every resize.
			Loaded += (_, __) => ApplyRoundedClip();
			// A second start brings the first window forward and closes itself once loaded.
			Loaded += (_, __) => CheckSingleInstance();
			RootBorder.SizeChanged += (_, __) => ApplyRoundedClip();

			// بارگذاری برنامه‌های ذخیره‌شده
			try
			{
				// Restores the saved app list without duplicates. Games are not restored, so
				// selectedGames always starts empty.
				var savedApps = ConfigManager.LoadSelectedApps();
				if (savedApps != null && savedApps.Count > 0)
				{
					selectedApps.Clear();
					foreach (var app in savedApps)
					{
						if (!selectedApps.Contains(app)) selectedApps.Add(app);
					}
				}
			}
			catch { }

			// آخرین اعلان خوانده‌شده
			string lastNotification = string.Empty;
			// Falls back to a placeholder text when nothing was ever marked read.
			try { lastNotification = NotificationStorage.LoadLastRead(); } catch { }
			if (string.IsNullOrWhiteSpace(lastNotification))
			{
				lastNotification = "No notifications yet.";
			}
			try { notificationsContentControl?.SetNotificationFromAnyThread(lastNotification); } catch { }

			try
			{
				if (notificationService == null)
				{
					notificationService = new NotificationService(NotificationApiUrl, notificationsPollingInterval);
				}
				try { notificationService.SeedLastMessage(lastNotification); } catch { }
			}
			catch { }
		}

		/// <summary>
		/// Same sequence as the first-login handler in the constructor: show the home page, fetch
		/// and ping configs, rebuild the page if it is still on screen, then load days left and
		/// show the email in settings.
		/// </summary>
		private async void OnReloginSucceeded(string email)
		{
			loggedInEmail = email;
			try { freeModeContentControl.UserEmail = loggedInEmail; } catch { }

			LoginContentControl.Content = null;
			LoginContentControl.Visibility = Visibility.Collapsed;
			MainContentControl.Visibility = Visibility.Visible;
			SidebarPanel.Visibility = Visibility.Visible;
			BackButton.Visibility = Visibility.Collapsed;
			_uiReady = true;
			ShowHomePage();
			UpdateDiscordPresence("DraviRa", "Home");

			try
			{
				await LoadUserConfigsFromServer();
			}
			catch (Exception) { }

			if (MainContentControl?.Content is StackPanel && userConfigs.Count > 0)
			{
				ShowHomePage();
			}

			if (settingsContentControl != null)
			{
				try
				{
					await settingsContentControl.LoadUserDaysLeftAsync(loggedInEmail ?? string.Empty);
				}
				catch (Exception) { }
			}

			var gmailText = settingsContentControl?.GmailText;
			if (gmailText != null)
			{
				gmailText.Text = loggedInEmail ?? string.Empty;
			}
		}

		/// <summary>
		/// Clips the root border to a rounded rectangle using its top-left corner radius (14 in the
		/// markup). This cuts the glow ellipses, pushed 60 px past the corners, and all other
		/// children to the rounded outline. Returns early while the border has no size yet.
		/// </summary>
		private void ApplyRoundedClip()
		{
			try
			{
				double width = RootBorder.ActualWidth;
				double height = RootBorder.ActualHeight;
				if (width <= 0 || height <= 0) return;
				double radius = RootBorder.CornerRadius.TopLeft;
				RootBorder.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
			}
			catch { }
		}

		/// <summary>
		/// A maximize request is turned back into the normal state and the markup's 400 × 340 size
		/// is reapplied, so the fixed layout is never stretched.
		/// </summary>
		private void Window_StateChanged(object sender, EventArgs e)
		{
			try
			{
				if (this.WindowState == WindowState.Maximized)
				{
					this.WindowState = WindowState.Normal;
					this.Width = 400;
					this.Height = 340;
				}
			}
			catch { }
		}

		/// <summary>
		/// A DispatcherTimer ticks on the UI thread, so WaveLinesTimer_Tick can set Polyline points
		/// directly.
		/// </summary>
		private void StartWaveLinesAnimation()
		{
			waveTimer = new DispatcherTimer();
			waveTimer.Interval = TimeSpan.FromMilliseconds(30);
			waveTimer.Tick += WaveLinesTimer_Tick;
			waveTimer.Start();
		}

		private void WaveLinesTimer_Tick(object sender, EventArgs e)
		{
			if (waveLines == null) return;

			// phase grows by 0.015 per tick, about 0.5 radians per second at a 30 ms interval.
			phase += speed;
			// Falls back to 300 × 300 before the canvas has been laid out.
			double width = WaveLinesCanvas.ActualWidth > 0 ? WaveLinesCanvas.ActualWidth : 300;
			double height = WaveLinesCanvas.ActualHeight > 0 ? WaveLinesCanvas.ActualHeight : 300;
			int pointCount = 60;
			// Baselines sit at 22, 50 and 78 percent of the height; on a 300 px canvas they are
			// 66, 150 and 234.
			double[] baselines = { height * 0.22, height * 0.5, height * 0.78 };

			for (int i = 0; i < 3; i++)
			{
				var line = waveLines[i];
				if (line == null) continue;

				// A new PointCollection is assigned each tick rather than editing the old one, and
				// the assignment makes the Polyline redraw.
				var points = new PointCollection();
				for (int j = 0; j < pointCount; j++)
				{
					double x = j * width / (pointCount - 1);
					// Each line is shifted by its index in radians so the three waves never align.
					// With width 300 and 60 points, x steps about 5.08 px, and y swings amplitude
					// (10 px) to either side of the baseline.
					double y = baselines[i] + Math.Sin(phase + x * 0.025 + i) * amplitude;
					points.Add(new Point(x, y));
				}
				line.Points = points;
			}
		}

		private void MinimizeButton_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}

		private void ExitButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			// Settings hides the sidebar and window buttons and shows Back; Back and the control's
			// own BackRequested are the ways out.
			isInFreeMode = false;
			StopNotificationsPolling();
			MainContentControl.Content = settingsContentControl;
			OnToggleWindowButtons(false);
			BackButton.Visibility = Visibility.Visible;
			SidebarPanel.Visibility = Visibility.Collapsed;
			UpdateDiscordPresence("DraviRa", "Settings");
		}

		/// <summary>
		/// Stops polling, opens a new notifications control, clears the badge, fetches the latest
		/// message once and stores it as read, then starts polling again. Polling is started
		/// nowhere else, and every other navigation stops it, so the badge is only set by polling
		/// started from this page.
		/// </summary>
		private async void NotificationButton_Click(object sender, RoutedEventArgs e)
		{
			isInFreeMode = false;
			try
			{
				StopNotificationsPolling();
				// The field is replaced on each visit, so RefreshNotificationsOnce and
				// OnNotificationReceived write into the control that is actually on screen.
				notificationsContentControl = new dravira.Controls.NotificationsContentControl();
				MainContentControl.Content = notificationsContentControl;
				OnToggleWindowButtons(false);
				BackButton.Visibility = Visibility.Visible;
				SidebarPanel.Visibility = Visibility.Collapsed;
				UpdateDiscordPresence("DraviRa", "Notifications");
				hasUnreadNotifications = false;
				UpdateNotificationBadge(false);

				try
				{
					// A non-empty text returned by the one-off fetch becomes the stored last-read
					// message; a failed fetch keeps the stored one.
					string latest = await RefreshNotificationsOnce();
					try { if (!string.IsNullOrEmpty(latest)) NotificationStorage.SaveLastRead(latest); } catch { }
				}
				catch { }

				StartNotificationsPolling();
			}
			catch { }
		}

		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			StopNotificationsPolling();
			ShowHomePage();
			SidebarPanel.Visibility = Visibility.Visible;
			OnToggleWindowButtons(true);
		}

		private void GameButton_Click(object sender, RoutedEventArgs e)
		{
			isInFreeMode = false;
			StopNotificationsPolling();
			// ResetToMainMode runs before the control is shown, so Game mode always opens on its
			// main view.
			gameModeContentControl.ResetToMainMode();
			MainContentControl.Content = gameModeContentControl;
			OnToggleWindowButtons(true);
			UpdateDiscordPresence("DraviRa", "Game Mode");
		}

		private void AppButton_Click(object sender, RoutedEventArgs e)
		{
			isInFreeMode = false;
			StopNotificationsPolling();
			appModeContentControl.ResetToMainMode();
			MainContentControl.Content = appModeContentControl;
			OnToggleWindowButtons(true);
			UpdateDiscordPresence("DraviRa", "App Mode");
		}

		private void FreeButton_Click(object sender, RoutedEventArgs e)
		{
			// The subscription flag is pushed again on every visit in case DaysLeftLoaded changed
			// it in the meantime.
			isInFreeMode = true;
			StopNotificationsPolling();
			MainContentControl.Content = freeModeContentControl;
			try { freeModeContentControl.IsSubscriptionExpired = isSubscriptionExpired; } catch { }
			OnToggleWindowButtons(true);
			UpdateDiscordPresence("DraviRa", "Free Mode");
		}

		private void HomeButton_Click(object sender, RoutedEventArgs e)
		{
			isInFreeMode = false;
			StopNotificationsPolling();
			ShowHomePage();
			OnToggleWindowButtons(true);
			UpdateDiscordPresence("DraviRa", "Home");
		}

		private void StopNotificationsPolling()
		{
			try
			{
				notificationService?.Stop();
			}
			catch { }
		}

		private void StartNotificationsPolling()
		{
			try
			{
				if (notificationService == null)
				{
					notificationService = new NotificationService(NotificationApiUrl, notificationsPollingInterval);
				}
				notificationService.Start(msg => OnNotificationReceived(msg));
			}
			catch { }
		}

		// دریافت یک‌باره آخرین اعلان از سرور
		private async Task<string> RefreshNotificationsOnce()
		{
			// Uses its own short-lived HttpClient with a 10 second timeout rather than the shared
			// login client. It expects a JSON object with a string 'message' property. A missing
			// property, a non-success status and any network or parse error all yield an empty
			// string, and the last three are also logged.
			try
			{
				using (var client = new HttpClient())
				{
					client.Timeout = TimeSpan.FromSeconds(10);
					using (var response = await client.GetAsync(NotificationApiUrl))
					{
						response.EnsureSuccessStatusCode();
						var json = await response.Content.ReadAsStringAsync();
						using (var doc = JsonDocument.Parse(json))
						{
							if (doc.RootElement.TryGetProperty("message", out var messageElement))
							{
								// A JSON null message becomes an empty string, and surrounding
								// whitespace is trimmed before the text is displayed and returned.
								string message = (messageElement.GetString() ?? string.Empty).Trim();
								try { notificationsContentControl?.SetNotificationFromAnyThread(message); } catch { }
								return message;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				try { Logger.LogError(ex, "RefreshNotificationsOnce"); } catch { }
			}
			return string.Empty;
		}

		/// <summary>
		/// May be called off the UI thread. In that case the badge is set through
		/// Dispatcher.Invoke, so the caller waits until the UI thread has applied it.
		/// </summary>
		private void UpdateNotificationBadge(bool show)
		{
			try
			{
				var visibility = show ? Visibility.Visible : Visibility.Collapsed;
				if (!Dispatcher.CheckAccess())
				{
					Dispatcher.Invoke(() =>
					{
						NotificationBadge.Visibility = visibility;
						try { Logger.Log($"NotificationBadge set to {visibility}"); } catch { }
					});
				}
				else
				{
					NotificationBadge.Visibility = visibility;
					try { Logger.Log($"NotificationBadge set to {visibility}"); } catch { }
				}
			}
			catch { }
		}

		/// <summary>
		/// Runs as the polling callback. It touches the UI only through the badge helper and
		/// SetNotificationFromAnyThread, so it may run on any thread.
		/// </summary>
		private void OnNotificationReceived(string msg)
		{
			hasUnreadNotifications = true;
			UpdateNotificationBadge(true);
			try { Logger.Log($"Notification received. Showing badge. msgLength={(msg ?? string.Empty).Length}"); } catch { }
			try { notificationsContentControl?.SetNotificationFromAnyThread(msg ?? string.Empty); } catch { }
		}

		/// <summary>
		/// Replaces the app list while dropping exact-case duplicates, then rebuilds the home page
		/// so the split-tunnel summary shows the new choice. A rebuild failure is logged and shown
		/// instead of propagating back to the mode control.
		/// </summary>
		private void OnAppsSelected(List<string> apps)
		{
			selectedApps.Clear();
			foreach (var app in apps)
			{
				if (!selectedApps.Contains(app)) selectedApps.Add(app);
			}
			if (_uiReady)
			{
				try
				{
					ShowHomePage();
				}
				catch (Exception ex)
				{
					try { Logger.LogError(ex, "OnAppsSelected.ShowHomePage"); } catch { }
					try { MessageBox.Show(ex.Message, "DraviRa", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
				}
			}
		}

		/// <summary>
		/// Games are copied as given, duplicates included. ShowHomePage and ConnectToWireSock
		/// remove duplicates when they use the list.
		/// </summary>
		private void OnGamesSelected(List<string> games)
		{
			selectedGames.Clear();
			selectedGames.AddRange(games);
			if (_uiReady)
			{
				try
				{
					ShowHomePage();
				}
				catch (Exception ex)
				{
					try { Logger.LogError(ex, "OnGamesSelected.ShowHomePage"); } catch { }
					try { MessageBox.Show(ex.Message, "DraviRa", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
				}
			}
		}

		private void OnAppsCleared()
		{
			selectedApps.Clear();
			if (_uiReady) ShowHomePage();
		}

		private void OnGamesCleared()
		{
			selectedGames.Clear();
			if (_uiReady) ShowHomePage();
		}

		/// <summary>
		/// Shows or hides minimize, exit, settings and notifications together. Pages that have
		/// their own Back button hide them.
		/// </summary>
		private void OnToggleWindowButtons(bool show)
		{
			var visibility = show ? Visibility.Visible : Visibility.Collapsed;
			if (MinimizeButton != null) MinimizeButton.Visibility = visibility;
			if (ExitButton != null) ExitButton.Visibility = visibility;
			if (SettingsButton != null) SettingsButton.Visibility = visibility;
			if (NotificationButton != null) NotificationButton.Visibility = visibility;
		}

		/// <summary>
		/// Returns true only when the client process was started. Steps: claim the flag under the
		/// lock, clear the old error, kill running client processes, validate the input, then
		/// start. The flag is always released in finally, even after an early return.
		/// </summary>
		private async Task<bool> ConnectToServer(string configContent)
		{
			lock (processLock)
			{
				if (isConnecting || isDisconnecting)
				{
					return false;
				}
				isConnecting = true;
			}

			try
			{
				// پاک‌سازی پیام خطای قبلی
				if (errorMessageTextBlock != null)
				{
					errorMessageTextBlock.Text = "";
					errorMessageTextBlock.Visibility = Visibility.Collapsed;
				}

				// پاک‌سازی فرآیندهای قبلی
				try
				{
					// The cleanup waits several seconds in total, so it runs on the thread pool.
					// The await resumes on the caller's context, which for the UI handlers here is
					// the UI thread that ConnectToWireSock needs.
					await Task.Run(async () =>
					{
						await CleanupExistingProcessesAsync();
					});
				}
				catch (Exception)
				{
					// خطا در پاک‌سازی را نادیده بگیر
				}

				// Validation comes after the cleanup, so a click with no config or no selection
				// still stops any running client first.
				if (string.IsNullOrEmpty(configContent))
				{
					ShowError("Please select a config");
					return false;
				}

				// Free mode may connect with nothing selected, but Game and App modes need at
				// least one app or game.
				if (!isInFreeMode && selectedApps.Count == 0 && selectedGames.Count == 0)
				{
					ShowError("Please select an application or game");
					return false;
				}

				// اتصال به WireSock
				return ConnectToWireSock(configContent);
			}
			catch (Exception ex)
			{
				MessageBox.Show($"خطا در اتصال به سرور: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			finally
			{
				lock (processLock)
				{
					isConnecting = false;
				}
			}
		}

		/// <summary>
		/// Stops every instance of the tunnel client in four independent stages: kill by exact
		/// process names, taskkill by image pattern and window title, sc stop on known service
		/// names, and a scan of all processes. Each stage has its own try, so a failure skips only
		/// that stage, and nothing is ever reported to the user.
		/// </summary>
		private async Task CleanupExistingProcessesAsync()
		{
			try
			{
				// ابتدا سعی کن process فعلی را ببندی
				var vpnProcessesList = new[] { "wiresock-client", "wiresock", "wiresockui", "wiresocksecureconnect", "wiresock-secure-connect", "wiresocksecureconnectui" };

				foreach (var processName in vpnProcessesList)
				{
					try
					{
						// Each killed process gets up to 800 ms to exit. WaitAsync only stops the
						// waiting; it does not stop the process.
						var processes = Process.GetProcessesByName(processName);
						foreach (var process in processes)
						{
							try
							{
								if (!process.HasExited)
								{
									process.Kill();
									// انتظار با تایم‌اوت کوتاه‌تر
									try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(800)); } catch { }
								}
							}
							catch
							{
								// ignore
							}
							finally
							{
								try { process.Dispose(); } catch { }
							}
						}
					}
					catch
					{
						// ignore
					}
				}

				// سپس با taskkill بپرس که پروسه‌های زنده خودشان را پاک کنند (بدون تاخیر ثابت)
				try
				{
					// /f forces termination and /t also ends child processes. Each taskkill run is
					// waited for at most one second.
					string[] killArgs = new[]
					{
						"/f /t /im wiresock-client.exe",
						"/f /t /im wiresock*.exe",
						"/f /t /im WireSock*.exe",
						"/f /t /fi \"WINDOWTITLE eq WireSock Secure Connect\"",
						"/f /t /fi \"WINDOWTITLE eq WireSock\"",
					};
					foreach (var args in killArgs)
					{
						try
						{
							var psi = new ProcessStartInfo
							{
								FileName = "taskkill",
								Arguments = args,
								UseShellExecute = false,
								CreateNoWindow = true
							};
							using (var p = Process.Start(psi))
							{
								try { if (p != null) await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(1000)); } catch { }
							}
						}
						catch { }
					}
				}
				catch { }

				// تلاش برای توقف سرویس‌های WireSock اگر وجود دارند
				try
				{
					// sc stop asks the service manager to stop each named service. A name that
					// does not exist only makes sc fail, which is ignored, and each call is waited
					// for at most 1.5 s.
					string[] serviceNames = new[] { "WireSock", "WireSockService", "WireSock Secure Connect", "WireSockSecureConnect" };
					foreach (var svc in serviceNames)
					{
						try
						{
							var psi = new ProcessStartInfo
							{
								FileName = "sc",
								Arguments = $"stop \"{svc}\"",
								UseShellExecute = false,
								CreateNoWindow = true
							};
							using (var p = Process.Start(psi))
							{
								try { if (p != null) await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(1500)); } catch { }
							}
						}
						catch { }
					}
				}
				catch { }

				// بستن هر پروسه‌ای که نام، عنوان یا مسیرش شامل wiresock باشد
				try
				{
					try
					{
						// Scans every process on the machine for the text in its name, window
						// title or module path. Reading MainModule throws for processes this one
						// may not inspect; modulePath then stays empty, so only the name and title
						// are matched.
						var processes = Process.GetProcesses();
						foreach (var p in processes)
						{
							bool match = false;
							try
							{
								string name = p.ProcessName ?? string.Empty;
								string title = p.MainWindowTitle ?? string.Empty;
								string modulePath = string.Empty;
								try { modulePath = p.MainModule?.FileName ?? string.Empty; } catch { }
								if (name.IndexOf("wiresock", StringComparison.OrdinalIgnoreCase) >= 0 ||
									title.IndexOf("wiresock", StringComparison.OrdinalIgnoreCase) >= 0 ||
									modulePath.IndexOf("wiresock", StringComparison.OrdinalIgnoreCase) >= 0)
								{
									match = true;
								}
							}
							catch { }
							if (match)
							{
								try
								{
									if (!p.HasExited)
									{
										// A graceful CloseMainWindow comes first with 700 ms to
										// exit, and only processes still alive after that are
										// killed.
										try { p.CloseMainWindow(); } catch { }
										try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(700)); } catch { }
										if (!p.HasExited)
										{
											p.Kill();
											try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(800)); } catch { }
										}
									}
								}
								catch { }
								finally
								{
									try { p.Dispose(); } catch { }
								}
							}
							else
							{
								try { p.Dispose(); } catch { }
							}
						}
					}
					catch { }
				}
				catch { }

				await Task.Delay(700); // کمی صبر تا پورت‌ها آزاد شوند
				// عدم نمایش پیام به کاربر
			}
			catch (Exception)
			{
				// عدم نمایش خطا به کاربر
			}
		}

		/// <summary>
		/// Picks the first existing client executable and builds the config text, adding either the
		/// free-mode restriction or the Game/App AllowedApps and DisallowedIPs lines. It writes the
		/// text to a temp file set for deletion one second later, then starts the client on that
		/// file with its output piped and discarded. True means the process started; a later exit
		/// shows up only through the Exited handler.
		/// </summary>
		private bool ConnectToWireSock(string configContent)
		{
			try
			{
				// آدرس‌های پیشنهادی WireSock (بر اساس مستندات)
				string[] possibleWiresockPaths = {
					exactWiresockPath,
					@"C:\\Program Files\\WireSock Secure Connect\\bin\\wiresock-client.exe",
					@"C:\\Program Files (x86)\\WireSock Secure Connect\\bin\\wiresock-client.exe",
					@"C:\Program Files\WireSock\bin\wiresock-client.exe",
					@"C:\Program Files (x86)\WireSock\bin\wiresock-client.exe",
					@"C:\Program Files\WireSock VPN\bin\wiresock-client.exe",
					@"C:\Program Files (x86)\WireSock VPN\bin\wiresock-client.exe",
					@"C:\Program Files\WireSock VPN Client\bin\wiresock-client.exe",
					@"C:\Program Files (x86)\WireSock VPN Client\bin\wiresock-client.exe"
				};
				
				string wiresockPath = "";

				
				// Order decides which install is used; the loop stops at the first file that
				// exists.
				foreach (string path in possibleWiresockPaths)
				{
					if (File.Exists(path))
					{
						wiresockPath = path;
						break;
					}
				}

				// بررسی وجود WireSock
				if (string.IsNullOrEmpty(wiresockPath))
				{
					MessageBox.Show("WireSock VPN Client یافت نشد! لطفاً WireSock VPN Client را نصب کنید.", 
						"خطا - WireSock یافت نشد", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}

				// ایجاد فایل کانفیگ موقت
				string tempDir = Path.GetTempPath();
				// The name carries a timestamp with one-second resolution, so two connects within
				// the same second reuse one file name.
				tempConfigPath = Path.Combine(tempDir, $"draviraConfig_{DateTime.Now:yyyyMMdd_HHmmss}.conf");
				
				// مدیریت هوشمند تنظیمات بر اساس حالت
				string modifiedConfig = configContent;

				// در حالت Free + اشتراک منقضی: هر کاربری بتونه وصل بشه، VPN فقط برای Discord و Update فعال بشه
				if (isInFreeMode && isSubscriptionExpired)
				{
					try
					{
						// Extension keys are appended after the existing text as '#@ws:' lines, so
						// they fall under whichever section the config ends with. With an expired
						// subscription, free mode limits the tunnel to the two listed processes.
						modifiedConfig += "\n# [Peer] WireSock extensions (Free mode limited)\n";
						modifiedConfig += "#@ws:AllowedApps = Discord.exe,Update.exe\n";
					}
					catch { }
				}
				// در حالت عادی (Game/App) تنظیمات را اعمال کن
				else if (!isInFreeMode && (selectedApps.Count > 0 || selectedGames.Count > 0))
				{
					modifiedConfig += "\n# [Peer] WireSock extensions\n";
					
					// تنظیم AllowedApps بر اساس حالت انتخاب شده
					List<string> allowed = selectedApps.Concat(selectedGames).Distinct().ToList();
					// نگاشت‌های بازی ↔ پروسس‌ها
					var gameToProcesses = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
					{
						// Delta Force variants normalized to DeltaForce
						{ "DeltaForce", new List<string>{ 
							// Core DF runtime
							"DeltaForceClient-Win64-Shipping.exe", "df_launcher.exe", "service.exe"
						} },
						// Naming نمونه (ممکن است بسته به نسخه تغییر کند)
						{ "TslGame.exe", new List<string>{
							"UnrealCEFSubProcess_3071.exe",
							"ExecPubg.exe",
							"TslGame.exe",
							"WinMTR.exe",
							"iigw_server.exe",
							"TslGame_ZK.exe",
							"BEService_x64.exe",
							"BroCrashReporter.exe",
							"TslGame_BE.exe"
						} },
                                                { "r5apex.exe", new List<string>{
                                                        "r5apex_dx12.exe", // DX12 client
                                                        "r5apex.exe",      // main client
                                                        "EasyAntiCheat.exe"
                                                } },
                                                { "FortniteClient.exe", new List<string>{
                                                        "FortniteClient-Win64-Shipping.exe",
                                                        "EasyAntiCheat.exe",
                                                        "FortniteLauncher.exe"
                                                } },
						// GTA V / RDR2
						{ "GTA5.exe", new List<string>{
							"GTA5_BE.exe",
							"PlayGTAV.exe",
							"GTAVLauncher.exe",
							"BEService_x64.exe",
							"GTA5.exe",
							// Enhanced-specific
							"GTA5_Enhanced.exe",
							"Social-Club-Setup.exe",
							"SocialClubHelper.exe",
							"GTA5_Enhanced_BE.exe"
						} },
						// حتی اگر کاربر PlayGTAV.exe را به عنوان بازی وارد کند همان ست را اضافه کن
						{ "PlayGTAV.exe", new List<string>{
							"GTA5_BE.exe",
							"PlayGTAV.exe",
							"GTAVLauncher.exe",
							"BEService_x64.exe",
							"GTA5.exe",
							// Enhanced-specific
							"GTA5_Enhanced.exe",
							"Social-Club-Setup.exe",
							"SocialClubHelper.exe",
							"GTA5_Enhanced_BE.exe"
						} },
						// and if user enters GTAVLauncher.exe directly
						{ "GTAVLauncher.exe", new List<string>{
							"GTA5_BE.exe",
							"PlayGTAV.exe",
							"GTAVLauncher.exe",
							"BEService_x64.exe",
							"GTA5.exe",
							// Enhanced-specific
							"GTA5_Enhanced.exe",
							"Social-Club-Setup.exe",
							"SocialClubHelper.exe",
							"GTA5_Enhanced_BE.exe"
						} },
						// Warzone
						{ "Warzone", new List<string>{
							"cod22-cod.exe",
							"bootstrapperCrashHandler.exe",
							"codCrashHandler.exe",
							"cod.exe",
							"cod23-cod.exe"
						} },
						// EA SPORTS FC
						{ "FC25", new List<string>{
							// Launcher and services
							"EAAntiCheat.GameServiceLauncher.exe",   // launches the game via Service
							"EAAntiCheat.Installer.exe",             // EAAC install/update bits
							// Game process variants
							"FC25.exe",                               // main
							"FC25_Trial.exe",                         // Trial variant
							// Cleanup
							"Cleanup.exe",                            // logs & cleanup
							"Touchup.exe"                             // utility/touch-up
						} },
						// EA SPORTS FC 24
						{ "FC24", new List<string>{
							"Touchup.exe",
							"FC24_Trial.exe", // Trial variant
							"FC24.exe"      // main
						} },
						// BattleField 6 (BF6)
						{ "BF6", new List<string>{
							"bf6event.exe",
							"EAAntiCheat.GameServiceLauncher.exe" // launcher/service
						} },
						// Ubisoft launcher titles
						{ "R6", new List<string>{
							"upc.exe",                                 // Ubisoft Connect launcher
							"UbisoftGameLauncher.exe",
							"TheDivision2.exe"
						} },
					};
					// اضافه کردن پروسس‌های بازی بر اساس نگاشت (نرمال‌سازی شده)
					foreach (var g in selectedGames)
					{
						// Each selected game is looked up by its file name and then by the raw
						// text, so a full path and a bare executable name reach the same entry.
						// Every mapped process not yet in allowed is appended once.
						string raw = (g ?? string.Empty).Trim();
						string fileOnly = Path.GetFileName(raw);
						string key = string.IsNullOrEmpty(fileOnly) ? raw : fileOnly;
						if (gameToProcesses.TryGetValue(key, out var procs) || gameToProcesses.TryGetValue(raw, out procs))
						{
							foreach (var p in procs) { if (!allowed.Contains(p)) allowed.Add(p); }
						}
					}

					// Remove friendly names that are not real process executables so they don't break routing
					// Note: these are harmless if they don't exist
					allowed.Remove("DeltaForce");
					// List.Remove matches exactly and case-sensitively and drops one occurrence;
					// the preceding Distinct leaves at most one of each exact-case key.
					// FortniteClient.exe is removed as well, so only that entry's mapped
					// executables remain.
					allowed.Remove("Warzone");
					allowed.Remove("FortniteClient.exe");
					allowed.Remove("FC25");
					allowed.Remove("FC24");
					allowed.Remove("BF6");
					allowed.Remove("R6");

					// All names go on one comma-separated line. One app plus a game key that
					// expands to three processes gives four names, or five if the key itself is
					// not one of the removed ones.
					string allowedAppsString = string.Join(",", allowed);
					modifiedConfig += $"#@ws:AllowedApps = {allowedAppsString}\n";

								// Specific overrides for games with strict IP checks
					bool includesWarzone = selectedGames.Any(g => {
						// Each flag tests the file-name form and the raw text against one key,
						// case-insensitively, using the same normalisation as the mapping loop
						// above.
						var raw = (g ?? string.Empty).Trim();
						var fileOnly = Path.GetFileName(raw);
						return string.Equals(string.IsNullOrEmpty(fileOnly) ? raw : fileOnly, "Warzone", StringComparison.OrdinalIgnoreCase)
							|| string.Equals(raw, "Warzone", StringComparison.OrdinalIgnoreCase);
					});
					bool includesFC25 = selectedGames.Any(g => {
						var raw = (g ?? string.Empty).Trim();
						var fileOnly = Path.GetFileName(raw);
						return string.Equals(string.IsNullOrEmpty(fileOnly) ? raw : fileOnly, "FC25", StringComparison.OrdinalIgnoreCase)
							|| string.Equals(raw, "FC25", StringComparison.OrdinalIgnoreCase);
					});
					// FC26 specific executables: FC26.exe, Touchup.exe, Discord.exe, Cleanup.exe, FC26_showcase
					bool includesFC26 = selectedGames.Any(g => {
						var raw = (g ?? string.Empty).Trim();
						var fileOnly = Path.GetFileName(raw);
						// This flag is set by any one of several names, so selecting Discord.exe,
						// Touchup.exe or Cleanup.exe as a game is enough to add its ranges below.
						var key = string.IsNullOrEmpty(fileOnly) ? raw : fileOnly;
						return string.Equals(key, "FC26.exe", StringComparison.OrdinalIgnoreCase)
							   || string.Equals(key, "Touchup.exe", StringComparison.OrdinalIgnoreCase)
							   || string.Equals(key, "Discord.exe", StringComparison.OrdinalIgnoreCase)
							   || string.Equals(key, "Cleanup.exe", StringComparison.OrdinalIgnoreCase)
							   || string.Equals(key, "FC26_showcase", StringComparison.OrdinalIgnoreCase);
					});
                                       bool includesFortnite = selectedGames.Any(g => {
                                               var raw = (g ?? string.Empty).Trim();
                                               var fileOnly = Path.GetFileName(raw);
                                               return string.Equals(string.IsNullOrEmpty(fileOnly) ? raw : fileOnly, "FortniteClient.exe", StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(raw, "FortniteClient.exe", StringComparison.OrdinalIgnoreCase);
                                       });
                                      
					// R6: no special override currently (no IP-specific disallows known)

						var disallowedIPs = new List<string>();
						if (includesWarzone) disallowedIPs.AddRange(new[]
						{
							"18.197.179.89",
							"185.34.106.26",
							"18.158.81.13",
							"18.195.86.231"
						});
						if (includesFC25) disallowedIPs.AddRange(new[]
						{
							"16.24.0.0/16","15.185.0.0/16","15.184.0.0/16","157.241.0.0/16"
						});
						if (includesFC26) disallowedIPs.AddRange(new[]
						{
							"15.185.0.0/16","16.24.0.0/16","15.184.0.0/16"
						});
                                               if (includesFortnite) disallowedIPs.AddRange(new[]
                                               {
                                                       "15.184.0.0/16","35.71.0.0/16","75.2.0.0/16","16.24.0.0/16","15.185.0.0/16","157.241.0.0/16"
                                               });
						// Lists from several games are merged and de-duplicated. A selection that
						// matches both the FC25 and FC26 checks gives seven entries, three of them
						// repeated, so four are written; with no match the line is left out.
						if (disallowedIPs.Count > 0)
						{
							var unique = disallowedIPs.Distinct().ToArray();
							modifiedConfig += $"#@ws:DisallowedIPs = {string.Join(",", unique)}\n";
						}
				}

				// The file must exist before the client starts. The deletion scheduled next gives
				// the client about one second from here to read it.
				File.WriteAllText(tempConfigPath, modifiedConfig);

				// زمان‌بندی پاک‌سازی فایل موقت
				configCleanupToken?.Cancel();
				configCleanupToken = new System.Threading.CancellationTokenSource();
				// The continuation runs on a pool thread and deletes the file only if its token
				// was not cancelled. A later connect, a disconnect or window close cancels it
				// first.
				Task.Delay(1000, configCleanupToken.Token).ContinueWith(task =>
				{
					if (!task.IsCanceled)
					{
						try
						{
							if (!string.IsNullOrEmpty(tempConfigPath) && File.Exists(tempConfigPath))
							{
								File.Delete(tempConfigPath);
							}
						}
						catch (Exception)
						{
							// خطا در حذف فایل را نادیده بگیر
						}
					}
				});

				// تنظیمات پروسه WireSock
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = wiresockPath,
					Arguments = $"run -config \"{tempConfigPath}\" -log-level error -log-file \"{Path.Combine(tempDir, "wiresock.log")}\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WorkingDirectory = Path.GetDirectoryName(wiresockPath)
				};

				// پاک‌سازی هندلرهای قبلی
				CleanupEventHandlers();

				// ایجاد پروسه جدید
				try { vpnProcess?.Dispose(); } catch { }
				vpnProcess = new Process();
				vpnProcess.StartInfo = psi;
				// Exited is raised only when EnableRaisingEvents is set.
				vpnProcess.EnableRaisingEvents = true;

				// تعریف هندلرهای جدید
				// Output and error lines are dropped. The asynchronous reads keep the redirected
				// pipes drained, so the client never blocks on a full buffer.
				currentOutputHandler = (s, e) => { };

				currentErrorHandler = (s, e) => { };

				currentExitedHandler = (s, e) =>
				{
					// Exited fires off the UI thread, so UI and Discord state are reset through
					// BeginInvoke. The handlers are detached right away, without waiting for that
					// update.
					Dispatcher.BeginInvoke(new Action(() =>
					{
						try
						{
							isConnected = false;
							
							// به‌روزرسانی دکمه
							if (currentToggleButton != null)
							{
								currentToggleButton.Content = "Connect";
								// FindResource throws when the style is missing; the surrounding
								// catch swallows that after isConnected has already been cleared.
								currentToggleButton.Style = (Style)FindResource("ConnectButtonStyle");
							}
							// Set Discord presence to disconnected on unexpected exit
							try { OnVpnDisconnected(); } catch { }
						}
						catch (Exception)
						{
							// خطا در پردازش Exit را نادیده بگیر
						}
					}));

					CleanupEventHandlers();
				};

				// اختصاص هندلرها
				vpnProcess.OutputDataReceived += currentOutputHandler;
				vpnProcess.ErrorDataReceived += currentErrorHandler;
				vpnProcess.Exited += currentExitedHandler;

				// شروع اجرا
				vpnProcess.Start();
				// Asynchronous reads can only begin after Start; the handlers attached above
				// receive the lines.
				vpnProcess.BeginOutputReadLine();
				vpnProcess.BeginErrorReadLine();

				// ثبت اتصال در لاگ
				Logger.Log("WireSock Connected");

				return true;
			}
			catch (Exception ex)
			{
				CleanupEventHandlers();
				try { MessageBox.Show($"خطا در اتصال به سرور: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
				return false;
			}
		}

		/// <summary>
		/// Detaches the stored delegates from the process currently held in vpnProcess and nulls
		/// them. ConnectToWireSock calls it before replacing vpnProcess, so the previous process
		/// loses its handlers. A second call finds nothing left to do.
		/// </summary>
		private void CleanupEventHandlers()
		{
			try
			{
				if (vpnProcess != null)
				{
					if (currentOutputHandler != null)
					{
						vpnProcess.OutputDataReceived -= currentOutputHandler;
						currentOutputHandler = null;
					}

					if (currentErrorHandler != null)
					{
						vpnProcess.ErrorDataReceived -= currentErrorHandler;
						currentErrorHandler = null;
					}

					if (currentExitedHandler != null)
					{
						vpnProcess.Exited -= currentExitedHandler;
						currentExitedHandler = null;
					}
				}
			}
			catch (Exception)
			{
				// خطا در پاک‌سازی handlers را نادیده بگیر
			}
		}

		/// <summary>
		/// Returns without doing anything while a connect or another disconnect is running.
		/// Otherwise it cancels the pending temp-file deletion and releases the process and files
		/// through CleanupVPNResources.
		/// </summary>
		private void DisconnectFromServer()
		{
			lock (processLock)
			{
				if (isDisconnecting || isConnecting)
				{
					return;
				}
				isDisconnecting = true;
			}

			try
			{
				// لغو زمان‌بندی پاک‌سازی فایل
				configCleanupToken?.Cancel();
				// Disposed and nulled here, so the next ConnectToWireSock finds no source to
				// cancel and creates a new one.
				configCleanupToken?.Dispose();
				configCleanupToken = null;

				// پاک‌سازی منابع VPN
				CleanupVPNResources();
			}
			finally
			{
				lock (processLock)
				{
					isDisconnecting = false;
				}
			}
		}

		/// <summary>
		/// Handlers are removed before the kill, so a deliberate stop never runs the Exited
		/// handler; the callers reset the button and Discord state themselves. The process is then
		/// killed, the temp config removed, and old client logs cleaned up in the background.
		/// </summary>
		private void CleanupVPNResources()
		{
			try
			{
				// پاک‌سازی handlers
				CleanupEventHandlers();

				// پاک‌سازی process
				if (vpnProcess != null && !vpnProcess.HasExited)
				{
					try
					{
						// Kill, then wait up to one second for the exit. If anything here throws,
						// taskkill by image name is the fallback, and vpnProcess keeps its value.
						vpnProcess.Kill();
						vpnProcess.WaitForExit(1000); // انتظار کوتاه
						vpnProcess.Dispose();
						vpnProcess = null;
					}
					catch (Exception)
					{
						// اگر Kill نشد، taskkill استفاده کن
						try
						{
							var psi = new ProcessStartInfo
							{
								FileName = "taskkill",
								Arguments = "/f /im wiresock-client.exe",
								UseShellExecute = false,
								CreateNoWindow = true
							};
							Process.Start(psi)?.WaitForExit(1000);
						}
						catch (Exception)
						{
							// خطا در taskkill را نادیده بگیر
						}
					}
				}

				// حذف فایل کانفیگ موقت
				if (!string.IsNullOrEmpty(tempConfigPath) && File.Exists(tempConfigPath))
				{
					try
					{
						File.Delete(tempConfigPath);
					}
					catch (Exception)
					{
						// خطا در حذف فایل را نادیده بگیر
					}
				}
				// Cleared even when deletion failed, so later cleanups do not retry the same path.
				tempConfigPath = null;

				

				// پاک‌سازی فایل‌های قدیمی
				Task.Run(() =>
				{
					// Deletes any wiresock*.log in the temp folder created more than one day ago.
					// The log the client writes keeps the fixed name wiresock.log, so it is only
					// removed once its creation time is that old.
					try
					{
						var tempFiles = Directory.GetFiles(Path.GetTempPath(), "wiresock*.log");
						foreach (var file in tempFiles)
						{
							try
							{
								var fileInfo = new FileInfo(file);
								if (fileInfo.CreationTime < DateTime.Now.AddDays(-1))
								{
									File.Delete(file);
								}
							}
							catch (Exception)
							{
								// خطا در حذف فایل را نادیده بگیر
							}
						}
					}
					catch (Exception)
					{
						// خطا در پاک‌سازی را نادیده بگیر
					}
				});
			}
			catch (Exception ex)
			{
				ShowError("خطا در قطع اتصال: " + ex.Message);
			}
		}

		/// <summary>
		/// Writes into the error block of the latest home page build. Before the first build it
		/// does nothing, and while another page is shown the message lands in a block that is not
		/// on screen.
		/// </summary>
		private void ShowError(string message)
		{
			if (errorMessageTextBlock != null)
			{
				errorMessageTextBlock.Text = message;
				errorMessageTextBlock.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Returns at most the last 20 lines of the client log in the temp folder; a 35-line file
		/// skips 15. A missing file or a read error returns a short message instead, so the caller
		/// always gets displayable text.
		/// </summary>
		private string GetWireSockLogContent()
		{
			try
			{
				string logPath = Path.Combine(Path.GetTempPath(), "wiresock.log");
				if (File.Exists(logPath))
				{
					var lines = File.ReadAllLines(logPath);
					if (lines.Length > 20)
						return string.Join("\n", lines.Skip(lines.Length - 20)); // last 20 lines
					else
						return string.Join("\n", lines);
				}
			}
			catch (Exception ex)
			{
				return "خطا در خواندن لاگ: " + ex.Message;
			}
			return "فایل لاگ یافت نشد";
		}

		// بارگذاری کانفیگ‌ها از سرور
		private async Task LoadUserConfigsFromServer()
		{
			// Uses the shared login client, so the session cookies set at login go with the
			// request. The body must be a JSON array of UserConfig objects, and a JSON null
			// becomes an empty list.
			try
			{
				var response = await LoginControl.SharedClient.GetAsync("https://dravira.example/get_user_configs.php");
				response.EnsureSuccessStatusCode();

				var jsonString = await response.Content.ReadAsStringAsync();
				var loaded = JsonSerializer.Deserialize<List<UserConfig>>(jsonString);
				userConfigs = loaded ?? new List<UserConfig>();

				// An empty list shows the no-configs page and skips pinging.
				if (userConfigs.Count == 0)
				{
					ShowNoConfigsMessage();
					return;
				}

				// Ping configs automatically
				await PingAllConfigs();
			}
			catch (Exception ex)
			{
				MessageBox.Show($"خطا در دریافت کانفیگ‌های کاربر: {ex.Message}", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		// پینگ همه کانفیگ‌ها
		private async Task PingAllConfigs()
		{
			// Pings every config at once on the thread pool and writes each result back into its
			// config's ping. Results are matched back by server_name, so when two configs share a
			// name the first one found receives every result for that name.
			await Task.Run(async () =>
			{
				var pingTasks = new List<Task<PingResult>>();
				
				foreach (var config in userConfigs!)
				{
					pingTasks.Add(PingConfigAsync(config));
				}

				var results = await Task.WhenAll(pingTasks);
				
				// به‌روزرسانی پینگ هر کانفیگ
				for (int i = 0; i < results.Length; i++)
				{
					var result = results[i];
					var config = userConfigs!.FirstOrDefault(c => c.server_name == result.ServerName);
					if (config != null)
					{
						// A failed ping clears any earlier value to null rather than keeping the
						// last good one. For the connected server, a good result only updates the
						// cached ping; no presence is sent from here.
						config.ping = result.IsSuccessful ? result.Ping : null;
						
						// Update Discord ping when connected to this specific server
						if (_vpnIsConnected && 
						    !string.IsNullOrWhiteSpace(_vpnServerName) && 
						    string.Equals(_vpnServerName, result.ServerName, StringComparison.OrdinalIgnoreCase) && 
						    result.IsSuccessful && 
						    result.Ping >= 0)
						{
							// Update global Discord cache
							OnVpnPingUpdated(result.Ping);
						}
					}
				}
			});
		}

		// پینگ یک کانفیگ
		private async Task<PingResult> PingConfigAsync(UserConfig config)
		{
			// Pings the Endpoint host with one ICMP echo and a 3 second timeout. No readable
			// endpoint, a non-success status or an exception all return IsSuccessful false with
			// Ping left at −1.
			var result = new PingResult { ServerName = config.server_name };

			try
			{
				// استخراج IP از کانفیگ
				string ipAddress = ExtractIPFromConfig(config.config_text);
				if (string.IsNullOrEmpty(ipAddress))
				{
					result.IsSuccessful = false;
					return result;
				}

				// ارسال پینگ
				using (var ping = new Ping())
				{
					var reply = await ping.SendPingAsync(ipAddress, 3000);
					if (reply.Status == IPStatus.Success)
					{
						result.Ping = (int)reply.RoundtripTime;
						result.IsSuccessful = true;
					}
					else
					{
						result.IsSuccessful = false;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"خطا در پینگ کانفیگ {config.server_name}");
				result.IsSuccessful = false;
			}

			return result;
		}

		// استخراج IP از کانفیگ WireGuard
		private string? ExtractIPFromConfig(string configText)
		{
			// Returns the host of the first line that, once trimmed, starts exactly with 'Endpoint
			// = ', cut before the last colon: 'Endpoint = vpn.host.example:51820' gives
			// 'vpn.host.example'. Trimming also removes the '\r' of CRLF text. 'Endpoint=' without
			// the spaces, or no Endpoint line at all, gives null.
			try
			{
				// جستجو برای Endpoint در کانفیگ
				var lines = configText.Split('\n');
				foreach (var line in lines)
				{
					var trimmedLine = line.Trim();
					if (trimmedLine.StartsWith("Endpoint = "))
					{
						var endpoint = trimmedLine.Substring("Endpoint = ".Length).Trim();
						// حذف port از IP
						int portSeparator = endpoint.LastIndexOf(':');
						if (portSeparator > 0)
						{
							return endpoint.Substring(0, portSeparator);
						}
						return endpoint;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "خطا در استخراج IP از کانفیگ");
			}
			return null;
		}

		// نمایش پیام عدم وجود کانفیگ
		private void ShowNoConfigsMessage()
		{
			// Replaces the main area with a bold red message saying the subscription has expired
			// and a purchase button below it.
			var messageBlock = new TextBlock
			{
				Text = "اشتراک شما منقضی شده است",
				FontSize = 16,
				Foreground = System.Windows.Media.Brushes.Red,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(20),
				FontWeight = FontWeights.Bold
			};

			var purchaseButton = new Button
			{
				Content = "خرید اشتراک",
				Width = 150,
				Height = 40,
				Margin = new Thickness(0, 20, 0, 0),
				Background = new SolidColorBrush(Color.FromRgb(0, 212, 255)),
				Foreground = System.Windows.Media.Brushes.White,
				FontWeight = FontWeights.Bold,
				BorderThickness = new Thickness(0),
				Cursor = System.Windows.Input.Cursors.Hand
			};

			purchaseButton.Click += (s, e) =>
			{
				try
				{
					// The address is opened through the shell, which passes it to the default
					// handler. If that throws, the address is shown in a message box instead.
					Process.Start(new ProcessStartInfo
					{
						FileName = "https://dravira.example/users/panel",
						UseShellExecute = true
					});
				}
				catch
				{
					MessageBox.Show("لطفاً به سایت مراجعه کنید: https://dravira.example", "خرید اشتراک", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			};

			var messageStackPanel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			messageStackPanel.Children.Add(messageBlock);
			messageStackPanel.Children.Add(purchaseButton);

			MainContentControl!.Content = messageStackPanel;
		}

		// نمایش صفحه اصلی
		private void ShowHomePage()
		{
			// Builds the whole home page anew on every call, replacing the combo box, error block
			// and toggle button fields. Handlers on earlier instances stay on controls no longer
			// shown, so state that must survive a rebuild lives in fields such as
			// lastSelectedCountry and lastSelectedServer.
			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Margin = new Thickness(20, 20, 20, 20),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Center
			};

			// نمایش پیام اشتراک منقضی در صورت نیاز
			if (isSubscriptionExpired)
			{
				var expiredBanner = new Border
				{
					Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 44, 62, 80)),
					BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 57, 43)),
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(6),
					Padding = new Thickness(10),
					Margin = new Thickness(0, 0, 0, 12)
				};

				var expiredText = new TextBlock
				{
					Text = "اشتراک منقضی شده",
					Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 57, 43)),
					FontWeight = FontWeights.Bold,
					TextWrapping = TextWrapping.Wrap
				};
				expiredBanner.Child = expiredText;
				panel.Children.Add(expiredBanner);
			}

			// نمایش لیست‌های انتخاب شده به صورت فشرده و مرتب
			var mergedSelection = selectedApps.Concat(selectedGames).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			// Apps and games are merged case-insensitively only to decide whether the summary line
			// appears at all; the labels themselves are built below.
			if (mergedSelection.Count > 0)
			{
				// نگاشت سادهٔ ایمن برای نمایش نام دوستانه
				var displayMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					{ "DeltaForce", "DeltaForce" },
					{ "cs2.exe", "CSGO" },
					{ "VALORANT-Win64-Shipping.exe", "Valorant" },
					{ "League of Legends.exe", "League of Legends" },
					{ "FortniteClient.exe", "Fortnite" },
					{ "TslGame.exe", "PUBG" },
					{ "r5apex.exe", "Apex Legends" },
					{ "Overwatch.exe", "Overwatch" },
					{ "javaw.exe", "Minecraft" },
					{ "dota2.exe", "Dota 2" },
					{ "GTA5.exe", "GTA V" },
					{ "Warzone", "Warzone" },
					{ "hunt.exe", "Hunt: Showdown" },
					{ "HuntGame.exe", "Hunt: Showdown" },
					{ "SoTGame.exe", "Sea of Thieves" },
					{ "SeaOfThieves.exe", "Sea of Thieves" },
					{ "rust.exe", "Rust" },
					{ "RustClient.exe", "Rust" },
					{ "FC25", "EA SPORTS FC 25" },
					{ "FC24", "EA SPORTS FC 24" },
					{ "BF6", "BattleField 6 (RedSec)" },
					{ "R6", "Rainbow Six Siege" },
					{ "NewWorld.exe", "New World" },
					{ "FSD.exe", "Deep Rock Galactic" },
					{ "FSD-Win64-Shipping.exe", "Deep Rock Galactic" },
					{ "WowClassicT.exe", "World of Warcraft" },
					{ "WowT.exe", "World of Warcraft" },
					{ "Wow-64.exe", "World of Warcraft" },
					{ "WowClassic.exe", "World of Warcraft" },
					{ "WoW 11.1.5 - Firestorm.exe", "World of Warcraft" },
					{ "Wow.exe", "World of Warcraft" },
					{ "FC26.exe", "EA SPORTS FC 26" },
					{ "Touchup.exe", "EA SPORTS FC 26" },
					{ "Discord.exe", "EA SPORTS FC 26" },
					{ "Cleanup.exe", "EA SPORTS FC 26" },
					{ "FC26_showcase", "EA SPORTS FC 26" }
					,{ "PioneerGame.exe", "ARC Raiders" }
					,{ "Raft.exe", "Raft" }
					,{ "eFootball.exe", "eFootball" }
					,{ "EAAntiCheat.GameServiceLauncher.exe", "BattleField 6 (RedSec)" }
					,{ "EAAntiCheat.GameService.exe", "BattleField 6 (RedSec)" }
					,{ "bf6event.exe", "BattleField 6 (RedSec)" }
					,{ "bf6.exe", "BattleField 6 (RedSec)" }
					,{ "TheFinalsLauncher.exe", "The Finals" }
					,{ "Discovery-e.exe", "The Finals" }
					,{ "Discovery-d.exe", "The Finals" }
					,{ "Discovery.exe", "The Finals" }
					,{ "start_protected_game.exe", "The Finals" }
					,{ "TheFinals.exe", "The Finals" }
				};

				// برنامه‌ها با همان نام خودشان نمایش داده می‌شوند
				var friendlyNames = new List<string>();
				// Apps are listed exactly as stored, without mapping and without de-duplication
				// against the game labels.
				friendlyNames.AddRange(selectedApps);
				// آیا ARC Raiders در انتخاب‌های بازی وجود دارد؟
				bool selectionIncludesArcRaiders = selectedGames.Any(g =>
                        string.Equals(Path.GetFileName((g ?? string.Empty).Trim()), "PioneerGame.exe", StringComparison.OrdinalIgnoreCase));
				foreach (var item in selectedGames)
				{
					string raw = (item ?? string.Empty).Trim();
					string fileOnly = Path.GetFileName(raw);
					string key = string.IsNullOrEmpty(fileOnly) ? raw : fileOnly;
					// When PioneerGame.exe is also selected, start_protected_game.exe is shown
					// under the same label as PioneerGame.exe instead of its own displayMap entry.
					if (selectionIncludesArcRaiders && key.Equals("start_protected_game.exe", StringComparison.OrdinalIgnoreCase))
					{
						// همراه با ARC Raiders، start_protected_game.exe متعلق به همان بازی است
						string arcDisplay = "ARC Raiders";
						if (!friendlyNames.Contains(arcDisplay, StringComparer.OrdinalIgnoreCase)) friendlyNames.Add(arcDisplay);
						continue;
					}
					// Several executables can map to one label, and the case-insensitive Contains
					// keeps one label per title: FC26.exe and Touchup.exe together add a single
					// label. Unmapped games show their bare file name.
					if (displayMap.TryGetValue(key, out var mapped))
					{
						if (!friendlyNames.Contains(mapped, StringComparer.OrdinalIgnoreCase)) friendlyNames.Add(mapped);
					}
					else
					{
						if (!friendlyNames.Contains(key, StringComparer.OrdinalIgnoreCase)) friendlyNames.Add(key);
					}
				}
				if (friendlyNames.Count > 0)
				{
					string joined = string.Join(", ", friendlyNames);
					var infoText = new TextBlock
					{
						Text = $"Split Tunnel Files: {joined}",
						FontSize = 12,
						Foreground = System.Windows.Media.Brushes.Orange,
						Margin = new Thickness(0, 0, 0, 10),
						HorizontalAlignment = HorizontalAlignment.Center,
						TextWrapping = TextWrapping.Wrap
					};
					panel.Children.Add(infoText);
				}
			}

			// انتخاب کشور
			var countries = userConfigs!.Select(c => c.country).Distinct().ToList()!;
			// Countries appear in the order they are first seen in userConfigs, compared exactly.
			// The combo holds plain strings, which the handlers cast back with 'as string'.
			countryComboBox = new ComboBox
			{
				Width = 200,
				Height = 35,
				Margin = new Thickness(0, 0, 0, 10),
				Style = (Style)FindResource("ModernServerComboBoxStyle"),
				ItemsSource = countries
			};
			panel.Children.Add(countryComboBox);

			// انتخاب سرور
			serverComboBox = new ComboBox
			{
				Width = 200,
				Height = 35,
				Margin = new Thickness(0, 0, 0, 10),
				Style = (Style)FindResource("ModernServerComboBoxStyle")
			};
			panel.Children.Add(serverComboBox);

			// انتخاب پیش‌فرض کشور/سرور قبلی
			if (countries.Count > 0)
			{
				// Restores the remembered country if it still exists, otherwise takes the first.
				// The server is then restored by case-insensitive name, or falls back to index 0,
				// or to −1 for an empty list.
				string selectedCountry = !string.IsNullOrWhiteSpace(lastSelectedCountry) && countries.Contains(lastSelectedCountry) ? lastSelectedCountry : countries[0];
				countryComboBox.SelectedItem = selectedCountry;
				var servers = userConfigs.Where(c => c.country == selectedCountry).Select(c => c.server_name).ToList();
				serverComboBox.ItemsSource = servers;
				int serverIdx = -1;
				if (!string.IsNullOrWhiteSpace(lastSelectedServer))
				{
					serverIdx = servers.FindIndex(s => string.Equals(s, lastSelectedServer, StringComparison.OrdinalIgnoreCase));
				}
				serverComboBox.SelectedIndex = serverIdx >= 0 ? serverIdx : (servers.Count > 0 ? 0 : -1);
			}

			countryComboBox.SelectionChanged += (s, e) =>
			{
				var selectedCountry = countryComboBox.SelectedItem as string;
				if (selectedCountry != null)
				{
					lastSelectedCountry = selectedCountry; // حافظه کشور
					var servers = userConfigs!.Where(c => c.country == selectedCountry).Select(c => c.server_name).ToList()!;
					serverComboBox.ItemsSource = servers;
					int serverIdx = -1;
					if (!string.IsNullOrWhiteSpace(lastSelectedServer))
					{
						serverIdx = servers.FindIndex(sv => string.Equals(sv, lastSelectedServer, StringComparison.OrdinalIgnoreCase));
					}
					serverComboBox.SelectedIndex = serverIdx >= 0 ? serverIdx : (servers.Count > 0 ? 0 : -1);
					// Queues a second ItemsSource reset on the dispatcher, which keeps the index
					// chosen just above.
					UpdatePingDisplay();
				}
			};

			// نمایش loading
			loadingTextBlock = new TextBlock
			{
				Text = "در حال دریافت اطلاعات...",
				FontSize = 12,
				Foreground = System.Windows.Media.Brushes.LightBlue,
				Margin = new Thickness(0, 0, 0, 10),
				HorizontalAlignment = HorizontalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				Visibility = Visibility.Collapsed
			};
			panel.Children.Add(loadingTextBlock);

			// ذخیره گزینهٔ انتخاب‌شده سرور
			serverComboBox.SelectionChanged += (s, e) =>
			{
				// Items here are plain server-name strings, so the fallback branch is the one
				// taken for them. The TextBlock branch handles items whose first Run reads 'name
				// (…)' and cuts at ' (' when that is not at the start.
				var selectedItem = serverComboBox?.SelectedItem;
				// اگر آیتم از نوع TextBlock و Inline شامل Run باشد، نام سرور را استخراج کن
				if (selectedItem is System.Windows.Controls.TextBlock tb && tb.Inlines.FirstOrDefault() is System.Windows.Documents.Run runItem)
				{
					string txt = runItem.Text; // مثال: "screen_test1 (record 138 - 138 ms)"
					int idx = txt.IndexOf(" (");
					lastSelectedServer = idx > 0 ? txt.Substring(0, idx) : txt;
				}
				else
				{
					// فال‌بک
					lastSelectedServer = selectedItem?.ToString();
				}
			};

			// نمایش خطا
			errorMessageTextBlock = new TextBlock
			{
				Text = "",
				FontSize = 12,
				Foreground = System.Windows.Media.Brushes.Red,
				Margin = new Thickness(0, 0, 0, 10),
				HorizontalAlignment = HorizontalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				Visibility = Visibility.Collapsed
			};
			panel.Children.Add(errorMessageTextBlock);

			// دکمه اتصال + مینی پینگ
			var toggleButton = new Button
			{
				Content = isConnected ? "Disconnect" : "Connect",
				Width = 120,
				Height = 30,
				Style = (Style)FindResource(isConnected ? "DisconnectButtonStyle" : "ConnectButtonStyle"),
				Margin = new Thickness(0, 0, 0, 10)
			};

			// Stored so the process Exited handler can reset this button later.
			currentToggleButton = toggleButton;

			toggleButton.Click += async (s, args) =>
			{
				// Clicks during the two-second cooldown only show a wait message.
				if (isInCooldown)
				{
					ShowError("لطفاً چند ثانیه صبر کنید...");
				}
				else
				{
					if (!isConnected)
					{
						var selectedCountry = countryComboBox?.SelectedItem as string;
						var selectedServer = serverComboBox?.SelectedItem?.ToString();
						if (selectedCountry == null)
						{
							ShowError("لطفاً کشور را انتخاب کنید.");
							return;
						}
						if (string.IsNullOrWhiteSpace(selectedServer))
						{
							ShowError("لطفاً سرور را انتخاب کنید.");
							return;
						}
						// The config is found by country and server name together; if the list
						// holds duplicates, the first match wins.
						var configItem = userConfigs!.FirstOrDefault(c => c.country == selectedCountry && c.server_name == selectedServer);
						if (configItem == null)
						{
							ShowError("کانفیگ اختصاصی برای این سرور یافت نشد.");
							return;
						}
						// Remembered before connecting, so a rebuild during the connect keeps the
						// choice. The country is stored before OnVpnConnecting, so every presence
						// built from here on carries it as the small image text.
						lastSelectedServer = selectedServer; // ذخیره انتخاب قبل از اتصال
						// نمایش اسم کشور در Discord
						_vpnCountryName = selectedCountry;
						// اعلام وضعیت در حال اتصال به Discord
						try { OnVpnConnecting(selectedServer); } catch { }

						// --- دکمه: حالت لودینگ ---
						try
						{
							// The button is disabled and shows a spinner while connecting.
							// Task.Yield lets the dispatcher draw it before the cleanup and start
							// work begins.
							toggleButton.IsEnabled = false;
							toggleButton.Content = CreateLoadingSpinner(18);
							await Task.Yield();
						}
						catch { }

						// Cooldown and auto-ping restart before the connect, so the two-second
						// window counts from the click, not from the end of the connect.
						StartConnectionCooldown();
						StartAutoPingTimer();
						// True here only means the client process started. Discord is told a ping
						// of 0, and later ping rounds update only the cached value.
						if (await ConnectToServer(configItem!.config_text))
						{
							toggleButton.Content = "Disconnect";
							toggleButton.Style = (Style)FindResource("DisconnectButtonStyle");
							isConnected = true;
							// موفقیت: اعلام وضعیت وصل به Discord
							try { OnVpnConnected(selectedServer, 0); } catch { }
						}
						else
						{
							toggleButton.Content = "Connect";
							toggleButton.Style = (Style)FindResource("ConnectButtonStyle");
							isConnected = false;
							try { OnVpnDisconnected(); } catch { }
						}
						try { toggleButton.IsEnabled = true; } catch { }
					}
					else
					{
						// در زمان قطع هم cooldown فعال می‌کنیم
						StartConnectionCooldown();
						// The stop, with its wait of up to one second, runs synchronously on the
						// UI thread before the button and Discord state are reset.
						DisconnectFromServer();
						toggleButton.Content = "Connect";
						toggleButton.Style = (Style)FindResource("ConnectButtonStyle");
						isConnected = false;
						// قطع: اعلام وضعیت در دیسکورد
						try { OnVpnDisconnected(); } catch { }
					}
				}
			};

			// Live Ping button (opens popup)
			// Ping button with icon + text
			var pingIconPath = new System.Windows.Shapes.Path
			{
				Data = System.Windows.Media.Geometry.Parse("M0,6 C6,0 10,12 16,6 22,0 26,12 32,6"),
				Stroke = System.Windows.Media.Brushes.White,
				StrokeThickness = 1.6,
				Stretch = System.Windows.Media.Stretch.Uniform,
				Width = 14,
				Height = 10,
				Margin = new Thickness(0,0,6,0),
				Opacity = 0.95
			};
			var pingText = new TextBlock
			{
				Text = "Ping",
				FontSize = 12,
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = System.Windows.Media.Brushes.White
			};
			var pingContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			pingContent.Children.Add(pingIconPath);
			pingContent.Children.Add(pingText);
			var pingButton = new Button
			{
				Content = pingContent,
				Width = 56,
				Height = 24,
				FontSize = 12,
				Style = (Style)this.FindResource("PingMiniButtonStyle"),
				Margin = new Thickness(6, 0, 0, 6),
				ToolTip = "Live Ping"
			};
			// The popup is anchored to this page's Ping button; a rebuilt page supplies its new
			// button on the next open.
			pingButton.Click += (s, e) => OpenLivePingPopup(pingButton);

			// کنار هم: کانکت + دکمه مینی پینگ
			var connectRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
			connectRow.Children.Add(toggleButton);
			connectRow.Children.Add(pingButton);
			panel.Children.Add(connectRow);

			MainContentControl!.Content = panel;

			// نمایش دکمه تنظیمات و ناوبری در حالت نرمال

			SidebarPanel!.Visibility = Visibility.Visible;
			BackButton!.Visibility = Visibility.Collapsed;

			// شروع تایمر پینگ خودکار
			UpdatePingDisplay();
			// Auto-ping restarts on every rebuild, which also resets its ten-second countdown.
			StartAutoPingTimer();
		}

		// Opens the live ping popup and starts measuring configured targets
		private void OpenLivePingPopup(UIElement placementTarget)
		{
			// The popup is built on first use and cached. Later calls only move it to the new
			// placement target, reopen it with a fade-in and start a fresh measuring run. Any
			// exception is swallowed, which can leave the popup closed or empty.
			try
			{
				if (livePingPopup == null)
				{
					// Build popup UI once
					var container = new Border
					{
						Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromRgb(31, 36, 40), 0), new GradientStop(Color.FromRgb(14, 17, 19), 1) }, new Point(0,0), new Point(1,1)),
						BorderBrush = new SolidColorBrush(Color.FromRgb(0, 212, 255)),
						BorderThickness = new Thickness(1.2),
						CornerRadius = new CornerRadius(16),
						Padding = new Thickness(12),
						Width = 340,
						Height = double.NaN,
						Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = Color.FromArgb(0x80, 0, 212, 255) }
					};
					// The clip is recalculated whenever the auto-height container changes size, so
					// rows added later stay inside the 16 px rounded corners.
					container.SizeChanged += (_, __) =>
					{
						try { container.Clip = new RectangleGeometry(new Rect(0, 0, container.ActualWidth, container.ActualHeight), 16, 16); } catch { }
					};
					var panel = new Grid();
					panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

					var header = new DockPanel { LastChildFill = false };
					// Header icon
					var headerIconPath = new System.Windows.Shapes.Path
					{
						Data = System.Windows.Media.Geometry.Parse("M0,6 C6,0 10,12 16,6 22,0 26,12 32,6"),
						Stroke = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
						StrokeThickness = 1.6,
						Width = 18,
						Height = 12,
						Margin = new Thickness(0,0,8,0),
						Opacity = 0.85
					};
					DockPanel.SetDock(headerIconPath, Dock.Left);
					header.Children.Add(headerIconPath);
					var headerTitle = new TextBlock { Text = "Live Ping", FontWeight = FontWeights.Bold, Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
					DockPanel.SetDock(headerTitle, Dock.Left);
					header.Children.Add(headerTitle);
					var closeBtn = new Button
					{
						Content = "✕",
						Width = 26,
						Height = 26,
						Margin = new Thickness(6,0,0,0),
						Style = null,
						Background = Brushes.Transparent,
						BorderBrush = Brushes.Transparent,
						BorderThickness = new Thickness(0),
						Foreground = Brushes.Red,
						Padding = new Thickness(0),
						FontWeight = FontWeights.Bold,
						Cursor = System.Windows.Input.Cursors.Hand
					};
					closeBtn.MouseEnter += (_, __) => { closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85)); };
					closeBtn.MouseLeave += (_, __) => { closeBtn.Foreground = Brushes.Red; };
					// Closing cancels the running measurement first; the Closed handler below then
					// cancels again and clears the rows.
					closeBtn.Click += (_, __) => { try { livePingCts?.Cancel(); } catch { } if (livePingPopup != null) livePingPopup.IsOpen = false; };
					DockPanel.SetDock(closeBtn, Dock.Right);
					header.Children.Add(closeBtn);
					Grid.SetRow(header, 0);
					panel.Children.Add(header);

					var resultsList = new ListView
					{
						Background = Brushes.Transparent,
						Foreground = Brushes.White,
						BorderThickness = new Thickness(0),
						Margin = new Thickness(0,6,0,0),
						AlternationCount = 2,
						SelectionMode = SelectionMode.Single
					};
					// Disable internal scrolling for the ListView
					resultsList.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
					// With scrolling disabled the list takes the full height of its rows, and the
					// container's NaN height lets the popup grow with it.
					resultsList.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
					resultsList.SetValue(ScrollViewer.CanContentScrollProperty, false);
					var headerStyle = new Style(typeof(GridViewColumnHeader));
					headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(36,42,47))));
					headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.LightGray));
					headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
					headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6,4,6,4)));
					headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0, 168, 214))));
					headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0,0,0,1)));
					headerStyle.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(44,51,56))) } });
					// Stored in the list's resources under its type as key, so the header style
					// applies to every GridViewColumnHeader inside it.
					resultsList.Resources[typeof(GridViewColumnHeader)] = headerStyle;

					var itemStyle = new Style(typeof(ListViewItem));
					itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0))); // no inner padding; border handles spacing
					itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
					itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
					itemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0,0,0,8)));
					// Add a subtle scale transform for hover/selection animation
					itemStyle.Setters.Add(new Setter(UIElement.RenderTransformProperty, new ScaleTransform(1.0, 1.0)));
					// Both alternation indexes use a transparent background, so all rows look
					// alike and only hover changes the colour.
					itemStyle.Triggers.Add(new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 0, Setters = { new Setter(Control.BackgroundProperty, Brushes.Transparent) } });
					itemStyle.Triggers.Add(new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1, Setters = { new Setter(Control.BackgroundProperty, Brushes.Transparent) } });
					// Nice hover highlight + scale
					var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
					hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x26, 0, 212, 255))));
					hoverTrigger.Setters.Add(new Setter(UIElement.RenderTransformProperty, new ScaleTransform(1.02, 1.02)));
					itemStyle.Triggers.Add(hoverTrigger);
					resultsList.ItemContainerStyle = itemStyle;

					var template = new FrameworkElementFactory(typeof(StackPanel));
					template.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
					resultsList.ItemsPanel = new ItemsPanelTemplate(template);

					var rowBorder = new FrameworkElementFactory(typeof(Border));
					rowBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
					rowBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
					rowBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0x5A, 0x00, 0xD4, 0xFF)));
					rowBorder.SetValue(Border.BackgroundProperty, new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromRgb(34, 39, 43), 0), new GradientStop(Color.FromRgb(24, 28, 31), 1) }, new Point(0,0), new Point(1,1)));
					rowBorder.SetValue(Border.PaddingProperty, new Thickness(10,8,10,8));
					rowBorder.SetValue(Border.MarginProperty, new Thickness(0,0,0,0)); // outer gap handled by container; item style has bottom margin
					rowBorder.SetValue(Border.EffectProperty, new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Color = Color.FromArgb(0x60, 0x00, 0xD4, 0xFF) });

					// Inner row: target text + metrics badges
					var metrics = new FrameworkElementFactory(typeof(StackPanel));
					metrics.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
					metrics.SetValue(FrameworkElement.MarginProperty, new Thickness(12,0,0,0));
					// Docked right, so the badges sit at the right edge while the target text
					// fills what is left.
					metrics.SetValue(DockPanel.DockProperty, Dock.Right);

					// Metric badges
					FrameworkElementFactory MakeBadge(string label, string bindingPath, Color accent)
					{
						// Builds one badge factory: a border tinted with the accent at alpha 48
						// for the fill and 128 for the outline, a fixed label, and a value bound
						// by path to the row model.
						var border = new FrameworkElementFactory(typeof(Border));
						border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(48, accent.R, accent.G, accent.B)));
						border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(128, accent.R, accent.G, accent.B)));
						border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
						border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
						border.SetValue(Border.PaddingProperty, new Thickness(6,2,6,2));
						border.SetValue(FrameworkElement.MarginProperty, new Thickness(6,0,0,0));

						var panel = new FrameworkElementFactory(typeof(StackPanel));
						panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
						var labelTb = new FrameworkElementFactory(typeof(TextBlock));
						labelTb.SetValue(TextBlock.TextProperty, label);
						labelTb.SetValue(TextBlock.ForegroundProperty, Brushes.Gainsboro);
						labelTb.SetValue(TextBlock.FontSizeProperty, 11.0);
						labelTb.SetValue(FrameworkElement.MarginProperty, new Thickness(0,0,4,0));
						var valueTb = new FrameworkElementFactory(typeof(TextBlock));
						valueTb.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding(bindingPath));
						valueTb.SetValue(TextBlock.ForegroundProperty, Brushes.White);
						valueTb.SetValue(TextBlock.FontSizeProperty, 11.0);
						valueTb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
						panel.AppendChild(labelTb);
						panel.AppendChild(valueTb);
						border.AppendChild(panel);
						return border;
					}

					var targetTb = new FrameworkElementFactory(typeof(TextBlock));
					targetTb.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding("Target"));
					targetTb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
					targetTb.SetValue(TextBlock.FontSizeProperty, 13.0);
					targetTb.SetValue(TextBlock.ForegroundProperty, Brushes.White);
					targetTb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

					// nameof keeps the binding paths in step with LivePingRow's property names.
					metrics.AppendChild(MakeBadge("Loss:", nameof(LivePingRow.LossPercent), Color.FromRgb(0xF0,0x5A,0x5A)));
					metrics.AppendChild(MakeBadge("Avg:", nameof(LivePingRow.AvgMs), Color.FromRgb(0x00,0xD4,0xFF)));
					metrics.AppendChild(MakeBadge("Jitter:", nameof(LivePingRow.JitterMs), Color.FromRgb(0xFF,0xB8,0x3D)));

					// Target text (left), metrics (right)
					var rowContent = new FrameworkElementFactory(typeof(DockPanel));
					rowContent.SetValue(DockPanel.LastChildFillProperty, true);
					// Metrics are appended before the target text because LastChildFill stretches
					// the last child; in the other order the badges would fill the row.
					rowContent.AppendChild(metrics);
					rowContent.AppendChild(targetTb);

					rowBorder.AppendChild(rowContent);

					resultsList.ItemTemplate = new DataTemplate { VisualTree = rowBorder };

					Grid.SetRow(resultsList, 1);
					panel.Children.Add(resultsList);
					livePingResults = resultsList; // ذخیره‌ی کنترل در فیلد کلاس

					container.Child = panel;

					// StaysOpen false closes the popup on any click outside it, which also cancels
					// the run through Closed.
					livePingPopup = new System.Windows.Controls.Primitives.Popup
					{
						Child = container,
						Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
						StaysOpen = false,
						AllowsTransparency = true
					};
					// Cancelling and clearing on close means every reopen starts from an empty
					// list.
					livePingPopup.Closed += (_, __) =>
					{
						try { livePingCts?.Cancel(); } catch { }
						try { livePingResults?.Items.Clear(); } catch { }
					};
				}

				// Attach to the specific button and open
				livePingPopup.PlacementTarget = placementTarget;
				livePingPopup.IsOpen = true;

				// fade-in ملایم برای popup
				try
				{
					// Opacity is set to 0 before each 180 ms ease-out fade, so a reopen fades in
					// again instead of appearing fully visible.
					var border = livePingPopup.Child as Border;
					if (border != null)
					{
						border.Opacity = 0.0;
						var fade = new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180))
						{
							EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
						};
						border.BeginAnimation(UIElement.OpacityProperty, fade);
					}
				}
				catch { }

				// Started without await, so the returned task is never observed. The method
				// handles its own cancellation and ping failures.
				StartLivePingRunAsync();
			}
			catch { }
		}

		/// <summary>
		/// Returns the dictionary's own list for the selected country. It returns
		/// defaultLivePingTargets when no country is selected, the name is not mapped or its list
		/// is empty. The async builder copies the result before use.
		/// </summary>
		private List<string> GetLivePingTargetsForCurrentCountry()
		{
			try
			{
				var country = countryComboBox?.SelectedItem as string;
				if (!string.IsNullOrWhiteSpace(country) && livePingTargetsByCountry.TryGetValue(country, out var targets) && targets.Count > 0)
				{
					return targets;
				}
			}
			catch { }
			return defaultLivePingTargets;
		}

		/// <summary>
		/// Cancels any previous run and takes a new token, then pings the targets one after
		/// another. Each row is added before its measurement, so the list fills as the run
		/// proceeds.
		/// </summary>
		private async Task StartLivePingRunAsync()
		{
			try
			{
				livePingCts?.Cancel();
			} catch { }
			livePingCts = new System.Threading.CancellationTokenSource();
			var token = livePingCts.Token;
			var list = livePingResults;
			// Nothing happens before the popup has been built.
			if (list == null) return;
			list.Items.Clear();
			var targets = await BuildLivePingTargetsForCurrentCountryAsync();

			// Update readonly targets display if available
			try
			{
				if (livePingTargetsReadonlyLabel != null)
				{
					livePingTargetsReadonlyLabel.Text = string.Join(", ", targets);
				}
			}
			catch { }

			for (int i = 0; i < targets.Count; i++)
			{
				var host = targets[i];
				if (token.IsCancellationRequested) break;
				// Create row model and add to list bound to template
				var rowModel = new LivePingRow { Target = $"Route {i+1}"  , LossPercent = "-", AvgMs = "-", JitterMs = "-"};
				list.Items.Add(rowModel);
				try
				{
					// Cancellation surfaces as OperationCanceledException from RunPingAsync's
					// delay or token check and ends the loop. Other failures leave that row at '-'
					// and move on to the next target.
					var result = await RunPingAsync(host, livePingDefaultCount, token);
					// Update bound properties for stable updates
					rowModel.LossPercent = $"{result.LossPercent}%";
					rowModel.AvgMs = $"{result.AvgMs} ms";
					rowModel.JitterMs = $"{result.JitterMs} ms";
					// notify list that item changed (simple approach)
					list.Items.Refresh();
				}
				catch (OperationCanceledException) { break; }
				catch { }
			}
		}

		/// <summary>
		/// Measures one target with count echo requests spaced 20 ms apart, after one warm-up
		/// request that is not counted. With ten requests and a 1.2 s timeout, a target that never
		/// answers takes about 11 × 1.2 s plus the gaps, roughly 13.4 s.
		/// </summary>
		private async Task<PingStats> RunPingAsync(string target, int count, System.Threading.CancellationToken ct)
		{
			// Pre-resolve target to IPv4 to reduce resolver overhead within timing loop
			string resolvedTarget = target;
			try
			{
				// Host names are resolved once to their first IPv4 address. Without one, or on a
				// resolver error, the name itself is pinged.
				if (!IPAddress.TryParse(target, out var ipAddress))
				{
					var addrs = await Dns.GetHostAddressesAsync(target);
					var v4 = addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
					if (v4 != null) resolvedTarget = v4.ToString();
				}
			}
			catch { }

			using var pinger = new Ping();
			var buffer = new byte[16];
			// TTL 64 with DontFragment set; the 16-byte payload keeps every echo small.
			var options = new PingOptions(64, true);
			int timeoutMs = 1200;
			// Warm-up ping to load DNS/ARP cache (not counted)
			try { await pinger.SendPingAsync(resolvedTarget, timeoutMs, buffer, options); } catch { }
			var samples = new List<int>(capacity: count);
			int sent = 0, received = 0;
			for (int i = 0; i < count; i++)
			{
				// Checked before each request. The ping itself does not take the token, so an
				// in-flight request runs to its timeout before cancellation is seen.
				ct.ThrowIfCancellationRequested();
				sent++;
				try
				{
					var reply = await pinger.SendPingAsync(resolvedTarget, timeoutMs, buffer, options);
					if (reply.Status == IPStatus.Success)
					{
						received++;
						samples.Add((int)reply.RoundtripTime);
					}
				}
				catch { }
				// Short interval between pings
				await Task.Delay(20, ct);
			}

			int avg = 0;
			int jitter = 0;
			if (samples.Count > 0)
			{
				// Trim outliers: remove at most one highest sample and compute robust average
				var filtered = samples.OrderBy(x => x).ToList();
				// Example: replies of 40, 42, 41, 90 and 43 ms sort to 40, 41, 42, 43, 90. With
				// five or more samples the largest, 90, is dropped, and the mean of the rest,
				// 41.5, rounds to 42 because Math.Round rounds halves to even.
				if (filtered.Count >= 5)
				{
					filtered.RemoveAt(filtered.Count - 1); // drop the slowest outlier
				}
				avg = (int)Math.Round(filtered.Average());

				// Jitter: median of absolute consecutive diffs
				if (samples.Count > 1)
				{
					// Jitter uses arrival order, not the sorted list, and keeps the dropped
					// outlier. The same replies give differences 2, 1, 49 and 47, whose median by
					// Percentile is 24.5, rounded to even as 24.
					var diffs = new List<int>(samples.Count - 1);
					for (int i = 1; i < samples.Count; i++) diffs.Add(Math.Abs(samples[i] - samples[i - 1]));
					jitter = Percentile(diffs, 0.5);
				}
			}

			// Lost counts every request without a success reply, whether it timed out, failed or
			// threw: 5 replies out of 10 give 50 percent loss.
			int lost = sent - received;
			return new PingStats { Sent = sent, Received = received, Lost = lost, AvgMs = avg, JitterMs = jitter };
		}

		// بروزرسانی نمایش پینگ‌ها
		private void UpdatePingDisplay()
		{
			// Queued on the dispatcher so it can be called from the auto-ping tick. It reloads the
			// server names of the selected country and reapplies the previous index when that
			// position still exists; the items are the names themselves.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (serverComboBox != null)
				{
					string? selectedCountry = countryComboBox?.SelectedItem as string;
					if (!string.IsNullOrWhiteSpace(selectedCountry))
					{
						var servers = userConfigs!.Where(c => c.country == selectedCountry).Select(c => c.server_name).ToList()!;
						int serverIdx = serverComboBox.SelectedIndex;
						serverComboBox.ItemsSource = servers;
						if (serverIdx >= 0 && serverIdx < servers.Count) serverComboBox.SelectedIndex = serverIdx;
					}
				}
			}));
		}

		// Create a modern Material-like spinner showing a 270° progress arc in white
		private FrameworkElement CreateLoadingSpinner(double size = 16)
		{
			// Builds a spinner of the given size: a faint full ring under a white round-capped
			// arc, both stroked at 12 percent of the size with a 2 px minimum (2.16 px for the 18
			// px button spinner). A rotation storyboard spins it a full turn every 0.8 s with sine
			// easing, starts at once and repeats forever.
			try
			{
				var root = new Grid
				{
					Width = size,
					Height = size,
					RenderTransformOrigin = new Point(0.5, 0.5)
				};
				// Rotation transform for smooth animation
				var rotate = new RotateTransform(0);
				root.RenderTransform = rotate;

				// Track (light gray) circle
				var track = new Ellipse
				{
					Width = size,
					Height = size,
					Stroke = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
					StrokeThickness = Math.Max(2, size * 0.12)
				};

				// Progress arc (white), 270 degrees (3/4)
				var arc = new System.Windows.Shapes.Path
				{
					Stroke = System.Windows.Media.Brushes.White,
					StrokeThickness = Math.Max(2, size * 0.12),
					StrokeStartLineCap = PenLineCap.Round,
					StrokeEndLineCap = PenLineCap.Round
				};

				// Build a 3/4 arc geometry in code
				double radius = size / 2 - arc.StrokeThickness / 2;
				// radius leaves room for half the stroke inside the box: for size 18 it is 9 −
				// 1.08 = 7.92.
				var geom = new StreamGeometry();
				using (var ctx = geom.Open())
				{
					Point startPoint = new Point(0, -radius); // top
					Point endPoint = new Point(radius * 0.707, radius * 0.707); // bottom-right at 135° from start
					ctx.BeginFigure(new Point(startPoint.X + radius + (arc.StrokeThickness / 2) + (size/2 - radius), startPoint.Y + (size / 2)), false, false);
					ctx.ArcTo(new Point(endPoint.X + size / 2, endPoint.Y + (size / 2)), new Size(radius, radius), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
				}
				// Freezing makes the finished geometry read-only, so WPF no longer tracks it for
				// changes.
				geom.Freeze();
				arc.Data = geom;

				root.Children.Add(track);
				root.Children.Add(arc);

				// Animate rotation
				var rotateAnim = new DoubleAnimation
				{
					From = 0,
					To = 360,
					Duration = TimeSpan.FromSeconds(0.8),
					RepeatBehavior = RepeatBehavior.Forever,
					EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
				};

				var storyboard = new Storyboard();
				Storyboard.SetTarget(rotateAnim, root);
				// The property path runs through RenderTransform, so the animation drives the
				// Angle of the RotateTransform assigned to root above.
				Storyboard.SetTargetProperty(rotateAnim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
				storyboard.Children.Add(rotateAnim);
				storyboard.Begin();

				return root;
			}
			catch
			{
				// Fallback to simple text if anything goes wrong
				return new TextBlock { Text = "Connecting...", Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold };
			}
		}

		/// <summary>
		/// Each call stops the previous timer and starts a new two-second one, so a second click
		/// inside the window restarts the full two seconds. The Tick handler clears the flag and
		/// stops its timer, which makes the timer fire once.
		/// </summary>
		private void StartConnectionCooldown()
		{
			isInCooldown = true;
			connectionCooldownTimer?.Stop();
			connectionCooldownTimer = new DispatcherTimer();
			connectionCooldownTimer.Interval = TimeSpan.FromSeconds(2);
			connectionCooldownTimer.Tick += (s, e) =>
			{
				isInCooldown = false;
				connectionCooldownTimer?.Stop();
			};
			connectionCooldownTimer.Start();
		}

		// Auto Ping Timer Methods
		private void StartAutoPingTimer()
		{
			// One timer is reused. Removing the handler before adding it keeps exactly one
			// subscription however often this runs, and Stop then Start restarts the ten-second
			// countdown.
			try
			{
				if (autoPingTimer == null)
				{
					autoPingTimer = new DispatcherTimer();
				}

				autoPingTimer.Stop();
				autoPingTimer.Interval = TimeSpan.FromSeconds(10); // هر 10 ثانیه
				autoPingTimer.Tick -= AutoPingTimer_Tick; // حذف handler قبلی
				autoPingTimer.Tick += AutoPingTimer_Tick; // اضافه کردن handler جدید
				autoPingTimer.Start();
			}
			catch { }
		}

		/// <summary>
		/// async void to fit the Tick signature; the try catches failures of the awaited pings, so
		/// none reaches the dispatcher.
		/// </summary>
		private async void AutoPingTimer_Tick(object sender, EventArgs e)
		{
			try
			{
					// The pings run on the pool inside PingAllConfigs, and the display update is
					// then queued back to the UI thread.
					await PingAllConfigs();
					UpdatePingDisplay();
			}
			catch { }
		}

		private void StopAutoPingTimer()
		{
			try
			{
				autoPingTimer?.Stop();
			}
			catch { }
		}

		/// <summary>
		/// With WindowStyle None there is no title bar, so a left press anywhere not handled by a
		/// child starts a window drag. DragMove needs the button still down, which the state check
		/// ensures.
		/// </summary>
		protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
				this.DragMove();
		}

		/// <summary>
		/// Shutdown runs in this order: clear the Discord presence, cancel the pending temp-file
		/// deletion and detach the process handlers so the client's exit cannot post to a closed
		/// window. It then stops the timers, asks the client to close with up to two seconds before
		/// killing it, and finally removes the temp config.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			// Clear Discord presence and dispose
			try { DisposeDiscord(); } catch { }

			// پاک‌سازی منابع
			configCleanupToken?.Cancel();
			configCleanupToken?.Dispose();
			CleanupEventHandlers();

			// پاک‌سازی تایمرها
			connectionCooldownTimer?.Stop();
			autoPingTimer?.Stop();
			waveTimer?.Stop();

			// قطع اتصال VPN در زمان خروج
			if (vpnProcess != null && !vpnProcess.HasExited)
			{
				try
				{
					vpnProcess.CloseMainWindow();
					if (!vpnProcess.WaitForExit(2000))
						vpnProcess.Kill();
					vpnProcess.Dispose();
				}
				catch { }
			}

			// حذف فایل کانفیگ موقت
			if (!string.IsNullOrEmpty(tempConfigPath) && File.Exists(tempConfigPath))
			{
				try
				{
					File.Delete(tempConfigPath);
				}
				catch { }
			}

			base.OnClosed(e);
		}

		// ====== Telegram logo event handlers ======
		private bool isTelegramPressed = false;
		/// <summary>
		/// A press followed by a release on the logo opens the link. Leaving the logo in between
		/// clears the flag, so dragging off does not open it.
		/// </summary>
		private void TelegramLogo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			isTelegramPressed = true;
			e.Handled = true; // else the window's DragMove swallows the release
		}
		private void TelegramLogo_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (isTelegramPressed)
			{
				string telegramUrl = "https://t.me/example_channel";
				try
				{
					// UseShellExecute lets the shell choose the default handler for the link; on
					// failure the error text is shown.
					Process.Start(new ProcessStartInfo(telegramUrl) { UseShellExecute = true });
				}
				catch (Exception ex)
				{
					MessageBox.Show("خطا در باز کردن لینک تلگرام: " + ex.Message);
				}
			}
			isTelegramPressed = false;
		}
		private void TelegramLogo_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			isTelegramPressed = false;
		}

		/// <summary>
		/// Looks for another process with this executable's name. For the first one found, it
		/// restores the main window when minimized, brings it to the front and closes this window.
		/// A process without a main window is not activated, but this window still closes.
		/// </summary>
		private void CheckSingleInstance()
		{
			try
			{
				// بررسی instance قبلی
				var currentProcess = Process.GetCurrentProcess();
				var allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);

				if (allProcesses.Length > 1)
				{
					// اگر instance دیگری در حال اجرا است
					foreach (var process in allProcesses)
					{
						if (process.Id != currentProcess.Id)
						{
							// فعال کردن instance موجود
							if (process.MainWindowHandle != IntPtr.Zero)
							{
								if (IsIconic(process.MainWindowHandle))
								{
									MainWindow.ShowWindow(process.MainWindowHandle, 9); // SW_RESTORE
								}
								MainWindow.SetForegroundWindow(process.MainWindowHandle);
							}

							// بستن instance جدید
							this.Close();
							return;
						}
					}
				}
			}
			catch (Exception)
			{
				// خطا در بررسی instance را نادیده بگیر
			}
		}

		/// <summary>
		/// Win32 imports that CheckSingleInstance uses to bring an existing instance's window
		/// forward.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		#region Discord Rich Presence
		/// <summary>
		/// Leaves _discordClient null, which turns every presence call into a no-op, when the
		/// client id is blank or begins with 'YOUR_'. Otherwise the image keys are read from the
		/// INI 'Discord' section with the built-in values as defaults, and the client starts with a
		/// Home presence.
		/// </summary>
		private void InitializeDiscordRichPresence()
		{
			try
			{
				if (string.IsNullOrWhiteSpace(DiscordClientId) || DiscordClientId.StartsWith("YOUR_", StringComparison.Ordinal)) return;
                try
                {
                    DiscordLargeImageKey = ConfigManager.GetIniValue("Discord", "LargeImageKey", DiscordLargeImageKey);
                    DiscordSmallImageKey = ConfigManager.GetIniValue("Discord", "SmallImageKey", DiscordSmallImageKey);
                }
                catch { }
				_discordClient = new DiscordRpcClient(DiscordClientId);
				_discordClient.OnReady += (s, e) =>
				{
					try { Logger.Log("Discord RPC ready"); } catch { }
				};
				_discordClient.Initialize();

				// Initial presence
				_discordClient.SetPresence(BuildPresence(details: "DraviRa", state: "Home"));
			}
			catch { }
		}

		/// <summary>
		/// Page changes pass a page name, but while a tunnel is up with a known server the
		/// connected presence is resent instead, so browsing pages never hides the connection.
		/// </summary>
		private void UpdateDiscordPresence(string details, string state)
		{
			try
			{
				if (_discordClient == null) return;
				
				// در صورت وصل بودن، ریچ پرزنس متصل را حفظ کن
				if (_vpnIsConnected && !string.IsNullOrWhiteSpace(_vpnServerName))
				{
					DiscordSetConnected(_vpnServerName, _vpnPingMs);
				}
				else
				{
					_discordClient.SetPresence(BuildPresence(details: details, state: state));
				}
			}
			catch { }
		}

		/// <summary>
		/// Converts a count of seconds since the Unix epoch to a UTC DateTime.
		/// </summary>
		private static DateTime FromUnixSeconds(long seconds)
		{
			return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
		}

		/// <summary>
		/// Disposes and nulls together, so later presence calls see no client and return.
		/// </summary>
		private void DisposeDiscord()
		{
			try { _discordClient?.Dispose(); _discordClient = null; } catch { }
		}

		/// <summary>
		/// Marks the tunnel as not yet connected while remembering the server, so
		/// UpdateDiscordPresence keeps showing page names until OnVpnConnected runs.
		/// </summary>
		public void OnVpnConnecting(string serverName)
		{
			_vpnIsConnected = false;
			_vpnServerName = serverName;
			DiscordSetConnecting(serverName);
		}

		public void OnVpnConnected(string serverName, int pingMs)
		{
			_vpnIsConnected = true;
			_vpnServerName = serverName;
			_vpnPingMs = pingMs;
			DiscordSetConnected(serverName, pingMs);
		}

		/// <summary>
		/// Stores the latest ping of the connected server
		/// </summary>
		public void OnVpnPingUpdated(int pingMs)
		{
			_vpnPingMs = pingMs;
		}

		/// <summary>
		/// Clears every piece of tunnel state, including the country used as small image text,
		/// before setting the Idle presence.
		/// </summary>
		public void OnVpnDisconnected()
		{
			_vpnIsConnected = false;
			_vpnServerName = null;
			_vpnPingMs = 0;
			_vpnCountryName = null;
			DiscordSetDisconnected();
			try { Logger.Log("WireSock Disconnected"); } catch { }
		}

		public void DiscordSetConnecting(string serverName)
		{
			if (_discordClient == null) return;
			_discordClient.SetPresence(BuildPresence(details: "DraviRa", state: $"Connecting: {serverName}"));
		}

		/// <summary>
		/// Shows 'country • server' when a country is known and 'Connected: server' otherwise.
		/// </summary>
		public void DiscordSetConnected(string serverName, int pingMs)
		{
			if (_discordClient == null) return;
			_discordClient.SetPresence(BuildPresence(details: "DraviRa", state: string.IsNullOrWhiteSpace(_vpnCountryName) ? $"Connected: {serverName}" : $"{_vpnCountryName} • {serverName}"));
		}

		public void DiscordSetDisconnected()
		{
			if (_discordClient == null) return;
			_discordClient.SetPresence(BuildPresence(details: "DraviRa", state: "Idle"));
		}

		/// <summary>
		/// Assets are attached only when at least one image key is non-blank. A blank key becomes
		/// null, and the small image text carries the connected country when one is set.
		/// </summary>
		private DiscordRPC.RichPresence BuildPresence(string details, string state)
		{
			var richPresence = new DiscordRPC.RichPresence
			{
				Details = details,
				State = state
			};
			// Only apply assets if user provided small flag override or set both explicitly
			if (!string.IsNullOrWhiteSpace(DiscordLargeImageKey) || !string.IsNullOrWhiteSpace(DiscordSmallImageKey))
			{
				richPresence.Assets = new DiscordRPC.Assets
				{
					LargeImageKey = string.IsNullOrWhiteSpace(DiscordLargeImageKey) ? null : DiscordLargeImageKey,
					LargeImageText = "DraviRa",
					SmallImageKey = string.IsNullOrWhiteSpace(DiscordSmallImageKey) ? null : DiscordSmallImageKey,
					// اگر پرچم کشور در دسترس باشد، نمایش کشور را به عنوان small image text نشان بده
					SmallImageText = string.IsNullOrWhiteSpace(_vpnCountryName) ? null : _vpnCountryName
				};
			}
			return richPresence;
		}
		#endregion
	}
}
