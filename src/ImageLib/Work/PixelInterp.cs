/*
 * Builds pixel readers of the form (Page, x, y) to int, which reduce a pixel to one intensity
 * value through Page.grey(x, y, channel). Plain readers take a single channel or a weighted RGB
 * mix. invert and polarize wrap or build readers that depend on maxVal. pixelInterpNamed turns one
 * of the name constants into a reader, and availableProcessors lists a subset of those names.
 */
namespace CALTADEX.ImageLib.Work;

using System;

public static class PixelInterp {
    /// <summary>
    /// Only this wrapper checks bounds: outside the page it returns -1 without calling src. Inside
    /// the page, maxVal 255 and a source value of 40 give 215.
    /// </summary>
    public static Func<Page, int, int, int> invert(int maxVal, Func<Page, int, int, int> src) {
        return (c, x, y) => {
            if (x < 0 || y < 0 || x >= c.width || y >= c.height) {
                return -1;
            }

            return maxVal - src(c, x, y);
        };
    }

    public static int grey(Page c, int x, int y) {
        return c.grey(x, y, 0);
    }

    /// <summary>
    /// The weights sum to 1.0 and the cast truncates, so (100, 200, 50) gives 30 + 118 + 5.5 =
    /// 153.5, returned as 153.
    /// </summary>
    public static int rgb(Page c, int x, int y) {
        return (int)(c.grey(x, y, 0) * 0.3
                   + c.grey(x, y, 1) * 0.59
                   + c.grey(x, y, 2) * 0.11);
    }

    public static int r(Page c, int x, int y) {
        return c.grey(x, y, 0);
    }

    public static int g(Page c, int x, int y) {
        return c.grey(x, y, 1);
    }

    public static int b(Page c, int x, int y) {
        return c.grey(x, y, 2);
    }

    public static int a(Page c, int x, int y) {
        return c.grey(x, y, 3);
    }

    /// <summary>
    /// maxlen is the distance from (0,0,0) to (maxVal,maxVal,maxVal), about 441.7 for maxVal 255. A
    /// pixel equal to colorVector scores maxVal, and the score falls linearly with Euclidean
    /// distance to reach 0 at maxlen. With maxVal 255, a distance of 220.8 gives 127.
    /// </summary>
    public static Func<Page, int, int, int> polarize(int maxVal, int[] colorVector) {
        var maxlen = Math.Sqrt((double)maxVal * maxVal + (double)maxVal * maxVal + (double)maxVal * maxVal);
        return (c, x, y) => {
            var r = c.grey(x, y, 0);
            var g = c.grey(x, y, 1);
            var b = c.grey(x, y, 2);
            var len = Math.Sqrt(
                (double)(colorVector[0] - r) * (colorVector[0] - r) +
                (double)(colorVector[1] - g) * (colorVector[1] - g) +
                (double)(colorVector[2] - b) * (colorVector[2] - b)
            );

            return (int)(maxVal - (maxVal * (len / maxlen)));
        };
    }

    public static readonly string zeroIsBackground     = "zero-background";
    public static readonly string zeroIsSignal         = "zero-signal";
    public static readonly string rgbToGrey            = "rgbToGrey";
    public static readonly string rgbToGreyInv         = "rgbToGreyInv";
    public static readonly string rgbToGreySelectBlue  = "rgbToGreySelectBlue";
    public static readonly string rgbToGreySelectBlueInv = "rgbToGreySelectBlueInv";
    public static readonly string rgbToGreySelectAlpha = "rgbToGreySelectAlpha";
    public static readonly string rgbToGreySelectAlphaInv = "rgbToGreySelectAlphaInv";
    public static readonly string rgbToGreySelectGreen = "rgbToGreySelectGreen";
    public static readonly string rgbToGreySelectGreenInv = "rgbToGreySelectGreenInv";
    public static readonly string rgbToGreySelectRed = "rgbToGreySelectRed";
    public static readonly string rgbToGreySelectRedInv = "rgbToGreySelectRedInv";
    public static readonly string rgbPolarizeWhite     = "polarize-white";
    public static readonly string rgbPolarizeBlue      = "polarize-blue";

    /// <summary>
    /// Holds twelve of the fourteen names; the two alpha names are absent here but pixelInterpNamed
    /// still accepts them.
    /// </summary>
    public static readonly string[] availableProcessors = new[] {
        zeroIsBackground, zeroIsSignal,
        rgbToGrey, rgbToGreyInv,
        rgbToGreySelectBlue, rgbToGreySelectBlueInv,
        rgbToGreySelectGreen, rgbToGreySelectGreenInv,
        rgbToGreySelectRed, rgbToGreySelectRedInv,
        rgbPolarizeBlue,
        rgbPolarizeWhite,
    };

    /// <summary>
    /// Matches the literal strings that equal the constants above, and any other name, including
    /// null, falls back to grey. Each call builds new invert or polarize closures. The polarize
    /// reference colors are fixed fractions of maxVal, so they scale with it.
    /// </summary>
    public static Func<Page, int, int, int> pixelInterpNamed(string name, int maxVal) {
        return name switch {
            "zero-background" => grey,
            "zero-signal" => invert(maxVal, grey),

            "rgbToGrey" => rgb,
            "rgbToGreyInv" => invert(maxVal, rgb),

            "rgbToGreySelectAlpha" => a,
            "rgbToGreySelectAlphaInv" => invert(maxVal, a),

            "rgbToGreySelectBlue" => b,
            "rgbToGreySelectBlueInv" => invert(maxVal, b),

            "rgbToGreySelectGreen" => g,
            "rgbToGreySelectGreenInv" => invert(maxVal, g),

            "rgbToGreySelectRed" => r,
            "rgbToGreySelectRedInv" => invert(maxVal, r),

            "polarize-white" => polarize(maxVal, new []{
                (int)(maxVal * 0.87843137),
                (int)(maxVal * 0.890196),
                (int)(maxVal * 0.807843),
            }),

            "polarize-blue" => polarize(maxVal, new []{
                (int)(maxVal * 0.05098039),
                (int)(maxVal * 0.12941176),
                (int)(maxVal * 0.22745),
            }),

            _ => grey,
        };
    }
}
