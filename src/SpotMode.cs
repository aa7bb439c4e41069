namespace Puzzlevision;

/// <summary>
/// Where the spotlight shines from.
/// </summary>
public enum SpotMode
{
    Aim,
    Musical,
    Headlamp,
    LeftHand,
    RightHand
}
