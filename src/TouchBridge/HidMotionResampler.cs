using System.Diagnostics;
using System.Threading;

namespace TouchBridge;

/// <summary>
/// One whole-count pointer delta to emit.
/// </summary>
internal readonly record struct MotionStep(int X, int Y)
{
    public bool IsEmpty => X == 0 && Y == 0;
}

/// <summary>
/// Maps the public slider onto the filter constant.
/// </summary>
internal static class MotionSmoothing
{
    public const int MaxLevel = 100;

    // Max is a 40 ms time constant.
    public const double MaxTimeConstantMs = 40.0;
    public const int LegacyLevel = 5;

    /// <summary>
    /// The level is clamped to 0..100 and scales linearly, so level 20 gives 8 ms and 100 gives 40
    /// ms.
    /// </summary>
    public static double TimeConstantMs(int level)
    {
        int clamped = Math.Clamp(level, 0, MaxLevel);
        return clamped * MaxTimeConstantMs / MaxLevel;
    }

    /// <summary>
    /// This is the share of pending motion delivered per 1 ms tick, 1 - e^(-1/τ). At level 20 that
    /// is about 0.118, and at level 0 it is 1, so everything goes on the first tick.
    /// </summary>
    public static double TickFraction(int level)
    {
        double timeConstant = TimeConstantMs(level);
        return timeConstant <= 0.0
            ? 1.0
            : 1.0 - Math.Exp(-HidMotionResampler.TickMilliseconds / timeConstant);
    }
}

/// <summary>
/// Keeps motion in 1/256-count units. Pending holds what is not yet released, and fraction holds
/// what is released but short of a whole count. Their sum is conserved until Clear.
/// </summary>
internal sealed class MotionFilter
{
    private readonly object _gate = new();
    private long _pendingX;
    private long _pendingY;
    private long _fractionX;
    private long _fractionY;
    private int _level;
    private double _tickFraction = 1.0;

    public bool HasPending
    {
        get
        {
            lock (_gate) return _pendingX != 0 || _pendingY != 0;
        }
    }

    public int Level
    {
        get
        {
            lock (_gate) return _level;
        }
    }

    public void SetLevel(int level)
    {
        level = Math.Clamp(level, 0, MotionSmoothing.MaxLevel);
        lock (_gate)
        {
            // Skipping an unchanged level avoids recomputing the exponential on every packet.
            if (level == _level) return;
            _level = level;
            _tickFraction = MotionSmoothing.TickFraction(level);
        }
    }

    public void Enqueue(int dxSub, int dySub)
    {
        if (dxSub == 0 && dySub == 0) return;
        lock (_gate)
        {
            _pendingX += dxSub;
            _pendingY += dySub;
        }
    }

    public MotionStep Tick()
    {
        lock (_gate)
        {
            if (_pendingX == 0 && _pendingY == 0) return default;
            // Nearest-step rounding keeps a constant delivery cadence; the
            // final count is still normalized to a conserved fraction ledger.
            long sliceX = Slice(_pendingX);
            long sliceY = Slice(_pendingY);
            _pendingX -= sliceX;
            _pendingY -= sliceY;
            _fractionX += sliceX;
            _fractionY += sliceY;
            return ExtractWholeCounts();
        }
    }

    public MotionStep Flush()
    {
        lock (_gate)
        {
            _fractionX += _pendingX;
            _fractionY += _pendingY;
            _pendingX = _pendingY = 0;
            return ExtractWholeCounts();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _pendingX = _pendingY = 0;
            _fractionX = _fractionY = 0;
        }
    }

    private long Slice(long pending)
    {
        if (pending == 0) return 0;
        // Exponential nearest-step delivery. When rounding would give zero,
        // the whole remainder is delivered, so the total is never truncated.
        long preferred = (long)Math.Round(pending * _tickFraction);
        // Rounding a small remainder could give 0 forever, for example 3 × 0.118. Releasing all of
        // it ends the tail instead.
        return preferred != 0 ? preferred : pending;
    }

    private MotionStep ExtractWholeCounts()
    {
        // Truncating toward zero keeps the sign of the remainder, so -300 gives -1 with -44
        // carried over.
        long xWhole = _fractionX / 256L;
        long yWhole = _fractionY / 256L;
        _fractionX -= xWhole * 256L;
        _fractionY -= yWhole * 256L;
        return new MotionStep((int)xWhole, (int)yWhole);
    }
}

/// <summary>
/// Smooths relative motion into a 1000 Hz report stream. A high-res
/// timer drains slices on a dedicated thread; Dispose flushes the rest
/// immediately so no received hand movement is lost.
/// </summary>
internal sealed class HidMotionResampler : IDisposable
{
    /// <summary>
    /// The period of the high-resolution timer, and also the tick in the TickFraction formula.
    /// Changing it changes the smoothing curve.
    /// </summary>
    public const int TickMilliseconds = 1;

    private readonly MotionFilter _filter = new();
    private readonly Action<int, int> _emit;
    private readonly AutoResetEvent _workAvailable = new(false);
    private readonly Thread _worker;
    private volatile bool _running = true;
    private long _timerWakeups;

    public HidMotionResampler(Action<int, int> emit)
    {
        _emit = emit;
        _worker = new Thread(Run)
        {
            IsBackground = true,
            Name = "TouchBridge-HID-1000Hz",
            Priority = ThreadPriority.AboveNormal
        };
        _worker.Start();
    }

    public bool HasPending => _filter.HasPending;
    internal long TimerWakeups => Interlocked.Read(ref _timerWakeups);

    public void Enqueue(int dxSub, int dySub, int level)
    {
        if (dxSub == 0 && dySub == 0) return;
        // The level is applied before the new motion is added, so all pending motion, old and new,
        // drains at the latest level.
        _filter.SetLevel(level);
        _filter.Enqueue(dxSub, dySub);
        _workAvailable.Set();
    }

    public void Flush()
    {
        MotionStep flushed = _filter.Flush();
        if (!flushed.IsEmpty) _emit(flushed.X, flushed.Y);
    }

    public void Clear() => _filter.Clear();

    private void Run()
    {
        nint timer = Win32.CreateHighResolutionPeriodicTimer(TickMilliseconds);
        try
        {
            while (_running)
            {
                // Zero non-HID wakeups while idle; one event signal wakes
                // the thread when relative motion actually becomes pending.
                _workAvailable.WaitOne();
                if (!_running) return;
                // The loop runs only while motion is pending, so an idle worker goes back to
                // waiting and makes no timer wakeups.
                while (_running && _filter.HasPending)
                {
                    if (timer != 0)
                    {
                        // A timeout or failed wait re-checks _running and pending without ticking.
                        if (Win32.WaitForSingleObject(timer, 100) != 0)
                            continue;
                    }
                    else
                    {
                        // If no high-resolution timer could be created, Sleep is used instead. Its
                        // real period may be coarser than 1 ms.
                        Thread.Sleep(TickMilliseconds);
                    }

                    if (!_running) break;
                    Interlocked.Increment(ref _timerWakeups);
                    MotionStep step = _filter.Tick();
                    if (!step.IsEmpty) _emit(step.X, step.Y);
                }
            }
        }
        finally
        {
            if (timer != 0)
            {
                Win32.CancelWaitableTimer(timer);
                Win32.CloseHandle(timer);
            }
        }
    }

    public void Dispose()
    {
        // Clearing _running, then signalling, lets the worker leave a blocking WaitOne.
        _running = false;
        _workAvailable.Set();
        _worker.Join(250);
        // Flushing after Join delivers the remaining motion at once. If the worker has not stopped
        // within 250 ms, this flush may overlap its last tick.
        Flush();
        _workAvailable.Dispose();
    }
}

internal static class MotionResamplerSelfTest
{
    public static int Run()
    {
        try
        {
            Check(MotionSmoothing.TickFraction(0) == 1.0,
                "level 0 must not delay motion");
            Check(Math.Abs(MotionSmoothing.TimeConstantMs(20) - 8.0) < 1e-9,
                "0.20 must be 8 ms");
            Check(Math.Abs(MotionSmoothing.TimeConstantMs(100) - 40.0) < 1e-9,
                "1.00 must be 40 ms");
            Check(MotionSmoothing.TickFraction(100) <
                   MotionSmoothing.TickFraction(20),
                "stronger smoothing must move slower");

            // Exact deterministic ledger: X/Y subcount remainders and the
            // exponential tail sum back to the public integer deltas.
            var deterministic = new MotionFilter();
            deterministic.SetLevel(20);
            // 10496/256 = 41 and -4352/256 = -17, so these are the exact whole totals the path
            // must sum to.
            deterministic.Enqueue(10496, -4352);
            var path = new List<MotionStep> { deterministic.Tick() };
            Check(path[0].X > 0 && path[0].X < 41,
                "first tick must move part of the way at once");
            int guard = 0;
            while (deterministic.HasPending && guard++ < 1000)
                path.Add(deterministic.Tick());
            path.Add(deterministic.Flush());
            Check(!deterministic.HasPending, "exponential tail must finish");
            Check(path.Sum(s => s.X) == 41, "X path changed");
            Check(path.Sum(s => s.Y) == -17, "Y path changed");
            Check(path.Count < 200,
                $"tail too long: {path.Count} ticks");

            // Input arriving while a slice is still draining conserves
            // the total as well.
            deterministic.SetLevel(60);
            // (2304 - 768)/256 = 6 and (1280 + 1792)/256 = 12.
            deterministic.Enqueue(2304, 1280);
            var retimed = new List<MotionStep> { deterministic.Tick() };
            deterministic.Enqueue(-768, 1792);
            guard = 0;
            while (deterministic.HasPending && guard++ < 1000)
                retimed.Add(deterministic.Tick());
            retimed.Add(deterministic.Flush());
            Check(retimed.Sum(s => s.X) == 6, "merged X path changed");
            Check(retimed.Sum(s => s.Y) == 12, "merged Y path changed");

            // Real timer/thread integration: idle causes no wakeups and a
            // 120 Hz input burst drains as 1000 Hz output over one second.
            long liveX = 0;
            int liveReports = 0;
            using (var resampler = new HidMotionResampler((x, _) =>
            {
                Interlocked.Add(ref liveX, x);
                Interlocked.Increment(ref liveReports);
            }))
            {
                Thread.Sleep(50);
                Check(resampler.TimerWakeups == 0,
                    "idle resampler must not wake the scheduler");
                var timer = Stopwatch.StartNew();
                for (int sample = 1; sample <= 120; sample++)
                {
                    // 120 samples × 2048 = 245760 sub-counts, and 245760/256 = 960 counts
                    // expected.
                    resampler.Enqueue(2048, 0, 20);
                    long targetMs = sample * 1000L / 120;
                    while (timer.ElapsedMilliseconds < targetMs)
                        Thread.Sleep(1);
                }
                resampler.Flush();
            }
            Check(liveX == 960, "live timer changed the path");
            Check(liveReports >= 450 && liveReports <= 1100,
                $"unexpected live report rate: {liveReports}");

            Console.WriteLine($"Motion smoothing: exact path, idle sleep, " +
                $"120 input samples -> {liveReports} HID reports/s verified.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Motion smoothing self-test failed: " +
                                    ex.Message);
            return 1;
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
