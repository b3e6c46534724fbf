using CALTADEX.f;
using CALTADEX.ImageServer;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace CALTADEX.ImageLib.Work;

public static class Render
{
    /// <summary>
    /// The source rectangle (view coordinates) scaled to outWidth wide, the height in proportion.
    /// Each slice's grey is mapped through its display range and false colour, and the slices are
    /// added together. A pixel at the top of a slice's grey range takes saturationColor (a CSS
    /// colour such as "#ff0000" or "red") where one is given; a pixel outside every page is
    /// transparent.
    /// </summary>
    public static PixelBuf render(Image image, ImageSlice[] slices, Recti src, uint outWidth, string? saturationColor)
    {
        int w = (int)outWidth, h = Math.Max(1, (int)Math.Round((double)src.h * outWidth / src.w));
        var saturation = saturationColor == null ? (Rgba32?)null : Color.Parse(saturationColor).ToPixel<Rgba32>();
        var layers = slices.Select(s => (slice: s, grey: RealServer.greyGetter(image, s, -1), top: image.page[s.page].greyUpperBound)).ToArray();
        var buf = new byte[w * h * 4];
        for (int oy = 0; oy < h; oy++)
            for (int ox = 0; ox < w; ox++)
            {
                int vx = src.x + (int)((long)ox * src.w / w), vy = src.y + (int)((long)oy * src.h / h);
                int r = 0, g = 0, b = 0, a = 0;
                bool saturated = false;
                foreach (var layer in layers)
                {
                    var grey = layer.grey(vx, vy);
                    if (grey < 0)
                        continue;
                    var c = shade(layer.slice, grey);
                    r += c.r; g += c.g; b += c.b; a = 255;
                    saturated |= grey >= layer.top;
                }
                var i = (oy * w + ox) * 4;
                if (saturated && saturation.HasValue)
                    (r, g, b) = (saturation.Value.R, saturation.Value.G, saturation.Value.B);
                (buf[i], buf[i + 1], buf[i + 2], buf[i + 3]) = ((byte)Math.Min(r, 255), (byte)Math.Min(g, 255), (byte)Math.Min(b, 255), (byte)a);
            }
        return new PixelBuf(w, h, buf);
    }

    /// <summary>
    /// The strip width pixels wide along the line through the points, straightened: one row per
    /// pixel of the line, first point at the top, each row running across the line.
    /// </summary>
    public static PixelBuf renderLineCutout(Image image, ImageSlice slice, Vec2i[] points, uint width)
    {
        var line = Spline.rasterizeLine(points).points;
        var grey = RealServer.greyGetter(image, slice, -1);
        int w = (int)width, h = line.Length;
        var buf = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            Vec2i before = line[Math.Max(0, y - 1)], after = line[Math.Min(h - 1, y + 1)];
            double tx = after.x - before.x, ty = after.y - before.y, len = Math.Max(1e-9, Math.Sqrt(tx * tx + ty * ty));
            for (int x = 0; x < w; x++)
            {
                var k = x - (w - 1) / 2;
                var g = grey(line[y].x + (int)Math.Round(k * ty / len), line[y].y - (int)Math.Round(k * tx / len));
                var c = g < 0 ? new RGB() : shade(slice, g);
                (buf[(y * w + x) * 4], buf[(y * w + x) * 4 + 1], buf[(y * w + x) * 4 + 2], buf[(y * w + x) * 4 + 3]) = ((byte)c.r, (byte)c.g, (byte)c.b, (byte)(g < 0 ? 0 : 255));
            }
        }
        return new PixelBuf(w, h, buf);
    }

    private static RGB shade(ImageSlice slice, int grey)
    {
        int lo = slice.histo.lo, hi = slice.histo.hi;
        var t = hi > lo ? Math.Clamp((grey - lo) / (double)(hi - lo), 0, 1) : grey >= hi ? 1 : 0;
        return FalseColor.find(slice.falseColor)(t);
    }
}
