/*
 * Keeps a circle inside the map bounds and out of every box and circle obstacle. It clamps first,
 * then makes up to three passes over the boxes and then the circles, in map order. It re-clamps
 * after each pass that moved something, and stops early on a pass that moved nothing.
 */
namespace Mmo.Shared;

public static class Collision
{
    /// Pushes a circle of radius <paramref name="radius"/> centered at <paramref name="position"/>
    /// out of every obstacle and clamps it to the map bounds. Shared by server and client
    /// prediction so both agree exactly.
    public static Vec2 Resolve(GameMap map, Vec2 position, float radius)
    {
        var p = new Vec2(
            Math.Clamp(position.X, radius, map.Width - radius),
            Math.Clamp(position.Y, radius, map.Height - radius));

        // Pushing out of one obstacle can land inside another, hence repeated passes; after the
        // third, overlap may remain.
        for (int iter = 0; iter < 3; iter++)
        {
            var adjusted = false;
            foreach (var box in map.BoxObstacles)
            {
                // Nearest point of the box to the center; equals the center when the center is
                // inside.
                var cx = Math.Clamp(p.X, box.X, box.Right);
                var cy = Math.Clamp(p.Y, box.Y, box.Bottom);
                var dx = p.X - cx;
                var dy = p.Y - cy;
                var distSq = dx * dx + dy * dy;
                if (distSq >= radius * radius)
                {
                    continue;
                }

                // A near-zero distance leaves no usable direction, so inside-box centers take the
                // edge branch.
                if (distSq > 1e-8f)
                {
                    var dist = MathF.Sqrt(distSq);
                    // Places the center exactly radius from the nearest point, e.g. 0.1 past the
                    // right edge with radius 0.42 becomes 0.42 past.
                    p = new Vec2(cx + dx / dist * radius, cy + dy / dist * radius);
                }
                else
                {
                    // Center is inside the box: eject through the nearest edge.
                    var left = p.X - box.X;
                    var right = box.Right - p.X;
                    var top = p.Y - box.Y;
                    var bottom = box.Bottom - p.Y;
                    var min = MathF.Min(MathF.Min(left, right), MathF.Min(top, bottom));
                    // On ties, left wins, then right, then top.
                    if (min == left) p = new Vec2(box.X - radius, p.Y);
                    else if (min == right) p = new Vec2(box.Right + radius, p.Y);
                    else if (min == top) p = new Vec2(p.X, box.Y - radius);
                    else p = new Vec2(p.X, box.Bottom + radius);
                }

                adjusted = true;
            }

            foreach (var circle in map.CircleObstacles)
            {
                var dx = p.X - circle.X;
                var dy = p.Y - circle.Y;
                var min = radius + circle.R;
                var distSq = dx * dx + dy * dy;
                if (distSq >= min * min)
                {
                    continue;
                }

                if (distSq > 1e-8f)
                {
                    var dist = MathF.Sqrt(distSq);
                    p = new Vec2(circle.X + dx / dist * min, circle.Y + dy / dist * min);
                }
                else
                {
                    // Coincident centers have no direction, so push along +X.
                    p = new Vec2(circle.X + min, circle.Y);
                }

                adjusted = true;
            }

            if (!adjusted)
            {
                break;
            }

            // A push can leave the map bounds, so clamp again; this may reintroduce overlap, which
            // the next pass checks.
            p = new Vec2(
                Math.Clamp(p.X, radius, map.Width - radius),
                Math.Clamp(p.Y, radius, map.Height - radius));
        }

        return p;
    }
}
