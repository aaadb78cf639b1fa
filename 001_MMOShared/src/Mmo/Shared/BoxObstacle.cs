/*
 * Axis-aligned rectangle obstacle given by corner, width and height, with derived edges.
 */
namespace Mmo.Shared;

public readonly record struct BoxObstacle(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;
    public Vec2 Center => new(X + W * 0.5f, Y + H * 0.5f);
}
