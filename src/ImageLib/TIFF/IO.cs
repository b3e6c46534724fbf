using System.Collections;
using System.Runtime.InteropServices;

namespace CALTADEX.ImageLib.TIFF;
public static class Mode
{
    public static bool ParseGEL { get; set; }
}
public static class TiffTypeSize
{
    public static int forType(TiffType t) => t switch
    {
        TiffType.ascii or TiffType.@byte or TiffType.undefine or TiffType.signedbyte => 1,
        TiffType.word or TiffType.signedshort => 2,
        TiffType.dword or TiffType.signedlong or TiffType.ffloat => 4,
        TiffType.rational or TiffType.signedrational or TiffType.fdouble => 8,
        _ => 0
    };
}
public static class TiffPage
{
    public static Page PageFromTags(string name, Tag[] tags)
    {
        var bitsPerSampleTag = Tag.find(tags, TagID.BitsPerSample);
        var page = new Page()
        {
            name = name,
            width = (int)(Tag.find(tags, TagID.ImageWidth)?.intValue ?? 0),
            height = (int)(Tag.find(tags, TagID.ImageLength)?.intValue ?? 0),
            samplesPerPixel = (int)(Tag.find(tags, TagID.SamplesPerPixel)?.intValue ?? 1),
            bitsPerSample = (int)(bitsPerSampleTag == null ? 1 : bitsPerSampleTag.wordArrayValue == null ? bitsPerSampleTag.intValue : bitsPerSampleTag.wordArrayValue[0])
        };

        var resUnit = Tag.find(tags, TagID.ResolutionUnit);

        if (resUnit == null)
        {
            page.mmscalex = page.mmscaley = -1;
        }
        else if (resUnit.intValue == 2)
        {
            page.mmscalex = 1 / (Tag.find(tags, TagID.XResolution)?.rationalValue ?? 1d) * 25.4;
            page.mmscaley = 1 / (Tag.find(tags, TagID.YResolution)?.rationalValue ?? 1d) * 25.4;
        }
        else if (resUnit.intValue == 3)
        {
            page.mmscalex = 10 / (Tag.find(tags, TagID.XResolution)?.rationalValue ?? 1d);
            page.mmscaley = 10 / (Tag.find(tags, TagID.YResolution)?.rationalValue ?? 1d);
        }
        else
        {
            page.mmscalex = page.mmscaley = -1;
        }
        page.metadata = new Dictionary<string, object>();
        foreach (var tag in tags)
        {
            if (tag.value is IDictionary<string, object> dict)
            {
                foreach (var kvp in dict)
                    page.metadata.Add(kvp.Key, kvp.Value);
            }
            else
            {
                page.metadata.TryAdd(tag.id.ToString(), tag.value);
            }
        }

        return page;
    }
}
public class AzureEDRCalibration : ICalibration
{
    public AzureEDRCalibration(double scale)
    {
        this.scale = scale;
    }

    public string unit => "";
    public double min => 0;
    public double max => lookup(65535);
    public double scale { get; init; }
    public IDictionary<string, string> metadata => new Dictionary<string, string>();

    public double lookup(int i)
    {
        return Math.Pow(i, 1.5);
    }
}
