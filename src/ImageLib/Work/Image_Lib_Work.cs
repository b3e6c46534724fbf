/*
 * Finds bright regions in an image and describes them in two ways. AutoTrace flood-fills from a
 * seed pixel inside a square window, then returns either a polygon outline of the filled area or
 * its horizontal pixel runs. ObjectDetect thresholds a rectangle of interest and splits it into
 * runs. It then groups runs that touch from row to row into separate objects. Both classes read
 * pixels through a callback that maps image coordinates to an intensity.
 */
namespace CALTADEX.ImageLib.Work
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using f;
    using ImageServer;

    /// <summary>
    /// Stateless tracing helpers: _autoTrace builds a FloodResult, and the public methods turn its
    /// mask into outline vertices or scan lines.
    /// </summary>
    public static class AutoTrace
    {
        /// <summary>
        /// Marks a scan line with no open run; Int32.MinValue is used so that it cannot match a
        /// real pixel column.
        /// </summary>
        private static readonly int xnull = Int32.MinValue;

        /// <summary>
        /// Flood fill finding algorithm to identify a peak's 
        /// dimensions, location and shape.
        /// </summary>
        private static FloodResult? _autoTrace(int x, int y, Func<int, int, double> px,
            double threshold, int bounds)
        {
            // With an even size the seed sits right of centre: bounds 6 gives hbounds 3, so
            // columns x-3 to x+2 are covered.
            int hbounds = (int)Math.Floor(bounds / 2.0);
            Recti fillBounds = new(x - hbounds, y - hbounds, bounds, bounds);

            // The mask is indexed [column, row] relative to the window's left/top, and every
            // method that reads it follows that order.
            bool[,] floodMask = new bool[fillBounds.w, fillBounds.h];
            // The seed pixel is never tested itself; if none of its four direct neighbours pass
            // the threshold, dilatePeak reports nothing and the trace yields null.
            return dilatePeak(new Vec2i(x, y), fillBounds, floodMask,
                    (tx, ty) => px(tx, ty) > threshold) ? new FloodResult(fillBounds, floodMask) : null;
        }

        /// <summary>
        /// Returns the outline vertices in order, or an empty sequence when the flood found
        /// nothing.
        /// </summary>
        public static IEnumerable<Vec2i> autoTraceShape(int x, int y, Func<int, int, double> px,
            double threshold, int bounds)
        {
            var match = _autoTrace(x, y, px, threshold, bounds);
            if (match != null)
            {
                // Edge points run down the left side and back up the right side, so the outline
                // comes out as a closed loop.
                List<Vec2i> edgePoints = calculateEdgePoints(match.Area, match.Mask);
                List<Vec2i> outline = createOutlineFromEdgePoints(edgePoints, match.Area, match.Mask);
                int i = 0;
                // Copies the outline into an array of exactly its size before returning it.
                Vec2i[] result = new Vec2i[outline.Count];
                foreach (var p in outline)
                {
                    result[i] = p;
                    i++;
                }
                return result;
            }
            return [];
        }

        /// <summary>
        /// Returns the filled area as horizontal runs in image coordinates, or an empty sequence
        /// when the flood found nothing.
        /// </summary>
        public static IEnumerable<ScanLine> autoTraceMask(int x, int y, Func<int, int, double> px,
            double threshold, int bounds)
        {
            var match = _autoTrace(x, y, px, threshold, bounds);
            if (match != null)
            {
                return calculateScanLines(match.Area, match.Mask);
            }
            return [];
        }

        /// <summary>
        /// True when all three points share one axis and checkPoint carries on from endPoint in the
        /// same direction that startPoint→endPoint runs, or sits on endPoint.
        /// </summary>
        private static bool pointIsOnLine(Vec2i startPoint, Vec2i endPoint,
            Vec2i checkPoint)
        {
            // If two of the points are not in a straight line, bail out
            if (startPoint.x != endPoint.x && startPoint.y != endPoint.y)
            {
                return false;
            }
            int dxs = startPoint.x - endPoint.x;
            int dys = startPoint.y - endPoint.y;
            int dxe = endPoint.x - checkPoint.x;
            int dye = endPoint.y - checkPoint.y;

            // Example: start y=0, end y=2, check y=5 gives dys=-2, dye=-3, so true; check y=1
            // gives dye=1, which turns back, so false.
            if (dxs == 0 && dxe == 0)       // Vertical Line
            {
                if (dye <= 0 && dys <= 0)   // Total height is positive
                {
                    return true;
                }
                if (dye >= 0 && dys >= 0)   // Total height is negative
                {
                    return true;
                }
            }
            else if (dys == 0 && dye == 0)  // Horizontal Line
            {
                if (dxe <= 0 && dxs <= 0)   // Total width is positive
                {
                    return true;
                }
                if (dxe >= 0 && dxs >= 0)   // Total width is negative
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the edge pixel coordinates for a dilated area and translates them 
        /// into the co-ordinates for the perimiter lines.
        /// </summary>
        /// <param name="edgePoints">List of coordinates for the edge pixels</param>
        /// <param name="floodArea">The valid region within the flood mask</param>
        /// <param name="floodMask">Bitmap describing the dilation structure</param>
        private static List<Vec2i> createOutlineFromEdgePoints(List<Vec2i> edgePoints, Recti floodArea, bool[,] floodMask)
        {
            // Collinear runs collapse to their two end vertices. While each new point extends the
            // current straight segment, it replaces the segment's last vertex instead of being
            // appended.
            List<Vec2i> linePoints = [];

            // Reduce points to a linear unbroken sequence
            for (int i = 0; i < edgePoints.Count; i++)
            {
                int pos = linePoints.Count;

                if (pos < 2)
                {   // We don't have sufficient points to test for linearity.
                    linePoints.Add(edgePoints[i]);
                    continue;
                }

                if (pointIsOnLine(linePoints[pos - 2], linePoints[pos - 1], edgePoints[i]))
                {   // Replace the end of line point with the current point
                    linePoints[pos - 1] = edgePoints[i];
                }
                else
                {   // Add the current point as the end of a new line
                    linePoints.Add(edgePoints[i]);
                }
            }

            // Adjust points to the surface (rather than through it)
            List<Vec2i> adjustedPoints = [];
            // Vertices are pixel positions, but the outline should wrap pixel edges. A vertex
            // whose right or lower neighbour is unfilled, or outside the window, moves one unit
            // right or down onto the far corner of its pixel.
            linePoints.ForEach(p =>
                {
                    bool adjustX = false;
                    bool adjustY = false;

                    Vec2i xCheck = new(p.x + 1, p.y);
                    Vec2i yCheck = new(p.x, p.y + 1);

                    // Check X direction
                    Vec2i flood = new(xCheck.x - floodArea.left, xCheck.y - floodArea.top);
                    // The offset index is only used after the bounds check, so pixels outside the
                    // window never index the mask and count as unfilled.
                    if (Recti.contains(floodArea, xCheck))
                    {
                        if (!floodMask[flood.x, flood.y])
                        {
                            adjustX = true;
                        }
                    }
                    else
                    {
                        adjustX = true;
                    }

                    // Check Y direction
                    flood.x = yCheck.x - floodArea.left;
                    flood.y = yCheck.y - floodArea.top;
                    if (Recti.contains(floodArea, yCheck))
                    {
                        if (!floodMask[flood.x, flood.y])
                        {
                            adjustY = true;
                        }
                    }
                    else
                    {
                        adjustY = true;
                    }

                    // Example: a lone filled pixel at (3,5) has both neighbours empty, so it
                    // becomes (4,6).
                    int x = (adjustX) ? p.x + 1 : p.x;
                    int y = (adjustY) ? p.y + 1 : p.y;
                    adjustedPoints.Add(new Vec2i(x, y));
                }
            );

            return adjustedPoints;
        }

        /// <summary>
        /// Breadth-first flood fill working in generations. Each pass takes the pixels found in the
        /// previous one and tests their neighbours: four by default, eight if eightWay is set. The
        /// fill stops when a generation adds nothing. It marks pixels in floodMask as it goes and
        /// returns whether any pixel was added at all.
        /// </summary>
        private static bool dilatePeak(Vec2i start, Recti fillBounds, bool[,] floodMask,
            Func<int, int, bool> aboveThreshold, bool eightWay = false)
        {
            List<Vec2i> dilatePoints = [start], newPoints = [];


            bool newPointsFound = false;
            // The outer loop runs until a generation adds no pixels. Each pixel is marked when
            // first accepted, so it enters the queue at most once.
            while (dilatePoints.Count > 0)
            {
                newPoints.Clear();
                while (dilatePoints.Count > 0)
                {
                    Vec2i point = dilatePoints[0];          // Take the first point...
                    dilatePoints.RemoveAt(0);               // ...and remove it from the queue.

                    Vec2i top = new(point.x, point.y - 1);
                    Vec2i bottom = new(point.x, point.y + 1);
                    Vec2i right = new(point.x + 1, point.y);
                    Vec2i left = new(point.x - 1, point.y);

                    dilatePeakFromPoint(top, newPoints, fillBounds, floodMask, aboveThreshold);
                    dilatePeakFromPoint(bottom, newPoints, fillBounds, floodMask, aboveThreshold);
                    dilatePeakFromPoint(right, newPoints, fillBounds, floodMask, aboveThreshold);
                    dilatePeakFromPoint(left, newPoints, fillBounds, floodMask, aboveThreshold);

                    if (eightWay)
                    {
                        Vec2i topright = new(point.x + 1, point.y - 1);
                        Vec2i bottomright = new(point.x + 1, point.y + 1);
                        Vec2i topleft = new(point.x - 1, point.y - 1);
                        Vec2i bottomleft = new(point.x - 1, point.y + 1);

                        dilatePeakFromPoint(topright, newPoints, fillBounds, floodMask, aboveThreshold);
                        dilatePeakFromPoint(bottomright, newPoints, fillBounds, floodMask, aboveThreshold);
                        dilatePeakFromPoint(topleft, newPoints, fillBounds, floodMask, aboveThreshold);
                        dilatePeakFromPoint(bottomleft, newPoints, fillBounds, floodMask, aboveThreshold);
                    }
                }
                // Only the first non-empty generation sets this flag, and because the loop stops
                // at the first empty one, the result amounts to whether the seed's first
                // neighbours produced any pixel.
                if (!newPointsFound)
                {
                    if (newPoints.Count != 0)
                    {
                        newPointsFound = true;
                    }
                }
                dilatePoints = new List<Vec2i>(newPoints);
            }

            return newPointsFound;
        }

        /// <summary>
        /// Accepts a candidate pixel only if it lies in the window, is not yet marked and passes
        /// the threshold. Marking it here prevents other neighbours from queuing it again.
        /// </summary>
        private static void dilatePeakFromPoint(Vec2i point, List<Vec2i> newPoints, Recti fillBounds,
            bool[,] floodMask, Func<int, int, bool> aboveThreshold)
        {
            if (!Recti.contains(fillBounds, point))
            {
                return;
            }
            int x = point.x - fillBounds.left;
            int y = point.y - fillBounds.top;

            // The mask doubles as the visited set, so an already-filled pixel is skipped before
            // the threshold callback runs again.
            if (floodMask[x, y])
            {
                return;
            }

            if (aboveThreshold(point.x, point.y))
            {
                newPoints.Add(point);
                floodMask[x, y] = true;
            }
        }

        /// <summary>
        /// Each row's leftmost filled pixel is collected top to bottom, and its rightmost, when
        /// different, is collected separately. The right-hand list is appended in reverse so the
        /// points trace down the left edge and back up the right.
        /// </summary>
        private static List<Vec2i> calculateEdgePoints(Recti floodArea, bool[,] floodMask)
        {
            List<Vec2i> edgePoints = [];
            List<Vec2i> trailingEdgePoints = [];

            Vec2i leadingPoint = new(), trailingPoint = new();
            for (int py = 0; py < floodArea.h; py++)
            {
                bool pointFound = false;
                for (int px = 0; px < floodArea.w; px++)
                {
                    if (floodMask[px, py])
                    {
                        if (!pointFound)
                        {
                            leadingPoint.x = px + floodArea.left;
                            leadingPoint.y = py + floodArea.top;
                            pointFound = true;
                        }
                        trailingPoint.x = px + floodArea.left;
                        trailingPoint.y = py + floodArea.top;
                    }
                }
                if (pointFound)
                {
                    edgePoints.Add(leadingPoint);
                    if (!Vec2i.equal(trailingPoint, leadingPoint))
                    {
                        trailingEdgePoints.Add(trailingPoint);
                    }
                }
            }
            // Reversed so the right edge runs bottom to top, closing the loop back toward the
            // first left-edge point.
            for (int p = trailingEdgePoints.Count - 1; p >= 0; p--)
            {
                edgePoints.Add(trailingEdgePoints[p]);
            }
            return edgePoints;
        }

        /// <summary>
        /// Walks the mask row by row and turns each unbroken run of filled pixels into a ScanLine
        /// holding its image-space start and width.
        /// </summary>
        private static List<ScanLine> calculateScanLines(Recti area, bool[,] mask)
        {
            List<ScanLine> scans = [];
            ScanLine line = new()
            {
                x = xnull, 
                y = -1,
                w = -1
            };

            for (int py = 0; py < area.h; py++)
            {
                for (int px = 0; px < area.w; px++)
                {
                    if (mask[px, py])
                    {
                        if (line.x == xnull)
                        {   // New scan line start
                            line.x = px + area.left;
                            line.y = py + area.top;
                            line.w = 1;
                        }
                        else
                        {   // Continue current scan line
                            line.w++;
                        }
                    }
                    else
                    {   // End of current scan line
                        // An unfilled pixel ends any open run; with no run open it is simply
                        // skipped.
                        if (line.x > AutoTrace.xnull)
                        {   // Only insert valid scan lines
                            scans.Add(line);
                            line.x = AutoTrace.xnull;
                        }
                    }
                }
                // A run still open at a row's end is emitted there when its x is non-negative.
                if (line.x >= 0)
                {   // Insert without the need for a terminating entry
                    scans.Add(line);
                    line.x = AutoTrace.xnull;
                }
            }
            return scans;
        }

        /// <summary>
        /// Pairs the flood window in image coordinates with its mask, whose origin is the window's
        /// top-left.
        /// </summary>
        private record FloodResult(Recti Area, bool[,] Mask)
        {
            public Recti Area { get; init; } = Area;
            public bool[,] Mask { get; init; } = Mask;
        }
    }

    /// <summary>
    /// Detects connected objects in a rectangle of interest. It thresholds pixels into a mask,
    /// turns the mask into row runs, and merges runs that overlap between adjacent rows.
    /// </summary>
    public static class ObjectDetect
    {
        /// <summary>
        /// The names are inverted relative to the stored values: a cleared mask entry (false) means
        /// ON, so the mask starts fully ON and only dim pixels are switched OFF.
        /// </summary>
        static readonly bool OFF = true;
        static readonly bool ON = false;

        public static IEnumerable<DetectedObject>? detect(Image image, JSONBody.DetectObjectBody props)
        {
            Page page = image.page[props.slice.page];
            Recti roi = props.aoi;

            // An empty rectangle returns null rather than an empty sequence.
            if (roi.w < 1 || roi.h < 1)
                return null;

            Func<int, int, double> px = RealServer.intensityGetter(image, props.slice, double.NaN);

            double threshold = props.threshold;
            bool[] mask = new bool[roi.w * roi.h];

            // Pixels below the threshold are switched OFF; a NaN intensity compares false against
            // any threshold and so stays ON.
            for (int y = 0; y < roi.h; y++)
                for (int x = 0; x < roi.w; x++)
                    if (px(x + roi.x, y + roi.y) < threshold)
                        mask[y * roi.w + x] = OFF;

            List<ScanLine> slines = [];
            ScanLine currentLine = new()
            {
                x = -1,
                y = 0,
                w = 0
            };
            // A run's x holds its flat index until it closes. Example with roi.w=4 and indices 2–5
            // ON: at i=4 the run closes as x=2, w=2 on row 0, and a new one starts; at i=6 it
            // closes as x=0, y=1, w=2.
            for (int i = 0; i <= mask.Length; i++)     // one past the last pixel ends the last run
            {
                if (i < mask.Length && pixelIsON(mask, i))
                {
                    // A run reaching the right edge continues straight into the next row's first
                    // pixel in flat order, so it must be split at each row start.
                    if (currentLine.x >= 0 && (i % roi.w) == 0)
                    {   // We've hit the end of the line
                        currentLine.w = i - currentLine.x;
                        currentLine.x %= roi.w;         // Correct the x-coord back to a y-local value
                        slines.Add(currentLine);
                        currentLine.x = -1;
                    }

                    if (currentLine.x < 0)
                    {
                        currentLine.x = i;
                        currentLine.y = i / roi.w;
                    }
                }
                else
                {
                    if (currentLine.x >= 0)
                    {
                        currentLine.w = i - currentLine.x;
                        currentLine.x %= roi.w;         // Correct the x-coord back to a y-local value
                        slines.Add(currentLine);
                        currentLine.x = -1;
                    }
                }
            }

            // Objects in pending may still gain lines from the next row, while objects is final.
            // Runs arrive in row order, left to right within a row.
            List<DetectedObject> objects = [], pending = [];
            for (int i = 0; i < slines.Count; i++)
            {
                ScanLine sline = slines[i];

                // Insert scanline into matching descriptor, or new descriptor if no hit
                DetectedObject o = new([sline]);
                int merged = 0;
                
                // Every pending object touching this run is merged into it, so one run can join
                // several objects. The loop runs backwards so that RemoveAt leaves unvisited
                // indices unchanged.
                for (int j = pending.Count - 1; j >= 0; j--)
                {
                    if (objectOverlapsScanline(pending[j], sline))
                    {
                        o.body.InsertRange(0, pending[j].body);
                        pending.RemoveAt(j);
                        merged++;
                    }
                }
                // Bodies joined one after another are back in row order, which the backward scan
                // of objectOverlapsScanline needs
                if (merged > 1)
                    o.body.Sort((a, b) => a.y != b.y ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
                pending.Add(o);

                // Determine if we can close out any descriptors we've been working on
                if (i != slines.Count - 1)
                {
                    ScanLine next = slines[i + 1];
                    if (next.y == sline.y)
                    {   // We're still on the same line, do nothing
                        continue;
                    }
                }

                // Reached after a row's last run. Overlap checks only look one row up, so an
                // object whose bottom row is above the current one can take no later run and is
                // finalised.
                for (int j = pending.Count - 1; j >= 0; j--)
                {
                    ScanLine b = pending[j].bottom;
                    if (b.y < sline.y)
                    {
                        objects.Add(pending[j]);
                        pending.RemoveAt(j);
                    }
                }
            }

            // Objects still pending when the runs end are complete as well.
            objects.AddRange(pending);

            // Drops objects below minArea and shifts every run back from rectangle-local to image
            // coordinates. LINQ defers this work, so it runs only when the caller enumerates the
            // result.
            return objects.Where<DetectedObject>(o => o.area >= props.minArea).Select(
                o => new DetectedObject(o.body.Select(
                    s =>
                    {
                        s.x += roi.x;
                        s.y += roi.y;
                        return s;
                    }).ToList()
                )
            );
        }

        /// <summary>
        /// Walks the object's runs from the newest backwards and stops once rows fall more than one
        /// above s. Only the previous row and the current row are compared.
        /// </summary>
        private static bool objectOverlapsScanline(DetectedObject o, ScanLine s)
        {
            for (int i = o.body.Count - 1; i >= 0 && o.body[i].y >= (s.y - 1); i--)
            {
                if (o.body[i].overlaps(s))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares against ON, which is stored as false, so a cleared mask entry counts as lit.
        /// </summary>
        private static bool pixelIsON(bool[] mask, int index)
        {
            return mask[index] == ON;
        }
    }
}
