using System.Buffers.Binary;

namespace TouchBridge;

/// <summary>
/// One phone state packet. AccX and AccY are accumulated positions in 1/256 counts, bit i of
/// Buttons holds Action i, and SmoothingLevel is the phone's 0..100 slider.
/// </summary>
public readonly record struct StatePacket(ushort Seq, int AccX, int AccY, uint Buttons, int SmoothingLevel)
{
    /// <summary>
    /// Little-endian seq u16, accX i32, accY i32, buttons u32, level u8. A 14-byte packet comes
    /// from a phone app without the slider and takes the legacy level; other lengths are refused.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out StatePacket packet)
    {
        packet = default;
        if (data.Length is not (14 or 15)) return false;
        packet = new StatePacket(
            BinaryPrimitives.ReadUInt16LittleEndian(data),
            BinaryPrimitives.ReadInt32LittleEndian(data[2..]),
            BinaryPrimitives.ReadInt32LittleEndian(data[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[10..]),
            data.Length == 15 ? data[14] : MotionSmoothing.LegacyLevel);
        return true;
    }
}
