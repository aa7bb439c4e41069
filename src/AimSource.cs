namespace Puzzlevision;

/// <summary>
/// Where a remote or a placement aims from.
/// </summary>
public enum AimSource
{
    Head,
    LeftHand,
    RightHand
}
