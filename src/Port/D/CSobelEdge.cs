/*
 * Marks edge pixels in a region of an image. DetectEdges clips the region to the image, runs one
 * or both 3x3 Sobel kernels over separate crops of it, and turns each filtered crop into a boolean
 * map through Threshold, choosing the cut with AutoSelectThreshold when none is given. Threshold
 * rebuilds m_pEdges, m_Width and m_Height on each call, so GetEdgeData and GetAOI reflect the last
 * detection.
 */
namespace CALTADEX.Port.D; internal class CSobelEdge{public enum eEdgeType { SOBEL_VERTICAL, SOBEL_HORIZONTAL, SOBEL_COMBINED };
protected bool[] m_pEdges;protected int m_Width;protected int m_Height;protected CRect m_AOI;public CRect GetAOI() { return m_AOI; }
public bool[] GetEdgeData() { return m_pEdges; }public CSobelEdge() { m_pEdges = null; m_Width = m_Height = 0; }
/// <summary>
/// Returns false only for a missing image. A zero threshold means pick one automatically. For
/// SOBEL_COMBINED each filter is thresholded on its own and a pixel that either marks is an edge.
/// </summary>
public bool DetectEdges(CTiff.CroppedTiff pOriginalTiff, CRect AOI, eEdgeType type, int threshold = 0) { if (pOriginalTiff == null) { return false; }
// xs weights the row above positively and the row below negatively, so it reacts to change down
// the image; ys does the same across columns.
int[,] xs = new int[,] { { 1, 2, 1 }, { 0, 0, 0 }, { -1, -2, -1 } };
int[,] ys = new int[,] { { -1, 0, 1 }, { -2, 0, 2 }, { -1, 0, 1 } };
CRect TiffRect = CRect.r(0, 0, pOriginalTiff.GetImageWidth() - 1, pOriginalTiff.GetImageHeight() - 1);
AOI.IntersectRect(TiffRect, AOI);
// A region that is (0,0,0,0) after clipping, including one passed in that way, falls back to the
// whole image.
m_AOI = AOI; if (m_AOI == CRect.r(0, 0, 0, 0)) { m_AOI = TiffRect; }
CTiff.CroppedTiff pSobelHTiff = null; if (type == eEdgeType.SOBEL_HORIZONTAL || type == eEdgeType.SOBEL_COMBINED) {
pSobelHTiff = pOriginalTiff.crop(m_AOI, false); CFilter f = new CFilter("Sobel Horizontal", xs, 0, 1, true); f.FilterTiff(pSobelHTiff); }
CTiff.CroppedTiff pSobelVTiff = null; if (type == eEdgeType.SOBEL_VERTICAL || type == eEdgeType.SOBEL_COMBINED) {
pSobelVTiff = pOriginalTiff.crop(m_AOI, false); CFilter f = new CFilter("Sobel Vertical", ys, 0, 1, true); f.FilterTiff(pSobelVTiff); }
if (type == eEdgeType.SOBEL_VERTICAL) { if (threshold == 0) { AutoSelectThreshold(pSobelVTiff, out threshold); }
Threshold(pSobelVTiff, threshold); } else if (type == eEdgeType.SOBEL_HORIZONTAL) {
if (threshold == 0) { AutoSelectThreshold(pSobelHTiff, out threshold); }
Threshold(pSobelHTiff, threshold); } else { int hThreshold = threshold, vThreshold = threshold;
if (threshold == 0) { AutoSelectThreshold(pSobelHTiff, out hThreshold); AutoSelectThreshold(pSobelVTiff, out vThreshold); }
// Threshold allocates a fresh m_pEdges each time, so the vertical map is held in vEdges before the
// horizontal pass; both crops come from m_AOI, so the two arrays match in length for the OR below.
Threshold(pSobelVTiff, vThreshold); bool[] vEdges = m_pEdges; Threshold(pSobelHTiff, hThreshold);
for (int i = 0; i < m_pEdges.Length; i++) { m_pEdges[i] |= vEdges[i]; } }
// A pixel is an edge when its filtered value is at least threshold; with width 4, row 1 column 2
// is element 6 both in the tiff and in m_pEdges.
return true; }public void Threshold(CTiff.CroppedTiff pTiff, int threshold)
{ if (null == pTiff) { return; }
m_Width = pTiff.GetImageWidth(); m_Height = pTiff.GetImageHeight(); m_pEdges = new bool[m_Width * m_Height];
int width = m_Width, q = 0;
for (int i = 0; i < m_Height; i++) { for (int j = 0, pp = q; j < m_Width; j++, pp++) { if (pTiff.GetSinglePixelValue(pp) < threshold) { m_pEdges[j + i * m_Width] = false; }
else { m_pEdges[j + i * m_Width] = true; } } q += width; } }
/// <summary>
/// Each coordinate is scaled, truncated, then offset: (10,7) at zoom 1.5 with offset (3,2) gives
/// (15,10) minus (3,2), so (12,8).
/// </summary>
public CPoint ImageToScreen(CPoint point, CPoint offset, double zoomFactor) { point.x = (int)((point.x) * zoomFactor);
point.y = (int)((point.y) * zoomFactor); point = point - offset; return point; }
/// <summary>
/// Starts at the mean, splits the pixels there, moves to the midpoint of the two class means and
/// stops when that value repeats: {0,0,10,10} gives 5 both times. Max(1, ...) covers an empty
/// class, so a uniform value of 8 puts every pixel high and settles at 4.
/// </summary>
public void AutoSelectThreshold(CTiff.CroppedTiff pTiff, out int threshold) {
threshold = 0; if (pTiff == null) { return; }
int w = pTiff.GetImageWidth(), h = pTiff.GetImageHeight(); int n = w * h, k = w; int sum = 0; float t1, t2;
t1 = t2 = 0f;
for (int i = 0, p = 0; i < h; i++, p += k) {
for (int j = 0, pp = p; j < w; j++, pp++) { sum = pTiff.GetSinglePixelValue(pp); t1 += sum; } }
t1 /= n; while (t1 != t2) { int numl = 0, numh = 0; float suml = 0f, sumh = 0f;
for (int i = 0, p = 0; i < h; i++, p += k) { for (int j = 0, pp = p; j < w; j++, pp++) {
sum = pTiff.GetSinglePixelValue(pp);
if (sum >= t1) { sumh += sum; numh += 1; } else { suml += sum; numl += 1; } } }
numh = Math.Max(1, numh); numl = Math.Max(1, numl); t2 = t1; t1 = (suml / numl + sumh / numh) / 2f; }
threshold = (int)t1; }
}
