/*
 * Checks that BoundedLines returns lines in order, then null at the end of the stream, and rejects
 * a line too long for its buffer.
 */
using AmazingKeyboard.Companion.Core;
using Xunit;

namespace AmazingKeyboard.Companion.Tests;

public class BoundedLinesTests
{
    [Fact]
    public async Task ReadsLinesInOrderThenNullAtTheEnd() {
        BoundedLines lines = new(new MemoryStream("first\nsecond\n"u8.ToArray()));
        Assert.Equal("first", await lines.ReadAsync(default));
        Assert.Equal("second", await lines.ReadAsync(default));
        Assert.Null(await lines.ReadAsync(default));
    }

    [Fact]
    public async Task RejectsALineOver64KiB() {
        // 65 KiB of zero bytes hold no newline, so the buffer fills before any line ends.
        BoundedLines lines = new(new MemoryStream(new byte[65 * 1024]));
        await Assert.ThrowsAsync<InvalidDataException>(() => lines.ReadAsync(default));
    }
}
