/*
 * Keeps a byte mask over a rectangle of the owner gel, one byte per pixel in row-major order, with
 * the row width taken from m_MapRect. Create must run first, because the buffer is null until then
 * and again after Clear. The drawing methods set pixels, while WipeOutsideCircle and ApplyAOI zero
 * the pixels outside an area. DrawChord, IsItAnEdgePixel and ApplyAOI take gel coordinates and
 * subtract the map's top-left corner. SetPixelValues, ValidateCoords, DrawCircle and
 * WipeOutsideCircle work in map coordinates, where (0,0) is the map's first byte.
 */
using System;

namespace CALTADEX.Port.ColonyCounting
{
    public class CGelMap
    {
        /// <summary>
        /// Marks an undetected pixel. The edge test and ApplyAOI treat only this value as empty.
        /// </summary>
        public const int EMPTY_PIXEL = 0;
        /// <summary>
        /// Marks a detected pixel. DrawCircle writes it, and MeasureSpots starts a new spot only on
        /// this exact value.
        /// </summary>
        public const int SPOT_PIXEL = 255;

        /// <summary>
        /// Supplies the gel size and the spot-detection parameters used by Create and
        /// WipeOutsideCircle.
        /// </summary>
        private readonly CGelBase m_pOwnerGel;
        /// <summary>
        /// Row-major buffer of m_MapRect.Width() times m_MapRect.Height() bytes, created
        /// zero-filled by Create.
        /// </summary>
        private byte[] m_pGelMap;
        /// <summary>
        /// Places the map in gel coordinates. Its left and top are subtracted to turn gel
        /// coordinates into buffer indexes.
        /// </summary>
        private CRect m_MapRect;

        /// <summary>
        /// Starts with an empty rectangle and no buffer, so Create must be called before anything
        /// reads or draws.
        /// </summary>
        public CGelMap(CGelBase pOwnerGel)
        {
            m_pOwnerGel = pOwnerGel;
            m_MapRect = CRect.r(0, 0, 0, 0);
        }

        public void Create(CRect? mapr = null)
        {
            // A null rectangle, or one whose size equals zero, falls back to the whole gel from
            // (0,0). For a 640x480 gel that gives a rect of (0,0,640,480) and a 307200-byte
            // buffer.
            m_MapRect = mapr ?? CRect.r(0, 0, 0, 0);
            CSize gelSize = m_pOwnerGel.GetSize();
            if (m_MapRect.Size() == CSize.sz(0, 0))
            {
                m_MapRect = CRect.r(CPoint.pt(0, 0), gelSize);
            }

            int bufflen = m_MapRect.Width() * m_MapRect.Height();
            Clear();
            m_pGelMap = new byte[bufflen];
        }

        public void Clear()
        {
            m_pGelMap = null;
        }

        /// <summary>
        /// Expects (x,y) in gel coordinates inside the map, or the index goes out of range. An
        /// empty pixel is never an edge. A non-empty pixel is an edge if any pixel of its 3x3
        /// neighbourhood lies outside the map or is empty, so a set pixel in map column 0 returns
        /// true at once.
        /// </summary>
        public bool IsItAnEdgePixel(int x, int y)
        {
            int xloop;
            int yloop;
            int w = m_MapRect.Width();
            int h = m_MapRect.Height();
            int xadj = x - m_MapRect.left;
            int yadj = y - m_MapRect.top;
            int start = xadj + yadj * w;
            {
                if (m_pGelMap[start] > 0)
                {
                    for (xloop = xadj - 1; xloop < xadj + 2; xloop++)
                    {
                        if (xloop < 0 || xloop >= w)
                        {
                            return true;
                        }
                        for (yloop = yadj - 1; yloop < yadj + 2; yloop++)
                        {
                            if (yloop < 0 || yloop >= h)
                            {
                                return true;
                            }
                            int bp = xloop + yloop * w;
                            if (m_pGelMap[bp] == EMPTY_PIXEL)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage. It counts every non-zero byte, so
        /// chord markers count as well as SPOT_PIXEL. For example, 2500 set pixels in a 100x100 map
        /// give 0.25.
        /// </summary>
        public double GetPercentageDetectedArea()
        {
            if (m_pGelMap == null)
            {
                return 0.0;
            }

            int numSpotPixels = 0;
            int numTotalPixels = 0;
            // The loops only set the pixel count. The running index numTotalPixels walks the
            // buffer in row-major order.
            for (int yloop = m_MapRect.top; yloop < m_MapRect.bottom; yloop++)
            {
                for (int xloop = m_MapRect.left; xloop < m_MapRect.right; xloop++)
                {
                    if (m_pGelMap[numTotalPixels] > EMPTY_PIXEL)
                    {
                        numSpotPixels++;
                    }
                    numTotalPixels++;
                }
            }

            double percentDetectedArea = 0.0;
            // A map with no set pixels returns 0.0 without dividing, which also covers a
            // zero-sized map.
            if (numSpotPixels > 0)
            {
                percentDetectedArea = numSpotPixels / (double)numTotalPixels;
            }

            return percentDetectedArea;
        }

        public void DrawChord(CChord pChord, byte PixelValue)
        {
            DrawChord(pChord.m_StartPoint.x,
                      pChord.m_StartPoint.y,
                      pChord.m_ChordLength,
                      PixelValue);
        }

        /// <summary>
        /// Takes gel coordinates and does no clipping, so the run must fit in the buffer. With a
        /// map at left 10, top 5 and width 100, a chord at (15,7) of length 4 writes indexes 205 to
        /// 208.
        /// </summary>
        public void DrawChord(int x, int y, int w, byte PixelValue)
        {
            int xx = x - m_MapRect.left;
            int yy = y - m_MapRect.top;
            int start = yy * m_MapRect.Width() + xx;
            memset(start, PixelValue, w);
        }

        /// <summary>
        /// Writes len bytes from start. A zero or negative len writes nothing.
        /// </summary>
        void memset(int start, byte v, int len)
        {
            for(int i=0; i<len; i++)
            {
                m_pGelMap[i + start] = v;
            }

        }

        /// <summary>
        /// Draws every chord of the binary image with the same value, so the chords must lie inside
        /// this map.
        /// </summary>
        public void DrawChords(CBinaryImage pBinaryImage, byte PixelValue)
        {
            var pSpotChords = pBinaryImage.m_SpotChords;
            foreach (CChord pChord in pSpotChords)
            {
                DrawChord(pChord, PixelValue);
            }
        }

        /// <summary>
        /// Fills a disc of SPOT_PIXEL around a centre in map coordinates, one row at a time. The
        /// radius is Diameter / 2 with integer division, so a diameter of 6 gives a centre row from
        /// x-3 of length 6, one pixel short on the right.
        /// </summary>
        public void DrawCircle(CPoint Point, int Diameter)
        {
            int Radius = Diameter / 2;
            int MaxLength = (int)Math.Pow(Radius, 2);
            int PixelXoffset = Radius;
            int RowLength = Diameter;
            CPoint NewPoint = CPoint.pt(Point.x - PixelXoffset, Point.y);
            int ClippedLength = RowLength;
            // The row is clipped before SetPixelValues, because SetPixelValues writes nothing for
            // a run that needs clipping.
            ValidateCoords(ref NewPoint, ref ClippedLength);
            SetPixelValues(NewPoint, ClippedLength, SPOT_PIXEL);

            // For each row offset h, the loop moves the row's half-width inward while that brings
            // the squared distance closer to Radius². A is the current offset at this row, B is
            // one step in, and C is one step in at row h-1. RowLength drops by 2 per step to stay
            // centred. For radius 3 (9): h=1 keeps offset 3, giving length 7; h=2 gives A=13 and
            // B=8, so the offset becomes 2 and the length 5; h=3 gives the offset 1 and the length
            // 3.
            for (int h = 1; h <= Radius; h++)
            {
                int DY2 = (int)Math.Pow(h, 2);

                bool CheckForBetter;
                do
                {
                    int A2 = (int)Math.Pow(PixelXoffset, 2) + DY2;
                    int B2 = (int)Math.Pow(((double)PixelXoffset - 1), 2) + DY2;
                    int C2 = (int)Math.Pow(((double)PixelXoffset - 1), 2) + (int)Math.Pow(((double)h - 1), 2);
                    double Ad = Math.Abs((double)(A2 - MaxLength));
                    double Bd = Math.Abs((double)(B2 - MaxLength));
                    double Cd = Math.Abs((double)(C2 - MaxLength));
                    CheckForBetter = false;
                    if ((Cd < Ad) && (Cd < Bd))
                    {
                        CheckForBetter = true;
                    }
                    if ((CheckForBetter) || (Bd < Ad))
                    {
                        PixelXoffset--;
                        RowLength -= 2;
                    }
                } while (CheckForBetter);

                NewPoint = CPoint.pt(Point.x - PixelXoffset, Point.y - h);
                ClippedLength = RowLength;
                // Rows above or below the map are skipped, while ValidateCoords clips each row's
                // horizontal run.
                if ((NewPoint.y >= 0) && (NewPoint.y < m_MapRect.Height()))
                {
                    ValidateCoords(ref NewPoint, ref ClippedLength);
                    SetPixelValues(NewPoint, ClippedLength, SPOT_PIXEL);
                }

                // The row below uses the same start point and length as the row above, clipped
                // on its own, keeping the disc symmetric when it is cut off at the left edge.
                NewPoint = CPoint.pt(Point.x - PixelXoffset, Point.y + h);
                ClippedLength = RowLength;
                if ((NewPoint.y >= 0) && (NewPoint.y < m_MapRect.Height()))
                {
                    ValidateCoords(ref NewPoint, ref ClippedLength);
                    SetPixelValues(NewPoint, ClippedLength, SPOT_PIXEL);
                }
            }
        }

        /// <summary>
        /// Zeroes every map pixel outside the largest circle inscribed in the area of interest, or
        /// in the whole gel when that area is null. It always returns true.
        /// </summary>
        public bool WipeOutsideCircle()
        {
            CRect AOI = m_pOwnerGel.GetSpotDetectParams().m_AreaOfInterest;
            if (AOI.IsRectNull())
            {
                CSize GelSize = m_pOwnerGel.GetSize();
                AOI = CRect.r(CPoint.pt(0, 0), GelSize);
            }
            int AOIwidth = AOI.Width();
            int AOIheight = AOI.Height();
            CPoint AOICenter = CPoint.pt(0, 0);
            int Radius;
            // The radius is half the shorter side. The centre is first relative to the area's
            // top-left corner, so an area of (100,50,500,350) gives radius 150 and centre
            // (200,150). With the map at (0,0), this becomes (300,200).
            if (AOIwidth > AOIheight)
            {
                Radius = AOIheight / 2;
                AOICenter.x = AOIwidth / 2;
                AOICenter.y = Radius;
            }
            else
            {
                Radius = AOIwidth / 2;
                AOICenter.x = Radius;
                AOICenter.y = AOIheight / 2;
            }

            // Moves the centre into map coordinates. It is shifted whenever the map and the AOI
            // start at different positions.
            if (m_MapRect.left != AOI.left)
            {
                AOICenter.x -= m_MapRect.left - AOI.left;
            }

            if (m_MapRect.top != AOI.top)
            {
                AOICenter.y -= m_MapRect.top - AOI.top;
            }

            int MaxLength = (int)Math.Pow(Radius, 2);
            int PixelXoffset = Radius;
            int RowLength = 0;
            CPoint Point = CPoint.pt(AOICenter.x - PixelXoffset, AOICenter.y);

            // On each row, the left run zeroes columns 0 to Point.x inclusive, and the right run
            // starts at the mirrored column 2·cx − Point.x. With centre 300 and offset 150, that
            // zeroes columns 0 to 150 and columns 450 onward, keeping 151 to 449.
            if ((Point.y >= 0) && (Point.y < m_MapRect.Height()))
            {
                CPoint NewPoint = CPoint.pt(0, Point.y);
                if (Point.x > 0)
                {
                    NewPoint.x = 0;
                    RowLength = Math.Min(m_MapRect.Width() - 1, (Point.x)) + 1;
                    SetPixelValues(NewPoint, RowLength, 0);
                }
                NewPoint.x = 2 * AOICenter.x - Point.x;
                // A mirrored column at or past the right edge leaves nothing to zero on that side.
                if (NewPoint.x < m_MapRect.Width())
                {
                    NewPoint.x = Math.Max(0, NewPoint.x);
                    RowLength = m_MapRect.Width() - NewPoint.x;
                    SetPixelValues(NewPoint, RowLength, 0);
                }
            }

            // Both start at the map height. After the loop they hold the top and bottom circle
            // rows, which mark where the full-row wipes begin. With radius 0 the loop does not
            // run, so the first full-row loop zeroes every row.
            int AOIYstop = m_MapRect.Height();
            int AOIYStart = AOIYstop;

            for (int h = 1; h <= Radius; h++)
            {
                int DY2 = (int)Math.Pow(h, 2);

                bool CheckForBetter;
                do
                {
                    int A2 = (int)Math.Pow(PixelXoffset, 2) + DY2;
                    int B2 = (int)Math.Pow(((double)PixelXoffset - 1), 2) + DY2;
                    int C2 = (int)Math.Pow(((double)PixelXoffset - 1), 2) + (int)Math.Pow(((double)h - 1), 2);
                    double Ad = Math.Abs((double)(A2 - MaxLength));
                    double Bd = Math.Abs((double)(B2 - MaxLength));
                    double Cd = Math.Abs((double)(C2 - MaxLength));
                    CheckForBetter = false;
                    if ((Cd < Ad) && (Cd < Bd))
                    {
                        CheckForBetter = true;
                    }
                    if ((CheckForBetter) || (Bd < Ad))
                    {
                        PixelXoffset--;
                        RowLength -= 2;
                    }
                } while (CheckForBetter);

                AOIYstop = AOICenter.y - h;

                Point = CPoint.pt(AOICenter.x - PixelXoffset, AOIYstop);
                if ((Point.y >= 0) && (Point.y < m_MapRect.Height()))
                {
                    var NewPoint = CPoint.pt(0, Point.y);
                    if (Point.x > 0)
                    {
                        NewPoint.x = 0;
                        RowLength = Math.Min(m_MapRect.Width() - 1, (Point.x)) + 1;
                        SetPixelValues(NewPoint, RowLength, 0);
                    }
                    NewPoint.x = 2 * AOICenter.x - Point.x;
                    if (NewPoint.x < m_MapRect.Width())
                    {
                        NewPoint.x = Math.Max(0, NewPoint.x);
                        RowLength = m_MapRect.Width() - NewPoint.x;
                        SetPixelValues(NewPoint, RowLength, 0);
                    }
                }
                AOIYStart = AOICenter.y + h;
                Point = CPoint.pt(AOICenter.x - PixelXoffset, AOIYStart);
                if ((Point.y >= 0) && (Point.y < m_MapRect.Height()))
                {
                    CPoint NewPoint = CPoint.pt(0, Point.y);
                    if (Point.x >= 0)
                    {
                        NewPoint.x = 0;
                        RowLength = Math.Min(m_MapRect.Width() - 1, (Point.x)) + 1;
                        NewPoint.y = Point.y;
                        SetPixelValues(NewPoint, RowLength, 0);
                    }
                    NewPoint.x = 2 * AOICenter.x - Point.x;
                    if (NewPoint.x < m_MapRect.Width())
                    {
                        NewPoint.x = Math.Max(0, NewPoint.x);
                        RowLength = m_MapRect.Width() - NewPoint.x;
                        NewPoint.y = Point.y;
                        SetPixelValues(NewPoint, RowLength, 0);
                    }
                }
            }
            RowLength = m_MapRect.Width();
            // Zeroes the full rows above the circle. A negative top row skips this.
            for (int j = 0; j < AOIYstop; j++)
            {
                CPoint p = CPoint.pt(0, j);
                SetPixelValues(p, RowLength, 0);
            }

            // Zeroes the full rows below the circle's bottom row.
            for (int j = AOIYStart + 1; j < m_MapRect.Height(); j++)
            {
                var p = CPoint.pt(0, j);
                SetPixelValues(p, RowLength, 0);
            }

            return true;
        }

        /// <summary>
        /// Takes map coordinates. If ValidateCoords has to adjust anything, nothing is written at
        /// all, so callers clip first. For example, a run at (95,y) of length 10 in a 100-wide map
        /// is dropped, while DrawCircle first clips it to length 5.
        /// </summary>
        public void SetPixelValues(CPoint Point, int Length, byte PixelValue)
        {
            if (!ValidateCoords(ref Point, ref Length))
            {
                return;
            }

            int PixelIndex = Point.y * m_MapRect.Width() + Point.x;

            SetPixelValues(PixelIndex, Length, PixelValue);
        }

        /// <summary>
        /// Uses a raw buffer index with no bounds check.
        /// </summary>
        public void SetPixelValues(int StartIndex, int Length, byte PixelValue)
        {
            memset(StartIndex, PixelValue, Length);
        }

        public byte[] GetGelMap()
        {
            // Returns the live buffer itself. MeasureSpots writes chord markers into this array
            // and later calls Clear.
            return m_pGelMap;
        }

        public CRect GetRect()
        {
            return m_MapRect;
        }

        /// <summary>
        /// Clamps a run to the map and returns false if any value had to change. Clamping y moves
        /// the run to the first or last row without shortening it.
        /// </summary>
        public bool ValidateCoords(ref CPoint Point, ref int Length)
        {
            bool IsValid = true;

            if (Point.x < 0)
            {
                // A negative start shortens the run by the overhang, so a start of -2 with length
                // 7 becomes a start of 0 with length 5.
                Length = Length + Point.x;
                Point.x = 0;
                IsValid = false;
            }

            if (Point.x >= m_MapRect.Width())
            {
                Point.x = m_MapRect.Width() - 1;
                // A start at or past the right edge leaves nothing to draw.
                Length = 0;
                IsValid = false;
            }

            if ((Point.x + Length) > m_MapRect.Width())
            {
                Length = m_MapRect.Width() - Point.x;
                IsValid = false;
            }

            if (Point.y < 0)
            {
                Point.y = 0;
                IsValid = false;
            }

            if (Point.y >= m_MapRect.Height())
            {
                Point.y = m_MapRect.Height() - 1;
                IsValid = false;
            }

            // Covers runs that lie wholly left of the map, such as a start of -10 with length 5.
            if (Length < 0)
            {
                Length = 0;
                IsValid = false;
            }

            return IsValid;
        }

        /// <summary>
        /// Keeps only the mask pixels inside the shape and zeroes the rest. Shape coordinates are
        /// gel coordinates, and points outside the map are ignored. A shape with no interior
        /// (kind "none") leaves the map as it is.
        /// </summary>
        public void ApplyAOI(ShapeGeometry aoi)
        {
            // The new buffer starts zero-filled, and only interior pixels copy their old value, so
            // chord markers survive as they are. Create must have run first. Repeated interior
            // points only copy the same byte again.
            byte[] newMap = new byte[m_pGelMap.Length];
            bool bHasInterior = false;

            int w = m_MapRect.Width();

            aoi.iterateInterior((gx, gy) =>
            {
                bHasInterior = true;
                int xx = gx - m_MapRect.left;
                int yy = gy - m_MapRect.top;
                if (xx < 0 || xx >= w || yy < 0 || yy >= m_MapRect.Height())
                {
                    return;
                }

                newMap[yy * w + xx] = m_pGelMap[yy * w + xx];
            });

            if (bHasInterior)
            {
                m_pGelMap = newMap;
            }
        }
    }
}
