/*
 * Checks a file's Authenticode signature through WinVerifyTrust and caches the outcome per trimmed
 * path and last-write time, so a rewritten file is checked again under a new key. VerifyFile
 * builds the key and stores a Lazy in Cache whose factory runs PerformVerificationThrottled. It
 * then trims Cache in insertion order taken from CacheEvictionQueue. The semaphore limits how many
 * native checks run at once, and PerformVerification marshals WINTRUST_DATA, maps the returned
 * code to a DigitalSignatureStatus and reads signer and issuer names from the embedded
 * certificate. Exceptions inside VerifyFile's try block and inside the lazy factory become an
 * Unknown result carrying the exception message.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Helpers;

/// <summary>
/// WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2): криптографическая проверка
/// подписи файла без сети, с кешем результата по (нормализованный путь, mtime).
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Keys have the form "path|ticks" and compare case-insensitively. Because the Lazy uses
    /// ExecutionAndPublication, concurrent callers that get the same entry share one verification
    /// instead of each calling WinVerifyTrust.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<SignatureVerificationResult>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    // FIFO-очередь кеша: позволяет ограничить ёмкость Cache без дорогих вычислений
    // над полным пространством ключей (Count + линейный поиск старых записей).
    private static readonly ConcurrentQueue<string> CacheEvictionQueue = new();

    /// <summary>
    /// Максимальное число одновременных проверок. Ограничивает пик нагрузки на
    /// диск/CPU, когда сразу много аудиторов запрашивают подлинность разных файлов.
    /// </summary>
    private static readonly SemaphoreSlim VerifyThrottle =
        new(Math.Clamp(Environment.ProcessorCount, 2, 8));

    /// <summary>Максимальная ёмкость кеша.</summary>
    private const int CacheCapacity = 4000;

    /// <summary>
    /// Null, blank or missing paths return Unknown without touching the cache, and the message says
    /// which case applied.
    /// </summary>
    public static SignatureVerificationResult VerifyFile(string? filePath)
    {
        using var svcScope = ExecutionProfiler.Profile("Service.AuthenticodeVerify");
        using var sc = ExecutionProfiler.Measure("Shared.Authenticode.VerifyFile");
        if (string.IsNullOrWhiteSpace(filePath))
            return new SignatureVerificationResult(DigitalSignatureStatus.Unknown, false, null, null, "Путь не указан");

        // Trim runs before the quote trim, so the input ' "C:\x.exe" ' becomes C:\x.exe and shares
        // its cache entry with the unquoted form.
        var raw = filePath.Trim().Trim('"');
        try
        {
            if (!File.Exists(raw))
                return new SignatureVerificationResult(DigitalSignatureStatus.Unknown, false, null, null, "Файл не найден");

            // Putting the last-write ticks into the key gives a modified file a fresh entry. The
            // entry for the older time stays until it is evicted.
            var mtime = File.GetLastWriteTimeUtc(raw).Ticks;
            var cacheKey = $"{raw}|{mtime}";
            // The factory receives raw as its state argument instead of capturing it. Enqueueing
            // the key here records insertion order for TrimCacheIfNeeded. The Lazy does not run
            // until .Value is read below.
            var lazy = Cache.GetOrAdd(cacheKey, (key, path) =>
            {
                CacheEvictionQueue.Enqueue(key);
                return new Lazy<SignatureVerificationResult>(() =>
                {
                    // Exceptions are turned into an Unknown result inside the Lazy. The entry
                    // therefore caches a result rather than a thrown exception, and later callers
                    // get the same message.
                    try { return PerformVerificationThrottled(path); }
                    catch (Exception ex) { return new SignatureVerificationResult(DigitalSignatureStatus.Unknown, false, null, null, ex.Message); }
                }, LazyThreadSafetyMode.ExecutionAndPublication);
            }, raw);
            // Blocks until the first caller for this key finishes. Other callers holding the same
            // Lazy receive the same result object.
            var result = lazy.Value;
            // Runs after every lookup, including cache hits, but does nothing while the count is
            // at or below CacheCapacity.
            TrimCacheIfNeeded();
            return result;
        }
        catch (Exception ex)
        {
            return new SignatureVerificationResult(DigitalSignatureStatus.Unknown, false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// WinVerifyTrust выполняется под семафором, чтобы резко не поднимать
    /// DiskIO/CPU при параллельном авто-аудите сотен строк (каждая строка
    /// может разворачиваться в несколько путей, напр. из GroupPolicy-скриптов).
    /// </summary>
    private static SignatureVerificationResult PerformVerificationThrottled(string filePath)
    {
        // Wait blocks the thread that first forced the Lazy. The finally releases the slot even
        // when the native call or marshalling throws.
        VerifyThrottle.Wait();
        try
        {
            return PerformVerification(filePath);
        }
        finally
        {
            VerifyThrottle.Release();
        }
    }

    /// <summary>
    /// With CacheCapacity 4000, the first lookup that sees 4001 entries dequeues up to 1000 keys,
    /// leaving about 3001. The removed counter counts dequeued keys whether or not TryRemove still
    /// found them, and the loop stops early if the queue empties.
    /// </summary>
    private static void TrimCacheIfNeeded()
    {
        if (Cache.Count <= CacheCapacity)
            return;

        // Удаляем партиями до достижения 75% ёмкости, чтобы не чистить при каждой
        // записи. Очередь FIFO: берём ключи, добавленные первыми, и удаляем их из Cache.
        var targetRemovals = Math.Max(CacheCapacity / 4, 1);
        int removed = 0;
        while (removed < targetRemovals && CacheEvictionQueue.TryDequeue(out var key))
        {
            Cache.TryRemove(key, out _);
            removed++;
        }
    }

    /// <summary>Стабильный идентификатор провайдера доверия "Generic Verify V2".</summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

    // ---------------------------------------------------------------
    // P/Invoke: WinVerifyTrust
    // ---------------------------------------------------------------
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Field order and types must match the native WINTRUST_DATA layout because the struct is
    /// passed by reference to WinVerifyTrust. pFile owns unmanaged memory from the constructor, so
    /// Dispose must run after the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;                    // WINTRUST_FILE_INFO*
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            // The native side reads cbStruct as the structure size. It is taken from the
            // marshalled layout so that it matches the fields declared here.
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            // No UI is shown and revocation is not checked. Together with the cache-only retrieval
            // flag below, this keeps the check from going to the network.
            dwUIChoice = WTD_UI_NONE;
            fdwRevocationChecks = WTD_REVOKE_NONE;
            dwUnionChoice = WTD_CHOICE_FILE;
            // With the ignore state action no state handle is kept, so no second WinVerifyTrust
            // call is needed to close one.
            dwStateAction = WTD_STATEACTION_IGNORE;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL;
            dwUIContext = 0;
            pSignatureSettings = IntPtr.Zero;

            // pFile holds a native copy of fileInfo. StructureToPtr also allocates a native string
            // for pcwszFilePath, which is why Dispose calls DestroyStructure before freeing the
            // block.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
        }

        public void Dispose()
        {
            // Zeroing pFile after the free makes a second Dispose on the same value a no-op.
            if (pFile != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
                pFile = IntPtr.Zero;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// Marshalled as a null-terminated UTF-16 pointer to match the native wide-string field.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    // Константы WINTRUST_DATA (битовые поля и значения).
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;   // без сети к отзывам

    // ---------------------------------------------------------------
    // Диагностические коды возвращаемых hResult-ов WinVerifyTrust.
    // ---------------------------------------------------------------
    private const uint ERROR_SUCCESS = 0;
    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_BAD_DIGEST = 0x80096010;
    private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
    private const uint CERT_E_EXPIRED = 0x800B0101;
    private const uint CERT_E_REVOKED = 0x800B0108;
    private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;

    /// <summary>Низкоуровневая проверка через WinVerifyTrust. Без кеша.</summary>
    private static SignatureVerificationResult PerformVerification(string filePath)
    {
        // hFile stays zero, so WinVerifyTrust opens the file by path itself.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // The constructor allocates unmanaged memory, so the call below is wrapped in try/finally
        // to free it even if the P/Invoke throws.
        var data = new WINTRUST_DATA(fileInfo);
        uint hr;
        // A local copy is needed because a static readonly Guid cannot be passed by ref.
        var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            hr = WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
        }
        finally
        {
            data.Dispose();
        }

        // Codes not listed map to Unknown. The raw code is still kept in ErrorDetail, and
        // TRUST_E_SUBJECT_FORM_UNKNOWN is grouped with NotSigned.
        DigitalSignatureStatus status = hr switch
        {
            ERROR_SUCCESS => DigitalSignatureStatus.Valid,
            TRUST_E_NOSIGNATURE => DigitalSignatureStatus.NotSigned,
            CERT_E_UNTRUSTEDROOT => DigitalSignatureStatus.UntrustedRoot,
            TRUST_E_BAD_DIGEST => DigitalSignatureStatus.InvalidSignature,
            CERT_E_EXPIRED => DigitalSignatureStatus.Expired,
            CERT_E_REVOKED => DigitalSignatureStatus.Revoked,
            TRUST_E_EXPLICIT_DISTRUST => DigitalSignatureStatus.ExplicitDistrust,
            0x800B0003 => DigitalSignatureStatus.NotSigned,   // TRUST_E_SUBJECT_FORM_UNKNOWN
            _ => DigitalSignatureStatus.Unknown,
        };

        // IsSigned is true only for Valid. An Expired or UntrustedRoot file reports false here,
        // but its names are still read below.
        var signed = status == DigitalSignatureStatus.Valid;
        string? signerName = null, issuerName = null;

        // Извлечение имён подписанта/издателя для отображения — только при наличии подписи.
        if (status != DigitalSignatureStatus.NotSigned)
        {
            try
            {
                // Any failure to read the embedded certificate lands in the catch and leaves both
                // names null.
                using var cert = X509Certificate.CreateFromSignedFile(filePath);
                using var x509 = new X509Certificate2(cert);
                signerName = x509.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                issuerName = x509.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                // If the simple name is empty, the full Subject distinguished name is shown
                // instead.
                if (string.IsNullOrEmpty(signerName)) signerName = x509.Subject;
            }
            catch { /* сертификат недоступен — оставляем имена пустыми */ }
        }

        // ErrorDetail is null only on success. Otherwise it holds eight hex digits, for example
        // 0x800B0100 for TRUST_E_NOSIGNATURE.
        return new SignatureVerificationResult(
            status,
            IsSigned: signed,
            SignerName: signerName,
            IssuerName: issuerName,
            ErrorDetail: hr == ERROR_SUCCESS ? null : $"0x{hr:X8}");
    }
}
