namespace Puzzlevision;

/// <summary>
/// The effects shared with other players.
/// </summary>
public enum FxKind
{
    Zap,
    TvWall,
    Portal,
    Spot
}
