/*
 * Splits a stream into UTF-8 lines using one fixed 64 KiB buffer, where start to end marks bytes
 * already read but not yet returned.
 */
using System.Text;

namespace AmazingKeyboard.Companion.Core;

internal sealed class BoundedLines
{
    private readonly Stream stream;
    private readonly byte[] buffer = new byte[64 * 1024];
    private int start;
    private int end;

    public BoundedLines(Stream stream) {
        this.stream = stream;
    }

    public async Task<string?> ReadAsync(CancellationToken cancellation) {
        while (true) {
            int newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
            if (newline >= 0) {
                // The newline is dropped, but a carriage return before it stays in the line.
                string line = Encoding.UTF8.GetString(buffer, start, newline - start);
                start = newline + 1;
                return line;
            }
            Array.Copy(buffer, start, buffer, 0, end - start);
            end -= start;
            start = 0;
            // This check comes only after compacting, so a full buffer means 65536 bytes with no
            // newline.
            if (end == buffer.Length) throw new InvalidDataException("Request exceeds 64 KiB.");
            int read = await stream.ReadAsync(buffer.AsMemory(end), cancellation);
            // Any bytes after the last newline are discarded.
            if (read == 0) return null;
            end += read;
        }
    }
}
