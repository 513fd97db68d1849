/*
 * Downloads an installer from a fixed address, reuses a cached copy when one matches, and starts
 * it with the forwarded arguments before shutting the application down. OnLoaded runs
 * DownloadAndLaunchAsync once the window loads. Each of up to three attempts reads the response
 * headers first and checks the cache by server file name or by content length. Otherwise it
 * streams the body into a unique temp file, validates it and moves it into the cache folder. If
 * every attempt fails, the newest valid cached installer is launched, or an error stays on screen.
 * Closing the window cancels the shared token, and ExitCode stays 1 unless an installer is
 * started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace EldaRix
{
    public partial class BootstrapperWindow : Window
    {
        private const string DownloadUrl = "https://velvalix.com/download_latest";
        /// <summary>
        /// Temp subfolder shared by the download, the cache lookups and the cleanup, so installers
        /// from earlier runs can be reused.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "VelvalixSetup");
        private const int MaxRetries = 3;

        /// <summary>
        /// Created in OnLoaded; the Closing handler uses a null-conditional call because the window
        /// may close before that.
        /// </summary>
        private CancellationTokenSource _cts = null!;

        public bool IsSilent { get; set; }
        /// <summary>
        /// Starts as failure; only LaunchAndExit sets 0, and Program returns this value as the
        /// process exit code.
        /// </summary>
        public int ExitCode { get; private set; } = 1;
        public string[] ForwardedArgs { get; set; } = Array.Empty<string>();

        public BootstrapperWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Cancelling makes pending awaits throw OperationCanceledException, which OnLoaded
            // swallows, so closing ends the work quietly.
            Closing += (_, _) => _cts?.Cancel();
            MouseLeftButtonDown += (_, _) =>
            {
                // DragMove throws when the left button is no longer down; the empty catch keeps
                // that out of the event handler.
                try { DragMove(); } catch { }
            };
        }

        /// <summary>
        /// Being async void, nothing awaits this method, so every exception from the download has
        /// to be handled here.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsSilent)
            {
                Hide();
                WindowState = WindowState.Normal;
            }

            _cts = new CancellationTokenSource();

            try
            {
                await DownloadAndLaunchAsync(_cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Silent runs have no visible window to show an error in, so they end the
                // application with code 1 instead.
                if (IsSilent)
                {
                    ExitCode = 1;
                    Application.Current.Shutdown(1);
                    return;
                }
                ShowError($"Unexpected error: {ex.Message}");
            }
        }

        private async Task DownloadAndLaunchAsync(CancellationToken ct)
        {
            Directory.CreateDirectory(CacheDir);

            // A client and handler are built per call and disposed when the method returns; the
            // 30-minute timeout covers slow, large downloads.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VelvalixSetup/1.0");

            StatusText.Text = "Checking for updates...";
            DownloadProgress.IsIndeterminate = true;

            Exception? lastError = null;

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                if (attempt > 1)
                {
                    StatusText.Text = $"Retrying download (attempt {attempt}/{MaxRetries})...";
                    ErrorText.Visibility = Visibility.Collapsed;
                    DownloadProgress.Value = 0;
                    ProgressDetailText.Text = "";
                    // Waits 2 seconds between attempts; the token lets a window close cut the wait
                    // short.
                    await Task.Delay(2000, ct);
                }

                // A fresh random name per attempt keeps a partial file from colliding with a
                // cached installer or an earlier attempt's leftover.
                string tempPath = Path.Combine(CacheDir, $"downloading_{Guid.NewGuid():N}.tmp");

                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the cache can be
                    // checked before any body bytes are read and the body can be streamed.
                    using (var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        response.EnsureSuccessStatusCode();
                        string? finalFilename = ExtractFilename(response.Content.Headers);
                        long? contentLength = response.Content.Headers.ContentLength;

                        // Smart caching: check if we already have this exact file
                        if (finalFilename != null)
                        {
                            // A cache hit is decided by name and a valid header only; a changed
                            // file served under the same name would not be downloaded again.
                            string cachedPath = Path.Combine(CacheDir, finalFilename);
                            if (File.Exists(cachedPath) && ValidateExe(cachedPath))
                            {
                                StatusText.Text = "Installer is up to date";
                                ProgressDetailText.Text = finalFilename;
                                DownloadProgress.IsIndeterminate = false;
                                DownloadProgress.Value = 100;
                                await LaunchAndExit(cachedPath);
                                return;
                            }
                        }
                        else if (contentLength.HasValue && contentLength.Value > 0)
                        {
                            // No filename from server — check cache by file size
                            string? match = FindCachedExeBySize(contentLength.Value);
                            if (match != null)
                            {
                                StatusText.Text = "Installer is up to date";
                                ProgressDetailText.Text = Path.GetFileName(match);
                                DownloadProgress.IsIndeterminate = false;
                                DownloadProgress.Value = 100;
                                await LaunchAndExit(match);
                                return;
                            }
                        }

                        StatusText.Text = attempt == 1
                            ? "Downloading the latest installer..."
                            : $"Retrying download (attempt {attempt}/{MaxRetries})...";
                        DownloadProgress.IsIndeterminate = false;

                        // Without a server name, the file is stored under the setup pattern with a
                        // UTC date stamp. Server names that don't fit that pattern are not seen by
                        // the cache lookups or the cleanup.
                        string downloadedFilename = finalFilename ?? $"velvalix_setup_{DateTime.UtcNow:yyyyMMdd}.exe";

                        long downloaded = 0;
                        var lastProgressUpdate = DateTime.UtcNow;

                        using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
                        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buffer = new byte[81920];
                            int bytesRead;
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                                downloaded += bytesRead;

                                var now = DateTime.UtcNow;
                                // Progress is pushed at most once every 100 ms so the UI isn't
                                // flooded on every 80 KB chunk.
                                if ((now - lastProgressUpdate).TotalMilliseconds >= 100)
                                {
                                    lastProgressUpdate = now;
                                    UpdateProgress(downloaded, contentLength);
                                }
                            }
                        }

                        // Final update after the loop, because the last chunks may fall inside the
                        // 100 ms throttle window.
                        UpdateProgress(downloaded, contentLength);

                        // The check runs before the move, so a bad download never takes a cache
                        // name and the catch below deletes it.
                        if (!ValidateExe(tempPath))
                        {
                            throw new IOException("Downloaded file is not a valid Windows executable.");
                        }

                        string finalExePath = Path.Combine(CacheDir, downloadedFilename);
                        // File.Move fails when the target exists, so any older file with the same
                        // name is deleted first.
                        if (File.Exists(finalExePath))
                            File.Delete(finalExePath);
                        File.Move(tempPath, finalExePath);

                        // Clean up old cached files
                        CleanOldCacheFiles(downloadedFilename);

                        await LaunchAndExit(finalExePath);
                        return;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Win32Exception)
                {
                    // The installer could not be started: not a download failure
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;

                    // Clean up partial download
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

                    // The last failure shows no error here because the fallback or the final
                    // message below replaces it.
                    if (attempt < MaxRetries)
                    {
                        ShowError($"Download failed: {ex.Message}\nRetrying...");
                    }
                }
            }

            // All retries exhausted — try to use cached file if available
            string? fallbackExe = FindAnyCachedExe();
            if (fallbackExe != null)
            {
                ShowError("Could not download the latest version. Launching previously cached installer.");
                // Pause of 1.5 seconds so the message is visible before the fallback installer
                // starts.
                await Task.Delay(1500, ct);
                await LaunchAndExit(fallbackExe);
                return;
            }

            // No cached file either — show error
            ShowError($"Download failed after {MaxRetries} attempts.\n\n{lastError?.Message}\n\nPlease check your internet connection and try again, or download the installer directly from velvalix.com");
            StatusText.Text = "Download failed";
            FooterText.Text = "You can close this window";

            // In a normal run the window stays open with the error and ExitCode stays 1 until the
            // user closes it.
            if (IsSilent)
            {
                ExitCode = 1;
                Application.Current.Shutdown(1);
            }
        }

        private async Task LaunchAndExit(string exePath)
        {
            StatusText.Text = "Launching installer...";
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Value = 100;

            // All command-line arguments, including the quiet switches, are passed through; the
            // installer runs from the cache folder.
            Process.Start(new ProcessStartInfo(exePath, ForwardedArgs)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath)!
            });

            ExitCode = 0;
            // This delay takes no token, so closing the window during it does not stop the
            // shutdown.
            await Task.Delay(600);
            Application.Current.Shutdown(0);
        }

        // ---- Helpers ----

        private static string? ExtractFilename(HttpContentHeaders headers)
        {
            var disposition = headers.ContentDisposition;
            // Only names ending in .exe are used; the plain filename is preferred over the
            // extended filename* value.
            if (disposition == null) return null;

            var filename = disposition.FileName?.Trim('"', ' ');
            if (!string.IsNullOrEmpty(filename) && filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return SanitizeFilename(filename);

            var filenameStar = disposition.FileNameStar?.Trim('"', ' ');
            if (!string.IsNullOrEmpty(filenameStar) && filenameStar.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return SanitizeFilename(filenameStar);

            return null;
        }

        private static string SanitizeFilename(string name)
        {
            // Path separators are among the invalid characters, so the replaced name cannot point
            // outside the cache folder when combined with it.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        private static bool ValidateExe(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var fi = new FileInfo(path);
                // Files under 102,400 bytes are rejected before the header is read.
                if (fi.Length < 100 * 1024) return false;

                byte[] header = new byte[2];
                using var fs = File.OpenRead(path);
                int read = fs.Read(header, 0, 2);
                // Needs both bytes read and the two-byte executable signature; any I/O error
                // counts as invalid.
                return read == 2 && header[0] == 0x4D && header[1] == 0x5A;
            }
            catch
            {
                return false;
            }
        }

        private static string? FindAnyCachedExe()
        {
            try
            {
                return Directory.EnumerateFiles(CacheDir, "velvalix_setup_*.exe")
                    .Where(f => ValidateExe(f))
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private static void CleanOldCacheFiles(string keepFilename)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(CacheDir, "velvalix_setup_*.exe"))
                {
                    // The just-downloaded file is kept by a case-insensitive name match; files
                    // that cannot be deleted are skipped.
                    if (!Path.GetFileName(f).Equals(keepFilename, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { }
        }

        private static string? FindCachedExeBySize(long expectedSize)
        {
            try
            {
                // Used only when the server sends no file name; for example, a Content-Length of
                // 5,000,000 matches only a cached valid file of exactly 5,000,000 bytes.
                return Directory.EnumerateFiles(CacheDir, "velvalix_setup_*.exe")
                    .Where(f => ValidateExe(f) && new FileInfo(f).Length == expectedSize)
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        // ---- UI helpers ----

        private void UpdateProgress(long downloaded, long? totalBytes)
        {
            // Runs synchronously on the UI thread. Example: 52,428,800 of 104,857,600 bytes shows
            // 50.0 MB / 100.0 MB (50%).
            Dispatcher.Invoke(() =>
            {
                double mb = downloaded / (1024.0 * 1024.0);

                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    double percent = (double)downloaded / totalBytes.Value * 100;
                    double totalMb = totalBytes.Value / (1024.0 * 1024.0);
                    DownloadProgress.IsIndeterminate = false;
                    DownloadProgress.Value = percent;
                    ProgressDetailText.Text = $"{mb:F1} MB / {totalMb:F1} MB  ({percent:F0}%)";
                }
                else
                {
                    // An unknown or zero length switches the bar to indeterminate and shows only
                    // the downloaded megabytes.
                    DownloadProgress.IsIndeterminate = true;
                    ProgressDetailText.Text = $"{mb:F1} MB downloaded";
                }
            });
        }

        private void ShowError(string message)
        {
            Dispatcher.Invoke(() =>
            {
                ErrorText.Text = message;
                ErrorText.Visibility = Visibility.Visible;
            });
        }

        private void Footer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the site in the default browser; failures are ignored.
                Process.Start(new ProcessStartInfo("https://velvalix.com") { UseShellExecute = true });
            }
            catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises the Closing event, which cancels any download in progress.
            Close();
        }
    }
}
