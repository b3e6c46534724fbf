/*
 * Applies one named geometric edit to every page of an image in place: a horizontal or vertical
 * flip, a crop, a quarter-turn, or a rotation by any angle. The public apply turns the
 * instruction's type string into a per-page routine and passes it to the private apply. That
 * method rejects the whole image if any page's pixels are not a ushort array, and only then runs
 * the routine on each page. Every routine indexes pixels row-major with interleaved samples at
 * (y*width + x)*samplesPerPixel + sample. Where the size changes, a routine replaces the page's
 * pixels, width and height together.
 */
using CALTADEX.f;
using static System.Linq.Enumerable;

namespace CALTADEX.ImageLib;

public class EditInstruction
{
    public EditInstruction()
    {
    }

    public string type { get; set; }
    public Recti? cropRect { get; set; }
    public int? rotationAngle { get; set; }
}

public static class Edit
{
    /// <summary>
    /// A type that matches no case, null included, leaves the image unchanged. For "crop" and
    /// "rot", the matching nullable field must be set, or .Value throws InvalidOperationException
    /// while the first page is being edited.
    /// </summary>
    public static void apply(Image img, EditInstruction edit)
    {
        switch (edit.type)
        {
            case "flipx":
                apply(img, p => { flipx(p); });
                break;
            case "flipy":
                apply(img, p => { flipy(p); });
                break;
            case "crop":
                apply(img, p => { crop(p, edit.cropRect!.Value); });
                break;
            case "rot-90":
                apply(img, p => { rotleft(p); });
                break;
            case "rot+90":
                apply(img, p => { rotright(p); });
                break;
            case "rot":
                // The background is greyUpperBound when the page metadata has key "262" holding a
                // ushort array whose first element is nonzero, and 0 otherwise.
                apply(img, p => { var bg = p.metadata.TryGetValue("262", out var meta) && ((ushort[])meta!)[0] != 0 ? p.greyUpperBound : 0; rot(p, edit.rotationAngle!.Value, bg); });
                break;
        }
    }

    /// <summary>
    /// All pages are checked before any is touched, so an image with mixed pixel storage is never
    /// left partly edited.
    /// </summary>
    static void apply(Image img, Action<Page> fn)
    {
        if (img.page.Any(p => p.pixels.GetType() != typeof(ushort[])))
            throw new NotSupportedException("Cannot edit mapped images");
        foreach (var p in img.page)
            fn(p);
    }

    static void flipx(Page p)
    {
        var w = p.width;
        // Only the left half is walked, and each column is swapped with its mirror. For w=5, w2=2:
        // columns 0↔4 and 1↔3 swap, and the middle column 2 stays put.
        var w2 = w / 2;
        var spp = p.samplesPerPixel;

        var a = (ushort[])p.pixels;
        for (int y = 0; y < p.height; ++y)
            for (int x = 0; x < w2; ++x)
                for (int i = 0; i < p.samplesPerPixel; ++i)
                {
                    var x2 = w - x - 1;
                    ref var r = ref a[y * w * spp + x2 * spp + i];
                    ref var l = ref a[y * w * spp + x * spp + i];
                    // Both values are copied before writing through the refs, so the second write
                    // does not read an already overwritten sample.
                    var r1 = a[y * w * spp + x * spp + i];
                    var l2 = a[y * w * spp + x2 * spp + i];
                    r = r1; l = l2;
                }
    }

    static void flipy(Page p)
    {
        var w = p.width;
        var h = p.height;
        // For an odd height the middle row is never visited and so stays in place.
        var h2 = h / 2;
        var spp = p.samplesPerPixel;

        var a = (ushort[])p.pixels;
        for (int y = 0; y < h2; ++y)
        {
            var y2 = h - y - 1;
            for (int xi = 0; xi < w * spp; ++xi)
            {
                ref var bot = ref a[y2 * w * spp + xi];
                ref var top = ref a[y * w * spp + xi];
                var top2 = a[y * w * spp + xi];
                var bot2 = a[y2 * w * spp + xi];
                bot = top2; top = bot2;
            }
        }
    }

    static void crop(Page p, Recti r)
    {
        // The long casts keep x+w and y+h from overflowing int. A zero-width or zero-height
        // rectangle passes and leaves an empty page.
        if (r.x < 0 || r.y < 0 || r.w < 0 || r.h < 0 ||
            (long)r.x + r.w > p.width || (long)r.y + r.h > p.height)
            throw new ArgumentOutOfRangeException(nameof(r), "Crop rectangle exceeds the image bounds");
        var spp = p.samplesPerPixel;
        var w = p.width;
        var src = (ushort[])p.pixels;
        var dst = new ushort[r.w * r.h * spp];
        for (int y = 0; y < r.h; ++y)
            for (int x = 0; x < r.w; ++x)
                for (int i = 0; i < spp; ++i)
                    dst[y * r.w * spp + x * spp + i] = src[(y + r.y) * w * spp + x * spp + r.x * spp + i];
        p.width = r.w;
        p.height = r.h;
        p.pixels = dst;
    }

    /// <summary>
    /// The destination row length is dh, the old height. Source (x,y) lands in row W-1-x, column y,
    /// so the old top-right corner becomes the top-left: a counterclockwise quarter-turn.
    /// </summary>
    static void rotleft(Page p)
    {
        var src = (ushort[])p.pixels;
        var spp = p.samplesPerPixel;
        var dst = new ushort[p.width * p.height * spp];
        var sh = p.width;
        var dh = p.height;
        for (int y = 0; y < dh; ++y)
            for (int x = 0; x < sh; ++x)
            {
                var dx = sh - x - 1;
                var dy = y;
                for (int i = 0; i < spp; ++i)
                    dst[dx * dh * spp + dy * spp + i] = src[y * sh * spp + x * spp + i];
            }
        p.width = dh;
        p.height = sh;
        p.pixels = dst;
    }

    /// <summary>
    /// Source (x,y) lands in row x, column H-1-y, so the old top-left corner becomes the top-right:
    /// a clockwise quarter-turn.
    /// </summary>
    static void rotright(Page p)
    {
        var src = (ushort[])p.pixels;
        var spp = p.samplesPerPixel;
        var dst = new ushort[p.width * p.height * spp];
        var sh = p.width;
        var dh = p.height;
        for (int y = 0; y < dh; ++y)
            for (int x = 0; x < sh; ++x)
            {
                var dx = x;
                var dy = dh - y - 1;
                for (int i = 0; i < spp; ++i)
                    dst[dx * dh * spp + dy * spp + i] = src[y * sh * spp + x * spp + i];
            }
        p.width = dh;
        p.height = sh;
        p.pixels = dst;
    }

    static void rot(Page p, int deg, int nBackground)
    {
        var pi = 2 * Math.PI; // 2 Pi in Rad already
        // Degrees become radians, wrapped by at most one 2π step. Example: -90 gives -1.5705,
        // which becomes 4.7127.
        var it = deg * 0.01745; // Convert degree to radian 360 / 2 Pi = 57,29577951 degree
        if (it > pi) it -= pi; // Don't rotate more that 2 Pi
        if (it < 0) it += pi;

        // This must equal _GONIO_SCALE (1 << 10), because Gonio16bit splits coordinates with that
        // shift and mask.
        var ScaleFactor = 1024.0; // Falls einmal auf 512 runter skaliert werden muss...

        var Sin = Math.Sin(it);
        var Cos = Math.Cos(it);
        var ASin = Math.Abs(Sin);
        var ACos = Math.Abs(Cos);

        var widthOrig = p.width;
        var heightOrig = p.height;

        // The target is the truncated bounding box of the rotated page. Example: 200x100 at 90°
        // has Sin≈1 and Cos≈0.0003, giving (int)100.06=100 wide and (int)200.03=200 high.
        var widthTarget = (int)(ACos * widthOrig + ASin * heightOrig);
        var heightTarget = (int)(ACos * heightOrig + ASin * widthOrig);

        var pPixTarget = new ushort[widthTarget * heightTarget * p.samplesPerPixel];

        // Ex and Ey shift the rotated page so every target coordinate is non-negative. E and F are
        // that shift mapped back through the inverse rotation, giving the source position of
        // target pixel (0,0).
        var Ex = (Cos < 0 ? ACos * widthOrig : 0) + (Sin < 0 ? ASin * heightOrig : 0); // E reverse x- Translation
        var Ey = (Sin > 0 ? Sin * widthOrig : 0) + (Cos < 0 ? ACos * heightOrig : 0); // E reverse y- Translation

        var E = -Ex * Cos + Ey * Sin; // Rotate reverse E by deg from central Target point
        var F = -Ex * Sin - Ey * Cos; // Rotate reverse F by deg from central Target point

        var ScaledCos = (int)(Cos * ScaleFactor + 0.5);
        var ScaledSin = (int)(Sin * ScaleFactor + 0.5);
        var ScaledE = (int)(E * ScaleFactor + 0.5);
        var ScaledF = (int)(F * ScaleFactor + 0.5);

        Gonio16bit(pPixTarget, p, widthTarget, heightTarget, widthOrig, heightOrig, ScaledSin, ScaledCos, ScaledE, ScaledF, nBackground);

        p.pixels = pPixTarget;
        p.width = widthTarget;
        p.height = heightTarget;
    }

    static void Gonio16bit(ushort[] pPixTarget, Page page, int widthTarget, int heightTarget, int widthOrig, int heightOrig, int ScaledSin, int ScaledCos, int ScaledE, int ScaledF, int nBackground)
    {
        // increments on heights
        var ii3 = 0;
        var numOfRowsBeforeYield = heightTarget / 25;
        var iii = numOfRowsBeforeYield;
        var pix16Orig = page.pixels;

        ushort GetPixelValueAtOffsetS(int x, int y, int t)
        {
            return pix16Orig[y * page.width * page.samplesPerPixel + x * page.samplesPerPixel + t];
        }

        void SetPixelValueIndex(int idx, ushort v)
        {
            pPixTarget[idx] = v;
        }

        for (var jj = 0; jj < heightTarget; ++jj)
        {
            var ii = 0;
            // For target pixel (ii,jj) the source point is X = Cos*ii - Sin*jj + E and Y = Sin*ii
            // + Cos*jj + F, scaled by 1024. Each row starts at ii=0, and each step along the row
            // adds Cos and Sin.
            var X = (-ScaledSin) * jj + ScaledE;
            var Y = jj * ScaledCos + ScaledF;
            while (ii < widthTarget)
            {
                // The mask gives the fraction and the arithmetic shift gives the floored integer
                // part, even for negatives. Example: X=-300 gives x0=-1, xf=724.
                var xf = X & _GONIO_MASK;
                var yf = Y & _GONIO_MASK;
                var r1 = _GONIO_SCALE - xf;
                var r2 = _GONIO_SCALE - yf;
                var x0 = X >> _GONIO_BITSHIFT;
                var y0 = Y >> _GONIO_BITSHIFT;
                // Requiring x0 < widthOrig-1 and y0 < heightOrig-1 keeps all four neighbours x0+1
                // and y0+1 inside the source.
                if (x0 >= 0 && x0 < widthOrig - 1 && y0 >= 0 && y0 < heightOrig - 1)
                {
                    for (int t = 0; t < page.samplesPerPixel; t++)
                    {
                        long temp;
                        // The four weights sum to 1024², so shifting by 20 divides it back out.
                        // Example: xf=256, yf=0 with samples 100 and 200 gives 0.75*100 + 0.25*200
                        // = 125.
                        temp = 1l * r1 * r2 * GetPixelValueAtOffsetS(x0, y0, t);
                        temp += 1l * xf * r2 * GetPixelValueAtOffsetS(x0 + 1, y0, t);
                        temp += 1l * r1 * yf * GetPixelValueAtOffsetS(x0, y0 + 1, t);
                        temp += 1l * xf * yf * GetPixelValueAtOffsetS(x0 + 1, y0 + 1, t);
                        SetPixelValueIndex(ii3 * page.samplesPerPixel + t, (ushort)(temp >> _GONIO_BITSHIFT_x_2));
                    }
                }
                else if (x0 < -1 && y0 < -1 && x0 >= widthOrig && y0 >= heightOrig)
                {
                    for (int t = 0; t < page.samplesPerPixel; t++)
                        SetPixelValueIndex(ii3 * page.samplesPerPixel + t, (ushort)nBackground);
                }
                else
                {
                    // Near the edge, each neighbour outside the source is replaced by nBackground,
                    // so the border blends into the background over one pixel.
                    for (int t = 0; t < page.samplesPerPixel; t++)
                    {
                        var xmsk = x0 >= 0 && x0 < widthOrig;
                        var ymsk = y0 >= 0 && y0 < heightOrig;
                        var x1msk = x0 >= -1 && x0 < widthOrig - 1;
                        var y1msk = y0 >= -1 && y0 < heightOrig - 1;

                        long temp;
                        temp = 1l * r1 * r2 * (xmsk && ymsk ? GetPixelValueAtOffsetS(x0, y0, t) : nBackground);
                        temp += 1l * xf * r2 * (x1msk && ymsk ? GetPixelValueAtOffsetS(x0 + 1, y0, t) : nBackground);
                        temp += 1l * r1 * yf * (xmsk && y1msk ? GetPixelValueAtOffsetS(x0, y0 + 1, t) : nBackground);
                        temp += 1l * xf * yf * (x1msk && y1msk ? GetPixelValueAtOffsetS(x0 + 1, y0 + 1, t) : nBackground);
                        SetPixelValueIndex(ii3 * page.samplesPerPixel + t, (ushort)(temp >> _GONIO_BITSHIFT_x_2));
                    }
                }

                ii++;
                X += ScaledCos;
                Y += ScaledSin;
                ii3++;
            }

            if (iii-- == 0)
            {
                iii = numOfRowsBeforeYield;
            }
        }
    }

    /// <summary>
    /// These fix the fixed-point layout: 10 fractional bits, scale 1024, mask 1023, and a shift of
    /// 20 for products of two weights.
    /// </summary>
    const int _GONIO_BITSHIFT = 10;
    const int _GONIO_BITSHIFT_x_2 = _GONIO_BITSHIFT * 2;
    const int _GONIO_SCALE = 1 << _GONIO_BITSHIFT;
    const int _GONIO_MASK = _GONIO_SCALE - 1;
}
