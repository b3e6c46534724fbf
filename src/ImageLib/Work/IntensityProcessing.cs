/*
 * Turns pixel samples into intensity values for measurement. Each processor is a function of a
 * chunk and chunk-relative coordinates. intensityProcessorNamed maps the name constants to readers
 * of one channel, a weighted RGB mix, or their inversion against a maximum. The returned function
 * fits VirtualImage.get and VirtualImageIterator.
 */
using System;


namespace CALTADEX.ImageLib.Work
{
    using CALTADEX.ImageLib;

    /// <summary>
    /// Plain settings holder; nothing here reads or validates its fields.
    /// </summary>
    public class MeasureProps
    {
        public int backgroundRadius { get; set; }
        public string constantValue { get; set; }
        public int[] backgroundShapes { get; set; }
        public string backgroundMethod { get; set; }
        public MeasureShape[] shapes { get; set; }
    }

    static public class IntensityProcessing
    {
        public static readonly string zeroIsBackground = "zero-background";
        public static readonly string zeroIsSignal = "zero-signal";
        public static readonly string rgbToGrey = "rgbToGrey";
        public static readonly string rgbToGreyInv = "rgbToGreyInv";
        public static readonly string rgbToGreySelectBlue = "rgbToGreySelectBlue";
        public static readonly string rgbToGreySelectBlueInv = "rgbToGreySelectBlueInv";
        public static readonly string rgbToGreySelectGreen = "rgbToGreySelectGreen";
        public static readonly string rgbToGreySelectGreenInv = "rgbToGreySelectGreenInv";
        public static readonly string rgbToGreySelectRed = "rgbToGreySelectRed";
        public static readonly string rgbToGreySelectRedInv = "rgbToGreySelectRedInv";

        /// <summary>
        /// Lists every name that intensityProcessorNamed recognises, in the order of its switch.
        /// </summary>
        public static readonly string[] availableProcessors = new string[] {
            zeroIsBackground,
            zeroIsSignal,
            rgbToGrey,
            rgbToGreyInv,
            rgbToGreySelectBlue,
            rgbToGreySelectBlueInv,
            rgbToGreySelectGreen,
            rgbToGreySelectGreenInv,
            rgbToGreySelectRed,
            rgbToGreySelectRedInv };

        public static Func<ImageChunk, uint, uint, double> invert(double maxVal, Func<ImageChunk, uint, uint, double> src)
        {
            return (ImageChunk c, uint x, uint y) =>
            {
                // e.g. maxVal 255 and a source value 55 give 200, so bright and dark swap.
                return maxVal - src(c, x, y);
            };
        }

        public static double grey(ImageChunk c, uint x, uint y) { return c.pixelXY(x, y, 0); }
        /// <summary>
        /// Weighted sum of samples 0, 1 and 2 with weights 0.3, 0.59 and 0.11, the rounded BT.601
        /// luma weights, which add up to 1; e.g. 100, 200 and 50 give 30+118+5.5 = 153.5.
        /// </summary>
        public static double rgb(ImageChunk c, uint x, uint y) { return c.pixelXY(x, y, 0) * 0.3 + c.pixelXY(x, y, 1) * 0.59 + c.pixelXY(x, y, 2) * 0.11; }
        public static double r(ImageChunk c, uint x, uint y) { return c.pixelXY(x, y, 0); }
        public static double g(ImageChunk c, uint x, uint y) { return c.pixelXY(x, y, 1); }
        public static double b(ImageChunk c, uint x, uint y) { return c.pixelXY(x, y, 2); }

        /// <summary>
        /// The cases repeat the constant strings literally, so renaming a constant needs the
        /// matching case changed too. An unknown or null name falls back to grey, and maxVal only
        /// matters for the inverting variants.
        /// </summary>
        public static Func<ImageChunk, uint, uint, double> intensityProcessorNamed(string name, double maxVal)
        {
            switch (name)
            {
                case "zero-background": return grey;
                case "zero-signal": return invert(maxVal, grey);
                case "rgbToGrey": return rgb;
                case "rgbToGreyInv": return invert(maxVal, rgb);
                case "rgbToGreySelectBlue": return b;
                case "rgbToGreySelectBlueInv": return invert(maxVal, b);
                case "rgbToGreySelectGreen": return g;
                case "rgbToGreySelectGreenInv": return invert(maxVal, g);
                case "rgbToGreySelectRed": return r;
                case "rgbToGreySelectRedInv": return invert(maxVal, r);
                default: return grey;
            }
        }
    }
}
