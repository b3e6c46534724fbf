/*
 * Pairs an InterpretedImage with a jagged array of long histogram values.
 */
namespace CALTADEX.JSONBody {
    public record ImageLoadInfo(InterpretedImage Image, long[][] histogram);
}
