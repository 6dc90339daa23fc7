// Stand-in for the phone app, which is not in this repository.
//   send [host]   reads lines "accX accY buttons level" from stdin and sends each to host:38000 as one
//                 state packet (seq counting up from 0)
//   watch [host]  connects to host:38001 and prints a line for each access unit of the video
using System.Buffers.Binary;
using System.Net.Sockets;

string mode = args.Length > 0 ? args[0] : "";
string host = args.Length > 1 ? args[1] : "127.0.0.1";

if (mode == "send")
{
    using var udp = new UdpClient();
    udp.Connect(host, 38000);
    var packet = new byte[15];
    ushort seq = 0;
    while (Console.ReadLine() is { } line)
    {
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 4) continue;
        BinaryPrimitives.WriteUInt16LittleEndian(packet, seq++);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(2), int.Parse(f[0]));
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(6), int.Parse(f[1]));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(10), uint.Parse(f[2]));
        packet[14] = byte.Parse(f[3]);
        udp.Send(packet);
    }
}
else if (mode == "watch")
{
    using var tcp = new TcpClient(host, 38001);
    var stream = tcp.GetStream();
    var header = new byte[5];
    for (int i = 0; stream.ReadAtLeast(header, 5, throwOnEndOfStream: false) == 5; i++)
    {
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(header);
        stream.ReadExactly(new byte[length]);
        Console.WriteLine($"кадр {i}: {length} байт{(header[4] == 1 ? ", ключевой" : "")}");
    }
}
else
{
    Console.Error.WriteLine("Использование: dotnet run stubs/Phone.cs -- send|watch [host]");
    return 1;
}
return 0;
