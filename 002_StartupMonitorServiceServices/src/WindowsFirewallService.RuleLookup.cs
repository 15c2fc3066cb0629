using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;
using StartupMonitor.Service.Services.Firewall;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Реализация <see cref="IPortDefenderFirewall"/> поверх COM-объектов
/// брандмауэра Windows. Работает с late-bound <c>dynamic</c> вызовами;
/// COM-обёртки освобождаются через <c>Release</c>.
/// </summary>
public sealed partial class WindowsFirewallService : IPortDefenderFirewall
{
    /// <summary>
    /// Найти правило по <paramref name="name"/>. Сначала прямой поиск через
    /// <c>rules.Item(name)</c>; при отсутствии — перечисление. Для отсутствующего
    /// правила прямой поиск даёт <see cref="COMException"/> (HRESULT 0x80070002
    /// или 0x80070490) либо <see cref="FileNotFoundException"/> — это не ошибка
    /// сервиса, это сигнал «правила нет».
    /// </summary>
    private static dynamic? FindRule(dynamic rules, string name)
    {
        // Прямой поиск: 0x80070002 / 0x80070490 или FileNotFoundException
        // означают «правила нет» — это нормальный сигнал, не ошибка:
        // не логируется как Warning, сразу идём к перечислению.
        try
        {
            dynamic? direct = rules.Item(name);

            if (direct is not null)
            {
                try
                {
                    // Reading Name makes a live call on the object before it is handed back, and
                    // the value is discarded. If that call fails, the wrapper is released and the
                    // exception is rethrown rather than treated as "no rule".
                    _ = (string)direct.Name;
                    return direct;
                }
                catch (Exception ex)
                {
                    Release(direct);
                    Log.Warning(ex, "Firewall: не удалось проверить правило {RuleName}", name);
                    throw;
                }
            }

            Release(direct);
        }
        catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80070002)
            || ex.ErrorCode == unchecked((int)0x80070490))
        {
            // ERROR_FILE_NOT_FOUND / ERROR_NOT_FOUND — правила нет, это нормальный сигнал
            Log.Debug("Firewall: правило {RuleName} отсутствует в прямом индексе; проверяем перечисление", name);
        }
        catch (FileNotFoundException)
        {
            Log.Debug("Firewall: правило {RuleName} отсутствует в прямом индексе; проверяем перечисление", name);
        }

        // Перечисление всех правил. dynamic foreach для COM-коллекции
        // обрабатывается вручную: перебираем через GetEnumerator().
        IEnumerator? enumerator = null;
        try
        {
            enumerator = ((IEnumerable)rules).GetEnumerator();
            while (enumerator.MoveNext())
            {
                dynamic rule = enumerator.Current;
                string? ruleName;
                try
                {
                    ruleName = (string)rule.Name;
                }
                catch (Exception ex)
                {
                    // Unlike EnumerateRules, one unreadable name here aborts the search instead of
                    // being skipped. The finally block still releases the enumerator.
                    Release(rule);
                    Log.Warning(ex, "Firewall: отказ чтения коллекции при поиске правила {RuleName}", name);
                    throw;
                }

                // The fallback match is ordinal and case-insensitive, so it can find a rule whose
                // name differs from name only in letter case.
                if (string.Equals(ruleName, name, StringComparison.OrdinalIgnoreCase))
                    return rule;

                Release(rule);
            }

            return null;
        }
        finally
        {
            Release(enumerator);
        }
    }

    /// <summary>
    /// COM-удаление правила по имени через <c>rules.Remove(name)</c>.
    /// </summary>
    /// <param name="rules">COM-коллекция правил.</param>
    /// <param name="name">Имя удаляемого правила.</param>
    /// <returns><c>true</c> — удалено; <c>false</c> — правило не найдено
    /// (<see cref="FileNotFoundException"/> или COM-исключение с HRESULT
    /// 0x80070002 / 0x80070490).</returns>
    internal static bool RemoveRuleByName(dynamic rules, string name)
    {
        // The cast binds the call statically. With a dynamic argument it would go through the
        // runtime binder.
        ArgumentNullException.ThrowIfNull((object?)rules);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        try
        {
            rules.Remove(name);
            return true;
        }
        catch (FileNotFoundException)
        {
            // Правил с таким именем в наборе нет.
            return false;
        }
        catch (COMException ex) when (
            ex.ErrorCode == unchecked((int)0x80070002) ||
            ex.ErrorCode == unchecked((int)0x80070490))
        {
            // These are the same "not found" HRESULTs as in FindRule, so removing a missing rule
            // reports false instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Enumerates the firewall rule collection and delegates per-rule reading
    /// entirely to <c>ReadRule</c>. Rules that cannot be read are skipped;
    /// a failing enumerator ends the enumeration with the rules read so far.
    /// </summary>
    private static List<FirewallRuleDto> EnumerateRules(dynamic rules)
    {
        // An empty collection yields an empty list, never null.
        var result = new List<FirewallRuleDto>();
        IEnumerator? enumerator = null;
        try
        {
            enumerator = ((IEnumerable)rules).GetEnumerator();
            while (true)
            {
                bool hasNext;
                try
                {
                    hasNext = enumerator.MoveNext();
                }
                catch
                {
                    break;
                }

                if (!hasNext) break;

                dynamic rule = enumerator.Current;
                try
                {
                    // A rule that ReadRule cannot read is dropped, but the finally block still
                    // releases it.
                    result.Add(ReadRule(rule));
                }
                catch
                {
                    // Skip unreadable rule
                }
                finally
                {
                    Release(rule);
                }

                if (result.Count % 50 == 0) Thread.Yield(); // keep UI responsive on big sets
            }
        }
        finally
        {
            Release(enumerator);
        }
        return result;
    }
}
