namespace Mmo.Shared;

/// <summary>
/// A point on the map plane.
/// </summary>
public readonly record struct Vec2(float X, float Y);
