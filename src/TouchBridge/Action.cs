namespace TouchBridge;

/// <summary>
/// The actions of the phone's button set; the value is the bit that holds the action.
/// </summary>
public enum Action
{
    Mouse1, Mouse2, Mouse3, WheelUp, WheelDown,
    W, A, S, D, Space, LCtrl, LShift, R, E, G, Q,
    Num1, Num2, Num3, Num4, Num5, Tab, B, M, Esc, F,
    GrenadeHe, GrenadeFlash, GrenadeSmoke, GrenadeFire, T, Y
}
