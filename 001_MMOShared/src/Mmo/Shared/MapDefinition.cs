namespace Mmo.Shared;

/// <summary>
/// A building footprint to place on the map.
/// </summary>
public sealed record BuildingDef(float X, float Y, float W, float H, float Height, string Style, string Roof, string Name);

/// <summary>
/// A road segment to paint on the map.
/// </summary>
public sealed record RoadDef(float X, float Y, float W, float H, string Kind);

/// <summary>
/// A plaza to place on the map.
/// </summary>
public sealed record PlazaDef(float X, float Y, float R);

/// <summary>
/// A body of water to place on the map.
/// </summary>
public sealed record WaterDef(float X, float Y, float W, float H);

/// <summary>
/// A decoration to place on the map.
/// </summary>
public sealed record DecorationDef(string Kind, float X, float Y, float Scale = 1f);
