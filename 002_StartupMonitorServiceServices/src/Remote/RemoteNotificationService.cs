using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Remote;

/// <summary>
/// Forwards important events to Telegram (Bot API sendMessage) and Discord (webhook).
/// Channels, their credentials and notification triggers are read from settings on every send,
/// so changes made in the UI take effect immediately. Send errors are only logged.
/// </summary>
public class RemoteNotificationService
{
    private readonly JsonDataStore _store;
    private readonly ILogger<RemoteNotificationService> _logger;
    private readonly HttpClient _http;

    public RemoteNotificationService(JsonDataStore store, ILogger<RemoteNotificationService> logger)
    {
        _store = store;
        _logger = logger;
        // The client lives as long as this service. The 15-second timeout turns a hung endpoint
        // into an exception, which TrySendAsync catches and logs like any other failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// The message is built by a callback, so it is only formatted when the trigger for this event
    /// is on in the current settings.
    /// </summary>
    public Task NotifyNewEntryAsync(StartupEntry entry)
        => SendIfAsync(s => s.RemoteNotifyOnNewEntry, () =>
            $"🆕 Новая запись автозагрузки\n{Describe(entry)}");

    /// <summary>
    /// When threat or its description is null, that part of the text is empty and TrimEnd drops the
    /// dangling newline.
    /// </summary>
    public Task NotifyThreatAsync(StartupEntry entry, CliThreatInfo threat)
        => SendIfAsync(s => s.RemoteNotifyOnThreat, () =>
            $"⚠️ Угроза в автозагрузке ({threat?.ThreatLevel})\n{Describe(entry)}\n{threat?.Description}".TrimEnd());

    public Task NotifyBlockedAsync(StartupEntry entry, string reason)
        => SendIfAsync(s => s.RemoteNotifyOnBlocked, () =>
            $"⛔ Заблокировано: {reason}\n{Describe(entry)}");

    /// <summary>
    /// Update notices have no trigger of their own. They go to every channel that is enabled and
    /// has credentials.
    /// </summary>
    public Task NotifyUpdateAvailableAsync(string version, string title, string downloadUrl)
        => SendIfAsync(_ => true, () =>
            $"⬆️ Доступно обновление Startup Monitor v{version}\n{title}\n{downloadUrl}".TrimEnd());

    /// <summary>
    /// Sends a test message to the "telegram" or "discord" channel, or to all configured ones ("all").
    /// The channel is checked by its credentials even if it is not enabled yet.
    /// </summary>
    public async Task<(bool success, string message)> TestChannelAsync(string channel)
    {
        var settings = _store.GetSettings();
        var text = $"✅ Тестовое уведомление Startup Monitor ({Environment.MachineName}, {DateTime.Now:dd.MM.yyyy HH:mm:ss})";
        // The channel names are matched case-sensitively, so "Telegram" is reported as an unknown
        // channel.
        var wantTelegram = channel is "telegram" or "all";
        var wantDiscord = channel is "discord" or "all";
        if (!wantTelegram && !wantDiscord)
            return (false, $"Неизвестный канал: {channel}");

        var results = new List<(bool ok, string message)>();
        // A channel named explicitly is always tried, so missing credentials come back as the send
        // error. With "all", channels without credentials are left out. The Enabled flags are
        // never checked here.
        if (wantTelegram && (channel == "telegram" || HasTelegram(settings)))
            results.Add(await TrySendAsync("Telegram", () => SendTelegramAsync(settings, text)));
        if (wantDiscord && (channel == "discord" || HasDiscord(settings)))
            results.Add(await TrySendAsync("Discord", () => SendDiscordAsync(settings, text)));

        if (results.Count == 0)
            return (false, "Ни один канал удалённых уведомлений не настроен.");
        // This succeeds only if every channel tried accepted the message. The per-channel texts
        // are joined with spaces.
        return (results.All(r => r.ok), string.Join(" ", results.Select(r => r.message)));
    }

    /// <summary>
    /// Everything, the message text included, is built inside the try, so the Notify* calls that
    /// NotificationService does not await never throw and never leave a faulted task.
    /// </summary>
    private async Task SendIfAsync(Func<AppSettings, bool> wanted, Func<string> buildText)
    {
        try
        {
            var settings = _store.GetSettings();
            if (!wanted(settings)) return;
            var text = buildText();
            // Each channel goes through its own TrySendAsync, so a Telegram failure still lets
            // Discord be tried. The sends run one after another.
            if (settings.TelegramEnabled && HasTelegram(settings))
                await TrySendAsync("Telegram", () => SendTelegramAsync(settings, text)).ConfigureAwait(false);
            if (settings.DiscordWebhookEnabled && HasDiscord(settings))
                await TrySendAsync("Discord", () => SendDiscordAsync(settings, text)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Удалённые уведомления: отправка не выполнена");
        }
    }

    private async Task<(bool ok, string message)> TrySendAsync(string channel, Func<Task> send)
    {
        try
        {
            await send().ConfigureAwait(false);
            return (true, $"{channel}: сообщение отправлено.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Удалённые уведомления: {Channel} не принял сообщение: {Error}", channel, ex.Message);
            return (false, $"{channel}: {ex.Message}");
        }
    }

    private static bool HasTelegram(AppSettings s)
        => !string.IsNullOrWhiteSpace(s.TelegramBotToken) && !string.IsNullOrWhiteSpace(s.TelegramChatId);

    private static bool HasDiscord(AppSettings s) => !string.IsNullOrWhiteSpace(s.DiscordWebhookUrl);

    private async Task SendTelegramAsync(AppSettings s, string text)
    {
        if (!HasTelegram(s))
            throw new InvalidOperationException("не указаны токен бота или chat_id.");
        // Trimming the trailing slash makes a base URL with or without "/" produce the same
        // request path.
        var url = $"{s.TelegramApiUrl.TrimEnd('/')}/bot{s.TelegramBotToken.Trim()}/sendMessage";
        // The anonymous property names are sent as written, so they must match the Bot API field
        // names.
        using var response = await _http.PostAsJsonAsync(url,
            new { chat_id = s.TelegramChatId.Trim(), text, disable_web_page_preview = true }).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
    }

    private async Task SendDiscordAsync(AppSettings s, string text)
    {
        if (!HasDiscord(s))
            throw new InvalidOperationException("не указан URL вебхука.");
        using var response = await _http.PostAsJsonAsync(s.DiscordWebhookUrl.Trim(),
            new { content = text, username = "Startup Monitor" }).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is capped at 300 characters to keep the exception message, and the logged text,
        // short.
        if (body.Length > 300) body = body[..300];
        // Trim removes the trailing spaces left when the reason phrase or the body is empty.
        throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase} {body}".Trim());
    }

    private static string Describe(StartupEntry entry)
    {
        // The name and the machine line always appear. Path, publisher and location are added only
        // when they are not blank.
        var lines = new List<string> { $"Имя: {entry.Name}" };
        if (!string.IsNullOrWhiteSpace(entry.FilePath)) lines.Add($"Путь: {entry.FilePath}");
        if (!string.IsNullOrWhiteSpace(entry.Publisher)) lines.Add($"Издатель: {entry.Publisher}");
        if (!string.IsNullOrWhiteSpace(entry.LocationDetail)) lines.Add($"Расположение: {entry.LocationDetail}");
        lines.Add($"Компьютер: {Environment.MachineName}");
        return string.Join("\n", lines);
    }
}
