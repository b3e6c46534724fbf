/*
 * Holds one loaded image and answers requests against it: loading and splitting a file into
 * slices, rendering to PNG bytes, histograms, intensity reads, measurement, tracing, object,
 * colony and lane detection, editing and writing back. The instance methods read `image`, which
 * stays null until `load` has run. Histograms are kept in an instance list that `load` clears and
 * then fills for the new image. `LoadAndInterpret`, `intensityGetter` and `greyGetter` are static
 * and work only from the image passed to them.
 */
using System.IO.Compression;
using CALTADEX;
using System.Runtime;
using System.Collections.Generic;
using SixLabors.ImageSharp.Formats.Png;
using CALTADEX.Port.D;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.ImageServer
{
    public class RealServer
    {
        public string? path { get; private set; }
        public Image? image { get; private set; }

        public static async Task<JSONBody.InterpretedImage> LoadAndInterpret(string path)
        {
            var img = await GeneralIO.open(path);
            ImageSlice[] slices;
            // A single-page TIFF with several samples per pixel becomes one slice per sample, all
            // on page 0. Samples 0, 1 and 2 use the red, green and blue selectors, and every later
            // sample uses the alpha selector. For example, 4 samples give four slices, the fourth
            // reading alpha.
            if (img.type == "TIFF" && img.page.Length == 1 && img.page[0].samplesPerPixel > 1)
            {
                slices = ImageSlice.assignChannelDefaults((from idx in Enumerable.Range(0,img.page[0].samplesPerPixel) select ImageSlice.defaultSlice(img,0,idx) with { intensity = (idx==0 ? PixelInterp.rgbToGreySelectRedInv : (idx==1 ? PixelInterp.rgbToGreySelectGreenInv : (idx==2 ? PixelInterp.rgbToGreySelectBlueInv : PixelInterp.rgbToGreySelectAlpha))) }).ToArray(), img.page);
            } else {
                // Otherwise there is one default slice per page, with the page index also passed
                // as the channel index. Channel defaults are assigned only when there is more than
                // one page.
                slices = img.page.Select((p, pi) => ImageSlice.defaultSlice(img, pi, pi)).ToArray();
                if(slices.Length > 1) slices = ImageSlice.assignChannelDefaults(slices, img.page);
            }
            return new JSONBody.InterpretedImage(img, slices);
        }

        public async Task<JSONBody.ImageLoadInfo> load(string path)
        {
            this.path = path;
            var interpreted = await RealServer.LoadAndInterpret(path);
            this.image = interpreted.Image;
            // The old entries describe the previous image and would be returned by lookups, so
            // they are dropped before refilling.
            _histogramCache.Clear();
            // Histograms for all slices are computed in parallel on the thread pool.
            // `Task.WhenAll` keeps input order, so `histos[i]` belongs to `Slices[i]`.
            var histos = await Task.WhenAll(interpreted.Slices.Select(s => Task.Run(() => Histogram.histogramCounts(image, s))).ToArray());
            for(int i=0;i<interpreted.Slices.Length;i++)
            {
                _histogramCache.Add(new Tuple<ImageSlice, long[]>(interpreted.Slices[i], histos[i]));
            }
            // Each slice's levels come from its cached counts. Seeding the cache above makes these
            // lookups hits, not recomputations.
            var slices = interpreted.Slices.Select(slice => slice with { histo = Histogram.autoLevels(histogramCounts(slice)) }).ToArray();
            // The lookup matches on intensity and page only, so the changed `histo` field still
            // finds the counts seeded above.
            var histo = slices.Select(histogramCounts).ToArray();
            return new JSONBody.ImageLoadInfo(new JSONBody.InterpretedImage(image, slices), histo);
        }

        public byte[] render(ImageSlice[] slices, f.Recti srcRect, uint outWidth, string? saturationColor)
        {
            // Rendering yields an RGBA32 buffer of w by h pixels, which is encoded to PNG in
            // memory and returned as bytes.
            var pixBuf = Render.render(image, slices, srcRect, outWidth, saturationColor);           
            var memoryStream = new MemoryStream();
            var img = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(pixBuf.rgbapixels, pixBuf.w, pixBuf.h);
            img.Save(memoryStream, new PngEncoder());
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Linear search of the cache. Slices that differ only in other fields, such as their
        /// transform, share one entry. A miss computes the counts and appends them.
        /// </summary>
        private long[] histogramCounts(ImageSlice slice)
        {
            foreach (var tup in _histogramCache)
            {
                if (tup.Item1.intensity == slice.intensity && tup.Item1.page == slice.page) return tup.Item2;
            }
            var histoCounts = Histogram.histogramCounts(image, slice);
            _histogramCache.Add(new Tuple<ImageSlice, long[]>(slice, histoCounts));
            return histoCounts;
        }

        public long[][] histogram(JSONBody.HistogramBody hreq)
        {
            // Returns one histogram per requested slice, in request order.
            return hreq.slices.Select((s, i) => histogramCounts(s)).ToArray();
        }

        public double[] intensity(ImageSlice[] slices, int x, int y) {
            return Measure.intensity(image, slices, x, y);
        }

        public double[] intensity(ImageSlice[] slices, int grey)
        {
            // Maps a raw grey value through each slice's page. The cast to ushort wraps values
            // outside 0 to 65535, so 65536 reads as 0.
            return slices.Select(s => (double)image.page[s.page].intensity((ushort)grey)).ToArray();
        }

        public object[][] measure(JSONBody.MeasureBody mreq)
        {
            return Measure.measure(image,mreq.slice,mreq.shapes);
        }

        /// <summary>
        /// The interpreter and transform matrix are built once; the returned closure maps an output
        /// coordinate to the source page. Points outside the page give `oob`, which is NaN by
        /// default. A negative interpreted value throws NotSupportedException.
        /// </summary>
        public static Func<int,int,double> intensityGetter(Image image, ImageSlice slice, double oob = double.NaN)
        {
            var page = image.page[slice.page];
            var interp = PixelInterp.pixelInterpNamed(slice.intensity, page.greyUpperBound);
            var m = ImageSliceTransform.matrix(page.width,page.height,slice.xf);
            return (int x, int y) =>
            {
                var binv = System.Numerics.Vector2.Transform(new System.Numerics.Vector2(x,y),m);
                if (page.isOob(binv)) return oob;
                else
                {
                    // The float coordinates are truncated toward zero, so 2.7 samples column 2 and
                    // -0.5 samples column 0.
                    int i = interp(page, (int)binv.X, (int)binv.Y);
                    if (i < 0) throw new System.NotSupportedException();
                    return (double)page.intensity(i);
                }
            };
        }

        /// <summary>
        /// Follows the same path as `intensityGetter`, but returns the raw interpreted value, with
        /// int.MinValue for points off the page.
        /// </summary>
        public static Func<int,int,int> greyGetter(Image image, ImageSlice slice, int oob = int.MinValue)
        {
            var page = image.page[slice.page];
            var interp = PixelInterp.pixelInterpNamed(slice.intensity, page.greyUpperBound);
            var m = ImageSliceTransform.matrix(page.width,page.height,slice.xf);
            return (int x, int y) => {
                var binv = System.Numerics.Vector2.Transform(new System.Numerics.Vector2(x,y),m);
                if (page.isOob(binv)) return oob;
                else
                {
                    int i = interp(page,(int)binv.X,(int)binv.Y);
                    if(i < 0) throw new System.NotSupportedException();
                    return i;
                }
            };
        }

        private Func<int,int,double> _intensityGetter(ImageSlice slice)
        {
            // Off-page points read as negative infinity, which compares below every finite
            // intensity.
            return intensityGetter(image,slice, double.NegativeInfinity);
        }

        public IEnumerable<object> autoTraceShape(JSONBody.AutoTraceBody atreq) {
            return AutoTrace.autoTraceShape(atreq.x, atreq.y, _intensityGetter(atreq.slice), atreq.threshold, atreq.bounds).Select(x => (object)x);
        }

        public IEnumerable<object> autoTraceMask(JSONBody.AutoTraceBody atreq)
        {
            return AutoTrace.autoTraceMask(atreq.x, atreq.y, _intensityGetter(atreq.slice), atreq.threshold, atreq.bounds).Select(x => (object)x);
        }

        public range_t optimalRange(int page)
        {
            // A valid page gets its own automatic range. Any other index, such as -1 or one past
            // the end, falls back to 0 up to page 0's grey upper bound.
            if (page >= 0 && page < image.page.Length)
            {
                 return ImageSlice.autoRange(image.page[page]);
            } else {
                return new range_t(0, image.page[0].greyUpperBound);   
            }
        }

        public byte[] lineCutout(ImageSlice slice, f.Vec2i[] points, uint width)
        {
            // Renders a strip of the given width along the point path and encodes it to PNG the
            // same way as `render`.
            var pixBuf = Render.renderLineCutout(image, slice, points, width);
            var memoryStream = new MemoryStream();
            var img = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(pixBuf.rgbapixels, pixBuf.w, pixBuf.h);
            img.Save(memoryStream, new PngEncoder());
            return memoryStream.ToArray();
        }

        public IEnumerable<object> detectObjects(JSONBody.DetectObjectBody det)
        {
            return ObjectDetect.detect(image, det);
        }

        private static DetectedObject chordsForSpot(CALTADEX.Port.ColonyCounting.CColonySpot x)
        {
            // Each chord of the spot's binary image becomes a scan line that starts at the chord's
            // start point and is as wide as the chord is long.
            return new DetectedObject(x.m_BinaryImage.m_SpotChords.Select(c => new ScanLine { x = c.m_StartPoint.x, y = c.m_StartPoint.y, w = c.m_ChordLength }).ToList());
        }

        // ValidateParams replaces each bad value, so the values that changed name the bad parameters;
        // with none changed, the AOI left no room for the operator.
        private static string badColonyParams(JSONBody.DetectColonyParamsBody asked, CALTADEX.Port.ColonyCounting.CSpotDetectParams valid)
        {
            var named = new[] { ("sensitivity", asked.sensitivity, valid.m_Sensitivity), ("backgroundFactor", asked.backgroundFactor, valid.m_BackgroundFactor),
                                ("operatorSize", asked.operatorSize, valid.GetOperatorSize()), ("noiseFactor", asked.noiseFactor, valid.m_NoiseFactor) };
            // If only sensitivity was replaced, the message is "detectParams not valid:
            // sensitivity"; if nothing differs it is "detectParams not valid: aoi".
            return "detectParams not valid: " + string.Join(", ", named.Where(n => n.Item2 != n.Item3).Select(n => n.Item1).DefaultIfEmpty("aoi"));
        }

        public IEnumerable<object> detectColonies(JSONBody.DetectColonyBody det)
        {
            var gel = new CALTADEX.Port.ColonyCounting.CColonyGel(CALTADEX.Port.CTiff.AdaptTiff(image,det.slice));
            gel.applySettings(det.detectParams);
            // When detection does not return OKAY, the params held by the gel are compared with
            // the requested ones to name the culprits.
            if (gel.DetectSpots() != CALTADEX.Port.ColonyCounting.CAnalysisObject.OKAY)
                throw new ArgumentException(badColonyParams(det.detectParams, gel.GetSpotDetectParams()));
            // The AOI mask is applied after detection and before measuring.
            gel.m_pUnmeasuredGelMap.ApplyAOI(ShapeGeometry.rasterizeShape(det.detectParams.aoi));
            gel.MeasureSpots();
            // The list is materialized, so every spot is converted before returning.
            return gel.GetSpotsInGel().Select(x => (CALTADEX.Port.ColonyCounting.CColonySpot)x).Select(chordsForSpot).ToArray();
        }

        public object estimateColonyCountingSensitivity(JSONBody.DetectColonyBody detParams)
        {
            // Unlike `detectColonies`, this sets params built from the JSON directly and runs no
            // detection or AOI before guessing.
            var gel = new CALTADEX.Port.ColonyCounting.CColonyGel(CALTADEX.Port.CTiff.AdaptTiff(image,detParams.slice));
            var sdp = CALTADEX.Port.ColonyCounting.CSpotDetectParams.fromJSON(detParams.detectParams);
            gel.SetSpotDetectParams(sdp);
            return gel.GuessSensitivity();
        }

        public void editImage(ImageLib.EditInstruction edit)
        {
            ImageLib.Edit.apply(image, edit);
        }

        public async Task write(JSONBody.WriteImageBody ed)
        {
            var pathp = ed.path;
            // The extension checks are lowercased, so ".DS" or ".TIF" match too.
            if (ed.path.ToLower().EndsWith(".ds"))
            {
                // The part list is read before the .ds file is deleted, since the listing is taken
                // from that path.
                var parts = await ImageLib.DS.IO.DSContents(ed.path);
                File.Delete(ed.path);
                foreach (var part in parts)
                {
                    File.Move(part, part + ".backup");
                }
                // The image is written as one file: "scan.ds" with a .gel part becomes
                // "scan.ds.gel", otherwise "scan.ds.tif".
                var ext = parts.Any(f => f.ToLower().EndsWith(".gel")) ? ".gel" : ".tif";
                pathp = ed.path + ext;
            }
            else if (!pathp.ToLower().EndsWith(".gel") && !pathp.ToLower().EndsWith(".tif") && !pathp.ToLower().EndsWith(".tiff"))
            {
                // Any other extension is kept as a backup and written alongside as TIFF, so
                // "img.png" becomes "img.png.backup" plus "img.png.tif". The .gel, .tif and .tiff
                // paths are overwritten in place.
                File.Move(pathp, pathp + ".backup");
                pathp += ".tif";
            }
            await ImageLib.TIFF.IO.write(image, pathp);
        }

        public LaneDetect.DetectedLanes detectLanes(JSONBody.DetectLanesBody detParams)
        {
            // Lane type and method are fixed to normal and both; only the width percent comes from
            // the request.
            return LaneDetect.Detect(image, detParams.slice, detParams.aoi, new CLaneDetectionPreferences(detParams.percentWidth, eAutoLaneType.LT_NORMAL,eAutoLaneMethod.LM_BOTH));
        }

        /// <summary>
        /// Pairs a slice with its histogram counts. It is matched by intensity and page, appended
        /// on misses and cleared by `load`.
        /// </summary>
        private readonly List<Tuple<CALTADEX.ImageLib.Work.ImageSlice, long[]>> _histogramCache = new List<Tuple<CALTADEX.ImageLib.Work.ImageSlice, long[]>>();
    }
}
