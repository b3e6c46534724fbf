/*
 * Measures intensity spread per column of the area of interest: the area is cut into horizontal
 * stripes, each stripe's histogram limits give a max-minus-min curve, and one extra curve holds
 * the range across all stripes. CalcCurves must run first, since GetPeakInversion reads the
 * per-column overall maximum and minimum it stores.
 */
namespace CALTADEX.Port.D;

internal class CSpreadTransform : CImageTransform
{protected int[] m_MaxIntensities;protected int[] m_MinIntensities;
public CSpreadTransform() { m_MaxIntensities = null; m_MinIntensities = null; }
public bool CalcCurves(int HorzStrips = 1, int Smoothing = 1, bool bInvert = true)
{ if (m_pTiff == null) { return false; }
// A HorzStrips below 1 counts as 1; the extra curve slot holds the combined range.
m_NoOfCurves = Math.Max(HorzStrips, 1); m_pCurves = Alloc.array<CSignalProcessor>(m_NoOfCurves + 1);
m_MaxIntensities = new int[m_AreaOfInterest.Width() + 1]; m_MinIntensities = new int[m_AreaOfInterest.Width() + 1];
// Each curve owns a block of Width()+1 points: with Width() 99 and two stripes, the stripe curves
// use 0-99 and 100-199 and the combined curve 200-299.
CCurvePt[] pPt = Alloc.array<CCurvePt>((m_NoOfCurves + 1) * (m_AreaOfInterest.Width() + 1));
CVerticalStripe[] stripes = Alloc.array<CVerticalStripe>(m_NoOfCurves);
// Integer division, so rows left below the last stripe belong to none.
int vStrip = m_AreaOfInterest.Height() / m_NoOfCurves;
CRect stripe_aoi = m_AreaOfInterest; stripe_aoi.bottom = stripe_aoi.top + vStrip;
for (int i = 0; i < m_NoOfCurves; i++) { stripes[i].SetInputs(m_pTiff, stripe_aoi, CVerticalStripe.eWhatToCalculate.CALC_HIST, Smoothing); stripe_aoi += CPoint.pt(0, vStrip); }
for (int x = 0; x <= m_AreaOfInterest.Width(); x++)
{ int min_range = int.MaxValue; int max_range = 0;
int n = 0; for (int i = 0; i < m_NoOfCurves; i++) { int range, min, max;
stripes[i].UpdateCurrentXPosition(x + m_AreaOfInterest.left); stripes[i].GetHistLimits(out min, out max); range = max - min; pPt[n + x].SetInput(x); pPt[n + x].SetOutput(range);
min_range = Math.Min(min_range, min); max_range = Math.Max(max_range, max); n += m_AreaOfInterest.Width() + 1; }
// n now points at the last block, so the combined range lands there; it is also kept as this
// column's limits.
int intensity2 = max_range - min_range; pPt[n + x].SetInput(x); pPt[n + x].SetOutput(intensity2); m_MaxIntensities[x] = max_range; m_MinIntensities[x] = min_range; }
int count = 0; for (int i = 0; i <= m_NoOfCurves; i++, count += m_AreaOfInterest.Width() + 1)
{ m_pCurves[i].SetSamplePairs(pPt, count, m_AreaOfInterest.Width() + 1); }
int n2 = m_AreaOfInterest.Width(); double[] v = new double[n2];
// pushPrefix and popPrefix bracket each curve's processing with its index label and must stay
// paired.
for (int i = 0; i <= m_NoOfCurves; i++)
{ Port.pushPrefix($"CURVE{i}"); m_pCurves[i].NoiseReduction(3, 10); if (bInvert) { m_pCurves[i].InvertSignal(m_UpperBound); }
m_pCurves[i].Normalise(m_UpperBound); m_pCurves[i].FitN(14, out _, v, n2); Port.popPrefix(); }
return true; }
/// <summary>
/// Compares the level (maximum plus minimum) at the peak with the troughs on either side. The
/// result is -1 when both sides are higher, 1 when both are lower, and 0 when the sides are mixed
/// or the trough lookup fails.
/// </summary>
public int GetPeakInversion(int pk_pos){ int left_index, right_index; double left_pos, right_pos;
// Troughs are looked up on the combined curve; all indexes are column offsets into the arrays
// filled by CalcCurves.
if (!GetTroughDetails(m_NoOfCurves, pk_pos, out left_index, out left_pos, out right_index, out right_pos)) { return 0; }
int max_intensity=m_MaxIntensities[pk_pos],max_intensity_left=m_MaxIntensities[left_index],max_intensity_right=m_MaxIntensities[right_index];
int min_intensity = m_MinIntensities[pk_pos], min_intensity_left = m_MinIntensities[left_index], min_intensity_right = m_MinIntensities[right_index];
int max_delta_left = max_intensity_left-max_intensity, max_delta_right =max_intensity_right-max_intensity;
int min_delta_left=min_intensity-min_intensity_left,min_delta_right=min_intensity-min_intensity_right;
// Peak 200/50 with left 220/60 gives delta_left 30, and right 210/45 gives 5; both are positive,
// so the result is -1.
int delta_left=max_delta_left-min_delta_left, delta_right=max_delta_right-min_delta_right;
if (delta_left > 0 && delta_right > 0) { return -1; } if (delta_left < 0 && delta_right < 0) { return 1; } return 0; }
}
