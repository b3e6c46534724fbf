/*
 * Immutable record pairing an Image with its ImageSlice array; record equality compares that array
 * by reference, not by contents.
 */
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.JSONBody {
    public record InterpretedImage(Image Image, ImageSlice[] Slices);
}
