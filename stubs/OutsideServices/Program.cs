// Stand-in for the outside HTTP services the StartupMonitor service calls, on one loopback host:
// OpenAI-style chat completions (AI rating), Kaspersky OpenTIP hash search, the CIRCL hash lookup,
// GitHub's latest-release API and asset download, Telegram's sendMessage and a Discord webhook.
// Each endpoint checks what the real service checks (API key, bot token, webhook token), answers
// from the request and from data/, and keeps every request it was sent (GET /_received).
// Start: dotnet run --project stubs/OutsideServices --urls http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Imitates the AI, OpenTIP, CIRCL, GitHub, Telegram and Discord endpoints on one host and logs
// each request. Unlike the real services, answers come from local rules and data files, and the AI
// key, model and chat-id checks are skipped when their setting is empty.
await OutsideServices.OutsideServicesApp.Build(args).RunAsync();

namespace OutsideServices
{
    /// <summary>One request as it arrived, with the status it was answered with.</summary>
    public sealed record ReceivedRequest(DateTime At, string Service, string Method, string Path, string Query,
        Dictionary<string, string> Headers, string Body, int Status);

    /// <summary>Everything the stand-in was sent, in arrival order (also served at GET /_received).</summary>
    public sealed class ReceivedLog
    {
        private readonly ConcurrentQueue<ReceivedRequest> _items = new();
        public void Add(ReceivedRequest r) => _items.Enqueue(r);
        public List<ReceivedRequest> Snapshot(string? service = null) =>
            _items.Where(r => service is null || r.Service.Equals(service, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static class OutsideServicesApp
    {
        private static readonly string[] KeptHeaders = ["Authorization", "x-api-key", "User-Agent", "Accept", "Content-Type"];
        private static int _telegramMessageId;
        // OpenTIP answers in PascalCase and leaves out what it does not know (the service reads e.g. HitsCount as a number).
        // A model writes its JSON answer with plain (not \u-escaped) Cyrillic.
        private static readonly JsonSerializerOptions ModelJson = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly JsonSerializerOptions OpenTipJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        /// <summary>Starts the stand-in in-process (tests): url "http://127.0.0.1:0" picks a free port; read it from app.Urls.</summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", params string[] args)
        {
            var app = Build([.. args, "--urls", url]);
            await app.StartAsync();
            return app;
        }

        public static WebApplication Build(string[] args)
        {
            // Settings and data are copied to <output>/outside-services/, so the app finds them from any working folder.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = Path.Combine(AppContext.BaseDirectory, "outside-services"),
            });
            builder.Services.AddSingleton<ReceivedLog>();
            var app = builder.Build();
            var cfg = app.Configuration;
            var log = app.Services.GetRequiredService<ReceivedLog>();
            string DataFile(string name) => Path.Combine(app.Environment.ContentRootPath, cfg["DataDir"] ?? "data", name);

            // Keeps every request (body included) together with the status it was answered with.
            app.Use(async (ctx, next) =>
            {
                var req = ctx.Request;
                // The log route stays out of the log, so reading it never adds an entry.
                if (req.Path.StartsWithSegments("/_received")) { await next(); return; }
                req.EnableBuffering();
                var body = await new StreamReader(req.Body, Encoding.UTF8, leaveOpen: true).ReadToEndAsync();
                req.Body.Position = 0;
                await next();
                var headers = KeptHeaders.Where(h => req.Headers.ContainsKey(h)).ToDictionary(h => h, h => req.Headers[h].ToString());
                log.Add(new ReceivedRequest(DateTime.UtcNow, ServiceOf(req.Path), req.Method, req.Path, req.QueryString.Value ?? "",
                    headers, body, ctx.Response.StatusCode));
            });

            app.MapGet("/_received", (string? service) => Results.Json(log.Snapshot(service)));

            // --- OpenAI-style chat completions (Groq's path and the plain one) ---
            async Task<IResult> ChatCompletions(HttpRequest req)
            {
                var auth = req.Headers.Authorization.ToString();
                var key = cfg["Ai:ApiKey"] ?? "";
                // Unlike the real API, no key is checked when Ai:ApiKey is empty or unset.
                if (key.Length > 0 && auth != $"Bearer {key}")
                    return AiError(401, "Invalid API Key", "invalid_api_key");
                JsonNode? payload;
                try { payload = await JsonNode.ParseAsync(req.Body); } catch (JsonException) { payload = null; }
                var model = payload?["model"]?.GetValue<string>() ?? "";
                var models = cfg.GetSection("Ai:Models").Get<string[]>() ?? [];
                if (models.Length > 0 && !models.Contains(model))
                    return AiError(404, $"The model `{model}` does not exist or you do not have access to it.", "model_not_found");
                var prompt = (payload?["messages"] as JsonArray)?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
                if (string.IsNullOrEmpty(prompt))
                    return AiError(400, "'messages' must contain a user message", "invalid_request_error");
                var answer = AnswerPrompt(prompt, JsonNode.Parse(File.ReadAllText(DataFile("ai-rules.json")))!);
                // Token usage is a quarter of the character count, e.g. 400 prompt characters give
                // 100; a real API counts tokens.
                return Results.Json(new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion",
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = prompt.Length / 4, completion_tokens = answer.Length / 4, total_tokens = (prompt.Length + answer.Length) / 4 },
                });
            }
            app.MapPost("/openai/v1/chat/completions", ChatCompletions);
            app.MapPost("/v1/chat/completions", ChatCompletions);

            // --- Kaspersky OpenTIP: GET /api/v1/search/hash?request={md5|sha1|sha256}, header x-api-key ---
            app.MapGet("/api/v1/search/hash", (HttpRequest req, string? request) =>
            {
                if (req.Headers["x-api-key"].ToString() != (cfg["OpenTip:ApiKey"] ?? ""))
                    return Results.Text("Unauthorized", statusCode: 401);
                if (request is null || !Regex.IsMatch(request, "^([0-9a-fA-F]{32}|[0-9a-fA-F]{40}|[0-9a-fA-F]{64})$"))
                    return Results.Text("Bad request: hash expected", statusCode: 400);
                if (FindHash(DataFile("hashes.json"), request)?["opentip"] is not JsonObject v)
                    return Results.Text("Not found", statusCode: 404);
                return Results.Json(new
                {
                    Zone = (string?)v["Zone"],
                    FileGeneralInfo = new { FileStatus = (string?)v["FileStatus"], Sha256 = request.ToUpperInvariant(), Signer = (string?)v["Signer"], HitsCount = (int?)v["HitsCount"] },
                    DetectionsInfo = (v["Detections"] as JsonArray)?.Select(d => new
                    {
                        Zone = (string?)d!["Zone"], DetectionName = (string?)d["DetectionName"],
                        DescriptionUrl = $"https://opentip.kaspersky.com/?query={Uri.EscapeDataString((string?)d["DetectionName"] ?? "")}",
                    }) ?? [],
                }, OpenTipJson);
            });

            // --- CIRCL hash lookup: GET /api/lookup/sha256/{hash}; no key; 404 for an unknown hash ---
            app.MapGet("/api/lookup/sha256/{hash}", (string hash) =>
            {
                if (!Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"))
                    return Results.Json(new { message = "Expected SHA-256.", query = hash }, statusCode: 400);
                if (FindHash(DataFile("hashes.json"), hash)?["circl"] is not JsonObject rec)
                    return Results.Json(new { message = "Non existing SHA-256", query = hash }, statusCode: 404);
                var answer = rec.DeepClone().AsObject();
                answer["SHA-256"] = hash.ToUpperInvariant();
                return Results.Json(answer);
            });

            // --- GitHub: latest release and its asset download ---
            app.MapGet("/repos/{owner}/{repo}/releases/latest", (HttpRequest req, string owner, string repo) =>
            {
                if (string.IsNullOrEmpty(req.Headers.UserAgent))
                    return Results.Json(new { message = "Request forbidden by administrative rules. Please make sure your request has a User-Agent header." }, statusCode: 403);
                var rel = JsonNode.Parse(File.ReadAllText(DataFile("release.json")))!;
                if (!owner.Equals((string?)rel["owner"], StringComparison.OrdinalIgnoreCase) || !repo.Equals((string?)rel["repo"], StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { message = "Not Found", documentation_url = "https://docs.github.com/rest/releases/releases#get-the-latest-release", status = "404" }, statusCode: 404);
                var (tag, asset) = ((string)rel["tag_name"]!, (string)rel["asset"]!);
                var file = DataFile(Path.Combine("release", asset));
                // The {sha256} placeholder in the body gets the hash of the asset file as it is
                // now.
                var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
                var published = (string?)rel["published_at"];
                return Results.Json(new
                {
                    id = (long?)rel["id"], tag_name = tag, name = (string?)rel["name"], draft = false, prerelease = false,
                    body = ((string?)rel["body"] ?? "").Replace("{sha256}", sha), published_at = published, created_at = published,
                    html_url = $"{req.Scheme}://{req.Host}/{owner}/{repo}/releases/tag/{tag}",
                    assets = new[]
                    {
                        new
                        {
                            name = asset, content_type = "application/octet-stream", state = "uploaded", size = new FileInfo(file).Length,
                            created_at = published, updated_at = published, download_count = log.Snapshot("github").Count(r => r.Path.Contains("/releases/download/")),
                            browser_download_url = $"{req.Scheme}://{req.Host}/{owner}/{repo}/releases/download/{tag}/{asset}",
                        },
                    },
                });
            });
            app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string owner, string repo, string tag, string name) =>
            {
                var rel = JsonNode.Parse(File.ReadAllText(DataFile("release.json")))!;
                var file = DataFile(Path.Combine("release", Path.GetFileName(name)));
                var match = owner.Equals((string?)rel["owner"], StringComparison.OrdinalIgnoreCase) && repo.Equals((string?)rel["repo"], StringComparison.OrdinalIgnoreCase)
                    && tag == (string?)rel["tag_name"] && name == (string?)rel["asset"];
                // The asset is served directly, where GitHub answers a download link with a
                // redirect.
                return match && File.Exists(file) ? Results.File(file, "application/octet-stream", name) : Results.Text("Not Found", statusCode: 404);
            });

            // --- Telegram Bot API: /bot{token}/sendMessage with chat_id and text (JSON, form or query) ---
            // The route takes the whole "bot<token>" segment: a "bot{token}" pattern fails on tokens that contain "bot".
            async Task<IResult> SendMessage(HttpRequest req, string botToken)
            {
                var token = botToken.StartsWith("bot", StringComparison.Ordinal) ? botToken[3..] : "";
                if (!Regex.IsMatch(token, @"^\d+:[A-Za-z0-9_-]+$"))
                    return TelegramError(404, "Not Found");
                if (token != cfg["Telegram:BotToken"])
                    return TelegramError(401, "Unauthorized");
                var fields = new Dictionary<string, string>();
                foreach (var q in req.Query) fields[q.Key] = q.Value.ToString();
                if (req.HasFormContentType)
                    foreach (var f in await req.ReadFormAsync()) fields[f.Key] = f.Value.ToString();
                else if (req.ContentType?.Contains("json") == true)
                {
                    try
                    {
                        if (await JsonNode.ParseAsync(req.Body) is JsonObject o)
                            foreach (var (k, v) in o) fields[k] = v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v?.ToJsonString() ?? "";
                    }
                    catch (JsonException) { return TelegramError(400, "Bad Request: can't parse JSON object"); }
                }
                var chatId = fields.GetValueOrDefault("chat_id", "");
                var text = fields.GetValueOrDefault("text", "");
                var chats = cfg.GetSection("Telegram:ChatIds").Get<string[]>() ?? [];
                if (chatId.Length == 0) return TelegramError(400, "Bad Request: chat_id is empty");
                if (chats.Length > 0 && !chats.Contains(chatId)) return TelegramError(400, "Bad Request: chat not found");
                if (text.Trim().Length == 0) return TelegramError(400, "Bad Request: message text is empty");
                if (text.Length > 4096) return TelegramError(400, "Bad Request: message is too long");
                object chat = long.TryParse(chatId, out var id) ? id : chatId;
                // message_id comes from one counter for all chats, starting at 1 each run, and the
                // chat is always reported as private, unlike Telegram's per-chat ids and real chat
                // types.
                return Results.Json(new
                {
                    ok = true,
                    result = new
                    {
                        message_id = Interlocked.Increment(ref _telegramMessageId),
                        from = new { id = long.Parse(token.Split(':')[0], CultureInfo.InvariantCulture), is_bot = true, first_name = "Stand-in bot" },
                        chat = new { id = chat, type = "private" }, date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), text,
                    },
                });
            }
            app.MapPost("/{botToken}/sendMessage", SendMessage);
            app.MapGet("/{botToken}/sendMessage", SendMessage);

            // --- Discord webhook: POST /api/webhooks/{id}/{token} with JSON content/embeds; 204 (200 with ?wait=true) ---
            app.MapPost("/api/webhooks/{id}/{token}", async (HttpRequest req, string id, string token, bool? wait) =>
            {
                if (id != cfg["Discord:WebhookId"]) return Results.Json(new { message = "Unknown Webhook", code = 10015 }, statusCode: 404);
                if (token != cfg["Discord:WebhookToken"]) return Results.Json(new { message = "Invalid Webhook Token", code = 50027 }, statusCode: 401);
                JsonNode? msg;
                try { msg = await JsonNode.ParseAsync(req.Body); }
                catch (JsonException) { return Results.Json(new { message = "The request body contains invalid JSON.", code = 50109 }, statusCode: 400); }
                var content = (msg?["content"] as JsonValue)?.GetValue<string>() ?? "";
                var embeds = msg?["embeds"] as JsonArray;
                if (content.Trim().Length == 0 && (embeds is null || embeds.Count == 0))
                    return Results.Json(new { message = "Cannot send an empty message", code = 50006 }, statusCode: 400);
                if (content.Length > 2000)
                    return Results.Json(new { message = "Invalid Form Body", code = 50035, errors = new { content = new { _errors = new[] { new { code = "BASE_TYPE_MAX_LENGTH", message = "Must be 2000 or fewer in length." } } } } }, statusCode: 400);
                // The echo for wait=true has a tick-based id and only four fields, far fewer than
                // a real Discord message.
                return wait == true
                    ? Results.Json(new { id = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), webhook_id = id, content, embeds })
                    : Results.NoContent();
            });

            return app;
        }

        private static string ServiceOf(PathString p) =>
            p.StartsWithSegments("/openai") || p.StartsWithSegments("/v1") ? "ai"
            : p.StartsWithSegments("/api/v1/search") ? "opentip"
            : p.StartsWithSegments("/api/lookup") ? "hashlookup"
            : p.StartsWithSegments("/api/webhooks") ? "discord"
            : p.Value?.StartsWith("/bot", StringComparison.Ordinal) == true ? "telegram"
            : p.StartsWithSegments("/repos") || p.Value?.Contains("/releases/download/") == true ? "github"
            : "other";

        private static JsonNode? FindHash(string file, string hash) =>
            (JsonNode.Parse(File.ReadAllText(file))!["hashes"] as JsonArray)!
                .FirstOrDefault(h => string.Equals((string?)h!["sha256"], hash, StringComparison.OrdinalIgnoreCase));

        private static IResult AiError(int status, string message, string code) =>
            Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status);

        private static IResult TelegramError(int code, string description) =>
            Results.Json(new { ok = false, error_code = code, description }, statusCode: code);

        /// <summary>
        /// Answers a prompt the way the model is asked to: an entry rating (score/category/risk/recommendation),
        /// a network evaluation (purpose/blocking_risk/recommendation/recommended_action) or, for anything else,
        /// the JSON object the prompt asks for. The verdict comes from the markers of data/ai-rules.json found in
        /// the prompt's parameter lines ("- Name: value" and "  * Zone: value"), never from its instructions.
        /// </summary>
        internal static string AnswerPrompt(string prompt, JsonNode rules)
        {
            // No model runs: the prompt kind is told by fixed substrings. A prompt asking neither
            // for "score" nor blocking_risk gets back its own outermost {...} block, or
            // {"status":"ok"} when there is none or it does not parse.
            var ru = prompt.Contains("РУССКОМ") || prompt.Contains("Проанализируй");
            var network = prompt.Contains("blocking_risk");
            if (!network && !prompt.Contains("\"score\""))
            {
                var (a, b) = (prompt.IndexOf('{'), prompt.LastIndexOf('}'));
                try { return a >= 0 && b > a ? JsonNode.Parse(prompt[a..(b + 1)])!.ToJsonString() : "{\"status\":\"ok\"}"; }
                catch (JsonException) { return "{\"status\":\"ok\"}"; }
            }
            // Only bullet lines before the first instruction heading are searched, so markers in
            // the instructions never count.
            var cut = Regex.Match(prompt, "Инструкция по анализу|Analysis Guidelines|Требования к ответу");
            var subject = string.Join("\n", (cut.Success ? prompt[..cut.Index] : prompt).Split('\n')
                .Select(l => l.Trim()).Where(l => l.StartsWith("- ") || l.StartsWith("* "))).ToLowerInvariant();
            var found = (rules["rules"] as JsonArray)!.Where(r => subject.Contains(((string)r!["marker"]!).ToLowerInvariant())).ToList();
            // Example: with base 3 and markers of weight 4 and 2 found, 3+4+2 = 9, so the category
            // is malware and the advice is block and remove. Base defaults to 3 and totals are
            // clamped to 1..10.
            var score = Math.Clamp(((int?)rules["base"] ?? 3) + found.Sum(r => (int)r!["weight"]!), 1, 10);
            var signs = found.Count == 0 ? (ru ? "особых признаков нет" : "no notable signs")
                : string.Join(", ", found.Select(r => (string)r!["marker"]!));
            var name = Regex.Match(prompt, @"- (?:Имя элемента|Entry Name|Имя процесса): *(.*)").Groups[1].Value.Trim();

            if (network)
            {
                // 8-10 gives BlockAlways, 6-7 BlockSession, 3-5 AllowSession and 1-2 AllowAlways;
                // these texts are Russian whatever the prompt's language.
                var action = score >= 8 ? "BlockAlways" : score >= 6 ? "BlockSession" : score <= 2 ? "AllowAlways" : "AllowSession";
                return new JsonObject
                {
                    ["purpose"] = $"Процесс {name}: оценка заглушки по пути и имени, оценка риска {score}/10.",
                    ["blocking_risk"] = score >= 6 ? "Блокировка вряд ли нарушит работу системы." : "Блокировка может нарушить работу приложения и его обновление.",
                    ["recommendation"] = $"Признаки: {signs}.",
                    ["recommended_action"] = action,
                }.ToJsonString(ModelJson);
            }

            var hinted = found.Select(r => (string?)r!["category"]).LastOrDefault(c => c is not null);
            // Scores 9-10 and 7-8 force malware and suspicious; otherwise the last found rule
            // naming a category decides, else 1-3 is utility and 4-6 thirdparty.
            var category = score >= 9 ? "malware" : score >= 7 ? "suspicious" : hinted ?? (score <= 3 ? "utility" : "thirdparty");
            var categoryText = (category, ru) switch
            {
                ("system", true) => "Системный компонент", ("system", false) => "System component",
                ("utility", true) => "Полезная утилита", ("utility", false) => "Useful utility",
                ("updater", true) => "Фоновое автообновление", ("updater", false) => "Background auto-updater",
                ("telemetry", true) => "Телеметрия", ("telemetry", false) => "Telemetry",
                ("suspicious", true) => "Подозрительное ПО", ("suspicious", false) => "Suspicious software",
                ("malware", true) => "Вредоносная программа", ("malware", false) => "Malware",
                (_, true) => "Стороннее ПО", _ => "Third-party software",
            };
            var recommendation = score >= 7 ? (ru ? "Заблокировать и удалить" : "Block and remove")
                : score >= 4 ? (ru ? "Рекомендуется отключить для ускорения ПК" : "Recommend disabling for faster boot")
                : (ru ? "Разрешить автозапуск" : "Allow startup");
            return new JsonObject
            {
                ["score"] = score,
                ["category"] = categoryText,
                ["risk"] = ru ? $"Запись {name} оценена заглушкой по параметрам запуска. Признаки: {signs}."
                              : $"Entry {name} was rated by the stand-in from its launch parameters. Signs: {signs}.",
                ["recommendation"] = recommendation,
            }.ToJsonString(ModelJson);
        }
    }
}
