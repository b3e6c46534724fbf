using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib;

public sealed class Image
{
    public Image(string type, string path, Page[] page, ImageLib.Cytiva.CytivaHash.Verification cyverification)
    {
        this.path = path;
        this.type = type;
        this.page = page;
        this.cyverification = cyverification;
    }

    public string type { get; private set; }
    public string path { get; private set; }
    public Page[] page { get; private set; }
    public ImageLib.Cytiva.CytivaHash.Verification cyverification { get; private set; }
}

public sealed class Page
{
    public string name { get; set; }
    public string filepath { get; set; }

    /// <summary>
    /// Width of the image in pixels
    /// </summary>
    public int width { get; set; }

    /// <summary>
    /// Height of the image in pixels
    /// </summary>
    public int height { get; set; }

    /// <summary>
    /// Number of bits per sample.
    /// A Raw greyscale pixel may have multiple samples: greyscale => [g] one sample; RGB => [r,g,b] three samples.
    /// </summary>
    public int bitsPerSample { get; set; }

    /// <summary>
    /// Number of samples per pixel (1 => greyscale; 3 => RGB)
    /// </summary>
    public int samplesPerPixel { get; set; }

    /// <summary>
    /// Metadata explaining the page
    /// </summary>
    public Dictionary<string, object> metadata { get; set; }

    /// <summary>
    /// Transforms raw grey-values to calibrated values, e.g. Optical Density or Signal Intensity
    /// </summary>
    public ICalibration? calibration { get; set; }

    /// <summary>
    /// The maximum unsigned value of a sample
    /// </summary>
    public ushort greyUpperBound => (ushort)(Math.Pow(2, bitsPerSample) - 1);

    /// <summary>
    /// The output value of the calibration applied to the highest raw grey value
    /// </summary>
    public double maxValue => calibration == null ? greyUpperBound : calibration.max;

    /// <summary>
    /// The output value of the calibration applied to the lowest raw grey value
    /// </summary>
    public double minValue => calibration == null ? 0 : calibration.min;

    /// <summary>
    /// The scale of the x-axis in mm/pixel
    /// </summary>
    public double mmscalex { get; set; }

    /// <summary>
    /// The scale of the y-axis in mm/pixel
    /// </summary>
    public double mmscaley { get; set; }

    /// <summary>
    /// True if lowest raw value has highest calibrated value
    /// </summary>
    public bool invertedCalibration => calibration != null && calibration.lookup(0) > calibration.lookup(greyUpperBound);

    /// <summary>
    /// The look-up table describing the calibration for each grey value
    /// </summary>
    public double[] lut => Enumerable.Range(0, greyUpperBound + 1).Select(i => calibration == null ? i : calibration.lookup(i)).ToArray();

    /// <summary>
    /// The actual pixel data
    /// </summary>
    [JsonIgnore]
    public IList<ushort> pixels { get; set; }

    /// <summary>
    /// Samples are row-major and interleaved. With width 4 and spp 3, (2,1,c=0) is index 12+6=18.
    /// Outside the page the result is -1, and past the end of pixels it is 0.
    /// </summary>
    public int grey(int x, int y, int c)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
            return -1;
        var i = y * width * samplesPerPixel + x * samplesPerPixel + c;
        return i >= 0 && i < pixels.Count ? pixels[i] : 0;
    }

    public double intensity(int x, int y, int c)
    {
        var pixelg = grey(x, y, c);
        // -1 from grey becomes NaN.
        return pixelg >= 0 ? (calibration == null ? pixelg : calibration.lookup(pixelg)) : double.NaN;
    }

    public double intensity(int pixelg)
    {
        return pixelg >= 0 ? (calibration == null ? pixelg : calibration.lookup(pixelg)) : double.NaN;
    }

    /// <summary>
    /// Fractional positions count as inside while below width and height, so x=width-0.5 is inside.
    /// </summary>
    internal bool isOob(System.Numerics.Vector2 p)
        => p.X >= width || p.X < 0 || p.Y >= height || p.Y < 0;
    internal bool isOob(int x, int y)
        => x >= width || x < 0 || y >= height || y < 0;
}
