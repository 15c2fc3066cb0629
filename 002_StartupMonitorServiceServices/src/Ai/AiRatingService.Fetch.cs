/*
 * Turns one startup entry into an AI rating by posting a JSON chat request and parsing the reply,
 * while keeping the service-wide pause state that other rating calls also check. _cooldownUntil is
 * set from a 429 reply and _networkCooldownUntil once _consecutiveNetworkErrors reaches
 * NetworkErrorThreshold; while either lies in the future every call returns null at once. The
 * counter goes back to zero after any completed HTTP exchange, so the breaker opens only on
 * failures that come one after another. _jitter is shared between concurrent calls, which is why
 * it is read under a lock.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Ai;

public partial class AiRatingService
{
    /// <summary>
    /// One rating request to the chat-completions endpoint. The program's own entries get a fixed
    /// rating without a request. A 429 starts the rate-limit pause (Retry-After, else
    /// CooldownMinutes) that PrefetchAllAsync waits out; repeated connection failures open the
    /// network circuit breaker. An unparsable reply is asked again, up to three attempts.
    /// Returns null when no rating was obtained.
    /// </summary>
    private async Task<StartupRating?> FetchRatingAsync(StartupEntry entry)
    {
        using var profile = ExecutionProfiler.Measure("Service.Ai.FetchRating");
        // The language only picks the texts of the fixed self rating; the prompt itself comes from
        // BuildPrompt.
        var isRu = _uiLang == "ru";

        if (IsSelfProjectEntry(entry))
        {
            return new StartupRating
            {
                Score = 1,
                Category = isRu ? "Системный компонент" : "System component",
                Risk = isRu ? "Компонент Startup Monitor: служба или окно самой программы мониторинга автозапуска." : "Startup Monitor component: the startup monitoring program's own service or window.",
                Recommendation = isRu ? "Разрешить автозапуск." : "Allow startup."
            };
        }

        // Both pauses are checked before any network work, so a paused service costs nothing per
        // entry.
        if (DateTime.UtcNow < _cooldownUntil || DateTime.UtcNow < _networkCooldownUntil)
            return null;
        // Without a key only a local URL is tried, since such an endpoint is called without a real
        // token.
        if (string.IsNullOrWhiteSpace(_apiKey) && !IsLocalUrl(_apiUrl))
            return null;

        // The prompt is built once and reused by every attempt.
        var prompt = BuildPrompt(entry);
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var payload = new
                {
                    model = _model,
                    messages = new[] { new { role = "user", content = prompt } },
                    temperature = 0.2,
                    max_tokens = 1500,
                    response_format = new { type = "json_object" }
                };

                using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl) { Content = content };
                if (!string.IsNullOrWhiteSpace(_apiKey))
                    request.Headers.Add("Authorization", $"Bearer {_apiKey.Trim()}");
                else if (IsLocalUrl(_apiUrl))
                    request.Headers.Add("Authorization", "Bearer ollama");

                // Each attempt has its own 25-second limit; a timeout lands in one of the catch
                // blocks below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                using var response = await _http.SendAsync(request, cts.Token);
                // A reply of any status counts as reachable, so the run of connection errors is
                // cleared here.
                _consecutiveNetworkErrors = 0;

                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Retry-After as a delta wins; a missing header or an absolute date falls back
                    // to CooldownMinutes.
                    var retryAfter = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(CooldownMinutes);
                    _cooldownUntil = DateTime.UtcNow + retryAfter;
                    _logger.LogWarning("AI API: лимит запросов (429), пауза до {Until} UTC", _cooldownUntil);
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("AI API: ошибка {Status} при оценке {Name}: {Body}", response.StatusCode, entry.Name, body);
                    return null;
                }

                // A null parse result goes on to the pause and the next attempt instead of
                // returning.
                var rating = ParseResponse(body, entry.Name);
                if (rating is not null)
                    return rating;
            }
            catch (Exception ex) when (IsNetworkConnectionError(ex))
            {
                // Example: with a threshold of 3, the third failure in a row sets the network
                // pause; the first two just return null.
                if (++_consecutiveNetworkErrors >= NetworkErrorThreshold)
                {
                    _networkCooldownUntil = DateTime.UtcNow.AddMinutes(NetworkCooldownMinutes);
                    _logger.LogWarning("AI API недоступен ({Error}), запросы приостановлены до {Until} UTC", ex.Message, _networkCooldownUntil);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Other failures, such as a malformed body, are logged and retried after the
                // pause.
                _logger.LogWarning("AI API: сбой запроса для {Name} (попытка {Attempt}): {Error}", entry.Name, attempt, ex.Message);
            }

            int pause;
            // Waits 1000 to 1999 ms between attempts, so parallel calls do not retry in step.
            lock (_jitter) pause = 1000 + _jitter.Next(0, 1000);
            await Task.Delay(pause);
        }

        return null;
    }
}
