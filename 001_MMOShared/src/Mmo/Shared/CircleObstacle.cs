namespace Mmo.Shared;

/// <summary>
/// A round obstacle: center X, Y and radius R.
/// </summary>
public readonly record struct CircleObstacle(float X, float Y, float R);
