/*
 * Declares immutable positional records, plus one mutable class with settable properties, that
 * only carry parameters for image operations: histogram, intensity, line cutout, colony and object
 * detection, background subtraction and image writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CALTADEX;
using CALTADEX.ImageLib.Work;
using CALTADEX.f;

namespace CALTADEX.JSONBody
{
    public record HistogramBody(ImageSlice[] slices);

    /// <summary>
    /// The nullable x, y and grey can be left unset.
    /// </summary>
    public record IntensityRequestBody(ImageSlice[] slice, int? x, int? y, int? grey);

    /// <summary>
    /// Being unsigned, width cannot hold a negative value.
    /// </summary>
    public record LineCutoutBody(ImageSlice slice, uint width, f.Vec2[] points);

    public record DetectColonyBody(ImageSlice slice, DetectColonyParamsBody detectParams);

    public record DetectObjectBody(ImageSlice slice, f.Recti aoi, int minArea, double threshold);
    public record DetectColonyParamsBody(int backgroundFactor, int minArea, int noiseFactor, int operatorSize, int sensitivity, int splitLevel, MeasureShape aoi);
    public record SpotChord(int x, int y, int w);

    /// <summary>
    /// Colony background subtraction: backgroundMethod is one of CGelBase's SUBMODE_ codes.
    /// </summary>
    public class ColonyBackground
    {
        public int backgroundMethod { get; set; }
        /// <summary>
        /// Nullable, so it can stay unset.
        /// </summary>
        public f.Recti? manualBackgroundRect { get; set; }
        public int nonSpotMargin { get; set; }
    }

    public record WriteImageBody(string path);

}
