using CALTADEX.f;
using CALTADEX.ImageLib.Work;

namespace CALTADEX;

/// <summary>
/// The pixels of a measurement shape. The kinds and their points:
/// "rect": two opposite corners; "polygon": the vertices, without repeating the first;
/// "circle": two opposite corners of the square around it; "mask": no points, the shape's mask of
/// scan lines; "line" and "curve": the points the profile runs through (rasterized as lines);
/// "none" and "grid": no pixels. A pixel is tested at its integer coordinates, so a right or
/// bottom corner is exclusive, as in Recti.
/// </summary>
public class ShapeGeometry
{
    public Recti bounds { get; private init; }
    private Func<int, int, bool> inside { get; init; }
    private Action<Action<int, int>> edge { get; init; }

    public void iterateInterior(Action<int, int> fn) =>
        rectBody(bounds.left, bounds.right, bounds.top, bounds.bottom)((x, y) => { if (inside(x, y)) fn(x, y); });

    /// <summary>
    /// The interior pixels that touch a pixel outside the shape, or the circumference of a circle.
    /// </summary>
    public void iterateEdge(Action<int, int> fn) =>
        (edge ?? (e => iterateInterior((x, y) =>
        {
            if (!inside(x - 1, y) || !inside(x + 1, y) || !inside(x, y - 1) || !inside(x, y + 1))
                e(x, y);
        })))(fn);

    public static ShapeGeometry rasterizeShape(MeasureShape s)
    {
        switch (s.kind)
        {
            case "rect":
                var r = Recti.normalize(Recti.bounds((int)s.points[0].x, (int)s.points[0].y, (int)s.points[1].x, (int)s.points[1].y));
                return new ShapeGeometry { bounds = r, inside = (x, y) => Recti.contains(r, x, y) };
            case "polygon":
                return new ShapeGeometry
                {
                    bounds = Recti.bounds((int)Math.Floor(s.points.Min(p => p.x)), (int)Math.Floor(s.points.Min(p => p.y)),
                        (int)Math.Ceiling(s.points.Max(p => p.x)), (int)Math.Ceiling(s.points.Max(p => p.y))),
                    inside = (x, y) => Geometry.cn_PnPoly(x, y, s.points),
                };
            case "circle":
                int radius = (int)Math.Abs(s.points[1].x - s.points[0].x) / 2, cx = (int)Math.Min(s.points[0].x, s.points[1].x) + radius, cy = (int)Math.Min(s.points[0].y, s.points[1].y) + radius;
                return new ShapeGeometry
                {
                    bounds = new Recti(cx - radius, cy - radius, 2 * radius + 1, 2 * radius + 1),
                    inside = (x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius,
                    edge = Geometry.circleCircumferencePoints(cx, cy, radius),
                };
            case "mask":
                var rows = s.mask.ToLookup(l => l.y);
                return new ShapeGeometry
                {
                    bounds = Recti.bounds(s.mask.Min(l => l.x), s.mask.Min(l => l.y), s.mask.Max(l => l.x + l.w), s.mask.Max(l => l.y) + 1),
                    inside = (x, y) => rows[y].Any(l => l.engulfs(x)),
                };
            case "none":
            case "grid":
                return new ShapeGeometry { inside = (_, _) => false };
            default:
                throw new NotSupportedException($"Unknown shape kind {s.kind}");
        }
    }

    public static RasterizedLine rasterizeVerticalLine(MeasureShape s) => axisLine(Vec2i.pt(s.points[0]), Vec2i.pt(s.points[^1]));

    public static RasterizedLine rasterizeHorizontalLine(MeasureShape s) => axisLine(Vec2i.pt(s.points[0]), Vec2i.pt(s.points[^1]));

    public static RasterizedLine rasterizeCurve(MeasureShape s) => Spline.rasterizeLine(s.points.Select(Vec2i.pt).ToArray());

    /// <summary>
    /// Every pixel from a to b, both included, along a line that is vertical or horizontal.
    /// </summary>
    private static RasterizedLine axisLine(Vec2i a, Vec2i b) => new()
    {
        points = Enumerable.Range(0, Math.Max(Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)) + 1)
            .Select(i => new Vec2i(a.x + i * Math.Sign(b.x - a.x), a.y + i * Math.Sign(b.y - a.y))).ToArray(),
        bounds = Recti.bounds(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)),
    };

    /// <summary>
    /// Visits every pixel of the rectangle, right and bottom exclusive.
    /// </summary>
    public static Action<Action<int, int>> rectBody(int left, int right, int top, int bottom) => fn =>
    {
        for (int y = top; y < bottom; y++)
            for (int x = left; x < right; x++)
                fn(x, y);
    };
}
