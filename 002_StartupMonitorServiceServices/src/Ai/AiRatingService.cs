/*
 * Rates startup entries and outgoing network connections by sending prompts to a chat-completions
 * endpoint and turning the model's JSON reply into a StartupRating or a four-string evaluation
 * tuple. Startup ratings pass through RatingsCache: the prefetch paths first check it, copy
 * ratings across entries that share a SHA256, then call FetchRatingAsync and store each non-null
 * result, which Set also copies onto the matching stored entry. The key, endpoint, model and UI
 * language sit in mutable fields that the Update methods replace, and the requests built here read
 * them when they are sent. Network evaluations use their own in-memory dictionary and a cooldown
 * timestamp, which ForceFetchRatingAsync clears. A static semaphore keeps bulk prefetches from
 * overlapping, even across instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Ai;

/// <summary>
/// Получает AI-оценку программы через OpenAI-совместимый API (Groq, OpenAI, OpenRouter, локальный Ollama).
/// </summary>
public partial class AiRatingService : IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this instance; Dispose releases it, and requests
    /// sent after that throw.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Both prefetch paths and GetCached read through it, and every rating that reaches Set is also
    /// copied onto the matching stored entry.
    /// </summary>
    private readonly RatingsCache _cache;
    private readonly ILogger<AiRatingService> _logger;

    /// <summary>
    /// Static, so it is shared by every instance: a second PrefetchAllAsync call, on this or
    /// another instance, returns at once while the first still runs instead of queueing behind it.
    /// </summary>
    private static readonly SemaphoreSlim _prefetchLock = new(1, 1);
    private static readonly Random _jitter = new();
    /// <summary>
    /// Only the exact value "ru" selects Russian in BuildPrompt, so "ru-RU" or "en" both produce
    /// the English template.
    /// </summary>
    private string _uiLang;

    /// <summary>
    /// Ключ API. Если пуст — API вызовы пропускаются.
    /// Обновляется при переключении пользователем.
    /// </summary>
    private string _apiKey;

    /// <summary>Момент, до которого действует пауза после ответа 429 (Rate Limit).</summary>
    private DateTime _cooldownUntil = DateTime.MinValue;
    private const int CooldownMinutes = 5;

    /// <summary>Активный URL API-эндпоинта (Groq по умолчанию, но настраивается для локального Ollama/GigaChat и т.д.).</summary>
    private string _apiUrl = "https://api.groq.com/openai/v1/chat/completions";

    /// <summary>Активная модель для запросов (например "openai/gpt-oss-120b" или "llama3.2:1b").</summary>
    private string _model = "openai/gpt-oss-120b";

    /// <summary>
    /// Read once per process and inserted into both prompt builders as the OS line.
    /// </summary>
    private static readonly string WindowsVersion = RuntimeInformation.OSDescription;

    /// <summary>
    /// A blank uiLang falls back to "ru"; a blank apiUrl or model keeps the field default, and
    /// non-blank values are trimmed. The key is stored exactly as given, even when empty.
    /// </summary>
    public AiRatingService(RatingsCache cache, ILogger<AiRatingService> logger, string apiKey, string uiLang = "ru", string? apiUrl = null, string? model = null)
    {
        _http = new HttpClient();
        // Added to the client's default headers, so every request sent through it carries this
        // User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("StartupMonitor/2.0");
        _cache = cache;
        _logger = logger;
        _apiKey = apiKey;
        _uiLang = string.IsNullOrWhiteSpace(uiLang) ? "ru" : uiLang;
        if (!string.IsNullOrWhiteSpace(apiUrl)) _apiUrl = apiUrl.Trim();
        if (!string.IsNullOrWhiteSpace(model)) _model = model.Trim();
    }

    public void UpdateUiLang(string? uiLang)
    {
        // Blank values are ignored, so the current language stays; an equal value changes nothing.
        if (!string.IsNullOrWhiteSpace(uiLang) && uiLang != _uiLang)
        {
            _uiLang = uiLang;
        }
    }

    /// <summary>Обновить API-ключ (при смене пользователем в UI).</summary>
    public void UpdateApiKey(string apiKey)
    {
        _apiKey = apiKey;
    }

    /// <summary>
    /// The key is always replaced, even by an empty string, which turns off calls to remote
    /// endpoints. URL and model change only for non-blank values, so this method cannot reset them
    /// to the defaults.
    /// </summary>
    public void UpdateConfig(string apiKey, string? apiUrl = null, string? model = null)
    {
        _apiKey = apiKey;
        if (!string.IsNullOrWhiteSpace(apiUrl)) _apiUrl = apiUrl.Trim();
        if (!string.IsNullOrWhiteSpace(model)) _model = model.Trim();
    }

    private static bool IsLocalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return url.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("0.0.0.0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Возвращает закэшированную оценку без сетевого запроса.</summary>
    public StartupRating? GetCached(StartupEntry entry) => _cache.Get(entry);

    /// <summary>Асинхронно подгружает рейтинг в фоне. Кэшированные записи пропускаются.</summary>
    public async Task PrefetchAsync(StartupEntry entry)
    {
        // Если IFEO-шлюз уже проставил high-confidence оценку в CollectAndEnrichAsync —
        // не дёргаем AI ради файла, который и так точно в блоклисте. Оценка не
        // перезатирается — UploadRatingsAsync её выгрузит.
        if (entry.AiRating > 0)
            return;

        // A live cache hit skips the request. A rating stored on the entry by an earlier run was
        // already handled by the AiRating check above.
        if (_cache.Get(entry) is not null)
            return;

        // Without a key, a remote endpoint is skipped; a local URL is still called.
        if (string.IsNullOrWhiteSpace(_apiKey) && !IsLocalUrl(_apiUrl))
            return; // без ключа API не работает (за исключением локального сервера)

        // Null results are not cached, so a later prefetch of the same entry tries again.
        var result = await FetchRatingAsync(entry);
        if (result is not null)
            _cache.Set(entry, result);
    }

    /// <summary>
    /// Принудительно опрашивает AI немедленно, игнорируя активный Circuit Breaker / сетевое охлаждение.
    /// Полезно при ручном запросе анализа пользователем (например кнопка "Проверить соединение" 
    /// или переоценка отдельной записи), так как фоновых префетчей может не произойти по таймеру.
    /// </summary>
    public async Task<StartupRating?> ForceFetchRatingAsync(StartupEntry entry)
    {
        // Clearing the network cooldown and its error counter reopens the circuit for later calls.
        // The rate-limit timestamp _cooldownUntil is left as it is.
        _networkCooldownUntil = DateTime.MinValue;
        _consecutiveNetworkErrors = 0;

        _logger.LogInformation("ForceFetchRatingAsync: немедленный запрос к AI для {Name} ({Model})",
            entry.Name, _model);

        // Unlike PrefetchAsync, this skips the cache lookup and the key check.
        var result = await FetchRatingAsync(entry);
        if (result is not null)
        {
            // Set overwrites any cached rating for the same key and the stored entry's AI fields.
            _cache.Set(entry, result);
            _logger.LogInformation("ForceFetchRatingAsync: успешно получен рейтинг {Score} для {Name}",
                result.Score, entry.Name);
        }
        else
        {
            _logger.LogWarning("ForceFetchRatingAsync: AI не вернул рейтинг для {Name}", entry.Name);
        }
        return result;
    }

    /// <summary>Тестирует соединение с API без сохранения в кэш или записи в состояние сервиса.</summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(string? apiKey, string? apiUrl, string? model)
    {
        // Each argument overrides the configured value only when supplied. A blank URL or model
        // falls back to the field. A null key falls back to _apiKey, but a non-null key is used
        // even if it is blank after trimming.
        var url = string.IsNullOrWhiteSpace(apiUrl) ? _apiUrl : apiUrl.Trim();
        var mdl = string.IsNullOrWhiteSpace(model) ? _model : model.Trim();
        var key = apiKey?.Trim() ?? _apiKey;

        if (string.IsNullOrWhiteSpace(key) && !IsLocalUrl(url))
        {
            // Every outcome, including exceptions, comes back as a result tuple, never as a throw.
            return (false, "API-ключ не указан");
        }

        try
        {
            // Minimal one-message request. Only the HTTP status decides success; the reply body is
            // not parsed.
            var payload = new
            {
                model = mdl,
                messages = new[]
                {
                    new { role = "user", content = "Respond with JSON: {\"status\": \"ok\"}" }
                },
                temperature = 0.1,
                max_tokens = 400
            };

            var requestJson = JsonSerializer.Serialize(payload);
            using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            // A real key wins. With no key, a local URL gets a placeholder bearer token; a remote
            // URL never reaches this point because of the check above.
            if (!string.IsNullOrWhiteSpace(key))
            {
                request.Headers.Add("Authorization", $"Bearer {key}");
            }
            else if (IsLocalUrl(url))
            {
                request.Headers.Add("Authorization", "Bearer ollama");
            }

            request.Content = content;

            // A cancellation after 20 seconds surfaces as TaskCanceledException, which the first
            // catch reports as a timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // SendAsync returns for any status code; only transport failures and the timeout
            // throw.
            var response = await _http.SendAsync(request, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                return (true, $"Соединение успешно! Модель '{mdl}' активна.");
            }

            // The body is read only for failures, so the generic message can show the server's own
            // text. Both 401 and 403 are reported as a wrong key.
            var body = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return (false, $"Ошибка авторизации ({response.StatusCode}): неверный API-ключ");
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (false, $"Эндпоинт или модель '{mdl}' не найдены (404)");
            }
            else if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return (false, "Превышен лимит запросов API (429 Rate Limit)");
            }
            return (false, $"Ошибка сервера {(int)response.StatusCode}: {body}");
        }
        catch (TaskCanceledException)
        {
            return (false, "Превышено время ожидания ответа (таймаут 20 сек)");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Сетевая ошибка: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Ошибка: {ex.Message}");
        }
    }

    /// <summary>
    /// Последовательно запрашивает оценки для всех записей.
    /// Дубликаты по хешу выполняются только один раз.
    /// </summary>
    public async Task PrefetchAllAsync(List<StartupEntry> entries)
    {
        // The profiling scope opens before the semaphore check, so a skipped call is measured too.
        using var profile = ExecutionProfiler.Measure("Service.Ai.PrefetchAll");

        // With a zero timeout, a held semaphore makes this call return at once and do nothing. The
        // finally below runs, and releases, only after a successful wait.
        if (!await _prefetchLock.WaitAsync(0)) return;
        try
        {
            // Первичная синхронизация кэша: если одна из записей с данным SHA256 уже имеет кэш,
            // скопировать его всем остальным записям с тем же SHA256 (не запрашивая AI повторно)
            var grouped = entries
                .Where(e => !string.IsNullOrEmpty(e.SHA256))
                .GroupBy(e => e.SHA256, StringComparer.OrdinalIgnoreCase);

            // Example: three entries share a SHA256, compared case-insensitively, and one has a
            // cached rating. Each of the other two gets a new StartupRating with the same four
            // fields, and Set also writes it onto their stored entries. Entries with an empty
            // SHA256 are not grouped.
            foreach (var group in grouped)
            {
                // Get runs once here and again below. The second result is checked because it can
                // be null if the rating expired in between.
                var cachedEntry = group.FirstOrDefault(e => _cache.Get(e) is not null);
                if (cachedEntry is not null)
                {
                    var cachedRating = _cache.Get(cachedEntry);
                    if (cachedRating is not null)
                    {
                        foreach (var unratedEntry in group.Where(e => _cache.Get(e) is null))
                        {
                            // Создаем копию оценки для каждой записи, чтобы у каждой была своя зона
                            _cache.Set(unratedEntry, new Shared.Models.StartupRating
                            {
                                Score = cachedRating.Score,
                                Category = cachedRating.Category,
                                Risk = cachedRating.Risk,
                                Recommendation = cachedRating.Recommendation
                            });
                        }
                    }
                }
            }

            // The SHA256 sync above runs even when remote calls are off, because it sends no
            // request.
            if (string.IsNullOrWhiteSpace(_apiKey) && !IsLocalUrl(_apiUrl))
            {
                _logger.LogDebug("AI-рейтинг отключён: не задан API-ключ");
                return;
            }

            // Собираем только записи без кэша (после синхронизации кэша по SHA256)
            var unrated = entries.Where(e => _cache.Get(e) is null).ToList();

            // Entries rated in this run's cache, by the SHA256 sync or by ratings stored on the
            // entries all count, so a fully rated list sends no requests at all.
            if (unrated.Count == 0)
            {
                _logger.LogInformation("AI-рейтинг: все {Count} записей оценены", entries.Count);
                return;
            }

            _logger.LogInformation("AI API ({Url}): оцениваю {Count}/{Total} записей через {Model}",
                _apiUrl, unrated.Count, entries.Count, _model);

            // These counters feed both the progress log every ten entries and the final summary.
            int ok = 0, err = 0;

            // Последовательная обработка для строгого соблюдения лимитов (избегаем 429 rate limit)
            foreach (var entry in unrated)
            {
                // Пропускаем если кэшировано параллельно (например, другим потоком)
                if (_cache.Get(entry) is not null) continue;

                // Remaining rate-limit pause in milliseconds; it is not positive once the pause
                // has ended. Example: a pause ending 3000 ms from now gives 3000 + 1000 = 4000 ms
                // of waiting before the next request.
                int wait = (int)(_cooldownUntil - DateTime.UtcNow).TotalMilliseconds;
                if (wait > 0)
                {
                    wait += 1000; // Добавляем 1 сек запас
                    _logger.LogWarning("AI API: пауза из-за rate limit, жду {Wait}ms", wait);
                    await Task.Delay(wait);
                }

                // Each request waits for the previous one to finish. A null result counts as an
                // error and is not cached, so the next bulk run tries it again.
                var rating = await FetchRatingAsync(entry);
                if (rating is not null)
                {
                    _cache.Set(entry, rating);
                    ok++;
                }
                else
                {
                    err++;
                }

                // Fires when the processed count reaches 10, 20, 30 and so on. A run of 7 entries
                // logs only the final summary.
                if ((ok + err) % 10 == 0)
                {
                    _logger.LogInformation("AI: обработано {Done}/{Total} (успешно {Ok}, ошибок {Err})",
                        ok + err, unrated.Count, ok, err);
                }
            }

            _logger.LogInformation("AI API: оценено {Ok}, ошибок {Err}", ok, err);
        }
        finally
        {
            _prefetchLock.Release();
        }
    }

    // Счётчик последовательных сетевых ошибок — после N раз включаем Circuit Breaker,
    // чтобы не забивать лог и сеть, пока интернет не восстановится.
    private int _consecutiveNetworkErrors;
    private const int NetworkCooldownMinutes = 5;
    private const int NetworkErrorThreshold = 2;
    /// <summary>
    /// UTC time before which EvaluateNetworkProcessAsync refuses to call out. MinValue means the
    /// circuit is closed, and ForceFetchRatingAsync resets it to that value.
    /// </summary>
    private DateTime _networkCooldownUntil = DateTime.MinValue;

    /// <summary>
    /// Keyed by lowercased path, lowercased name and remote address:port, with a case-insensitive
    /// comparer on top. It holds only parsed model answers, never the built-in shortcut answers.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Purpose, string BlockingRisk, string Recommendation, string RecommendedAction)> _networkEvaluationsCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true at once for an HttpRequestException that reports a name-resolution or
    /// connection error. Otherwise the result depends only on finding a SocketException in the
    /// exception chain.
    /// </summary>
    private static bool IsNetworkConnectionError(Exception ex)
    {
        if (ex is HttpRequestException hre)
        {
            if (hre.HttpRequestError == HttpRequestError.NameResolutionError ||
                hre.HttpRequestError == HttpRequestError.ConnectionError)
                return true;
        }

        // Walks the whole InnerException chain, so a SocketException wrapped two levels deep still
        // counts.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is System.Net.Sockets.SocketException)
                return true;
        }
        return false;
    }

    /// <summary>Фильтр своих компонентов: приложение анализирует себя — нет смысла спрашивать ИИ.</summary>
    private static bool IsSelfProjectEntry(StartupEntry entry)
    {
        // Null fields are treated as empty. A case-insensitive match in any one of the five fields
        // is enough.
        return (entry.Name ?? "").Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase) ||
               (entry.Name ?? "").Contains("Startup Monitor", StringComparison.OrdinalIgnoreCase) ||
               (entry.FilePath ?? "").Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase) ||
               (entry.Publisher ?? "").Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase) ||
               (entry.CommandLine ?? "").Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Формирует текст запроса к AI по всем известным параметрам записи автозапуска.</summary>
    internal string BuildPrompt(StartupEntry entry)
    {
        // Both stay null when the path is empty, is a UNC path starting with \\, does not exist,
        // or throws while being read. Every value drawn from them then falls back to the N/A text.
        FileInfo? fileInfo = null;
        FileVersionInfo? versionInfo = null;
        try
        {
            // UNC paths are excluded before File.Exists, so building a prompt never touches a
            // network share.
            if (!string.IsNullOrEmpty(entry.FilePath) && !entry.FilePath.StartsWith(@"\\") && File.Exists(entry.FilePath))
            {
                fileInfo = new FileInfo(entry.FilePath);
                versionInfo = FileVersionInfo.GetVersionInfo(entry.FilePath);
            }
        }
        catch { }

        // Every fallback and label below takes its language from this flag, and it also selects
        // which of the two templates is returned.
        var isRu = _uiLang == "ru";
        var lang = string.IsNullOrWhiteSpace(entry.Language) ? (isRu ? "Н/Д" : "N/A") : entry.Language;
        // Command line first, then the executable path, then N/A; only the chosen value is
        // trimmed.
        var launchCommand = !string.IsNullOrWhiteSpace(entry.CommandLine) ? entry.CommandLine.Trim() : (!string.IsNullOrWhiteSpace(entry.FilePath) ? entry.FilePath.Trim() : (isRu ? "Н/Д" : "N/A"));
        var exePath = !string.IsNullOrWhiteSpace(entry.FilePath) ? entry.FilePath.Trim() : (isRu ? "Н/Д" : "N/A");
        var location = !string.IsNullOrWhiteSpace(entry.LocationDetail) ? entry.LocationDetail.Trim() : (isRu ? "Н/Д" : "N/A");

        string companyNameFromPe = versionInfo?.CompanyName?.Trim();

        // The entry's Publisher wins; the version resource's company name is used only when the
        // entry has none.
        var publisher = !string.IsNullOrWhiteSpace(entry.Publisher) ? entry.Publisher.Trim() :
                        (!string.IsNullOrWhiteSpace(companyNameFromPe) ? companyNameFromPe : (isRu ? "Н/Д" : "N/A"));

        // Version-resource fields have no fallback on the entry, so without a readable local file
        // each one becomes N/A.
        var productName = !string.IsNullOrWhiteSpace(versionInfo?.ProductName) ? versionInfo.ProductName.Trim() : (isRu ? "Н/Д" : "N/A");
        var fileDesc = !string.IsNullOrWhiteSpace(versionInfo?.FileDescription) ? versionInfo.FileDescription.Trim() : (isRu ? "Н/Д" : "N/A");
        var fileVersion = !string.IsNullOrWhiteSpace(versionInfo?.FileVersion) ? versionInfo.FileVersion.Trim() : (isRu ? "Н/Д" : "N/A");
        var productVersion = !string.IsNullOrWhiteSpace(versionInfo?.ProductVersion) ? versionInfo.ProductVersion.Trim() : (isRu ? "Н/Д" : "N/A");

        var legalCopyright = !string.IsNullOrWhiteSpace(versionInfo?.LegalCopyright) ? versionInfo.LegalCopyright.Trim() : (isRu ? "Н/Д" : "N/A");
        var sha256 = !string.IsNullOrWhiteSpace(entry.SHA256) ? entry.SHA256.Trim() : (isRu ? "Н/Д" : "N/A");

        // Known signature states get fixed texts. Any other status falls to the default arm, which
        // uses IsSigned and, for unsigned files, reports the company the version resource claims.
        // Example: SignedValid with no SignerName and no SignatureIssuer shows the Publisher and
        // the trusted-root text.
        string signatureDetails = entry.SignatureStatus switch
        {
            DigitalSignatureStatus.SignedValid => $"{(isRu ? "Да" : "Yes")} ({(isRu ? "Подлинная цифровая подпись Authenticode" : "Valid Authenticode signature")}: {entry.SignerName ?? entry.Publisher}, {(isRu ? "УЦ" : "CA")}: {entry.SignatureIssuer ?? (isRu ? "Доверенный корень Windows" : "Windows Trusted Root")})",
            DigitalSignatureStatus.Tampered => isRu ? "КРИТИЧЕСКАЯ УГРОЗА: Цифровая подпись нарушена / файл модифицирован (Tampered binary)!" : "CRITICAL THREAT: Digital signature is invalid / file has been tampered with!",
            DigitalSignatureStatus.SelfSigned => isRu ? $"Самоподписанный / Недоверенный корневой центр: {entry.SignerName ?? (isRu ? "Неизвестен" : "Unknown")}" : $"Self-signed or Untrusted Root CA: {entry.SignerName ?? (isRu ? "Неизвестен" : "Unknown")}",
            DigitalSignatureStatus.Expired => isRu ? $"Истёк срок действия сертификата: {entry.SignerName}" : $"Certificate has expired: {entry.SignerName}",
            DigitalSignatureStatus.Revoked => isRu ? $"ВНИМАНИЕ: Сертификат отозван издателем: {entry.SignerName}" : $"WARNING: Certificate revoked by CA: {entry.SignerName}",
            DigitalSignatureStatus.UntrustedPublisher => isRu ? "КРИТИЧЕСКИ: Сертификат в чёрном списке Windows (Explicitly Distrusted)!" : "CRITICAL: Certificate explicitly untrusted in Windows!",
            _ => entry.IsSigned ? $"{(isRu ? "Да" : "Yes")} ({(isRu ? "Издатель" : "Publisher")}: {entry.Publisher})" : (!string.IsNullOrEmpty(companyNameFromPe) ? $"{(isRu ? "Нет подписи (В PE-ресурсах указана компания" : "Unsigned (PE header claims company")}: {companyNameFromPe})" : (isRu ? "Нет подписи / неподписан" : "No signature / Unsigned"))
        }; 

        // Example: a 2048-byte file gives 2048 with 2.0 KB in brackets, using the current
        // culture's decimal separator. This first string always uses Russian units and feeds only
        // the Russian template; the second string feeds the English one.
        string fileSizeInfo = fileInfo != null
            ? $"{fileInfo.Length} байт ({fileInfo.Length / 1024.0:F1} КБ)"
            : (isRu ? "Файл не найден на диске" : "File not found on disk");
        string fileSizeInfoEn = fileInfo != null
            ? $"{fileInfo.Length} bytes ({fileInfo.Length / 1024.0:F1} KB)"
            : "File not found on disk";

        // Statuses not listed here fall back to the enum name.
        var statusText = entry.Status switch
        {
            EntryStatus.Enabled => isRu ? "Включён (активен при старте системы)" : "Enabled (active at system startup)",
            EntryStatus.Disabled => isRu ? "Отключён пользователем" : "Disabled by user",
            EntryStatus.Blocked => isRu ? "Заблокирован" : "Blocked",
            EntryStatus.Delayed => isRu ? $"Отложенный запуск ({entry.DelaySeconds} сек)" : $"Delayed startup ({entry.DelaySeconds}s)",
            _ => entry.Status.ToString()
        };

        // These readable labels go only into the Russian template; the English template prints the
        // raw Location enum name instead.
        var locationText = entry.Location switch
        {
            EntryLocation.LM_Run => isRu ? "Реестр (Run)" : "Registry (Run)",
            EntryLocation.LM_RunOnce => isRu ? "Реестр (RunOnce)" : "Registry (RunOnce)",
            EntryLocation.StartupFolder => isRu ? "Папка автозагрузки (Startup Folder)" : "Startup Folder",
            EntryLocation.Service => isRu ? "Служба Windows (Service)" : "Windows Service",
            EntryLocation.ScheduledTask => isRu ? "Планировщик заданий (TaskScheduler)" : "Task Scheduler",
            EntryLocation.WinlogonShell => isRu ? "Раздел Winlogon" : "Winlogon Shell",
            EntryLocation.Policy => isRu ? "Групповая политика (Explorer Run)" : "Policy (Explorer Run)",
            EntryLocation.ActiveSetup => "Active Setup",
            EntryLocation.ShellExtension => isRu ? "Расширение оболочки (ShellExtension)" : "Shell Extension",
            EntryLocation.BHO => "Browser Helper Object",
            EntryLocation.AppInitDLL => "AppInit DLL",
            EntryLocation.BootExecute => isRu ? "BootExecute / Драйвер" : "BootExecute / Driver",
            EntryLocation.IFEO => isRu ? "Перехват отладчика (IFEO)" : "IFEO Debugger",
            _ => entry.Location.ToString()
        };

        string threatBlock = "";
        string threatBlockEn = "";
        // The warning block is added only when ThreatInfo exists and reports a threat; a null or
        // empty indicator list becomes N/A.
        if (entry.ThreatInfo is not null && entry.ThreatInfo.HasThreat)
        {
            var indicators = entry.ThreatInfo.Indicators?.Count > 0 ? string.Join("; ", entry.ThreatInfo.Indicators) : (isRu ? "Н/Д" : "N/A");
            threatBlock = $"\r\n- ВНИМАНИЕ (Эвристика командной строки):\r\n  * Уровень угрозы: {entry.ThreatInfo.ThreatLevel}\r\n  * Обнаружение: {entry.ThreatInfo.BadgeText}\r\n  * Подозрительные признаки: {entry.ThreatInfo.Description}\r\n  * Индикаторы: {indicators}";
            threatBlockEn = $"\r\n- WARNING (Command Line Threat Heuristics):\r\n  * Threat Level: {entry.ThreatInfo.ThreatLevel}\r\n  * Detection: {entry.ThreatInfo.BadgeText}\r\n  * Suspicious details: {entry.ThreatInfo.Description}\r\n  * Indicators: {indicators}";
        }

        string kasperskyBlock = "";
        string kasperskyBlockEn = "";
        // A blank zone, Grey or NotFound adds nothing to the prompt, so only other zone values
        // reach the model.
        if (!string.IsNullOrWhiteSpace(entry.KasperskyZone) && entry.KasperskyZone != "Grey" && entry.KasperskyZone != "NotFound")
        {
            kasperskyBlock = $"\r\n- Репутация Kaspersky OpenTIP:\r\n  * Зона: {entry.KasperskyZone}\r\n  * Детект: {entry.KasperskyDetection}\r\n  * Статус файла: {entry.KasperskyFileStatus}";
            kasperskyBlockEn = $"\r\n- Kaspersky OpenTIP Reputation:\r\n  * Zone: {entry.KasperskyZone}\r\n  * Detection: {entry.KasperskyDetection}\r\n  * File Status: {entry.KasperskyFileStatus}";
        }

        string extractedParamsBlock = "";
        string extractedParamsBlockEn = "";
        // At most five raw key/value pairs are added. Blank ones are skipped, and so are the
        // CommandLine and FilePath keys, which already appear in the prompt.
        if (entry.RawData?.Count > 0)
        {
            var extracted = entry.RawData
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .Where(kv => kv.Key != "CommandLine" && kv.Key != "FilePath")
                .Take(5)
                .Select(kv => $"{kv.Key}: {kv.Value}")
                .ToList();
            if (extracted.Count > 0)
            {
                extractedParamsBlock = $"\n- Дополнительные параметры: {string.Join("; ", extracted)}";
                extractedParamsBlockEn = $"\n- Additional parameters: {string.Join("; ", extracted)}";
            }
        }

        // In this verbatim interpolated string, doubled quotes become single quotes and doubled
        // braces become literal braces, so the model sees a plain JSON example. Its score,
        // category, risk and recommendation keys are what ParseResponse later reads
        // case-insensitively into StartupRating.
        string promptTemplateRU = $@"Ты — ведущий эксперт по информационной безопасности и системному администрированию Windows.
Проанализируй запись автозапуска Windows со всеми предоставленными параметрами.
Твоя цель: подробно объяснить пользователю понятным языком, ЧТО ЭТО ЗА ПРОГРАММА ИЛИ СЛУЖБА, каково её назначение, что делают параметры командной строки, нужна ли она при старте Windows, и оценить степень безопасности.

Отвечай СТРОГО НА РУССКОМ ЯЗЫКЕ!

ОС: {WindowsVersion}
Параметры элемента автозапуска:
- Имя элемента: {entry.Name}
- Командная строка: {launchCommand}
- Путь к исполняемому файлу: {exePath}
- Точка автозапуска: {locationText} ({location})
- Текущий статус: {statusText}
- Название продукта / программы: {productName}
- Описание файла: {fileDesc}
- Компания / Издатель: {publisher}
- Цифровая подпись: {signatureDetails}
- Версия: {fileVersion} (версия продукта: {productVersion})
- Авторские права: {legalCopyright}
- Размер файла: {fileSizeInfo}
- Хеш SHA256: {sha256}
- Язык ресурсов программы: {lang}{threatBlock}{kasperskyBlock}{extractedParamsBlock}

Инструкция по анализу (составь ответ в поле ""risk""):
1. ЧТО ЭТО ЗА ЭЛЕМЕНТ (обязательно): Чётко укажи, к какому приложению, разработчику или системной службе Windows относится данный файл или команда, и какую функцию он выполняет в операционной системе.
2. РАЗБОР КОМАНДНОЙ СТРОКИ (обязательно): Если в командной строке есть ключи, аргументы или пути (например --autostart, -minimized, /background, флаги скриптов), подробно объясни, что каждый из них делает при старте. Если аргументов нет — укажи это.
3. НЕОБХОДИМОСТЬ В АВТОЗАПУСКЕ (обязательно): Оцени, обязательно ли этой программе стартовать вместе с Windows (критично для системы/работы), либо её можно безболезненно отключить в автозагрузке для ускорения старта ПК, запуская вручную при необходимости.
4. ВЕРДИКТ БЕЗОПАСНОСТИ: Легитимность программы, типичность расположения, подлинность подписи, отсутствие признаков вредоносной активности, телеметрии, майнера или трояна.

Шкала оценок (score 1-10):
- 1-3 (Безопасно / allow): Системный компонент Windows, драйвер, легитимная утилита или доверенное ПО с действительной подписью.
- 4-6 (Внимание / review): Автообновление, телеметрия, оптимизатор, рекламное ПО, не критичное ПО, замедляющее запуск, или неподписанный файл.
- 7-10 (Опасно / block): Вредоносная программа, троян, подозрительный скрипт, обфускация, маскировка под системный файл.

Категории (category): Системный компонент | Полезная утилита | Стороннее ПО | Фоновое автообновление | Телеметрия | Подозрительное ПО | Вредоносная программа

Ответь ИСКЛЮЧИТЕЛЬНО валидным JSON-объектом без лишних символов и без markdown-блоков:
{{""score"": <целое число 1-10>, ""category"": ""<категория на русском языке>"", ""risk"": ""<подробное и понятное человеку объяснение по всем 4 пунктам: что это за программа, что делают аргументы, нужна ли в автозапуске, вердикт безопасности. 4-8 предложений на русском языке>"", ""recommendation"": ""<чёткая рекомендация: Разрешить автозапуск / Рекомендуется отключить для ускорения ПК / Заблокировать и удалить, с кратким пояснением на русском языке>""}}";

        // The fields are the same as in the Russian template, except that the location line uses
        // the enum name and the size uses the English units string.
        string promptTemplateEN = $@"You are a leading Windows cybersecurity and system administration expert.
Analyze this Windows startup entry with all provided parameters.
Your goal is to clearly explain to the user WHAT THIS PROGRAM OR SERVICE IS, what its purpose is, what its command-line launch arguments do, whether it is needed at Windows boot, and evaluate its safety.

Respond STRICTLY IN ENGLISH!

OS: {WindowsVersion}
Startup Entry Parameters:
- Entry Name: {entry.Name}
- Launch Command Line: {launchCommand}
- Executable File Path: {exePath}
- Startup Location: {entry.Location} ({location})
- Current Status: {statusText}
- Product / Software Suite: {productName}
- File Description: {fileDesc}
- Company / Publisher: {publisher}
- Digital Signature: {signatureDetails}
- File Version: {fileVersion} (Product Version: {productVersion})
- Copyright: {legalCopyright}
- File Size: {fileSizeInfoEn}
- SHA256 Hash: {sha256}
- Program Language: {lang}{threatBlockEn}{kasperskyBlockEn}{extractedParamsBlockEn}

Analysis Guidelines (construct your answer in the ""risk"" field):
1. WHAT THIS ELEMENT IS (mandatory): Clearly explain which application, vendor, or Windows system component this file or command belongs to, and what function it performs in the operating system.
2. COMMAND LINE ANALYSIS (mandatory): If the command line contains flags, parameters, or switches (e.g. --autostart, -minimized, /background, script flags), explain what each of them does at boot. If no arguments are present, state so.
3. BOOT NECESSITY (mandatory): Evaluate whether this program is essential at Windows boot (critical for system/work), or whether it can safely be disabled to speed up PC boot time and launched manually when needed.
4. SECURITY VERDICT: Assess legitimacy, whether the path is standard, signature validity, and absence of malware, telemetry, miners, or unwanted software.

Score Scale (score 1-10):
- 1-3 (Safe / allow): Windows system component, driver, legitimate utility, or trusted software with valid signature.
- 4-6 (Review / suspicious): Auto-updater, telemetry, bloatware, non-critical background task slowing down boot, or unsigned binary.
- 7-10 (Dangerous / block): Malware, trojan, suspicious script, obfuscation, masquerading as a system file.

Categories (category): System component | Useful utility | Third-party software | Background auto-updater | Telemetry | Suspicious software | Malware

Respond ONLY with a valid JSON object without any extra text or markdown wrappers:
{{""score"": <integer 1-10>, ""category"": ""<category in English>"", ""risk"": ""<comprehensive and clear human-readable explanation covering all 4 points: what this program is, what the arguments do, whether it is needed at boot, security verdict. 4-8 sentences in English>"", ""recommendation"": ""<actionable recommendation: Allow startup / Recommend disabling for faster boot / Block and remove, with a concise explanation in English>""}}";

        return isRu ? promptTemplateRU : promptTemplateEN;
    }
    /// <summary>Парсит ответ chat completions и извлекает JSON-оценку.</summary>
    internal StartupRating? ParseResponse(string json, string entryName)
    {
        // Any exception from parsing or deserialising lands in the catch below, which logs it and
        // returns null, so callers only ever get a rating or null.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Expects the chat-completions shape, with the answer text in choices[0].message; a
            // missing or empty choices array gives null.
            if (!doc.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                return null;
            }

            if (!choices[0].TryGetProperty("message", out var message))
            {
                return null;
            }

            string? contentText = null;
            // Only string content counts; a null or array content falls through to the reasoning
            // fields below.
            if (message.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                contentText = contentEl.GetString();
            }

            // When content is missing or blank, the first string-valued field among reasoning,
            // reasoning_content and thought is used, in that order.
            if (string.IsNullOrWhiteSpace(contentText))
            {
                // Fallback: reasoning-модели возвращают ответ в reasoning, reasoning_content или thought
                if (message.TryGetProperty("reasoning", out var reasoningEl) && reasoningEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    contentText = reasoningEl.GetString();
                }
                else if (message.TryGetProperty("reasoning_content", out var reasoningContentEl) && reasoningContentEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    contentText = reasoningContentEl.GetString();
                }
                else if (message.TryGetProperty("thought", out var thoughtEl) && thoughtEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    contentText = thoughtEl.GetString();
                }
            }

            if (string.IsNullOrWhiteSpace(contentText))
            {
                return null;
            }

            var content = contentText.Trim();

            // Убираем markdown-обёртки (вида ```json ... ```)
            var extractedMd = System.Text.RegularExpressions.Regex.Match(content, @"```(?:json)?\s*(\{[\s\S]*?\})\s*```");
            // A fenced block wins. Its capture runs from the first { to the } that directly
            // precedes the closing fence.
            if (extractedMd.Success)
            {
                content = extractedMd.Groups[1].Value.Trim();
            }
            else
            {
                // Ищем JSON-объект {...} из произвольного текста (если модель добавила текст до/после)
                int firstBrace = content.IndexOf('{');
                // Without a fence, the slice runs from the first { to the last }. Example: 'Sure!
                // {"score":3} Done.' becomes '{"score":3}'.
                int lastBrace = content.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    content = content.Substring(firstBrace, lastBrace - firstBrace + 1).Trim();
                }
                else
                {
                    // Запасной вариант (fallback)
                    if (content.StartsWith("```json")) content = content[7..];
                    if (content.EndsWith("```")) content = content[..^3];
                    content = content.Trim();
                }
            }

            // Фильтруем не-JSON текст в ответе
            if (content.StartsWith('<') && content.Contains('>'))
            {
                // Applies when the text still starts with a tag. Example: "<a>text</a>" keeps only
                // "text", the part between the first > and the last <.
                int firstGt = content.IndexOf('>') + 1;
                int lastOpen = content.LastIndexOf('<');
                if (firstGt > 0 && lastOpen > firstGt)
                {
                    content = content[firstGt..lastOpen].Trim();
                }
            }

            // Исправляем одиночные обратные слэши (например в путях Windows), которые не являются валидными ESCAPE-последовательностями в JSON
            // JSON требует \\ для обычного слэша, или \n, \t, \r, \f, \b, \uXXXX
            content = System.Text.RegularExpressions.Regex.Replace(content, @"(?<!\\)\\(?![""\\/bfnrt]|u[0-9a-fA-F]{4})", @"\\");

            // Property names match case-insensitively, so "Score" and "score" both fill Score. By
            // this point the backslash repair has turned C:\Windows into C:\\Windows, while
            // C:\temp keeps \t as a valid tab escape.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = System.Text.Json.JsonSerializer.Deserialize<StartupRating>(content, opts);
            if (result is not null)
            {
                // Out-of-range scores are forced into 1..10: 0 becomes 1 and 15 becomes 10.
                result.Score = Math.Clamp(result.Score, 1, 10);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Groq API: не удалось распарсить ответ для {Name}: {Error}", entryName, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns a purpose, blocking-risk, recommendation and action tuple for one outgoing
    /// connection, or null when no answer can be obtained. The product's own components, and
    /// processes the firewall service trusts, get fixed AllowAlways answers without a request.
    /// Everything else goes through the per-process-and-destination cache, the cooldown check, the
    /// key check and up to three requests.
    /// </summary>
    public async Task<(string Purpose, string BlockingRisk, string Recommendation, string RecommendedAction)?> EvaluateNetworkProcessAsync(string processName, string processPath, string remoteAddress, int remotePort)
    {
        // The timing scope covers the whole call, including shortcut returns and retries.
        using var profile = ExecutionProfiler.Measure("Service.Ai.EvaluateNetworkProcess");

        // Blank name, path and address get defaults, so neither the cache key nor the prompt ever
        // contains null; the port is used as given.
        var pName = string.IsNullOrWhiteSpace(processName) ? "unknown.exe" : processName.Trim();
        var pPath = string.IsNullOrWhiteSpace(processPath) ? string.Empty : processPath.Trim();
        var pAddress = string.IsNullOrWhiteSpace(remoteAddress) ? "0.0.0.0" : remoteAddress.Trim();

        // Мгновенная проверка: самозащита собственного процесса и системные Windows-файлы по белому списку системных папок
        if (pName.Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase) ||
            pPath.Contains("StartupMonitor", StringComparison.OrdinalIgnoreCase))
        {
            // A case-insensitive match on name or path is checked before any lookup, so these
            // processes are never sent to the model.
            return ("Официальный служебный компонент защитного комплекса Startup Monitor.", "Блокировка нарушит мониторинг автозапуска, контроль портов и межсетевой экран.", "Разрешить сетевое взаимодействие. Процесс полностью доверен.", "AllowAlways");
        }

        // Answers for trusted processes are built fresh on every call and never enter the
        // evaluation cache.
        if (StartupMonitor.Service.Services.Firewall.NetworkConnectionAlertService.IsTrustedProcess(pName, pPath))
        {
            return ("Критически важный системный процесс операционной системы Windows.", "Блокировка может нарушить сетевой стек, службы домена, работу DNS или обновление Windows.", "Разрешить подключение, процесс является неотъемлемой частью операционной системы.", "AllowAlways");
        }

        var cacheKey = $"{pPath.ToLowerInvariant()}|{pName.ToLowerInvariant()}|{pAddress}:{remotePort}";

        // Кэширование: не дергаем AI повторно для одной и той же программы
        if (_networkEvaluationsCache.TryGetValue(cacheKey, out var cached))
        {
            // Cache hits are served even while the cooldown is active or no key is set, because
            // this lookup comes first.
            return cached;
        }

        // Circuit Breaker: защита при проблемах с сетью / недоступности интернета
        if (DateTime.UtcNow < _networkCooldownUntil)
        {
            _logger.LogWarning("AiRatingService: запрос для {Process} отклонён (Circuit Breaker активен до {Until} UTC)", 
                pName, _networkCooldownUntil);
            // Rejected calls are not cached, so the same connection is evaluated once the cooldown
            // has passed.
            return null;
        }

        if (string.IsNullOrWhiteSpace(_apiKey) && !IsLocalUrl(_apiUrl))
        {
            _logger.LogDebug("AiRatingService: оценка сетевого процесса пропущена (не задан API-ключ)");
            return null;
        }

        // Читаем метаданные файла PE, если он доступен на диске
        FileVersionInfo? versionInfo = null;
        try
        {
            // A missing or unreadable file leaves versionInfo null. The fallbacks below then use
            // Russian placeholders, and the process name stands in as the product name.
            if (!string.IsNullOrEmpty(pPath) && File.Exists(pPath))
            {
                versionInfo = FileVersionInfo.GetVersionInfo(pPath);
            }
        }
        catch { }

        var companyName = !string.IsNullOrWhiteSpace(versionInfo?.CompanyName) ? versionInfo.CompanyName.Trim() : "Не указан";
        var productName = !string.IsNullOrWhiteSpace(versionInfo?.ProductName) ? versionInfo.ProductName.Trim() : pName;
        var fileDesc = !string.IsNullOrWhiteSpace(versionInfo?.FileDescription) ? versionInfo.FileDescription.Trim() : "Не указано";
        var fileVersion = !string.IsNullOrWhiteSpace(versionInfo?.FileVersion) ? versionInfo.FileVersion.Trim() : "Не указана";

        var prompt = BuildNetworkEvaluationPrompt(pName, pPath, productName, fileDesc, companyName, fileVersion, pAddress, remotePort);

        // On a 429 the loop waits 2 s and retries. Any other error status returns null at once. An
        // exception or an unparseable reply moves on to the next attempt, and a parsed reply is
        // cached and returned.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Unlike the connection test, this request asks for a JSON-object response format
                // and allows up to 1000 tokens.
                var payload = new
                {
                    model = _model,
                    messages = new[]
                    {
                    new { role = "user", content = prompt }
                },
                    temperature = 0.1,
                    max_tokens = 1000,
                    response_format = new { type = "json_object" }
                };

                var requestJson = JsonSerializer.Serialize(payload);
                using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl);

                // The stored key is trimmed here before use. With no key, only a local URL gets
                // this far, and it receives the placeholder token.
                if (!string.IsNullOrWhiteSpace(_apiKey))
                {
                    request.Headers.Add("Authorization", $"Bearer {_apiKey.Trim()}");
                }
                else if (IsLocalUrl(_apiUrl))
                {
                    request.Headers.Add("Authorization", "Bearer ollama");
                }

                request.Content = content;

                // Each attempt has a 25-second limit. A timeout throws TaskCanceledException,
                // which the catch below logs before the next attempt.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                var response = await _http.SendAsync(request, cts.Token);

                // Example: a 429 on attempts 1 and 2 causes two 2-second delays; a 429 on attempt
                // 3 returns null without a warning.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    if (attempt < 3)
                    {
                        await Task.Delay(2000);
                        continue;
                    }
                    // Молчаливо пропускаем после лимитных попыток без записи в лог ошибок
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();

                    // Failures such as 401 or 500 are not retried; the body is logged to show the
                    // server's reason.
                    _logger.LogWarning("AiRatingService: ошибка {Status} при оценке процесса {Name}: {Error}", response.StatusCode, pName, body);
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                // A null parse result falls through to the next loop pass, so the same prompt is
                // sent again.
                var evaluation = ParseNetworkEvaluationResponse(responseBody, pName);
                if (evaluation.HasValue)
                {
                    // Only successful parses are stored, so a failure is retried on the next call
                    // with the same key.
                    _networkEvaluationsCache[cacheKey] = evaluation.Value;
                    return evaluation;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AiRatingService: исключение при сетевой оценке процесса {Process} (попытка {Attempt})", pName, attempt);
            }
        }

        // Reached when the last attempt threw or its reply could not be parsed.
        return null;
    }

    /// <summary>
    /// Builds a Russian-only prompt whatever _uiLang is set to. The JSON keys it requests (purpose,
    /// blocking_risk, recommendation, recommended_action) are the ones
    /// ParseNetworkEvaluationResponse reads, and the four action names must stay in step with its
    /// mapping.
    /// </summary>
    private string BuildNetworkEvaluationPrompt(string processName, string processPath, string productName, string fileDesc, string company, string fileVersion, string remoteAddress, int remotePort)
    {
        return $@"Ты — ведущий эксперт по сетевой безопасности Windows и системному администрированию.
Проанализируй сетевую активность процесса и дай оценку: каково назначение программы, чем грозит блокировка сетевого подключения и какова твоя рекомендация.

Параметры процесса и подключения:
- Имя процесса: {processName}
- Путь к файлу: {processPath}
- Название продукта: {productName}
- Описание файла: {fileDesc}
- Компания / Издатель: {company}
- Версия файла: {fileVersion}
- Удалённый адрес назначения: {remoteAddress}:{remotePort}
- ОС: {WindowsVersion}

Требования к ответу:
1. Назначение программы (purpose): Что это за приложение, легитимно ли оно, для чего создано. 2-4 предложения на русском языке.
2. Риски блокировки (blocking_risk): Чем грозит блокировка сетевого соединения пользователю. Разбери влияние на:
   - системные компоненты Windows и службы;
   - сетевую печать, локальные сетевые ресурсы и сетевые диски;
   - доступ в интернет и внешние веб-сервисы;
   - корректную работу приложения (сбои, потеря синхронизации, зависания). 2-4 предложения на русском языке.
3. Рекомендация (recommendation): Чёткая рекомендация пользователю на русском языке, 1-3 предложения.
4. Рекомендуемое действие (recommended_action): Строго одно из следующих значений:
   - ""AllowSession"" (разрешить для текущей сессии)
   - ""AllowAlways"" (разрешить навсегда / доверенное системное ПО)
   - ""BlockSession"" (заблокировать на эту сессию)
   - ""BlockAlways"" (заблокировать навсегда / опасное ПО)

Ответь ИСКЛЮЧИТЕЛЬНО валидным JSON-объектом без лишних символов и без markdown-блоков:
{{
  ""purpose"": ""<описание назначения программы на русском языке, 2-4 предложения>"",
  ""blocking_risk"": ""<подробное описание рисков блокировки для ОС, печати, сети и приложения на русском языке, 2-4 предложения>"",
  ""recommendation"": ""<чёткая рекомендация пользователю на русском языке, 1-3 предложения>"",
  ""recommended_action"": ""AllowSession|AllowAlways|BlockSession|BlockAlways""
}}";
    }

    /// <summary>
    /// Handles the envelope like ParseResponse does: choices[0].message, the reasoning fallbacks,
    /// fence or brace extraction and the backslash repair. It then reads the inner object with
    /// JsonDocument, giving each field a default, so a reply with missing fields still yields a
    /// full tuple; any exception gives null after a warning.
    /// </summary>
    private (string Purpose, string BlockingRisk, string Recommendation, string RecommendedAction)? ParseNetworkEvaluationResponse(string json, string processName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                return null;
            }

            var choice = choices[0];
            if (!choice.TryGetProperty("message", out var message))
            {
                return null;
            }

            string? content = null;
            if (message.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                content = contentEl.GetString();
            }

            // Fallback: reasoning-модели возвращают ответ в поле reasoning, reasoning_content или thought
            if (string.IsNullOrWhiteSpace(content))
            {
                if (message.TryGetProperty("reasoning", out var reasoningEl) && reasoningEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    content = reasoningEl.GetString();
                }
                else if (message.TryGetProperty("reasoning_content", out var reasoningContentEl) && reasoningContentEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    content = reasoningContentEl.GetString();
                }
                else if (message.TryGetProperty("thought", out var thoughtEl) && thoughtEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    content = thoughtEl.GetString();
                }
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            content = content.Trim();

            // Извлечение JSON-объекта из markdown ```json ... ``` или из текста
            var extractedMd = System.Text.RegularExpressions.Regex.Match(content, @"```(?:json)?\s*(\{[\s\S]*?\})\s*```");
            if (extractedMd.Success)
            {
                content = extractedMd.Groups[1].Value.Trim();
            }
            else
            {
                int firstBrace = content.IndexOf('{');
                int lastBrace = content.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    content = content.Substring(firstBrace, lastBrace - firstBrace + 1).Trim();
                }
            }

            // Предварительная защита JSON
            content = System.Text.RegularExpressions.Regex.Replace(content, @"(?<!\\)\\(?![""\\/bfnrt]|u[0-9a-fA-F]{4})", @"\\");

            // A reply that is still not valid JSON after the repairs throws here and ends in the
            // catch.
            using var jsonDoc = JsonDocument.Parse(content);
            var jsonRoot = jsonDoc.RootElement;

            var purpose = GetJsonStringProperty(jsonRoot, "purpose", "Назначение не определено.");
            // Both snake_case and camelCase spellings are accepted for the two multi-word fields.
            var blockingRisk = GetJsonStringProperty(jsonRoot, "blocking_risk", "blockingRisk", "Особых рисков для критических служб не выявлено.");
            var recommendation = GetJsonStringProperty(jsonRoot, "recommendation", "Применяйте стандартные правила брандмауэра.");
            var recommendedAction = GetJsonStringProperty(jsonRoot, "recommended_action", "recommendedAction", "AllowSession");

            var actionTrimmed = recommendedAction.Trim();
            // Exact names match case-insensitively and are normalised to their canonical spelling.
            // Any other text containing "Block" becomes BlockSession, and everything else becomes
            // AllowSession. Examples: "blockalways" gives BlockAlways, "Block forever" gives
            // BlockSession, "permit" gives AllowSession.
            var mapped = actionTrimmed.Equals("AllowAlways", StringComparison.OrdinalIgnoreCase) ? "AllowAlways" :
                         actionTrimmed.Equals("AllowSession", StringComparison.OrdinalIgnoreCase) ? "AllowSession" :
                         actionTrimmed.Equals("BlockAlways", StringComparison.OrdinalIgnoreCase) ? "BlockAlways" :
                         actionTrimmed.Equals("BlockSession", StringComparison.OrdinalIgnoreCase) ? "BlockSession" :
                         actionTrimmed.Contains("Block", StringComparison.OrdinalIgnoreCase) ? "BlockSession" : "AllowSession";

            return (purpose, blockingRisk, recommendation, mapped);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("AiRatingService: не удалось распарсить JSON оценки сетевого процесса для {Name}: {Error}", processName, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed value only when the key exists, holds a JSON string and is not blank. A
    /// number, a null or a whitespace-only value falls back to defaultValue.
    /// </summary>
    private static string GetJsonStringProperty(JsonElement element, string primaryKey, string defaultValue)
    {
        if (element.TryGetProperty(primaryKey, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var val = p.GetString();
            if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
        }
        return defaultValue;
    }

    /// <summary>
    /// Follows the same rules as the overload above, trying primaryKey first and then secondaryKey.
    /// A blank primary value does not stop the secondary lookup.
    /// </summary>
    private static string GetJsonStringProperty(JsonElement element, string primaryKey, string secondaryKey, string defaultValue)
    {
        if (element.TryGetProperty(primaryKey, out var p1) && p1.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var val = p1.GetString();
            if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
        }
        if (element.TryGetProperty(secondaryKey, out var p2) && p2.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var val = p2.GetString();
            if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
        }
        return defaultValue;
    }

    /// <summary>
    /// Disposes only the HttpClient; the ratings cache and its data store are left untouched.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}

/// <summary>
/// Кэширует AI-оценки на один запуск приложения по {FilePath}|{CommandLine}|{SHA256}.
/// AI оценивает каждый файл один раз — повторные запуски берут из кэша без Groq-запросов.
/// </summary>
public class RatingsCache
{
    // Key: cache key string   Value: (rating, expiry)
    private readonly Dictionary<string, (StartupRating rating, DateTime expiry)> _store =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries added through Set expire 24 hours after they are written. Get ignores expired
    /// entries but does not remove them.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(24);
    /// <summary>
    /// Guards _store only; Set updates the data store outside this lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Ratings are also written onto the stored entries, so they survive a restart and the next
    /// run reads them back without a new AI request.
    /// </summary>
    private readonly JsonDataStore _dataStore;

    public RatingsCache(JsonDataStore dataStore) => _dataStore = dataStore;

    /// <summary>
    /// Includes expired entries, since nothing in this class purges them.
    /// </summary>
    public int Count { get { lock (_lock) return _store.Count; } }

    /// <summary>
    /// Removing the key lets Get fall back again to a rating stored on the entry, because that
    /// fallback applies only when the key is absent.
    /// </summary>
    public void Remove(StartupEntry entry)
    {
        lock (_lock) _store.Remove(CacheKey(entry));
    }

    /// <summary>Стабильный ключ кэша: FilePath + SHA256 (or CommandLine).
    /// Осознанно не включаем Name: одинаковый файл под разными именами должен попадать
    /// в кэш один раз, иначе каждый новый (Name,File) сжигает суточный лимит Groq.
    /// Имя в ответе ИИ не используется, поэтому конфликтов нет.</summary>
    private static string CacheKey(StartupEntry entry) =>
        entry.FilePath + "|" + (entry.SHA256 ?? entry.CommandLine ?? "");

    /// <summary>
    /// Lookup order: a live store entry first. Next, only when the key is absent, a positive
    /// AiRating on the entry is wrapped in a new StartupRating with null texts turned into empty
    /// strings. An expired key that is still present returns null even if the entry carries an
    /// AiRating, so expiry leads to a new request.
    /// </summary>
    public StartupRating? Get(StartupEntry entry)
    {
        lock (_lock)
        {
            // Example: FilePath C:\a.exe with SHA256 ABC gives "C:\a.exe|ABC"; with a null SHA256
            // the command line takes its place. Keys compare case-insensitively.
            var key = CacheKey(entry);
            if (_store.TryGetValue(key, out var v) && v.expiry > DateTime.UtcNow)
                return v.rating;
            // A rating stored on the entry by an earlier run counts as cached.
            if (entry.AiRating > 0 && !_store.ContainsKey(key))
                return new StartupRating { Score = entry.AiRating, Category = entry.AiCategory ?? "", Risk = entry.AiRisk ?? "", Recommendation = entry.AiRecommendation ?? "" };
            return null;
        }
    }

    /// <summary>
    /// Stores the rating under the entry's key with a fresh 24-hour expiry, replacing any earlier
    /// one. It then copies the four fields onto the stored entry with the same Id and saves it; an
    /// entry not found in the data store is cached only in memory.
    /// </summary>
    public void Set(StartupEntry entry, StartupRating rating)
    {
        lock (_lock) _store[CacheKey(entry)] = (rating, DateTime.UtcNow + Ttl);

        var stored = _dataStore.FindEntry(e => e.Id == entry.Id);
        if (stored == null) return;
        stored.AiRating = rating.Score;
        stored.AiCategory = rating.Category;
        stored.AiRisk = rating.Risk;
        stored.AiRecommendation = rating.Recommendation;
        // IsUserRating is taken from the passed entry, not from the rating.
        stored.IsUserRating = entry.IsUserRating;
        _dataStore.UpdateEntry(stored);
    }
}
