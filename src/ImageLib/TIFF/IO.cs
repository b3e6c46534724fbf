/*
 * Reads TIFF files into an Image of Pages and writes Images back as TIFF. Reading follows the
 * chain of IFDs and turns each 12-byte entry into a Tag. It then builds a Page from the tags
 * (size, millimetre scale, metadata), decodes its strips into 16-bit pixel values and picks a
 * calibration from the first tag family present. Writing lays out each page as its pixel data
 * followed by its IFD, patching the previous next-IFD offset so the pages form a chain.
 * Mode.ParseGEL is process-wide state that decides whether Molecular Dynamics tags count when
 * reading.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Azure.Image.Processing;
using CALTADEX.ImageLib.Cytiva;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF;
/// <summary>
/// Global switch read by IO.calibration: only while it is true can a Molecular Dynamics tag choose
/// the calibration.
/// </summary>
public static class Mode
{
    public static bool ParseGEL { get; set; }
}
public static class TiffTypeSize
{
    /// <summary>
    /// Bytes per single value of a TIFF field type, used to decide whether an entry's values fit
    /// inline; unlisted types give 0.
    /// </summary>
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
    /// <summary>
    /// Absent size tags give 0, an absent SamplesPerPixel gives 1 and an absent BitsPerSample gives
    /// 1.
    /// </summary>
    public static Page PageFromTags(string name, Tag[] tags)
    {
        var bitsPerSampleTag = Tag.find(tags, TagID.BitsPerSample);
        // BitsPerSample may hold one value per sample; only the first is kept, or the integer
        // value when the tag has no word array.
        var page = new Page()
        {
            name = name,
            width = (int)(Tag.find(tags, TagID.ImageWidth)?.intValue ?? 0),
            height = (int)(Tag.find(tags, TagID.ImageLength)?.intValue ?? 0),
            samplesPerPixel = (int)(Tag.find(tags, TagID.SamplesPerPixel)?.intValue ?? 1),
            bitsPerSample = (int)(bitsPerSampleTag == null ? 1 : bitsPerSampleTag.wordArrayValue == null ? bitsPerSampleTag.intValue : bitsPerSampleTag.wordArrayValue[0])
        };

        var resUnit = Tag.find(tags, TagID.ResolutionUnit);

        // mmscale is millimetres per pixel; -1 marks an unknown scale when there is no unit or it
        // is neither inch (2) nor centimetre (3).
        if (resUnit == null)
        {
            page.mmscalex = page.mmscaley = -1;
        }
        else if (resUnit.intValue == 2)
        {
            // Inch unit: 25.4 mm divided by pixels per inch, so 300 dpi gives about 0.0847 mm per
            // pixel; a missing resolution counts as 1.
            page.mmscalex = 1 / (Tag.find(tags, TagID.XResolution)?.rationalValue ?? 1d) * 25.4;
            page.mmscaley = 1 / (Tag.find(tags, TagID.YResolution)?.rationalValue ?? 1d) * 25.4;
        }
        else if (resUnit.intValue == 3)
        {
            // Centimetre unit: 10 mm divided by pixels per centimetre, so 100 gives 0.1 mm.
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
            // A dictionary-valued tag, such as the one readPage builds from image info XML,
            // spreads its entries as separate keys and Add throws on a key already present; plain
            // tags use TryAdd, so the first tag with a given id wins.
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
    /// <summary>
    /// The value at the top of the 16-bit range: 65535^1.5 is about 16.78 million, times scale.
    /// </summary>
    public double max => lookup(65535);
    public double scale { get; init; }
    /// <summary>
    /// A new empty dictionary on every read.
    /// </summary>
    public IDictionary<string, string> metadata => new Dictionary<string, string>();

    public double lookup(int i)
    {
        // Power-law response: i = 100 with scale 1 gives 100^1.5 = 1000.
        return Math.Pow(i, 1.5) * scale;
    }
}
public static class IO
{
    /// <summary>
    /// Read every page (IFD) of a TIFF file in either byte order: strips, uncompressed or LZW, 8 or 16 bits per sample
    /// </summary>
    public static async Task<Image> read(string path)
    {
        var b = await File.ReadAllBytesAsync(path);
        // The first two bytes choose the byte order ("II" little-endian, "MM" big-endian); a file
        // under 8 bytes is rejected with the same error as a wrong magic number.
        IByteConversion o = b.Length < 8 ? null : b[0] == 'I' && b[1] == 'I' ? ByteOrdering.Intel : b[0] == 'M' && b[1] == 'M' ? ByteOrdering.Motorola : null;
        if (o == null || o.ToUInt16(b, 2) != 42)
            throw new TiffReadException("Not a TIFF file");

        var pages = new List<Page>();
        // Each IFD is a 2-byte entry count, 12 bytes per entry, then the 4-byte offset of the next
        // IFD; an IFD at 8 with 10 entries has its next offset at 8 + 2 + 120 = 130, and an offset
        // of 0 ends the chain.
        for (var ifd = (int)o.ToUInt32(b, 4); ifd != 0; ifd = (int)o.ToUInt32(b, ifd + 2 + 12 * o.ToUInt16(b, ifd)))
            pages.Add(readPage(b, o, ifd, path));
        return new Image("TIFF", path, [.. pages], CytivaHash.verify(pages[0], path));
    }

    private static Page readPage(byte[] b, IByteConversion o, int ifd, string path)
    {
        Tag[] tags = [.. Enumerable.Range(0, o.ToUInt16(b, ifd)).Select(i => readTag(b, o, ifd + 2 + 12 * i))];
        if (Tag.find(tags, TagID.AzureImageInfo) is Tag az)
        {
            // the image info becomes "az-" metadata through a dictionary-valued tag
            var xml = XElement.Parse(text(az));
            var md = new Dictionary<string, object>();
            // The root name given to XmlSerializer comes from the parsed element, so
            // deserialization accepts whatever root name the XML uses.
            Formatting_AIS.populate((ImageInfoAIS)new XmlSerializer(typeof(ImageInfoAIS), new XmlRootAttribute(xml.Name.LocalName)).Deserialize(xml.CreateReader()), md);
            // The original tag stays in the array; the new one is appended with the populated
            // dictionary as its value.
            tags = [.. tags, new Tag(TagID.AzureImageInfo, md)];
        }
        // Order matters: readPixels needs the width, height and sample layout set here, and
        // calibration reads the page's grey range.
        var page = TiffPage.PageFromTags(Path.GetFileNameWithoutExtension(path), tags);
        page.filepath = path;
        page.pixels = readPixels(b, o, tags, page);
        page.calibration = calibration(tags, o, page);
        return page;
    }

    private static Tag readTag(byte[] b, IByteConversion o, int at)
    {
        // Entry layout: tag id (2 bytes), field type (2), value count (4), then the value itself
        // if it fits in 4 bytes, else its file offset.
        var type = (TiffType)o.ToUInt16(b, at + 2);
        var n = (int)o.ToUInt32(b, at + 4);
        var size = n * TiffTypeSize.forType(type);
        // Three word values take 6 bytes, so the last field is read as an offset; two words (4
        // bytes) sit inline at at + 8.
        var v = size <= 4 ? at + 8 : (int)o.ToUInt32(b, at + 8);
        // Rationals become numerator/denominator doubles, signed and float types widen to double,
        // and double bytes are reversed for big-endian files; unlisted types, unsigned bytes
        // included, stay as the raw byte slice.
        return new Tag(o.ToUInt16(b, at), type switch
        {
            TiffType.ascii => Encoding.UTF8.GetString(b, v, n).TrimEnd('\0'),
            TiffType.word => values(n, i => o.ToUInt16(b, v + 2 * i)),
            TiffType.dword => values(n, i => o.ToUInt32(b, v + 4 * i)),
            TiffType.rational => values(n, i => o.ToUInt32(b, v + 8 * i) / (double)o.ToUInt32(b, v + 8 * i + 4)),
            TiffType.signedrational => values(n, i => o.ToInt32(b, v + 8 * i) / (double)o.ToInt32(b, v + 8 * i + 4)),
            TiffType.signedbyte => values(n, i => (double)o.ToSByte(b, v + i)),
            TiffType.signedshort => values(n, i => (double)o.ToInt16(b, v + 2 * i)),
            TiffType.signedlong => values(n, i => (double)o.ToInt32(b, v + 4 * i)),
            TiffType.ffloat => values(n, i => (double)BitConverter.Int32BitsToSingle(o.ToInt32(b, v + 4 * i))),
            TiffType.fdouble => values(n, i => BitConverter.ToDouble(o is IntelValues ? b[(v + 8 * i)..(v + 8 * i + 8)] : [.. b[(v + 8 * i)..(v + 8 * i + 8)].Reverse()])),
            _ => b[v..(v + size)],
        });
    }

    private static T[] values<T>(int n, Func<int, T> at) => [.. Enumerable.Range(0, n).Select(at)];

    /// <summary>
    /// A tag's text, stored as ASCII or as raw bytes decoded as UTF-8, without trailing NULs.
    /// </summary>
    private static string text(Tag t) => (t.value as string ?? Encoding.UTF8.GetString(t.byteArrayValue)).TrimEnd('\0');

    private static ushort[] readPixels(byte[] b, IByteConversion o, Tag[] tags, Page page)
    {
        // Compression defaults to 1 (none) when the tag is absent; 5 is LZW.
        var compression = Tag.find(tags, TagID.Compression)?.intValue ?? 1;
        if (page.bitsPerSample != 8 && page.bitsPerSample != 16)
            throw new TiffReadException($"{page.bitsPerSample} bits per sample are not supported");
        if (compression != 1 && compression != 5)
            throw new TiffReadException($"Compression {compression} is not supported");

        // integerArray yields an accessor by index plus the entry count, so offset(i) and count(i)
        // give each strip's position and stored length.
        var (offset, strips) = Tag.find(tags, TagID.StripOffsets)?.integerArray() ?? throw new TiffReadException("The page has no strips");
        var (count, _) = Tag.find(tags, TagID.StripByteCounts).integerArray();
        // Decoded size in bytes: a 100 x 50 single-sample 16-bit page needs 100*50*1*16/8 = 10000.
        var raw = new byte[page.width * page.height * page.samplesPerPixel * page.bitsPerSample / 8];
        // Strips fill consecutive parts of raw in order; the loop stops once raw is full, and if
        // the strips supply less the rest stays zero.
        for (int i = 0, at = 0; i < strips && at < raw.Length; i++)
        {
            Stream strip = new MemoryStream(b, (int)offset(i), (int)count(i));
            if (compression == 5)
                strip = new LZW(strip);
            // With throwOnEndOfStream false, ReadAtLeast returns what the strip yields up to the
            // space left, so a long strip cannot overrun raw.
            at += strip.ReadAtLeast(raw.AsSpan(at), raw.Length - at, false);
        }
        // 8-bit samples widen one per byte; 16-bit samples are byte pairs in the file's order,
        // giving raw.Length / 2 values.
        return page.bitsPerSample == 8 ? [.. raw.Select(x => (ushort)x)] : values(raw.Length / 2, i => o.ToUInt16(raw, 2 * i));
    }

    /// <summary>
    /// The calibration the page's tags select, else the identity over the page's grey range
    /// </summary>
    private static ICalibration calibration(Tag[] tags, IByteConversion o, Page page)
    {
        Tag t(TagID id) => Tag.find(tags, id);
        // First match wins: Molecular Dynamics (only with Mode.ParseGEL), Melanie, TL (the 2021
        // tag before the 2019 one), then a grey response curve.
        if (Mode.ParseGEL && t(TagID.MolecularDynamicsFileTag) is Tag md)
            return new MolecularDynamicsCal(page.greyUpperBound, md.intValue == 2, t(TagID.MolecularDynamicsScalePixel).rationalValue);
        if (t(TagID.MelanieOD) is Tag melanie)
            return MelanieCalibration.fromBytes(melanie.byteArrayValue, o);
        if ((t(TagID.TL_CALIBRATION_2021) ?? t(TagID.TL_CALIBRATION_2019)) is Tag tl)
            return TLTiffCalibration.fromBytes(Encoding.UTF8.GetBytes(text(tl)));
        if (t(TagID.GreyResponseCurve) is Tag curve)
            return new LookupCal([.. curve.wordArrayValue.Select(v => v / Math.Pow(10, t(TagID.GreyResponseUnit)?.intValue ?? 2))]);
        return new ZeroCal(page.greyUpperBound);
    }

    /// <summary>
    /// Write every page, uncompressed in one strip, in Intel byte order, with the tags of its metadata
    /// </summary>
    public static async Task write(Image image, string path)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // "II" marks little-endian order and '*' is the byte 42 that read checks as the magic
        // number.
        w.Write("II*\0"u8);
        // link holds where the next offset to patch lives: first the header's IFD offset at byte
        // 4, then each page's next-IFD field.
        var link = ms.Position;
        w.Write(0u);
        foreach (var page in image.page)
        {
            // 8-bit pages keep only the low byte of each pixel; other depths write the raw bytes
            // of the ushort array.
            byte[] data = page.bitsPerSample == 8 ? [.. page.pixels.Select(p => (byte)p)] : MemoryMarshal.AsBytes<ushort>(page.pixels.ToArray()).ToArray();
            // Sorted so the IFD entries come out in ascending tag order.
            var tags = new SortedDictionary<ushort, object>();
            // Only metadata whose key parses as a 16-bit tag number and whose value encode can
            // handle is written back.
            foreach (var (key, value) in page.metadata)
                if (ushort.TryParse(key, out var id) && value is byte[] or ushort[] or uint[] or string or double[])
                    tags[id] = value;
            // Used only when metadata lacks it: fewer than 3 samples gives 1 (black is zero),
            // otherwise 2 (RGB).
            tags.TryAdd((ushort)TagID.PhotometricInterpretation, new ushort[] { (ushort)(page.samplesPerPixel < 3 ? 1 : 2) });
            // These structural tags replace metadata values with the same ids; StripOffsets is the
            // current position because the pixel data is written next.
            foreach (var (id, value) in new (TagID, object)[] {
                (TagID.ImageWidth, new uint[] { (uint)page.width }), (TagID.ImageLength, new uint[] { (uint)page.height }),
                (TagID.BitsPerSample, Enumerable.Repeat((ushort)page.bitsPerSample, page.samplesPerPixel).ToArray()),
                (TagID.Compression, new ushort[] { 1 }), (TagID.SamplesPerPixel, new ushort[] { (ushort)page.samplesPerPixel }),
                (TagID.StripOffsets, new uint[] { (uint)ms.Position }), (TagID.RowsPerStrip, new uint[] { (uint)page.height }),
                (TagID.StripByteCounts, new uint[] { (uint)data.Length }) })
                tags[(ushort)id] = value;
            w.Write(data);
            // Pads to an even offset so the IFD starts on a word boundary.
            if (ms.Position % 2 == 1)
                w.Write((byte)0);

            // Writes this IFD's offset into the field remembered by link, then returns to write
            // the IFD here.
            var ifd = (uint)ms.Position;
            ms.Position = link;
            w.Write(ifd);
            ms.Position = ifd;
            var outside = new List<byte>();
            w.Write((ushort)tags.Count);
            foreach (var (id, value) in tags)
            {
                var (type, n, bytes) = encode(value);
                w.Write(id);
                w.Write((ushort)type);
                w.Write((uint)n);
                // Short values sit left-aligned in the 4-byte field, padded with zeros.
                if (bytes.Length <= 4)
                    w.Write([.. bytes, .. new byte[4 - bytes.Length]]);
                else
                {
                    // values longer than 4 bytes follow the IFD, each at a word boundary
                    w.Write((uint)(ifd + 6 + 12 * tags.Count + outside.Count));
                    outside.AddRange(bytes);
                    if (outside.Count % 2 == 1)
                        outside.Add(0);
                }
            }
            // Written as 0, which ends the chain unless a later page patches it.
            link = ms.Position;
            w.Write(0u);
            w.Write([.. outside]);
        }
        await File.WriteAllBytesAsync(path, ms.ToArray());
    }

    /// <summary>
    /// Strings count their UTF-8 bytes plus a closing NUL; a double array with any negative entry
    /// becomes signed rationals capped at int.MaxValue, else unsigned rationals up to
    /// uint.MaxValue; any other value is taken as a byte array of undefined type.
    /// </summary>
    private static (TiffType, int, byte[]) encode(object value) => value switch
    {
        string s => (TiffType.ascii, Encoding.UTF8.GetByteCount(s) + 1, [.. Encoding.UTF8.GetBytes(s), 0]),
        ushort[] s => (TiffType.word, s.Length, MemoryMarshal.AsBytes<ushort>(s).ToArray()),
        uint[] u => (TiffType.dword, u.Length, MemoryMarshal.AsBytes<uint>(u).ToArray()),
        double[] d when d.Any(x => x < 0) => (TiffType.signedrational, d.Length, [.. d.SelectMany(x => rational(x, int.MaxValue))]),
        double[] d => (TiffType.rational, d.Length, [.. d.SelectMany(x => rational(x, uint.MaxValue))]),
        _ => (TiffType.undefine, ((byte[])value).Length, (byte[])value),
    };

    /// <summary>
    /// The continued fraction of v, up to where it equals v or its terms outgrow max
    /// </summary>
    private static byte[] rational(double v, double max)
    {
        // h and k hold the last two numerators and denominators of the convergents, seeded so
        // h1/k1 starts as 1/0, which never equals the target.
        double h0 = 0, h1 = 1, k0 = 1, k1 = 0, x = Math.Abs(v);
        // For 2.5 the first term 2 gives 2/1, then x = 1/0.5 = 2 gives 5/2, which equals 2.5 and
        // ends the loop; 0 ends after one step as 0/1.
        for (int i = 0; i < 64 && h1 / k1 != Math.Abs(v); i++, x = 1 / (x - Math.Floor(x)))
        {
            var a = Math.Floor(x);
            // Stops before a convergent whose numerator or denominator would exceed max, keeping
            // the last one that fit.
            if (a * h1 + h0 > max || a * k1 + k0 > max)
                break;
            (h0, h1, k0, k1) = (h1, a * h1 + h0, k1, a * k1 + k0);
        }
        // The numerator carries the sign as two's-complement bits stored as uint, followed by the
        // denominator.
        return [.. BitConverter.GetBytes((uint)(long)(v < 0 ? -h1 : h1)), .. BitConverter.GetBytes((uint)k1)];
    }
}
