/*
 * Loads a common photo format through ImageSharp and repacks it as one 8-bit page with three
 * interleaved samples per pixel (R, G, B) stored as ushort. Only Rgb24 and Rgba32 decodes are
 * accepted, and the alpha channel is dropped.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.IO;
using System.Threading.Tasks;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;
using Internal = CALTADEX.ImageLib;

namespace CALTADEX.ImageLib.STDIMG
{
public static class IO {


public static async Task<Internal.Image> read(string path) {
    
var img = await SixLabors.ImageSharp.Image.LoadAsync(path);
    // Uses an interleaved layout: pixel (x, y) starts at (y·width + x)·3, so in a 10-wide image
    // pixel (2, 1) holds R, G, B at 36, 37, 38.
    var pixels = new ushort[img.Width * img.Height * 3];
    if (img is SixLabors.ImageSharp.Image<Rgb24> rgb24) {
        var w = img.Width;
        for (int y = 0; y < img.Height; y++) {
            for (int x = 0; x < w; x++) {
                pixels[y * w * 3 + x * 3] = rgb24[x,y].R;
                pixels[y * w * 3 + x * 3 + 1] = rgb24[x, y].G;
                pixels[y * w * 3 + x * 3 + 2] = rgb24[x, y].B;
            }
        }
    } else if (img is SixLabors.ImageSharp.Image<Rgba32> 
        rgba32) {
        var w = img.Width;
        for (int y = 0; y < img.Height; y++) {
            for (int x = 0; x < w; x++) {
                pixels[y * w * 3 + x * 3] = rgba32[x,y].R;
                pixels[y * w * 3 + x * 3 + 1] = rgba32[x, y].G;
                pixels[y * w * 3 + x * 3 + 2] = rgba32[x, y].B;
            }
        }
    } else {
        // Rejects any other decoded pixel type instead of converting it.
        throw new NotSupportedException(string.Format("Unsupported pixel format:{0}", img.GetType().Name));
    }

    var imagefile = new Internal.Image("PHOTO", path, new Internal.Page[] {new () {
        bitsPerSample = 8,
        calibration = new ZeroCal(255),
        height = img.Height,
        metadata = new (),
        mmscalex = -1,
        mmscaley = -1,
        name = Path.GetFileNameWithoutExtension(path),
        pixels = pixels,
        samplesPerPixel = 3,
        width = img.Width,
    }}, Verification.NotApplicable);
    // Flags the page as lowquality purely by extension, checked after lowercasing the path, so
    // ".JPG" counts but any other extension does not.
    if (path.ToLower().EndsWith(".jpg") || path.ToLower().EndsWith(".jpeg") || path.ToLower().EndsWith(".png") ||path.ToLower().EndsWith(".bmp"))
        imagefile.page[0].metadata.Add("lowquality", true);
    return imagefile;
}
}
}
