/*
 * Computes lowercase hex SHA-256, SHA-1 and MD5 digests of files, and generates and scores
 * passwords. Per-file hashing streams the file through IncrementalHash using a pooled 1 MiB
 * buffer. ComputeAllHashes runs three separate streamed reads in parallel, while the batch method
 * reads each file once and feeds every block to all three hashers. Missing or unreadable files
 * yield empty strings rather than exceptions, but cancellation is always propagated. The password
 * methods share no state with the hashing ones.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StartupMonitor.UI.Services;

/// <summary>Результат расчёта нескольких контрольных сумм одного файла.</summary>
public readonly record struct FileHashes(string Sha256, string Sha1, string Md5)
{
    /// <summary>
    /// Used as the result for a blank path, a missing file or a read failure. An existing empty
    /// file instead gets the real digests of zero bytes.
    /// </summary>
    public static FileHashes Empty => new(string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// Сервис оценки безопасности и вычисления файловых хэшей.
/// Потоковое чтение файлов с пулингом буфера.
/// </summary>
public static class HashAndSecurityHelper
{
    /// <summary>
    /// Serves both as the FileStream internal buffer size and as the minimum rented buffer length,
    /// so each Read can fill one pooled block.
    /// </summary>
    private const int HashBufferSize = 1024 * 1024; // 1 МБ

    #region Вычисление хэшей файлов

    /// <summary>Вычисляет SHA-256 хэш-сумму файла.</summary>
    public static string ComputeFileSha256(string filePath)
        => ComputeHash(filePath, FileHashKind.Sha256);

    /// <summary>Вычисляет SHA-1 хэш-сумму файла.</summary>
    public static string ComputeFileSha1(string filePath)
        => ComputeHash(filePath, FileHashKind.Sha1);

    /// <summary>Вычисляет MD5 хэш-сумму файла.</summary>
    public static string ComputeFileMd5(string filePath)
        => ComputeHash(filePath, FileHashKind.Md5);

    /// <summary>Вычисляет SHA-256 с поддержкой отмены.</summary>
    public static string ComputeFileSha256(string filePath, CancellationToken ct)
        => ComputeHash(filePath, FileHashKind.Sha256, ct);

    /// <summary>Вычисляет SHA-1 с поддержкой отмены.</summary>
    public static string ComputeFileSha1(string filePath, CancellationToken ct)
        => ComputeHash(filePath, FileHashKind.Sha1, ct);

    /// <summary>Вычисляет MD5 с поддержкой отмены.</summary>
    public static string ComputeFileMd5(string filePath, CancellationToken ct)
        => ComputeHash(filePath, FileHashKind.Md5, ct);

    /// <summary>
    /// Вычисляет SHA-256, SHA-1 и MD5 одного файла.
    /// Три вычисления выполняются параллельно через Parallel.Invoke.
    /// </summary>
    public static FileHashes ComputeAllHashes(string filePath, CancellationToken ct = default)
    {
        // Checked up front so a missing file returns Empty without scheduling any parallel work;
        // ComputeHash still repeats the check for each algorithm.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return FileHashes.Empty;

        string sha256 = string.Empty, sha1 = string.Empty, md5 = string.Empty;

        // At least three, so all three hashing delegates may run concurrently even on a one- or
        // two-core machine.
        var options = new ParallelOptions
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Math.Max(3, Environment.ProcessorCount)
        };

        // Each delegate opens and reads the file independently, so the file is read three times.
        // Each captured local is written by exactly one delegate and read only after Invoke
        // returns.
        Parallel.Invoke(options,
            () => sha256 = ComputeHash(filePath, FileHashKind.Sha256, ct),
            () => sha1 = ComputeHash(filePath, FileHashKind.Sha1, ct),
            () => md5 = ComputeHash(filePath, FileHashKind.Md5, ct));

        return new FileHashes(sha256, sha1, md5);
    }

    /// <summary>
    /// Асинхронный вариант: запускает вычисление на ThreadPool, не блокируя вызывающий поток.
    /// </summary>
    public static Task<FileHashes> ComputeAllHashesAsync(string filePath, CancellationToken ct = default)
        => Task.Run(() => ComputeAllHashes(filePath, ct), ct);

    /// <summary>
    /// Вычисляет SHA-256, SHA-1 и MD5 для всех файлов коллекции параллельно.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, FileHashes>> ComputeFilesHashesAsync(
        IEnumerable<string> filePaths,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        // Keys compare case-insensitively, so two input paths differing only in case share one
        // entry, and whichever finishes last wins.
        var results = new ConcurrentDictionary<string, FileHashes>(StringComparer.OrdinalIgnoreCase);
        var options = new ParallelOptions
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        // The body is synchronous and returns a completed ValueTask, so parallelism comes from
        // ForEachAsync running up to ProcessorCount bodies at once on pool threads.
        await Parallel.ForEachAsync(filePaths, options, (path, token) =>
        {
            results[path] = ComputeAllHashesSinglePass(path, token);
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);

        return results;
    }

    #endregion

    #region Оценка безопасности пароля

    /// <summary>
    /// Starts with one random character from each enabled extra set, fills the rest from the
    /// combined alphabet, then shuffles so the guaranteed characters land in random positions. All
    /// randomness comes from RandomNumberGenerator.
    /// </summary>
    public static string GeneratePassword(int length, bool useUpper, bool useDigits, bool useSymbols)
    {
        var alphabet = new StringBuilder("abcdefghijklmnopqrstuvwxyz");
        if (useUpper)   alphabet.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
        if (useDigits)  alphabet.Append("0123456789");
        if (useSymbols) alphabet.Append("!@#$%^&*()_-+=[{]};:>|./?");

        string charSet = alphabet.ToString();
        if (charSet.Length == 0) charSet = "abcdefghijklmnopqrstuvwxyz";

        // The minimum of 4 exceeds the at most three guaranteed characters, so every guaranteed
        // character always fits. For example, a requested length of 2 becomes 4, and 500 becomes
        // 128.
        length = Math.Clamp(length, 4, 128);

        var pwd = new char[length];
        var guarantee = new List<char>();

        if (useUpper)
        {
            const string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var rb = new byte[1]; RandomNumberGenerator.Fill(rb);
            guarantee.Add(upper[rb[0] % upper.Length]);
        }
        if (useDigits)
        {
            const string digits = "0123456789";
            var rb = new byte[1]; RandomNumberGenerator.Fill(rb);
            guarantee.Add(digits[rb[0] % digits.Length]);
        }
        if (useSymbols)
        {
            const string symbols = "!@#$%^&*()_-+=[{]};:>|./?";
            var rb = new byte[1]; RandomNumberGenerator.Fill(rb);
            guarantee.Add(symbols[rb[0] % symbols.Length]);
        }

        int idx = 0;
        foreach (char c in guarantee) if (idx < length) pwd[idx++] = c;

        // With all three options on and length 10, three guaranteed characters fill positions 0 to
        // 2, and seven more come from the 87-character combined set (26 + 26 + 10 + 25).
        int remaining = length - idx;
        if (remaining > 0)
        {
            var rb = new byte[remaining];
            RandomNumberGenerator.Fill(rb);
            for (int i = 0; i < remaining; i++)
                pwd[idx++] = charSet[rb[i] % charSet.Length];
        }

        var shuffleBytes = new byte[length];
        RandomNumberGenerator.Fill(shuffleBytes);
        // Fisher–Yates shuffle from the end: position i swaps with an index j in 0..i, taken from
        // one random byte per position.
        for (int i = length - 1; i > 0; i--)
        {
            int j = shuffleBytes[i] % (i + 1);
            (pwd[i], pwd[j]) = (pwd[j], pwd[i]);
        }

        return new string(pwd);
    }

    /// <summary>
    /// Gives up to 55 points for reaching lengths 8, 12 and 16, and up to 45 for character classes,
    /// capped at 100. For example, Abcdefgh1 has 9 characters (20 points) plus lower, upper and
    /// digit classes (30 points), giving 50, which is labelled Средний.
    /// </summary>
    public static (int Score, string Label) EvaluatePasswordStrength(string? password)
    {
        if (string.IsNullOrEmpty(password))
            return (0, "Пустой");

        int score = 0;
        if (password.Length >= 8)  score += 20;
        if (password.Length >= 12) score += 20;
        if (password.Length >= 16) score += 15;

        bool hasLower = false, hasUpper = false, hasDigit = false, hasSymbol = false;
        foreach (char c in password)
        {
            // Each character counts toward exactly one class. Anything that is not lower, upper or
            // digit, including spaces and punctuation, counts as a symbol.
            if (char.IsLower(c)) hasLower = true;
            else if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else hasSymbol = true;
        }

        if (hasLower)  score += 10;
        if (hasUpper)  score += 10;
        if (hasDigit)  score += 10;
        if (hasSymbol) score += 15;

        score = Math.Min(100, score);
        // Labels cover below 40, 40 to 69, 70 to 89, and 90 or more.
        string label = score switch { < 40 => "Слабый", < 70 => "Средний", < 90 => "Надежный", _ => "Очень стойкий" };
        return (score, label);
    }

    #endregion

    #region Вспомогательные методы

    /// <summary>Сопоставляет значение перечисления алгоритма хэширования в тип .NET.</summary>
    private static HashAlgorithmName ToAlgorithmName(FileHashKind kind) => kind switch
    {
        FileHashKind.Sha256 => HashAlgorithmName.SHA256,
        FileHashKind.Sha1   => HashAlgorithmName.SHA1,
        _                   => HashAlgorithmName.MD5
    };

    /// <summary>
    /// Вычисляет хэш файла потоковым методом с пулингом буфера.
    /// </summary>
    private static string ComputeHash(string filePath, FileHashKind kind, CancellationToken ct = default)
    {
        // A blank or missing path gives an empty string, the same value as a read failure.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return string.Empty;

        try
        {
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                HashBufferSize,   // 1 МБ — совпадает с размером арендуемого буфера
                FileOptions.SequentialScan);

            using var inc = IncrementalHash.CreateHash(ToAlgorithmName(kind));

            // Берём буфер из пула: избегаем аллокации 1 МБ на каждый файл
            byte[] buffer = ArrayPool<byte>.Shared.Rent(HashBufferSize);
            try
            {
                int bytesRead;
                // Rent may return an array longer than requested, so reads use buffer.Length.
                // Cancellation is checked after each block read, so a cancelled token stops
                // hashing within one more block.
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    inc.AppendData(buffer, 0, bytesRead);
                }
            }
            finally
            {
                // Returned in finally so the pooled array goes back to the pool even when reading
                // throws or is cancelled.
                ArrayPool<byte>.Shared.Return(buffer);
            }

            ct.ThrowIfCancellationRequested();
            // Checked again so that cancellation during the last read is not reported as a
            // finished digest. Output is lowercase hex, for example 64 characters for SHA-256.
            return Convert.ToHexString(inc.GetHashAndReset()).ToLowerInvariant();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop the work; any other failure, such as an
            // I/O or access error, yields an empty string.
            throw;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Один проход по файлу: каждый прочитанный блок передаётся в SHA-256, SHA-1 и MD5.
    /// Файл читается один раз вместо трёх раздельных чтений.
    /// </summary>
    private static FileHashes ComputeAllHashesSinglePass(string filePath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return FileHashes.Empty;

        try
        {
            // Same stream and buffer setup as ComputeHash, but each block read is appended to all
            // three hashers, so the file is read only once.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                HashBufferSize,
                FileOptions.SequentialScan);

            using var incSha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var incSha1   = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            using var incMd5    = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

            byte[] buffer = ArrayPool<byte>.Shared.Rent(HashBufferSize);
            try
            {
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    incSha256.AppendData(buffer, 0, bytesRead);
                    incSha1.AppendData(buffer, 0, bytesRead);
                    incMd5.AppendData(buffer, 0, bytesRead);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            ct.ThrowIfCancellationRequested();

            return new FileHashes(
                Sha256: Convert.ToHexString(incSha256.GetHashAndReset()).ToLowerInvariant(),
                Sha1:   Convert.ToHexString(incSha1.GetHashAndReset()).ToLowerInvariant(),
                Md5:    Convert.ToHexString(incMd5.GetHashAndReset()).ToLowerInvariant());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any failure other than cancellation discards partial results and returns Empty for
            // all three digests.
            return FileHashes.Empty;
        }
    }

    #endregion
}
