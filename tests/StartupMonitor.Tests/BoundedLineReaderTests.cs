using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public class BoundedLineReaderTests
{
    [Fact]
    public async Task Reads_lf_and_crlf_frames_then_null_at_clean_end()
    {
        // CRLF and LF both end a frame and the '\r' is dropped. Input ending right after a newline
        // gives null.
        var reader = new BoundedLineReader(new StringReader("{\"Type\":\"Ping\"}\r\nsecond\n"));

        Assert.Equal("{\"Type\":\"Ping\"}", await reader.ReadLineAsync());
        Assert.Equal("second", await reader.ReadLineAsync());
        Assert.Null(await reader.ReadLineAsync());
    }

    [Fact]
    public async Task Frame_over_cap_throws()
    {
        // Eleven characters before the newline exceed the cap of 10.
        var reader = new BoundedLineReader(new StringReader("0123456789A\n"), maximumCharacters: 10);

        await Assert.ThrowsAsync<InvalidDataException>(async () => await reader.ReadLineAsync());
    }

    [Fact]
    public async Task Truncated_frame_throws()
    {
        // Text with no final newline is a cut frame and throws, unlike the clean end above, which
        // gives null.
        var reader = new BoundedLineReader(new StringReader("complete\n{\"Type\":\"Half"));

        Assert.Equal("complete", await reader.ReadLineAsync());
        await Assert.ThrowsAsync<InvalidDataException>(async () => await reader.ReadLineAsync());
    }
}
