namespace TouchBridge;

internal readonly record struct MouseSettings(
    int Threshold1, int Threshold2, int Acceleration, int PointerSpeed)
{
    /// <summary>
    /// Zero thresholds and acceleration with speed 10 of 20 are taken as the neutral profile.
    /// </summary>
    public static readonly MouseSettings Neutral = new(0, 0, 0, 10);

    public bool IsNeutral => this == Neutral;

    public override string ToString() =>
        $"скорость {PointerSpeed}/20, ускорение {Acceleration}, " +
        $"пороги {Threshold1}/{Threshold2}";
}
