/*
 * Scores a startup entry's executable path and command line against fixed substring heuristics. It
 * returns a CliThreatInfo with a level, a badge, a description and every matched indicator.
 * Analyze joins path and command into one text and runs six independent checks. Each check
 * lower-cases its input, appends English indicator strings to a shared list and reports whether it
 * matched. The location and double-extension checks receive path and command separately, and the
 * double-extension check is the only one that touches the file system. Badge and description come
 * from the first matching flag in a fixed priority, while Indicators keeps all matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Helpers;

/// <summary>
/// Продвинутый статический анализатор команд и флагов запуска для выявления аномалий:
/// закодированного Base64 внутри PowerShell/CMD, скачивания полезной нагрузки для обхода
/// защиты политик (IEX Downloader), сокрытия окон, двойных расширений и спуфинга путей.
/// </summary>
public static class CliHeuristicAnalyzer
{
    /// <summary>
    /// Выполняет глубокий анализ параметров CLI и возвращает обогащённый обёрлет <see cref="CliThreatInfo"/>.
    /// </summary>
    /// <param name="commandLine">Параметры запуска, заданные пользователем.</param>
    /// <param name="filePath">Абсолютный путь к исполняемому файлу.</param>
    public static CliThreatInfo Analyze(string? commandLine, string? filePath = null)
    {
        var result = new CliThreatInfo();
        var indicators = new List<string>();

        // Nulls become empty strings, so no check sees null. When both values are blank, the
        // default CliThreatInfo with no threat is returned.
        var cmd = commandLine ?? string.Empty;
        var path = filePath ?? string.Empty;

        if (string.IsNullOrWhiteSpace(cmd) && string.IsNullOrWhiteSpace(path))
            return result;

        // The joined form supplies the leading space some patterns need. For example, path
        // powershell.exe with command "-enc AAA" gives "powershell.exe -enc AAA", which contains "
        // -enc ".
        var textToScan = string.IsNullOrEmpty(cmd) ? path : (string.IsNullOrEmpty(path) ? cmd : path + " " + cmd);

        // 1. Анализ обфусцированных Base64-команд в PowerShell / CMD
        bool hasBase64 = CheckBase64Patterns(textToScan, indicators);

        // 2. Проверка на загрузчики полезной нагрузки (Downloader / Cradle)
        bool hasDownloader = CheckDownloaderPatterns(textToScan, indicators);

        // 3. Проверка на запуск в скрытом фоновом режиме без консоли
        bool hasHidden = CheckHiddenExecutionPatterns(textToScan, indicators);

        // 4. Проверка на подозрительные каталоги запуска
        bool hasSuspiciousPath = CheckSuspiciousLocations(path, cmd, indicators);

        // 5. Проверка на двойное расширение (маскировка под документы/картинки)
        bool hasDoubleExtension = CheckDoubleExtension(path, cmd, indicators);

        // 6. Проверка обхода политик выполнения PowerShell
        bool hasBypassPolicy = CheckBypassPolicy(textToScan, indicators);

        // Indicators, level, badge and description are set only when at least one check added an
        // indicator. Otherwise the result keeps its defaults.
        if (indicators.Count > 0)
        {
            result.HasThreat = true;
            result.Indicators = indicators;

            // Hidden execution or policy bypass alone falls to Medium, but the two together count
            // as High. Example: "-w hidden -ep bypass" sets both flags and yields High with the
            // hidden-bypass badge.
            if (hasBase64 || hasDownloader || hasDoubleExtension || (hasHidden && hasBypassPolicy))
            {
                result.ThreatLevel = CliThreatLevel.High;
                // Within High, the badge priority is Base64, then downloader, then double
                // extension, then the hidden-plus-bypass pair. A text matching both Base64 and
                // downloader shows the Base64 badge but lists both indicators.
                if (hasBase64)
                {
                    result.BadgeText = "Base64 скрипт";
                    result.Description = "Обнаружена закодированная Base64-команда PowerShell, используемая для сокрытия полезной нагрузки.";
                }
                else if (hasDownloader)
                {
                    result.BadgeText = "Сетевой загрузчик";
                    result.Description = "Командная строка содержит инструкции для скачивания и запуска кода из сети интернет (IEX/curl/bitsadmin).";
                }
                else if (hasDoubleExtension)
                {
                    result.BadgeText = "Маскировка расширения";
                    result.Description = "Файл использует двойное расширение для маскировки исполняемого кода под документ или картинку.";
                }
                else
                {
                    result.BadgeText = "Скрытый обход политик";
                    result.Description = "Скрытый запуск скрипта в фоновом режиме с принудительным обходом политик выполнения Windows.";
                }
            }
            else if (hasSuspiciousPath || hasHidden || hasBypassPolicy)
            {
                // Within Medium, the suspicious location outranks hidden execution, which outranks
                // policy bypass.
                result.ThreatLevel = CliThreatLevel.Medium;
                if (hasSuspiciousPath)
                {
                    result.BadgeText = "Запуск из Temp";
                    result.Description = "Программа запускается из временной папки или общедоступного каталога (Temp/Public/PerfLogs).";
                }
                else if (hasHidden)
                {
                    result.BadgeText = "Скрытый запуск";
                    result.Description = "Процесс запускается со скрытием окна консоли (-WindowStyle Hidden / vbHide).";
                }
                else
                {
                    result.BadgeText = "Обход политик";
                    result.Description = "Используются параметры обхода стандартных политик безопасности PowerShell (-ExecutionPolicy Bypass).";
                }
            }
            else
            {
                result.ThreatLevel = CliThreatLevel.Low;
                result.BadgeText = "Аномалия CLI";
                result.Description = "Обнаружены нестандартные параметры командной строки.";
            }
        }

        return result;
    }

    /// <summary>Проверка флагов Base64-кодирования.</summary>
    private static bool CheckBase64Patterns(string text, List<string> indicators)
    {
        var found = false;
        var lower = text.ToLowerInvariant();

        // Детекция символов кодирования PowerShell: -enc, -encodedcommand, /enc, /encodedcommand
        if (lower.Contains("powershell") || lower.Contains("pwsh"))
        {
            // The flag is looked for only when powershell or pwsh appears somewhere in the text.
            // Each form needs a space on both sides, so "powershell -enc" at the very end of the
            // text does not match, while the short " -e " form does.
            if (lower.Contains(" -enc ") || lower.Contains(" /enc ") || lower.Contains(" -encodedcommand ") || lower.Contains(" /encodedcommand ") || lower.Contains(" -e ") || lower.Contains(" /e "))
            {
                indicators.Add("PowerShell: EncodedCommand/Base64 flag");
                found = true;
            }
        }

        // Инлайн-вызовы декодирования
        if (lower.Contains("frombase64string") || lower.Contains("[convert]::frombase64"))
        {
            // Inline decoding is flagged whether or not PowerShell is named, so one text can add
            // both Base64 indicators.
            indicators.Add("Inline Base64 decoding");
            found = true;
        }

        return found;
    }

    /// <summary>Проверка признаков удалённой загрузки полезной нагрузки.</summary>
    private static bool CheckDownloaderPatterns(string text, List<string> indicators)
    {
        var found = false;
        var lower = text.ToLowerInvariant();

        // Сетевые вызовы WebClient / HttpClient
        if (lower.Contains("downloadstring") || lower.Contains("downloadfile") || lower.Contains("downloaddata"))
        {
            // Any of the three download method names counts on its own, with no URL required.
            indicators.Add("WebClient/Net.HttpClient download invocation");
            found = true;
        }

        // Запуск IEX (удалённого исполнения кода) — требует окончания скобки или пробела после IEX
        if (lower.Contains("invoke-expression") || lower.Contains("iex(") || lower.Contains("iex ") || lower.Contains("iex`"))
        {
            // IEX alone is not enough; it counts only alongside an http or https URL or any
            // "download" substring. For example, "iex (New-Object
            // Net.WebClient).DownloadString(...)" adds both this indicator and the WebClient one.
            if (lower.Contains("http://") || lower.Contains("https://") || lower.Contains("download"))
            {
                indicators.Add("Invoke-Expression (IEX) with network download");
                found = true;
            }
        }

        // bitsadmin /transfer
        if (lower.Contains("bitsadmin") && lower.Contains("/transfer"))
        {
            // Both words must appear somewhere in the text, in any order.
            indicators.Add("bitsadmin /transfer file download");
            found = true;
        }

        // certutil -urlcache скачивание
        if (lower.Contains("certutil"))
        {
            // certutil counts only with a urlcache switch in dash or slash form.
            if (lower.Contains("-urlcache") || lower.Contains("/urlcache"))
            {
                indicators.Add("certutil living-off-the-land downloader");
                found = true;
            }
        }

        return found;
    }

    /// <summary>Проверка скрытого запуска без окна консоли.</summary>
    private static bool CheckHiddenExecutionPatterns(string text, List<string> indicators)
    {
        var found = false;
        var lower = text.ToLowerInvariant();

        // -WindowStyle Hidden, -w Hidden, /windowstyle hidden, -window hidden
        if (lower.Contains("-w hidden") || lower.Contains("-windowstyle hidden") || lower.Contains("/windowstyle hidden") || lower.Contains("-window hidden"))
        {
            // Only these single-space spellings match, in any casing because the text is
            // lower-cased.
            indicators.Add("Hidden window style execution (-w hidden)");
            found = true;
        }

        // VBScript / wscript.exe hidden window (vbHide)
        if (lower.Contains("vbhide"))
        {
            indicators.Add("VBScript/VBA vbHide execution");
            found = true;
        }

        // mshta.exe script injection
        if (lower.Contains("mshta"))
        {
            // mshta counts only when the text also contains a vbscript: or javascript: scheme.
            if (lower.Contains("vbscript:") || lower.Contains("javascript:"))
            {
                indicators.Add("mshta living-off-the-land script injection");
                found = true;
            }
        }

        return found;
    }

    /// <summary>Проверка запуска из подозрительных каталогов.</summary>
    private static bool CheckSuspiciousLocations(string path, string cmd, List<string> indicators)
    {
        var found = false;
        // Path and command are scanned together, so a temp folder named only as an argument also
        // matches.
        var textToScan = (path + " " + cmd).ToLowerInvariant();

        // Entries starting with ":\" must sit right after a drive letter, as in
        // C:\Users\Public\a.exe. The backslash-led entries match at any depth.
        var suspiciousFolders = new[]{
            "\\appdata\\local\\temp",
            "\\windows\\temp",
            ":\\users\\public",
            ":\\perflogs"
        };

        foreach (var folder in suspiciousFolders)
        {
            if (textToScan.Contains(folder))
            {
                indicators.Add("Execution from untrusted location: " + folder);
                found = true;
                // The break keeps this check to one indicator, naming the first folder in list
                // order that matched.
                break;
            }
        }

        return found;
    }

    /// <summary>Проверка на двойное расширение (spoofing).</summary>
    private static bool CheckDoubleExtension(string path, string cmd, List<string> indicators)
    {
        // The executable path is preferred, and the command line is examined only when the path is
        // blank.
        var targetPath = !string.IsNullOrWhiteSpace(path) ? path : cmd;
        if (string.IsNullOrWhiteSpace(targetPath))
            return false;

        // Очищаем кавычки
        var clean = targetPath.Trim('"', '\'', ' ');

        // Если строка с пробелом не является существующим файлом — берём часть до первого пробела
        var spaceIdx = clean.IndexOf(' ');
        // If the cleaned text has a space and is not an existing file, only the part before the
        // first space is kept, so "invoice.pdf.exe /silent" becomes "invoice.pdf.exe". An existing
        // file whose path contains spaces keeps its full path.
        if (spaceIdx > 0)
        {
            var firstPart = clean.Substring(0, spaceIdx);
            if (!File.Exists(clean))
            {
                clean = firstPart;
            }
        }

        // Only the file name is tested, so dots in folder names cannot create a match.
        var fileName = Path.GetFileName(clean);
        if (string.IsNullOrEmpty(fileName))
            return false;

        var execExts = new[] { ".exe", ".scr", ".vbs", ".cmd", ".bat", ".js", ".ps1" };
        var decoyExts = new[] { ".pdf.", ".doc.", ".docx.", ".xls.", ".xlsx.", ".jpg.", ".png.", ".txt.", ".zip." };

        var lowerFileName = fileName.ToLowerInvariant();

        // A decoy must be followed by another dot, so "report.pdf.exe" matches ".pdf." and ends in
        // ".exe", while "report.pdf" does not. The first hit returns at once with a single
        // indicator.
        foreach (var decoy in decoyExts)
        {
            if (lowerFileName.Contains(decoy))
            {
                foreach (var exec in execExts)
                {
                    if (lowerFileName.EndsWith(exec))
                    {
                        indicators.Add("Double decoy extension: " + fileName);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>Проверка на обход политик выполнения PowerShell.</summary>
    private static bool CheckBypassPolicy(string text, List<string> indicators)
    {
        var found = false;
        var lower = text.ToLowerInvariant();

        // Because the text is lower-cased, any casing of "-ExecutionPolicy Bypass" counts. A value
        // separated by more than one space or by a colon does not.
        if (lower.Contains("-executionpolicy bypass") || lower.Contains("-ep bypass") || lower.Contains("/executionpolicy bypass") || lower.Contains("-ep unrestricted"))
        {
            indicators.Add("PowerShell ExecutionPolicy Bypass");
            found = true;
        }

        return found;
    }
}
