/*
 * Defines the shared image abstractions and a row cache over them. An IImage lists its pages and,
 * through visit, asynchronously delivers ImageChunk objects, each a view of a raw pixel buffer at
 * a rectangle; Compond merges several images by routing each page to the image that owns it.
 * VirtualImage calls visit to fill its chunk list and finds cached chunks by page and row.
 * VirtualImageIterator walks one page through a VirtualImage, remembering the last chunk it used.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using CALTADEX.f;
using CALTADEX.ImageLib.Cytiva;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace CALTADEX.ImageLib
{
    public class ImageChunk
    {
        /// <summary>
        /// Chooses the sample reader once, from the buffer's element type and whether the page has
        /// a calibration: byte and ushort values go through calibration.lookup when one exists,
        /// double values never do, and any other buffer type throws NotSupportedException.
        /// </summary>
        internal ImageChunk(IPage page, CALTADEX.f.Recti pos, object rawPixelBuffer, uint offset, uint pixelstride, uint rowstride)
        {
            this.pos = pos;
            this.page = page;
            this.rawPixelBuffer = rawPixelBuffer;
            this.pixelstride = pixelstride;
            this.rowstride = rowstride;
            this.offset = offset;
            if (page.calibration != null && rawPixelBuffer is byte[])
                this.pixel = bytePixelCalibrated;
            else if (rawPixelBuffer is byte[])
                this.pixel = bytePixel;
            else if (page.calibration != null && rawPixelBuffer is ushort[])
                this.pixel = shortPixelCalibrated;
            else if (rawPixelBuffer is ushort[])
                this.pixel = shortPixel;
            else if (rawPixelBuffer is double[])
                this.pixel = realPixel;
            else throw new NotSupportedException("Unsupported pixel format"); // leaky abstraction
        }
        public Recti pos { get; }
        public IPage page { get; }
        public object rawPixelBuffer { get; }

        /// <summary>
        /// Takes a flat index into rawPixelBuffer and returns that sample as a double.
        /// </summary>
        public Func<uint, double> pixel { get; private set; }

        /// <summary>
        /// x and y are relative to the chunk's origin; e.g. offset 3870, rowstride 1920,
        /// pixelstride 3, x 1, y 2 and sample 2 read index 3870+3840+3+2 = 7715.
        /// </summary>
        public double pixelXY(uint x, uint y, uint sample = 0)
        {
            return pixel(offset + y * rowstride + x * pixelstride + sample);
        }

        private uint offset { get; }
        private uint pixelstride { get; }
        private uint rowstride { get; }

        private double bytePixel(uint index) { return ((byte[])rawPixelBuffer)[index]; }
        private double bytePixelCalibrated(uint index)
        {
            return page.calibration.lookup(((byte[])rawPixelBuffer)[index]);
        }
        private double shortPixel(uint index) { return ((ushort[])rawPixelBuffer)[index]; }
        private double shortPixelCalibrated(uint index)
        {
            return page.calibration.lookup(((ushort[])rawPixelBuffer)[index]);
        }
        private double realPixel(uint index) { return ((double[])rawPixelBuffer)[index]; }
    }

    public interface IImage
    {
        IPage[] page { get; }
        System.Threading.Tasks.Task visit(IPage[] pages, CALTADEX.f.Recti r, Action<int, ImageChunk> onchunnk);
        CytivaHash.Verification cyverification { get; }
    }

    /// <summary>
    /// Combines several images into one whose pages are the sub-images' pages concatenated in
    /// sub-image order.
    /// </summary>
    public class Compond : IImage
    {
        internal Compond(IImage[] image)
        {
            this.image = image;
            this.cyverification = CytivaHash.Verification.NotApplicable;
        }

        public CytivaHash.Verification cyverification { get; set; }

        [JsonIgnore]
        public IImage[] image { get; }
        public IPage[] page { get { return image.SelectMany(x => x.page).ToArray(); } }

        /// <summary>
        /// Visits pages one at a time, in order, and relabels every chunk from the page at position
        /// k with index k, so callers can match chunks to their position in pages.
        /// </summary>
        public async System.Threading.Tasks.Task visit(IPage[] pages, CALTADEX.f.Recti r, Action<int, ImageChunk> onchunk)
        {
            int i = 0;
            foreach (var page in pages)
            {
                // Each page is served by the first sub-image whose pages include that same object;
                // a page that matches none makes First throw.
                await image.First(x => x.page.Any(q => q == page)).visit(new[] { page }, r, (_, c) => onchunk(i, c));
                ++i;
            }
        }
    }

    public interface IPage
    {
        string name { get; set; }
        uint width { get; }
        uint height { get; }
        uint bitsPerSample { get; }
        uint samplesPerPixel { get; }
        System.Collections.Generic.IDictionary<string, object> metadata { get; }
        ICalibration calibration { get; }
        double maxValue { get; }
        double mmscalex { get; }
        double mmscaley { get; }
    }

    /// <summary>
    /// Caches chunks per page so repeated reads of the same rows do not visit the image again; the
    /// list only grows.
    /// </summary>
    public class VirtualImage
    {
        public VirtualImage(IImage image) { this.image = image; _chunks = new System.Collections.Generic.List<ImageChunk>(); }
        public IImage image { get; private set; }
        private readonly System.Collections.Generic.List<ImageChunk> _chunks;
        public System.Collections.Generic.IEnumerable<ImageChunk> chunks { get { return _chunks; } }
        /// <summary>
        /// Linear scan returning the first cached chunk of that page whose rows include y, or null
        /// when none does.
        /// </summary>
        public ImageChunk chunk(IPage p, uint y)
        {
            foreach (var c in _chunks)
                if (c.page == p && y >= c.pos.y && y < c.pos.y + c.pos.h)
                    return c;
            return null;
        }

        /// <summary>
        /// For each page and row of r, looks up a cached chunk and, on a miss, visits the whole
        /// rectangle for that page, so later rows usually hit the cache. The result holds one entry
        /// per page and row, e.g. 2 pages with top 10 and bottom 14 give 8 entries, repeating
        /// shared chunks and holding null where the visit covered no such row.
        /// </summary>
        public async System.Threading.Tasks.Task<ImageChunk[]> seed(IPage[] pages, CALTADEX.f.Recti r)
        {
            uint top = (uint)r.top;
            uint btm = (uint)r.bottom;
            var covered = new System.Collections.Generic.List<ImageChunk>();
            foreach (var p in pages)
                for (var y = top; y < btm; ++y)
                {
                    var c = chunk(p, y);
                    if (c == null)
                    {
                        await image.visit(
                            new[] { p },
                            r,
                            (_, f) => _chunks.Add(f));
                        c = chunk(p, y);
                    }
                    covered.Add(c);
                }
            return covered.ToArray();
        }

        /// <summary>
        /// Unlike the overload below, this one expects a cached chunk for y and does not guard
        /// against null.
        /// </summary>
        public double get(Func<ImageChunk, uint, uint, double> intensity, IPage p, uint x, uint y)
        {
            var c = chunk(p, y);
            return intensity(c, x, (uint)(y - c.pos.y));
        }

        public double get(IPage page, uint x, uint y, uint sample = 0)
        {
            var c = chunk(page, y);
            // Rows not seeded yet read as 0.
            if (c == null) return 0;
            return c.pixelXY(x, (uint)(y - c.pos.y), sample);
        }
    }

    /// <summary>
    /// Reads one page through a VirtualImage, keeping the last chunk found so consecutive reads in
    /// the same rows skip the cache scan.
    /// </summary>
    public class VirtualImageIterator
    {
        public VirtualImageIterator(VirtualImage image, IPage page, Func<ImageChunk, uint, uint, double> intensity)
        {
            this.intensity = intensity;
            this.image = image;
            this.page = page;
            this.width = (int)page.width;
            this.height = (int)page.height;
            this.bpp = (int)page.bitsPerSample;
        }

        public VirtualImage image { get; private set; }
        IPage page { get; set; }

        public Func<ImageChunk, uint, uint, double> intensity { get; private set; }
        public ImageChunk currentChunk { get; private set; }
        public int width { get; private set; }
        public int height { get; private set; }
        public int bpp { get; private set; }


        ImageChunk chunk(uint y)
        {
            if (currentChunk != null && currentChunk.pos.y <= y && currentChunk.pos.bottom > y)
                return currentChunk;
            currentChunk = image.chunk(page, y);
            return currentChunk;
        }

        public double get(int i)
        {
            // Row-major linear index; e.g. width 640 and i 1300 give row 2, column 20.
            var row = i / width;
            var col = i % width;
            var chunk = this.chunk((uint)row);
            return intensity(chunk, (uint)col, (uint)(row - chunk.pos.y));
        }
        public double get(uint x, uint y)
        {
            // Coordinates outside the page return 0 instead of reading a chunk.
            if (x >= width || y >= height) return 0;
            var c = chunk(y);
            return intensity(c, x, (uint)(y - c.pos.y));
        }
        /// <summary>
        /// Bypasses the intensity function and reads the given sample directly, with no bounds
        /// check.
        /// </summary>
        public double get(uint x, uint y, uint sample)
        {
            var c = chunk(y);
            return c.pixelXY(x, (uint)(y - c.pos.y), sample);
        }
    }
}
