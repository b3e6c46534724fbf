using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF;

/// <summary>
/// Linear counts calibration. With sqroot set, the grey level is squared before scaling.
/// </summary>
public class MolecularDynamicsCal : ICalibration
{
    private readonly double scale;
    private readonly bool sqroot;
    private readonly int maxgrey;

    public MolecularDynamicsCal(int maxgrey, bool sqroot, double scale)
	{
        this.scale = scale;
        this.sqroot = sqroot;
        this.maxgrey = maxgrey;
    }

    public string unit => "COUNTS";
    public double min => 0;
    public double max => lookup(maxgrey);
    public IDictionary<string, string> metadata => new Dictionary<string, string>();

    public double lookup(int i)
    {
        // With sqroot, level 100 at scale 0.5 gives 100*100*0.5 = 5000 counts. Without it, the
        // same level gives 50.
        return (double)i * (sqroot?i:1) * scale;
    }
}

public class MelanieCalibration : ICalibration
{
    // Reads the calibration stored in the tiff tag called MelanieString

    internal static ICalibration fromBytes(byte[] tagbytes, IByteConversion byteOrder)
    {
        // bytes 4-5 = curve type
        // from byte 6: length of text (two bytes for curve type 7, otherwise four bytes)

        uint datalen;
        // Curve type 7 stores a two-byte text length at byte 6. Other types store four bytes
        // there.
        if (byteOrder.ToUInt16(tagbytes, 4) == 7) datalen = byteOrder.ToUInt16(tagbytes, 6);
        else datalen = byteOrder.ToUInt32(tagbytes, 6);

        string data = Encoding.UTF8.GetString(tagbytes);

        // The XML is found by its declaration, and datalen characters are taken from that point.
        int start = data.IndexOf("<?");

        var xml = XElement.Parse(data.Substring(start, (int)datalen));
        return new MelanieCalibration(xml);
    }

    private MelanieCalibration(XElement xml)
    {
        // XmlConvert parses in XML format, so values do not depend on the current culture.
        maxGrayLevel = XmlConvert.ToInt32(xml.Element("Curve").Element("MaxGreyLevel").Value);
        ca = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef1").Value);
        cb = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef2").Value);
        cc = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef3").Value);
        var md = new Dictionary<string, string>();
        traverse(xml, md, ""); 
        metadata = md;
    }

    private static void traverse(XElement xml, Dictionary<string, string> md, string path)
    {
        // Keys are dotted element paths. The root's path is empty, so its children get no leading
        // dot. A parent's Value joins all descendant text, so parents are stored too.
        if (xml.HasElements)
            foreach (var e in xml.Elements())
                traverse(e, md, path + (path.Length<1?"":".") +e.Name);
        if (xml.Value?.Length>0)
        {
            string n = path;
            int i = 1;
            // Repeated paths get a counter: a.b, then a.b1, a.b2.
            while (md.ContainsKey(n))
                n = path + i++;
            md.Add(n, xml.Value);
        }
    }

    public string unit => "OD";
    public double min => lookup(0);
    public double max => lookup(maxGrayLevel > 1 ? (int)maxGrayLevel : 65535);
    public IDictionary<string, string> metadata { get; private set; }
    public double lookup(int i)
    {
        // g is log10 of the remaining fraction. For i=64 and max 256, g = log10(0.75) ≈ -0.125. At
        // or above max it is held at log10(1/256) ≈ -2.408. A max of 1 or less switches to a
        // 16-bit scale of 65535, held the same way at 65535 and above.
        var g = maxGrayLevel > 1 ?
            (i >= maxGrayLevel ?
                Math.Log10(1.0 / maxGrayLevel) :
                Math.Log10(1 - i / maxGrayLevel)) :
            (i >= 65535 ?
                Math.Log10(1.0 / 65535) :
                Math.Log10((65535 - i) / 65535.0));

        // Optical density is a quadratic in g, using Coef1, Coef2 and Coef3 as the coefficients.
        return ca * g * g + cb * g + cc;
    }

    private readonly double maxGrayLevel, ca, cb, cc;
}
