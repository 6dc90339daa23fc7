using System.Runtime.InteropServices;

namespace TouchBridge;

/// <summary>
/// Turns phone state packets into Win32 SendInput calls. Accumulated positions arrive in
/// 1/256-count units, and buttons arrive as a 32-bit set of held actions.
/// </summary>
public sealed class SendInputSink : IInputSink, IDisposable
{
    private static readonly int InputSize = Marshal.SizeOf<Win32.INPUT>();
    private readonly Win32.INPUT[] _buffer = new Win32.INPUT[64];
    private readonly object _sendGate = new();
    private readonly HidMotionResampler? _motionResampler;
    private int _lastAccX, _lastAccY;
    private uint _lastButtons;
    private bool _hasBaseline;
    private long _pendingX;
    private long _pendingY;
    private long _motionReports;

    public SendInputSink(bool smoothMotion = true)
    {
        if (smoothMotion)
            _motionResampler = new HidMotionResampler(EmitMotion);
    }

    public long MotionReports => Interlocked.Read(ref _motionReports);
    public bool MotionPending => _motionResampler?.HasPending == true;
    public int LastMoveX, LastMoveY, LastEventCount;
    public int LastWin32Error;
    public uint LastSendResult;

    public void Apply(in StatePacket p, bool isFirst)
    {
        // A first packet, or one after ReleaseAll, only sets the baseline. Every held input is
        // released first, so keys held before a reconnect don't stay stuck down.
        if (isFirst || !_hasBaseline)
        {
            ReleaseAll();
            _lastAccX = p.AccX;
            _lastAccY = p.AccY;
            _lastButtons = 0;
            _pendingX = _pendingY = 0;
            _hasBaseline = true;
        }

        int dxSub = p.AccX - _lastAccX;
        int dySub = p.AccY - _lastAccY;
        _lastAccX = p.AccX;
        _lastAccY = p.AccY;

        if (_motionResampler is not null && p.SmoothingLevel > 0)
        {
            _motionResampler.Enqueue(dxSub, dySub, p.SmoothingLevel);
        }
        else
        {
            _pendingX += dxSub;
            _pendingY += dySub;
            // Integer division truncates toward zero and the remainder stays in _pendingX. So 300
            // gives 1 count with 44 left, and -300 gives -1 with -44 left, and the next packet
            // loses nothing.
            int moveX = (int)(_pendingX / 256L);
            int moveY = (int)(_pendingY / 256L);
            _pendingX -= moveX * 256L;
            _pendingY -= moveY * 256L;
            EmitMotion(moveX, moveY);
        }

        // Only bits that flipped since the last packet produce events. A button held across
        // packets is pressed once, not repeated.
        uint changed = p.Buttons ^ _lastButtons;
        if (changed != 0)
        {
            lock (_sendGate)
            {
                int n = 0;
                for (int bit = 0; bit < 32; bit++)
                {
                    uint mask = 1u << bit;
                    if ((changed & mask) == 0) continue;
                    bool down = (p.Buttons & mask) != 0;
                    AddAction(ref n, (Action)bit, down);
                }
                SendBuffered(n);
            }
            // This is set after the send even if SendInput failed, so a failed press is not
            // retried on the next packet.
            _lastButtons = p.Buttons;
        }
    }

    public void ReleaseAll()
    {
        // Queued smoothed motion is dropped rather than flushed, so the pointer doesn't move after
        // a release or reset.
        _motionResampler?.Clear();
        lock (_sendGate)
        {
            int n = 0;
            for (int bit = 0; bit < 32; bit++)
                if ((_lastButtons & (1u << bit)) != 0)
                    AddAction(ref n, (Action)bit, false);
            SendBuffered(n);
        }
        _lastButtons = 0;
        _pendingX = _pendingY = 0;
        // The next Apply treats its packet as a fresh baseline, so no jump comes from the absolute
        // accumulator.
        _hasBaseline = false;
    }

    private void EmitMotion(int moveX, int moveY)
    {
        if (moveX == 0 && moveY == 0) return;
        // The resampler worker thread and the packet thread both write _buffer, so each
        // fill-and-send must hold _sendGate.
        lock (_sendGate)
        {
            int n = 0;
            // MOUSEEVENTF_MOVE | MOUSEEVENTF_MOVE_NOCOALESCE
            AddMouse(ref n, moveX, moveY, 0x0001 | 0x2000, 0);
            LastMoveX = moveX;
            LastMoveY = moveY;
            SendBuffered(n);
            Interlocked.Increment(ref _motionReports);
        }
    }

    private void SendBuffered(int eventCount)
    {
        LastEventCount = eventCount;
        if (eventCount <= 0) return;

        LastSendResult = Win32.SendInput((uint)eventCount, _buffer, InputSize);
        LastWin32Error = Marshal.GetLastWin32Error();
    }

    public void Dispose()
    {
        _motionResampler?.Dispose();
        ReleaseAll();
    }

    private void AddAction(ref int n, Action a, bool down)
    {
        switch (a)
        {
            case Action.Mouse1: AddMouse(ref n, 0, 0, down ? 0x0002u : 0x0004u, 0); break;
            case Action.Mouse2: AddMouse(ref n, 0, 0, down ? 0x0008u : 0x0010u, 0); break;
            case Action.Mouse3: AddMouse(ref n, 0, 0, down ? 0x0020u : 0x0040u, 0); break;
            // The wheel only fires on the press edge, one notch of 120 per press. Release adds
            // nothing.
            case Action.WheelUp: if (down) AddMouse(ref n, 0, 0, 0x0800, 120); break;
            case Action.WheelDown: if (down) AddMouse(ref n, 0, 0, 0x0800, unchecked((uint)-120)); break;
            default:
                ushort scan = ScanFor(a);
                if (scan != 0) AddKey(ref n, scan, down);
                break;
        }
    }

    internal static ushort ScanFor(Action a) => a switch
    {
        Action.W => 0x11, Action.A => 0x1E, Action.S => 0x1F, Action.D => 0x20,
        Action.Space => 0x39, Action.LCtrl => 0x1D, Action.LShift => 0x2A,
        Action.R => 0x13, Action.E => 0x12, Action.G => 0x22, Action.Q => 0x10,
        Action.Num1 => 0x02, Action.Num2 => 0x03, Action.Num3 => 0x04,
        Action.Num4 => 0x05, Action.Num5 => 0x06, Action.Tab => 0x0F,
        Action.B => 0x30, Action.M => 0x32, Action.Esc => 0x01, Action.F => 0x21,
        Action.GrenadeHe => 0x7, Action.GrenadeFlash => 0x8, Action.GrenadeSmoke => 0x9,
        Action.GrenadeFire => 0xB, Action.T => 0x14, Action.Y => 0x15,
        _ => 0
    };

    private void AddMouse(ref int n, int dx, int dy, uint flags, uint data)
    {
        // Events past 64 are silently dropped, and this also applies to AddKey.
        if (n >= _buffer.Length) return;
        _buffer[n].type = 0; // INPUT_MOUSE
        _buffer[n].U.mi = new Win32.MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags };
        n++;
    }

    private void AddKey(ref int n, ushort scan, bool down)
    {
        if (n >= _buffer.Length) return;
        uint flags = 0x0008; // KEYEVENTF_SCANCODE
        if (!down) flags |= 0x0002; // KEYEVENTF_KEYUP
        _buffer[n].type = 1; // INPUT_KEYBOARD
        _buffer[n].U.ki = new Win32.KEYBDINPUT { wVk = 0, wScan = scan, dwFlags = flags };
        n++;
    }
}
