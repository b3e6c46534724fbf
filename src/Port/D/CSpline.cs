/*
 * Holds a curve that gives one column per image row, defined by handles kept in row order.
 * CalculatePoints passes the handles, with row as the independent variable, to CalculateSpline, a
 * natural cubic spline, then keeps only the sampled points inside m_Boundary, which GetPosition
 * and the leftmost and rightmost queries read. Move shifts all handles and recomputes, whereas
 * MoveHandle and AddHandle change handles only and do not call CalculatePoints.
 */
namespace CALTADEX.Port.D;

internal class CSpline{public static readonly CRect BIG_RECT = CRect.r(int.MinValue, int.MinValue, int.MaxValue, int.MaxValue);
public int GetLength() { return m_NoOfPoints; }public CRect GetBoundary() { return m_Boundary; }
protected CList<CDrawingHandle> m_Handles=new();protected CPoint[] m_Points;protected int m_NoOfPoints;
protected CRect m_Boundary;
public CSpline() { m_Points = null; m_NoOfPoints = 0; m_Boundary = BIG_RECT; }
public CSpline(CPoint start_position, int length) : this(start_position, length, BIG_RECT) { }
public CSpline(CPoint start_position, int length, CRect boundary) {
// The start is clamped into the boundary and the length capped at the rows left before
// boundary.bottom: start (5,90), length 20 and bottom 100 give 10 points on rows 90 to 99.
m_Boundary = boundary; start_position.x = Math.Max(start_position.x, m_Boundary.left); start_position.x = Math.Min(start_position.x, m_Boundary.right);
start_position.y = Math.Max(start_position.y, m_Boundary.top); start_position.y = Math.Min(start_position.y, m_Boundary.bottom);
length = Math.Min(length, m_Boundary.bottom - start_position.y);
// A non-positive length leaves no points and no handles; otherwise the points form a straight
// vertical line with a handle at each end.
if (length > 0) { m_NoOfPoints = length; m_Points = new CPoint[m_NoOfPoints];
for (int i = 0; i < m_NoOfPoints; i++) { m_Points[i].x = start_position.x; m_Points[i].y = start_position.y + i; }
CDrawingHandle h = new CDrawingHandle(m_Points[0].x, m_Points[0].y, true, false); m_Handles.AddTail(h);
h = new CDrawingHandle(m_Points[m_NoOfPoints - 1].x, m_Points[m_NoOfPoints - 1].y, true, false); m_Handles.AddTail(h); }
else { m_Points = null; m_NoOfPoints = 0; } }
public CSpline(CList<CDrawingHandle> pHandles) : this(pHandles, BIG_RECT) { }
public CSpline(CList<CDrawingHandle> pHandles, CRect boundary) {
m_Boundary = boundary; POSITION<CDrawingHandle> pos = pHandles.GetHeadPosition();
while (pos != null) { CDrawingHandle h = new CDrawingHandle(pHandles.GetNext(ref pos)); m_Handles.AddTail(h); }
m_Points = null; CalculatePoints(); }
/// <summary>
/// height is an index into m_Points clamped to 0 through count-1, counted from the first kept point
/// rather than an image row.
/// </summary>
public CPoint GetPosition(int height)
{ height = Math.Max(0, height); height = Math.Min(m_NoOfPoints - 1, height); return m_Points[height]; }
public void Move(CPoint NewStartPoint) { if (m_Points == null) { return; } CPoint Offset;
Offset.x = NewStartPoint.x - m_Points[0].x; Offset.y = NewStartPoint.y - m_Points[0].y;
POSITION<CDrawingHandle> pos = m_Handles.GetHeadPosition();
while (pos != null) { CDrawingHandle h = m_Handles.GetNext(ref pos); h.SetCoord(h.GetCoord() + Offset, false, true); }
CalculatePoints(); }
/// <summary>
/// s^3 - s is zero at s = 0 and s = 1, so the curvature terms vanish at each knot and the curve
/// meets every knot exactly.
/// </summary>
static double CubicFunction(double x) { return (x) * (x) * (x) - (x); }
/// <summary>
/// Samples a natural cubic spline through (x[k], y[k]) at every integer from x[0] to x[last],
/// writing points[i - x[0]]; points needs x[last] - x[0] + 1 entries, and x must strictly increase
/// because the gaps are divisors.
/// </summary>
public static bool CalculateSpline(int[] x, int[] y, int no_of_handles, CPoint[] points)
{ double[] h = new double[no_of_handles], b = new double[no_of_handles], u = new double[no_of_handles], v = new double[no_of_handles]; double s;
int index;
for (int i = 0; i < no_of_handles; i++) { h[i] = b[i] = u[i] = v[i] = 0.0; }
// h is the diagonal of the tridiagonal system, b holds the gaps and v six times each interior
// change of slope; the loops below eliminate forward and substitute back to get the second
// derivatives u, with u[0] and u[last] left at 0 as the natural end condition.
for (int i = 1; i < no_of_handles - 1; i++) { h[i] = 2 * (x[i + 1] - x[i - 1]); }
for (int i = 0; i < no_of_handles - 1; i++) { b[i] = x[i + 1] - x[i]; }
for (int i = 1; i < no_of_handles - 1; i++) { v[i] = 6.0 * ((y[i + 1] - y[i]) / b[i] - (y[i] - y[i - 1]) / b[i - 1]); }
for (int i = 1; i < no_of_handles - 2; i++)
{ v[i + 1] = v[i + 1] - v[i] * b[i] / h[i]; h[i + 1] = h[i + 1] - b[i] * b[i] / h[i]; }
for (int i = no_of_handles - 2; i > 0; i--) { u[i] = (v[i] - b[i] * u[i + 1]) / h[i]; }
index = 0;
if (no_of_handles < 2) { return false; }
{ for (int i = x[0]; i <= x[no_of_handles - 1]; i++)
{
// index moves to the first interval whose right end is at or beyond i and restarts at 0 for each
// sample; b[last], always 0, is never reached.
while (i > x[index + 1]) { index += 1; }
s = (i - x[index]) / b[index];
// Linear interpolation plus the curvature correction: x {0,4}, y {10,30} has no interior knot, so
// u stays 0 and i = 2 gives s = 0.5 and 20, stored as points[2] = (2,20).
s = (s) * y[index + 1] + (1.0 - s) * y[index] + (b[index]) * (b[index]) * (CubicFunction(s) * u[index + 1] + CubicFunction(1.0 - s) * u[index]) / 6.0;
points[i - x[0]].y = (int)(s + 0.5); points[i - x[0]].x = i; index = 0; } return true; } }
public static bool CalculateExtraSpline(int[] x, int[] y, int no_of_handles, int x_val, out CPoint new_point)
{ double[] h = new double[no_of_handles], b = new double[no_of_handles], u = new double[no_of_handles], v = new double[no_of_handles]; double s;
int index;
if (no_of_handles < 2) { new_point = new CPoint(0, 0); return false; }
for (int i = 0; i < no_of_handles; i++) { h[i] = b[i] = u[i] = v[i] = 0.0; }
for (int i = 1; i < no_of_handles - 1; i++) { h[i] = 2 * (x[i + 1] - x[i - 1]); }
for (int i = 0; i < no_of_handles - 1; i++) { b[i] = x[i + 1] - x[i]; }
for (int i = 1; i < no_of_handles - 1; i++) { v[i] = (6.0 * ((y[i + 1] - y[i]) / b[i] - (y[i] - y[i - 1]) / b[i - 1])); }
for (int i = 1; i < no_of_handles - 2; i++)
{ v[i + 1] = v[i + 1] - v[i] * b[i] / h[i]; h[i + 1] = h[i + 1] - b[i] * b[i] / h[i]; }
for (int i = no_of_handles - 2; i > 0; i--) { u[i] = (v[i] - b[i] * u[i + 1]) / h[i]; }
// Extends the end intervals beyond the handles. Inside the handle range the result is always
// (0,0), and the return value is true unless there are fewer than two handles.
if (x_val < x[0]) { index = 0; s = (x_val - x[index]) / b[index];
// Below x[0] the first interval's formula is continued with s below 0; the branch below continues
// the last interval's with s above 1.
s = (s * y[index + 1] + (1.0 - s) * y[index] + (b[index]) * (b[index]) * (CubicFunction(s) * u[index + 1] + CubicFunction(1.0 - s) * u[index]) / 6.0);
// The computed value goes in the first CPoint argument and x_val in the second, the swapped order
// CalculatePoints uses.
new_point = new CPoint((int)(s + 0.5), x_val); }
else if (x_val > x[no_of_handles - 1]) { index = no_of_handles - 2; s = (x_val - x[index]) / b[index];
s = (s * y[index + 1] + (1.0 - s) * y[index] + (b[index]) * (b[index]) * (CubicFunction(s) * u[index + 1] + CubicFunction(1.0 - s) * u[index]) / 6.0);
new_point = new CPoint((int)(s + 0.5), x_val); }
else { new_point = new CPoint(0, 0); } return true; }
public void CalculatePoints() { int[] x = new int[m_Handles.GetCount()], y = new int[m_Handles.GetCount()];
CPoint point; int no_of_handles = 0;
POSITION<CDrawingHandle> pos = m_Handles.GetHeadPosition();
while (pos != null) { point = (m_Handles.GetNext(ref pos)).GetCoord();
// Row becomes the spline's x and column its y. The count grows only when the row changes, so a
// handle on the same row as the previous one overwrites it: rows 0, 0, 5 give two knots, taking
// the column of the second row-0 handle.
y[no_of_handles] = point.x; x[no_of_handles] = point.y;
if (no_of_handles == 0 || x[no_of_handles] - x[no_of_handles - 1] != 0) { no_of_handles += 1; } }
// The height assumes the head is the topmost handle and the tail the bottommost, the order
// AddHandle keeps.
CDrawingHandle pHead = m_Handles.GetHead(); int template_height = m_Handles.GetTail().GetCoord().y - pHead.GetCoord().y + 1;
CPoint[] points = new CPoint[template_height];
// With fewer than two distinct rows the previous points are left as they were.
if (CalculateSpline(x, y, no_of_handles, points)) { m_Points = points; m_NoOfPoints = template_height;
// Points are swapped back to (column, row) and compacted in place, keeping only those inside
// m_Boundary; pt is a copy and j never passes i, so nothing is overwritten before it is read.
int j = 0; for (int i = 0; i < m_NoOfPoints; i++) { CPoint pt = m_Points[i]; m_Points[j].x = pt.y; m_Points[j].y = pt.x; if (m_Boundary.PtInRect(m_Points[j])) { j += 1; } } m_NoOfPoints = j; } }
public void MoveHandle(int HandleIndex, int xOffset) { if (xOffset == 0) { return; }
int NoOfHandles = m_Handles.GetCount(); if (NoOfHandles < 1) { return; }
// The index is clamped: -3 selects the first handle and 9 with four handles the last.
HandleIndex = Math.Max(HandleIndex, 0); HandleIndex = Math.Min(HandleIndex, NoOfHandles - 1);
CDrawingHandle pHandle = m_Handles.GetAt(m_Handles.FindIndex(HandleIndex));
CPoint coord = pHandle.GetCoord(); coord.x += xOffset; pHandle.SetCoord(coord, true, true); }
public void MoveHandle(int HandleIndex, CPoint new_position) {
int NoOfHandles = m_Handles.GetCount(); if (NoOfHandles < 1) { return; }
HandleIndex = Math.Max(HandleIndex, 0); HandleIndex = Math.Min(HandleIndex, NoOfHandles - 1);
CDrawingHandle pHandle = m_Handles.GetAt(m_Handles.FindIndex(HandleIndex)); pHandle.SetCoord(new_position, false, true); }
public int GetHandleCount() { return m_Handles.GetCount(); }
public CPoint GetHandlePos(int HandleIndex) { int NoOfHandles = m_Handles.GetCount(); if (NoOfHandles < 1) { return CPoint.pt(0, 0); }
HandleIndex = Math.Max(HandleIndex, 0); HandleIndex = Math.Min(HandleIndex, NoOfHandles - 1);
CDrawingHandle pHandle = m_Handles.GetAt(m_Handles.FindIndex(HandleIndex)); return pHandle.GetCoord(); }
/// <summary>
/// Inserts before the first handle on a lower row, so a handle on an existing row goes after it.
/// Adding row 30 to handles at rows 10 and 50 lands between them and leaves corner flags alone; a
/// new topmost or bottommost handle takes the corner flag from the old end handle, and into an
/// empty list it is simply flagged.
/// </summary>
public void AddHandle(CPoint point) { CDrawingHandle pNew = new CDrawingHandle(point.x, point.y, false, false);
POSITION<CDrawingHandle> pos = m_Handles.GetHeadPosition(), ppos = pos; CDrawingHandle pHandle;
bool insert_before = false; bool top_is_bottom = true;
while ((pos!=null) && !insert_before) { ppos = pos; pHandle = m_Handles.GetNext(ref pos);
if (point.y < pHandle.GetCoord().y) { insert_before = true; } else { top_is_bottom = false; } }
if (pos==null && !insert_before) {
if (m_Handles.GetCount() > 0) { m_Handles.GetTail().SetCorner(false); } pNew.SetCorner(true); m_Handles.AddTail(pNew); }
else { if (top_is_bottom) {
m_Handles.GetHead().SetCorner(false); pNew.SetCorner(true); }
m_Handles.InsertBefore(ppos, pNew); }
}
/// <summary>
/// The corner flag is what these two methods set and read as the highlight.
/// </summary>
public void HighLightHandle(int HandleIndex) { int NoOfHandles = m_Handles.GetCount(); if (NoOfHandles < 1) { return; }
HandleIndex = Math.Max(HandleIndex, 0); HandleIndex = Math.Min(HandleIndex, NoOfHandles - 1);
CDrawingHandle pHandle = m_Handles.GetAt(m_Handles.FindIndex(HandleIndex)); pHandle.SetCorner(true); }
public bool IsHandleHighLighted(int HandleIndex) { int NoOfHandles = m_Handles.GetCount(); if (NoOfHandles < 1) { return false; }
HandleIndex = Math.Max(HandleIndex, 0); HandleIndex = Math.Min(HandleIndex, NoOfHandles - 1);
CDrawingHandle pHandle = m_Handles.GetAt(m_Handles.FindIndex(HandleIndex)); return pHandle.GetCorner(); }
public CPoint GetLeftMostPosition() { int leftmost_pos = int.MaxValue, leftmost_index = 0;
for (int i = 0; i < m_NoOfPoints; i++) { if (m_Points[i].x < leftmost_pos) { leftmost_pos = m_Points[i].x; leftmost_index = i; } } return m_Points[leftmost_index]; }
public CPoint GetRghtMostPosition() { int rghtmost_pos = 0, rghtmost_index = 0;
for (int i = 0; i < m_NoOfPoints; i++) { if (m_Points[i].x > rghtmost_pos) { rghtmost_pos = m_Points[i].x; rghtmost_index = i; } } return m_Points[rghtmost_index]; }
}
