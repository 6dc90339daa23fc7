namespace TouchBridge.Tests;

public class SendInputSinkTests
{
    /// <summary>
    /// Each held Action sets the bit at its ordinal.
    /// </summary>
    private static StatePacket Packet(int accX, Action[] held, int level = 0) =>
        new(0, accX, 0, held.Aggregate(0u, (bits, a) => bits | 1u << (int)a), level);

    [Fact]
    public void SelfTestPassesThroughTheRealTimer() => Assert.Equal(0, MotionResamplerSelfTest.Run());

    [Fact]
    public void MotionKeepsTheSubCountRemainderAfterTheBaseline()
    {
        using var sink = new SendInputSink(smoothMotion: false);
        // The first packet only sets the baseline, so nothing moves.
        sink.Apply(Packet(5000, []), isFirst: true);
        Assert.Equal(0, sink.MotionReports);

        // 300 is one count of 256, and 44 stays as the remainder.
        sink.Apply(Packet(5300, []), isFirst: false);
        Assert.Equal(1, sink.LastMoveX);
        sink.Apply(Packet(5512, []), isFirst: false); // 44 kept + 212 = one more count
        Assert.Equal((2, 1), (sink.MotionReports, sink.LastMoveX));
        // -300 is one count back, leaving a remainder of -44.
        sink.Apply(Packet(5212, []), isFirst: false);
        Assert.Equal(-1, sink.LastMoveX);
        Assert.Equal(1u, sink.LastSendResult); // a wrong INPUT size would be refused with 0
    }

    [Fact]
    public void ButtonsSendOnlyTheirChanges()
    {
        using var sink = new SendInputSink(smoothMotion: false);
        sink.Apply(Packet(0, [Action.W]), isFirst: true);
        Assert.Equal((1, 1u), (sink.LastEventCount, sink.LastSendResult));

        // W is already down, so only Space and the wheel send.
        sink.Apply(Packet(0, [Action.W, Action.Space, Action.WheelUp]), isFirst: false);
        Assert.Equal((2, 2u), (sink.LastEventCount, sink.LastSendResult));

        sink.Apply(Packet(0, [Action.W, Action.Space]), isFirst: false);
        Assert.Equal(0, sink.LastEventCount); // the wheel has no release

        // Only the two held keys, W and Space, need a release.
        sink.ReleaseAll();
        Assert.Equal((2, 2u), (sink.LastEventCount, sink.LastSendResult));
    }

    [Fact]
    public void SmoothedMotionGoesOutAsSeveralReports()
    {
        // There is no using here, so the test can check that Dispose leaves no motion pending.
        var sink = new SendInputSink();
        sink.Apply(Packet(0, [], 50), isFirst: true);
        sink.Apply(Packet(256 * 40, [], 50), isFirst: false);
        SpinWait.SpinUntil(() => sink.MotionReports > 1, 2000);
        sink.Dispose();
        Assert.True(sink.MotionReports > 1);
        Assert.False(sink.MotionPending);
    }
}
