/*
 * Checks a GitHub-style release endpoint for a newer installer, downloads and hash-checks it, and
 * launches it from the service. A timer calls OnTimerTickAsync, which reads settings and calls
 * CheckForUpdatesAsync. That method parses the release JSON, picks an installer asset and caches
 * the result in _latestUpdateInfo. DownloadUpdateAsync reads that cached result, so a check must
 * succeed before a download can start. The download records its state in _currentProgress, and
 * InstallUpdate only proceeds once that state holds a downloaded file path. A watchdog script,
 * launched in the user session before the silent installer, restarts the UI afterwards.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using StartupMonitor.Shared.Models;
using StartupMonitor.Service.Services.Delayed;
using StartupMonitor.Service.Services.Remote;

namespace StartupMonitor.Service.Services.Update
{
    public sealed class GitHubUpdateService : IDisposable
    {
        /// <summary>
        /// Period of the background timer; the first tick comes one minute after
        /// StartBackgroundCheck, then one every 12 hours.
        /// </summary>
        private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromHours(12);

        private readonly JsonDataStore _store;
        private readonly NotificationService _notifications;
        private readonly RemoteNotificationService _remoteNotifications;
        private readonly ILogger<GitHubUpdateService> _logger;
        private readonly HttpClient _httpClient;

        private Timer? _checkTimer;
        private UpdateInfo? _latestUpdateInfo;
        /// <summary>
        /// Guards timer creation, the cached update info, the download cancellation source,
        /// installer launch and disposal.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Last known download state, replaced by a new object at each step; statuses set here are
        /// "Downloading", "Verifying", "Ready" and "Failed". InstallUpdate reads DownloadedFilePath
        /// from it, which is only set on "Ready".
        /// </summary>
        private UpdateProgressInfo _currentProgress = new();
        /// <summary>
        /// Each download gets a new source linked to the caller's token, so starting a download or
        /// disposing the service cancels the one in flight.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        private bool _isDisposed;

        public static Version CurrentVersion
        {
            get
            {
                // Falls back to 1.3.1 when the assembly carries no version.
                return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 3, 1);
            }
        }

        public static string CurrentVersionString
        {
            get
            {
                return $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{Math.Max(0, CurrentVersion.Build)}";
            }
        }

        public GitHubUpdateService(
            JsonDataStore store,
            NotificationService notifications,
            RemoteNotificationService remoteNotifications,
            ILogger<GitHubUpdateService> logger,
            HttpClient? httpClient = null)
        {
            _store = store;
            _notifications = notifications;
            _remoteNotifications = remoteNotifications;
            _logger = logger;

            // A client created here gets a 10-minute pooled connection lifetime, so DNS changes
            // are picked up, and a 15-second connect timeout. Dispose disposes _httpClient whether
            // it was passed in or created here.
            _httpClient = httpClient ?? new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                ConnectTimeout = TimeSpan.FromSeconds(15),
            });

            // The headers are set on the client's defaults, so they also change a client that was
            // passed in.
            ConfigureHttpClientHeaders(_httpClient);
        }

        public void StartBackgroundCheck()
        {
            lock (_lock)
            {
                // Calling this again, or calling it after Dispose, does nothing, so at most one
                // timer exists.
                if (_checkTimer != null || _isDisposed)
                {
                    return;
                }

                // The timer callback cannot propagate exceptions, so OnTimerTickAsync catches
                // everything itself.
                _checkTimer = new Timer(
                    callback: async _ => { await OnTimerTickAsync(); },
                    state: null,
                    dueTime: TimeSpan.FromMinutes(1),
                    period: DefaultCheckInterval);

                _logger.LogInformation("Update check timer initialized (interval: {Interval}).", DefaultCheckInterval);
            }
        }

        private async Task OnTimerTickAsync()
        {
            try
            {
                // Settings are reloaded on every tick, so turning AutoCheckUpdates or
                // AutoDownloadUpdates on or off applies at the next tick without a restart.
                var config = _store.Load();
                if (!config.Settings.AutoCheckUpdates)
                {
                    _logger.LogDebug("AutoCheckUpdates is disabled in settings. Skipping background check.");
                    return;
                }

                _logger.LogInformation("Performing background update check from GitHub Releases...");
                var result = await CheckForUpdatesAsync(isManual: false, CancellationToken.None);

                if (result.Success && result.UpdateInfo != null && result.UpdateInfo.IsUpdateAvailable)
                {
                    var update = result.UpdateInfo;

                    // The skipped version and the remote version are compared with a leading "v"
                    // removed and case ignored, so a skip stored as "v1.4.0" suppresses "1.4.0".
                    if (!string.IsNullOrEmpty(config.Settings.SkippedUpdateVersion) &&
                        string.Equals(config.Settings.SkippedUpdateVersion.TrimStart('v', 'V'), update.Version.TrimStart('v', 'V'), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!update.IsNewerByDate)
                        {
                            _logger.LogInformation("Update v{Version} was skipped by user. Suppressing notifications.", update.Version);
                            return;
                        }
                        else
                        {
                            _logger.LogInformation("Update v{Version} was re-released with newer installer build date ({Date}). Notifying user.",
                                update.Version, update.InstallerDate);
                        }
                    }

                    // The local notification carries only a title string and the
                    // "update_available" action key; the remote notification gets the version,
                    // title and download URL.
                    _notifications.Enqueue(new PipeMessage
                    {
                        Type = "ActionNotice",
                        Payload = JsonSerializer.Serialize(new ActionNoticePayload("Startup Monitor v" + update.Version, "update_available"))
                    });

                    await _remoteNotifications.NotifyUpdateAvailableAsync(update.Version, update.Title, update.DownloadUrl);

                    if (config.Settings.AutoDownloadUpdates)
                    {
                        // Status is read without the lock, so this check only avoids the common
                        // case of starting a second download over one that is running or finished.
                        if (_currentProgress.Status != "Downloading" && _currentProgress.Status != "Ready")
                        {
                            _logger.LogInformation("Auto-downloading update v{Version} in background...", update.Version);
                            // Runs in the background so the tick does not wait for the download.
                            // DownloadUpdateAsync catches its own errors and reports them through
                            // _currentProgress.
                            var _ = Task.Run(async () =>
                            {
                                return await DownloadUpdateAsync(null, CancellationToken.None);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred during periodic background update check.");
            }
        }

        public Task<UpdateCheckResult> CheckForUpdatesAsync(bool isManual, CancellationToken ct)
        {
            // Short form used by the background check; no client version is compared.
            return CheckForUpdatesAsync(isManual, ct, null, null);
        }

        /// <summary>
        /// clientVersionString lets a caller such as the UI ask whether its own version is behind,
        /// and clientBuildDateUtc, when given, replaces the service's build date for that
        /// comparison. Cancellation and errors come back as a result with Success false rather than
        /// as exceptions.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool isManual, CancellationToken ct, string? clientVersionString, DateTime? clientBuildDateUtc = null)
        {
            try
            {
                var settings = _store.GetSettings();
                // The primary URL is tried first. The loop only moves to the fallback when the
                // primary answers 404; any other status from the primary is used as the final
                // response.
                var urlsToTry = new[] { settings.UpdateReleaseUrl, settings.UpdateReleaseFallbackUrl };
                HttpResponseMessage? httpResponse = null;

                for (int i = 0; i < urlsToTry.Length; i++)
                {
                    string url = urlsToTry[i];
                    bool isLast = (i == urlsToTry.Length - 1);

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // ResponseHeadersRead returns as soon as headers arrive, so the status can be
                    // checked before the body is read.
                    var resp = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                    if (resp.StatusCode == System.Net.HttpStatusCode.NotFound && !isLast)
                    {
                        _logger.LogWarning("No releases at {Url} (404 Not Found). Trying fallback {Fallback}...", url, urlsToTry[i + 1]);
                        resp.Dispose();
                        continue;
                    }

                    httpResponse = resp;
                    break;
                }

                if (httpResponse == null)
                {
                    _logger.LogInformation("No releases found on GitHub (404 Not Found). Current version {Current} is considered latest.", CurrentVersionString);
                    return new UpdateCheckResult
                    {
                        Success = true,
                        UpdateInfo = new UpdateInfo
                        {
                            Version = CurrentVersionString,
                            CurrentVersion = CurrentVersionString,
                            ServiceVersion = CurrentVersionString,
                            ClientVersion = clientVersionString,
                            IsUpdateAvailable = false,
                            IsUpdateAvailableForClient = false,
                            Title = "No releases found on GitHub"
                        }
                    };
                }

                // Takes ownership of the chosen response so it is disposed on every return path
                // below.
                using var response = httpResponse;
                // A 404 from the last URL means no release exists there. It is treated as a
                // successful check that reports the current version as latest, not as an error.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogInformation("No releases found on GitHub (404 Not Found). Current version {Current} is considered latest.", CurrentVersionString);
                    return new UpdateCheckResult
                    {
                        Success = true,
                        UpdateInfo = new UpdateInfo
                        {
                            Version = CurrentVersionString,
                            CurrentVersion = CurrentVersionString,
                            ServiceVersion = CurrentVersionString,
                            ClientVersion = clientVersionString,
                            IsUpdateAvailable = false,
                            IsUpdateAvailableForClient = false,
                            Title = "No releases found on GitHub"
                        }
                    };
                }

                if (!response.IsSuccessStatusCode)
                {
                    string errorMsg = $"GitHub API returned {(int)response.StatusCode} {response.ReasonPhrase}";
                    _logger.LogWarning("Update check failed: {Error}", errorMsg);
                    return new UpdateCheckResult { Success = false, ErrorMessage = errorMsg };
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
                var root = doc.RootElement;

                // Each field has a default: a missing tag gives "", a missing name falls back to
                // the tag, and a missing or unparseable published_at becomes the current UTC time.
                string rawTag = root.TryGetProperty("tag_name", out var tagProp) ? tagProp.GetString() ?? "" : "";
                string releaseName = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? rawTag : rawTag;
                string body = root.TryGetProperty("body", out var bodyProp) ? bodyProp.GetString() ?? "" : "";
                DateTime releaseDate = root.TryGetProperty("published_at", out var pubProp) && pubProp.TryGetDateTime(out var dt) ? dt : DateTime.UtcNow;

                var (downloadUrl, fileName, sizeBytes, updatedAt) = FindInstallerAsset(root);
                // The asset's own updated or created time is preferred over the release date.
                DateTime remoteInstallerDate = updatedAt ?? releaseDate;

                // For example, tag "v1.4.0-beta" becomes "1.4.0", which parses to 1.4.0. An empty
                // tag becomes "0.0.0", which never counts as newer.
                string cleanVersion = CleanVersionTag(rawTag);
                Version remoteVersion = ParseSemVer(cleanVersion);

                DateTime localBuildDate = GetLocalBuildDateUtc();
                bool isAvailable = IsUpdateCandidate(remoteVersion, CurrentVersion, remoteInstallerDate, localBuildDate, out bool newerByDate);

                Version? clientVersion = null;
                bool isClientUpdateAvailable = false;
                bool clientIsNewerByDate = false;
                // A blank or unparseable client version leaves isClientUpdateAvailable false, so
                // only the service's own version decides.
                if (!string.IsNullOrWhiteSpace(clientVersionString))
                {
                    try { clientVersion = ParseSemVer(CleanVersionTag(clientVersionString)); } catch { clientVersion = null; }
                    if (clientVersion is not null)
                    {
                        DateTime clientBuildDate = clientBuildDateUtc ?? localBuildDate;
                        isClientUpdateAvailable = IsUpdateCandidate(remoteVersion, clientVersion, remoteInstallerDate, clientBuildDate, out clientIsNewerByDate);
                    }
                }

                // An update is reported when either the service or the client is behind;
                // IsUpdateAvailableForClient keeps the client's part separate.
                bool finalIsAvailable = isAvailable || isClientUpdateAvailable;
                bool finalIsNewerByDate = newerByDate || clientIsNewerByDate;

                // Null when the release body has no hash, in which case DownloadUpdateAsync skips
                // verification.
                string? sha256 = ExtractSha256Checksum(body, root);

                var updateInfo = new UpdateInfo
                {
                    Version = cleanVersion,
                    Title = releaseName,
                    Changelog = body,
                    ReleaseDate = releaseDate,
                    InstallerDate = remoteInstallerDate,
                    InstalledBuildDate = localBuildDate > DateTime.MinValue ? localBuildDate : null,
                    IsNewerByDate = finalIsNewerByDate,
                    DownloadUrl = downloadUrl,
                    FileName = fileName,
                    Sha256 = sha256,
                    SizeBytes = sizeBytes,
                    IsUpdateAvailable = finalIsAvailable,
                    CurrentVersion = CurrentVersionString,
                    ServiceVersion = CurrentVersionString,
                    ClientVersion = clientVersionString,
                    IsUpdateAvailableForClient = isClientUpdateAvailable
                };

                // The cached info is what DownloadUpdateAsync downloads, so each successful check
                // replaces the target of the next download.
                lock (_lock)
                {
                    _latestUpdateInfo = updateInfo;
                }

                // LastUpdateCheckUtc is written only when the release was parsed; 404, error and
                // cancellation paths return earlier without saving it.
                var cfg = _store.Load();
                cfg.Settings.LastUpdateCheckUtc = DateTime.UtcNow;
                _store.Save(cfg);

                _logger.LogInformation("Update check completed. Remote: v{Remote}, Current: v{Current}, Available: {Available}",
                    cleanVersion, CurrentVersionString, finalIsAvailable);

                return new UpdateCheckResult { Success = true, UpdateInfo = updateInfo };
            }
            catch (OperationCanceledException)
            {
                return new UpdateCheckResult { Success = false, ErrorMessage = "Operation cancelled" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for updates from GitHub.");
                return new UpdateCheckResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        public async Task<UpdateProgressInfo> DownloadUpdateAsync(Action<UpdateProgressInfo>? progressCallback, CancellationToken ct)
        {
            UpdateInfo? update;
            // Reading the cached update and replacing the cancellation source under one lock means
            // a second call cancels the first download before starting its own.
            lock (_lock)
            {
                update = _latestUpdateInfo;
                _downloadCts?.Cancel();
                _downloadCts?.Dispose();
                _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            }

            // Runs before any file work: with no prior successful check, or a release without a
            // matching .exe asset, the result is "Failed" and the callback still gets it.
            if (update is null || string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                string err = "No update available to download. Please check for updates first.";
                _currentProgress = new UpdateProgressInfo { Status = "Failed", ErrorMessage = err };
                progressCallback?.Invoke(_currentProgress);
                return _currentProgress;
            }

            var linkedCt = _downloadCts.Token;

            try
            {
                string storageDir = GetUpdateStorageDirectory();
                Directory.CreateDirectory(storageDir);

                // When the asset name is empty, a name is built from the version, for example
                // "StartupMonitorSetup-1.4.0.exe".
                string fileName = string.IsNullOrWhiteSpace(update.FileName)
                    ? $"StartupMonitorSetup-{update.Version}.exe"
                    : update.FileName;

                string targetFilePath = Path.Combine(storageDir, fileName);
                // Data goes to a ".download" file first, so the target path only ever holds a
                // complete file that has passed the hash check when a hash exists. A leftover temp
                // file from an earlier attempt is removed first.
                string tempFilePath = targetFilePath + ".download";

                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                _logger.LogInformation("Starting download of {FileName} from {Url} to {Path}...", fileName, update.DownloadUrl, targetFilePath);

                _currentProgress = new UpdateProgressInfo
                {
                    Status = "Downloading",
                    TotalBytes = update.SizeBytes,
                    BytesDownloaded = 0,
                    Percent = 0
                };
                progressCallback?.Invoke(_currentProgress);

                // EnsureSuccessStatusCode turns an HTTP error into an exception, which the general
                // catch reports as "Failed" with its message.
                using var response = await _httpClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, linkedCt);
                response.EnsureSuccessStatusCode();

                // The Content-Length header is preferred; the asset size from the release JSON is
                // used when the header is missing.
                long totalBytes = response.Content.Headers.ContentLength ?? update.SizeBytes;
                _currentProgress.TotalBytes = totalBytes;

                await using (var contentStream = await response.Content.ReadAsStreamAsync(linkedCt))
                await using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long totalRead = 0;
                    int bytesRead;
                    var speedStopwatch = Stopwatch.StartNew();
                    var lastReport = Stopwatch.StartNew();
                    long lastBytes = 0;

                    // Copies in 64 KB chunks; the same linked token is passed to reads and writes,
                    // so cancellation stops the loop between chunks.
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, linkedCt)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), linkedCt);
                        totalRead += bytesRead;

                        // Progress is reported at most every 250 ms and once more when the byte
                        // count reaches the expected total, which keeps the callback rate low on
                        // fast links.
                        if (lastReport.ElapsedMilliseconds >= 250 || totalRead == totalBytes)
                        {
                            // Speed is the bytes since the last report divided by the seconds
                            // since it, with a 1 ms floor against division by zero. For example,
                            // 2,097,152 bytes in 0.5 s gives 4,194,304 bytes/s.
                            double elapsedSec = Math.Max(0.001, lastReport.Elapsed.TotalSeconds);
                            long speed = (long)((totalRead - lastBytes) / elapsedSec);
                            // Percent uses integer division: 3,276,800 of 10,000,000 bytes gives
                            // 32. An unknown total of 0 gives 0, and the clamp keeps the value
                            // within 0 to 100 if the server sends more than announced.
                            int percent = totalBytes > 0 ? (int)((totalRead * 100) / totalBytes) : 0;

                            _currentProgress = new UpdateProgressInfo
                            {
                                Status = "Downloading",
                                BytesDownloaded = totalRead,
                                TotalBytes = totalBytes,
                                Percent = Math.Clamp(percent, 0, 100),
                                SpeedBytesPerSec = speed
                            };
                            progressCallback?.Invoke(_currentProgress);

                            lastReport.Restart();
                            lastBytes = totalRead;
                        }
                    }
                }

                // Both byte fields are set to the expected total, not to the count actually read.
                _currentProgress = new UpdateProgressInfo
                {
                    Status = "Verifying",
                    BytesDownloaded = totalBytes,
                    TotalBytes = totalBytes,
                    Percent = 100
                };
                progressCallback?.Invoke(_currentProgress);

                if (!string.IsNullOrWhiteSpace(update.Sha256))
                {
                    _logger.LogInformation("Verifying SHA-256 checksum of downloaded file...");
                    string actualHash = await ComputeSha256Async(tempFilePath, linkedCt);

                    // The comparison ignores case because the release hash and the computed hash
                    // are both lowercased, but a hash written in uppercase elsewhere would still
                    // match. On mismatch the temp file is deleted, so no unverified file reaches
                    // the target path.
                    if (!string.Equals(actualHash, update.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(tempFilePath);
                        string err = $"SHA-256 mismatch! Expected {update.Sha256}, got {actualHash}";
                        _logger.LogError("{Error}", err);
                        _currentProgress = new UpdateProgressInfo { Status = "Failed", ErrorMessage = err };
                        progressCallback?.Invoke(_currentProgress);
                        return _currentProgress;
                    }
                    _logger.LogInformation("SHA-256 verified successfully: {Hash}", actualHash);
                }

                // File.Move without overwrite fails when the target exists, so an older copy with
                // the same name is deleted first.
                if (File.Exists(targetFilePath))
                {
                    File.Delete(targetFilePath);
                }
                File.Move(tempFilePath, targetFilePath);

                _currentProgress = new UpdateProgressInfo
                {
                    Status = "Ready",
                    BytesDownloaded = totalBytes,
                    TotalBytes = totalBytes,
                    Percent = 100,
                    DownloadedFilePath = targetFilePath
                };
                progressCallback?.Invoke(_currentProgress);

                _logger.LogInformation("Update package ready for installation: {Path}", targetFilePath);
                return _currentProgress;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Download was cancelled.");
                _currentProgress = new UpdateProgressInfo { Status = "Failed", ErrorMessage = "Download cancelled" };
                progressCallback?.Invoke(_currentProgress);
                return _currentProgress;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download update package.");
                _currentProgress = new UpdateProgressInfo { Status = "Failed", ErrorMessage = ex.Message };
                progressCallback?.Invoke(_currentProgress);
                return _currentProgress;
            }
        }

        public (bool Success, string Message) InstallUpdate()
        {
            // The lock is held for the whole launch, so two callers cannot start the installer at
            // the same time.
            lock (_lock)
            {
                string? filePath = _currentProgress.DownloadedFilePath;
                // DownloadedFilePath is only set when a download reaches "Ready", so this fails
                // until DownloadUpdateAsync has finished and after any later failed or cancelled
                // download.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return (false, "Installer file not found. Please download the update first.");
                }

                try
                {
                    // The watchdog has its own try, so a failure while preparing or launching it
                    // is only logged and the installer is still started.
                    try
                    {
                        string svcBaseDir = AppContext.BaseDirectory;
                        string expectedUiExe = Path.Combine(svcBaseDir, "StartupMonitor.UI.exe");
                        // The UI executable is looked for beside the service first, then beside
                        // the installer file; if neither exists, the service path is still used in
                        // the script.
                        if (!File.Exists(expectedUiExe))
                        {
                            string? installerDir = Path.GetDirectoryName(filePath);
                            if (!string.IsNullOrEmpty(installerDir))
                            {
                                string candidate = Path.Combine(installerDir, "StartupMonitor.UI.exe");
                                if (File.Exists(candidate))
                                {
                                    expectedUiExe = candidate;
                                }
                            }
                        }

                        // Environment.TickCount in the name keeps scripts from repeated installs
                        // from colliding in the temp folder.
                        string watchdogCmd = Path.Combine(Path.GetTempPath(),
                            $"StartupMonitor_UpdateWatchdog_{Environment.TickCount}.cmd");

                        // The script polls once a second for up to 60 seconds for a process named
                        // StartupMonitorSetup*. If it appears, the script waits in 2-second steps
                        // until it exits, then 3 more seconds. It then starts the UI minimized
                        // only if no StartupMonitor.UI.exe is running, and finally deletes its own
                        // file.
                        string watchdogScript =
                            "@echo off\r\n" +
                            "rem Сторожевой скрипт службы для перезапуска UI после фонового обновления\r\n" +
                            "setlocal\r\n" +
                            "for /l %%i in (1,1,60) do (\r\n" +
                            "    tasklist /fi \"imagename eq StartupMonitorSetup*\" | find /i \"StartupMonitorSetup\" >nul && goto found\r\n" +
                            "    timeout /t 1 /nobreak >nul\r\n" +
                            ")\r\n" +
                            "goto launch\r\n" +
                            ":found\r\n" +
                            ":loop\r\n" +
                            "tasklist /fi \"imagename eq StartupMonitorSetup*\" | find /i \"StartupMonitorSetup\" >nul && (\r\n" +
                            "    timeout /t 2 /nobreak >nul\r\n" +
                            "    goto loop\r\n" +
                            ")\r\n" +
                            "timeout /t 3 /nobreak >nul\r\n" +
                            ":launch\r\n" +
                            "tasklist /fi \"imagename eq StartupMonitor.UI.exe\" | find /i \"StartupMonitor.UI.exe\" >nul || start \"\" \"" + expectedUiExe + "\" --minimized\r\n" +
                            "rem Самоудаление временного файла скрипта\r\n" +
                            "(goto) 2>nul & del \"%~f0\"\r\n";

                        File.WriteAllText(watchdogCmd, watchdogScript, System.Text.Encoding.ASCII);

                        string cmdExe = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                        string watchdogCommandLine = $"\"{cmdExe}\" /c \"{watchdogCmd}\"";

                        // The script is started through UserSessionLauncher rather than
                        // Process.Start, and only its success flag and message are used here.
                        var (wdSuccess, wdMsg, _) = UserSessionLauncher.Launch(cmdExe, watchdogCommandLine, _logger);
                        if (wdSuccess)
                        {
                            _logger.LogInformation("Сторож перезапуска UI запущен в сессии пользователя: {Msg}", wdMsg);
                        }
                        else
                        {
                            _logger.LogWarning("Не удалось запустить сторож UI через UserSessionLauncher: {Msg}", wdMsg);
                        }
                    }
                    catch (Exception wdEx)
                    {
                        _logger.LogWarning(wdEx, "Ошибка при подготовке сторожевого скрипта перезапуска UI.");
                    }

                    _logger.LogInformation("Launching silent installer: {Path} /SILENT /NORESTART /SUPPRESSMSGBOXES", filePath);

                    // UseShellExecute with the "runas" verb asks Windows to start the installer
                    // elevated. Process.Start returns without waiting, so success here only means
                    // the process was launched.
                    var psi = new ProcessStartInfo
                    {
                        FileName = filePath,
                        Arguments = "/SILENT /NORESTART /SUPPRESSMSGBOXES",
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    Process.Start(psi);

                    return (true, "Update installer launched successfully.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to launch update installer.");
                    return (false, "Failed to launch installer: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the current object reference without locking; callers see whichever snapshot was
        /// last assigned.
        /// </summary>
        public UpdateProgressInfo GetProgress() => _currentProgress;

        /// <summary>
        /// Null until a check has parsed a release.
        /// </summary>
        public UpdateInfo? GetLatestUpdateInfo() => _latestUpdateInfo;

        private static void ConfigureHttpClientHeaders(HttpClient client)
        {
            // GitHub's API rejects requests without a User-Agent, so one is always set, carrying
            // the service version.
            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("StartupMonitor-Updater", CurrentVersionString));

            // The same client fetches both the release JSON and the binary asset, so both media
            // types are accepted.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        }

        /// <summary>
        /// Trims whitespace and leading v or V, then drops everything from the first dash. For
        /// example, " V2.1.0-rc1" gives "2.1.0". A dash at position 0 is kept, since dashIdx must
        /// be above 0.
        /// </summary>
        public static string CleanVersionTag(string rawTag)
        {
            if (string.IsNullOrWhiteSpace(rawTag))
            {
                return "0.0.0";
            }

            string cleaned = rawTag.Trim().TrimStart('v', 'V');

            int dashIdx = cleaned.IndexOf('-');
            if (dashIdx > 0)
            {
                cleaned = cleaned.Substring(0, dashIdx);
            }

            return cleaned;
        }

        public static Version ParseSemVer(string versionStr)
        {
            if (Version.TryParse(versionStr, out var parsed))
            {
                int build = parsed.Build < 0 ? 0 : parsed.Build;
                int revision = parsed.Revision < 0 ? -1 : parsed.Revision;

                if (revision < 0)
                {
                    return new Version(parsed.Major, parsed.Minor, build);
                }

                return new Version(parsed.Major, parsed.Minor, build, revision);
            }

            var parts = versionStr.Split('.');
            if (parts.Length == 1 && int.TryParse(parts[0], out var major))
            {
                return new Version(major, 0, 0);
            }

            return new Version(0, 0, 0);
        }

        public static int CompareVersions(Version a, Version b)
        {
            int res = a.Major.CompareTo(b.Major);
            if (res != 0) return res;

            res = a.Minor.CompareTo(b.Minor);
            if (res != 0) return res;

            int buildA = a.Build < 0 ? 0 : a.Build;
            int buildB = b.Build < 0 ? 0 : b.Build;
            res = buildA.CompareTo(buildB);
            if (res != 0) return res;

            int revA = a.Revision < 0 ? 0 : a.Revision;
            int revB = b.Revision < 0 ? 0 : b.Revision;
            return revA.CompareTo(revB);
        }

        public static bool IsNewerVersion(Version remote, Version current)
        {
            return CompareVersions(remote, current) > 0;
        }

        /// <summary>
        /// Returns true only when CompareVersions ranks the remote version above the local one;
        /// equal or older remote versions give false.
        /// </summary>
        public static bool IsUpdateCandidate(Version remoteVersion, Version localVersion, DateTime? remoteInstallerDateUtc, DateTime? localBuildDateUtc, out bool isNewerByDate)
        {
            isNewerByDate = false;
            int cmp = CompareVersions(remoteVersion, localVersion);

            if (cmp > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the later of the last-write and creation times of the running executable, so a file
        /// copied with an old timestamp still counts as recent. Without a process path, it tries
        /// the service .exe and then the .dll in the base directory. Any failure, or no file found,
        /// yields DateTime.MinValue.
        /// </summary>
        public static DateTime GetLocalBuildDateUtc()
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    DateTime lastWrite = File.GetLastWriteTimeUtc(exePath);
                    DateTime creation = File.GetCreationTimeUtc(exePath);
                    return lastWrite > creation ? lastWrite : creation;
                }

                string? baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    string svcExe = Path.Combine(baseDir, "StartupMonitor.Service.exe");
                    string svcDll = Path.Combine(baseDir, "StartupMonitor.Service.dll");

                    string? targetFile = File.Exists(svcExe) ? svcExe : (File.Exists(svcDll) ? svcDll : null);
                    if (targetFile != null)
                    {
                        DateTime lastWrite = File.GetLastWriteTimeUtc(targetFile);
                        DateTime creation = File.GetCreationTimeUtc(targetFile);
                        return lastWrite > creation ? lastWrite : creation;
                    }
                }
            }
            catch
            {
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Only assets whose name ends in ".exe" are considered. A name with "StartupMonitor"
        /// scores 10 and "Setup" adds 5, and only a strictly higher score replaces the current
        /// best, so the first of equal scores wins. For example, "Tool.exe" scores 0 and
        /// "StartupMonitorSetup-1.4.0.exe" scores 15, so the latter is chosen. With no .exe asset,
        /// empty values are returned.
        /// </summary>
        public static (string downloadUrl, string fileName, long sizeBytes, DateTime? updatedAt) FindInstallerAsset(JsonElement releaseRoot)
        {
            if (!releaseRoot.TryGetProperty("assets", out var assetsElement) || assetsElement.ValueKind != JsonValueKind.Array)
            {
                return ("", "", 0, null);
            }

            JsonElement? bestAsset = null;
            int bestScore = -1;

            foreach (var asset in assetsElement.EnumerateArray())
            {
                string name = asset.TryGetProperty("name", out var nProp) ? nProp.GetString() ?? "" : "";
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    int score = 0;
                    if (name.Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase)) score += 10;
                    if (name.Contains("Setup", StringComparison.OrdinalIgnoreCase)) score += 5;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestAsset = asset;
                    }
                }
            }

            if (bestAsset.HasValue)
            {
                var asset = bestAsset.Value;
                string name = asset.TryGetProperty("name", out var nProp) ? nProp.GetString() ?? "" : "";
                string url = asset.TryGetProperty("browser_download_url", out var urlProp) ? urlProp.GetString() ?? "" : "";
                // A missing or non-integer size becomes 0, which later leaves the download percent
                // at 0 when the server sends no Content-Length either.
                long size = asset.TryGetProperty("size", out var sProp) && sProp.TryGetInt64(out var s) ? s : 0;

                DateTime? assetUpdated = null;
                // updated_at is preferred over created_at, and both are converted to UTC before
                // they are compared with local build dates.
                if (asset.TryGetProperty("updated_at", out var uProp) && uProp.TryGetDateTime(out var uDt))
                {
                    assetUpdated = uDt.ToUniversalTime();
                }
                else if (asset.TryGetProperty("created_at", out var cProp) && cProp.TryGetDateTime(out var cDt))
                {
                    assetUpdated = cDt.ToUniversalTime();
                }

                return (url, name, size, assetUpdated);
            }

            return ("", "", 0, null);
        }

        public static string? ExtractSha256Checksum(string body, JsonElement releaseRoot)
        {
            // A hash labelled "SHA256:", "SHA-256=" or "hash:" is preferred. Failing that, the
            // first standalone 64-digit hex run anywhere in the body is taken. The result is
            // lowercased to match ComputeSha256Async. releaseRoot is not read.
            if (!string.IsNullOrWhiteSpace(body))
            {
                var match = Regex.Match(body, @"(?:SHA-?256|hash)\s*[:=]\s*([a-fA-F0-9]{64})", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups[1].Value.ToLowerInvariant();
                }

                var bareMatch = Regex.Match(body, @"\b([a-fA-F0-9]{64})\b");
                if (bareMatch.Success)
                {
                    return bareMatch.Groups[1].Value.ToLowerInvariant();
                }
            }

            return null;
        }

        private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
        {
            using var sha256 = SHA256.Create();
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            byte[] hashBytes = await sha256.ComputeHashAsync(stream, ct);
            // Lowercase hex matches the form returned by ExtractSha256Checksum.
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Uses CommonApplicationData\StartupMonitor\Updates, shared across users, and falls back
        /// to a StartupMonitorUpdates folder under the temp path if that folder cannot be resolved.
        /// </summary>
        private static string GetUpdateStorageDirectory()
        {
            try
            {
                string? commonDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrEmpty(commonDataPath))
                {
                    return Path.Combine(commonDataPath, "StartupMonitor", "Updates");
                }
            }
            catch
            {
            }

            return Path.Combine(Path.GetTempPath(), "StartupMonitorUpdates");
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Repeated calls return at once. Disposal stops the timer, cancels any download
                // and disposes the HTTP client, including one passed to the constructor.
                if (_isDisposed) return;
                _isDisposed = true;
                _checkTimer?.Dispose();
                _downloadCts?.Cancel();
                _downloadCts?.Dispose();
                _httpClient.Dispose();
            }
        }
    }
}
