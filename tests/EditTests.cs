/*
 * Checks that Edit.apply reshapes a page in place, on a 3x2 16-bit image whose six pixels all
 * differ so each one's new position shows.
 */
using CALTADEX.ImageLib;
using CALTADEX.f;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;

namespace ImageServer.Tests;

public class EditTests
{
    // 3 wide, 2 high, 16-bit: row 0 is 1000 2000 3000, row 1 is 4000 5000 6000
    static Image image() => new("TIFF", "edit.tif", [new Page
    {
        width = 3, height = 2, bitsPerSample = 16, samplesPerPixel = 1, metadata = new(),
        pixels = new ushort[] { 1000, 2000, 3000, 4000, 5000, 6000 },
    }], Verification.NotApplicable);

    /// <summary>
    /// Rotating by +90 makes each new row an old column read bottom up (4000, 1000); the crop keeps
    /// row 1 from column 1 (5000, 6000).
    /// </summary>
    [Theory]
    [InlineData("rot+90", 2, 3, new ushort[] { 4000, 1000, 5000, 2000, 6000, 3000 })]
    [InlineData("crop", 2, 1, new ushort[] { 5000, 6000 })]
    public void EditMovesThePixels(string type, int w, int h, ushort[] expected)
    {
        var img = image();
        Edit.apply(img, new EditInstruction { type = type, cropRect = new Recti(1, 1, 2, 1) });
        Assert.Equal((w, h), (img.page[0].width, img.page[0].height));
        Assert.Equal(expected, img.page[0].pixels);
    }
}
