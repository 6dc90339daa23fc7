using System.Buffers.Binary;
using System.Net.Sockets;

namespace TouchBridge;

/// <summary>
/// Cuts the encoder's H.264 into access units and sends each to the viewer that connected last, as
/// its length (u32 little-endian), a keyframe byte and its bytes. With no viewer they are dropped.
/// </summary>
internal sealed class VideoRelay
{
    private readonly H264AnnexBFramer _framer = new();
    private readonly byte[] _header = new byte[5];
    private Socket? _viewer;

    public static void Start(TcpListener listener, Stream input)
    {
        var relay = new VideoRelay();
        listener.Start();
        new Thread(() => relay.AcceptViewers(listener)) { IsBackground = true }.Start();
        new Thread(() => relay.Pump(input)) { IsBackground = true }.Start();
    }

    private void AcceptViewers(TcpListener listener)
    {
        while (true)
        {
            Socket viewer = listener.AcceptSocket();
            viewer.NoDelay = true;
            // Only the last viewer gets frames, so the one it replaces is closed.
            Interlocked.Exchange(ref _viewer, viewer)?.Dispose();
        }
    }

    private void Pump(Stream input)
    {
        var chunk = new byte[64 * 1024];
        try
        {
            int n;
            while ((n = input.Read(chunk)) > 0)
                _framer.Append(chunk.AsSpan(0, n), Send);
            _framer.Flush(Send);
            Console.WriteLine("Видео: поток кодера закончился");
        }
        catch (InvalidDataException ex)
        {
            // The input bridge runs on; only the video ends.
            Console.WriteLine($"Видео остановлено: {ex.Message}");
        }
    }

    private void Send(ReadOnlySpan<byte> accessUnit, bool isKeyframe)
    {
        Socket? viewer = Volatile.Read(ref _viewer);
        if (viewer is null) return;
        BinaryPrimitives.WriteUInt32LittleEndian(_header, (uint)accessUnit.Length);
        _header[4] = isKeyframe ? (byte)1 : (byte)0;
        try
        {
            viewer.Send(_header);
            viewer.Send(accessUnit);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            Interlocked.CompareExchange(ref _viewer, null, viewer);
            viewer.Dispose();
        }
    }
}
