/*
 * Builds small TIFF files byte by byte with `TiffFile`, writes them into one temporary folder and
 * reads them with `IO.read`. The tests check sizes, samples, pixels, multiple pages, metadata,
 * verification, the calibration chosen by tags and failures. One test has ImageSharp write an LZW
 * file. Another writes an `Image` with `IO.write` and reads it back.
 */
using System.Text;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.PixelFormats;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;
using static ImageServer.Tests.TiffFile;

namespace ImageServer.Tests;

public class TiffTests
{
    /// <summary>
    /// Every test shares this folder. Each file name includes the test's parameters, so cases of a
    /// theory don't overwrite each other.
    /// </summary>
    static readonly string dir = Directory.CreateTempSubdirectory().FullName;

    static string file(string name, byte[] bytes)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // 3 wide, 2 high: 16-bit grey in Motorola byte order, 8-bit RGB
    [Theory]
    [InlineData(true, 16, 1)]
    [InlineData(false, 8, 3)]
    public async Task ReadsSizeSamplesAndPixels(bool motorola, int bits, int spp)
    {
        // The 16-bit case has 6 samples, 9000 to 54000, within ushort range. The 8-bit RGB case
        // has 18 samples, 13 to 234, which still fit in a byte. `Uncompressed` derives samples per
        // pixel as 18 / (3 * 2) = 3.
        ushort[] samples = [.. Enumerable.Range(1, 6 * spp).Select(i => (ushort)(i * (bits == 16 ? 9000 : 13)))];
        var img = await IO.read(file($"read{motorola}{bits}.tif", Bytes(motorola, Uncompressed(3, 2, bits, samples))));
        var page = Assert.Single(img.page);
        Assert.Equal(("TIFF", 3, 2, bits, spp), (img.type, page.width, page.height, page.bitsPerSample, page.samplesPerPixel));
        Assert.Equal(samples, page.pixels);
    }

    [Fact]
    public async Task ReadsLzwStrips()
    {
        // 3x2 8-bit grey in two strips of 9-bit codes: Clear 7 258 EOI (258 = 7 7), Clear 7 7 9 EOI
        var tiff = Bytes(false, new Ifd([Long(256, 3), Long(257, 2), Short(258, 8), Short(259, 5), Long(278, 1)],
            (1, [0x80, 0x01, 0xE0, 0x50, 0x10]), (1, [0x80, 0x01, 0xC0, 0xE0, 0x98, 0x08])));
        // Compression 5 is LZW, and RowsPerStrip is 1. Each strip therefore decodes to one 3-pixel
        // row, and the rows are joined in strip order.
        Assert.Equal([7, 7, 7, 7, 7, 9], (await IO.read(file("lzw.tif", tiff))).page[0].pixels);
    }

    [Fact]
    public async Task ReadsLzwPastAFullCodeTable()
    {
        // random bytes fill the 12-bit table within a strip, so the writer clears it
        var random = new Random(1);
        using var gen = new SixLabors.ImageSharp.Image<L8>(512, 64);
        gen.ProcessPixelRows(rows => { for (var y = 0; y < rows.Height; y++) foreach (ref var p in rows.GetRowSpan(y)) p.PackedValue = (byte)random.Next(256); });
        var path = Path.Combine(dir, "lzw-long.tif");
        await gen.SaveAsTiffAsync(path, new TiffEncoder { Compression = TiffCompression.Lzw, BitsPerPixel = TiffBitsPerPixel.Bit8 });
        var pixels = new byte[512 * 64];
        // The pixel bytes are copied row by row and widened to ushort to match `pixels`.
        gen.CopyPixelDataTo(pixels);
        Assert.Equal(pixels.Select(p => (ushort)p), (await IO.read(path)).page[0].pixels);
    }

    [Fact]
    public async Task ReadsEveryPage()
    {
        // The pages differ in size and bit depth. Their pixels must come back in page order.
        var img = await IO.read(file("pages.tif", Bytes(false, Uncompressed(2, 1, 8, [1, 2]), Uncompressed(1, 2, 16, [300, 400]))));
        Assert.Equal([(2, 1, 8), (1, 2, 16)], img.page.Select(p => (p.width, p.height, p.bitsPerSample)));
        Assert.Equal([1, 2, 300, 400], img.page.SelectMany(p => p.pixels));
    }

    [Fact]
    public async Task TagsBecomeMetadata()
    {
        // a repeated id keeps its first value (as Tag.find does), a double lies past its entry,
        // the Azure image info becomes "az-" keys
        var info = "<ImageInfo><MixChannel><Exposure>1.5</Exposure><LightSource>3</LightSource></MixChannel><BinFactor>2</BinFactor></ImageInfo>";
        var page = (await IO.read(file("tags.tif", Bytes(true, Uncompressed(1, 1, 8, [5],
            Ascii(270, "first"), Ascii(270, "second"), Double(50000, 2.5), Undefined(40092, Encoding.UTF8.GetBytes(info))))))).page[0];
        // An ASCII tag comes back as a string without its terminating zero. A double comes back as
        // a `double[]`. Exposure 1.5 becomes "1s500ms".
        Assert.Equal(["first", 2.5, "1s500ms", "628nm (Red LED)", 2],
            [page.metadata["270"], ((double[])page.metadata["50000"])[0], page.metadata["az-Exposure Time"], page.metadata["az-Light Source"], page.metadata["az-Binning"]]);
    }

    [Fact]
    public async Task AttestedFileIsVerified()
    {
        // the key is not in the source, so the attested hash can't match
        var img = await IO.read(file("attested.tif", Bytes(false, Uncompressed(1, 1, 8, [5],
            Ascii(272, "Amersham ImageQuant 800"), Undefined(65280, new byte[32]), Long(65279, 8)))));
        Assert.Equal(Verification.NotVerified, img.cyverification);
    }

    // none: the grey itself; GreyResponseCurve 2*i in hundredths; MelanieOD -log10(1 - i/256), or
    // with a maximum of 1 -log10(1 - i/65535); TL calibration table; Molecular Dynamics .gel:
    // square-root data at scale 1/2
    [Theory]
    [InlineData("none", 128, 128.0)]
    [InlineData("curve", 128, 2.56)]
    [InlineData("melanie", 128, 0.30103)]
    [InlineData("melanie16", 32768, 0.30104)]
    [InlineData("tl", 2, 0.75)]
    [InlineData("gel", 50000, 1.25e9)]
    public async Task TheTagsChooseTheCalibration(string kind, int grey, double expected)
    {
        // `ParseGEL` is static, so setting it also affects any other test that reads files later.
        Mode.ParseGEL = true;
        // Coefficients 0, -1 and 0 with the given maximum grey level produce the -log10 forms
        // listed above.
        var melanie = "<?xml version=\"1.0\"?><M><Curve><MaxGreyLevel>" + (kind == "melanie16" ? 1 : 256) + "</MaxGreyLevel><Parameters><Coef1>0</Coef1><Coef2>-1</Coef2><Coef3>0</Coef3></Parameters></Curve></M>";
        Entry[] tags = kind switch
        {
            "curve" => [Short(291, [.. Enumerable.Range(0, 256).Select(i => (ushort)(2 * i))])],
            "melanie" or "melanie16" => [Undefined(36864, [0, 0, 0, 0, 7, 0, (byte)melanie.Length, 0, .. Encoding.UTF8.GetBytes(melanie)])],
            "tl" => [Ascii(50502, "<calibration><curveType>POLY2</curveType><lookupTable><double>0.25</double><double>0.5</double><double>0.75</double></lookupTable></calibration>")],
            "gel" => [Long(33445, 2), Rational(33446, 1, 2)],
            _ => [],
        };
        // The gel page is 16-bit because grey 50000 needs more than 8 bits. `intensity` is given
        // the grey directly, so the page's pixel value is not used.
        var page = (await IO.read(file(kind + ".tif", Bytes(false, Uncompressed(1, 1, kind == "gel" ? 16 : 8, [0], tags))))).page[0];
        // Traced values: curve 2*128 = 256 hundredths = 2.56. Melanie -log10(1 - 128/256) = log10
        // 2 ≈ 0.30103. The TL table entry at index 2 is 0.75. Gel 50000² × 1/2 = 1.25e9. Values
        // are compared to 5 decimal places.
        Assert.Equal(expected, page.intensity(grey), 5);
    }

    [Fact]
    public async Task WriteThenReadGivesThePixelsAndMetadataBack()
    {
        // The values cover a string and double, ushort, uint and byte arrays. Each must come back
        // with equal contents, including the repeating 1/3.
        Dictionary<string, object> meta = new() { ["270"] = "gel 1", ["282"] = new double[] { 1 / 3.0 }, ["296"] = new ushort[] { 3 },
            ["50000"] = new double[] { -2.5, 0.1 }, ["50001"] = new uint[] { 70000 }, ["50002"] = new byte[] { 1, 2, 3, 4, 5 } };
        var image = new CALTADEX.ImageLib.Image("TIFF", "x.tif", [
            new Page { width = 2, height = 1, bitsPerSample = 8, samplesPerPixel = 3, metadata = meta, pixels = new ushort[] { 1, 2, 3, 250, 251, 252 } },
            new Page { width = 1, height = 2, bitsPerSample = 16, samplesPerPixel = 1, metadata = new(), pixels = new ushort[] { 1000, 65535 } }],
            Verification.NotApplicable);
        var path = Path.Combine(dir, "written.tif");
        await IO.write(image, path);
        var back = await IO.read(path);
        Assert.Equal(image.page.Select(p => (p.width, p.height, p.bitsPerSample, p.samplesPerPixel)), back.page.Select(p => (p.width, p.height, p.bitsPerSample, p.samplesPerPixel)));
        Assert.Equal(image.page.Select(p => p.pixels), back.page.Select(p => p.pixels));
        // Only the first page's metadata is compared. The second page was written with none.
        Assert.All(meta, kv => Assert.Equal(kv.Value, back.page[0].metadata[kv.Key]));
    }

    // not a TIFF at all; a TIFF page without BitsPerSample (1 bit by default, which isn't read)
    [Theory]
    [InlineData("text")]
    [InlineData("nobits")]
    public async Task UnreadableFileEndsInTiffReadException(string kind)
    {
        var bytes = kind == "text" ? "not a TIFF"u8.ToArray() : Bytes(false, new Ifd([Long(256, 1), Long(257, 1)], (1, [255])));
        // Both cases go through `GeneralIO.open` and are expected to end in a `TiffReadException`.
        await Assert.ThrowsAsync<TiffReadException>(() => GeneralIO.open(file(kind + ".tif", bytes)));
    }
}
