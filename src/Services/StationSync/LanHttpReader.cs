/*
 * Parses one HTTP/1.1 request from a stream into a LanHttpMessage, starting from bytes the caller
 * has already read. ReadAsync collects input until the blank line that ends the headers and takes
 * the method and target from the request line. It then reads the body either by Content-Length or
 * by chunked decoding. The chunked path shares one pending buffer between ReadLineAsync,
 * ReadExactAsync and ReadByteAsync, so bytes already taken from the stream are used in order
 * before the stream is read again. Malformed, truncated or oversized input yields null.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace dalsaNo.Services.StationSync;

/// <summary>Strict bounded reader for the station LAN HTTP/1.1 subset.</summary>
public static class LanHttpReader
{
    /// <summary>
    /// Upper bound for both a declared Content-Length and the total size of a decoded chunked body.
    /// </summary>
    public const int MaxBodyBytes = 16_000_000;

    /// <summary>
    /// Convenience overload for a socket stream that reads with no cancellation.
    /// </summary>
    public static Task<LanHttpMessage?> ReadAsync(
        NetworkStream stream,
        byte[] first,
        int firstCount) => ReadAsync(stream, first, firstCount, CancellationToken.None);

    public static async Task<LanHttpMessage?> ReadAsync(
        Stream stream,
        byte[] first,
        int firstCount,
        CancellationToken cancellationToken = default)
    {
        // The caller's first bytes are copied in first, so anything it read while peeking at the
        // connection still counts as part of the request.
        using var buffer = new MemoryStream();
        if (firstCount > 0)
        {
            buffer.Write(first, 0, firstCount);
        }

        var headerEnd = -1;
        // The growth check runs before each search, so the header terminator has to show up within
        // roughly the first 64 KiB of input, or the request is dropped.
        while (headerEnd < 0 && buffer.Length < 64 * 1024)
        {
            headerEnd = IndexOf(buffer, "\r\n\r\n"u8);
            if (headerEnd >= 0)
            {
                break;
            }

            var chunk = new byte[4096];
            var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            buffer.Write(chunk, 0, read);
        }

        if (headerEnd < 0)
        {
            return null;
        }

        var bytes = buffer.ToArray();
        var headerText = Encoding.ASCII.GetString(bytes, 0, headerEnd);
        var requestLine = headerText.Split("\r\n", StringSplitOptions.None).FirstOrDefault() ?? string.Empty;
        // Splitting into at most three parts keeps anything after the target, such as the protocol
        // version, in parts[2], which is then ignored; a line with fewer than two tokens is
        // rejected.
        var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return null;
        }

        var bodyStart = headerEnd + 4;
        // Bytes that arrived after the blank line in the same reads are the start of the body and
        // must be used before the stream is read again.
        var prelude = bytes.Length > bodyStart ? bytes[bodyStart..] : [];
        string body;
        if (IsChunked(headerText))
        {
            var decoded = await ReadChunkedAsync(stream, prelude, cancellationToken).ConfigureAwait(false);
            if (decoded is null)
            {
                return null;
            }

            body = Encoding.UTF8.GetString(decoded);
        }
        else
        {
            // A missing, unparsable or negative length gives an empty body.
            var contentLength = HeaderInt(headerText, "Content-Length");
            if (contentLength > MaxBodyBytes)
            {
                return null;
            }

            if (contentLength <= 0)
            {
                body = string.Empty;
            }
            else if (contentLength <= prelude.Length)
            {
                // Only contentLength bytes are taken from the prelude, and any bytes beyond them
                // are discarded.
                body = Encoding.UTF8.GetString(prelude, 0, contentLength);
            }
            else
            {
                // Only the shortfall is read from the stream; an early end of stream leaves offset
                // short and the request is rejected.
                var remaining = new byte[contentLength - prelude.Length];
                var offset = 0;
                while (offset < remaining.Length)
                {
                    var read = await stream.ReadAsync(
                        remaining.AsMemory(offset),
                        cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    offset += read;
                }

                if (offset < remaining.Length)
                {
                    return null;
                }

                var all = new byte[contentLength];
                if (prelude.Length > 0)
                {
                    Buffer.BlockCopy(prelude, 0, all, 0, prelude.Length);
                }

                Buffer.BlockCopy(remaining, 0, all, prelude.Length, remaining.Length);
                body = Encoding.UTF8.GetString(all);
            }
        }

        return new LanHttpMessage(parts[0], parts[1], body);
    }

    /// <summary>
    /// Only the first Transfer-Encoding line is checked, and it matches if its value contains
    /// "chunked" in any case.
    /// </summary>
    private static bool IsChunked(string headerText)
    {
        foreach (var line in headerText.Split("\r\n", StringSplitOptions.None))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                return line[(colon + 1)..].Contains("chunked", StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    private static async Task<byte[]?> ReadChunkedAsync(
        Stream stream,
        byte[] already,
        CancellationToken cancellationToken)
    {
        using var pending = new MemoryStream();
        if (already.Length > 0)
        {
            pending.Write(already, 0, already.Length);
        }

        // Position is reset so the prelude is read from its start before any fresh stream data.
        pending.Position = 0;
        using var decoded = new MemoryStream();
        while (decoded.Length < MaxBodyBytes)
        {
            var sizeLine = await ReadLineAsync(stream, pending, cancellationToken).ConfigureAwait(false);
            if (sizeLine is null)
            {
                return null;
            }

            var semi = sizeLine.IndexOf(';');
            // Chunk extensions after ';' are dropped. For example, "1a;name=x" keeps "1a", which
            // is 26 bytes.
            var hex = (semi >= 0 ? sizeLine[..semi] : sizeLine).Trim();
            // Hex values with the top bit set, such as FFFFFFFF, parse as negative and are
            // rejected by the size check.
            if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var size) || size < 0)
            {
                return null;
            }

            // A zero-size chunk ends the body, and the decoded bytes are returned at once without
            // reading any trailer lines.
            if (size == 0)
            {
                return decoded.ToArray();
            }

            if (decoded.Length + size > MaxBodyBytes)
            {
                return null;
            }

            var data = await ReadExactAsync(stream, pending, size, cancellationToken).ConfigureAwait(false);
            if (data is null)
            {
                return null;
            }

            decoded.Write(data, 0, data.Length);
            // Consumes the line break after the chunk data; its content is not checked.
            var terminator = await ReadLineAsync(stream, pending, cancellationToken).ConfigureAwait(false);
            if (terminator is null)
            {
                return null;
            }
        }

        return null;
    }

    private static async Task<string?> ReadLineAsync(
        Stream stream,
        MemoryStream pending,
        CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();
        // A line longer than 8 KiB returns null. At end of stream a partial line is still
        // returned, and only an empty one gives null.
        while (line.Length < 8 * 1024)
        {
            var next = await ReadByteAsync(stream, pending, cancellationToken).ConfigureAwait(false);
            if (next < 0)
            {
                return line.Length == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
            }

            if (next == '\n')
            {
                var raw = Encoding.ASCII.GetString(line.ToArray());
                // Accepts both CRLF and a bare LF as line endings.
                return raw.EndsWith('\r') ? raw[..^1] : raw;
            }

            line.WriteByte((byte)next);
        }

        return null;
    }

    private static async Task<byte[]?> ReadExactAsync(
        Stream stream,
        MemoryStream pending,
        int count,
        CancellationToken cancellationToken)
    {
        var bytes = new byte[count];
        var filled = 0;
        while (filled < count)
        {
            var next = await ReadByteAsync(stream, pending, cancellationToken).ConfigureAwait(false);
            if (next < 0)
            {
                return null;
            }

            bytes[filled++] = (byte)next;
        }

        return bytes;
    }

    /// <summary>
    /// Returns -1 at end of stream. Otherwise it serves from pending, and when pending is used up
    /// it replaces pending's contents with the next block of up to 8192 bytes.
    /// </summary>
    private static async Task<int> ReadByteAsync(
        Stream stream,
        MemoryStream pending,
        CancellationToken cancellationToken)
    {
        if (pending.Position < pending.Length)
        {
            return pending.ReadByte();
        }

        var block = new byte[8192];
        var read = await stream.ReadAsync(block, cancellationToken).ConfigureAwait(false);
        if (read <= 0)
        {
            return -1;
        }

        pending.SetLength(0);
        pending.Write(block, 0, read);
        pending.Position = 0;
        return pending.ReadByte();
    }

    private static int HeaderInt(string header, string name)
    {
        foreach (var line in header.Split("\r\n", StringSplitOptions.None))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // The first header with a matching name wins, and a value that does not parse as
                // an integer counts as 0.
                return int.TryParse(line[(colon + 1)..].Trim(), out var value) ? value : 0;
            }
        }

        return 0;
    }

    private static int IndexOf(MemoryStream buffer, ReadOnlySpan<byte> pattern)
    {
        // GetBuffer can return an array longer than the data, so the scan is bounded by Length and
        // not by the array size.
        var data = buffer.GetBuffer();
        var end = (int)buffer.Length;
        for (var i = 0; i <= end - pattern.Length; i++)
        {
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
            {
                return i;
            }
        }

        return -1;
    }
}
