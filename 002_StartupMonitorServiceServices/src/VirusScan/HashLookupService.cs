/*
 * Looks up each startup entry's SHA-256 in an HTTP hash database whose base URL comes from
 * settings, and records the outcome as zone, detection and status fields on the entry.
 * ScanAllAsync is the batch entry point: it allows one run at a time, skips entries this instance
 * has already handled, marks the program's own services Green without a request, and passes the
 * rest to ScanEntryAsync. ScanEntryAsync fills in a missing hash and then calls QueryHashAsync,
 * which maps the HTTP outcome and hands any returned record to ParseResponse. Each entry is saved
 * through the store as soon as it is resolved.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.VirusScan;

public class HashLookupService
{
    private readonly HttpClient _http;
    private readonly JsonDataStore _store;
    private readonly ILogger<HashLookupService> _logger;
    /// <summary>
    /// A count of 1, taken with a zero wait in ScanAllAsync, makes an overlapping batch call return
    /// at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    /// <summary>
    /// Entry ids are only ever added here, so an entry is checked at most once per service
    /// instance. Access is only safe because ScanAllAsync holds _scanLock.
    /// </summary>
    private readonly HashSet<string> _sessionScanned = new(); // не переснимать один раз проверенное

    public HashLookupService(JsonDataStore store, ILogger<HashLookupService> logger)
    {
        // When this timeout expires, the request fails with an OperationCanceledException while ct
        // is not cancelled. The filtered catch in ScanEntryAsync relies on that to log it as a
        // timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _store = store;
        _logger = logger;
    }

    public async Task<bool> ScanEntryAsync(StartupEntry entry, CancellationToken ct = default)
    {
        using var scope = ExecutionProfiler.Measure("Service.HashLookup.ScanEntry");

        // If the hash is missing, the file is hashed in full first. If there is still no hash, the
        // entry is saved as Grey/NoHash and the method returns false.
        if (string.IsNullOrEmpty(entry.SHA256))
        {
            EntryOperations.ResolveAndEnrichEntry(entry, fullHashScan: true);
            if (string.IsNullOrEmpty(entry.SHA256))
            {
                entry.KasperskyZone = "Grey";
                entry.KasperskyFileStatus = "NoHash";
                _store.UpdateEntryReputations([entry]);
                return false;
            }
        }

        try
        {
            var (zone, detection, status) = await QueryHashAsync(entry.SHA256, ct);
            entry.KasperskyZone = zone;
            entry.KasperskyDetection = detection;
            entry.KasperskyFileStatus = status;
            _store.UpdateEntryReputations([entry]);
            // True means that the lookup finished, not that the file is flagged. Grey network and
            // HTTP errors from QueryHashAsync also reach this line.
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("HashLookup: таймаут {Hash}", entry.SHA256);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HashLookup: ошибка {Hash}", entry.SHA256);
        }

        return false;
    }

    private async Task<(string zone, string detection, string status)> QueryHashAsync(string sha256, CancellationToken ct)
    {
        // The hash is appended directly to the configured URL, so the setting must already end
        // where the hash belongs.
        var url = _store.GetSettings().HashLookupUrl + sha256;
        try
        {
            using var response = await _http.GetAsync(url, ct);

            // A hash that is absent from the database is treated as clean.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return ("Green", "", "NotFound");

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("HashLookup: {Code} для {Hash}", response.StatusCode, sha256);
                return ("Grey", "", $"HTTP {(int)response.StatusCode}");
            }

            var body = await response.Content.ReadAsStringAsync(ct);
            // Any successful response body counts as a match. Only invalid JSON turns it into
            // Grey/ParseError.
            return ParseResponse(body);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("HashLookup: запрос не удался для {Hash}: {Msg}", sha256, ex.Message);
            return ("Grey", "", "NetworkError");
        }
    }

    private static (string zone, string detection, string status) ParseResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var source = root.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
            var db     = root.TryGetProperty("db", out var d) ? d.GetString() ?? "" : "";
            var name   = root.TryGetProperty("FileName", out var n) ? n.GetString() ?? "" : "";

            // The first non-empty value is used, in this order: source, then db, then FileName.
            // For example, {"db":"X","FileName":"a.exe"} gives the detection "X".
            var detection = !string.IsNullOrEmpty(source) ? source
                          : !string.IsNullOrEmpty(db) ? db
                          : name;

            return ("Red", detection, "Found");
        }
        catch (JsonException)
        {
            return ("Grey", "", "ParseError");
        }
    }

    public async Task ScanAllAsync(List<StartupEntry> entries, CancellationToken ct = default)
    {
        // Entries skipped because a run is in progress are not queued. The caller has to try again
        // later.
        if (!await _scanLock.WaitAsync(0, ct))
        {
            _logger.LogDebug("HashLookup: сканирование уже выполняется, пропускаю");
            return;
        }

        try
        {
            var toScan = entries.Where(e => !_sessionScanned.Contains(e.Id)).ToList();
            if (toScan.Count == 0) return;

            _logger.LogInformation("HashLookup: начинаю проверку {Count} записей через CIRCL", toScan.Count);
            int ok = 0, noHash = 0;

            foreach (var entry in toScan)
            {
                // Entries left after a break are never added to _sessionScanned, so the next call
                // retries them.
                if (ct.IsCancellationRequested) break;

                // Свои сервисы — всегда Green без запроса
                if (EntryOperations.IsOwnService(entry))
                {
                    _logger.LogInformation("HashLookup: свой сервис {Name} — Green", entry.Name);
                    entry.KasperskyZone = "Green";
                    entry.KasperskyFileStatus = "Trusted";
                    _sessionScanned.Add(entry.Id);
                    _store.UpdateEntryReputations([entry]);
                    ok++;
                    continue;
                }

                var found = await ScanEntryAsync(entry, ct);
                // Entries are marked even when the scan returned false, so failed or hashless
                // entries are not retried in this session.
                _sessionScanned.Add(entry.Id);
                if (found && !string.IsNullOrEmpty(entry.KasperskyZone))
                    ok++;
                else
                    noHash++;
            }

            _logger.LogInformation("HashLookup: проверка завершена — проверено {Ok}, без хеша/недоступно {NoHash}", ok, noHash);
        }
        finally
        {
            // Released in finally so that an exception cannot leave every later batch call
            // skipped.
            _scanLock.Release();
        }
    }
}
