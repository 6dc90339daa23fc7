using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TouchBridge;

internal static class PacketReceiver
{
    /// <summary>
    /// Feeds each valid state packet to the statistics and the sink until the token is cancelled.
    /// A session starts with the first packet, after a second of silence or from another sender.
    /// </summary>
    public static void Run(Socket socket, IInputSink sink, Stats stats, CancellationToken token)
    {
        var buffer = new byte[65536];
        EndPoint? sender = null;
        bool inSession = false;
        long lastPacket = 0, lastReport = 0;

        while (!token.IsCancellationRequested)
        {
            // Silence ends the session, so that no key stays down while the phone is gone.
            if (inSession && Stopwatch.GetTimestamp() - lastPacket >= Stopwatch.Frequency)
            {
                sink.ReleaseAll();
                inSession = false;
                Console.WriteLine("Телефон молчит 1 с: всё отпущено");
            }

            // Polling keeps the loop awake for the silence check and for Ctrl+C.
            if (!socket.Poll(100_000, SelectMode.SelectRead)) continue;
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length = socket.ReceiveFrom(buffer, ref from);
            if (!StatePacket.TryParse(buffer.AsSpan(0, length), out var packet)) continue;

            long now = Stopwatch.GetTimestamp();
            bool first = !inSession || !from.Equals(sender);
            if (first)
            {
                stats.Reset();
                lastReport = now;
            }

            stats.Record(now, packet.Seq, first);
            sink.Apply(packet, first);
            sender = from;
            lastPacket = now;
            inSession = true;

            if (now - lastReport >= Stopwatch.Frequency)
            {
                var s = stats.SnapshotAndReset();
                Console.WriteLine($"Пакетов {s.Count}, интервал p50 {s.P50} мкс, p99 {s.P99} мкс, " +
                    $"макс {s.Max} мкс, потеряно {s.Lost}");
                lastReport = now;
            }
        }
    }
}
