using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TouchBridge.Tests;

public class InputTests
{
    /// <summary>
    /// The bytes are seq at 0, accX at 2, the third field at byte 6, buttons at 10 and the
    /// smoothing level at 14; a 14-byte packet has no level.
    /// </summary>
    private static byte[] Wire(ushort seq, int accX, uint buttons)
    {
        var data = new byte[15];
        BitConverter.TryWriteBytes(data.AsSpan(0), seq);
        BitConverter.TryWriteBytes(data.AsSpan(2), accX);
        BitConverter.TryWriteBytes(data.AsSpan(10), buttons);
        return data;
    }

    [Fact]
    public async Task ReceiveLoopDrivesTheSinkAndIgnoresWrongLengths()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var sink = new SendInputSink();
        using var cts = new CancellationTokenSource();
        var loop = Task.Run(() => PacketReceiver.Run(socket, sink, new Stats(), cts.Token));
        using var phone = new UdpClient();
        phone.Connect((IPEndPoint)socket.LocalEndPoint!);

        phone.Send(Wire(0, 0, 0));
        phone.Send(Wire(1, 512, 1u << (int)Action.W));
        // 256 accX units make one count, so 512 gives 2 counts. The single event is the W press,
        // and the seq 0 packet was only the baseline.
        Assert.True(SpinWait.SpinUntil(() => sink.LastMoveX == 2 && sink.LastEventCount == 1, 2000));

        // Taken as a packet, this 16-byte datagram would make the next move negative.
        phone.Send([.. Wire(2, 512 + 2560, 0), 0]);
        // 768 - 512 = 256 is one count, whereas after the rejected 3072 it would have been -9.
        phone.Send(Wire(3, 512 + 256, 1u << (int)Action.W));
        Assert.True(SpinWait.SpinUntil(() => sink.MotionReports == 2, 2000));
        Assert.Equal(1, sink.LastMoveX);

        cts.Cancel();
        await loop;
    }

    [Fact]
    public void PacketsParseFromTheWireAndLegacyTakesTheDefaultLevel()
    {
        // Bit 31 of the buttons has to survive the parse as an unsigned value.
        byte[] wire = [.. Wire(0xBEEF, -300, 0x80000001), 0];
        (wire[6], wire[14]) = (7, 42);
        Assert.True(StatePacket.TryParse(wire.AsSpan(0, 15), out var p));
        Assert.Equal(new StatePacket(0xBEEF, -300, 7, 0x80000001, 42), p);
        Assert.True(StatePacket.TryParse(wire.AsSpan(0, 14), out p));
        Assert.Equal(MotionSmoothing.LegacyLevel, p.SmoothingLevel);
        Assert.False(StatePacket.TryParse(wire.AsSpan(0, 13), out _));
        Assert.False(StatePacket.TryParse(wire, out _)); // 16 bytes
    }

    [Fact]
    public void StatsMeasureGapsAndPercentiles()
    {
        long perUs = Stopwatch.Frequency / 1_000_000;
        var stats = new Stats();
        stats.Record(1000 * perUs, 0, first: true);
        stats.Record(3500 * perUs, 1, first: false);
        // The tuple is count, middle, near-top, maximum and lost, and a single 2500 µs gap fills
        // all three middle slots.
        Assert.Equal((1, 2500, 2500, 2500, 0), stats.SnapshotAndReset());

        long t = 1000 * perUs;
        stats.Record(t, 0, first: true);
        for (int gap = 0; gap < 200; gap++)
            stats.Record(t += gap * perUs, (ushort)(gap + 1), first: false);
        // first: true starts a new baseline, so neither the 5000 µs gap nor the jump to 500 is
        // counted. Gaps 0..199 then give index 100 and index 198.
        stats.Record(t + 5000 * perUs, 500, first: true);
        Assert.Equal((200, 100, 198, 199, 0), stats.SnapshotAndReset());
    }

    [Fact]
    public void StatsCountLossAcrossTheWrapButNotReordering()
    {
        var stats = new Stats();
        stats.Record(1000, 65534, first: true);
        stats.Record(2000, 2, first: false);
        stats.Record(3000, 1500, first: false);
        // Wrapping from 65534 to 2 skips 65535, 0 and 1, which are the three lost; the jump to
        // 1500 adds none.
        Assert.Equal(3, stats.SnapshotAndReset().Lost);
    }
}
