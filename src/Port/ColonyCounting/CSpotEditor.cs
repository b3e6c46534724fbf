using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Port.ColonyCounting
{
    /// <summary>
    /// Collects user pen, erase, split-line and grow edits in a private map, then merges them into
    /// the gel's unmeasured map and measures the affected spots again.
    /// </summary>
    public class CSpotEditor
    {
        public const int DRAWING            = 0;
        public const int ERASING            = 1;
        public const int PEAK_BOX_SIZE      = 4;    // Odd-number size for square checked during peak finding
        public const int PEAK_VALIDITY_BOX_SIZE = 64; // Pixels squared...

        // Properties of the gel being edited
        protected CGelBase      m_pEditedGel;
        protected CRect         m_AffectedArea;
        protected CRect         m_GrowArea;
        protected int           m_DrawType;
        protected bool          m_bAllowAutoSplit;

        // Positions and distances
        protected CPoint        m_LastPoint;
        protected CPoint        m_DrawingOffset;
        protected double        m_DrawingZoomFactor;

        // For editing a complete gel map...
        protected CGelMap       m_pEditMap;

        /// <summary>
        /// Writes zero along the line, cutting a spot in the map into parts.
        /// </summary>
        public static void drawSplitLine(CGelMap map, CPoint a, CPoint b)
        {
            int numpels;
            CPoint[] pels = FindLinePixels(a, b, out numpels);
            for (int i = 0; i < numpels; i++)
            {
                var pel = pels[i];
                map.SetPixelValues(pel, 1, 0);
            }
        }

        public CSpotEditor(CGelBase pGel, int DrawType = DRAWING, bool bAllowSplitting=false, double ZoomFactor=1.0)
        {
            m_pEditedGel	= null;
            m_pEditMap	= null;
            m_GrowArea = CRect.r(0, 0, 0, 0);
            Initialise(pGel, DrawType, bAllowSplitting, ZoomFactor);
        }

        /// <summary>
        /// The affected area starts inverted (left and top at int.MaxValue, right and bottom at 0)
        /// so the first UpdateAffectedArea replaces it; EditingComplete tests for this marker.
        /// </summary>
        public void Initialise(CGelBase pGel, int DrawType = DRAWING, bool bAllowSplitting=false, double ZoomFactor=1.0)
        {
            m_pEditedGel	= pGel;
            m_bAllowAutoSplit = bAllowSplitting;
            m_pEditMap		= new CGelMap(m_pEditedGel);
            m_pEditMap.Create();
            m_AffectedArea	= CRect.r(0x7fffffff, 0x7fffffff, 0, 0);
            m_DrawType	= DrawType;
            m_LastPoint	= CPoint.pt(-1, -1);
            m_DrawingZoomFactor = ZoomFactor;
        }

        /// <summary>
        /// Order matters: old spots in the area are removed and painted into the map before the
        /// edit map is overlaid, and the split level is restored only after measuring.
        /// </summary>
        public void EditingComplete()
        {
            CSize GelSize = m_pEditedGel.GetSize();

            // Merge the m_EditMap mask with the existing m_pEditedGel's
            // m_pUnmeasuredGelMap

            if (m_AffectedArea == CRect.r(0x7fffffff, 0x7fffffff, 0, 0))
            {
                // No edit was recorded, so the whole gel is treated as affected.
                m_AffectedArea = CRect.r(0, 0, GelSize.cx - 1, GelSize.cy - 1);
            }
            else
            {
                // Filling in intensity-dependent edit changes the
                // affected area after calling MeasureGelMap, so need a border
                // around the affected area for the subsequent measurements...

                m_AffectedArea.InflateRect(1, 1);
            }
            CGelMap pGelMap = m_pEditedGel.m_pUnmeasuredGelMap;
            pGelMap.Create();

            List<CSpotBase> pAffectedSpots = new List<CSpotBase>();

            // Remove overlapping spots...
            m_AffectedArea = IncludeAffectedSpots(pGelMap, pAffectedSpots);
            CRect MeasuredArea = IncludeAffectedSpots(pGelMap, pAffectedSpots);

            OverlayEditMap(pGelMap);

            CSpotDetectParams pParams = m_pEditedGel.GetSpotDetectParams();
            int SplitLevel = pParams.m_SplitLevel;

            // Splitting is turned off for this measure unless allowed, then set back below so the
            // stored settings stay unchanged.
            if (!m_bAllowAutoSplit)
            {
                pParams.m_SplitLevel = 0;
            }

            m_pEditedGel.m_DetectionState = 1;

            m_pEditedGel.GetSpotsInGel();

            int nRetVal = m_pEditedGel.m_pAnalysis.MeasureSpots(false, MeasuredArea);

            pParams.m_SplitLevel = SplitLevel;

            RestoreOldSpotInfo(pAffectedSpots);

            if (nRetVal != 1)
            {
                CancelledMeasure();
            }
        }

        /// <summary>
        /// The first point draws a single disc; later points fill the straight path from the last
        /// point so fast moves leave no gaps.
        /// </summary>
        public void DrawSpot(CPoint Point)
        {
            int nDiameter = UpdateAffectedArea(Point);

            if (m_LastPoint == CPoint.pt(-1, -1))
            {
                DrawOnOverlays(Point, nDiameter);
            }
            else
            {
                // Only later points are bounds-checked; the first one relies on clipping in
                // DrawLineOnOverlays.
                if ((Point.x < 0) || (Point.y < 0) ||
                    (Point.x >= m_pEditMap.GetRect().Width()) ||
                    (Point.y >= m_pEditMap.GetRect().Height()))
                    return;

                int nNumPixels;
                CPoint[] Pels = FindLinePixels(Point, m_LastPoint, out nNumPixels);
                for (int i = 0;i < nNumPixels; i++)
                    DrawOnOverlays(Pels[i], nDiameter);
            }

            m_LastPoint = Point;
        }

        public void DrawSplitLine(CPoint StartPoint, CPoint EndPoint)
        {
            int nNumPixels;
            CPoint[] Pels = FindLinePixels(StartPoint, EndPoint, out nNumPixels);
            for (int i=0; i < nNumPixels; i++)
            {
                m_pEditMap.SetPixelValues(Pels[i], 1, CGelMap.SPOT_PIXEL);
            }
            m_AffectedArea = CRect.r(StartPoint, EndPoint);
            m_AffectedArea.NormalizeRect();
        }

        /// <summary>
        /// Grows a spot from the brightest pixel near the click over pixels at least (100 -
        /// m_GrowPercentage)% of that peak; e.g. peak 1000 and 30% gives a threshold of 700.
        /// </summary>
        public void GrowPeak(ref CPoint Point)
        {
            // Used to remove background, at a user defined intensity

            // Find a local peak close to point
            ushort intensity = 0;
            FindLocalPeak(ref Point, ref intensity);

            // Get the local region height and width...
            m_GrowArea = CRect.r(Point, CSize.sz(1, 1));
            m_GrowArea.InflateRect(PEAK_VALIDITY_BOX_SIZE, PEAK_VALIDITY_BOX_SIZE);
            CSize sz =  m_pEditedGel.GetSize();
            CRect gelRect = CRect.r(0,0,sz.cx,sz.cy);
            // The grow area is the peak inflated by 64 pixels each side, cut to the gel.
            m_GrowArea.IntersectRect(m_GrowArea,gelRect);

            // For a percentage/m_GrowFraction of 50, we want to do a strict
            // growth from the peak pixel.  Therefore, each point inspected
            // should have an intensity larger than that of the peak pixel!
            CSpotDetectParams pParams = m_pEditedGel.GetSpotDetectParams();
            double dGrowFraction = (100.0 - pParams.m_GrowPercentage) / 100.0;
            ushort nMinIntensity = (ushort)(intensity * dGrowFraction);

            // Check that valid pixels are in m_GrowArea...
            if (!IsPeakSuitable(nMinIntensity))
                return;

            // Want to make the peak a binary level at the point clicked.
            DrawOnOverlays(Point, 1);

            // Extent of what to measure is changed during the peak dilation,
            // so must reset before we go on...
            UpdateAffectedArea(Point, 0);

            // Dilate a binary image around 'Point' using intensity thresholded against nMinIntensity
            if (DilatePeak(Point, nMinIntensity))
            {
                // Measure the editted gel...
                EditingComplete();
            }
        }

        /// <summary>
        /// Like GrowPeak, but the threshold is the intensity at the clicked point, not a fraction
        /// of the peak.
        /// </summary>
        public void GrowEdge(ref CPoint Point)
        {
            // Used to remove background, at a user defined intensity

            // Find a local peak close to point
            CPoint OriginalPoint = Point;
            ushort intensity = 0;
            FindLocalPeak(ref Point, ref intensity);

            // Get the local region height and width...
            m_GrowArea = CRect.r(Point, CSize.sz(1, 1));
            m_GrowArea.InflateRect(PEAK_VALIDITY_BOX_SIZE, PEAK_VALIDITY_BOX_SIZE);
            CSize sz = m_pEditedGel.GetSize();
            CRect gelRect = CRect.r(0, 0, sz.cx, sz.cy);
            m_GrowArea.IntersectRect(m_GrowArea,gelRect);

            // Don't dilate an edge if there is no local maximum!
            ushort nMinIntensity = (ushort)m_pEditedGel.GetTiff().GetAveragePixelValue(OriginalPoint);

            if (!IsPeakSuitable(nMinIntensity))
                return;

            // Want to make the edge a binary level at the point clicked.
            // Draw a single edge pixel, which will be used to dilate pixels that neighbour
            // greater than nMinIntensity (which is based on the amount the user clicked up or down from 'Point')
            m_pEditMap.SetPixelValues(Point, 1, CGelMap.SPOT_PIXEL);

            // Extent of what to measure changed during the peak dilation...
            UpdateAffectedArea(Point, 0);

            // Dilate a binary image around 'Point' using intensity thresholded against nMinIntensity
            if (DilatePeak(Point, nMinIntensity))
            {
                // Measure the editted gel...
                EditingComplete();
            }
        }

        /// <summary>
        /// Removes every spot touching m_AffectedArea from the gel, paints its shape into the map
        /// as 255, and returns the area grown to cover those spots.
        /// </summary>
        protected CRect IncludeAffectedSpots(CGelMap pGelMap, List<CSpotBase> pAffectedSpots=null)
        {
            CRect TotalAreaAffected = m_AffectedArea;
            List<CSpotBase> pSpots = m_pEditedGel.GetSpotsInGel();
            int i = pSpots.Count > 0 ? 0 : -1;

            while (i >= 0)
            {
                int removePos = i;
                CSpotBase pSpot = pSpots[i];
                if (++i >= pSpots.Count)
                    i = -1;

                CRect AreaAffected;
                if ((pSpot != null) &&
                    pSpot.IsSpotInRect(m_AffectedArea, out AreaAffected, false))
                {
                    // Found a spot that is partially in the affected area
                    pSpots.RemoveAt(removePos);
                    // After RemoveAt the next spot shifts into removePos, so the index stays
                    // there.
                    i = removePos < pSpots.Count ? removePos : -1;
                    if (pSpot.m_bSelected)
                        m_pEditedGel.m_NumSelectedSpots--;
                    m_pEditedGel.RemoveSpotMeasurements(pSpot);

                    // Get rid of the derived class parts as well
                    RemoveSpotExtra(pSpot);

                    TotalAreaAffected.UnionRect(TotalAreaAffected, AreaAffected);
                    pGelMap.DrawChords(pSpot.m_BinaryImage, CGelMap.SPOT_PIXEL);
                    if (pAffectedSpots != null)
                        pAffectedSpots.Add(pSpot);
                }
            }
            return TotalAreaAffected;
        }
        protected virtual void RemoveSpotExtra(CSpotBase pSpot)
        {
        }

        /// <summary>
        /// Copies edit-map pixels of 255 into the gel map: set them when drawing, clear them when
        /// erasing.
        /// </summary>
        protected void OverlayEditMap(CGelMap pGelMap)
        {
            CSize GelSize = m_pEditedGel.GetSize();
            byte[] pGelPels = pGelMap.GetGelMap();
            byte[] pEditPels = m_pEditMap.GetGelMap();

            m_AffectedArea.IntersectRect(m_AffectedArea, CRect.r(0, 0, GelSize.cx - 1, GelSize.cy - 1));

            for (int nRow = m_AffectedArea.top; nRow <= m_AffectedArea.bottom; ++nRow)
            {
                for (int nCol = m_AffectedArea.left; nCol <= m_AffectedArea.right; ++nCol)
                {
                    int nOffset = nRow * GelSize.cx + nCol;
                    if (m_DrawType == DRAWING)
                    {
                        if (pEditPels[nOffset] == CGelMap.SPOT_PIXEL)
                        {
                            pGelPels[nOffset] = CGelMap.SPOT_PIXEL;
                        }
                    }
                    else
                    {
                        if (pEditPels[nOffset] == CGelMap.SPOT_PIXEL)
                        {
                            pGelPels[nOffset] = CGelMap.EMPTY_PIXEL;
                        }
                    }
                }
            }
        }
        protected virtual void RestoreOldSpotInfo(List<CSpotBase> pAffectedSpots)
        {
        }

        /// <summary>
        /// A diameter of -1 means the pen size; the area only ever grows.
        /// </summary>
        protected int UpdateAffectedArea(CPoint Point, int Diameter=-1)
        {
            if (Diameter == -1)
                Diameter = m_pEditedGel.GetSpotDetectParams().m_PenSize;

            CRect BoundingRect = GetPointsBoundingRect(Point, Diameter);
            if (BoundingRect.left < m_AffectedArea.left)
                m_AffectedArea.left = BoundingRect.left;
            if (BoundingRect.right > m_AffectedArea.right)
                m_AffectedArea.right = BoundingRect.right;
            if (BoundingRect.top < m_AffectedArea.top)
                m_AffectedArea.top = BoundingRect.top;
            if (BoundingRect.bottom > m_AffectedArea.bottom)
                m_AffectedArea.bottom = BoundingRect.bottom;

            return Diameter;
        }

        /// <summary>
        /// For diameter 9 around (10,10) this gives 6,6 to 15,15; odd diameters add one on the
        /// right and bottom.
        /// </summary>
        public static CRect GetPointsBoundingRect(CPoint Point, int Diameter)
        {
            int HalfRadius = Diameter / 2;
            int rLeft = Point.x - HalfRadius;
            int rRight = Point.x + HalfRadius;
            int rTop = Point.y - HalfRadius;
            int rBottom = Point.y + HalfRadius;

            if (Diameter % 2 == 1)
            {
                rRight++;
                rBottom++;
            }

            return CRect.r(rLeft, rTop, rRight, rBottom);
        }

        /// <summary>
        /// Midpoint-style filled circle made of horizontal runs; even diameters centre on the half
        /// pixel by shifting up and left one pixel.
        /// </summary>
        protected void DrawOnOverlays(CPoint Point, int Diameter)
        {
            // fixes shifting of one pixel with even diameters...
            int HalfRadius = (Diameter - 1) / 2;

            int nEvenAdjustment = 0;
            float half = 0;
            if (Diameter % 2 == 0)
            {
                nEvenAdjustment = 1;
                half = 0.5f;
            }

            int x0 = Point.x;
            int y0 = Point.y;

            int Delta = 0;
            int Delta2X = HalfRadius;
            float xLatch = Delta2X + half;
            float yLatch = Delta + half;
            float circle_error = xLatch * xLatch - yLatch * yLatch;
            float two_more_x = xLatch * (xLatch - 1);

            do
            {
                int yInnerTop = y0 - Delta - nEvenAdjustment;
                int yInnerBottom = y0 + Delta;
                int yOuterTop = y0 - Delta2X - nEvenAdjustment;
                int yOuterBottom = y0 + Delta2X;

                int xInner = x0 - Delta - nEvenAdjustment;
                int xOuter = x0 - Delta2X - nEvenAdjustment;

                DrawLineOnOverlays(CPoint.pt(xInner, yOuterTop), Delta + Delta + 1 + nEvenAdjustment);
                DrawLineOnOverlays(CPoint.pt(xInner, yOuterBottom), Delta + Delta + 1 + nEvenAdjustment);
                DrawLineOnOverlays(CPoint.pt(xOuter, yInnerTop), Delta2X + Delta2X + 1 + nEvenAdjustment);
                DrawLineOnOverlays(CPoint.pt(xOuter, yInnerBottom), Delta2X + Delta2X + 1 + nEvenAdjustment);

                Delta++;

                if ((circle_error -= (Delta + Delta - 1 + nEvenAdjustment)) <= two_more_x)
                {
                    Delta2X--;
                    two_more_x -= (Delta2X + Delta2X + nEvenAdjustment);
                }
            } while (Delta <= Delta2X);
        }

        protected void DrawLineOnOverlays(CPoint StartPoint, int LineLength)
        {
            // Clip...
            m_pEditMap.ValidateCoords(ref StartPoint, ref LineLength);

            // Set a line in the overlays...
            m_pEditMap.SetPixelValues(StartPoint, LineLength, CGelMap.SPOT_PIXEL);
        }

        /// <summary>
        /// Moves xOffset inward while a pixel one step in is nearer the radius, taking two off
        /// LineLength each step so the chord stays symmetric.
        /// </summary>
        public static void FindCircleChord(float yOffset, float RadiusSquared,
                                    ref float xOffset, ref int LineLength)
        {
            // In the centre-right half of a circle, solve for X using:
            //    r^2 = x^2 + y^2
            float yOffSquared = (float)Math.Pow(yOffset, 2);
            bool TestedSmaller = false;

            do
            {
                // Find the squared values of the points around the current
                // reference pixel at (x, y) = (xOffSquared, yOffSquared)
                float xOffSquared = (float)Math.Pow(xOffset, 2);
                float Delta1xSquared = (float)Math.Pow(xOffset - 1, 2);
                float Delta1ySquared = (float)Math.Pow(yOffset - 1, 2);

                // Check if the current y pixel (full or half depending on Radius)
                // lies outside the circle halfway or inside it...
                // The current y pixel is on the left side of the circle, so we are
                // checking if the x pixel to the left (Delta1x) gives a better
                // radius (out of the three tested below [current, Delta1x, Delta1xy]), AND
                // if the yOffset is one smaller than the yOffset where we are interested.
                // If so, move in one unit of x, and one unit of y, otherwise just the unit of x...
                double Diff000 = Math.Abs(xOffSquared + yOffSquared - RadiusSquared);
                double Diff100 = Math.Abs(Delta1xSquared + yOffSquared - RadiusSquared);
                double Diff200 = Math.Abs(Delta1xSquared + Delta1ySquared - RadiusSquared);

                TestedSmaller = false;
                if ((Diff200 < Diff000) && (Diff200 < Diff100))
                    TestedSmaller = true;

                if (TestedSmaller || (Diff100 < Diff000))
                {
                    xOffset--;
                    LineLength -= 2;//because the start of the segment moved left
                }
            }
            while (TestedSmaller);
        }


        /// <summary>
        /// Steps one pixel at a time in x or y only, so the path is 4-connected with |dx|+|dy|+1
        /// pixels; a vertical line skips the slope to avoid dividing by zero.
        /// </summary>
        public static CPoint[] FindLinePixels(CPoint StartPoint, CPoint EndPoint, out int NumPixels)
        {
            // Prevent a big error (div 0)...
            int nXDiff = EndPoint.x - StartPoint.x;
            int nYDiff = EndPoint.y - StartPoint.y;
            NumPixels = Math.Abs(nXDiff) + Math.Abs(nYDiff) + 1;

            bool bIgnoreSlope = false;
            double gradient = 0;
            if (nXDiff == 0)
            {
                bIgnoreSlope = true;
            }
            else
            {
                gradient = nYDiff / (double)nXDiff;
            }

            // Set how a and y move when one is long and the other is short...
            int nXStep = 0;
            if (nXDiff > 0)
                nXStep = 1;
            else if (nXDiff < 0)
                nXStep = -1;

            int nYStep = 0;
            if (nYDiff > 0)
                nYStep = 1;
            else if (nYDiff < 0)
                nYStep = -1;

            CPoint[] PelsOnLine = new CPoint[NumPixels];
            CPoint Pixel = StartPoint;
            PelsOnLine[0] = Pixel;

            if ((Math.Abs(gradient) <= 1) && (!bIgnoreSlope))
            {
                double error = 0.0;
                double gd = Math.Abs(gradient);
                for (int i = 1; i < NumPixels; i++)
                {
                    error += gd;
                    if (error >= 1.0)
                    {
                        Pixel.y += nYStep;
                        error -= (1.0 + gd);
                    }
                    else
                    {
                        Pixel.x += nXStep;
                    }

                    PelsOnLine[i] = Pixel;
                }
            }
            else
            {
                double error;
                error = 0.0;
                double g = 0;
                if (!bIgnoreSlope)
                    g = 1.0 / Math.Abs(gradient);
                for (int i = 1; i < NumPixels; i++)
                {
                    error += g;
                    if (error >= 1.0)
                    {
                        Pixel.x += nXStep;
                        error -= (1.0 + g);
                    }
                    else
                    {
                        Pixel.y += nYStep;
                    }
                    PelsOnLine[i] = Pixel;
                }
            }

            return PelsOnLine;
        }
        /// <summary>
        /// Searches a box of PEAK_BOX_SIZE pixels on each side of the point, cut to the gel; only
        /// strictly brighter pixels replace the peak, so the first maximum wins.
        /// </summary>
        protected void FindLocalPeak(ref CPoint PeakOffset, ref ushort PeakHeight)
        {
            CSize GelSize = m_pEditedGel.GetSize();

            // Find a peak near "Point"...
            CRect SearchArea = new CRect();
            SearchArea.left = Math.Max(PeakOffset.x - PEAK_BOX_SIZE, 0);
            SearchArea.right = Math.Min(PeakOffset.x + PEAK_BOX_SIZE, GelSize.cx - 1);
            SearchArea.top = Math.Max(PeakOffset.y - PEAK_BOX_SIZE, 0);
            SearchArea.bottom = Math.Min(PeakOffset.y + PEAK_BOX_SIZE, GelSize.cy - 1);
            int SearchHeight = SearchArea.Height() + 1;
            int SearchWidth = SearchArea.Width() + 1;

            uint[] pPixelValues = m_pEditedGel.GetTiff().GetSimplePixelValues(SearchArea);

            // Find the highest pixel value in the search area...
            int nOffset = 0;
            for (int nRow = 0; nRow < SearchHeight; nRow++)
            {
                for (int nCol = 0; nCol < SearchWidth; nCol++)
                {
                    if (pPixelValues[nOffset] > PeakHeight)
                    {
                        PeakHeight = (ushort)pPixelValues[nOffset];
                        PeakOffset = CPoint.pt(nCol, nRow);
                    }
                    ++nOffset;
                }
            }

            // Convert to full gel co-ordinates...
            PeakOffset = PeakOffset + SearchArea.TopLeft;
        }

        protected bool IsPeakSuitable(ushort MinIntensity)
        {
            int nHeight = m_GrowArea.Height();
            int nWidth = m_GrowArea.Width();

            // Retrieve the intensity pixel values in the GrowArea
            uint[] pPixelValues = m_pEditedGel.GetTiff().GetSimplePixelValues(m_GrowArea);

            // Look for any pixel below the minimum intensity in the grow area...
            int nOffset = 0;

            for (int nRow = 0; nRow < nHeight; nRow++)
            {
                for (int nCol = 0; nCol < nWidth; nCol++)
                {
                    if (pPixelValues[nOffset] < MinIntensity)
                        return true;

                    nOffset++;
                }
            }
            return false;
        }

        /// <summary>
        /// Breadth-first 4-neighbour fill; returns true only if at least one new pixel was set.
        /// </summary>
        protected bool DilatePeak(CPoint Point, ushort MinIntensity)
        {
            // Iterative flood fill from 'Point' over pixels at or above MinIntensity

            // Create two point lists of seed points to fill
            List<CPoint> pSeedPoints = new List<CPoint>();
            List<CPoint> pNewSeedPoints = new List<CPoint>();

            // Add 'Point' to seedpoints as start point
            pSeedPoints.Add(Point);
            bool bPixelsAdded = false;

            while (pSeedPoints.Count!=0)
            {
                // Seed the points around each pixel in the filled area that need
                // filling...
                pNewSeedPoints.Clear();
                while (pSeedPoints.Count!=0)
                {
                    // Get a seed pixel
		             CPoint SeedPoint = pSeedPoints[0];
		             pSeedPoints.RemoveAt(0);

                    // Seed the four neighbours...
                    CPoint SeedTmp1 = CPoint.pt(SeedPoint.x, SeedPoint.y - 1);
                    CPoint SeedTmp2 = CPoint.pt(SeedPoint.x, SeedPoint.y + 1);
                    CPoint SeedTmp3 = CPoint.pt(SeedPoint.x + 1, SeedPoint.y);
                    CPoint SeedTmp4 = CPoint.pt(SeedPoint.x - 1, SeedPoint.y);
    
	                DilatePeakFromPoint(ref SeedTmp1, pNewSeedPoints, MinIntensity);
	                DilatePeakFromPoint(ref SeedTmp2, pNewSeedPoints, MinIntensity);
	                DilatePeakFromPoint(ref SeedTmp3, pNewSeedPoints, MinIntensity);
	                DilatePeakFromPoint(ref SeedTmp4, pNewSeedPoints, MinIntensity);
                }

                // Note at least one pixel has been set...
                if ((!bPixelsAdded) && (pNewSeedPoints.Count!=0))
                    bPixelsAdded = true;

                // Exchange the seed points
                List<CPoint> pTempPoints;
                pTempPoints = pSeedPoints;
                pSeedPoints = pNewSeedPoints;
                pNewSeedPoints = pTempPoints;
            }
            return bPixelsAdded;
        }

        protected void DilatePeakFromPoint(ref CPoint pPoint, List<CPoint> pPointList, ushort MinIntensity)
        {
            // Quick return if outside filled area...
            if (!m_GrowArea.PtInRect(pPoint))
                return;

            // If the pixel has already been set, we don't need to do anything...
            CTiff pTiff = m_pEditedGel.GetTiff();
            byte[] pMapValues = m_pEditMap.GetGelMap();

            // Calculate the offset in MapValues...
            CSize GelSize = m_pEditedGel.GetSize();
            // Points outside m_GrowArea were already rejected, so this offset lies inside the gel
            // map.
            int nOffset = pPoint.y * GelSize.cx + pPoint.x;

            if ((pPoint.y >= 0) && 
                (pMapValues[nOffset] == CGelMap.EMPTY_PIXEL) &&
                (pTiff.GetAveragePixelValue(pPoint) >= MinIntensity))
            {
                pMapValues[nOffset] = CGelMap.SPOT_PIXEL;
                UpdateAffectedArea(pPoint, 0);

                // Now add this pixel to the list...
                pPointList.Add(pPoint);
            }
        }

        protected virtual void CancelledMeasure()
        {
        }
    }
}
