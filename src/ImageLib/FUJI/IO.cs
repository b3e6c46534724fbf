/*
 * Loads Fuji scanner images, each a raw .img pixel file paired with a line-oriented .inf header,
 * either singly or from a list file naming several. read parses the .inf, reads 8-bit pixels in
 * chunks or 16-bit big-endian pixels in one buffer, attaches an LAU or PSL calibration chosen by
 * the header's first line, and wraps the pixels in a single-page Image. FujiHeader holds the
 * parsed fields and exposes them, plus key=value pairs from the header's tail, as a metadata
 * dictionary. Both calibrations read resolution, sensitivity, latitude and bit depth from that
 * header, so it must be fully parsed before one is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;
using Internal = CALTADEX.ImageLib;

namespace CALTADEX.ImageLib.FUJI
{
    /// <summary>
    /// Holds the parsed .inf header. width, height and bitsPerSample size the pixel buffer, and
    /// resolution, sensitivity and latitude feed the calibration lookups.
    /// </summary>
    public class FujiHeader : IPage
    {
        //common metadata
        public string header { get; set; }
        /// <summary>
        /// Holds everything after the fixed header lines as raw text; it is split into key=value
        /// entries only when metadata is read.
        /// </summary>
        public string trailingLines { get; set; }
        public string software { get; set; }
        public string originalImageHash { get; set; }
        public string originalImageKey { get; set; }

        ///used
        public uint resolutionX { get; set; }
        public uint resolutionY { get; set; }
        public uint sensitivity { get; set; }
        public uint latitude { get; set; }
        public uint dateTime2 { get; set; }
        public string dateTime1 { get; set; }

        public string readerType { get; set; }
        public string comment { get; set; }
        public string filter { get; set; }
        public string wavelength { get; set; }

        public string name { get; set; }
        public uint bitsPerSample { get; set; }
        public uint width { get; set; }
        public uint height { get; set; }
        public uint samplesPerPixel => 1;

        public ICalibration calibration { get; set; }
        /// <summary>
        /// Resolution divided by 1000, so a resolutionX of 100 gives 0.1.
        /// </summary>
        public double mmscalex { get => resolutionX / 1000.0; }
        public double mmscaley { get => resolutionY / 1000.0; }

        /// <summary>
        /// read first sets this to 2^bitsPerSample − 1; the 8-bit path then replaces it with the
        /// calibrated maximum.
        /// </summary>
        public double maxValue { get; set; }
        /// <summary>
        /// maintained as a dictionary, and not a derived property for compatibility with the Image type
        /// </summary>
        public Dictionary<string, object> metadata
        {
            // Builds a new dictionary on every get, so a caller that stores the result holds its
            // own copy; read adds "fuji" to the page's copy without touching the header.
            get
            {
                var d = new Dictionary<string, object>() {
                    {"software",software },
                    {"originalImageHash",originalImageHash },
                    {"originalImageKey",originalImageKey },
                    {"resolutionX",resolutionX },
                    {"resolutionY",resolutionY },
                    {"sensitivity",sensitivity },
                    {"dateTime2",dateTime2 },
                    {"dateTime1",dateTime1 },
                    {"readerType",readerType },
                    {"comment",comment },
                    {"filter",filter },
                    {"wavelength",wavelength },
                    {"name",name }
                };
                // Each trailing line with exactly one '=' becomes an entry with carriage returns
                // stripped, so "Gain=3\r" yields key "Gain" and value "3". Lines with no '=' or
                // with several are skipped. A key that repeats another trailing key, or one of the
                // fixed keys above, makes Add throw ArgumentException.
                foreach (var l in trailingLines.Split('\n'))
                {
                    var ss = l.Split('=');
                    if (ss.Length == 2)
                    {
                        d.Add(ss[0].Replace("\r", ""), ss[1].Replace("\r", ""));
                    }
                }
                return d;
            }
        }
        IDictionary<string, object> IPage.metadata => metadata;
        /// <summary>
        /// Only read's 8-bit path assigns this; it maps x, y to the calibrated value of the stored
        /// grey level.
        /// </summary>
        public Func<int, int, double> getpixel { get; set; }
        /// <summary>
        /// Ignores a and forwards x, y to getpixel.
        /// </summary>
        public double pixel(int x, int y, int a)
        {
            return getpixel(x, y);
        }
    }

    /// <summary>
    /// Maps grey level i to constScale · 10^(latitude · (i/2^bitsPerSample − 0.5)), where
    /// constScale = (resX/100)·(resY/100)·(100/sensitivity). With resolution 100×100, sensitivity
    /// 1000, latitude 5 and 16 bits, constScale is 0.1, and grey 32768 gives 0.1 · 10^0 = 0.1.
    /// </summary>
    public class FujiLAUCalibration : ICalibration
    {
        private readonly FujiHeader hdr;
        private readonly double constScale;
        private readonly double pd;
        /// <summary>
        /// min and max are the lookups of the given grey bounds, so they span only the range the
        /// caller passes. The header's numeric fields are read here and must already be set.
        /// </summary>
        public FujiLAUCalibration(FujiHeader page, int mingrey, int maxgrey)
        {
            this.hdr = page;
            //conversion from silver halide density(LAU) = 10,000 log10((grey/pixel-depth-1/2) * scaleFactor), where 
            //scale factor = ResX/100 * ResY/100 * 100/sensitivity

            double dotperhundred = hdr.resolutionX / 100.0; //another option would be to divide by hdr.latitude or by 102.22 per spec
            double dotperhundredy = hdr.resolutionY / 100.0;
            double sensitivity = 100.0 / hdr.sensitivity;
            constScale = dotperhundred * dotperhundredy * sensitivity; // units are LAU

            // Holds 2^bitsPerSample as a double, so i / pd divides in floating point. At 8 bits pd
            // is 256, and grey 128 gives an exponent of 0.
            pd = Math.Pow(2, hdr.bitsPerSample); //pixel depth
            this.min = lookup(mingrey);
            this.max = lookup(maxgrey);

        }

        public double min { get; private set; }

        public double max { get; private set; }

        public string unit => "LAU";

        public IDictionary<string, string> metadata
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }
        public double lookup(int i)
        {

            return constScale * Math.Pow(10, hdr.latitude * ((i / pd) - 0.5));
        }
    }

    /// <summary>
    /// Uses the same exponential lookup as the LAU class, but with a sensitivity factor of
    /// 4000/sensitivity. With the example header (100×100, sensitivity 1000), constScale is 4, so
    /// every value is 40 times the LAU result.
    /// </summary>
    public class FujiPSLCalibration : ICalibration
    {
        private readonly FujiHeader hdr;
        private readonly double constScale;
        private readonly double pd;
        public FujiPSLCalibration(FujiHeader page, int mingrey, int maxgrey)
        {
            this.hdr = page;
            //conversion from silver halide density(LAU) = 10,000 log10((grey/pixel-depth-1/2) * scaleFactor), where 
            //scale factor = ResX/100 * ResY/100 * 100/sensitivity

            double res_x = hdr.resolutionX / 100.0; //another option would be to divide by hdr.latitude or by 102.22 per spec
            double res_y = hdr.resolutionY / 100.0;
            double sensitivity = 4000.0 / hdr.sensitivity;
            constScale = res_x * res_y * sensitivity; // units are PSL
            pd = Math.Pow(2, hdr.bitsPerSample); //pixel depth
            this.min = lookup(mingrey);
            this.max = lookup(maxgrey);


        }

        public double min { get; private set; }

        public double max { get; private set; }

        public string unit => "PSL";

        public IDictionary<string, string> metadata
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }
        public double lookup(int i)
        {

            return constScale * Math.Pow(10, hdr.latitude * ((i / pd) - 0.5));
        }
    }

    public static class IO
    {

        /// <summary>
        /// Treats each line of the list file as a base name in the same folder, so "gel1" reads
        /// dir/gel1.img with dir/gel1.inf. Names whose .img is missing are skipped silently, so an
        /// empty or fully unmatched list yields an Image with no pages. Files are read one after
        /// another in list order.
        /// </summary>
        public static async Task<Internal.Image> readSet(string path)
        {
            string basename = Path.GetDirectoryName(path);
            using var r = new StreamReader(path);

            var l = await r.ReadLineAsync();
            var imgs = new List<Internal.Page>();
            while (l != null)
            {
                var imgpath = Path.Combine(basename, l + ".img");
                if (File.Exists(imgpath))
                {
                    var img = await read(imgpath);
                    // Only the first page is kept; read always builds exactly one.
                    img.page[0].name = Path.GetFileNameWithoutExtension(imgpath);
                    imgs.Add(img.page[0]);
                }
                l = await r.ReadLineAsync();
            }
            return new Internal.Image("FUJI", path, [.. imgs], Verification.NotApplicable);
        }

        /// <summary>
        /// Needs the .inf beside the .img, so "scans/a.img" opens "scans/a.inf". The .inf's first
        /// line selects the header kind and must be FLA_IMAGE_FILE or BAS_IMAGE_FILE, or readHeader
        /// throws NotSupportedException.
        /// </summary>
        public static async Task<Internal.Image> read(string path)
        {
            var ipath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)) + ".inf";
            using var hinfstream = new StreamReader(ipath!);

            var hdr = await readHeader(await hinfstream.ReadLineAsync(), hinfstream);

            // Gives 255 for 8 bits and 65535 for 16 bits.
            hdr.maxValue = Math.Pow(2, hdr.bitsPerSample) - 1;
            using var imgstream = File.OpenRead(path);
            var pixels = new ushort[1];
            ICalibration calibration;

            // 8-bit pixels are widened to ushort, one byte per pixel. Every other depth falls
            // through to the path below, which reads two bytes per pixel.
            if (hdr.bitsPerSample == 8)
            {
                //buffer
                var chunkl = 4194304;
                var buffer = new byte[chunkl];
                // checked makes a width × height beyond int range throw OverflowException instead
                // of allocating a wrong size.
                pixels = new ushort[checked((int)((ulong)hdr.width * hdr.height))];
                var nread = 0;
                // Each pass reads at most the remaining pixel count, so bytes past width × height
                // are ignored. If the file ends early the loop stops and the unfilled pixels stay
                // 0.
                while(nread < pixels.Length)
                {
                    var tread = await imgstream.ReadAsync(buffer, 0, Math.Min(chunkl, pixels.Length - nread));
                    if (tread == 0)
                    {
                        break;
                    }
                    for (int i = 0; i < tread; i++)
                    {
                        pixels[nread + i] = buffer[i];
                    }
                    nread += tread;
                }

                // Calibrates over the observed grey range, so min and max match the data. An empty
                // image (width or height 0) makes Min throw InvalidOperationException.
                calibration = fujiCalibration(hdr, pixels.Min(), pixels.Max());
                hdr.calibration = calibration;
                hdr.maxValue = hdr.calibration.max;
                // Uses a row-major index: pixel (3, 2) in a 100-wide image is element 2·100 + 3 =
                // 203.
                hdr.getpixel = (x,y) => hdr.calibration.lookup(pixels[y * hdr.width + x]);
                var fimg2 = new Internal.Page() {
                    bitsPerSample = 8,
                    calibration = calibration,
                    height = (int)hdr.height,
                    metadata = hdr.metadata,
                    mmscalex = hdr.mmscalex,
                    mmscaley = hdr.mmscaley,
                    name = hdr.name,
                    filepath = path,
                    pixels = pixels,
                    samplesPerPixel = 1,
                    width = (int)hdr.width
                };
                // Adds to the page's own metadata copy, not to the header.
                fimg2.metadata.Add("fuji", 1);
                var img = new Internal.Image("FUJI", path, [fimg2], Verification.NotApplicable);

                return img;
            }

            // The pixel count is a ulong so width × height cannot wrap; the checked byte count
            // below throws if doubling it overflows.
            var len = (ulong)hdr.width * hdr.height;
            pixels = new ushort[len];
            var pixelBytes = new byte[checked(len * 2)];

            await imgstream.ReadAsync(pixelBytes, 0, pixelBytes.Length);

            for (ulong i = 0; i < len; i++)
            {
                // Reads big-endian pairs: bytes 0x12, 0x34 at offset 2i give 0x1234.
                pixels[i] = CALTADEX.ImageLib.TIFF.Internal.ByteOrdering.Motorola.ToUInt16(pixelBytes, (int)(i*2));
            }

            // Unlike the 8-bit path, the calibration bounds here are the full 16-bit range rather
            // than the observed values, and the header's calibration and getpixel are left unset.
            var min = 0;
            var max = 0xFFFF;

            calibration = fujiCalibration(hdr, min, max);
            
            var fimg = new Internal.Page()
            {
                bitsPerSample = 16,
                calibration = calibration,
                height = (int)hdr.height,
                metadata = hdr.metadata,
                mmscalex = hdr.mmscalex,
                mmscaley = hdr.mmscaley,
                name = hdr.name,
                filepath = path,
                pixels = pixels,
                samplesPerPixel = 1,
                width = (int)hdr.width
            };
            fimg.metadata.Add("fuji", 1);
            return new Internal.Image("FUJI", path, [fimg], Verification.NotApplicable);

        }


        /// <summary>
        /// Chooses by the header's first line: FLA gives LAU and BAS gives PSL. readHeader accepts
        /// only these two kinds, so read never reaches the null return.
        /// </summary>
        private static ICalibration fujiCalibration(FujiHeader hdr, int min, int max)
        {
            if (hdr.header == "FLA_IMAGE_FILE")
            {
                return new FujiLAUCalibration(hdr, min, max);
            }
            if (hdr.header == "BAS_IMAGE_FILE")
            {
                return new FujiPSLCalibration(hdr, min, max);
            }
            return null;
        }

        /// <summary>
        /// Both accepted kinds share one line layout, and readFLAHeader parses them with the kind
        /// kept in header.
        /// </summary>
        private static async Task<FujiHeader> readHeader(string kind, StreamReader r)
        {
            switch (kind)
            {
                case "FLA_IMAGE_FILE":
                    return await readFLAHeader("FLA_IMAGE_FILE", r);
                case "BAS_IMAGE_FILE":
                    return await readFLAHeader("BAS_IMAGE_FILE", r); //scanner image is same as standard image
                default:
                    break;
            }
            throw new NotSupportedException("unsupported IMG type: " + kind);
        }

        /// <summary>
        /// Reads a fixed sequence of lines by position: the name, one skipped line, then
        /// resolutionX, resolutionY, bitsPerSample, width, height, sensitivity and latitude as
        /// unsigned integers. XmlConvert throws FormatException on a non-numeric or negative line.
        /// Nothing checks line labels, so the order here must match the file exactly.
        /// </summary>
        private static async Task<FujiHeader> readFLAHeader (string kind, StreamReader r)
        {
            var hdr = new FujiHeader() { header = kind };
            string l;
            hdr.name = await r.ReadLineAsync();
            await r.ReadLineAsync();
            l = await r.ReadLineAsync();
            //line 3
            hdr.resolutionX = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //4
            hdr.resolutionY = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //5
            hdr.bitsPerSample = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //6
            hdr.width = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //7
            hdr.height = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //8
            hdr.sensitivity = XmlConvert.ToUInt32(l);
            l = await r.ReadLineAsync();
            //9
            hdr.latitude = XmlConvert.ToUInt32(l);
            // dateTime1 is kept as text, while the next line is parsed as an unsigned integer into
            // dateTime2.
            hdr.dateTime1 = await r.ReadLineAsync();
            l = await r.ReadLineAsync();
            //11
            hdr.dateTime2 = XmlConvert.ToUInt32(l);
            await r.ReadLineAsync();
            hdr.readerType = await r.ReadLineAsync();
            hdr.comment = await r.ReadLineAsync();
            hdr.filter = await r.ReadLineAsync();
            // When the filter line is the "*** more info ***" marker, filter and wavelength become
            // "Not Specified" and no extra line is consumed. Otherwise one line after the filter
            // is skipped, which shifts where the trailing section starts.
            if (hdr.filter == "*** more info ***")
            {
                hdr.filter = hdr.wavelength = "Not Specified";
            }
            else
            {
                await r.ReadLineAsync();
            }
            await r.ReadLineAsync(); //17
            // Reads the rest of the stream synchronously and keeps it as trailingLines for the
            // metadata parser.
            hdr.trailingLines = r.ReadToEnd();
            return hdr;
        }


    }
}
