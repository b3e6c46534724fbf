/*
 * Positional record carrying ImageSlice inputs, a Recti area and a width percentage; percentWidth
 * falls back to 90 when omitted.
 */
using CALTADEX.f;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.JSONBody {
    public record DetectLanesBody(ImageSlice[] slice, Recti aoi, int percentWidth = 90);
}
