/*
 * Tests for Collision.Resolve on a 10 by 10 GameMap, checking where a circle of radius 0.5 ends up
 * among box and circle obstacles. Near compares both coordinates to four decimal places.
 */
using Mmo.Shared;
using Xunit;

namespace MMO.Tests;

public class CollisionTests
{
    private static GameMap Map(BoxObstacle[] boxes, CircleObstacle[] circles) => new GameMap(10, 10, boxes, circles);

    private static void Near(float x, float y, Vec2 actual)
    {
        Assert.Equal(x, actual.X, 4);
        Assert.Equal(y, actual.Y, 4);
    }

    [Fact]
    public void ResolvePushesACircleOutOfABox()
    {
        var map = Map(new[] { new BoxObstacle(4, 4, 2, 2) }, Array.Empty<CircleObstacle>());
        // The box's left edge is at x 4, so a centre at 3.8 overlaps by 0.3 and is pushed to 4 −
        // 0.5 = 3.5.
        Near(3.5f, 5f, Collision.Resolve(map, new Vec2(3.8f, 5f), 0.5f));
        // Outside the reach of the radius nothing moves.
        Near(3.4f, 5f, Collision.Resolve(map, new Vec2(3.4f, 5f), 0.5f));
    }

    [Fact]
    public void CentresInsideAnObstacleLeaveThroughTheNearestSide()
    {
        var map = Map(new[] { new BoxObstacle(4, 4, 2, 2) }, Array.Empty<CircleObstacle>());
        // A centre at x 4.4 is 0.4 from the left side and 1.6 from the right, so it leaves on the
        // left. A centre at y 5.8 is 0.2 from the top at 6, so it ends at 6.5.
        Near(3.5f, 5f, Collision.Resolve(map, new Vec2(4.4f, 5f), 0.5f));
        Near(5f, 6.5f, Collision.Resolve(map, new Vec2(5f, 5.8f), 0.5f));

        var round = Map(Array.Empty<BoxObstacle>(), new[] { new CircleObstacle(5, 5, 1) });
        // A centre exactly on the circle's centre is pushed along +x to 5 + 1 + 0.5. A centre 0.5
        // below the centre leaves downward to 5 − 1.5.
        Near(6.5f, 5f, Collision.Resolve(round, new Vec2(5f, 5f), 0.5f));
        Near(5f, 3.5f, Collision.Resolve(round, new Vec2(5f, 4.5f), 0.5f));
    }

    [Fact]
    public void ResultStaysInsideTheMapEvenWhenOverlapRemains()
    {
        var empty = Map(Array.Empty<BoxObstacle>(), Array.Empty<CircleObstacle>());
        // Positions are clamped to the range 0.5 to 9.5 on both axes.
        Near(0.5f, 9.5f, Collision.Resolve(empty, new Vec2(-3f, 20f), 0.5f));

        // The nearest side is the map edge, so every pass is clamped back inside the box.
        var wall = Map(new[] { new BoxObstacle(0, 0, 2, 10) }, Array.Empty<CircleObstacle>());
        // The centre at 0.7 is nearer the box's left side at 0 than its right side at 2.
        Near(0.5f, 5f, Collision.Resolve(wall, new Vec2(0.7f, 5f), 0.5f));

        // A map 0.5 wide is narrower than the circle's diameter of 1.0, so Resolve throws.
        Assert.Throws<ArgumentException>(() => Collision.Resolve(new GameMap(0.5f, 10, Array.Empty<BoxObstacle>(), Array.Empty<CircleObstacle>()), new Vec2(0, 0), 0.5f));
    }
}
