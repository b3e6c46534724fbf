using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageServer.Tests;

public class StdImgTests
{
    [Fact]
    public async Task PngLoadsAsOneRgbPage()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.png");
        using (var png = new Image<Rgb24>(2, 1))
        {
            png[0, 0] = new Rgb24(10, 20, 30);
            png[1, 0] = new Rgb24(200, 150, 100);
            await png.SaveAsPngAsync(path);
        }
        var page = Assert.Single((await CALTADEX.ImageLib.STDIMG.IO.read(path)).page);
        Assert.Equal((2, 1, 3, 8), (page.width, page.height, page.samplesPerPixel, page.bitsPerSample));
        Assert.Equal([10, 20, 30, 200, 150, 100], page.pixels);
    }
}
