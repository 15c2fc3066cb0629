/*
 * Looks up the reputation of startup entries by SHA256 hash through the OpenTIP hash-search
 * endpoint and writes the returned zone, file status and detection name back onto each entry.
 * ScanAllAsync walks a list, skips entries already handled in this session or with a usable cached
 * result, and passes the rest to ScanEntryCoreAsync. ScanEntryCoreAsync queries through
 * QueryKasperskyHashAsync, which uses ParseKasperskyResponse, the same parser TestConnectionAsync
 * uses. Batch results are saved to the JsonDataStore in one call at the end, while a single-entry
 * scan saves right away. A semaphore keeps one batch running at a time.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.VirusScan;

/// <summary>
/// Проверка записей автозагрузки по хешам через Kaspersky OpenTIP API.
/// Хеш вычисляется ВСЕГДА SHA256 — OpenTIP поддерживает только этот формат.
/// API-ключ передаётся через HTTP-заголовок x-api-key (GET /api/v1/search/hash?request={sha256}).
/// Рабочий URL: https://opentip.kaspersky.com/api/v1/search/hash
/// </summary>
public class KasperskyScanService
{
    private readonly HttpClient _http;
    private readonly JsonDataStore _store;
    private readonly ILogger<KasperskyScanService> _logger;

    /// <summary>
    /// Fixed hash that TestConnectionAsync queries; only the HTTP status and the parsed zone and
    /// status are used from the reply.
    /// </summary>
    private const string TestVerificationHash = "308caeee4c0706a8ab67c5e0aa0ac21926239711c5017561be97e0c9dfbb01f3";

    /// <summary>
    /// Held for the whole of ScanAllAsync; a second batch that finds it taken returns at once
    /// rather than waiting.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    /// <summary>
    /// Entry IDs handled during this service instance's lifetime, whatever the outcome, so they are
    /// not queried again by later batches. It is only touched while _scanLock is held.
    /// </summary>
    private readonly HashSet<string> _sessionScanned = [];

    public KasperskyScanService(
        JsonDataStore store,
        ILogger<KasperskyScanService> logger,
        HttpClient? httpClient = null)
    {
        _store = store;
        _logger = logger;
        // An injected client is used as given; the fallback client's 10-second timeout shows up as
        // the OperationCanceledException handled in the timeout catch blocks.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Проверяет подключение и валидность API-ключа.
    /// Выполняет тестовый запрос на известный SHA256 — OpenTIP возвращает Green/NotFound.
    /// Реальный endpoint: GET https://opentip.kaspersky.com/api/v1/search/hash?request={sha256}
    /// </summary>
    public async Task<KasperskyTestResult> TestConnectionAsync(
        string apiKey,
        string? apiUrl = null,
        CancellationToken ct = default)
    {
        // Blank keys fail here without any network call.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new KasperskyTestResult
            {
                Success = false,
                Message = "API-токен Kaspersky OpenTIP не указан."
            };
        }

        // Removing trailing slashes lets the query string attach directly, so a custom "…/hash/"
        // becomes "…/hash?request=…".
        var baseUrl = string.IsNullOrWhiteSpace(apiUrl)
            ? "https://opentip.kaspersky.com/api/v1/search/hash"
            : apiUrl.TrimEnd('/');

        // Проверка путём запроса к тестовому хешу (SHA256)
        var url = $"{baseUrl}?request={TestVerificationHash}";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("x-api-key", apiKey.Trim());
            req.Headers.TryAddWithoutValidation("User-Agent", "StartupMonitor/1.0");

            using var resp = await _http.SendAsync(req, ct);

            // 401 and 403 get their own message because they point to a bad token rather than a
            // server fault.
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                return new KasperskyTestResult
                {
                    Success = false,
                    Message = $"Ошибка авторизации (HTTP {(int)resp.StatusCode}). Проверьте правильность API-токена."
                };
            }

            if (!resp.IsSuccessStatusCode)
            {
                return new KasperskyTestResult
                {
                    Success = false,
                    Message = $"Сервер вернул ошибку: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}"
                };
            }

            var json = await resp.Content.ReadAsStringAsync(ct);
            // Any 2xx reply counts as success, even if its body fails to parse; the parser then
            // reports Grey/ParseError as the zone and status.
            var result = ParseKasperskyResponse(json);

            return new KasperskyTestResult
            {
                Success = true,
                Message = "Подключение успешно установлено. API-токен действителен.",
                Zone = result.Zone,
                Status = result.FileStatus
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation the caller asked for is passed on rather than reported as a failed
            // test.
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is treated as an HTTP timeout.
            return new KasperskyTestResult
            {
                Success = false,
                Message = "Таймаут ожидания ответа от сервера Kaspersky OpenTIP (10с)."
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "KasperskyScanService: ошибка при тестовом запросе");
            return new KasperskyTestResult
            {
                Success = false,
                Message = $"Ошибка сетевого подключения: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Проверяет одну запись. Возвращает true, если результат получен.
    /// </summary>
    public Task<bool> ScanEntryAsync(StartupEntry entry, CancellationToken ct = default)
    {
        // persist is true, so the store is updated straight after this one entry.
        return ScanEntryCoreAsync(entry, ct, persist: true);
    }

    /// <summary>
    /// Проверяет все указанные записи последовательно.
    /// </summary>
    public async Task ScanAllAsync(List<StartupEntry> entries, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        using var scope = ExecutionProfiler.Profile("Service.KasperskyScan");
        using var serviceScope = ExecutionProfiler.Measure("Service.Kaspersky.ScanAll");

        // A zero timeout makes this a try-acquire: false means another batch holds the lock.
        if (!await _scanLock.WaitAsync(0, ct))
        {
            _logger.LogDebug("KasperskyScanService: сканирование уже выполняется, пропускаю");
            return;
        }

        // Gathers the entries whose fields changed; the finally block saves them all in one store
        // call, including after a cancel, an early return or an exception.
        var refreshedEntries = new List<StartupEntry>();
        try
        {
            var settings = _store.GetSettings();
            // Returning here still runs the finally block, which saves an empty list and releases
            // the lock.
            if (!settings.KasperskyEnabled || string.IsNullOrWhiteSpace(settings.KasperskyApiKey))
                return;

            // For example, if IDs A and B were handled earlier and the list holds A, B and C, only
            // C is checked.
            var toScan = entries.Where(e => !_sessionScanned.Contains(e.Id)).ToList();
            if (toScan.Count == 0) return;

            _logger.LogInformation(
                "KasperskyScanService: начинаю проверку {Count} записей",
                toScan.Count);

            var ok = 0;
            var noHash = 0;

            foreach (var entry in toScan)
            {
                // Stopping here keeps the results gathered so far; the finally block still saves
                // them.
                if (ct.IsCancellationRequested) break;

                // Own service is verified by identity, not OpenTIP.
                if (EntryOperations.IsOwnService(entry))
                {
                    // These values match what ScanEntryCoreAsync sets for the service's own entry,
                    // so both paths produce the same result.
                    entry.KasperskyZone = "Green";
                    entry.KasperskyFileStatus = "Trusted";
                    entry.KasperskyDetection = "";
                    _sessionScanned.Add(entry.Id);
                    refreshedEntries.Add(entry);
                    ok++;
                    continue;
                }

                // A Green/NotFound pair is treated as having no real verdict, so the entry is
                // queried again even though it has a zone.
                var resultUnavailable = entry.KasperskyZone == "Green" && entry.KasperskyFileStatus == "NotFound";
                // An entry is skipped as cached only if it has a zone, a hash, a status other than
                // NoHash, and is not in the Green/NotFound case. Skipped entries are not re-saved
                // because nothing on them changed.
                if (!string.IsNullOrEmpty(entry.KasperskyZone) &&
                    !string.IsNullOrEmpty(entry.SHA256) &&
                    entry.KasperskyFileStatus != "NoHash" &&
                    !resultUnavailable)
                {
                    _sessionScanned.Add(entry.Id);
                    ok++;
                    continue;
                }

                // persist is false so that batch results are saved together in the finally block
                // and not once per entry.
                var scanned = await ScanEntryCoreAsync(entry, ct, persist: false);
                refreshedEntries.Add(entry);

                // Failed queries, timeouts, a disabled setting and missing hashes all count toward
                // noHash.
                if (scanned && !string.IsNullOrEmpty(entry.KasperskyZone))
                    ok++;
                else
                    noHash++;

                // The entry is marked even when the query failed, so it is not retried until a new
                // service instance starts.
                _sessionScanned.Add(entry.Id);
                // Adds 350 ms between entries that went through the query path; a cancel during
                // the wait throws and ends the loop.
                await Task.Delay(350, ct);
            }

            _logger.LogInformation(
                "KasperskyScanService: проверка завершена — проверено {Ok}, без хеша/ошибок {NoHash}",
                ok, noHash);
        }
        finally
        {
            try
            {
                _store.UpdateEntryReputations(refreshedEntries);
            }
            finally
            {
                // The nested finally releases the lock even if saving the reputations throws.
                _scanLock.Release();
            }
        }
    }

    /// <summary>
    /// Один HTTP GET к OpenTIP по SHA256.
    /// Endpoint: GET https://opentip.kaspersky.com/api/v1/search/hash?request={sha256}
    /// Заголовок: x-api-key: {apiKey}
    /// </summary>
    private async Task<KasperskyResult?> QueryKasperskyHashAsync(
        string sha256,
        string apiKey,
        string apiUrl,
        CancellationToken ct)
    {
        var url = $"{apiUrl}?request={sha256}";

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("x-api-key", apiKey.Trim());
        req.Headers.TryAddWithoutValidation("User-Agent", "StartupMonitor/1.0");

        using var resp = await _http.SendAsync(req, ct);

        // A 404 from the service means the hash is unknown; it becomes Grey/NotFound with IsFound
        // false.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return new KasperskyResult { Zone = "Grey", FileStatus = "NotFound", DetectionName = "", IsFound = false };

        if (resp.StatusCode == HttpStatusCode.Unauthorized ||
            resp.StatusCode == HttpStatusCode.Forbidden)
        {
            _logger.LogWarning(
                "KasperskyScanService: ошибка авторизации API (HTTP {Code})", (int)resp.StatusCode);
            // null tells ScanEntryCoreAsync that nothing was learned, so it leaves the entry's
            // fields unchanged.
            return null;
        }

        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "KasperskyScanService: HTTP {Code} для хеша {Hash}", (int)resp.StatusCode, sha256);
            return null;
        }

        var json = await resp.Content.ReadAsStringAsync(ct);
        return ParseKasperskyResponse(json);
    }

    /// <summary>
    /// Конвертирует JSON OpenTIP v1 в KasperskyResult.
    /// Формат ответа OpenTIP v1 (GET /api/v1/search/hash):
    ///   {
    ///     "Zone": "Red" | "Yellow" | "Green" | "Grey",
    ///     "FileGeneralInfo": { "FileStatus": "Malware" | "Adware" | "Ransomware", "Signer": "...", "HitsCount": 1234 },
    ///     "DetectionsInfo": [ { "Zone": "Red", "DetectionName": "...", "DescriptionUrl": "https://..." } ]
    ///   }
    /// При ошибке разбора JSON — Grey/ParseError.
    /// </summary>
    public static KasperskyResult? ParseKasperskyResponse(string json)
    {
        try
        {
            // Malformed JSON throws JsonException, which is caught below.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;

            // A missing Zone, or a JSON null in it, defaults to Grey.
            var zone = r.TryGetProperty("Zone", out var zEl)
                ? zEl.GetString() ?? "Grey"
                : "Grey";

            var fileStatus = "";
            var hitsCount = (int?)null;
            var signer = (string?)null;

            // FileStatus, HitsCount and Signer are read only when FileGeneralInfo is an object;
            // each one may be missing on its own.
            if (r.TryGetProperty("FileGeneralInfo", out var fi) &&
                fi.ValueKind == JsonValueKind.Object)
            {
                if (fi.TryGetProperty("FileStatus", out var fsEl))
                    fileStatus = fsEl.GetString() ?? "";
                if (fi.TryGetProperty("HitsCount", out var hEl) && hEl.TryGetInt32(out var h))
                    hitsCount = h;
                if (fi.TryGetProperty("Signer", out var sgEl))
                    signer = sgEl.GetString();
            }

            var detection = "";
            string? descriptionUrl = null;

            if (r.TryGetProperty("DetectionsInfo", out var di) &&
                di.ValueKind == JsonValueKind.Array)
            {
                // The first detection with zone Red wins; if there is none, the first element is
                // used. For example, [Yellow A, Red B] gives B, and [Yellow A, Grey C] gives A.
                JsonElement? best = null;
                foreach (var det in di.EnumerateArray())
                {
                    if (det.TryGetProperty("Zone", out var dz) && dz.GetString() == "Red")
                    {
                        best = det;
                        break;
                    }
                    best ??= det;
                }

                if (best.HasValue)
                {
                    if (best.Value.TryGetProperty("DetectionName", out var dn))
                        detection = dn.GetString() ?? "";
                    if (best.Value.TryGetProperty("DescriptionUrl", out var du))
                        descriptionUrl = du.GetString();
                }
            }

            // A blank status is filled in from the zone: Red becomes Malware, and an unknown or
            // Grey zone becomes "Not categorized".
            if (string.IsNullOrWhiteSpace(fileStatus))
            {
                fileStatus = zone switch
                {
                    "Green" => "Clean",
                    "Red" => "Malware",
                    "Yellow" => "Adware",
                    _ => "Not categorized"
                };
            }

            return new KasperskyResult
            {
                Zone = zone,
                DetectionName = detection,
                FileStatus = fileStatus,
                HitsCount = hitsCount,
                Signer = signer,
                DescriptionUrl = descriptionUrl,
                IsFound = true
            };
        }
        catch (JsonException)
        {
            // A parse failure returns a result rather than null, so callers still set a
            // Grey/ParseError verdict on the entry.
            return new KasperskyResult
            {
                Zone = "Grey",
                FileStatus = "ParseError",
                IsFound = false
            };
        }
    }

    /// <summary>
    /// Returns true only when a verdict was set: either the service's own entry or a non-null query
    /// result. Returning false with the fields left unchanged means the settings blocked the query
    /// or the request failed. A missing hash returns false and sets Grey/NoHash.
    /// </summary>
    private async Task<bool> ScanEntryCoreAsync(StartupEntry entry, CancellationToken ct, bool persist)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using var scope = ExecutionProfiler.Measure("Service.Kaspersky.ScanEntry");

        // The service's own entry is marked Trusted without reading settings or making a network
        // call.
        if (EntryOperations.IsOwnService(entry))
        {
            entry.KasperskyZone = "Green";
            entry.KasperskyFileStatus = "Trusted";
            entry.KasperskyDetection = "";
            if (persist)
                _store.UpdateEntryReputations([entry]);
            return true;
        }

        if (string.IsNullOrEmpty(entry.SHA256))
        {
            // Tries to compute the hash from the entry's file before giving up; a second check
            // decides whether that worked.
            EntryOperations.ResolveAndEnrichEntry(entry, true);
            if (string.IsNullOrEmpty(entry.SHA256))
            {
                entry.KasperskyZone = "Grey";
                entry.KasperskyFileStatus = "NoHash";
                entry.KasperskyDetection = "";
                if (persist)
                    _store.UpdateEntryReputations([entry]);
                return false;
            }
        }

        // Settings are read on each call, so changes take effect without restarting the service.
        var settings = _store.GetSettings();
        if (!settings.KasperskyEnabled)
        {
            _logger.LogDebug("KasperskyScanService: проверка отключена в настройках");
            return false;
        }

        var apiKey = settings.KasperskyApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _logger.LogWarning("KasperskyScanService: API-токен не настроен");
            return false;
        }

        // Uses the same default and trailing-slash rule as TestConnectionAsync.
        var apiUrl = string.IsNullOrWhiteSpace(settings.KasperskyApiUrl)
            ? "https://opentip.kaspersky.com/api/v1/search/hash"
            : settings.KasperskyApiUrl.TrimEnd('/');

        try
        {
            var result = await QueryKasperskyHashAsync(entry.SHA256, apiKey, apiUrl, ct);
            // A null result means an auth or HTTP error that has already been logged; control
            // falls through to return false.
            if (result is not null)
            {
                entry.KasperskyZone = result.Zone;
                entry.KasperskyDetection = result.DetectionName;
                entry.KasperskyFileStatus = result.FileStatus;
                if (persist)
                    _store.UpdateEntryReputations([entry]);
                return true;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is passed on so that ScanAllAsync stops.
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout is only logged; the entry keeps its earlier reputation.
            _logger.LogWarning(
                "KasperskyScanService: таймаут запроса для {Name} ({Hash})",
                entry.Name, entry.SHA256);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "KasperskyScanService: сбой запроса для {Name} ({Hash})",
                entry.Name, entry.SHA256);
        }

        return false;
    }
}
