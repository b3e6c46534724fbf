/*
 * Drives the image server end to end over HTTP. Each test writes small input files into the
 * server's folder: TIFFs through the TiffFile helpers, a PNG through ImageSharp, and plain-text
 * .ds and .inf files. It loads them, then sends requests and checks the JSON, status codes or
 * decoded PNGs that come back. The shared Server fixture of the "server" collection holds the
 * loaded image between calls, so intensity, edit, render and measurement requests act on whatever
 * was loaded last, and each test loads before it asks. A few tests start their own Server with
 * extra arguments and dispose of it through using.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using static ImageServer.Tests.TiffFile;

namespace ImageServer.Tests;

/// <summary>
/// Each path of the server, driven over HTTP on files that the tests make.
/// </summary>
[Collection("server")]
public class HttpTests(Server server)
{
    /// <summary>
    /// The slice body as the server reads it: page index, intensity mode, an empty transform list,
    /// a display range from 0 to hi, and a false colour. The defaults read page 0 in
    /// "zero-background" mode over 0 to 255.
    /// </summary>
    static object slice(int page = 0, string intensity = "zero-background", int hi = 255, string colour = "blackOnWhite") =>
        new { page, intensity, xf = Array.Empty<string>(), histo = new { lo = 0, hi }, falseColor = colour };

    /// <summary>
    /// Writes an uncompressed single-page TIFF of w by h samples into the server's folder and
    /// returns its path. Sample i goes to px(i % w, i / w), so in a 3-wide image i = 7 is x 1, y 2.
    /// Values are cast to ushort, so px must stay within 0 to 65535. extra carries further tags,
    /// such as the grey response curve.
    /// </summary>
    string tiff(string name, int w, int h, Func<int, int, int> px, int bits = 8, params Entry[] extra)
    {
        var path = server.File(name);
        File.WriteAllBytes(path, Bytes(false, Uncompressed(w, h, bits, [.. Enumerable.Range(0, w * h).Select(i => (ushort)px(i % w, i / w))], extra)));
        return path;
    }

    // 10x10, pixel (x, y) = 10y + x
    async Task<JsonElement> loadTens() => await server.Load(tiff("tens.tif", 10, 10, (x, y) => 10 * y + x));

    /// <summary>
    /// Checks that the body is a PNG and that its byte count matches Content-Length, then decodes
    /// it as RGBA so that tests can read single pixels.
    /// </summary>
    async Task<Image<Rgba32>> png(HttpResponseMessage response)
    {
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal(response.Content.Headers.ContentLength, bytes.Length);
        return SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
    }

    /// <summary>
    /// Props go as JSON in one escaped query parameter, which is how render and linecutout take
    /// them.
    /// </summary>
    static string query(object props) => Uri.EscapeDataString(JsonSerializer.Serialize(props));

    [Fact]
    public async Task RootAnswersTheVersion()
    {
        Assert.Equal("1.2", (await server.GetJson("")).GetProperty("version").GetString());

        // a log file that cannot be written does not stop the server
        using var unlogged = new Server("--log=" + server.File("missing/server.log"));
        // Gives the second server time to start before it is asked; it was given a log path in a
        // folder that does not exist.
        await Task.Delay(3000);
        Assert.Equal("1.2", (await unlogged.GetJson("")).GetProperty("version").GetString());
    }

    [Fact]
    public async Task HandshakeAnswersTheFalseColours() =>
        Assert.Equal(5, (await server.GetJson("handshake")).GetProperty("falseColors").GetProperty("blackOnWhite").GetArrayLength());

    [Fact]
    public async Task UnknownPathIsRefused()
    {
        // An unknown path answers 500 with the plain text "Unknown request", not 404.
        var response = await server.Get("nothing");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Unknown request", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LoadTiffGivesItsPageAndASlice()
    {
        // The pixels are 1000, 2000 and 3000 across each row, with 16 bits per sample.
        var loaded = await server.GetJson("load?path=" + Uri.EscapeDataString(tiff("grey.tif", 3, 2, (x, y) => 1000 * (x + 1), 16)));
        var page = loaded.GetProperty("image").GetProperty("page")[0];
        Assert.Equal((3, 2, 16), (page.GetProperty("width").GetInt32(), page.GetProperty("height").GetInt32(), page.GetProperty("bitsPerSample").GetInt32()));
        // photometric 1 (black is zero): the background is white, so zero reads as signal
        var s = loaded.GetProperty("slices")[0];
        // In zero-signal mode a level reads as 65535 minus the pixel, so the range 1000..3000
        // becomes lo 62535 and hi 64535.
        Assert.Equal(("zero-signal", 62535, 64535), (s.GetProperty("intensity").GetString(), s.GetProperty("histo").GetProperty("lo").GetInt32(), s.GetProperty("histo").GetProperty("hi").GetInt32()));
    }

    [Fact]
    public async Task LoadDsGivesAPageAndAColourPerChannel()
    {
        // red.tif holds 10 and 11, and green.tif holds 30 and 31.
        tiff("red.tif", 2, 1, (x, _) => 10 + x);
        tiff("green.tif", 2, 1, (x, _) => 30 + x);
        // Two SEP_CHANNEL lines give two slices; the NAME line between them adds none.
        File.WriteAllText(server.File("gel.ds"), "SEP_CHANNEL=red.tif\nNAME=x\nSEP_CHANNEL=green.tif\n");
        var slices = await server.Load(server.File("gel.ds"));
        Assert.Equal(["redOnBlack", "greenOnBlack"], slices.EnumerateArray().Select(s => s.GetProperty("falseColor").GetString()));
        // Pixel (1, 0) is read once per slice, and each reads as 255 minus the sample: 244 and
        // 224.
        Assert.Equal([255 - 11.0, 255 - 31.0], (await server.Post("intensity", new { slice = slices, x = 1, y = 0 })).EnumerateArray().Select(v => v.GetDouble()));
    }

    [Fact]
    public async Task LoadPngGivesOneColourPage()
    {
        var path = server.File("photo.png");
        using (var photo = new Image<Rgb24>(2, 1))
        {
            // Only pixel (1, 0) is coloured; (0, 0) stays black.
            photo[1, 0] = new Rgb24(200, 150, 100);
            await photo.SaveAsPngAsync(path);
        }
        var loaded = await server.GetJson("load?path=" + Uri.EscapeDataString(path));
        Assert.Equal("PHOTO", loaded.GetProperty("image").GetProperty("type").GetString());
        Assert.Equal(3, loaded.GetProperty("image").GetProperty("page")[0].GetProperty("samplesPerPixel").GetInt32());
        // rgbToGreySelectRed takes the red component of (200, 150, 100).
        Assert.Equal(200.0, (await server.Post("intensity", new { slice = new[] { slice(intensity: "rgbToGreySelectRed") }, x = 1, y = 0 }))[0].GetDouble());
    }

    [Fact]
    public async Task LoadFujiImgOnlyWithOemCY()
    {
        // 16-bit BAS image, 100 µm, sensitivity 4000, latitude 5: grey 32768 is 1 PSL
        File.WriteAllText(server.File("scan.inf"), "BAS_IMAGE_FILE\nscan\n-\n100\n100\n16\n2\n1\n4000\n5\ntoday\n0\n-\nreader\ncomment\n*** more info ***\n-\n");
        File.WriteAllBytes(server.File("scan.img"), [0x80, 0x00, 0xFF, 0xFF]);
        // The default server refuses the .img.
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.Get("load?path=" + Uri.EscapeDataString(server.File("scan.img")))).StatusCode);
        // A server started with --oem=CY has its own folder, so the .inf and .img pair is copied
        // into it before loading.
        using var cy = new Server("--oem=CY");
        File.Copy(server.File("scan.inf"), cy.File("scan.inf"));
        File.Copy(server.File("scan.img"), cy.File("scan.img"));
        var slices = await cy.Load(cy.File("scan.img"));
        Assert.Equal(1.0, (await cy.Post("intensity", new { slice = slices, x = 0, y = 0 }))[0].GetDouble(), 9);
    }

    [Fact]
    public async Task RenderAddsTheSlicesInTheirColoursAndPaintsSaturation()
    {
        // Red samples by column are 100, 50, 255 and 0; green samples are 0, 100, 0 and 0.
        tiff("r.tif", 4, 2, (x, _) => new[] { 100, 50, 255, 0 }[x]);
        tiff("g.tif", 4, 2, (x, _) => new[] { 0, 100, 0, 0 }[x]);
        File.WriteAllText(server.File("rg.ds"), "SEP_CHANNEL=r.tif\nSEP_CHANNEL=g.tif\n");
        await server.Load(server.File("rg.ds"));
        // A zero-sized r renders the whole 4x2 page, and outputWidth 8 doubles it to 8x4. With hi
        // 100, 100 maps to full intensity.
        var props = new { r = new { x = 0, y = 0, w = 0, h = 0 }, slice = new[] { slice(0, hi: 100, colour: "redOnBlack"), slice(1, hi: 100, colour: "greenOnBlack") }, outputWidth = 8, saturationColor = "#0000ff", fileOutput = "" };
        using var rendered = await png(await server.Get("render?props=" + query(props)));
        Assert.Equal((8, 4), (rendered.Width, rendered.Height));
        // Output (0, 3) is source (0, 1): red 100 and green 0 give (255, 0, 0). Output (2, 0) is
        // source (1, 0): red 50 gives 50/100*255 = 127.5, rounded to 128, and green 100 gives 255.
        // Output (5, 1) is source column 2, whose red 255 is above hi and is painted in the
        // saturation colour #0000ff.
        Assert.Equal([new Rgba32(255, 0, 0), new Rgba32(128, 255, 0), new Rgba32(0, 0, 255)], [rendered[0, 3], rendered[2, 0], rendered[5, 1]]);

        // fileOutput names a file in the image's folder, never one elsewhere
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.Get("render?props=" + query(props with { fileOutput = Path.Combine(Path.GetTempPath(), "rg.png") }))).StatusCode);
        // A bare file name resolves in the image's folder, and the answer gives its full path as
        // imageFile.
        Assert.Equal(server.File("rg.png"), (await server.GetJson("render?props=" + query(props with { fileOutput = "rg.png" }))).GetProperty("imageFile").GetString());
    }

    [Fact]
    public async Task LineCutoutOfAHorizontalLineIsThePixelsUnderIt()
    {
        await loadTens();
        // With whiteOnBlack and hi 255, a pixel's red component equals its sample, so the cutout
        // reads back as 10y + x.
        var props = new { slice = slice(colour: "whiteOnBlack"), width = 1, points = new[] { new { x = 0.0, y = 3.0 }, new { x = 6.0, y = 3.0 } } };
        using var cut = await png(await server.Get("linecutout?props=" + query(props)));
        Assert.Equal(1, cut.Width);
        // The line from x 0 to x 6 on row 3 gives six samples, x 0 to 5: 30 to 35.
        Assert.Equal([30, 31, 32, 33, 34, 35], Enumerable.Range(0, cut.Height).Select(y => (int)cut[0, y].R));

        // a repeated point changes nothing; a click is the one row at its point
        using var repeated = await png(await server.Get("linecutout?props=" + query(props with { points = new[] { props.points[0], new { x = 3.0, y = 3.0 }, new { x = 3.0, y = 3.0 }, props.points[1] } })));
        Assert.Equal([30, 31, 32, 33, 34, 35], Enumerable.Range(0, repeated.Height).Select(y => (int)repeated[0, y].R));
        using var click = await png(await server.Get("linecutout?props=" + query(props with { points = new[] { new { x = 4.0, y = 5.0 } } })));
        // A single point gives a 1x1 cutout of that pixel: 10 * 5 + 4 = 54.
        Assert.Equal((1, 1, 54), (click.Width, click.Height, (int)click[0, 0].R));
    }

    [Fact]
    public async Task HistogramCountsEachLevelAsEachSliceReadsIt()
    {
        await loadTens();
        var counts = await server.Post("histogram", new { slices = new[] { slice(), slice(intensity: "zero-signal") } });
        // The page holds 0 to 99 once each. The first slice counts 42 once and 100 never. The
        // zero-signal slice counts each level as 255 minus the sample, so 42 lands at 213, sample
        // 0 at 255, and level 0 is never reached.
        Assert.Equal((1, 0, 1, 1, 0), (counts[0][42].GetInt32(), counts[0][100].GetInt32(), counts[1][255 - 42].GetInt32(), counts[1][255].GetInt32(), counts[1][0].GetInt32()));
    }

    [Fact]
    public async Task IntensityReadsAPixelOrAGreyLevel()
    {
        // GreyResponseCurve: grey i reads 2i hundredths
        await server.Load(tiff("cal.tif", 3, 1, (x, _) => x, 8, Short(291, [.. Enumerable.Range(0, 256).Select(i => (ushort)(2 * i))])));
        // Pixel (2, 0) holds grey 2, which reads 4 hundredths.
        Assert.Equal(0.04, (await server.Post("intensity", new { slice = new[] { slice() }, x = 2, y = 0 }))[0].GetDouble(), 9);
        // With grey in place of x and y, the curve is read directly: grey 7 gives 14 hundredths.
        Assert.Equal(0.14, (await server.Post("intensity", new { slice = new[] { slice() }, grey = 7 }))[0].GetDouble(), 9);
    }

    [Fact]
    public async Task OptimalRangeCutsTheSparseTails()
    {
        // 2000 pixels of 100, one each of 0 and 255
        await server.Load(tiff("range.tif", 2002, 1, (x, _) => x == 0 ? 0 : x == 1 ? 255 : 100));
        var range = await server.GetJson("optimalrange?page=0");
        // A single 0 and a single 255 among 2000 pixels of 100 are cut off, so the range closes on
        // 100 at both ends.
        Assert.Equal((100, 100), (range.GetProperty("lo").GetInt32(), range.GetProperty("hi").GetInt32()));
    }

    [Fact]
    public async Task MeasureGivesTheAreaVolumeAndMeanOfAShape()
    {
        await loadTens();
        // The corners are given in either order.
        var shape = new { kind = "rect", points = new[] { new { x = 5, y = 4 }, new { x = 2, y = 2 } }, background = new { } };
        var m = (await server.Post("measure", new { shapes = new[] { shape }, slice = new[] { slice() } }))[0][0];
        // The rectangle covers x 2 to 4 and y 2 to 3, six pixels: 22 + 23 + 24 + 32 + 33 + 34 =
        // 168, with a mean of 28.
        Assert.Equal((6, 168.0, 28.0), (m.GetProperty("area").GetInt32(), m.GetProperty("volume").GetDouble(), m.GetProperty("mean").GetDouble()));
    }

    // a 3x3 bright square at (4,4) on a dark 12x12 page
    async Task loadSquare() => await server.Load(tiff("square.tif", 12, 12, (x, y) => x is >= 4 and <= 6 && y is >= 4 and <= 6 ? 200 : 10));

    [Fact]
    public async Task AutoTraceOutlinesTheShapeAroundThePoint()
    {
        await loadSquare();
        var outline = await server.Post("autotrace", new { slice = slice(), x = 5, y = 5, threshold = 100, bounds = 11 });
        var points = outline.EnumerateArray().Select(p => (p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32())).ToArray();
        // The outline spans 4 to 7 on both axes, one past the square's last pixel, 6.
        Assert.Equal((4, 7, 4, 7), (points.Min(p => p.Item1), points.Max(p => p.Item1), points.Min(p => p.Item2), points.Max(p => p.Item2)));
    }

    [Fact]
    public async Task AutoTraceMaskGivesTheScanLinesOfTheShape()
    {
        await loadSquare();
        var mask = await server.Post("autotracemask", new { slice = slice(), x = 5, y = 5, threshold = 100, bounds = 11 });
        // The mask is one run per row of the square: it starts at x 4, is 3 wide, and covers rows
        // 4 to 6.
        Assert.Equal([(4, 4, 3), (4, 5, 3), (4, 6, 3)], mask.EnumerateArray().Select(l => (l.GetProperty("x").GetInt32(), l.GetProperty("y").GetInt32(), l.GetProperty("w").GetInt32())));
    }

    [Fact]
    public async Task DetectObjectsFindsEachBrightObject()
    {
        // one object on the left edge, one in the last corner
        await server.Load(tiff("objects.tif", 12, 8, (x, y) => (x <= 2 && y is >= 1 and <= 2) || (x >= 9 && y >= 5) ? 200 : 10));
        var found = await server.Post("detectobjects", new { slice = slice(), aoi = new { x = 0, y = 0, w = 12, h = 8 }, minArea = 2, threshold = 100.0 });
        // Summing the run widths gives each object's pixel count. The left object is 3 by 2 = 6
        // pixels and the corner object is 3 by 3 = 9.
        Assert.Equal([6, 9], found.EnumerateArray().Select(o => o.GetProperty("body").EnumerateArray().Sum(l => l.GetProperty("w").GetInt32())).Order());

        // pixels that touch only at a corner are separate objects, on either side
        await server.Load(tiff("corners.tif", 5, 2, (x, y) => (x, y) is (1, 0) or (0, 1) or (3, 0) or (4, 1) ? 200 : 10));
        // Four pixels that meet only diagonally count as four objects.
        Assert.Equal(4, (await server.Post("detectobjects", new { slice = slice(), aoi = new { x = 0, y = 0, w = 5, h = 2 }, minArea = 1, threshold = 100.0 })).GetArrayLength());

        // two parts joined on row 3, where a run on row 4 touches only the first: one object
        string[] joined = ["#########", "#.......#", "#..####.#", "#..#.####", "#........"];
        await server.Load(tiff("joined.tif", 9, 5, (x, y) => joined[y][x] == '#' ? 200 : 10));
        // The rows form one connected shape, so one object comes back.
        Assert.Equal(1, (await server.Post("detectobjects", new { slice = slice(), aoi = new { x = 0, y = 0, w = 9, h = 5 }, minArea = 1, threshold = 100.0 })).GetArrayLength());
    }

    // 200x200, background 20, six round spots of 200 (radius 8)
    static readonly (int x, int y)[] spots = [(40, 40), (100, 40), (160, 40), (40, 140), (100, 140), (160, 140)];
    /// <summary>
    /// A spot is the disc of radius 8 around its centre: squared distance at most 64.
    /// </summary>
    static bool inSpot((int x, int y) c, int x, int y) => (x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) <= 64;

    async Task loadSpots() => await server.Load(tiff("spots.tif", 200, 200, (x, y) => spots.Any(c => inSpot(c, x, y)) ? 200 : 20));

    /// <summary>
    /// The body for detectcolonies and its sensitivity estimate. operatorSize defaults to the odd
    /// value 31.
    /// </summary>
    static object colonies(object aoi, int operatorSize = 31) => new
    {
        slice = slice(),
        detectParams = new { backgroundFactor = 1, minArea = 4, noiseFactor = 5, operatorSize, sensitivity = 8475, splitLevel = 0, aoi },
    };

    [Fact]
    public async Task DetectColoniesFindsEachSpotInTheAreaOfInterest()
    {
        await loadSpots();
        var found = await server.Post("detectcolonies", colonies(new { kind = "none" }));
        var covered = found.EnumerateArray().Select(o => o.GetProperty("body").EnumerateArray()
            .SelectMany(l => Enumerable.Range(l.GetProperty("x").GetInt32(), l.GetProperty("w").GetInt32()).Select(x => (x, l.GetProperty("y").GetInt32()))).ToHashSet()).ToArray();
        Assert.Equal(6, covered.Length);
        // Each spot must lie wholly within exactly one object. Every pixel of its disc, checked
        // over the 17x17 box around it, is in that object's covered set.
        Assert.All(spots, c => Assert.Single(covered, o => Enumerable.Range(c.x - 8, 17).All(x => Enumerable.Range(c.y - 8, 17).All(y => !inSpot(c, x, y) || o.Contains((x, y))))));

        var polygon = new { kind = "polygon", points = new[] { new { x = 20, y = 20 }, new { x = 125, y = 22 }, new { x = 120, y = 62 }, new { x = 22, y = 60 } } };
        // The quadrilateral spans x of about 20 to 125 and y of about 20 to 62. It holds the spots
        // at (40, 40) and (100, 40), but not the one at (160, 40) or the lower row.
        Assert.Equal(2, (await server.Post("detectcolonies", colonies(polygon))).GetArrayLength());

        var even = await server.Send("detectcolonies", colonies(new { kind = "none" }, 30));
        Assert.Equal(HttpStatusCode.InternalServerError, even.StatusCode);
        // An even operatorSize is refused with a 500 whose text names the parameter.
        Assert.Contains("operatorSize", await even.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EstimateColonyDetectSensitivityGivesTheTwoSensitivities()
    {
        await loadSpots();
        var guess = await server.Post("estimatecolonydetectsensitivity", colonies(new { kind = "none" }));
        Assert.Equal((1045, 6025), (guess.GetProperty("MinEffectiveSensitivity").GetInt32(), guess.GetProperty("BestGuessSensitivity").GetInt32()));
    }

    [Fact]
    public async Task EditFlipsThePixelsAndAnswersTheImage()
    {
        await loadTens();
        var edited = await server.Post("edit", new { type = "flipx" });
        Assert.Equal(10, edited.GetProperty("image").GetProperty("page")[0].GetProperty("width").GetInt32());
        // After flipx, pixel (0, 0) holds the former (9, 0), which is 9.
        Assert.Equal(9.0, (await server.Post("intensity", new { slice = new[] { slice() }, x = 0, y = 0 }))[0].GetDouble());

        // a row of more than 65535 samples
        await server.Load(tiff("wide.tif", 65537, 2, (x, y) => y == 1 && x == 65536 ? 7 : 0));
        await server.Post("edit", new { type = "flipy" });
        // flipy moves that sample to row 0 at the same column.
        Assert.Equal(7.0, (await server.Post("intensity", new { slice = new[] { slice() }, x = 65536, y = 0 }))[0].GetDouble());
    }

    // light background, dark lanes of 170 over the whole height, each with four dark bands of 60
    [Theory]
    [InlineData(4, 400, 80, 50)]
    [InlineData(6, 480, 72, 44)]
    public async Task DetectLanesFindsEachDrawnLane(int count, int width, int pitch, int laneWidth)
    {
        // With four lanes the centres are 80, 160, 240 and 320. With six lanes they move left by
        // pitch / 6 = 12: 60, 132, 204, 276, 348 and 420, so the last lane ends inside 480.
        int[] centres = [.. Enumerable.Range(0, count).Select(i => pitch * (i + 1) - (count == 4 ? 0 : pitch / 6))];
        int[] bands = [60, 110, 170, 230];
        var slices = await server.Load(tiff($"lanes{count}.tif", width, 300, (x, y) =>
            !centres.Any(c => x >= c - laneWidth / 2 && x < c + laneWidth / 2) ? 220 : bands.Any(b => y >= b && y < b + 8) ? 60 : 170));
        // A zero-sized aoi means the whole image.
        var lanes = (await server.Post("detectlanes", new { slice = slices, aoi = new { x = 0, y = 0, w = 0, h = 0 }, percentWidth = 90 })).GetProperty("lanes");
        Assert.Equal(count, lanes.GetArrayLength());
        // Lanes are compared in order with the centres, so they must come back left to right.
        // Every centre-line point must fall within the drawn lane.
        Assert.All(lanes.EnumerateArray().Zip(centres), l =>
        {
            Assert.True(l.First.GetProperty("width").GetInt32() > 0);
            Assert.All(l.First.GetProperty("points").EnumerateArray(), p => Assert.InRange(p.GetProperty("x").GetDouble(), l.Second - laneWidth / 2, l.Second + laneWidth / 2));
        });
    }

    // lanes of 48 at 80, 160...; the centre moves by y * shift / 10 going down; bands 8 rows high
    [Theory]
    [InlineData(4, 460, 300, 2, 170, 220, 60, new[] { 60, 120, 180, 240 })]
    [InlineData(3, 300, 200, -1, 120, 240, 40, new[] { 66, 132 })]
    public async Task DetectLanesFollowsLeaningLanes(int count, int width, int height, int shift, int lane, int background, int band, int[] bands)
    {
        // Centres are 80, 160 and so on. At row y a lane is shifted by y * shift / 10 in integer
        // arithmetic, so with shift -1 row 199 is shifted by -19.
        int[] centres = [.. Enumerable.Range(1, count).Select(i => 80 * i)];
        var slices = await server.Load(tiff($"leaning{count}.tif", width, height, (x, y) =>
            !centres.Any(c => x >= c + y * shift / 10 - 24 && x < c + y * shift / 10 + 24) ? background : bands.Any(b => y >= b && y < b + 8) ? band : lane));
        var lanes = (await server.Post("detectlanes", new { slice = slices, aoi = new { x = 0, y = 0, w = 0, h = 0 }, percentWidth = 90 })).GetProperty("lanes");
        Assert.Equal(count, lanes.GetArrayLength());
        // The same integer shift is taken off each point before comparing; y is cast to int so the
        // subtraction matches how the image was drawn.
        Assert.All(lanes.EnumerateArray().Zip(centres), l => Assert.All(l.First.GetProperty("points").EnumerateArray(), p =>
            Assert.InRange(p.GetProperty("x").GetDouble() - (int)p.GetProperty("y").GetDouble() * shift / 10, l.Second - 24, l.Second + 24)));
    }

    [Fact]
    public async Task WriteSavesTheEditedImageUnderItsOwnName()
    {
        await loadTens();
        await server.Post("edit", new { type = "flipx" });
        var path = server.File("written.tiff");
        await server.Post("write", new { path });
        await server.Load(path);
        // The reloaded file shows the flipped pixels: 9 at (0, 0).
        Assert.Equal(9.0, (await server.Post("intensity", new { slice = new[] { slice() }, x = 0, y = 0 }))[0].GetDouble());
    }

    [Fact]
    public async Task RemetaRewritesTheFilesMetadata()
    {
        var path = tiff("meta.tif", 2, 2, (x, y) => x + y);
        // Tag 270 is the TIFF ImageDescription, rewritten in the file in place.
        Assert.True((await server.Post("remeta", new { path, metadata = new Dictionary<string, string> { ["270"] = "lane 1" } })).GetProperty("ok").GetBoolean());
        var loaded = await server.GetJson("load?path=" + Uri.EscapeDataString(path));
        // Reloading the file shows the new text in the page's metadata, keyed by the tag number as
        // a string.
        Assert.Equal("lane 1", loaded.GetProperty("image").GetProperty("page")[0].GetProperty("metadata").GetProperty("270").GetString());
    }
}
