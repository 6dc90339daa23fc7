using System.Net;
using System.Net.Sockets;

namespace TouchBridge;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Contains("--selftest"))
            return MotionResamplerSelfTest.Run();

        var mouse = new int[3];
        var speed = new int[1];
        // SPI_GETMOUSE fills two thresholds and the acceleration flag, and SPI_GETMOUSESPEED fills
        // the speed from 1 to 20; the return values are not checked, so a failed call leaves zeros
        // here.
        Win32.SystemParametersInfo(Win32.SPI_GETMOUSE, 0, mouse, 0);
        Win32.SystemParametersInfo(Win32.SPI_GETMOUSESPEED, 0, speed, 0);
        var settings = new MouseSettings(mouse[0], mouse[1], mouse[2], speed[0]);
        Console.WriteLine($"Мышь Windows: {settings}");
        if (!settings.IsNeutral)
            Console.WriteLine("Внимание: скорость указателя и ускорение Windows изменят движение. " +
                "Нейтральный профиль: скорость 10, ускорение выключено.");

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default stop lets the receive loop end through the token, so Main
            // returns and the using declarations dispose the sink and socket.
            e.Cancel = true;
            cts.Cancel();
        };

        // The encoder's H.264 comes on standard input; a terminal means there is no video.
        if (Console.IsInputRedirected)
            VideoRelay.Start(new TcpListener(IPAddress.Any, 38001), Console.OpenStandardInput());

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 38000));
        using var sink = new SendInputSink();
        Console.WriteLine("Жду пакеты телефона на UDP 38000, выход: Ctrl+C");
        PacketReceiver.Run(socket, sink, new Stats(), cts.Token);
        return 0;
    }
}
