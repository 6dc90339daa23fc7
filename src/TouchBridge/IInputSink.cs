namespace TouchBridge;

/// <summary>
/// Receives the phone's state packets in order; ReleaseAll lets go of everything held.
/// </summary>
public interface IInputSink
{
    void Apply(in StatePacket p, bool isFirst);

    void ReleaseAll();
}
