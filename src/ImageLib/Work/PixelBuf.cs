/*
 * Bundles w, h and a pixel byte array, and record equality compares the array by reference.
 */
namespace CALTADEX.ImageLib.Work;

public record PixelBuf( int w, int h, byte[] rgbapixels );
