/*
 * Defines a horizontal pixel run with half-open coverage and overlap tests, and a shape record
 * that carries optional points, a run mask, a curve width and backgrounds.
 */
using CALTADEX.f;
using SixLabors.ImageSharp;
using System.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CALTADEX.ImageLib.Work
{
    public struct ScanLine
    {
        public int x { get; set; }
        public int y { get; set; }
        public int w { get; set; }

        /// <summary>
        /// Covers x through x+w-1, so with x=3 and w=2, columns 3 and 4 pass and 5 fails.
        /// </summary>
        public readonly bool engulfs(int testx)
        {
            return testx >= x && testx < x + w;
        }
        /// <summary>
        /// Compares columns only and ignores y; runs that merely touch end to end do not count as
        /// overlapping.
        /// </summary>
        public readonly bool overlaps(ScanLine s)
        {
            if (s.x + s.w <= x) return false;
            if (s.x >= x + w) return false;
            return true;
         }
    }
    public record MeasureShape(string kind, Vec2[] points = null, ScanLine[] mask = null, int curveWidth = 1, BackgroundProps background = null, BackgroundProps[] backgrounds = null);
    public record GridMeasurement();
}
