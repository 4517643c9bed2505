using System.Text;

namespace BelraFen.Core.Protocol;

/// <summary>
/// Turns a byte stream into the newline-terminated records of the session protocol, without ever
/// letting a peer decide how many bytes the host holds.
/// </summary>
/// <remarks>
/// Reading to the newline without a bound grows with whatever a peer sends before it. Here a
/// record has a hard bound: the moment the bound is crossed while no newline has arrived, the
/// accumulator reports it instead of waiting, so the caller can close the connection. Bytes are
/// decoded only once a whole line is present, so a multi-byte character split across two reads
/// cannot decode as two different things.
/// </remarks>
public sealed class LineAccumulator
{
    /// <summary>A request is one short JSON object, so 1 MiB is cautious rather than tight.</summary>
    public const int MaxLineBytes = 1024 * 1024;

    private readonly List<byte> _buffer = [];

    /// <summary>
    /// Adds received bytes and returns every record completed so far, without the terminators.
    /// </summary>
    /// <exception cref="LineTooLongException">A record grew past <see cref="MaxLineBytes"/>.</exception>
    public IEnumerable<string> Push(ReadOnlySpan<byte> chunk)
    {
        // If the bound is crossed, this list is dropped with the exception, so records completed
        // earlier in the same chunk are not returned.
        var lines = new List<string>();
        foreach (var b in chunk)
        {
            if (b == 0x0A)
            {
                // A carriage return before the newline, if a client sent one, is dropped.
                var length = _buffer.Count;
                // Only one carriage return directly before the newline is removed; one anywhere
                // else stays in the text.
                if (length > 0 && _buffer[length - 1] == 0x0D) length--;
                // Two newlines in a row give an empty record, not none.
                lines.Add(Encoding.UTF8.GetString(_buffer.ToArray(), 0, length));
                _buffer.Clear();
                continue;
            }
            _buffer.Add(b);
            // The check runs after every stored byte, so the throw comes at MaxLineBytes + 1 bytes
            // with no newline, and that is the most the buffer ever holds. A trailing carriage
            // return counts toward the bound.
            if (_buffer.Count > MaxLineBytes) throw new LineTooLongException(_buffer.Count);
        }
        return lines;
    }

    /// <summary>Bytes received that have not yet formed a record.</summary>
    public int Pending => _buffer.Count;

    /// <summary>A record grew past <see cref="MaxLineBytes"/> before its newline arrived.</summary>
    public sealed class LineTooLongException(int seen) : Exception
    {
        /// <summary>How many bytes of the record had arrived.</summary>
        public int Seen { get; } = seen;
    }

    /// <summary>
    /// One record as the bytes a peer reads: the line, then the newline that ends it.
    /// </summary>
    public static byte[] Encode(string line)
    {
        // Only the newline is refused, because it alone ends a record on the reading side.
        if (line.Contains('\n', StringComparison.Ordinal))
            throw new ArgumentException("a protocol line may not contain a newline", nameof(line));
        var bytes = Encoding.UTF8.GetBytes(line);
        // The length is in UTF-8 bytes, not characters: "é" becomes two bytes plus the newline,
        // three in all.
        var framed = new byte[bytes.Length + 1];
        Array.Copy(bytes, framed, bytes.Length);
        framed[^1] = 0x0A;
        return framed;
    }
}
