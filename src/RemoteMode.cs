namespace Puzzlevision;

/// <summary>
/// What the remote does to what it hits; CycleMode steps through these in order.
/// </summary>
public enum RemoteMode
{
    Freeze,
    Shrink,
    Grow,
    Yank,
    Launch,
    Reflect,
    Mute,
    Spin,
    Float,
    Duplicate,
    PurpleZap,
    Cut,
    Heavy,
    Light,
    Magnetize,
    ColorSwap,
    Pin,
    ObjectRewind,
    Blink,
    Telekinesis
}
