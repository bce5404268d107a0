namespace CysaLix;

// Ein Bild ist oft zu groß für ein einzelnes Datenkanalpaket. Deshalb geht es in feste Stücke
// mit einer Stücknummer und einer Bildnummer. Stücke eines älteren als des neuesten gesehenen
// Bildes werden verworfen.
public sealed class MediaAssembly
{
    // Unter 16 KiB je Nachricht bleibt die Empfehlung aus RFC 8831 eingehalten.
    public const int Limit = 16 * 1024;
    /// <summary>
    /// Header layout is a 1-byte marker, then frame, piece index and piece total, each a big-endian
    /// 16-bit value: 1+2+2+2 = 7 bytes.
    /// </summary>
    private const int Head = 7;
    private const byte Marker = 0xC3;

    private readonly Dictionary<ushort, byte[]> _parts = new();
    private ushort _frame;
    private bool _tracking;
    private ushort _total;

    public static List<byte[]> Pack(byte[] payload, ushort frame)
    {
        // Each piece with its header stays within Limit. Example: 40,000 bytes gives
        // (40000+16376)/16377 = 3 pieces of 16377, 16377 and 7246 bytes behind the header. An
        // empty payload still yields one header-only piece.
        int total = Math.Max(1, (payload.Length + Limit - Head - 1) / (Limit - Head));
        var result = new List<byte[]>(total);
        int at = 0;
        for (int index = 0; index < total; index++)
        {
            int end = Math.Min(at + Limit - Head, payload.Length);
            var chunk = new byte[Head + (end - at)];
            chunk[0] = Marker;
            chunk[1] = (byte)(frame >> 8);
            chunk[2] = (byte)frame;
            chunk[3] = (byte)(index >> 8);
            chunk[4] = (byte)index;
            chunk[5] = (byte)(total >> 8);
            chunk[6] = (byte)total;
            if (end > at)
            {
                payload.AsSpan(at, end - at).CopyTo(chunk.AsSpan(Head));
            }

            result.Add(chunk);
            at = end;
        }

        return result;
    }

    public void Reset()
    {
        _tracking = false;
        _total = 0;
        _parts.Clear();
    }

    public byte[] Push(byte[] data)
    {
        if (data.Length < Head || data[0] != Marker)
        {
            return null;
        }

        ushort frame = U16(data, 1);
        ushort index = U16(data, 3);
        ushort total = U16(data, 5);
        // Pieces with a malformed header are dropped.
        if (total == 0 || index >= total)
        {
            return null;
        }

        // A different frame number replaces the collection only if it is newer. A late piece of an
        // older frame is dropped and cannot wipe the frame in progress.
        if (!_tracking || frame != _frame)
        {
            if (_tracking && !Newer(frame, _frame))
            {
                return null;
            }

            _frame = frame;
            _tracking = true;
            _total = total;
            _parts.Clear();
        }

        // If the piece total changes within the same frame, everything collected so far is
        // discarded.
        if (total != _total)
        {
            _total = total;
            _parts.Clear();
        }

        // A duplicate index overwrites its earlier copy, so the count does not grow.
        _parts[index] = data[Head..];
        if (_parts.Count != _total)
        {
            return null;
        }

        using var stream = new MemoryStream();
        for (ushort part = 0; part < _total; part++)
        {
            if (!_parts.TryGetValue(part, out var piece))
            {
                return null;
            }

            stream.Write(piece);
        }

        _parts.Clear();
        return stream.ToArray();
    }

    private static ushort U16(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);

    // Rechnen im 16-Bit-Raum, damit der Überlauf der Bildnummer die Reihenfolge nicht umdreht.
    private static bool Newer(ushort id, ushort previous)
    {
        // Example: previous 65535 and id 2 give ahead = 3, which counts as newer. Previous 2 and
        // id 65535 give ahead = 65533, which counts as older.
        ushort ahead = (ushort)(id - previous);
        return ahead != 0 && ahead < 32768;
    }
}
