/*
 * Holds the 2-D helpers used to turn freehand input into pixels: floating and integer rectangles,
 * an RGB colour, and a Spline routine that smooths a stroke and rasterizes it. rasterizeLine drops
 * repeated points, then asks Cubic for samples spaced evenly along the stroke's length on natural
 * cubic splines fitted separately to x and y. It truncates those samples to pixels, joins
 * consecutive pixels with straight steps and records the bounding box. Geometry adds
 * point-in-polygon tests and a midpoint circle walker that reports through callbacks. Parse wraps
 * the TryParse methods with either a callback pair or a default value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Port;

namespace CALTADEX.f
{
    /// <summary>
    /// Floating rectangle whose right and bottom are inclusive, x+w-1 and y+h-1: Rect(0,0,10,10)
    /// has right 9. Recti instead reports x+w as its right.
    /// </summary>
    public struct Rect
    {
        private double _x;
        private double _y;
        private double _w;
        private double _h;
        public Rect(double x, double y, double w, double h)
        {
            this._x = x;
            this._y = y;
            this._w = w;
            this._h = h;
        }
        /// <summary>
        /// Stores w as r-l and h as b-t without reordering, so edges given in reverse produce
        /// negative sizes.
        /// </summary>
        public static Rect bounds(double l, double t, double r, double b)
        {
            return new Rect(l, t, r - l, b - t);
        }
        public double x
        {
            get => _x;
            set => _x = value;
        }
        public double y
        {
            get => _y;
            set => _y = value;
        }
        public double w
        {
            get => _w;
            set => _w = value;
        }
        public double h
        {
            get => _h;
            set => _h = value;
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public readonly double top => y;
        [System.Text.Json.Serialization.JsonIgnore]
        public readonly double bottom => y + h - 1;
        [System.Text.Json.Serialization.JsonIgnore]
        public readonly double left => x;
        [System.Text.Json.Serialization.JsonIgnore]
        public readonly double right => x + w - 1;
        public override readonly string ToString()
        {
            return $"{x},{y},{w},{h}";
        }
    }
    /// <summary>
    /// Integer rectangle in x, y, width, height form. Its right and bottom getters return x+w and
    /// y+h, one past the last covered column and row.
    /// </summary>
    public struct Recti
    {
        private int _x;
        private int _y;
        private int _w;
        private int _h;
        public Recti(int x, int y, int w, int h)
        {
            this._x = x;
            this._y = y;
            this._w = w;
            this._h = h;
        }
        public static Recti bounds(int l, int t, int r, int b)
        {
            return new Recti(l, t, r - l, b - t);
        }
        public static Recti bounds(Vec2i tl, Vec2i br)
        {
            return Recti.bounds(tl.x, tl.y, br.x, br.y);
        }
        /// <summary>
        /// Counts right and bottom themselves as inside, so Recti(0,0,10,10) contains (10,10) here.
        /// The static contains overloads below exclude x+w and y+h.
        /// </summary>
        public readonly bool contains(Vec2i p)
        {
            return p.x >= this.left && p.x <= this.right && p.y >= this.top && p.y <= this.bottom;
        }
        public int x
        {
            get => _x;
            set => _x = value;
        }
        public int y
        {
            get => _y;
            set => _y = value;
        }
        public int w
        {
            get => _w;
            set => _w = value;
        }
        public int h
        {
            get => _h;
            set => _h = value;
        }
        public override readonly string ToString()
        {
            return $"{x},{y},{w},{h}";
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public readonly Vec2i center => new Vec2i(left + w / 2, top + h / 2);
        [System.Text.Json.Serialization.JsonIgnore]
        public int top
        {
            readonly get => this.y;
            // Moves the top edge while the bottom stays put: y 10 and h 20 set to top 15 give y 15
            // and h 15, with bottom still 30.
            set
            {
                this.h -= value - this.y;
                this.y = value;
            }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public int bottom
        {
            readonly get => this.y + this.h;
            // Setting bottom, like setting right below, only resizes; y and x are unchanged.
            set
            {
                this.h = value - this.y;
            }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public int left
        {
            readonly get => this.x;
            // Like top, moving the left edge shrinks the width by as much as x grows, so right
            // stays fixed.
            set
            {
                this.w -= value - this.x;
                this.x = value;
            }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public int right
        {
            readonly get => this.x + this.w;
            set
            {
                this.w = value - this.x;
            }
        }
        /// <summary>
        /// Copies x, y, w and h unchanged, so the Rect's inclusive right is one less than this
        /// Recti's right.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public readonly Rect drect => new Rect(x, y, w, h);
        public static bool contains(Recti a, double x, double y)
        {
            // Half-open test: x runs from a.x up to but excluding a.right, and likewise for y. It
            // takes doubles, so fractional points work.
            return !(x < a.x || y < a.y || x >= a.right || y >= a.bottom);
        }
        public static bool contains(Recti a, Vec2 p)
        {
            return Recti.contains(a, p.x, p.y);
        }
        public static bool contains(Recti a, Vec2i p)
        {
            return Recti.contains(a, p.x, p.y);
        }
        /// <summary>
        /// Overlap of the two rectangles. When they don't overlap, the result has zero or negative
        /// w or h: (0,0,5,5) and (10,0,5,5) give w -5.
        /// </summary>
        public static Recti intersect(Recti a, Recti b)
        {
            return Recti.bounds(
                Math.Max(a.x, b.x),
                Math.Max(a.y, b.y),
                Math.Min(a.x + a.w, b.x + b.w),
                Math.Min(a.y + a.h, b.y + b.h)
            );
        }
        /// <summary>
        /// Compares right and bottom with &lt;=, so rectangles that only share an edge count:
        /// (0,0,5,5) and (5,0,5,5) intersect.
        /// </summary>
        public static bool intersects(Recti a, Recti b)
        {
            return a.x <= b.right && b.x <= a.right && a.y <= b.bottom && b.y <= a.bottom;
        }
        public readonly Vec2i TopLeft()
        {
            return new Vec2i(this.left, this.top);
        }
        public readonly Vec2i BottomRight()
        {
            return new Vec2i(this.right, this.bottom);
        }
        /// <summary>
        /// Each setter keeps the opposite edge fixed, so setting top and then left moves the corner
        /// without changing bottom-right.
        /// </summary>
        public void TopLeft(Vec2i pt)
        {
            this.top = pt.y;
            this.left = pt.x;
        }
        public void BottomRight(Vec2i pt)
        {
            this.bottom = pt.y;
            this.right = pt.x;
        }
        public static Recti union(Recti a, Recti b)
        {
            return new Recti(
                Math.Min(a.left, b.left),
                Math.Min(a.top, b.top),
                Math.Max(a.right, b.right) - Math.Min(a.left, b.left),
                Math.Max(a.bottom, b.bottom) - Math.Min(a.top, b.top)
            );
        }
        /// <summary>
        /// Moves every edge outward: (10,10,20,20) inflated by 2 and 3 gives (8,7,24,26). Negative
        /// amounts shrink the rectangle, which is how deflate works.
        /// </summary>
        public static Recti inflate(Recti a, int x, int y)
        {
            return Recti.bounds(a.left - x, a.top - y, a.right + x, a.bottom + y);
        }
        public static Recti deflate(Recti a, int x, int y)
        {
            return Recti.inflate(a, -x, -y);
        }
        public static bool equal(Recti a, Recti b)
        {
            return a.x == b.x && a.y == b.y && a.w == b.w && a.h == b.h;
        }
        /// <summary>
        /// Makes negative sizes positive by taking the min and max of each edge pair: (10,10,-4,-6)
        /// becomes (6,4,4,6).
        /// </summary>
        public static Recti normalize(Recti r)
        {
            return Recti.bounds(
                Math.Min(r.x, r.x + r.w),
                Math.Min(r.y, r.y + r.h),
                Math.Max(r.x, r.x + r.w),
                Math.Max(r.y, r.y + r.h)
            );
        }
    }
    /// <summary>
    /// Channels are plain ints with no clamping; the preset colours use 0 to 255.
    /// </summary>
    public struct RGB
    {
        private int _r;
        private int _g;
        private int _b;
        public static readonly RGB white = new RGB(255, 255, 255);
        public static readonly RGB black = new RGB(0, 0, 0);
        public static readonly RGB red = new RGB(255, 0, 0);
        public static readonly RGB green = new RGB(0, 255, 0);
        public static readonly RGB blue = new RGB(0, 0, 255);
        public static readonly RGB yellow = new RGB(255, 255, 0);
        public static readonly RGB cyan = new RGB(0, 255, 255);
        public static readonly RGB magenta = new RGB(255, 0, 255);
        public RGB(int r, int g, int b)
        {
            this._r = r;
            this._g = g;
            this._b = b;
        }
        public int r
        {
            readonly get => _r;
            set => _r = value;
        }
        public int g
        {
            readonly get => _g;
            set => _g = value;
        }
        public int b
        {
            readonly get => _b;
            set => _b = value;
        }
        public override readonly string ToString()
        {
            return $"{this.r},{this.g},{this.b}";
        }
    }
    public class RasterizedLine
    {
        /// <summary>
        /// points is the pixel path in drawing order; bounds is the box around all interpolated
        /// pixels.
        /// </summary>
        public Vec2i[] points { get; set; }
        public Recti bounds { get; set; }
    }
    /// <summary>
    /// Spline
    /// 
    /// given a list of points rasterize the lines connecting them.
    /// </summary>
    public static class Spline
    {
        public static RasterizedLine rasterizeLine(Vec2i[] splinePoints)
        {
            // Repeated points are dropped first: a zero-length step makes the spline non-finite.
            // The sample count is the summed length of the stroke's segments, truncated to an int,
            // so roughly one sample per pixel of travel. An empty array makes Enumerable.Range
            // throw. A stroke shorter than two pixels, such as a click, is taken as its own points,
            // as a count below 2 makes the spacing in InterpolateXY non-finite.
            splinePoints = splinePoints.distinctPoints().ToArray();
            var count = (int)Enumerable.Range(1, splinePoints.Length - 1).Select(i => Vec2.distance(splinePoints[i - 1], splinePoints[i])).Sum();
            (var xs, var ys) = count < 2 ? (splinePoints.Select(p => (double)p.x).ToArray(), splinePoints.Select(p => (double)p.y).ToArray()) : Cubic.InterpolateXY(splinePoints, count);

            // Samples are truncated toward zero to whole pixels and consecutive duplicates are
            // removed, so ipts has at least one point and no zero-length steps.
            var ipts = ys.Select((_, i) => new Vec2i((int)xs[i], (int)ys[i])).distinctPoints().ToArray();

            var q = new List<Vec2i>();

            // The bounding box starts at the first pixel and widens inside the loop; ipts[0]
            // always exists here.
            var x0 = ipts[0].x;
            var x1 = ipts[0].x;
            var y0 = ipts[0].y;
            var y1 = ipts[0].y;

            for (int j = 1; j < ipts.Length; j++)
            {
                x0 = Math.Min(x0, ipts[j].x);
                y0 = Math.Min(y0, ipts[j].y);
                x1 = Math.Max(x1, ipts[j].x);
                y1 = Math.Max(y1, ipts[j].y);
                // dist is the larger axis difference, so the loop emits one pixel per step along
                // the major axis and the line stays 8-connected. From (0,0) to (3,1), k runs 0 to
                // 2 and gives (0,0), (1,0), (2,0), since y offsets of 1/3 and 2/3 truncate to 0.
                double dist = Math.Max(Math.Abs(ipts[j].x - ipts[j - 1].x), Math.Abs(ipts[j].y - ipts[j - 1].y));
                // k stops before dist, so each segment emits its start pixel but not its end
                // pixel. The next segment supplies that end, but the very last point of ipts is
                // never emitted. A single distinct point is added on its own below.
                for (int k = 0; k < dist; k++)
                {
                    q.Add(new Vec2i((int)(ipts[j - 1].x + (ipts[j].x - ipts[j - 1].x) * (k / dist)), (int)(ipts[j - 1].y + (ipts[j].y - ipts[j - 1].y) * (k / dist))));
                }
            }
            if (ipts.Length == 1)
                q.Add(ipts[0]);
            // Recti.bounds stores w as x1-x0, so the box's right equals x1, the largest pixel
            // column, and its bottom likewise equals y1.
            var result = new RasterizedLine()
            {
                bounds = Recti.bounds(x0, y0, x1, y1)
            };
            {
                // Copies the queued pixels, in order, into the array stored on the result.
                var i = 0;
                Vec2i[] vpt = new Vec2i[q.Count];
                foreach (Vec2i v in q)
                    vpt[i++] = v;
                result.points = vpt;
            }
            return result;
        }

        /// <summary>
        /// Yields a point only when it differs from the one before, so (1,1),(1,1),(2,2),(1,1)
        /// becomes (1,1),(2,2),(1,1). The int.MinValue sentinel lets the first point through, and
        /// the sequence is produced lazily.
        /// </summary>
        public static IEnumerable<Vec2i> distinctPoints(this IEnumerable<Vec2i> pts)
        {
            Vec2i? lastPoint = new Vec2i(int.MinValue, int.MinValue);
            foreach (var pt in pts)
            {
                if (pt.x != lastPoint?.x || pt.y != lastPoint?.y)
                {
                    yield return pt;
                    lastPoint = pt;
                }
            }
        }
    }
    public static class Cubic
    {
        /// <summary>
        /// Uses cumulative chord length as the parameter, with dist[0] at 0, and places count
        /// samples evenly from 0 to the total length inclusive. For (0,0),(3,4),(3,10), dist is 0,
        /// 5, 11, and count 11 gives spacing 1.1 and samples 0, 1.1 and so on up to 11. x and y are
        /// fitted separately against the same parameter, so both outputs have count entries.
        /// </summary>
        public static (double[], double[]) InterpolateXY(Vec2i[] splinePoints, int count)
        {
            var n = splinePoints.Length;

            int[] x = splinePoints.Select(p => p.x).ToArray();
            int[] y = splinePoints.Select(p => p.y).ToArray();

            // to figure out the new xs by equal dist per segments
            double[] dist = new double[n];
            for (int i = 1; i < n; ++i)
            {

                double dx = x[i] - x[i - 1];
                double dy = y[i] - y[i - 1];

                var d = Math.Sqrt(dx * dx + dy * dy);

                dist[i] = dist[i - 1] + d;
            }

            var meanDistance = dist.Last() / (count - 1);

            double[] xInterp = Enumerable.Range(0, count).Select(x => x * meanDistance).ToArray(); // uniform interval 

            var xs = Interpolate(dist, x, xInterp);
            var ys = Interpolate(dist, y, xInterp);
            return (xs, ys);
        }


        // https://en.wikipedia.org/wiki/Spline_interpolation#Example_of_Natural_Cubic_Spline
        // tridiagonal A * k = c, 
        /// <param name="xOrig">original x position (uniformly start with 0</param>
        /// <param name="yOrig">original y position</param>
        /// <param name="xInterp">interpolate position</param>
        private static double[] Interpolate(double[] xOrig, int[] yOrig, double[] xInterp)
        {

            // https://www.particleincell.com/2018/cubic-spline/  c# implemetation
            // Computes the spline coefficients 
            (var b, var c) = FitMatrix(xOrig, yOrig);

            double[] yInterp = new double[xInterp.Length];

            for (int i = 0; i < yInterp.Length; i++)
            {  // for all inter points
                // Picks the first segment whose end is at or past the sample, stopping at the last
                // segment, n-2, so a sample beyond the end is evaluated on the final segment. With
                // knots 0, 5, 11, a sample of 7 ends with ii 1, t 6 and tt 1/3.
                int ii = 0;
                for (ii = 0; ii < xOrig.Length - 2; ++ii)
                { // for orignal points, return index of range. if is 5 points, ii is 0,1,2,3
                    if (xInterp[i] <= xOrig[ii + 1])
                        break;
                }
                double t = (xOrig[ii + 1] - xOrig[ii]);
                double tt = (xInterp[i] - xOrig[ii]) / t; // get a standardized offseted x in [0,1]
                // At tt 0 this gives yOrig[ii] and at tt 1 it gives yOrig[ii+1], so the curve
                // passes through every input point; the b and c terms bend it between them.
                double interp = (1 - tt) * yOrig[ii] + tt * yOrig[ii + 1] + tt * (1 - tt) * (b[ii] * (1 - tt) + c[ii] * tt);
                yInterp[i] = interp;
            }
            return yInterp;

        }

        /// <summary>
        /// solves the tridiagonal system for the spline slopes and returns the segment coefficients
        /// </summary>
        private static (double[], double[]) FitMatrix(double[] x, int[] y)
        {
            int n = x.Length;
            double[] b = new double[n - 1];
            double[] c = new double[n - 1];
            double[] r = new double[n];
            double[] lower = new double[n];
            double[] diag = new double[n];
            double[] upper = new double[n];
            double[] u = new double[n];

            // The first row is the natural end condition, zero second derivative: 2k0/dx0 + k1/dx0
            // = 3(y1-y0)/dx0². Reading x[1] requires n of at least 2.
            double dx0 = x[1] - x[0];
            upper[0] = 1 / dx0;
            diag[0] = 2 * upper[0];
            r[0] = 3 * (y[1] - y[0]) / (dx0 * dx0);

            // Each interior row makes the second derivatives of the two neighbouring segments
            // agree at knot i. This gives lower 1/dx, diag 2(1/dx + 1/dx_) and upper 1/dx_.
            for (int i = 1; i < n - 1; ++i)
            {
                var dx = x[i] - x[i - 1];
                var dx_ = x[i + 1] - x[i];
                lower[i] = 1 / dx;
                upper[i] = 1 / dx_;
                diag[i] = 2 * (lower[i] + upper[i]);
                var dy = y[i] - y[i - 1];
                var dy_ = y[i + 1] - y[i];
                r[i] = 3 * (dy / (dx * dx) + dy_ / (dx_ * dx_));
            }
            // The last row mirrors the first at the far end. upper[n-1] and lower[0] stay 0 from
            // allocation, so they drop out of the sweep.
            var dx1 = x[n - 1] - x[n - 2];
            var dy1 = y[n - 1] - y[n - 2];
            lower[n - 1] = 1 / dx1;
            diag[n - 1] = 2 * (lower[n - 1]);
            r[n - 1] = 3 * (dy1 / (dx1 * dx1));

            // Solve the matrix equation (converts the diagonal to identity matrix, modifies last column as well)    
            // solve by sweeping
            u[0] = upper[0] / diag[0];
            // Forward sweep of the tridiagonal Thomas method: u holds the scaled upper
            // coefficients and gam the scaled right-hand side. Because upper[n-1] is 0, u[n-1] is
            // 0.
            for (int j = 1; j < n; ++j)
            {
                u[j] = upper[j] / (diag[j] - u[j - 1] * lower[j]);
            }

            var gam = new double[n];
            gam[0] = r[0] / diag[0];
            for (int j = 1; j < n; ++j)
            {
                gam[j] = (r[j] - gam[j - 1] * lower[j]) / (diag[j] - u[j - 1] * lower[j]);
            }

            // Since A is now an identity matrix, the updated last column is the new k (the first derivative)
            // Compute the linear coefficients in y=ax+b with the knowledge of y and y' (slope)
            var k = new double[n];
            k[n - 1] = gam[n - 1];
            // Back substitution runs upward from the last row, where k equals gam.
            for (int j = n - 2; j >= 0; --j)
            {
                k[j] = gam[j] - u[j] * k[j + 1];
            }
            // For each segment, b and c measure how far the slopes at its two ends depart from the
            // chord slope dy/dx, scaled by dx. Both are zero when the end slopes match the chord,
            // leaving the segment straight.
            for (int i = 1; i < n; ++i)
            {
                var dx = x[i] - x[i - 1];
                var dy = y[i] - y[i - 1];
                b[i - 1] = k[i - 1] * dx - dy;
                c[i - 1] = -k[i] * dx + dy;
            }
            return (b, c);
        }
    }

    public static class Geometry
    {

        // translate from C code
        public static bool cn_PnPoly(int x, int y, Vec2[] V)
        {
            // Even-odd test that counts edges crossing the horizontal ray to the right of (x, y).
            // The last vertex is joined back to the first, so the polygon needs no repeated
            // closing vertex.
            int n = V.Length;
            int cn = 0;    // the crossing number counter

            // loop through all edges of the polygon
            for (int i = 0; i < n; i++)
            {    // edge from V[i] to V[i+1]
                int ii = (i == V.Length - 1) ? 0 : i + 1;
                // An edge counts when its ends lie on opposite sides of y, with the lower end
                // included and the upper excluded, so a vertex exactly on the ray is counted once.
                // The same condition keeps the division below from dividing by zero.
                if (((V[i].y <= y) && (V[ii].y > y))     // an upward crossing
                    || ((V[i].y > y) && (V[ii].y <= y)))
                { // a downward crossing
                  // compute the actual edge-ray intersect x-coordinate

                    double vt = (y - V[i].y) / (V[ii].y - V[i].y);

                    if (x < V[i].x + vt * (V[ii].x - V[i].x)) // P.x < intersect
                        ++cn;   // a valid crossing of y=P.y right of P.x
                }
            }
            return (cn & 1) != 0;    // 0 if even (out), and 1 if odd (in)
        }
        // translate from C code
        public static bool wn_PnPoly(int x, int y, Vec2[] V)
        {
            // Winding number test over edges V[i] to V[i+1], for i up to V.Length-2. Unlike
            // cn_PnPoly it doesn't wrap, so V must repeat its first vertex at the end to be
            // closed.
            int wn = 0;    // the  winding number counter
            int n = V.Length - 1;
            // loop through all edges of the polygon
            for (int i = 0; i < n; i++)
            {  // edge from V[i] to  V[i+1]
                if (V[i].y <= y)
                {          // start y <= P.y
                    if (V[i + 1].y > y)      // an upward crossing
                        if (isLeft(V[i], V[i + 1], x, y) > 0) // P left of  edge
                            ++wn;            // have  a valid up intersect
                }
                else
                {                        // start y > P.y (no test needed)
                    if (V[i + 1].y <= y)     // a downward crossing
                        if (isLeft(V[i], V[i + 1], x, y) < 0) // P right of  edge
                            --wn;            // have  a valid down intersect
                }
            }
            // Any nonzero winding counts as inside, so the polygon may be wound either way.
            return wn != 0;
        }
        /// <summary>
        /// Cross product of P0→P1 and P0→(x,y): positive when the point is left of the directed
        /// edge, zero when it lies on the edge's line. The cast truncates toward zero, so a
        /// magnitude below 1 reads as on the line.
        /// </summary>
        static int isLeft(Vec2 P0, Vec2 P1, int x, int y)
        {
            return (int)((P1.x - P0.x) * (y - P0.y)
                    - (x - P0.x) * (P1.y - P0.y));
        }
        /// <summary>
        /// Emits the symmetric copies of octant point (x, y) around the centre. x of 0 gives 4 axis
        /// points and x equal to y gives 4 diagonal points, so none repeat. x &lt; y gives 8
        /// points, and x &gt; y gives nothing.
        /// </summary>
        static void pointsOnCircleEdge(int cx, int cy, int x, int y, Action<int, int> fn)
        {
            if (x == 0)
            {
                fn(cx, cy + y);
                fn(cx, cy - y);
                fn(cx + y, cy);
                fn(cx - y, cy);
            }
            else if (x == y)
            {
                fn(cx + x, cy + y);
                fn(cx - x, cy + y);
                fn(cx + x, cy - y);
                fn(cx - x, cy - y);
            }
            else if (x < y)
            {
                fn(cx + x, cy + y);
                fn(cx - x, cy + y);
                fn(cx + x, cy - y);
                fn(cx - x, cy - y);
                fn(cx + y, cy + x);
                fn(cx - y, cy + x);
                fn(cx + y, cy - x);
                fn(cx - y, cy - x);
            }
        }
        // Function to visit the circumference points of the circle with given radius and center
        public static void circleCircumferencePoints(int xCenter, int yCenter, int radius, Action<int, int> fn)
        {
            // Midpoint circle walk over one octant from (0, radius) until x reaches y, mirroring
            // each step. For radius 3, d starts at (5-12)/4 = -1. Step x 1 keeps y at 3 and makes
            // d 2; step x 2 drops y to 2 and makes d 3. That gives 4 + 8 + 4 = 16 points. Radius 0
            // calls fn with the centre four times.
            int x = 0, y = radius;

            // Initial decision parameter
            int d = (5 - radius * 4) / 4;

            // Draw initial circle edge
            pointsOnCircleEdge(xCenter, yCenter, x, y, fn);

            while (x < y)
            {
                x++;

                if (d < 0)
                {
                    // Move to E
                    d += 2 * x + 1;
                }
                else
                {
                    y--;
                    d += 2 * (x - y) + 1;
                }

                // Draw circle edge symmetrically
                pointsOnCircleEdge(xCenter, yCenter, x, y, fn);
            }
        }
        /// <summary>
        /// Returns a deferred walker: nothing is visited until it is invoked with a callback, and
        /// each invocation runs the whole walk again.
        /// </summary>
        public static Action<Action<int, int>> circleCircumferencePoints(int xCenter, int yCenter, int radius)
        {
            return fn => circleCircumferencePoints(xCenter, yCenter, radius, fn);
        }


    }
    /// <summary>
    /// Every helper calls the framework's TryParse without a format provider, so float and double
    /// use the current culture's decimal separator. Null, empty or out-of-range text such as
    /// 3000000000 for int_32 fails. The callback forms call fn on success and otherwise call fail,
    /// if given, with the original string; the other forms return def.
    /// </summary>
    public static class Parse
    {
        public static void int_32(string s, Action<int> fn, Action<string> fail = null)
        {
            if (int.TryParse(s, out int res))
                fn(res);
            else
                fail?.Invoke(s);
        }
        public static int int_32(string s, int def)
        {
            if (int.TryParse(s, out int res))
                return res;
            return def;
        }
        public static void int_64(string s, Action<long> fn, Action<string> fail = null)
        {
            if (long.TryParse(s, out long res))
                fn(res);
            else
                fail?.Invoke(s);
        }
        public static long int_64(string s, long def)
        {
            if (long.TryParse(s, out long res))
                return res;
            return def;
        }
        public static void real_32(string s, Action<float> fn, Action<string> fail = null)
        {
            if (float.TryParse(s, out float res))
                fn(res);
            else
                fail?.Invoke(s);
        }
        public static float real_32(string s, float def)
        {
            if (float.TryParse(s, out float res))
                return res;
            return def;
        }
        public static void real_64(string s, Action<double> fn, Action<string> fail = null)
        {
            if (double.TryParse(s, out double res))
                fn(res);
            else
                fail?.Invoke(s);
        }
        public static double real_64(string s, double def)
        {
            if (double.TryParse(s, out double res))
                return res;
            return def;
        }
        /// <summary>
        /// bool.TryParse accepts only True or False in any letter case, so 1 and 0 fail.
        /// </summary>
        public static void boolean(string s, Action<bool> fn, Action<string> fail = null)
        {
            if (bool.TryParse(s, out bool res))
                fn(res);
            else
                fail?.Invoke(s);
        }
        public static bool boolean(string s, bool def)
        {
            if (bool.TryParse(s, out bool res))
                return res;
            return def;
        }
        /// <summary>
        /// Enum.TryParse is case-sensitive here. It also accepts comma-separated names and numeric
        /// strings, even for values no member defines.
        /// </summary>
        public static T enumeration<T>(string value, T def) where T : struct
        {
            if (Enum.TryParse<T>(value, out var enm))
                return enm;
            return def;

        }

    }
}
