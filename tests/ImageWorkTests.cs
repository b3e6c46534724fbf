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
    static Image image(params Page[] pages) => new("TIFF", "t.tif", pages, Verification.NotApplicable);
    static ImageSlice slice(int page, string colour, int hi = 255, string intensity = "zero-background") =>
        new() { page = page, intensity = intensity, histo = new range_t(0, hi), falseColor = colour };
    // 10x10, pixel (x, y) = 10y + x
    static readonly Image tens = image(page(10, 10, (x, y) => 10 * y + x));

    [Fact]
    public void HistogramCountsEachLevelAsTheIntensityReadsIt()
    {
        var img = image(page(4, 2, (x, y) => new[] { 0, 0, 5, 5, 5, 255, 7, 7 }[y * 4 + x]));
        var plain = Histogram.histogramCounts(img, slice(0, "blackOnWhite"));
        Assert.Equal(256, plain.Length);
        Assert.Equal((2, 3, 2, 1, 8L), (plain[0], plain[5], plain[7], plain[255], plain.Sum()));
        var inverted = Histogram.histogramCounts(img, slice(0, "blackOnWhite", intensity: "zero-signal"));
        Assert.Equal((2, 3, 2, 1), (inverted[255], inverted[250], inverted[248], inverted[0]));
    }

    [Fact]
    public void RenderAddsTheSlicesInTheirColoursAndPaintsSaturation()
    {
        var img = image(page(4, 2, (x, y) => new[] { 100, 50, 255, 0 }[x]), page(4, 2, (x, y) => new[] { 0, 100, 0, 0 }[x]));
        var buf = Render.render(img, [slice(0, "redOnBlack", 100), slice(1, "greenOnBlack", 100)], new Recti(0, 0, 4, 2), 8, "#0000ff");
        Assert.Equal((8, 4, 8 * 4 * 4), (buf.w, buf.h, buf.rgbapixels.Length));
        byte[] at(int x, int y) => buf.rgbapixels.Skip((y * 8 + x) * 4).Take(4).ToArray();
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, at(0, 3));
        Assert.Equal(new byte[] { 128, 255, 0, 255 }, at(2, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, at(5, 1));
    }

    [Fact]
    public void LineCutoutOfAHorizontalLineIsThePixelsUnderIt()
    {
        var buf = Render.renderLineCutout(tens, slice(0, "whiteOnBlack"), [new Vec2i(0, 3), new Vec2i(6, 3)], 1);
        Assert.Equal(1, buf.w);
        Assert.Equal(new byte[] { 30, 31, 32, 33, 34, 35 }, buf.rgbapixels.Where((_, i) => i % 4 == 0));
    }

    static MeasureShape shape(string kind, double[] xy, ScanLine[] mask = null, int width = 1) =>
        new(kind, xy.Chunk(2).Select(p => new Vec2(p[0], p[1])).ToArray(), mask, width, new BackgroundProps());

    [Theory]
    [InlineData("rect", new double[] { 5, 4, 2, 2 }, 6, 168)]
    [InlineData("polygon", new double[] { 0, 0, 4, 0, 0, 4 }, 10, 110)]
    [InlineData("circle", new double[] { 4, 4, 6, 6 }, 5, 275)]
    [InlineData("mask", new double[0], 5, 81)]
    public void MeasureGivesAreaVolumeAndMeanOfEachAreaKind(string kind, double[] points, int area, double volume)
    {
        var mask = new[] { new ScanLine { x = 1, y = 1, w = 3 }, new ScanLine { x = 2, y = 2, w = 2 } };
        var m = (AreaMeasurement)Measure.measure(tens, [slice(0, "blackOnWhite")], [shape(kind, points, mask)])[0][0];
        Assert.Equal((area, volume, volume / area), (m.area, m.volume, m.mean));
    }

    [Fact]
    public void MeasureOfALineGivesItsProfileAndRejectsAnEvenWidth()
    {
        var m = (LineMeasurement)Measure.measure(tens, [slice(0, "blackOnWhite")], [shape("line", [3, 0, 3, 4])])[0][0];
        Assert.Equal(new double[] { 3, 13, 23, 33, 43 }, m.profile);
        Assert.Throws<NotSupportedException>(() => Measure.measure(tens, [slice(0, "blackOnWhite")], [shape("line", [3, 0, 3, 4], width: 4)]));
    }
}
