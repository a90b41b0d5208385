/*
 * Shows an animated splash screen, asks a remote endpoint whether a newer version exists, and then
 * either moves on through StartRequested or offers update buttons. The constructor starts two
 * DispatcherTimers: one redraws three sine-wave polylines every 30 ms, and the other fires once
 * after two seconds, starts CheckForUpdates and stops itself. CheckForUpdates reads the JSON reply
 * into UpdateInfo and compares versions with NormalizeVersion and IsNewerVersion. It then either
 * calls GoToLogin after a two-second pause or builds Update and Skip buttons. The Update button
 * runs DownloadAndInstallAsync, which downloads with progress, checks SHA-256 and, when a public
 * key is set, an RSA signature, then hands off to a PowerShell script or installer and shuts the
 * application down. StopAnimations is the public way to halt both timers.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Path = System.IO.Path;

namespace dravira.Controls
{
    public partial class SplashControl : UserControl
    {
        /// <summary>
        /// Shape of the server's JSON reply. Each property is bound to a snake_case key through
        /// JsonPropertyName, so System.Text.Json matches the keys exactly as named. String
        /// properties start as "", so a key missing from the JSON leaves them empty rather than
        /// null.
        /// </summary>
        public class UpdateInfo
        {
            [System.Text.Json.Serialization.JsonPropertyName("version")]
            public string Version { get; set; } = "";
            
            [System.Text.Json.Serialization.JsonPropertyName("is_required")]
            public bool IsRequired { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("description")]
            public string Description { get; set; } = "";
            
            [System.Text.Json.Serialization.JsonPropertyName("download_url")]
            public string DownloadUrl { get; set; } = "";
            
            [System.Text.Json.Serialization.JsonPropertyName("release_date")]
            public string ReleaseDate { get; set; } = "";

            /// <summary>
            /// Expected hex digest of the downloaded file. It is compared after trimming and
            /// ignoring case, and a blank value stops the install before any download starts.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("sha256")]
            public string Sha256 { get; set; } = "";

            /// <summary>
            /// Base64 RSA signature over the manifest built in DownloadAndInstallAsync. It is
            /// demanded only when UpdatePublicKeyPem is not blank.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("signature")]
            public string Signature { get; set; } = "";

            /// <summary>
            /// When present, it is preferred over Content-Length for the progress percentage. It
            /// also enters the signed manifest, as 0 when absent.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("file_size")]
            public long? FileSize { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("release_notes_url")]
            public string ReleaseNotesUrl { get; set; } = "";
        }

        // Optional: embed your RSA public key PEM here. Leave empty for SHA-256 only.
        private const string UpdatePublicKeyPem = "";

        /// <summary>
        /// Raised by GoToLogin and by the last branch of LoadingTimer_Tick. With no subscriber, the
        /// null-conditional invoke does nothing.
        /// </summary>
        public event Action StartRequested;

        private DispatcherTimer waveTimer;
        /// <summary>
        /// Vertical swing of each wave in device-independent pixels, above and below its base line.
        /// </summary>
        private double amplitude = 10;
        private double phase = 0;
        /// <summary>
        /// Phase added per 30 ms tick: 0.015 rad per 0.03 s is 0.5 rad/s, so one full wave cycle
        /// drifts past in about 2π/0.5 ≈ 12.6 s.
        /// </summary>
        private double speed = 0.015;
        private Polyline[] waveLines;
        private DispatcherTimer loadingTimer;
        /// <summary>
        /// Counts loading-timer ticks. The first tick raises it to 1, which starts the update
        /// check.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Its length is the divisor for the progress percentage in LoadingTimer_Tick.
        /// </summary>
        private readonly string[] loadingSteps = new[]
        {
            "Checking for updates...",
            "Checking for updates...",
            "Done"
        };

        public SplashControl()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the named polylines exist only once the
            // XAML has been loaded; before that they would be null and each tick would skip them.
            waveLines = new[] { WaveLine1, WaveLine2, WaveLine3 };
            StartWaveLinesAnimation();
            StartLoadingAnimation();

            // Hides the control until the fade starts. After 0.6 s the animation's held end value
            // of 1 overrides this local 0.
            this.Opacity = 0;

            // انیمیشن fade in
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.6)
            };
            this.BeginAnimation(OpacityProperty, fadeIn);
        }

        // کمک‌کننده: بررسی اینکه آیا نصب در مسیر فعلی برنامه به دسترسی ادمین نیاز دارد یا خیر
        private static bool RequiresElevation(string targetDir)
        {
            // Probes writability by creating and deleting a file. Only UnauthorizedAccessException
            // counts as needing UAC; any other failure, such as a missing directory, returns
            // false, so the updater is started without "runas".
            try
            {
                // Fixed probe name, so a leftover file from an earlier run is simply overwritten.
                var testFile = Path.Combine(targetDir, ".dravira_update_write_test");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return false; // مسیر قابل نوشتن است
            }
            catch (UnauthorizedAccessException)
            {
                return true; // به UAC نیاز است
            }
            catch
            {
                return false;
            }
        }

        // دانلود فایل آپدیت و اجرای آن (exe یا zip)
        private async Task DownloadAndInstallAsync(UpdateInfo info)
        {
            // The outer catch turns any failure, including HTTP errors and a malformed URL, into a
            // single message box. The control stays on screen with its buttons.
            try
            {
                if (string.IsNullOrWhiteSpace(info.DownloadUrl))
                {
                    MessageBox.Show("Download URL is missing.", "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(info.Sha256))
                {
                    MessageBox.Show("Update hash (SHA-256) is missing.", "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A signature is required only when a public key is configured; otherwise SHA-256
                // alone guards the file.
                if (!string.IsNullOrWhiteSpace(UpdatePublicKeyPem) && string.IsNullOrWhiteSpace(info.Signature))
                {
                    MessageBox.Show("Update signature is missing.", "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Throws UriFormatException for a relative or invalid URL, which the outer catch
                // reports.
                var uri = new Uri(info.DownloadUrl);
                // AbsolutePath leaves out the query, so ".../files/app_2.1.zip?t=1" gives
                // "app_2.1.zip". The extension of this name later picks the install branch.
                var fileName = Path.GetFileName(uri.AbsolutePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    // Used when the URL path ends in a slash. The ".exe" suffix sends such
                    // downloads to the self-replace branch.
                    fileName = $"DraviRa_Update_{info.Version}.exe";
                }

                // Written into the user's temp folder. An existing file with the same name is
                // truncated by FileMode.Create.
                var targetPath = Path.Combine(Path.GetTempPath(), fileName);

                // Download with progress
                StatusText.Text = "Downloading update...";
                ProgressBar.Value = 0;

                // The caller's FileSize is passed so the percentage can work even when the server
                // sends no Content-Length.
                await DownloadWithProgressAsync(info.DownloadUrl, targetPath, info.FileSize);

                // Verify SHA-256
                {
                    // Hashing runs only after the whole file is on disk. On a mismatch the file is
                    // deleted so a corrupt copy cannot be launched later.
                    var actual = await ComputeSha256Async(targetPath);
                    if (!HashesEqual(actual, info.Sha256))
                    {
                        try { File.Delete(targetPath); } catch { }
                        MessageBox.Show("Integrity check failed (SHA-256 mismatch).", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // If RSA public key provided in code, verify signature over manifest
                // Manifest format: version\nsha256\nfile_size\ndownload_url
                if (!string.IsNullOrWhiteSpace(UpdatePublicKeyPem))
                {
                    var manifest = $"version={info.Version}\nsha256={info.Sha256}\nfile_size={info.FileSize ?? 0}\ndownload_url={info.DownloadUrl}";
                    if (!VerifySignature(UpdatePublicKeyPem, manifest, info.Signature))
                    {
                        try { File.Delete(targetPath); } catch { }
                        MessageBox.Show("Signature verification failed.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Handle based on file type
                var ext = Path.GetExtension(targetPath).ToLowerInvariant();
                // ".zip" is unpacked over the application folder, ".exe" replaces the running
                // executable, and any other extension is launched elevated as an installer.
                if (ext == ".zip")
                {
                    // Self-update ZIP: extract into current app dir and restart
                    StatusText.Text = "Preparing self-update...";
                    
                    // The path of the running executable comes from the main module. If that is
                    // unavailable, a fixed file name in AppContext.BaseDirectory is used instead.
                    var currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? (AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "\\RenreNia.exe");
                    var appDir = Path.GetDirectoryName(currentExe) ?? AppContext.BaseDirectory;
                    var pid = Process.GetCurrentProcess().Id;

                    // Paths go inside PowerShell single-quoted literals, where a doubled quote is
                    // the only escape, so "C:\It's\app" becomes 'C:\It''s\app'.
                    var safeZip = targetPath.Replace("'", "''");
                    var safeDir = appDir.Replace("'", "''");
                    var safeExe = currentExe.Replace("'", "''");
                    // The script polls every 200 ms until this process id is gone so no files are
                    // locked, then expands the zip over the folder with -Force and restarts the
                    // app. Finally it deletes the zip and, via $PSCommandPath, itself. The doubled
                    // braces are escapes for C# interpolation.
                    var psContent = $@"
$pidToWait = {pid}
$zip = '{safeZip}'
$targetDir = '{safeDir}'
$appExe = '{safeExe}'

# Wait for the app to exit
while (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 200 }}

# Extract update
Expand-Archive -LiteralPath $zip -DestinationPath $targetDir -Force

# Restart app
Start-Process -FilePath $appExe | Out-Null

# Cleanup
try {{ Remove-Item -LiteralPath $zip -Force -ErrorAction SilentlyContinue }} catch {{ }}
try {{ Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue }} catch {{ }}
";

                    // A GUID in the name keeps separate update attempts from overwriting each
                    // other's script.
                    var scriptPath = Path.Combine(Path.GetTempPath(), $"DraviRa_SelfUpdate_{Guid.NewGuid():N}.ps1");
                    // Encoding.UTF8 writes a byte-order mark, which lets Windows PowerShell read
                    // non-ASCII paths in the script correctly.
                    await File.WriteAllTextAsync(scriptPath, psContent, Encoding.UTF8);

                    try
                    {
                        StatusText.Text = "Starting updater...";
                        // Checks the folder that will be overwritten, not the temp folder, because
                        // only writing there may need admin rights.
                        var needElev = RequiresElevation(appDir);
                        // UseShellExecute must be true for the "runas" verb to take effect.
                        var psi = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -NoLogo -NonInteractive -File \"{scriptPath}\"",
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        if (needElev) psi.Verb = "runas"; // فقط در صورت نیاز به دسترسی
                        // If the user declines the UAC prompt, Process.Start throws. The catch
                        // reports it and returns, so the app keeps running instead of shutting
                        // down with no updater.
                        Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to start self-updater: {ex.Message}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Close current instance so the updater can overwrite files
                    Application.Current.Shutdown();
                    return;
                }
                else if (ext == ".exe")
                {
                    // Self-updating EXE: replace running EXE after process exit then restart
                    StatusText.Text = "Preparing self-update...";

                    // Resolved the same way as in the zip branch. Only this executable is
                    // replaced; other files in its folder stay as they are.
                    var currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? (AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "\\RenreNia.exe");
                    var appDir = Path.GetDirectoryName(currentExe) ?? AppContext.BaseDirectory;
                    var pid = Process.GetCurrentProcess().Id;

                    var safeNew = targetPath.Replace("'", "''");
                    var safeCurrent = currentExe.Replace("'", "''");
                    // Copies the downloaded executable over the current one after the process
                    // exits, restarts it, then removes the download and the script.
                    var psContent = $@"
$pidToWait = {pid}
$newExe = '{safeNew}'
$currentExe = '{safeCurrent}'

# Wait for the app to exit
while (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 200 }}

# Replace exe
Copy-Item -LiteralPath $newExe -Destination $currentExe -Force

# Restart
Start-Process -FilePath $currentExe | Out-Null

# Cleanup
try {{ Remove-Item -LiteralPath $newExe -Force -ErrorAction SilentlyContinue }} catch {{ }}
try {{ Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue }} catch {{ }}
";

                    // Same temp-script pattern as the zip branch, with its own prefix.
                    var scriptPath = Path.Combine(Path.GetTempPath(), $"DraviRa_SelfReplace_{Guid.NewGuid():N}.ps1");
                    await File.WriteAllTextAsync(scriptPath, psContent, Encoding.UTF8);

                    try
                    {
                        StatusText.Text = "Starting updater...";
                        var needElev = RequiresElevation(appDir);
                        var psi = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -NoLogo -NonInteractive -File \"{scriptPath}\"",
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        if (needElev) psi.Verb = "runas"; // فقط در صورت نیاز به دسترسی
                        Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to start self-updater: {ex.Message}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    // Assume installer executable (default)
                    StatusText.Text = "Launching installer...";
                    // The installer is always requested with "runas", without checking
                    // RequiresElevation. Cancelling UAC throws, which is reported, and the app
                    // stays open.
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = targetPath,
                            UseShellExecute = true,
                            Verb = "runas"
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to start installer: {ex.Message}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Shuts down only after the installer has started.
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Update error: {ex.Message}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task DownloadWithProgressAsync(string url, string destinationPath, long? expectedSize)
        {
            // A new client is created per download and disposed when the method ends.
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(10);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // Non-2xx statuses throw HttpRequestException, which the caller's catch reports.
            response.EnsureSuccessStatusCode();

            // Order of preference: manifest FileSize, then Content-Length, else -1, which turns
            // off the percentage. A FileSize of 0 also turns it off, because only positive totals
            // are used.
            var total = expectedSize ?? (response.Content.Headers.ContentLength ?? -1);
            await using var stream = await response.Content.ReadAsStreamAsync();
            // FileShare.None keeps other processes from opening the file mid-download; the final
            // true enables asynchronous I/O.
            await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long readTotal = 0;
            int read;
            // MinValue makes the first chunk update the display at once.
            var lastUpdate = DateTime.MinValue;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await file.WriteAsync(buffer, 0, read);
                readTotal += read;

                if (total > 0)
                {
                    var now = DateTime.Now;
                    // UI updates are throttled to about ten per second. They touch controls safely
                    // because each await resumes on the UI thread this method was called from.
                    if ((now - lastUpdate).TotalMilliseconds > 100)
                    {
                        lastUpdate = now;
                        // E.g. 3,000,000 of 12,000,000 bytes gives 25. If FileSize understates the
                        // real size the result passes 100, and the ProgressBar coerces it to its
                        // Maximum.
                        var percent = (readTotal * 100.0) / total;
                        ProgressBar.Value = percent;
                        StatusText.Text = $"Downloading update... {percent:0}%";
                    }
                }
            }

            // Set to full at the end even when the size was unknown and no percentage was shown.
            ProgressBar.Value = 100;
        }

        private static async Task<string> ComputeSha256Async(string filePath)
        {
            using var sha = SHA256.Create();
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = await sha.ComputeHashAsync(fs);
            // Yields 64 lowercase hex characters: bytes 0xAB 0x01 become "AB-01", then "ab01".
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static bool HashesEqual(string a, string b)
        {
            // Null becomes empty, and both sides are trimmed and compared ignoring case, so an
            // uppercase digest from the server still matches.
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool VerifySignature(string publicKeyPem, string manifest, string signatureBase64)
        {
            // A bad PEM, invalid base64 or a wrong signature all end as false, so a malformed
            // value counts as failed verification rather than throwing.
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKeyPem);
                var data = Encoding.UTF8.GetBytes(manifest);
                var sig = Convert.FromBase64String(signatureBase64);
                // PKCS#1 v1.5 padding with SHA-256; the signer must use the same scheme.
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        private void StartWaveLinesAnimation()
        {
            waveTimer = new DispatcherTimer();
            // About 33 redraws per second.
            waveTimer.Interval = TimeSpan.FromMilliseconds(30);
            waveTimer.Tick += WaveLinesTimer_Tick;
            waveTimer.Start();
        }

        private void WaveLinesTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick when the array is not yet set.
            if (waveLines == null) return; // در برابر اجرای ناقص بعد از توقف تایمر محافظت می‌کند

            phase += speed;

            // Falls back to 300×300 before the canvas has been laid out, when ActualWidth and
            // ActualHeight are still 0.
            double width = WaveLinesCanvas.ActualWidth > 0 ? WaveLinesCanvas.ActualWidth : 300;
            double height = WaveLinesCanvas.ActualHeight > 0 ? WaveLinesCanvas.ActualHeight : 300;
            int count = 60;

            // The three waves sit at 22 %, 50 % and 78 % of the canvas height.
            double[] baseYs = { height * 0.22, height * 0.5, height * 0.78 };

            for (int w = 0; w < 3; w++)
            {
                var line = waveLines[w];
                if (line == null) continue;
                // A fresh collection is built and assigned on each tick, replacing the previous
                // points.
                var points = new PointCollection();
                for (int i = 0; i < count; i++)
                {
                    // Spreads 60 points evenly so the last one (i = 59) lands exactly on the right
                    // edge.
                    double x = i * width / (count - 1);
                    // 0.025 rad per pixel gives a wavelength of about 2π/0.025 ≈ 251 px, and
                    // adding w shifts each line by one radian so the three waves stay out of step.
                    double y = baseYs[w] + Math.Sin(phase + x * 0.025 + w) * amplitude;
                    points.Add(new Point(x, y));
                }
                line.Points = points;
            }
        }

        private void StartLoadingAnimation()
        {
            loadingTimer = new DispatcherTimer();
            // The first tick therefore comes two seconds after construction.
            loadingTimer.Interval = TimeSpan.FromMilliseconds(2000); // هر ۲ ثانیه تغییر مرحله
            loadingTimer.Tick += LoadingTimer_Tick;
            loadingTimer.Start();
        }

        private void LoadingTimer_Tick(object sender, EventArgs e)
        {
            currentStep++;
            
            // اگر مرحله 1 است، با بررسی آپدیت‌ها همگام‌سازی می‌کنیم
            if (currentStep == 1)
            {
                StatusText.Text = "Checking for updates...";
                // CheckForUpdates is async void, so it returns at its first await and the timer is
                // stopped right away. From then on CheckForUpdates decides when StartRequested is
                // raised.
                CheckForUpdates();
                loadingTimer?.Stop();
                return;
            }
            
            if (currentStep < loadingSteps.Length)
            {
                StatusText.Text = loadingSteps[currentStep];
                
                // به‌روزرسانی نوار پیشرفت
                var progress = (double)(currentStep + 1) / loadingSteps.Length * 100;
                ProgressBar.Value = progress;
                
                // انیمیشن fade برای متن
                var fadeAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                // Restarts the fade from 0 on each change so each new message fades in.
                StatusText.BeginAnimation(TextBlock.OpacityProperty, fadeAnimation);
            }
            else
            {
                loadingTimer?.Stop();
                ProgressBar.Value = 100;
                // صدا زدن متد برای تغییر به صفحه ورود
                StartRequested?.Invoke();
            }
        }

        /// <summary>
        /// As async void, any exception escaping here could not be awaited by a caller, so the
        /// catch handles everything and still moves on to GoToLogin.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                using var client = new HttpClient();
                // A timeout surfaces as TaskCanceledException and takes the error path below.
                client.Timeout = TimeSpan.FromSeconds(10);
                
                var serverUrl = "https://dravira.example/check_update.php";
                
                // Throws on a non-success status, which also ends in the error path.
                var response = await client.GetStringAsync(serverUrl);
                
                System.Console.WriteLine($"Server response: {response}");
                
                // A literal JSON null gives null, which the check below treats as no update;
                // malformed JSON throws JsonException.
                var updateInfo = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(response);
                System.Console.WriteLine($"Deserialized update info - Version: {updateInfo?.Version}");
                
                // دریافت نسخه فعلی از AssemblyVersion
                var assembly = Assembly.GetExecutingAssembly();
                var currentVersion = assembly?.GetName()?.Version?.ToString() ?? "0.0.0.0";
                System.Console.WriteLine($"Current version: {currentVersion}");
                System.Console.WriteLine($"Server version: {updateInfo?.Version}");
                
                if (updateInfo != null && !string.IsNullOrEmpty(updateInfo.Version))
                {
                    if (IsNewerVersion(updateInfo.Version, currentVersion))
                    {
                        StatusText.Text = "Update available: " + updateInfo.Version;
                        System.Console.WriteLine($"Update found: {updateInfo.Version} (current: {currentVersion})");
                        System.Console.WriteLine($"IsRequired: {updateInfo.IsRequired}");
                        // If the container is not found, no buttons are added and StartRequested
                        // is not raised from this branch.
                        var container = FindName("UpdateButtonContainer") as System.Windows.Controls.StackPanel;
                        if (container != null)
                        {
                            container.Children.Clear();
                            
                            // دکمه به‌روزرسانی
                            var updateBtn = new System.Windows.Controls.Button
                            {
                                Content = updateInfo.IsRequired 
                                    ? $"Update to {updateInfo.Version} (Required)"
                                    : $"Update to {updateInfo.Version}",
                                Style = FindResource("UpdateButtonStyle") as System.Windows.Style,
                                Width = 180,
                                Height = 35,
                                Margin = new System.Windows.Thickness(0, 15, 0, 8)
                            };
                            // Each click resets the bar and runs a full download, verification and
                            // hand-off for the same update info.
                            updateBtn.Click += async (s, e) =>
                            {
                                // Reset progress before each download
                                ProgressBar.Value = 0;
                                await DownloadAndInstallAsync(updateInfo);
                            };
                            container.Children.Add(updateBtn);
                            
                            // دکمه ادامه بدون آپدیت (فقط اگر آپدیت اجباری نباشد)
                            if (!updateInfo.IsRequired)
                            {
                                var skipBtn = new System.Windows.Controls.Button
                                {
                                    Content = "Continue without update",
                                    Style = FindResource("SkipButtonStyle") as System.Windows.Style,
                                    Width = 180,
                                    Height = 32,
                                    Margin = new System.Windows.Thickness(0, 5, 0, 0)
                                };
                                skipBtn.Click += (s, e) => GoToLogin();
                                container.Children.Add(skipBtn);
                            }
                        }
                    }
                    else
                    {
                        StatusText.Text = "No updates available";
                        System.Console.WriteLine($"No update needed - current: {currentVersion}, server: {updateInfo.Version}");
                        // The pause lets the user read the status before the screen moves on.
                        await Task.Delay(2000);
                        GoToLogin();
                    }
                }
                else
                {
                    StatusText.Text = "No updates available";
                    System.Console.WriteLine("Invalid update info from server");
                    await Task.Delay(2000);
                    GoToLogin();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error: " + ex.Message;
                System.Console.WriteLine($"Update check error: {ex.Message}");
                await Task.Delay(2000);
                GoToLogin();
            }
        }

        private bool IsNewerVersion(string serverVersion, string currentVersion)
        {
            try
            {
                // تجزیه نسخه‌ها با فرمت 4 بخشی: major.minor.patch.build
                var serverParts = serverVersion.Split('.');
                var currentParts = currentVersion.Split('.');
                
                System.Console.WriteLine($"Server version parts: {string.Join(", ", serverParts)}");
                System.Console.WriteLine($"Current version parts: {string.Join(", ", currentParts)}");
                
                // اگر تعداد بخش‌ها متفاوت باشد، اضافی را نادیده بگیر
                var normalizedServer = NormalizeVersion(serverVersion);
                var normalizedCurrent = NormalizeVersion(currentVersion);
                
                System.Console.WriteLine($"Normalized server: {normalizedServer}");
                System.Console.WriteLine($"Normalized current: {normalizedCurrent}");
                
                var serverNormalized = normalizedServer.Split('.');
                var currentNormalized = normalizedCurrent.Split('.');
                
                // بررسی هر بخش با مقایسه عددی
                for (int i = 0; i < 4; i++)
                {
                    // Fails for empty, non-numeric or out-of-range parts, e.g. "1.2-beta" or
                    // "1..2", which returns false.
                    if (!int.TryParse(serverNormalized[i], out int serverNum) || 
                        !int.TryParse(currentNormalized[i], out int currentNum))
                    {
                        System.Console.WriteLine($"Invalid version number at position {i}");
                        return false;
                    }
                    
                    System.Console.WriteLine($"Comparing {serverNum} vs {currentNum}");
                    
                    if (serverNum > currentNum)
                    {
                        System.Console.WriteLine("Server version is newer");
                        return true;
                    }
                    else if (serverNum < currentNum)
                    {
                        System.Console.WriteLine("Current version is newer");
                        return false;
                    }
                }
                
                System.Console.WriteLine("Versions are equal");
                return false; // نسخه‌ها یکسان هستند
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Version comparison error: {ex.Message}");
                return false; // در صورت خطا، به‌روزرسانی نکن
            }
        }
        
        private string NormalizeVersion(string version)
        {
            var parts = version.Split('.');
            var normalized = new string[4];
            
            // پر کردن همه بخش‌ها با مقدار پیش‌فرض اگر لازم باشد
            for (int i = 0; i < 4; i++)
            {
                normalized[i] = "0";
            }
            
            // کپی کردن بخش‌های موجود تا 4 بخش
            for (int i = 0; i < Math.Min(parts.Length, 4); i++)
            {
                normalized[i] = parts[i];
            }
            
            return string.Join(".", normalized);
        }

        private void GoToLogin()
        {
            // The bar is set to full before the handler runs, so it reads complete however the
            // screen was left.
            ProgressBar.Value = 100;
            // صدا زدن متد برای تغییر به صفحه ورود
            StartRequested?.Invoke();
        }

        /// <summary>
        /// Builds the same Update and Skip pair as CheckForUpdates, but here the Update button
        /// hands DownloadUrl to the shell, so the system's default handler opens it. No download or
        /// verification happens in this process.
        /// </summary>
        private void ShowUpdateButton(UpdateInfo updateInfo, bool isRequired)
        {
            System.Console.WriteLine($"ShowUpdateButton called - isRequired: {isRequired}");
            var container = FindName("UpdateButtonContainer") as System.Windows.Controls.StackPanel;
            if (container != null)
            {
                container.Children.Clear();
                System.Console.WriteLine("Container found and cleared");

                var updateBtn = new System.Windows.Controls.Button
                {
                    Content = isRequired 
                        ? $"Update to {updateInfo.Version} (Required)"
                        : $"Update to {updateInfo.Version}",
                    Style = FindResource("UpdateButtonStyle") as System.Windows.Style,
                    Width = 160,
                    Height = 35,
                    Margin = new System.Windows.Thickness(0, 15, 0, 8)
                };

                updateBtn.Click += (s, e) =>
                {
                    try
                    {
                        // With UseShellExecute, a URL opens in the default handler; a failure to
                        // start is reported in a message box.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = updateInfo.DownloadUrl,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error opening download link: {ex.Message}", 
                                      "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                container.Children.Add(updateBtn);
                System.Console.WriteLine("Update button added");

                if (!isRequired)
                {
                    System.Console.WriteLine("Adding skip button - update is not required");
                    var skipBtn = new System.Windows.Controls.Button
                    {
                        Content = "Continue without update",
                        Style = FindResource("SkipButtonStyle") as System.Windows.Style,
                        Width = 160,
                        Height = 32,
                        Margin = new System.Windows.Thickness(0, 5, 0, 0)
                    };

                    skipBtn.Click += (s, e) => GoToLogin();
                    container.Children.Add(skipBtn);
                    System.Console.WriteLine("Skip button added");
                }
                else
                {
                    System.Console.WriteLine("Skip button NOT added - update is required");
                }
            }
            else
            {
                System.Console.WriteLine("Container NOT found!");
            }
        }

        // دکمه‌های پنجره
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not hosted in a window, hence the check.
            var win = Window.GetWindow(this);
            if (win != null)
                win.WindowState = WindowState.Minimized;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the hosting window without stopping the timers here.
            var win = Window.GetWindow(this);
            if (win != null)
                win.Close();
        }

        /// <summary>
        /// Both timers can be stopped safely before they were created thanks to the
        /// null-conditional calls; stopping leaves their Tick handlers attached.
        /// </summary>
        public void StopAnimations()
        {
            waveTimer?.Stop();
            loadingTimer?.Stop();
        }
    }
}
