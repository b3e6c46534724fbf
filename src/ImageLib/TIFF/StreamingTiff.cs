/*
 * Reads TIFF pixels from disk on demand, keeping only the path, byte ordering and page
 * descriptors. Each visit opens the file anew and hands decoding of the requested pages and
 * rectangle to IO.visit, which reports chunks through the callback.
 */
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using CALTADEX.f;
using CALTADEX.ImageLib.TIFF.Internal;
using CALTADEX.ImageLib.Cytiva;

namespace CALTADEX.ImageLib.TIFF
{
    public class StreamingTiff : IImage
    {
        internal StreamingTiff(string path, IByteConversion byteOrdering, IPage[] page)
        {
            this.path = path;
            this.byteOrdering = byteOrdering;
            this.page = page;
            this.cyverification = CytivaHash.Verification.None;
        }

        public string path { get; }
        public IPage[] page { get; }
        public CytivaHash.Verification cyverification { get; set; }

        readonly IByteConversion byteOrdering;

        public async Task visit(IPage[] pages, Recti r, System.Action<int, ImageChunk> onchunk)
        {
            // The stream stays open until IO.visit's task completes, then is disposed.
            using (FileStream stream = File.OpenRead(path))
            {
                await IO.visit(
                    pages.Select(p => p as TiffPage).ToArray(),
                    stream,
                    byteOrdering,
                    r,
                    onchunk);
            }
        }
    }
}
