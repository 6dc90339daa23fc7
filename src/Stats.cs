using System.Diagnostics;

// Single-threaded use only. Holds raw inter-packet gaps for the current report
// window; percentiles are computed in SnapshotAndReset, not in the per-packet
// path.
internal sealed class Stats
{
    private readonly int[] _gaps = new int[8192];
    private readonly int[] _sorted = new int[8192];
    private int _count;
    private long _prevTicks;
    private ushort _prevSeq;
    private int _lost;

    public void Reset()
    {
        _count = 0;
        _prevTicks = 0;
        _lost = 0;
    }

    public void Record(long ticks, ushort seq, bool first)
    {
        if (!first && _prevTicks != 0)
        {
            // For example, a 25,000-tick gap at a 10 MHz Frequency gives 2,500 µs.
            long us = (ticks - _prevTicks) * 1_000_000 / Stopwatch.Frequency;

            // Gaps beyond 8192 per window are dropped, but loss counting continues.
            if (_count < _gaps.Length)
            {
                _gaps[_count++] = (int)us;
            }

            // The ushort cast handles wraparound: seq 2 after 65535 gives a delta of 3, which
            // counts 2 lost.
            int delta = (ushort)(seq - _prevSeq);

            // Treats gaps of 1000+ seq values as reordering, not loss.
            if (delta is > 1 and < 1000)
            {
                _lost += delta - 1;
            }
        }

        _prevTicks = ticks;
        _prevSeq = seq;
    }

    public (int Count, int P50, int P99, int Max, int Lost) SnapshotAndReset()
    {
        int n = _count;

        if (n == 0)
        {
            return (0, 0, 0, 0, 0);
        }

        Array.Copy(_gaps, _sorted, n);
        Array.Sort(_sorted, 0, n);

        // For example, with n = 200 the P99 index is 198.
        var result = (n, _sorted[n / 2], _sorted[Math.Min(n - 1, n * 99 / 100)], _sorted[n - 1], _lost);

        _count = 0;
        _lost = 0;

        return result;
    }
}
