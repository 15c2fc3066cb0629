/*
 * Builds a single self-contained HTML page from an audit report. ExportToString writes the head
 * with inline CSS, then the header, KPI cards, control bar, startup-entry table, process table and
 * footer in that order, and ends with an inline script for tabs, row expansion, filter chips and
 * live search. The C# markup and the script depend on each other through element ids, onclick
 * function names and lowercase data-* attributes on each row, so renaming either side breaks the
 * page. Text fields from the report, such as names, paths and descriptions, pass through H before
 * being embedded. ExportToBytes encodes the same string as UTF-8.
 */
using System.Globalization;
using System.Net;
using System.Text;
using StartupMonitor.Shared.Audit.Models;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Audit.Exporters;

/// <summary>
/// Экспортирует отчёт аудита в современный, адаптивный HTML-формат.
/// Тёмная тема, карточки KPI, дашборд статистики, таблицы с живым поиском и фильтрацией,
/// стилизованные бейджи Kaspersky и визуализация KPI ИИ-рейтингов.
/// </summary>
public class HtmlAuditReportExporter : IAuditReportExporter
{
    /// <summary>
    /// Extension without a leading dot, exposed through the exporter interface so callers can build
    /// a file name.
    /// </summary>
    public string FileExtension => "html";
    /// <summary>
    /// The declared charset matches the meta charset tag written into the head and the UTF-8
    /// encoding used by ExportToBytes.
    /// </summary>
    public string ContentType => "text/html; charset=utf-8";

    /// <summary>
    /// Produces the whole document in one pass. Each Append* helper writes its own closing tags, so
    /// the call order below is the order of elements in the page.
    /// </summary>
    public string ExportToString(AuditReport report)
    {
        // One builder is shared by every helper, and each helper appends whole lines to it.
        var sb = new StringBuilder();

        var meta = report.Metadata;
        var summary = report.Summary;

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ru\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // The machine name is encoded here as well because the title text is raw HTML.
        sb.AppendLine($"  <title>Startup Monitor — Отчет аудита безопасности ({H(meta.MachineName)})</title>");
        sb.AppendLine("  <style>");
        // Styles are embedded inline so the file opens correctly on its own, with no external
        // assets.
        AppendStyles(sb);
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"report-wrapper\">");

        // Заголовок и мета-информация
        AppendHeader(sb, meta, summary);

        // KPI Карточки статистики
        AppendKpiCards(sb, summary);

        // Панель управления: Поиск и Фильтры
        AppendControls(sb, report);

        // Таблица записей автозапуска
        AppendStartupEntriesSection(sb, report.StartupEntries);

        // Таблица процессов
        AppendProcessesSection(sb, report.ActiveProcesses);

        // Футер
        AppendFooter(sb, meta);

        sb.AppendLine("  </div>");

        // Скрипты навигации и фильтрации
        sb.AppendLine("  <script>");
        // The script only defines functions and one filter variable; it runs when the inline
        // onclick and onkeyup handlers written earlier fire. Those handlers call switchTab,
        // toggleDetail, setFilter and filterTables by name.
        AppendScripts(sb);
        sb.AppendLine("  </script>");

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte-order mark, so the bytes start directly with the
    /// doctype line.
    /// </summary>
    public byte[] ExportToBytes(AuditReport report)
        => Encoding.UTF8.GetBytes(ExportToString(report));

    // ── СЕКЦИИ ОТРИСОВКИ ────────────────────────────

    private static void AppendHeader(StringBuilder sb, AuditMetadata m, AuditSummary s)
    {
        // The summary parameter is not read here; the header shows only metadata fields.
        sb.AppendLine("    <header class=\"report-header\">");
        sb.AppendLine("      <div class=\"header-left\">");
        sb.AppendLine("        <div class=\"logo-badge\">");
        sb.AppendLine("          <svg width=\"32\" height=\"32\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\" fill=\"rgba(0, 210, 211, 0.2)\" stroke=\"#00D2D3\"/></svg>");
        sb.AppendLine("        </div>");
        sb.AppendLine("        <div>");
        sb.AppendLine("          <h1 class=\"report-title\">Startup Monitor <span class=\"title-accent\">Audit Report</span></h1>");
        sb.AppendLine("          <div class=\"report-subtitle\">Комплексный аудит безопасности системы, автозапуска и активных процессов</div>");
        sb.AppendLine("        </div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("      <div class=\"header-meta\">");
        sb.AppendLine($"        <div class=\"meta-pill\"><span class=\"meta-label\">Компьютер:</span> <strong class=\"meta-val\">{H(m.MachineName)}</strong></div>");
        sb.AppendLine($"        <div class=\"meta-pill\"><span class=\"meta-label\">Пользователь:</span> <span class=\"meta-val\">{H(m.UserName)}</span></div>");
        sb.AppendLine($"        <div class=\"meta-pill\"><span class=\"meta-label\">ОС:</span> <span class=\"meta-val\">{H(m.OsDescription)} ({H(m.Architecture)})</span></div>");
        // The timestamp uses a fixed year-month-day pattern and is not passed through H, because a
        // formatted date holds no markup characters.
        sb.AppendLine($"        <div class=\"meta-pill\"><span class=\"meta-label\">Создан:</span> <span class=\"meta-val\">{m.GeneratedAt:yyyy-MM-dd HH:mm:ss}</span></div>");
        sb.AppendLine($"        <div class=\"meta-pill\"><span class=\"meta-label\">Версия:</span> <span class=\"meta-val\">v{H(m.AppVersion)}</span></div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </header>");
    }

    /// <summary>
    /// Renders five summary cards into a responsive CSS grid. The grid fits as many 220px-minimum
    /// columns as the width allows, so the cards wrap on narrow screens.
    /// </summary>
    private static void AppendKpiCards(StringBuilder sb, AuditSummary s)
    {
        sb.AppendLine("    <section class=\"kpi-grid\">");

        // Карточка 1: Всего записей
        sb.AppendLine("      <div class=\"kpi-card card-total\">");
        sb.AppendLine("        <div class=\"kpi-title\">Точек автозапуска</div>");
        sb.AppendLine($"        <div class=\"kpi-value\">{s.TotalStartupEntries}</div>");
        sb.AppendLine($"        <div class=\"kpi-detail\">Включено: <strong>{s.EnabledEntries}</strong> • Откл: <strong>{s.DisabledEntries}</strong></div>");
        sb.AppendLine("      </div>");

        // Карточка 2: Угрозы
        string threatsClass = s.CliThreatsCount > 0 ? "kpi-card card-threats alert" : "kpi-card card-threats";
        // When CliThreatsCount is above zero the card also gets the "alert" class, and the
        // stylesheet switches its left accent bar from the warning colour to the danger colour. A
        // count of zero keeps the plain class.
        sb.AppendLine($"      <div class=\"{threatsClass}\">");
        sb.AppendLine("        <div class=\"kpi-title\">Угрозы CLI и скрипты</div>");
        sb.AppendLine($"        <div class=\"kpi-value\">{s.CliThreatsCount}</div>");
        sb.AppendLine($"        <div class=\"kpi-detail\">Подозрительных процессов: <strong>{s.ProcessThreatsCount}</strong></div>");
        sb.AppendLine("      </div>");

        // Карточка 3: Заблокировано и проверено
        sb.AppendLine("      <div class=\"kpi-card card-blocked\">");
        sb.AppendLine("        <div class=\"kpi-title\">Заблокировано в ЧС</div>");
        sb.AppendLine($"        <div class=\"kpi-value\">{s.BlockedEntries}</div>");
        // The detection count comes from CirclFoundCount, which is the same summary field family
        // used for the zone badges in the entry table.
        sb.AppendLine($"        <div class=\"kpi-detail\">Kaspersky детектов: <strong>{s.CirclFoundCount}</strong></div>");
        sb.AppendLine("      </div>");

        // Карточка 4: ИИ-Рейтинг
        string aiStarsHtml = RenderAiStars(s.AverageAiRating);
        // aiStarsHtml is built above by RenderAiStars, which returns either a "not rated" span or
        // a coloured row of five star glyphs.
        sb.AppendLine("      <div class=\"kpi-card card-ai\">");
        sb.AppendLine("        <div class=\"kpi-title\">Безопасность ИИ (средняя)</div>");
        sb.AppendLine($"        <div class=\"kpi-value ai-stars\">{aiStarsHtml}</div>");
        // Formatted with InvariantCulture so the decimal separator is always a dot. For example,
        // an average of 4.5 prints "4.5 / 10" next to three amber stars.
        sb.AppendLine($"        <div class=\"kpi-detail\">Оценка: <strong>{s.AverageAiRating.ToString("F1", CultureInfo.InvariantCulture)} / 10</strong> ({s.RatedEntriesCount} оценено)</div>");
        sb.AppendLine("      </div>");

        // Карточка 5: Процессы
        sb.AppendLine("      <div class=\"kpi-card card-procs\">");
        sb.AppendLine("        <div class=\"kpi-title\">Активные процессы</div>");
        sb.AppendLine($"        <div class=\"kpi-value\">{s.TotalProcessesCount}</div>");
        // CPU and RAM totals use the current culture's number format, one decimal place for CPU
        // and none for megabytes.
        sb.AppendLine($"        <div class=\"kpi-detail\">ЦП: <strong>{s.TotalCpuPercent:F1}%</strong> • ОЗУ: <strong>{s.TotalRamUsedMb:F0} МБ</strong></div>");
        sb.AppendLine("      </div>");

        sb.AppendLine("    </section>");
    }

    /// <summary>
    /// Writes the tab buttons, the search box and the filter chips. These elements carry no state
    /// of their own; currentFilter in the script and the search box value decide which rows are
    /// shown.
    /// </summary>
    private static void AppendControls(StringBuilder sb, AuditReport report)
    {
        sb.AppendLine("    <div class=\"controls-bar\">");
        sb.AppendLine("      <div class=\"tabs-group\">");
        // The counter pills show list totals and are never updated by the script, unlike the
        // startupCount and processCount spans in the table headers.
        sb.AppendLine($"        <button class=\"tab-btn active\" onclick=\"switchTab('tab-startup')\">Автозапуск <span class=\"counter-pill\">{report.StartupEntries.Count}</span></button>");
        sb.AppendLine($"        <button class=\"tab-btn\" onclick=\"switchTab('tab-processes')\">Процессы <span class=\"counter-pill\">{report.ActiveProcesses.Count}</span></button>");
        sb.AppendLine("      </div>");
        
        sb.AppendLine("      <div class=\"search-group\">");
        // onkeyup re-runs filtering on every key release. The script lowercases and trims the
        // query, and the data-search attributes are already lowercase, so matching ignores case.
        sb.AppendLine("        <input type=\"text\" id=\"liveSearch\" placeholder=\"Поиск по имени, пути, издателю, хешу...\" onkeyup=\"filterTables()\" autocomplete=\"off\" />");
        sb.AppendLine("      </div>");

        sb.AppendLine("      <div class=\"filter-chips\">");
        // The first argument is the filter key compared in filterTables; "this" is passed so
        // setFilter can move the active highlight to the clicked chip.
        sb.AppendLine("        <button class=\"chip active\" onclick=\"setFilter('all', this)\">Все</button>");
        sb.AppendLine("        <button class=\"chip chip-threat\" onclick=\"setFilter('threats', this)\">⚠ Только угрозы</button>");
        sb.AppendLine("        <button class=\"chip\" onclick=\"setFilter('enabled', this)\">Включенные</button>");
        sb.AppendLine("        <button class=\"chip\" onclick=\"setFilter('blocked', this)\">Заблокированные</button>");
        sb.AppendLine("        <button class=\"chip\" onclick=\"setFilter('services', this)\">Службы</button>");
        sb.AppendLine("      </div>");

        sb.AppendLine("    </div>");
    }

    /// <summary>
    /// Emits the startup table as pairs of rows: a clickable data row followed straight away by a
    /// hidden detail row. filterTables relies on that adjacency through nextElementSibling to hide
    /// an open detail row when its data row is filtered out.
    /// </summary>
    private static void AppendStartupEntriesSection(StringBuilder sb, List<StartupEntry> entries)
    {
        sb.AppendLine("    <div id=\"tab-startup\" class=\"tab-content active\">");
        sb.AppendLine("      <div class=\"table-card\">");
        sb.AppendLine("        <div class=\"table-header-row\">");
        sb.AppendLine("          <h2>Записи автозагрузки Windows</h2>");
        // This span starts with the full count and is overwritten by filterTables with the number
        // of visible rows.
        sb.AppendLine($"          <div class=\"table-stats\">Найдено: <span id=\"startupCount\">{entries.Count}</span></div>");
        sb.AppendLine("        </div>");
        sb.AppendLine("        <div class=\"table-responsive\">");
        sb.AppendLine("          <table class=\"audit-table\" id=\"startupTable\">");
        sb.AppendLine("            <thead>");
        sb.AppendLine("              <tr>");
        // The header has eight columns, including this unlabelled arrow column; the detail row's
        // colspan of 8 must stay equal to this count.
        sb.AppendLine("                <th style=\"width: 30px;\"></th>");
        sb.AppendLine("                <th>Имя программы</th>");
        sb.AppendLine("                <th>Расположение</th>");
        sb.AppendLine("                <th>Издатель</th>");
        sb.AppendLine("                <th>Статус</th>");
        sb.AppendLine("                <th>ИИ-Рейтинг</th>");
        sb.AppendLine("                <th>Kaspersky OpenTIP</th>");
        sb.AppendLine("                <th>Эвристика CLI</th>");
        sb.AppendLine("              </tr>");
        sb.AppendLine("            </thead>");
        sb.AppendLine("            <tbody>");

        // rowIdx starts at 0 and is incremented before use, so ids begin at entry-detail-1. Ids
        // are unique within the page only because only this table uses the entry-detail- prefix.
        int rowIdx = 0;
        foreach (var e in entries)
        {
            rowIdx++;
            string detailId = $"entry-detail-{rowIdx}";
            var ti = e.ThreatInfo;
            // A missing ThreatInfo counts as no threat, so null-safe checks below can rely on
            // hasThreat alone.
            bool hasThreat = ti != null && ti.HasThreat;
            string rowClass = hasThreat ? "row-threat" : string.Empty;

            string statusCss = GetStatusCssClass(e.Status);
            // Enum name lowercased, for example a value named something like "RegistryRun" becomes
            // "registryrun". The "services" chip matches any location whose lowercased name
            // contains "service".
            string locStr = e.Location.ToString().ToLowerInvariant();
            // Concatenates the searchable fields and lowercases them once here, so the script only
            // needs a substring check. Null fields interpolate as empty text, leaving extra spaces
            // that do not affect matching.
            string searchStr = $"{e.Name} {e.Publisher} {e.FilePath} {e.CommandLine} {e.SHA256}".ToLowerInvariant();

            // data-status holds the lowercased enum name, which the script compares with "enabled"
            // and "blocked"; data-threat holds "true" or "false" from the bool. The whole row
            // toggles its detail row on click.
            sb.AppendLine($"              <tr class=\"data-row {rowClass}\" data-status=\"{e.Status.ToString().ToLowerInvariant()}\" data-threat=\"{hasThreat.ToString().ToLowerInvariant()}\" data-location=\"{locStr}\" data-search=\"{H(searchStr)}\" onclick=\"toggleDetail('{detailId}')\">");
            // The arrow id is "arrow-" plus the detail id, which is the exact id toggleDetail
            // builds to swap the arrow glyph between ▶ and ▼.
            sb.AppendLine($"                <td class=\"expand-cell\"><span class=\"arrow-icon\" id=\"arrow-{detailId}\">▶</span></td>");
            sb.AppendLine($"                <td class=\"name-cell\"><strong>{H(e.Name)}</strong></td>");
            // Falls back to the enum name when no location detail text is present.
            sb.AppendLine($"                <td><span class=\"badge-loc\">{H(e.LocationDetail ?? e.Location.ToString())}</span></td>");
            sb.AppendLine($"                <td class=\"publisher-cell\">{H(e.Publisher)}</td>");
            // The CSS class and the label come from separate switches; an unmapped status gets the
            // "unknown" class, which has no matching rule in the stylesheet, and shows its enum
            // name.
            sb.AppendLine($"                <td><span class=\"badge-status {statusCss}\">{GetStatusDisplayName(e.Status)}</span></td>");
            sb.AppendLine($"                <td>{RenderEntryAiRating(e)}</td>");
            sb.AppendLine($"                <td>{RenderCirclBadge(e.KasperskyZone, e.KasperskyDetection)}</td>");
            sb.AppendLine($"                <td>{RenderThreatBadge(e.ThreatInfo)}</td>");
            sb.AppendLine("              </tr>");

            // Раскрывающаяся строка деталей
            sb.AppendLine($"              <tr id=\"{detailId}\" class=\"detail-row\" style=\"display: none;\">");
            sb.AppendLine("                <td colspan=\"8\">");
            sb.AppendLine("                  <div class=\"detail-card\">");
            sb.AppendLine("                    <div class=\"detail-grid\">");
            sb.AppendLine("                      <div class=\"detail-item full-width\">");
            sb.AppendLine("                        <div class=\"detail-label\">Командная строка запуска:</div>");
            // Shows the command line when present, otherwise the file path, otherwise a dash, so
            // the block is never empty.
            sb.AppendLine($"                        <pre class=\"detail-code\">{H(e.CommandLine ?? e.FilePath ?? "—")}</pre>");
            sb.AppendLine("                      </div>");
            sb.AppendLine("                      <div class=\"detail-item full-width\">");
            sb.AppendLine("                        <div class=\"detail-label\">Путь к файлу:</div>");
            sb.AppendLine($"                        <div class=\"detail-path\">{H(e.FilePath ?? "—")}</div>");
            sb.AppendLine("                      </div>");
            // The hash block is left out entirely when SHA256 is null or empty, instead of showing
            // a placeholder like the other fields.
            if (!string.IsNullOrEmpty(e.SHA256))
            {
                sb.AppendLine("                      <div class=\"detail-item\">");
                sb.AppendLine("                        <div class=\"detail-label\">Хеш SHA-256:</div>");
                sb.AppendLine($"                        <div class=\"detail-hash\">{H(e.SHA256)}</div>");
                sb.AppendLine("                      </div>");
            }
            sb.AppendLine("                      <div class=\"detail-item\">");
            sb.AppendLine("                        <div class=\"detail-label\">Обнаружено:</div>");
            // DetectedAt is converted to local time before formatting, so the printed time depends
            // on the zone of the machine that renders the report.
            sb.AppendLine($"                        <div>{e.DetectedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}</div>");
            sb.AppendLine("                      </div>");

            // The extra null check on ti repeats what hasThreat already implies; it lets the
            // compiler treat ti as non-null inside the block.
            if (hasThreat && ti != null)
            {
                sb.AppendLine("                      <div class=\"detail-item full-width threat-box\">");
                sb.AppendLine($"                        <div class=\"detail-label threat-title\">⚠ Эвристический анализ командной строки ({ti.ThreatLevel}):</div>");
                sb.AppendLine($"                        <div class=\"threat-desc\">{H(ti.Description)}</div>");
                // The indicator list is written only when there is at least one indicator, so no
                // empty list element appears.
                if (ti.Indicators != null && ti.Indicators.Count > 0)
                {
                    sb.AppendLine("                        <ul class=\"threat-indicators\">");
                    foreach (var ind in ti.Indicators)
                    {
                        sb.AppendLine($"                          <li>{H(ind)}</li>");
                    }
                    sb.AppendLine("                        </ul>");
                }
                sb.AppendLine("                      </div>");
            }

            // The AI box is shown only when there is a recommendation text; category and risk fall
            // back to default labels when missing.
            if (!string.IsNullOrEmpty(e.AiRecommendation))
            {
                sb.AppendLine("                      <div class=\"detail-item full-width ai-box\">");
                sb.AppendLine($"                        <div class=\"detail-label ai-title\">🤖 Оценка искусственного интеллекта ({H(e.AiCategory ?? "Общее")} / {H(e.AiRisk ?? "Не указан")}):</div>");
                sb.AppendLine($"                        <div class=\"ai-desc\">{H(e.AiRecommendation)}</div>");
                sb.AppendLine("                      </div>");
            }

            sb.AppendLine("                    </div>");
            sb.AppendLine("                  </div>");
            sb.AppendLine("                </td>");
            sb.AppendLine("              </tr>");
        }

        sb.AppendLine("            </tbody>");
        sb.AppendLine("          </table>");
        sb.AppendLine("        </div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </div>");
    }

    /// <summary>
    /// Renders the process snapshot as single rows with no detail row and no click handler. Only
    /// data-threat and data-search are set, so the script's status and location filters have
    /// nothing to match here.
    /// </summary>
    private static void AppendProcessesSection(StringBuilder sb, List<ProcessInfo> processes)
    {
        sb.AppendLine("    <div id=\"tab-processes\" class=\"tab-content\">");
        sb.AppendLine("      <div class=\"table-card\">");
        sb.AppendLine("        <div class=\"table-header-row\">");
        sb.AppendLine("          <h2>Активные процессы системы (Snapshot)</h2>");
        sb.AppendLine($"          <div class=\"table-stats\">Всего: <span id=\"processCount\">{processes.Count}</span></div>");
        sb.AppendLine("        </div>");
        sb.AppendLine("        <div class=\"table-responsive\">");
        sb.AppendLine("          <table class=\"audit-table\" id=\"processTable\">");
        sb.AppendLine("            <thead>");
        sb.AppendLine("              <tr>");
        sb.AppendLine("                <th>PID</th>");
        sb.AppendLine("                <th>Имя процесса</th>");
        sb.AppendLine("                <th>Издатель</th>");
        sb.AppendLine("                <th>ЦП %</th>");
        sb.AppendLine("                <th>Память (ОЗУ)</th>");
        sb.AppendLine("                <th>Диск</th>");
        sb.AppendLine("                <th>Сеть</th>");
        sb.AppendLine("                <th>Автозапуск</th>");
        sb.AppendLine("                <th>Статус</th>");
        sb.AppendLine("                <th>Эвристика CLI</th>");
        sb.AppendLine("              </tr>");
        sb.AppendLine("            </thead>");
        sb.AppendLine("            <tbody>");

        foreach (var proc in processes)
        {
            // Same null-safe threat test as the startup table; the result drives the row highlight
            // class and the data-threat flag.
            bool hasThreat = proc.ThreatInfo != null && proc.ThreatInfo.HasThreat;
            string rowClass = hasThreat ? "row-threat" : string.Empty;

            // Converts bytes to megabytes by dividing by 1024 twice. For example, 104,857,600
            // bytes gives 100.0 МБ.
            double ramMb = proc.WorkingSetBytes / (1024.0 * 1024.0);
            // Read and write rates are summed before converting to kilobytes. For example,
            // 1,048,576 plus 524,288 bytes per second gives 1536 KB, which FormatRate shows as
            // "1.5 МБ/с".
            double diskKb = (proc.DiskReadBytesPerSec + proc.DiskWriteBytesPerSec) / 1024.0;
            double netKb = proc.NetworkBytesPerSec / 1024.0;

            // The PID is included so typing a process id in the search box finds that row.
            string searchStr = $"{proc.ProcessId} {proc.ProcessName} {proc.Publisher} {proc.FilePath} {proc.CommandLine}".ToLowerInvariant();

            sb.AppendLine($"              <tr class=\"data-row {rowClass}\" data-threat=\"{hasThreat.ToString().ToLowerInvariant()}\" data-search=\"{H(searchStr)}\">");
            sb.AppendLine($"                <td class=\"mono\">{proc.ProcessId}</td>");
            sb.AppendLine($"                <td class=\"name-cell\"><strong>{H(proc.ProcessName)}</strong></td>");
            sb.AppendLine($"                <td class=\"publisher-cell\">{H(proc.Publisher)}</td>");
            sb.AppendLine($"                <td class=\"mono\">{proc.CpuUsagePercent:F1}%</td>");
            sb.AppendLine($"                <td class=\"mono\">{ramMb:F1} МБ</td>");
            sb.AppendLine($"                <td class=\"mono\">{FormatRate(diskKb)}</td>");
            sb.AppendLine($"                <td class=\"mono\">{FormatRate(netKb)}</td>");
            // Cells are built by helper methods so each badge's rules stay in one place: startup
            // origin, process state and CLI heuristic result.
            sb.AppendLine($"                <td>{RenderStartupLink(proc)}</td>");
            sb.AppendLine($"                <td>{RenderProcessState(proc)}</td>");
            sb.AppendLine($"                <td>{RenderThreatBadge(proc.ThreatInfo)}</td>");
            sb.AppendLine("              </tr>");
        }

        sb.AppendLine("            </tbody>");
        sb.AppendLine("          </table>");
        sb.AppendLine("        </div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </div>");
    }

    private static void AppendFooter(StringBuilder sb, AuditMetadata m)
    {
        sb.AppendLine("    <footer class=\"report-footer\">");
        // The ampersand is written already escaped because this literal bypasses H.
        sb.AppendLine("      <div>Сгенерировано утилитой <strong>Startup Monitor</strong> v" + H(m.AppVersion) + " • EDR-lite &amp; Windows Startup Guard</div>");
        sb.AppendLine("      <div class=\"footer-sub\">Все права защищены. Отчет предназначен для системного аудита и анализа безопасности.</div>");
        sb.AppendLine("    </footer>");
    }

    // ── БЕЙДЖИ И ИЗОБРАЖЕНИЯ ────────────────────────

    private static string RenderAiStars(double avgRating)
    {
        // Zero or a negative average means no entries were rated, so a text label replaces the
        // stars.
        if (avgRating <= 0) return "<span class=\"stars-none\">Не оценено</span>";

        // The scale is inverted: a lower average gives more stars. For example, 1.5 maps to 5
        // stars, 4.0 to 4, 4.5 to 3, 7.9 to 2 and anything above 8.0 to 1.
        int stars = avgRating switch
        {
            <= 2.0 => 5,
            <= 4.0 => 4,
            <= 6.0 => 3,
            <= 8.0 => 2,
            _ => 1
        };

        // The star count picks a colour class from green for 5 down to red for 1; the default arm
        // covers 1 because the count can only be 1 to 5.
        string color = stars switch
        {
            5 => "star-green",
            4 => "star-lime",
            3 => "star-amber",
            2 => "star-orange",
            _ => "star-red"
        };

        string filled = new string('★', stars);
        // Filled plus empty glyphs always total five, so every rating shows a row of the same
        // width.
        string empty = new string('☆', 5 - stars);

        return $"<span class=\"{color}\">{filled}{empty}</span>";
    }

    /// <summary>
    /// Per-entry version of the star rendering, using the same thresholds and colours as
    /// RenderAiStars. For example, a rating of 3 falls in the "&lt;= 4" arm and shows four lime
    /// stars.
    /// </summary>
    private static string RenderEntryAiRating(StartupEntry entry)
    {
        // A rating of zero or below means the entry was not rated, and a dash is shown instead of
        // stars.
        if (entry.AiRating <= 0) return "<span class=\"stars-none\">—</span>";
        
        int stars = entry.AiRating switch
        {
            <= 2 => 5,
            <= 4 => 4,
            <= 6 => 3,
            <= 8 => 2,
            _ => 1
        };

        string color = stars switch
        {
            5 => "star-green",
            4 => "star-lime",
            3 => "star-amber",
            2 => "star-orange",
            _ => "star-red"
        };

        string filled = new string('★', stars);
        string empty = new string('☆', 5 - stars);

        // The tooltip shows the raw rating out of ten and the encoded risk text; a null risk
        // becomes empty parentheses because H maps null to an empty string.
        return $"<span class=\"{color}\" title=\"Оценка: {entry.AiRating}/10 ({H(entry.AiRisk)})\">{filled}{empty}</span>";
    }

    /// <summary>
    /// Maps a zone string to one of four badge kinds. The comparison is case-insensitive because
    /// the zone is lowercased first, and a null zone becomes empty and falls through to "not
    /// checked".
    /// </summary>
    private static string RenderCirclBadge(string? zone, string? detection)
    {
        string z = zone?.ToLowerInvariant() ?? "";

        // "found" and "red" are treated as the same state. A null detection leaves the tooltip
        // empty while the visible text falls back to a generic label.
        if (z == "found" || z == "red")
            return $"<span class=\"badge-circl red\" title=\"{H(detection)}\">Угроза: {H(detection ?? "Malware")}</span>";
        if (z == "yellow")
            return $"<span class=\"badge-circl yellow\" title=\"{H(detection)}\">Подозрительно: {H(detection ?? "Adware/Riskware")}</span>";
        // Clean and trusted zones share the green style and differ only in the label.
        if (z == "notfound" || z == "green")
            return "<span class=\"badge-circl green\">Чист (Kaspersky)</span>";
        if (z == "trusted")
            return "<span class=\"badge-circl green\">Доверенный</span>";
            
        // Any zone not matched above, including unknown strings, is shown as not checked.
        return "<span class=\"badge-circl grey\">Не проверялся</span>";
    }

    private static string RenderThreatBadge(CliThreatInfo? info)
    {
        // Null info and info without a threat both produce a plain dash, so callers can pass
        // ThreatInfo without checking it.
        if (info == null || !info.HasThreat)
            return "<span class=\"threat-none\">—</span>";

        // Only High and Medium have their own styles; every other level, including unknown values,
        // is shown with the low style.
        string css = info.ThreatLevel switch
        {
            CliThreatLevel.High => "badge-threat high",
            CliThreatLevel.Medium => "badge-threat medium",
            _ => "badge-threat low"
        };

        // The description becomes the tooltip, and BadgeText falls back to a generic label when it
        // is null.
        return $"<span class=\"{css}\" title=\"{H(info.Description)}\">⚠ {H(info.BadgeText ?? "Угроза CLI")}</span>";
    }

    private static string RenderStartupLink(ProcessInfo proc)
    {
        // Processes not launched from a startup point get a muted dash instead of a badge.
        if (!proc.IsFromStartup) return "<span class=\"proc-normal\">—</span>";
        // The tooltip names the startup location enum when one is known, otherwise a generic word.
        string title = proc.StartupLocation.HasValue ? proc.StartupLocation.Value.ToString() : "Автозапуск";
        return $"<span class=\"badge-startup\" title=\"{H(title)}\">🛡 Автозапуск</span>";
    }

    /// <summary>
    /// Shows exactly one state, chosen by checking flags in a fixed priority order. A process that
    /// is both blocked and a service shows only the blacklist badge, so the order of these checks
    /// decides what users see.
    /// </summary>
    private static string RenderProcessState(ProcessInfo proc)
    {
        if (proc.IsBlocked) return "<span class=\"badge-status blocked\">Чёрный список</span>";
        if (proc.IsSuspended) return "<span class=\"badge-status suspended\">⏸ Приостановлен</span>";
        if (proc.IsService) return "<span class=\"badge-status service\">Служба</span>";
        if (proc.IsSystemProcess) return "<span class=\"badge-status system\">Системный</span>";
        return "<span class=\"badge-status active\">Активен</span>";
    }

    // ── УТИЛИТЫ ФОРМАТИРОВАНИЯ ───────────────────────

    private static string GetStatusCssClass(EntryStatus status) => status switch
    {
        EntryStatus.Enabled => "enabled",
        EntryStatus.Disabled => "disabled",
        EntryStatus.Blocked => "blocked",
        _ => "unknown"
    };

    /// <summary>
    /// Display labels for statuses; an enum value without its own arm shows its raw enum name.
    /// </summary>
    private static string GetStatusDisplayName(EntryStatus status) => status switch
    {
        EntryStatus.Enabled => "Включена",
        EntryStatus.Disabled => "Отключена",
        EntryStatus.Blocked => "Заблокирована",
        _ => status.ToString()
    };

    /// <summary>
    /// Takes a rate in kilobytes per second. Values of 1024 or more switch to megabytes, so 2048
    /// gives "2.0 МБ/с"; positive values below that keep kilobytes, for example 12.34 gives "12.3
    /// КБ/с".
    /// </summary>
    private static string FormatRate(double kbs)
    {
        if (kbs >= 1024) return $"{kbs / 1024.0:F1} МБ/с";
        // Zero and negative rates both fall through to a fixed "0 КБ/с" label.
        if (kbs > 0) return $"{kbs:F1} КБ/с";
        return "0 КБ/с";
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass optional fields directly
    /// and get empty text instead of an exception.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    // ── CSS И СКРИПТЫ ────────────────────────────────

    private static void AppendStyles(StringBuilder sb)
    {
        // A verbatim string holding the whole stylesheet. Class names such as tab-content,
        // detail-row, chip and the star-* colours are shared with the markup and the script, so
        // they must be renamed together. The print media block shows every tab and detail row and
        // hides the controls.
        sb.AppendLine(@"
    :root {
      --bg-main: #0B0F19;
      --bg-card: rgba(17, 24, 39, 0.7);
      --bg-card-hover: rgba(26, 36, 56, 0.85);
      --border-card: rgba(255, 255, 255, 0.08);
      --text-main: #F1F5F9;
      --text-muted: #94A3B8;
      --accent-cyan: #00D2D3;
      --accent-blue: #3B82F6;
      --success: #10B981;
      --warning: #F59E0B;
      --danger: #EF4444;
      --radius: 12px;
    }
    * { box-sizing: border-box; margin: 0; padding: 0; }
    body {
      background-color: var(--bg-main);
      color: var(--text-main);
      font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI Variable Text', 'Segoe UI', Roboto, sans-serif;
      line-height: 1.5;
      padding: 24px;
      font-size: 14px;
    }
    .report-wrapper { max-width: 1400px; margin: 0 auto; }
    .report-header {
      display: flex;
      justify-content: space-between;
      align-items: flex-start;
      padding: 24px;
      background: linear-gradient(135deg, rgba(0, 210, 211, 0.08) 0%, rgba(59, 130, 246, 0.05) 100%), var(--bg-card);
      border: 1px solid var(--border-card);
      border-radius: var(--radius);
      margin-bottom: 20px;
      backdrop-filter: blur(16px);
      flex-wrap: wrap;
      gap: 16px;
    }
    .header-left { display: flex; align-items: center; gap: 16px; }
    .logo-badge {
      width: 48px; height: 48px;
      border-radius: 12px;
      background: rgba(0, 210, 211, 0.1);
      display: flex; align-items: center; justify-content: center;
      border: 1px solid rgba(0, 210, 211, 0.3);
    }
    .report-title { font-size: 24px; font-weight: 700; }
    .title-accent { color: var(--accent-cyan); font-weight: 400; }
    .report-subtitle { color: var(--text-muted); font-size: 13px; }
    .header-meta { display: flex; flex-wrap: wrap; gap: 8px; justify-content: flex-end; }
    .meta-pill {
      background: rgba(255, 255, 255, 0.04);
      padding: 4px 10px;
      border-radius: 6px;
      border: 1px solid rgba(255, 255, 255, 0.06);
      font-size: 12px;
    }
    .meta-label { color: var(--text-muted); margin-right: 4px; }
    .meta-val { color: var(--text-main); }
    .kpi-grid {
      display: grid;
      grid-template-columns: repeat(auto-fit, minmax(220px, 1fr));
      gap: 16px;
      margin-bottom: 24px;
    }
    .kpi-card {
      background: var(--bg-card);
      border: 1px solid var(--border-card);
      border-radius: var(--radius);
      padding: 18px;
      position: relative;
      overflow: hidden;
      transition: transform 0.2s, border-color 0.2s;
    }
    .kpi-card:hover { transform: translateY(-2px); border-color: rgba(255, 255, 255, 0.15); }
    .kpi-card::before {
      content: ''; position: absolute; top: 0; left: 0; width: 4px; height: 100%;
    }
    .card-total::before { background: var(--accent-blue); }
    .card-threats::before { background: var(--warning); }
    .card-threats.alert::before { background: var(--danger); }
    .card-blocked::before { background: #E11D48; }
    .card-ai::before { background: var(--success); }
    .card-procs::before { background: var(--accent-cyan); }
    .kpi-title { font-size: 12px; font-weight: 600; text-transform: uppercase; letter-spacing: 0.5px; color: var(--text-muted); margin-bottom: 8px; }
    .kpi-value { font-size: 28px; font-weight: 700; line-height: 1.1; margin-bottom: 6px; }
    .kpi-detail { font-size: 12px; color: var(--text-muted); }
    .ai-stars { font-size: 20px; }
    .controls-bar {
      display: flex;
      flex-wrap: wrap;
      align-items: center;
      justify-content: space-between;
      gap: 12px;
      margin-bottom: 16px;
    }
    .tabs-group { display: flex; gap: 4px; background: rgba(255, 255, 255, 0.03); padding: 4px; border-radius: 8px; }
    .tab-btn {
      background: transparent; border: none; color: var(--text-muted);
      padding: 8px 16px; border-radius: 6px; cursor: pointer; font-size: 13px; font-weight: 600;
      transition: all 0.2s; display: flex; align-items: center; gap: 6px;
    }
    .tab-btn.active { background: rgba(255, 255, 255, 0.08); color: var(--text-main); }
    .counter-pill { background: rgba(255, 255, 255, 0.1); padding: 1px 6px; border-radius: 10px; font-size: 11px; }
    .search-group { flex: 1; min-width: 260px; max-width: 450px; }
    .search-group input {
      width: 100%; background: var(--bg-card); border: 1px solid var(--border-card);
      border-radius: 8px; padding: 8px 14px; color: var(--text-main); font-size: 13px; outline: none;
    }
    .search-group input:focus { border-color: var(--accent-cyan); }
    .filter-chips { display: flex; gap: 6px; flex-wrap: wrap; }
    .chip {
      background: rgba(255, 255, 255, 0.04); border: 1px solid rgba(255, 255, 255, 0.06);
      color: var(--text-muted); padding: 5px 12px; border-radius: 16px; font-size: 12px; cursor: pointer; transition: all 0.2s;
    }
    .chip:hover { border-color: rgba(255, 255, 255, 0.2); color: var(--text-main); }
    .chip.active { background: rgba(0, 210, 211, 0.15); border-color: var(--accent-cyan); color: var(--accent-cyan); font-weight: 600; }
    .chip-threat.active { background: rgba(239, 68, 68, 0.2); border-color: var(--danger); color: var(--danger); }
    .table-card {
      background: var(--bg-card); border: 1px solid var(--border-card);
      border-radius: var(--radius); overflow: hidden; backdrop-filter: blur(16px);
    }
    .table-header-row {
      display: flex; justify-content: space-between; align-items: center; padding: 16px 20px;
      border-bottom: 1px solid var(--border-card);
    }
    .table-header-row h2 { font-size: 16px; font-weight: 600; }
    .table-stats { color: var(--text-muted); font-size: 13px; }
    .table-responsive { overflow-x: auto; }
    .audit-table { width: 100%; border-collapse: collapse; text-align: left; }
    .audit-table th {
      padding: 12px 16px; font-size: 12px; font-weight: 600; text-transform: uppercase;
      letter-spacing: 0.5px; color: var(--text-muted); border-bottom: 1px solid var(--border-card);
      background: rgba(0, 0, 0, 0.2);
    }
    .audit-table td { padding: 12px 16px; border-bottom: 1px solid rgba(255, 255, 255, 0.04); font-size: 13px; }
    .data-row { cursor: pointer; transition: background 0.15s; }
    .data-row:hover { background: var(--bg-card-hover); }
    .row-threat { background: rgba(239, 68, 68, 0.06); }
    .expand-cell { text-align: center; color: var(--text-muted); width: 24px; }
    .name-cell strong { color: #FFF; }
    .publisher-cell { color: var(--text-muted); font-size: 12px; max-width: 200px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
    .mono { font-family: 'Cascadia Code', Consolas, monospace; font-size: 12px; }
    .badge-status {
      display: inline-block; padding: 3px 8px; border-radius: 4px; font-size: 11px; font-weight: 600;
    }
    .badge-status.enabled { background: rgba(16, 185, 129, 0.15); color: #34D399; border: 1px solid rgba(16, 185, 129, 0.3); }
    .badge-status.disabled { background: rgba(148, 163, 184, 0.15); color: #94A3B8; border: 1px solid rgba(148, 163, 184, 0.3); }
    .badge-status.blocked { background: rgba(239, 68, 68, 0.2); color: #F87171; border: 1px solid rgba(239, 68, 68, 0.3); }
    .badge-status.suspended { background: rgba(245, 158, 11, 0.2); color: #FBBF24; border: 1px solid rgba(245, 158, 11, 0.3); }
    .badge-status.service { background: rgba(59, 130, 246, 0.15); color: #60A5FA; border: 1px solid rgba(59, 130, 246, 0.3); }
    .badge-status.system { background: rgba(168, 85, 247, 0.15); color: #C084FC; border: 1px solid rgba(168, 85, 247, 0.3); }
    .badge-status.active { background: rgba(16, 185, 129, 0.1); color: #34D399; }
    .badge-loc { font-size: 11px; color: var(--text-muted); background: rgba(255, 255, 255, 0.04); padding: 2px 6px; border-radius: 4px; }
    .badge-circl { display: inline-block; padding: 2px 7px; border-radius: 4px; font-size: 11px; font-weight: 500; }
    .badge-circl.green { background: rgba(16, 185, 129, 0.15); color: #34D399; }
    .badge-circl.red { background: rgba(239, 68, 68, 0.2); color: #F87171; font-weight: 600; }
    .badge-circl.grey { color: #64748B; }
    .badge-threat {
      display: inline-block; padding: 3px 8px; border-radius: 4px; font-size: 11px; font-weight: 600;
    }
    .badge-threat.high { background: rgba(239, 68, 68, 0.25); color: #F87171; border: 1px solid rgba(239, 68, 68, 0.4); }
    .badge-threat.medium { background: rgba(245, 158, 11, 0.25); color: #FBBF24; border: 1px solid rgba(245, 158, 11, 0.4); }
    .badge-threat.low { background: rgba(59, 130, 246, 0.2); color: #60A5FA; border: 1px solid rgba(59, 130, 246, 0.3); }
    .badge-startup { display: inline-block; padding: 2px 6px; border-radius: 4px; font-size: 11px; background: rgba(0, 210, 211, 0.15); color: var(--accent-cyan); }
    .star-green { color: #10B981; }
    .star-lime { color: #84CC16; }
    .star-amber { color: #F59E0B; }
    .star-orange { color: #F97316; }
    .star-red { color: #EF4444; }
    .stars-none { color: #64748B; }
    .threat-none, .proc-normal { color: #475569; }
    .detail-row td { background: rgba(0, 0, 0, 0.35); padding: 16px 20px; }
    .detail-card { background: rgba(255, 255, 255, 0.02); border: 1px solid rgba(255, 255, 255, 0.05); border-radius: 8px; padding: 14px; }
    .detail-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 12px; }
    .detail-item.full-width { grid-column: span 2; }
    .detail-label { font-size: 11px; text-transform: uppercase; font-weight: 600; color: var(--text-muted); margin-bottom: 4px; }
    .detail-code { background: #070A10; padding: 8px 12px; border-radius: 6px; font-family: monospace; font-size: 12px; color: #E2E8F0; word-break: break-all; white-space: pre-wrap; }
    .detail-path, .detail-hash { font-family: monospace; font-size: 12px; color: #CBD5E1; word-break: break-all; }
    .threat-box { background: rgba(239, 68, 68, 0.08); border: 1px solid rgba(239, 68, 68, 0.2); border-radius: 6px; padding: 10px 14px; }
    .threat-title { color: #F87171; font-weight: 700; }
    .threat-desc { color: #FCA5A5; font-size: 13px; margin-bottom: 6px; }
    .threat-indicators { margin-left: 20px; color: #FCA5A5; font-size: 12px; }
    .ai-box { background: rgba(16, 185, 129, 0.08); border: 1px solid rgba(16, 185, 129, 0.2); border-radius: 6px; padding: 10px 14px; }
    .ai-title { color: #34D399; font-weight: 700; }
    .ai-desc { color: #D1FAE5; font-size: 13px; }
    .tab-content { display: none; }
    .tab-content.active { display: block; }
    .report-footer { margin-top: 32px; text-align: center; color: var(--text-muted); font-size: 12px; padding: 16px; border-top: 1px solid var(--border-card); }
    .footer-sub { font-size: 11px; margin-top: 4px; color: #64748B; }

    @media print {
      body { background: #FFF !important; color: #000 !important; padding: 0 !important; }
      .report-wrapper { max-width: 100% !important; }
      .controls-bar, .expand-cell, .arrow-icon { display: none !important; }
      .kpi-card, .table-card, .report-header { background: #FFF !important; border: 1px solid #CCC !important; color: #000 !important; }
      .kpi-title, .kpi-detail, .meta-label, .table-stats, th { color: #333 !important; }
      .kpi-value, .name-cell strong { color: #000 !important; }
      .tab-content { display: block !important; }
      .detail-row { display: table-row !important; }
      .badge-status, .badge-threat, .badge-circl { border: 1px solid #999 !important; color: #000 !important; background: transparent !important; }
      .detail-code { background: #F3F4F6 !important; color: #000 !important; border: 1px solid #CCC !important; }
    }
");
    }

    private static void AppendScripts(StringBuilder sb)
    {
        // A verbatim string holding the page script. currentFilter is the only shared state:
        // setFilter updates it, and filterTables reads it together with the live search text each
        // time it reapplies visibility to both tables and rewrites the visible-row counters. The
        // "enabled", "blocked" and "services" chips only narrow the startup table, and the process
        // table only responds to "threats" and the search text.
        sb.AppendLine(@"
    let currentFilter = 'all';

    function switchTab(tabId) {
      document.querySelectorAll('.tab-content').forEach(el => el.classList.remove('active'));
      document.querySelectorAll('.tab-btn').forEach(el => el.classList.remove('active'));
      const target = document.getElementById(tabId);
      if (target) target.classList.add('active');
      event.currentTarget.classList.add('active');
      filterTables();
    }

    function toggleDetail(detailId) {
      const row = document.getElementById(detailId);
      const arrow = document.getElementById('arrow-' + detailId);
      if (!row) return;
      if (row.style.display === 'none' || !row.style.display) {
        row.style.display = 'table-row';
        if (arrow) arrow.textContent = '▼';
      } else {
        row.style.display = 'none';
        if (arrow) arrow.textContent = '▶';
      }
    }

    function setFilter(filter, btn) {
      currentFilter = filter;
      document.querySelectorAll('.chip').forEach(c => c.classList.remove('active'));
      if (btn) btn.classList.add('active');
      filterTables();
    }

    function filterTables() {
      const query = (document.getElementById('liveSearch').value || '').trim().toLowerCase();
      
      // Фильтр автозапуска
      let visibleStartup = 0;
      document.querySelectorAll('#startupTable tbody tr.data-row').forEach(row => {
        const search = row.getAttribute('data-search') || '';
        const status = row.getAttribute('data-status') || '';
        const isThreat = row.getAttribute('data-threat') === 'true';
        const location = row.getAttribute('data-location') || '';
        
        let matchesQuery = !query || search.includes(query);
        let matchesFilter = true;

        if (currentFilter === 'threats') matchesFilter = isThreat;
        else if (currentFilter === 'enabled') matchesFilter = (status === 'enabled');
        else if (currentFilter === 'blocked') matchesFilter = (status === 'blocked');
        else if (currentFilter === 'services') matchesFilter = location.includes('service');

        const isVisible = matchesQuery && matchesFilter;
        row.style.display = isVisible ? '' : 'none';
        
        // Скрываем раскрытые детали, если строка скрыта
        const next = row.nextElementSibling;
        if (next && next.classList.contains('detail-row') && !isVisible) {
          next.style.display = 'none';
        }

        if (isVisible) visibleStartup++;
      });
      const startupCounter = document.getElementById('startupCount');
      if (startupCounter) startupCounter.textContent = visibleStartup;

      // Фильтр процессов
      let visibleProcs = 0;
      document.querySelectorAll('#processTable tbody tr.data-row').forEach(row => {
        const search = row.getAttribute('data-search') || '';
        const isThreat = row.getAttribute('data-threat') === 'true';

        let matchesQuery = !query || search.includes(query);
        let matchesFilter = true;
        if (currentFilter === 'threats') matchesFilter = isThreat;

        const isVisible = matchesQuery && matchesFilter;
        row.style.display = isVisible ? '' : 'none';
        if (isVisible) visibleProcs++;
      });
      const procCounter = document.getElementById('processCount');
      if (procCounter) procCounter.textContent = visibleProcs;
    }
");
    }
}
