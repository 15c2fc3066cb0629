/*
 * Reads newline-terminated text frames from a TextReader with a cap on each frame's length, so an
 * oversized or unterminated line fails instead of growing without bound. A single 4096-char buffer
 * persists between calls, and _position and _length mark its unread part, so text after a newline
 * is kept for the next ReadLineAsync. Calls must not overlap because they share that buffer.
 */
using System.Text;

namespace StartupMonitor.Shared.Models;

public sealed class BoundedLineReader
{
    /// <summary>
    /// 8 * 1024 * 1024 gives 8,388,608 characters.
    /// </summary>
    public const int MaximumFrameCharacters = 8 * 1024 * 1024;

    private readonly TextReader _reader;
    private readonly int _maximumCharacters;
    private readonly char[] _buffer = new char[4096];
    private int _position;
    private int _length;

    public BoundedLineReader(TextReader reader, int maximumCharacters = MaximumFrameCharacters)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);
        _reader = reader;
        _maximumCharacters = maximumCharacters;
    }

    public async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken = default)
    {
        var result = new StringBuilder();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_position == _length)
            {
                _length = await _reader.ReadAsync(_buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                _position = 0;
                if (_length == 0)
                {
                    // At end of input this returns null only if nothing is pending; a partly read
                    // frame throws.
                    return result.Length == 0 ? null : throw new InvalidDataException("IPC: соединение закрыто до завершения строкового кадра.");
                }
            }

            var newline = Array.IndexOf(_buffer, '\n', _position, _length - _position);
            int end = newline >= 0 ? newline : _length;
            int count = end - _position;
            // Compares with the room left, so the check cannot overflow; with a cap of 10, 8
            // characters held and 3 more, 3 > 2 throws, and a trailing \r counts toward the cap.
            if (count > _maximumCharacters - result.Length)
            {
                throw new InvalidDataException($"IPC: размер кадра превышает {_maximumCharacters} символов.");
            }

            result.Append(_buffer, _position, count);
            _position = newline >= 0 ? end + 1 : end;

            if (newline >= 0)
            {
                // Drops one trailing \r so CRLF-terminated lines come back the same as LF ones.
                if (result.Length > 0 && result[result.Length - 1] == '\r')
                {
                    result.Length = result.Length - 1;
                }

                return result.ToString();
            }
        }
    }
}
