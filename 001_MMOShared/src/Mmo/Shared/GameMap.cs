namespace Mmo.Shared;

/// <summary>
/// The map's bounds, from (0, 0) to (Width, Height), and the obstacles that Collision resolves against.
/// </summary>
public sealed record GameMap(
    float Width,
    float Height,
    IReadOnlyList<BoxObstacle> BoxObstacles,
    IReadOnlyList<CircleObstacle> CircleObstacles);
