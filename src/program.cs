/*
 * Runs a single-threaded local HTTP server that exposes image-library operations on a shared
 * RealServer. Main reads the port, log and OEM flags, then handles one request at a time. process
 * maps the lowercased path to an entry in handlers and writes the result either as raw bytes or as
 * JSON. Any exception becomes a 500 response whose body is the error text. Handlers that edit or
 * write the image share srv, so its loaded image carries over between requests.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using CALTADEX.f;
using CALTADEX.JSONBody;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;
using CALTADEX.ImageServer;

namespace CALTADEX;

internal class Program
{
  private static readonly RealServer srv = new RealServer();
  /// <summary>
  /// Returned by a handler to send raw bytes with the given content type instead of JSON.
  /// </summary>
  private record ByteArrayResponse(string mime, byte[] bytes);
  /// <summary>
  /// Keys are request paths lowercased and without the leading slash, so "/" maps to the empty key.
  /// </summary>
  private static readonly Dictionary<string, Func<HttpListenerContext,Task<object>>> handlers = new()
  {
    {"", handleRoot},
    {"load", handleLoad},
    {"render", handleRender},
    {"linecutout", handleLineCutout},
    {"histogram", jsonReq<HistogramBody>(srv.histogram)},
    {"intensity", jsonReq<IntensityRequestBody>(handleIntensity)},
    {"optimalrange", handleOptimalRange},
    {"measure", jsonReq<MeasureBody>(srv.measure)},
    {"autotrace", jsonReq<AutoTraceBody>(srv.autoTraceShape)},
    {"autotracemask", jsonReq<AutoTraceBody>(srv.autoTraceMask)},
    {"detectobjects", jsonReq<DetectObjectBody>(srv.detectObjects)},
    {"detectcolonies", jsonReq<DetectColonyBody>(srv.detectColonies)},
    {"estimatecolonydetectsensitivity", jsonReq<DetectColonyBody>(srv.estimateColonyCountingSensitivity)},
    {"handshake", handleHandshake},
    {"edit", jsonReq<EditInstruction>(handleEdit)},
    {"detectlanes", jsonReq<DetectLanesBody>(srv.detectLanes)},
    {"write", handleWrite},
    {"remeta", handleRemeta},
  };
  static int Main(string[] args)
  {
    int port = 5000;
    var portStr = args.FirstOrDefault(a => a.StartsWith("--port="));
    // "--port=" is 7 characters. Only values from 5000 to 63999 are accepted; anything else leaves
    // 5000.
    if (portStr != null && int.TryParse(portStr.Substring(7, portStr.Length - 7), out int p) && p >= 5000 && p < 64000) port = p;

    var logBeforeServe = args.FirstOrDefault(a => a.StartsWith("--log="));
    // Logging does nothing unless "--log=" is given.
    Action<string> log = _=>{};
    if (logBeforeServe != null)
    {
      var beforeTime = new DateTime(1970, 1, 1);
      var logFile = logBeforeServe.Substring(6, logBeforeServe.Length - 6);
      // The async lambda becomes a fire-and-forget Action, so callers don't wait for the write.
      // Each line is prefixed with the floored milliseconds between DateTime.Now and 1970-01-01.
      // Writes are retried, and a final failure is swallowed.
      log = async msg =>
      {
        try
        {
          await Retry(tries: 5, cooldownms: 500, async () =>
            await File.AppendAllTextAsync(
              logFile, $"{Math.Floor(DateTime.Now.Subtract(beforeTime).TotalMilliseconds)}::{msg}\n"));
        }
        catch
        {
        }
      };

      AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        log($"image-server unhandled error: {e.ExceptionObject}");
    }

    log($"ImageServer.PORT={port}");
    var oem = args.FirstOrDefault(a => a.StartsWith("--oem="));
    if (oem != null)
    {
      var oemName = oem.Substring(6, oem.Length - 6);
      // Only the "CY" name switches library modes. Any other name is just logged.
      if (oemName == "CY") {
        CALTADEX.ImageLib.TIFF.Mode.ParseGEL = true;
        CALTADEX.ImageLib.GeneralIO.SupportIMG = true;
      }
      log($"ImageServer.OEM={oemName}");
    }
    else
    {
      log($"ImageServer.OEM=CALTADEX");
    }

    using var listener = new HttpListener();

    try
    {
      listener.Prefixes.Add($"http://localhost:{port}/");
      listener.Start();
    }
    catch (Exception e)
    {
      log($"Failed to start image-server - {e.Message}");
      // Exit code 9 is the only way Main returns. Otherwise it loops forever.
      return 9;
    }

    while (true)
    {
      // GetContext blocks, and process is awaited with Wait before the next request is accepted,
      // so handlers never run concurrently on srv.
      var ctx = listener.GetContext();
      try
      {
        log($"REQ {ctx.Request.RawUrl}");
        process(ctx).Wait();
      }
      catch(Exception e)
      {
        var errMsg = e.Message;
        // Wait wraps failures in AggregateException, so the inner messages are joined one per
        // line.
        if(e is AggregateException)
        {
          errMsg = string.Join("\n", ((AggregateException)e).InnerExceptions.Select(i => i.Message));
        }

        log($"REQ {ctx.Request.RawUrl};;ERROR {errMsg}");
        ctx.Response.StatusCode = 500;
        var errOut = Encoding.UTF8.GetBytes(errMsg);
        ctx.Response.OutputStream.Write(errOut, 0, errOut.Length);
      }
      finally
      {
        // Closing the output stream completes the response on both the success and error paths.
        ctx.Response.OutputStream.Close();
      }
    }
  }

  private static async Task process(HttpListenerContext ctx)
  {
    var reqPath = ctx.Request.Url.LocalPath.ToLower();
    // Strips the leading slash, for example "/Render" becomes "render".
    var rpName = reqPath.Substring(1, reqPath.Length - 1);

    object? resp = null;
    if(handlers.TryGetValue(rpName, out var fn))
    {
      resp = await fn(ctx);
    }

    if(resp is ByteArrayResponse b)
    {
      ctx.Response.ContentType = b.mime;
      ctx.Response.ContentLength64 = b.bytes.Length;
      await ctx.Response.OutputStream.WriteAsync(b.bytes, 0, b.bytes.Length);
    }
    else if(resp is var ok && ok != null)
    {
      await writeJson(ctx.Response, ok);
    }
    else 
    {
      throw new ApplicationException("Unknown request");
    }
  }

  /// <summary>
  /// Reads the request body as JSON into T and passes it to a synchronous handler.
  /// </summary>
  private static Func<HttpListenerContext,Task<object>> jsonReq<T>(Func<T,object> handler) where T : class =>
    async ctx => handler(await jsonBody<T>(ctx.Request.InputStream));

  private static async Task<object> handleLoad(HttpListenerContext ctx)
  {
    var imgLoad = await srv.load(ctx.Request.QueryString["path"]);
    // Checked on srv.image after load. A multi-page image with differing page sizes is rejected.
    if(!allPageSizesAreTheSame(srv.image.page))
    {
      throw new InvalidOperationException($"pages are different sizes");
    }
    
    return new { image = imgLoad.Image.Image, slices = imgLoad.Image.Slices };
  }

  private static Task<object> handleRoot(HttpListenerContext _) =>
    Task.FromResult<object>(new { version = "1.2" });

  private static async Task<object> handleRender(HttpListenerContext ctx)
  {
    string reqBody = ctx.Request.QueryString["props"]!;
    // The render parameters arrive as JSON in the "props" query string, not in the body.
    var ren = JsonSerializer.Deserialize(reqBody, typeof(RenderBody), (JsonSerializerOptions?)null) as RenderBody;

    // A region with width or height below 1 means the whole of page 0, from (0,0) to its width and
    // height.
    var bitmap = srv.render(ren!.slice, (ren!.r.w >= 1 && ren!.r.h >= 1 ? ren!.r : new(0,0,srv.image.page[0].width,srv.image.page[0].height)), ren!.outputWidth, ren!.saturationColor);

    if(ren.fileOutput != null && ren.fileOutput.Length > 0)
    {
      // the file is kept in the loaded image's folder; a name alone is taken there
      var folder = Path.GetDirectoryName(Path.GetFullPath(srv.path!))!;
      var fileOutput = Path.GetFullPath(ren.fileOutput, folder);
      // Only files directly in the folder pass. "out.png" resolves to folder/out.png and is
      // accepted, but "sub/out.png" has directory folder/sub and is rejected.
      if(Path.GetDirectoryName(fileOutput) != folder)
      {
        throw new UnauthorizedAccessException($"fileOutput must be in {folder}");
      }
      await File.WriteAllBytesAsync(fileOutput, bitmap);
      return new { imageFile = fileOutput };
    }
    else
      return new ByteArrayResponse("image/png", bitmap);
  }

  private static Task<object> handleLineCutout(HttpListenerContext ctx)
  {
    string reqBody = ctx.Request.QueryString["props"]!;
    var lcb = JsonSerializer.Deserialize(reqBody, typeof(LineCutoutBody), (JsonSerializerOptions?)null) as LineCutoutBody;

    // Each incoming point is converted with Vec2i.pt before the cutout is taken along the polyline
    // with the given width.
    var bitmap = srv.lineCutout(lcb!.slice, lcb!.points.Select(p => Vec2i.pt(p)).ToArray(), lcb!.width);

    return Task.FromResult<object>(new ByteArrayResponse("image/png", bitmap));
  }

  /// <summary>
  /// x and y together select a point lookup. Otherwise grey is used. With neither, an
  /// ArgumentException with an empty message is thrown.
  /// </summary>
  private static object handleIntensity(IntensityRequestBody hreq) =>
    (hreq.x.HasValue && hreq.y.HasValue ? srv.intensity(hreq.slice, hreq.x.Value, hreq.y.Value) :
      hreq.grey.HasValue ? srv.intensity(hreq.slice, hreq.grey.Value) :
      throw new ArgumentException(""));

  private static Task<object> handleOptimalRange(HttpListenerContext ctx)
  {
    var pageStr = ctx.Request.QueryString["page"]!;
    // A missing or non-integer page query value throws, which gives a 500.
    return (int.TryParse(pageStr, out var page) ? Task.FromResult<object>(srv.optimalRange(page)) : throw new ArgumentException($"page is not valid"));
  }

  private static Task<object> handleHandshake(HttpListenerContext _) =>
    Task.FromResult<object>(new { falseColors = FalseColor.dict() });

  private static object handleEdit(EditInstruction ed)
  {
    srv.editImage(ed);
    // After the edit, the response describes the image as it now stands in srv, with default
    // slices rebuilt.
    return imageInfoJson(srv.image);
  }

  private static async Task<object> handleWrite(HttpListenerContext ctx)
  {
    var wbody = await jsonBody<WriteImageBody>(ctx.Request.InputStream);
    await srv.write(wbody);
    return imageInfoJson(srv.image);
  }

  private static async Task<object> handleRemeta(HttpListenerContext ctx)
  {
    await Meta.Rewrite(await jsonBody<RewriteMetadataInstruction>(ctx.Request.InputStream));
    return new { ok = true };
  }

  private readonly static JsonSerializerOptions jsonOpt = new()
  {
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
  };
  private static async Task<T> jsonBody<T>(Stream inputStream) where T : class
  {
    using var r = new StreamReader(inputStream);
    // Deserializes with default options, not jsonOpt.
    return JsonSerializer.Deserialize(await r.ReadToEndAsync(), typeof(T), (JsonSerializerOptions?)null) as T;
  }

  private static object imageInfoJson(Image image)
  {
    // Builds one default slice per page, passing the page index for both index arguments.
    var slices = image.page.Select((p, pi) => ImageSlice.defaultSlice(image, pi, pi)).ToArray();
    // Channel defaults are applied only when there is more than one page.
    if(slices.Length > 1) slices = ImageSlice.assignChannelDefaults(slices, image.page);
    return new { image = image, slices = slices };
  }

  private static async Task writeJson(HttpListenerResponse response, object x)
  {
    // jsonOpt lets NaN and Infinity values serialize as named literals instead of throwing.
    var output = JsonSerializer.Serialize(x, jsonOpt);
    var outputBytes = Encoding.UTF8.GetBytes(output);
    response.ContentType = "application/json";
    // The content length is set before the body is written.
    response.ContentLength64 = outputBytes.Length;

    await response.OutputStream.WriteAsync(outputBytes, 0, outputBytes.Length);
  }

  private static bool allPageSizesAreTheSame(Page[] pages)
  {
    // Every page is compared with page 0. An empty array throws when reading pages[0].
    var w = pages[0].width;
    var h = pages[0].height;
    foreach(var p in pages)
    {
      if(p.width != w || p.height != h)
      {
        return false;
      }
    }
    return true;
  }

  private static async Task Retry(int tries, int cooldownms, Func<Task> fn)
  {
    try
    {
      await fn();
    }
    catch 
    {
      // With tries = 5, there is one first attempt plus up to five retries 500 ms apart, six calls
      // in all. The last failure is rethrown.
      if(tries > 0)
      {
        await Task.Delay(cooldownms);
        await Retry(tries-1, cooldownms, fn);
      }
      else
        throw;
    }
  }
}
