/*
 * Chooses an image reader from the file extension, compared in lower case, and supplies two
 * calibrations that map raw grey values to output values. The .img and .set readers run only while
 * the static SupportIMG flag is set. Any extension not matched falls through to STDIMG.
 */
namespace CALTADEX.ImageLib;

public record range_t(int lo, int hi);

public static class GeneralIO
{
    public static bool SupportIMG { get; set; }

    /// <summary>
    /// Open an image from a given path, or throw an exception if it fails
    /// </summary>
    public static async Task<Image> open(string path)
    {
        var ext = Path.GetExtension(path).ToLower();

        if (ext == ".tif" || ext == ".tiff" || ext == ".gel")
            return await TIFF.IO.read(path);
        if (ext == ".ds")
            return await DS.IO.read(path);
        if (ext == ".img")
            return SupportIMG ? await FUJI.IO.read(path) : throw new NotSupportedException("Image format not supported");
        if (ext == ".set")
            return SupportIMG ? await FUJI.IO.readSet(path) : throw new NotSupportedException("Image format not supported");
        return await STDIMG.IO.read(path);
    }
}

public class LookupCal : ICalibration
{
    /// <summary>
    /// min and max are computed once here. An empty array makes Min throw
    /// InvalidOperationException.
    /// </summary>
    public LookupCal(double[] vals)
    {
        this.vals = vals;
        this.min = vals.Min();
        this.max = vals.Max();
        this.metadata = new Dictionary<string, string>();
    }

    private double[] vals { get; init; }

    public string unit => "OD";
    public double min { get; init;}
    public double max { get; init; }
    public IDictionary<string, string> metadata { get; }

    /// <summary>
    /// The raw grey value is used directly as the index, so a value beyond the table throws
    /// IndexOutOfRangeException.
    /// </summary>
    public double lookup(int i)
    {
        return vals[i];
    }
}

public class ZeroCal : ICalibration
{
    /// <summary>
    /// Identity calibration: lookup returns the raw value, min is 0 and max is whatever the caller
    /// passes.
    /// </summary>
    public ZeroCal(int max)
    {
        this.max = max;
        this.metadata = new Dictionary<string, string>();
    }

    public string unit => "Intensity";
    public double min => 0;
    public double max { get; private set; }
    public IDictionary<string, string> metadata { get; private set; }

    public double lookup(int i)
    {
        return i;
    }
}
