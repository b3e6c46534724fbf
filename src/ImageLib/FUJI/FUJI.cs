/*
 * Presents an image already held in memory as a single-page IImage. The constructor stores one
 * FujiHeader as the only page and marks the hash check not applicable. On a background task, visit
 * hands the whole buffer to the callback as one chunk with index 0, positioned at the requested
 * rectangle.
 */
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using CALTADEX.f;
using CALTADEX.ImageLib.Cytiva;

namespace CALTADEX.ImageLib.FUJI
{
    public class Fuji : IImage
    {
        internal Fuji(FujiHeader header, object imagedata)
        {
            this.page = new FujiHeader[] { header };
            this.imagedata = imagedata;
            this.cyverification = CytivaHash.Verification.NotApplicable;
        }
        public IPage[] page { get; }
        public CytivaHash.Verification cyverification { get; set; }
        [JsonIgnore]
        public object imagedata { get; }

        public Task visit(IPage[] pages, Recti r, System.Action<int, ImageChunk> onchunk)
        {
            return Task.Run(new System.Action(() =>
            {
                var page = this.page[0];
                uint samples_per_pixel = page.samplesPerPixel;
                uint row_stride = samples_per_pixel * page.width;
                // Flat index of the rectangle's first sample; e.g. one sample per pixel, width
                // 1000 and r at x 4, y 10 give 10*1000+4 = 10004.
                uint offset = (uint)r.y * row_stride + (uint)r.x * samples_per_pixel;
                onchunk(0, new ImageChunk(page, r, imagedata, offset, samples_per_pixel, row_stride));
            }));
        }
    }
}
