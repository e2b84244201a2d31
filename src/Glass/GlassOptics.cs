/*
 * The lens rules of the glass panel, in device-independent units. Displacement bends the sampled
 * point inward near the panel's edges: zero further than the bevel from every edge, growing with
 * the square of the depth into the bevel up to the bevel's width at the edge itself. SourcePosition
 * is the point behind the panel that a panel point shows: the magnified view about the panel's
 * centre, moved by the displacement.
 */
using System.Numerics;

namespace Reprise.Platform.Windows.Glass;

internal static class GlassOptics
{
    internal static Vector2 Displacement(Vector2 point, Vector2 size, float bevel)
    {
        var toLeft = point.X;
        var toRight = size.X - point.X;
        var toTop = point.Y;
        var toBottom = size.Y - point.Y;
        var distance = MathF.Min(MathF.Min(toLeft, toRight), MathF.Min(toTop, toBottom));
        if (bevel <= 0 || distance >= bevel) return Vector2.Zero;
        var depth = 1 - MathF.Max(distance, 0) / bevel;
        var strength = bevel * depth * depth;
        // Points inside the bevel are pushed towards the inside of the nearest edge.
        if (distance == toLeft) return new(strength, 0);
        if (distance == toRight) return new(-strength, 0);
        return distance == toTop ? new(0, strength) : new(0, -strength);
    }

    internal static Vector2 SourcePosition(Vector2 point, Vector2 size, Vector2 displacement)
    {
        var centre = size / 2;
        return centre + (point - centre) / GlassScene.Magnification + displacement;
    }
}
