using System.Runtime.InteropServices;

namespace TouchBridge;

internal static class Win32
{
    public const uint SPI_GETMOUSE = 0x0003;
    public const uint SPI_GETMOUSESPEED = 0x0070;
    /// <summary>
    /// Some systems reject this flag, and the zero handle that results is what sends the caller to
    /// its sleep fallback.
    /// </summary>
    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    private const uint TIMER_ALL_ACCESS = 0x001F0003;

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        /// <summary>
        /// Sequential layout pads U to pointer alignment, so a 64-bit INPUT is 40 bytes; SendInput
        /// refuses the whole batch with 0 unless cbSize equals that marshalled size.
        /// </summary>
        public InputUnion U;
    }

    // Windows sizes INPUT by its largest member, so only the members that are sent are declared.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    // pvParam is int[3] for SPI_GETMOUSE and int[1] for SPI_GETMOUSESPEED.
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);

    /// <summary>
    /// Blocks until the periodic timer signals, which is once a period.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CancelWaitableTimer(nint hTimer);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint lpTimerAttributes, string? lpTimerName, uint dwFlags, uint dwDesiredAccess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(nint hTimer, in long lpDueTime, int lPeriod, nint pfnCompletionRoutine, nint lpArgToCompletionRoutine, bool fResume);

    /// <summary>
    /// Returns 0 when the timer cannot be made, and the caller then sleeps instead.
    /// </summary>
    public static nint CreateHighResolutionPeriodicTimer(int periodMs)
    {
        nint timer = CreateWaitableTimerExW(0, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
        if (timer == 0) return 0;
        // A negative due time is relative, in 100 ns units.
        long dueTime = -10_000L * periodMs;
        if (SetWaitableTimer(timer, dueTime, periodMs, 0, 0, false)) return timer;
        // The handle must be closed on this path, because the caller gets 0 and never sees it.
        CloseHandle(timer);
        return 0;
    }
}
