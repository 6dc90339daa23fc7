namespace TouchBridge;

// A delegate rather than Action<>, because a span cannot be a generic argument. The span points
// into the framer's buffer and is valid only during the call.
internal delegate void AccessUnitHandler(ReadOnlySpan<byte> accessUnit, bool isKeyframe);
