/*
 * Splits an H.264 Annex B byte stream into access units bounded by AUD NALs. Append buffers
 * incoming bytes. Each time two AUD start codes are present, it passes everything before the
 * second one to the callback and shifts the rest to the front. Flush passes on whatever remains. A
 * unit is emitted only if it holds a coded slice (NAL type 1 or 5), and its flag is set when it
 * holds an IDR slice (type 5).
 */
namespace TouchBridge;

// Assembly cuts at AUD NALs (type 9) because FinishDelayedFrames can emit one
// VCL NAL per buffer, which makes slice-flag heuristics unable to complete an
// access unit.
internal sealed class H264AnnexBFramer
{
    private byte[] _buffer = new byte[256 * 1024];
    private int _count;

    public int BufferedBytes => _count;

    public void Append(ReadOnlySpan<byte> data, AccessUnitHandler emit)
    {
        EnsureCapacity(_count + data.Length);

        data.CopyTo(_buffer.AsSpan(_count));
        _count += data.Length;

        while (true)
        {
            int aud = FindAud(_buffer.AsSpan(0, _count), 0);

            if (aud < 0)
            {
                return;
            }

            // Searching from aud + 5 skips the current AUD's start code and header byte, so the
            // same delimiter is not found again.
            int nextAud = FindAud(_buffer.AsSpan(0, _count), aud + 5);

            if (nextAud < 0)
            {
                return;
            }

            // The unit starts at offset 0, so any bytes before the first AUD are included in it.
            var au = _buffer.AsSpan(0, nextAud);

            if (ContainsVideoSlice(au))
            {
                emit(au, ContainsNalType(au, 5));
            }

            // Byte drops (SEI, corrupt short starts) heal here at the next
            // boundary instead of persisting as a leading corrupt prefix.
            Buffer.BlockCopy(_buffer, nextAud, _buffer, 0, _count - nextAud);
            _count -= nextAud;
        }
    }

    public void Flush(AccessUnitHandler emit)
    {
        if (_count == 0)
        {
            return;
        }

        var au = _buffer.AsSpan(0, _count);

        // A remainder with no AUD is dropped, not emitted.
        if (FindAud(au, 0) >= 0 && ContainsVideoSlice(au))
        {
            emit(au, ContainsNalType(au, 5));
        }

        _count = 0;
    }

    private void EnsureCapacity(int needed)
    {
        if (needed <= _buffer.Length)
        {
            return;
        }

        // The limit is checked against the requested size. For example, needing 600 KiB with a 256
        // KiB buffer doubles the capacity to 1 MiB.
        if (needed > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("H.264 access unit exceeds safety limit");
        }

        int capacity = _buffer.Length;

        while (capacity < needed)
        {
            capacity *= 2;
        }

        Array.Resize(ref _buffer, capacity);
    }

    private static bool ContainsVideoSlice(ReadOnlySpan<byte> data)
    {
        return ContainsNalType(data, 1) || ContainsNalType(data, 5);
    }

    private static int FindAud(ReadOnlySpan<byte> data, int from)
    {
        for (int i = Math.Max(0, from); i + 4 < data.Length; i++)
        {
            int offset = NalOffset(data, i);

            if (offset >= 0 && offset < data.Length && (data[offset] & 0x1F) == 9)
            {
                return i;
            }
        }

        return -1;
    }

    private static bool ContainsNalType(ReadOnlySpan<byte> data, int type)
    {
        for (int i = 0; i + 4 < data.Length; i++)
        {
            int offset = NalOffset(data, i);

            if (offset >= 0 && offset < data.Length && (data[offset] & 0x1F) == type)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the NAL header byte after a 3- or 4-byte start code at i, or -1.
    /// Callers keep i + 4 below the length, so reading i + 2 stays in range.
    /// </summary>
    private static int NalOffset(ReadOnlySpan<byte> data, int i)
    {
        if (data[i] != 0 || data[i + 1] != 0)
        {
            return -1;
        }

        if (data[i + 2] == 1)
        {
            return i + 3;
        }

        if (i + 4 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)
        {
            return i + 4;
        }

        return -1;
    }
}
