using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;

namespace TouchBridge.Tests;

public class VideoTests
{
    /// <summary>
    /// The NAL types are AUD 0x09, IDR 0x65, non-IDR slice 0x41 and SEI 0x06; Slice uses a
    /// three-byte start code to test both lengths.
    /// </summary>
    private static readonly byte[] Aud = [0, 0, 0, 1, 0x09, 0xF0];
    private static readonly byte[] Idr = [0, 0, 0, 1, 0x65, 0x88, 0x84];
    private static readonly byte[] Slice = [0, 0, 1, 0x41, 0x9A, 0x02];
    private static readonly byte[] Sei = [0, 0, 0, 1, 0x06, 0x05, 0x80];

    // Each access unit as hex, with " key" for a keyframe.
    private static List<string> Frame(params byte[][] appends)
    {
        var framer = new H264AnnexBFramer();
        var emitted = new List<string>();
        AccessUnitHandler emit = (au, key) => emitted.Add(Convert.ToHexString(au) + (key ? " key" : ""));
        foreach (var data in appends) framer.Append(data, emit);
        framer.Flush(emit);
        return emitted;
    }

    [Fact]
    public void AnnexBStreamReachesTheViewer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        using var encoder = new AnonymousPipeServerStream(PipeDirection.Out);
        VideoRelay.Start(listener, new AnonymousPipeClientStream(PipeDirection.In, encoder.ClientSafePipeHandle));
        using var viewer = new TcpClient();
        viewer.Connect((IPEndPoint)listener.LocalEndpoint);
        Thread.Sleep(300); // the relay accepts on its own thread

        encoder.Write([.. Aud, .. Idr, .. Aud, .. Slice, .. Aud, .. Sei, .. Aud, .. Slice]);
        // Closing the pipe ends the input, which makes the relay flush the last unit.
        encoder.Dispose();

        var stream = viewer.GetStream();
        // Each unit comes after a header holding the length as an Int32 in host order and a byte
        // that is 1 for a keyframe.
        var expected = new (byte[], byte)[] { ([.. Aud, .. Idr], 1), ([.. Aud, .. Slice], 0), ([.. Aud, .. Slice], 0) };
        foreach (var (au, key) in expected)
        {
            var header = new byte[5];
            stream.ReadExactly(header);
            Assert.Equal((au.Length, key), (BitConverter.ToInt32(header), header[4]));
            var body = new byte[au.Length];
            stream.ReadExactly(body);
            Assert.Equal(au, body);
        }
    }

    [Fact]
    public void FramerCutsWholeAccessUnitsAtAuds()
    {
        // One NAL an append; the SEI-only unit is dropped and the last comes from Flush.
        string aud = Convert.ToHexString(Aud), slice = aud + Convert.ToHexString(Slice);
        Assert.Equal([aud + Convert.ToHexString(Idr) + " key", slice, slice],
            Frame(Aud, Idr, Aud, Slice, Aud, Sei, Aud, Slice));

        // An AUD with only SEI has no slice, so nothing is emitted even by Flush.
        Assert.Empty(Frame(Aud, Sei));
    }

    [Fact]
    public void AppendPastTheLimitThrowsAndKeepsTheBuffer()
    {
        var framer = new H264AnnexBFramer();
        framer.Append(Aud, (_, _) => { });
        // The 8 MiB append is refused before any of it is buffered, so the earlier AUD stays
        // intact.
        Assert.Throws<InvalidDataException>(() => framer.Append(new byte[8 * 1024 * 1024], (_, _) => { }));
        Assert.Equal(Aud.Length, framer.BufferedBytes);
    }
}
