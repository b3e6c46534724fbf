/*
 * Wraps an 8-bit interleaved RGB byte buffer as a single-page IImage with no calibration. The
 * constructor builds the page description from the given name and size. On a background task,
 * visit returns the whole buffer as one uncalibrated chunk starting at the requested rectangle, so
 * ImageChunk reads the raw bytes.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib.Cytiva;

namespace CALTADEX.ImageLib.STDIMG
{
    public class StandardImage : IImage
    {
        internal StandardImage(string n, uint w, uint h, byte[] img)
        {
            this.cyverification = CytivaHash.Verification.NotApplicable;
            this.image = img;
            // maxValue is the largest byte in the buffer across all three channels; Enumerable.Max
            // throws on an empty array, so img must be non-empty.
            page = new IPage[] {
                new SPage()
                {
                    name = n,
                    bitsPerSample = 8,
                    height = h,
                    maxValue = img.Max(),
                    samplesPerPixel = 3,
                    width = w
                }
            };
        }

        private byte[] image { get; set; }

        public IPage[] page { get; }

        public CytivaHash.Verification cyverification { get; private set; }


        public Task visit(IPage[] pages, Recti r, System.Action<int, ImageChunk> onchunk)
        {
            return Task.Run(new System.Action(() =>
            {
                var i = page[0];
                var i_samples_perpixel = i.samplesPerPixel;
                var i_row_stride = i_samples_perpixel * i.width;
                // Byte index of the rectangle's top-left first sample; e.g. width 640 and r at x
                // 10, y 2 give 2*1920+10*3 = 3870.
                uint offset = (uint)(r.y * i_row_stride + r.x * i_samples_perpixel);
                onchunk(0, new ImageChunk(i, r, image, offset, i_samples_perpixel, i_row_stride));
            }));
        }

        /// <summary>
        /// Fixed page description: metadata is a new empty dictionary on each read, calibration is
        /// always null, and both mm scales are -1.
        /// </summary>
        class SPage : IPage
        {
            public string name { get; set; }
            public uint width { get; set; }
            public uint height { get; set; }
            public uint bitsPerSample { get; set; }
            public uint samplesPerPixel { get; set; }

            public IDictionary<string, object> metadata
            {
                get { return new Dictionary<string, object>(); }
            }

            public ICalibration calibration
            {
                get { return null; }
            }

            public double maxValue { get; set; }

            public double mmscalex => -1;

            public double mmscaley => -1;
        }
    }
}
