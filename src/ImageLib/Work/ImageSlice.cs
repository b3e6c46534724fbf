using System.Numerics;

namespace CALTADEX.ImageLib.Work;

/// <summary>
/// One displayed channel of an image: which page it reads, how its pixels are read (a
/// PixelInterp name), the view transform, the display range of grey levels and the false colour.
/// </summary>
public record ImageSlice
{
    public int page { get; init; }
    public string intensity { get; init; }
    /// <summary>
    /// The view transform: edits applied in order to the page to give the view ("flipx", "flipy",
    /// "rot+90", "rot-90", as Edit names them). Empty or absent is the page as it is.
    /// </summary>
    public string[] xf { get; init; } = [];
    public range_t histo { get; init; }
    public string falseColor { get; init; }

    /// <summary>
    /// A grey page reads zero as signal when its photometric tag (262) says black is zero, since
    /// the background is then white, as Edit's rotation assumes; a colour page reads as inverted grey.
    /// </summary>
    public static ImageSlice defaultSlice(Image image, int page, int channel)
    {
        var p = image.page[page];
        var blackIsZero = p.metadata != null && p.metadata.TryGetValue("262", out var meta) && meta is ushort[] pm && pm[0] != 0;
        return new ImageSlice
        {
            page = page,
            intensity = p.samplesPerPixel > 1 ? PixelInterp.rgbToGreyInv : blackIsZero ? PixelInterp.zeroIsSignal : PixelInterp.zeroIsBackground,
            histo = new range_t(0, p.greyUpperBound),
            falseColor = "blackOnWhite",
        };
    }

    /// <summary>
    /// Gives each channel its own fluorescent colour, so that rendered channels add up.
    /// </summary>
    public static ImageSlice[] assignChannelDefaults(ImageSlice[] slices, Page[] pages)
    {
        return slices.Select((s, i) => s with { falseColor = FalseColor.n(i) }).ToArray();
    }

    /// <summary>
    /// The display range of a page's raw grey levels, over all its samples.
    /// </summary>
    public static range_t autoRange(Page page)
    {
        var counts = new long[page.greyUpperBound + 1];
        foreach (var v in page.pixels)
            ++counts[Math.Min((int)v, page.greyUpperBound)];
        return Histogram.autoLevels(counts);
    }
}

public static class ImageSliceTransform
{
    /// <summary>
    /// The matrix that maps view coordinates to page coordinates for a page of width by height.
    /// </summary>
    public static Matrix3x2 matrix(int width, int height, string[] xf)
    {
        var toView = Matrix3x2.Identity;
        int w = width, h = height;
        foreach (var step in xf ?? [])
        {
            switch (step)
            {
                case "flipx":
                    toView *= new Matrix3x2(-1, 0, 0, 1, w - 1, 0);
                    break;
                case "flipy":
                    toView *= new Matrix3x2(1, 0, 0, -1, 0, h - 1);
                    break;
                case "rot+90":
                    toView *= new Matrix3x2(0, 1, -1, 0, h - 1, 0);
                    (w, h) = (h, w);
                    break;
                case "rot-90":
                    toView *= new Matrix3x2(0, -1, 1, 0, 0, w - 1);
                    (w, h) = (h, w);
                    break;
                default:
                    throw new NotSupportedException($"Unknown view transform {step}");
            }
        }
        Matrix3x2.Invert(toView, out var toPage);
        return toPage;
    }
}
