/*
 * Checks Measure.measure on a 10x10 8-bit page where pixel (x, y) holds 10y + x, so any sum of
 * pixels can be worked out by hand.
 */
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;
using CALTADEX.f;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;

namespace ImageServer.Tests;

public class ImageWorkTests
{
    static Page page(int w, int h, Func<int, int, int> px) => new()
    {
        width = w, height = h, bitsPerSample = 8, samplesPerPixel = 1, metadata = new(), calibration = new ZeroCal(255),
        pixels = Enumerable.Range(0, w * h).Select(i => (ushort)px(i % w, i / w)).ToArray(),
    };
    static readonly ImageSlice slice = new() { page = 0, intensity = "zero-background", histo = new range_t(0, 255), falseColor = "blackOnWhite" };
    // 10x10, pixel (x, y) = 10y + x
    static readonly Image tens = new("TIFF", "t.tif", [page(10, 10, (x, y) => 10 * y + x)], Verification.NotApplicable);

    static MeasureShape shape(string kind, double[] xy, ScanLine[] mask = null, int width = 1) =>
        new(kind, xy.Chunk(2).Select(p => new Vec2(p[0], p[1])).ToArray(), mask, width, new BackgroundProps());

    /// <summary>
    /// The triangle counts only the 10 pixels with x + y &lt; 4, summing 6 + 33 + 41 + 30 = 110;
    /// the circle's mean, 55, is the pixel at (5, 5), the centre of its box.
    /// </summary>
    [Theory]
    [InlineData("polygon", new double[] { 0, 0, 4, 0, 0, 4 }, 10, 110)]
    [InlineData("circle", new double[] { 4, 4, 6, 6 }, 5, 275)]
    [InlineData("mask", new double[0], 5, 81)]
    public void MeasureGivesAreaVolumeAndMeanOfEachAreaKind(string kind, double[] points, int area, double volume)
    {
        // The mask covers 11, 12, 13 on row 1 and 22, 23 on row 2: 5 pixels summing to 81.
        var mask = new[] { new ScanLine { x = 1, y = 1, w = 3 }, new ScanLine { x = 2, y = 2, w = 2 } };
        var m = (AreaMeasurement)Measure.measure(tens, [slice], [shape(kind, points, mask)])[0][0];
        Assert.Equal((area, volume, volume / area), (m.area, m.volume, m.mean));
    }

    [Fact]
    public void MeasureOfALineGivesItsProfileAndRejectsAnEvenWidth()
    {
        // A vertical line down column 3 reads one value per row, 3 to 43.
        var m = (LineMeasurement)Measure.measure(tens, [slice], [shape("line", [3, 0, 3, 4])])[0][0];
        Assert.Equal(new double[] { 3, 13, 23, 33, 43 }, m.profile);
        Assert.Throws<NotSupportedException>(() => Measure.measure(tens, [slice], [shape("line", [3, 0, 3, 4], width: 4)]));
    }
}
