using CALTADEX.f;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// Finds the lanes of a gel image: each slice is one channel (at most
    /// CAutoLaneDetector.nMAX_CHANNELS), the AOI limits the search (under 16 px: the whole image),
    /// and prefs choose the lane width, the lane type and which detection methods run.
    /// </summary>
    public static class LaneDetect
    {
        /// <summary>
        /// The preferences of the detection under way, read by Gel when it makes the lanes.
        /// </summary>
        internal static CLaneDetectionPreferences g_laneDetectPrefs = new CLaneDetectionPreferences();

        /// <summary>
        /// A lane as it can be drawn and measured: its centre line, one point per row from the top
        /// (in image pixels), its width in pixels across that line, and the detection's confidence
        /// in it (0 to 1).
        /// </summary>
        public record DetectedLane(int number, Vec2[] points, int width, float confidence);
        public record DetectedLanes(DetectedLane[] lanes);

        public static DetectedLanes Detect(Image image, ImageSlice[] slices, Recti aoi, CLaneDetectionPreferences prefs)
        {
            g_laneDetectPrefs = prefs;
            var gel = new Gel(slices.Take(CAutoLaneDetector.nMAX_CHANNELS).Select(s => CTiff.AdaptTiff(image, s)).ToArray());
            gel.SetUserAOI(aoi);
            gel.SetAutoLaneType(prefs.laneType);
            gel.SetAutoLaneMethod(prefs.laneMethod);
            bool both = prefs.laneMethod == eAutoLaneMethod.LM_BOTH;
            var extremes = new CArray<CSize>();
            if (prefs.laneMethod != eAutoLaneMethod.LM_METHOD2)
                gel.AutoDetectLanes(prefs.laneType, both, extremes);
            if (prefs.laneMethod != eAutoLaneMethod.LM_METHOD1)
                gel.AutoDetectLanesAlt(prefs.laneType, both, both ? extremes : null);
            if (both)
                gel.SelectBestLaneDetection();
            return new DetectedLanes(gel.Lanes.Select(l => new DetectedLane(l.GetNumber(),
                Enumerable.Range(0, l.GetLaneHeight()).Select(h => { CPoint p = l.GetPixelCoord(h); return new Vec2(p.x, p.y); }).ToArray(),
                l.GetLaneWidth(), l.GetConfidence())).ToArray());
        }
    }
}
