namespace Puzzlevision;

/// <summary>
/// The local axis of the aim transform that points where you aim.
/// </summary>
public enum AimAxis
{
    Forward,
    Up,
    Right,
    Back,
    Down,
    Left
}
