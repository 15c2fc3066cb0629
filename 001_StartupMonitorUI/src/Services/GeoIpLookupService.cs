/*
 * Maps an IP address string to a display triple of country label, emoji flag and an IsLocal flag,
 * using only in-code tables and no network calls. Resolve trims the input and serves repeats from
 * a shared case-insensitive cache. On a miss it calls ResolveCore, which checks wildcard and
 * listening spellings, then exact host entries, then parses the text and branches by address
 * family. IPv4 goes through special-purpose ranges, then textual prefixes, then a first-octet
 * table. IPv6 goes through mapped-IPv4, all-zero, link/site-local, ULA and documentation checks,
 * then textual prefixes. An exception while resolving yields the generic Internet result, which is
 * cached like any other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Оффлайн GeoIP: карта конкретных IP (DNS/CDN), префиксы IPv4/IPv6, первый октет IPv4, RFC1918/ULA.
/// Кэш в памяти на сеанс.
/// </summary>
public static class GeoIpLookupService
{
    /// <summary>
    /// Labels and icons for the three shared outcomes; the strings are Russian UI text and are
    /// returned to callers unchanged.
    /// </summary>
    private const string PrivateName = "Локальная сеть / ПК";
    private const string PrivateFlag = "🏠";
    private const string ListeningName = "Прослушивание";
    private const string ListeningFlag = "👂";
    private const string FallbackName = "Интернет";
    private const string FallbackFlag = "🌐";

    /// <summary>
    /// Prebuilt results reused by several branches. Private and Listening carry IsLocal true and
    /// the fallback carries false, so a caller can tell a non-routable address from an unresolved
    /// public one.
    /// </summary>
    private static readonly (string Country, string Flag, bool IsLocal) PrivateResult = (PrivateName, PrivateFlag, true);
    private static readonly (string Country, string Flag, bool IsLocal) ListeningResult = (ListeningName, ListeningFlag, true);
    private static readonly (string Country, string Flag, bool IsLocal) FallbackResult = (FallbackName, FallbackFlag, false);

    /// <summary>
    /// Session-wide cache keyed by the trimmed input text and compared case-insensitively, so
    /// "FE80::1" and "fe80::1" share one entry. ConcurrentDictionary lets Resolve be called from
    /// several threads without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Country, string Flag, bool IsLocal)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reports the cache size. Resolve empties the cache as soon as it grows past 5000, so this
    /// stays at or near that bound.
    /// </summary>
    public static int CacheCount => Cache.Count;

    /// <summary>
    /// Empties the cache so that later calls recompute every result; it is internal, so only code
    /// in the same assembly can reset it.
    /// </summary>
    internal static void ClearCache() => Cache.Clear();

    /// <summary>
    /// IPv4/IPv6 конкретного хоста: <c>0.0.0.0</c>, <c>::</c>, <c>*</c> — Прослушивание (👂).
    /// Кэшируется в памяти (не более 5000 записей; после этого кэш очищается).
    /// </summary>
    public static (string Country, string Flag, bool IsLocal) Resolve(string? ipAddress)
    {
        var key = (ipAddress ?? string.Empty).Trim();
        // A hit returns without touching the tables. If two threads miss on the same key at once,
        // both compute it and the later write overwrites an identical result.
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        (string Country, string Flag, bool IsLocal) result;
        // Any exception from parsing or the table lookups is swallowed here and turned into the
        // generic Internet result, so a resolution failure does not reach the caller.
        try
        {
            result = ResolveCore(key);
        }
        catch
        {
            result = FallbackResult;
        }
        // Fallback results are cached too, so an unparseable string is not re-resolved on every
        // call.
        Cache[key] = result;
        // Size bound: once the 5001st entry lands, the whole cache is dropped, including the entry
        // just written. The computed result is still returned.
        if (Cache.Count > 5000)
            Cache.Clear();
        return result;
    }

    private static (string Country, string Flag, bool IsLocal) ResolveCore(string key)
    {
        // Textual wildcard forms are matched before parsing, since "*" and the empty key would not
        // parse as addresses. Other zero spellings such as "0::0" are caught later by the byte
        // checks.
        if (key.Length == 0 || key == "*" ||
            key == "0.0.0.0" || key == "::" ||
            key == "0:0:0:0:0:0:0:0" || key == "[::]")
            return ListeningResult;

        // The exact-text lookup runs before parsing, so it matches only the spelling stored in the
        // table. An expanded form of a stored IPv6 address misses here and falls through to the
        // IPv6 prefix table instead.
        if (KnownHosts.TryGetValue(key, out var known))
            return (known.Country, known.Flag, false);

        // Unparseable text, such as a host name, gets the generic Internet result rather than an
        // error.
        if (!IPAddress.TryParse(key, out var ip))
            return FallbackResult;

        // Loopback is tested once for both families, so 127.x.x.x and ::1 count as private before
        // the family split.
        if (IPAddress.IsLoopback(ip))
            return PrivateResult;

        // The prefix tables are matched against the lowercased input text, not the parsed address.
        // Matching therefore depends on how the caller spelled the address.
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return ResolveIpv4(ip, key.ToLowerInvariant());

        return ResolveIpv6(ip, key.ToLowerInvariant());
    }

    private static (string Country, string Flag, bool IsLocal) ResolveIpv4(IPAddress ip, string lowerKey)
    {
        // Four bytes in network order; b[0] is the first dotted octet.
        var b = ip.GetAddressBytes();

        if (b[0] == 0)
            return ListeningResult;

        if (b[0] == 10 ||
            (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168) ||
            (b[0] == 169 && b[1] == 254))
            return PrivateResult;

        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            return ("Локальная сеть (CGNAT)", PrivateFlag, true);

        // First octets 224..239 form the multicast block, reported as local.
        if (b[0] >= 224 && b[0] <= 239)
            return ("Мультикаст", "📡", true);

        if (b[0] >= 240)
        {
            if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255)
                return ("Широковещание", "📡", true);
            return ("Зарезервировано", "📡", true);
        }

        // The documentation blocks 192.0.2/24, 198.51.100/24 and 203.0.113/24 and the 198.18/15
        // benchmarking block are reported as a test network. This check must come before the
        // first-octet table, where 192, 198 and 203 map to countries.
        if ((b[0] == 192 && b[1] == 0 && b[2] == 2) ||
            (b[0] == 198 && b[1] == 51 && b[2] == 100) ||
            (b[0] == 203 && b[1] == 0 && b[2] == 113) ||
            (b[0] == 198 && b[1] >= 18 && b[1] <= 19))
            return ("Тестовая сеть", "📡", true);

        foreach (var (prefix, country, flag) in Prefixes)
        {
            if (lowerKey.StartsWith(prefix, StringComparison.Ordinal))
                return (country, flag, false);
        }

        // No prefix matched, so this falls back to a coarse guess from the first octet alone.
        return ResolveByFirstOctet(b[0]);
    }

    private static (string Country, string Flag, bool IsLocal) ResolveIpv6(IPAddress ip, string lowerKey)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            try
            {
                var ipv4 = ip.MapToIPv4();
                return ResolveIpv4(ipv4, ipv4.ToString());
            }
            catch
            {
                return FallbackResult;
            }
        }

        var bytes = ip.GetAddressBytes();
        // All-zero bytes mean the unspecified address in any spelling, such as "0::0" or "::0",
        // which the text checks in ResolveCore do not list.
        var isZero = true;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != 0)
            {
                isZero = false;
                break;
            }
        }
        if (isZero)
            return ListeningResult;

        // The fe80::/10 link-local and fec0::/10 site-local ranges both count as the local
        // network.
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
            return PrivateResult;

        // ULA fc00::/7
        if ((bytes[0] & 0xFE) == 0xFC)
            return PrivateResult;

        // Documentation 2001:db8::/32
        if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0D && bytes[3] == 0xB8)
            return ("Тестовая сеть", "📡", true);

        // The same first-match text scan as for IPv4. Entries end in a colon, so "2620:fe:"
        // matches 2620:fe::9 but not 2620:fe0::1, whose eighth character is '0'.
        foreach (var (prefix, country, flag) in Ipv6Prefixes)
        {
            if (lowerKey.StartsWith(prefix, StringComparison.Ordinal))
                return (country, flag, false);
        }

        // A public IPv6 address outside the short prefix table gets the generic Internet result,
        // because IPv6 has no first-block table.
        return FallbackResult;
    }

    /// <summary>
    /// Last resort for public IPv4: a country guess from the first octet only. Some listed octets
    /// contain ranges answered earlier; for example, 192, 172 and 169 include private blocks and
    /// 100 includes 100.64/10, so only the remaining addresses in those octets reach here. An
    /// unlisted octet, such as 7 or 127, returns the generic Internet result.
    /// </summary>
    private static (string Country, string Flag, bool IsLocal) ResolveByFirstOctet(byte b0)
    {
        switch (b0)
        {
            // Each case group lists the octets that share one result. Moving an octet between
            // groups changes every address starting with it that no prefix entry catches.
            case 1: case 3: case 4: case 6: case 8: case 9: case 11: case 12: case 13:
            case 15: case 16: case 17: case 18: case 19: case 20: case 21: case 22:
            case 23: case 24: case 32: case 33: case 34: case 35: case 38: case 40:
            case 44: case 45: case 47: case 48: case 50: case 52: case 53: case 54:
            case 55: case 56: case 63: case 64: case 65: case 66: case 67: case 68:
            case 69: case 70: case 71: case 72: case 73: case 74: case 75: case 76:
            case 96: case 97: case 98: case 99: case 100: case 104: case 107: case 108:
            case 130: case 131: case 132: case 134: case 136: case 137: case 138: case 139:
            case 140: case 142: case 143: case 144: case 146: case 147: case 148: case 149:
            case 150: case 151: case 152: case 154: case 155: case 156: case 157: case 158:
            case 159: case 160: case 161: case 162: case 163: case 164: case 165: case 166:
            case 167: case 168: case 169: case 170: case 171: case 172: case 173: case 174:
            case 184: case 192: case 198: case 199: case 204: case 205: case 206: case 207:
            case 208: case 209: case 214: case 216:
                return ("США", "🇺🇸", false);

            case 5: case 31: case 37: case 46: case 62: case 77: case 78: case 79:
            case 81: case 84: case 85: case 87: case 88: case 89: case 91: case 93:
            case 94: case 95: case 109: case 176: case 178: case 188: case 193:
            case 194: case 195: case 212: case 213: case 217:
                return ("Россия", "🇷🇺", false);

            case 80:
                return ("Германия", "🇩🇪", false);

            case 82: case 83:
                return ("Нидерланды", "🇳🇱", false);

            case 25: case 86: case 92:
                return ("Великобритания", "🇬🇧", false);

            case 2: case 51: case 57: case 90:
                return ("Франция", "🇫🇷", false);

            case 14: case 36: case 39: case 42: case 43: case 49: case 58: case 59:
            case 60: case 61: case 101: case 106: case 110: case 111: case 112: case 113:
            case 114: case 115: case 116: case 117: case 118: case 119: case 120: case 121:
            case 122: case 123: case 124: case 125: case 180: case 182: case 183: case 218:
            case 219: case 220: case 221: case 222: case 223:
                return ("Китай", "🇨🇳", false);

            case 126: case 133: case 153:
                return ("Япония", "🇯🇵", false);

            case 175:
                return ("Южная Корея", "🇰🇷", false);

            case 103:
                return ("Индия", "🇮🇳", false);

            case 177: case 179: case 181: case 186: case 187: case 189: case 190:
            case 191: case 200: case 201:
                return ("Бразилия", "🇧🇷", false);

            // This group returns a continent label with a globe icon rather than a single country.
            case 41: case 102: case 105: case 196: case 197:
                return ("Африка", "🌍", false);

            default:
                return FallbackResult;
        }
    }

    /// <summary>
    /// Exact text keys, compared case-insensitively and checked in ResolveCore before parsing. A
    /// match always returns IsLocal false with a provider-specific label, and these entries take
    /// priority over every range and prefix rule.
    /// </summary>
    private static readonly Dictionary<string, (string Country, string Flag)> KnownHosts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["8.8.8.8"] = ("США (Google DNS)", "🇺🇸"),
            ["8.8.4.4"] = ("США (Google DNS)", "🇺🇸"),
            ["2001:4860:4860::8888"] = ("США (Google DNS)", "🇺🇸"),
            ["2001:4860:4860::8844"] = ("США (Google DNS)", "🇺🇸"),

            ["1.1.1.1"] = ("США (Cloudflare DNS)", "🇺🇸"),
            ["1.0.0.1"] = ("США (Cloudflare DNS)", "🇺🇸"),
            ["2606:4700:4700::1111"] = ("США (Cloudflare DNS)", "🇺🇸"),
            ["2606:4700:4700::1001"] = ("США (Cloudflare DNS)", "🇺🇸"),

            ["77.88.8.8"] = ("Россия (Yandex DNS)", "🇷🇺"),
            ["77.88.8.1"] = ("Россия (Yandex DNS)", "🇷🇺"),
            ["2a02:6b8::feed:0ff"] = ("Россия (Yandex DNS)", "🇷🇺"),
            ["2a02:6b8::feed:bad"] = ("Россия (Yandex DNS)", "🇷🇺"),

            ["9.9.9.9"] = ("США (Quad9)", "🇺🇸"),
            ["149.112.112.112"] = ("США (Quad9)", "🇺🇸"),
            ["2620:fe::fe"] = ("США (Quad9)", "🇺🇸"),
            ["2620:fe::9"] = ("США (Quad9)", "🇺🇸"),

            ["94.140.14.14"] = ("Кипр (AdGuard DNS)", "🇨🇾"),
            ["94.140.15.15"] = ("Кипр (AdGuard DNS)", "🇨🇾"),
        };

    // ─── Префиксы IPv4 ──────────────────────────────────────────────────

    private static readonly (string Prefix, string Country, string Flag)[] Prefixes =
    {
        // Россия
        ("77.88.", "Россия (Яндекс)", "🇷🇺"),
        ("87.250.", "Россия (Яндекс)", "🇷🇺"),
        ("93.158.", "Россия (Яндекс)", "🇷🇺"),
        ("95.108.", "Россия (Яндекс)", "🇷🇺"),
        ("178.154.", "Россия (Яндекс)", "🇷🇺"),
        ("213.180.", "Россия (Яндекс)", "🇷🇺"),
        ("94.100.", "Россия (Mail.ru)", "🇷🇺"),
        ("217.69.", "Россия (Mail.ru)", "🇷🇺"),
        ("217.118.", "Россия (Mail.ru)", "🇷🇺"),
        ("194.87.", "Россия (Selectel)", "🇷🇺"),
        ("185.15.", "Россия", "🇷🇺"),
        ("185.70.", "Россия", "🇷🇺"),
        ("185.71.", "Россия", "🇷🇺"),
        ("188.93.", "Россия", "🇷🇺"),
        ("188.225.", "Россия", "🇷🇺"),

        // Германия
        ("46.4.", "Германия (Hetzner)", "🇩🇪"),
        ("49.12.", "Германия (Hetzner)", "🇩🇪"),
        ("49.13.", "Германия (Hetzner)", "🇩🇪"),
        ("78.46.", "Германия (Hetzner)", "🇩🇪"),
        ("78.47.", "Германия (Hetzner)", "🇩🇪"),
        ("88.99.", "Германия (Hetzner)", "🇩🇪"),
        ("88.198.", "Германия (Hetzner)", "🇩🇪"),
        ("95.216.", "Германия (Hetzner)", "🇩🇪"),
        ("116.202.", "Германия (Hetzner)", "🇩🇪"),
        ("116.203.", "Германия (Hetzner)", "🇩🇪"),
        ("128.140.", "Германия (Hetzner)", "🇩🇪"),
        ("135.181.", "Германия (Hetzner)", "🇩🇪"),
        ("136.243.", "Германия (Hetzner)", "🇩🇪"),
        ("138.201.", "Германия (Hetzner)", "🇩🇪"),
        ("144.76.", "Германия (Hetzner)", "🇩🇪"),
        ("148.251.", "Германия (Hetzner)", "🇩🇪"),
        ("159.69.", "Германия (Hetzner)", "🇩🇪"),
        ("167.233.", "Германия (Hetzner)", "🇩🇪"),
        ("168.119.", "Германия (Hetzner)", "🇩🇪"),
        ("176.9.", "Германия (Hetzner)", "🇩🇪"),
        ("195.201.", "Германия (Hetzner)", "🇩🇪"),
        ("213.133.", "Германия (Hetzner)", "🇩🇪"),
        ("213.239.", "Германия (Hetzner)", "🇩🇪"),
        ("81.169.", "Германия", "🇩🇪"),
        ("85.214.", "Германия", "🇩🇪"),

        // Финляндия
        ("37.27.", "Финляндия (Hetzner)", "🇫🇮"),
        ("65.21.", "Финляндия (Hetzner)", "🇫🇮"),
        ("95.217.", "Финляндия (Hetzner)", "🇫🇮"),
        ("94.237.", "Финляндия (UpCloud)", "🇫🇮"),
        ("84.17.", "Финляндия", "🇫🇮"),
        ("85.76.", "Финляндия", "🇫🇮"),
        ("86.50.", "Финляндия", "🇫🇮"),
        ("88.112.", "Финляндия", "🇫🇮"),
        ("91.152.", "Финляндия", "🇫🇮"),
        ("91.153.", "Финляндия", "🇫🇮"),

        // Нидерланды
        ("85.17.", "Нидерланды (LeaseWeb)", "🇳🇱"),
        ("84.53.", "Нидерланды (LeaseWeb)", "🇳🇱"),
        ("95.211.", "Нидерланды (LeaseWeb)", "🇳🇱"),
        ("94.102.", "Нидерланды", "🇳🇱"),
        ("46.101.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("64.227.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("68.183.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("104.248.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("134.209.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("138.68.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("142.93.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("159.65.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("159.89.", "Нидерланды (DigitalOcean)", "🇳🇱"),
        ("62.212.", "Нидерланды", "🇳🇱"),
        ("77.184.", "Нидерланды", "🇳🇱"),
        ("78.152.", "Нидерланды", "🇳🇱"),
        ("82.92.", "Нидерланды", "🇳🇱"),
        ("83.96.", "Нидерланды", "🇳🇱"),
        ("85.158.", "Нидерланды", "🇳🇱"),
        ("87.233.", "Нидерланды", "🇳🇱"),

        // Великобритания
        ("77.68.", "Великобритания", "🇬🇧"),
        ("78.129.", "Великобритания", "🇬🇧"),
        ("79.135.", "Великобритания", "🇬🇧"),
        ("81.5.", "Великобритания", "🇬🇧"),
        ("82.132.", "Великобритания", "🇬🇧"),
        ("84.16.", "Великобритания", "🇬🇧"),
        ("85.13.", "Великобритания", "🇬🇧"),
        ("86.54.", "Великобритания", "🇬🇧"),
        ("87.224.", "Великобритания", "🇬🇧"),
        ("88.150.", "Великобритания", "🇬🇧"),
        ("89.19.", "Великобритания", "🇬🇧"),
        ("90.240.", "Великобритания", "🇬🇧"),
        ("92.60.", "Великобритания", "🇬🇧"),
        ("93.40.", "Великобритания", "🇬🇧"),
        ("94.76.", "Великобритания", "🇬🇧"),
        ("95.144.", "Великобритания", "🇬🇧"),
        ("146.66.", "Великобритания", "🇬🇧"),
        ("149.22.", "Великобритания", "🇬🇧"),
        ("151.216.", "Великобритания", "🇬🇧"),
        ("164.39.", "Великобритания", "🇬🇧"),
        ("171.33.", "Великобритания", "🇬🇧"),
        ("185.11.", "Великобритания", "🇬🇧"),
        ("185.20.", "Великобритания", "🇬🇧"),
        ("193.16.", "Великобритания", "🇬🇧"),
        ("194.72.", "Великобритания", "🇬🇧"),
        ("195.8.", "Великобритания", "🇬🇧"),

        // Франция
        ("5.135.", "Франция (OVH)", "🇫🇷"),
        ("5.196.", "Франция (OVH)", "🇫🇷"),
        ("37.59.", "Франция (OVH)", "🇫🇷"),
        ("37.187.", "Франция (OVH)", "🇫🇷"),
        ("46.105.", "Франция (OVH)", "🇫🇷"),
        ("51.38.", "Франция (OVH)", "🇫🇷"),
        ("51.75.", "Франция (OVH)", "🇫🇷"),
        ("51.210.", "Франция (OVH)", "🇫🇷"),
        ("54.36.", "Франция (OVH)", "🇫🇷"),
        ("54.37.", "Франция (OVH)", "🇫🇷"),
        ("57.128.", "Франция (OVH)", "🇫🇷"),
        ("87.98.", "Франция (OVH)", "🇫🇷"),
        ("91.121.", "Франция (OVH)", "🇫🇷"),
        ("91.134.", "Франция (OVH)", "🇫🇷"),
        ("92.222.", "Франция (OVH)", "🇫🇷"),
        ("94.23.", "Франция (OVH)", "🇫🇷"),
        ("135.125.", "Франция (OVH)", "🇫🇷"),
        ("137.74.", "Франция (OVH)", "🇫🇷"),
        ("139.99.", "Франция (OVH)", "🇫🇷"),
        ("141.94.", "Франция (OVH)", "🇫🇷"),
        ("141.95.", "Франция (OVH)", "🇫🇷"),
        ("145.239.", "Франция (OVH)", "🇫🇷"),
        ("146.59.", "Франция (OVH)", "🇫🇷"),
        ("147.135.", "Франция (OVH)", "🇫🇷"),
        ("149.202.", "Франция (OVH)", "🇫🇷"),
        ("151.80.", "Франция (OVH)", "🇫🇷"),
        ("164.132.", "Франция (OVH)", "🇫🇷"),
        ("178.32.", "Франция (OVH)", "🇫🇷"),
        ("188.165.", "Франция (OVH)", "🇫🇷"),
        ("193.70.", "Франция (OVH)", "🇫🇷"),
        ("212.47.", "Франция (Scaleway)", "🇫🇷"),
        ("212.83.", "Франция (Scaleway)", "🇫🇷"),
        ("163.172.", "Франция (Scaleway)", "🇫🇷"),

        // США — hyperscalers
        ("64.233.", "США (Google)", "🇺🇸"),
        ("74.125.", "США (Google)", "🇺🇸"),
        ("142.250.", "США (Google)", "🇺🇸"),
        ("172.217.", "США (Google)", "🇺🇸"),
        ("216.58.", "США (Google)", "🇺🇸"),
        ("216.239.", "США (Google)", "🇺🇸"),
        ("104.16.", "США (Cloudflare)", "🇺🇸"),
        ("104.21.", "США (Cloudflare)", "🇺🇸"),
        ("172.67.", "США (Cloudflare)", "🇺🇸"),
        ("173.245.", "США (Cloudflare)", "🇺🇸"),
        ("162.158.", "США (Cloudflare)", "🇺🇸"),
        ("31.13.", "США (Meta)", "🇺🇸"),
        ("69.63.", "США (Meta)", "🇺🇸"),
        ("69.171.", "США (Meta)", "🇺🇸"),
        ("66.220.", "США (Meta)", "🇺🇸"),
        ("157.240.", "США (Meta)", "🇺🇸"),
        ("173.252.", "США (Meta)", "🇺🇸"),
        ("140.82.", "США (GitHub)", "🇺🇸"),

        // Китай — Alibaba
        ("47.52.", "Китай (Alibaba)", "🇨🇳"),
        ("47.74.", "Китай (Alibaba)", "🇨🇳"),
        ("47.75.", "Китай (Alibaba)", "🇨🇳"),
        ("47.88.", "Китай (Alibaba)", "🇨🇳"),
        ("47.89.", "Китай (Alibaba)", "🇨🇳"),
        ("47.90.", "Китай (Alibaba)", "🇨🇳"),
        ("47.91.", "Китай (Alibaba)", "🇨🇳"),
        ("47.96.", "Китай (Alibaba)", "🇨🇳"),
        ("47.99.", "Китай (Alibaba)", "🇨🇳"),
        ("47.100.", "Китай (Alibaba)", "🇨🇳"),
        ("47.101.", "Китай (Alibaba)", "🇨🇳"),
        ("47.102.", "Китай (Alibaba)", "🇨🇳"),
        ("47.103.", "Китай (Alibaba)", "🇨🇳"),
        ("47.104.", "Китай (Alibaba)", "🇨🇳"),
        ("47.105.", "Китай (Alibaba)", "🇨🇳"),
        ("47.106.", "Китай (Alibaba)", "🇨🇳"),
        ("47.107.", "Китай (Alibaba)", "🇨🇳"),
        ("47.108.", "Китай (Alibaba)", "🇨🇳"),

        // Китай — Tencent
        ("43.128.", "Китай (Tencent)", "🇨🇳"),
        ("43.129.", "Китай (Tencent)", "🇨🇳"),
        ("43.130.", "Китай (Tencent)", "🇨🇳"),
        ("43.131.", "Китай (Tencent)", "🇨🇳"),
        ("49.51.", "Китай (Tencent)", "🇨🇳"),
        ("106.52.", "Китай (Tencent)", "🇨🇳"),
        ("106.53.", "Китай (Tencent)", "🇨🇳"),
        ("106.54.", "Китай (Tencent)", "🇨🇳"),
        ("106.55.", "Китай (Tencent)", "🇨🇳"),
        ("111.230.", "Китай (Tencent)", "🇨🇳"),
        ("111.231.", "Китай (Tencent)", "🇨🇳"),
        ("115.159.", "Китай (Tencent)", "🇨🇳"),
        ("118.25.", "Китай (Tencent)", "🇨🇳"),
        ("119.28.", "Китай (Tencent)", "🇨🇳"),
        ("129.28.", "Китай (Tencent)", "🇨🇳"),
        ("139.199.", "Китай (Tencent)", "🇨🇳"),
        ("140.143.", "Китай (Tencent)", "🇨🇳"),
        ("150.109.", "Китай (Tencent)", "🇨🇳"),
        ("152.136.", "Китай (Tencent)", "🇨🇳"),
        ("162.14.", "Китай (Tencent)", "🇨🇳"),
    };

    /// <summary>
    /// IPv6 prefixes are compared against the lowercased input, so an entry must be written in
    /// lowercase and in the compressed spelling callers pass, or it will never match.
    /// </summary>
    private static readonly (string Prefix, string Country, string Flag)[] Ipv6Prefixes =
    {
        ("2001:4860:", "США (Google)", "🇺🇸"),
        ("2606:4700:", "США (Cloudflare)", "🇺🇸"),
        ("2a02:6b8:", "Россия (Яндекс)", "🇷🇺"),
        ("2620:fe:", "США (Quad9)", "🇺🇸"),
    };
}
