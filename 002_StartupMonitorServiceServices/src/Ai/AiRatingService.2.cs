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
    /// Один запрос оценки записи к chat completions. Свои компоненты получают фиксированный ответ
    /// без запроса. Ответ 429 включает паузу <see cref="CooldownMinutes"/>; повторные сетевые
    /// сбои включают Circuit Breaker на <see cref="NetworkCooldownMinutes"/>. Любая ошибка даёт null.
    /// </summary>
    private async Task<StartupRating?> FetchRatingAsync(StartupEntry entry)
    {
        using var profile = ExecutionProfiler.Measure("Service.Ai.FetchRating");
        var isRu = _uiLang == "ru";

        if (IsSelfProjectEntry(entry))
        {
            return new StartupRating
            {
                Score = 1,
                Category = isRu ? "Системный компонент" : "System component",
                Risk = isRu
                    ? "Компонент самого Startup Monitor: служба мониторинга автозагрузки и её интерфейс."
                    : "A component of Startup Monitor itself: the startup monitoring service and its interface.",
                Recommendation = isRu ? "Разрешить запуск." : "Allow startup."
            };
        }

        if (DateTime.UtcNow < _networkCooldownUntil || DateTime.UtcNow < _cooldownUntil)
            return null;
        if (string.IsNullOrWhiteSpace(_apiKey) && !IsLocalUrl(_apiUrl))
            return null;

        try
        {
            var payload = new
            {
                model = _model,
                messages = new[]
                {
                    new { role = "user", content = BuildPrompt(entry) }
                },
                temperature = 0.1,
                max_tokens = 1000,
                response_format = new { type = "json_object" }
            };

            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl) { Content = content };
            if (!string.IsNullOrWhiteSpace(_apiKey))
                request.Headers.Add("Authorization", $"Bearer {_apiKey.Trim()}");
            else if (IsLocalUrl(_apiUrl))
                request.Headers.Add("Authorization", "Bearer ollama");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            using var response = await _http.SendAsync(request, cts.Token);
            _consecutiveNetworkErrors = 0;

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _cooldownUntil = DateTime.UtcNow.AddMinutes(CooldownMinutes);
                _logger.LogWarning("AI API: лимит запросов (429), пауза {Minutes} мин", CooldownMinutes);
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("AI API: ошибка {Status} при оценке {Name}: {Error}", response.StatusCode, entry.Name, error);
                return null;
            }

            return ParseResponse(await response.Content.ReadAsStringAsync(), entry.Name);
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning("AI API: таймаут ответа при оценке {Name}", entry.Name);
        }
        catch (Exception ex) when (IsNetworkConnectionError(ex))
        {
            if (++_consecutiveNetworkErrors >= NetworkErrorThreshold)
            {
                _networkCooldownUntil = DateTime.UtcNow.AddMinutes(NetworkCooldownMinutes);
                _logger.LogWarning("AI API: сеть недоступна ({Error}), запросы приостановлены на {Minutes} мин",
                    ex.Message, NetworkCooldownMinutes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI API: ошибка при оценке {Name}", entry.Name);
        }
        return null;
    }
}
