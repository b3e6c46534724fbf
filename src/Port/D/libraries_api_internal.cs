using System;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// A draggable point that remembers its previous position so a drag can be undone with
    /// ResetCoord. bEdited records whether a move to a different coordinate was flagged as an edit.
    /// </summary>
    class CDrawingHandle
    {
        private CPoint XY;
        private CPoint last_position;
        private bool corner;
        private bool bEdited;


        public CDrawingHandle() { }

        /// <summary>
        /// This restores the position saved by the last SetCoord call that stored one. Before any
        /// such call, last_position is the default CPoint.
        /// </summary>
        public void ResetCoord()
        {
            XY = last_position;
        }

        public CPoint GetCoord()
        {
            return XY;
        }

        public void SetCorner(bool flag)
        {
            corner = flag;
        }

        public bool GetCorner()
        {
            return corner;
        }

        /// <summary>
        /// Returns a Manhattan distance in screen space. The handle is scaled by the zoom factors,
        /// while point is taken as already in screen units. Note that the y factor is the first
        /// parameter.
        /// </summary>
        public int DistanceToHandle(CPoint point, double y_zoom_factor, double x_zoom_factor)
        {
            return Math.Abs((int)(XY.x * x_zoom_factor) - point.x) + Math.Abs((int)(XY.y * y_zoom_factor) - point.y);
        }

        public CDrawingHandle(int x_coord, int y_coord, bool IsCorner, bool edited = false)
        {
            corner = IsCorner;
            XY.x = x_coord;
            XY.y = y_coord;
            bEdited = edited;
        }

        /// <summary>
        /// The copy leaves last_position at its default, so ResetCoord on a fresh copy does not
        /// return to the original's saved point.
        /// </summary>
        public CDrawingHandle(CDrawingHandle p_original_handle)
        {
            corner = p_original_handle.corner;
            bEdited = p_original_handle.bEdited;
            XY.x = p_original_handle.XY.x;
            XY.y = p_original_handle.XY.y;
        }

        /// <summary>
        /// The edited flag is only overwritten when the point really moves, so setting the same
        /// point keeps any earlier edited state.
        /// </summary>
        public void SetCoord(CPoint point, bool edited = false, bool bSetLastPos = true)
        {
            if (bSetLastPos)
            {
                last_position = XY;
            }

            if (XY != point)
            {
                bEdited = edited;
            }
            XY = point;
        }

        /// <summary>
        /// Unlike the CPoint overload, this one always saves the previous position.
        /// </summary>
        public void SetCoord(int x, int y, bool edited)
        {
            last_position = XY;
            if ((XY.x != x) || (XY.y != y))
            {
                bEdited = edited;
            }
            XY.x = x;
            XY.y = y;
        }
    }

    /// <summary>
    /// An ordered list of pixel coordinates along one edge. Regions store these chains closed,
    /// meaning the first and last points are equal.
    /// </summary>
    class CEdgeChain
    {
        protected CArray<CPoint> m_PointArray = new CArray<CPoint>();

        public CEdgeChain()
        { }

        public CEdgeChain(CEdgeChain pEdgeChain)
        {
            CopyChain(pEdgeChain);
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::AddPoint, CEdgeChain::AddPointsToStart
        //-------------------------------------------------------------------------
        // Description: Add CPoint structures to the end or start of the chain

        //-------------------------------------------------------------------------
        public void AddPoint(int x, int y)
        {
            CPoint tmp;
            tmp.x = x; tmp.y = y;
            m_PointArray.Add(tmp);
        }

        public void AddPointToStart(int x, int y)
        {
            CPoint tmp;
            tmp.x = x; tmp.y = y;
            m_PointArray.InsertAt(0, tmp);
        }

        /// <summary>
        /// With reverse false, each point is inserted at index 0 in turn, so pEdge ends up reversed
        /// at the front; points [a, b, c] become [c, b, a, ...]. With reverse true, the block is
        /// inserted in its original order. The flag therefore means the reverse of what it means in
        /// AddPointsToEnd.
        /// </summary>
        public void AddPointsToStart(CEdgeChain pEdge, bool reverse = false)
        {
            if (reverse)
            {
                m_PointArray.InsertAt(0, pEdge.m_PointArray);
            }
            else
            {
                for (int i = 0; i < pEdge.m_PointArray.GetSize(); i++)
                {
                    m_PointArray.InsertAt(0, pEdge.m_PointArray.GetAt(i));
                }
            }
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::AddPointsToEnd
        //-------------------------------------------------------------------------
        // Description: Add the points of a different chain to the end of this one, in the same or
        //              reverse order as enumerated

        //-------------------------------------------------------------------------
        public void AddPointsToEnd(CEdgeChain pEdge, bool reverse = false)
        {
            if (reverse)
            {
                for (int i = pEdge.m_PointArray.GetUpperBound(); i >= 0; i--)
                {
                    m_PointArray.Add(pEdge.m_PointArray.GetAt(i));
                }
            }
            else
            {
                m_PointArray.Append(pEdge.m_PointArray);
            }
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::RemovePointsFromEnd, CEdgeChain::RemovePointsFromStart
        //-------------------------------------------------------------------------
        // Description: Remove points from the end or start of the chain. E.g. a call
        //              RemovePointsFromEnd(m_PointArray.GetUpperBound() - 1), will add 
        //              the last 'surplus' point to the start of the chain.

        //-------------------------------------------------------------------------
        public void RemovePointsFromEnd(int Index)
        {
            // Keeps points 0..Index and drops the rest. An Index of UpperBound or above, or below
            // 0, does nothing, so the last point can never be removed on its own.
            if (Index < 0 || Index >= m_PointArray.GetUpperBound())
            {
                return;
            }
            for (int i = m_PointArray.GetUpperBound(); i > Index; i--)
            {
                m_PointArray.RemoveAt(i);
            }
        }

        public void RemovePointsFromStart(int Index)
        {
            // Drops points 0..Index-1, so Index becomes the new first point. An Index of 0, or
            // beyond UpperBound, does nothing.
            if (Index <= 0 || Index > m_PointArray.GetUpperBound())
            {
                return;
            }
            for (int i = 0; i < Index; i++)
            {
                m_PointArray.RemoveAt(0);
            }
        }

        // --- Inline default methods ---------------------------------------------
        public CPoint GetPoint(int index)
        {
            // An out-of-range index gives (0,0) rather than throwing, so callers cannot tell it
            // apart from a real point at the origin.
            if (index < 0 || index > m_PointArray.GetUpperBound())
            {
                return CPoint.pt(0, 0);
            }
            return m_PointArray.GetAt(index);
        }

        public int GetSize()
        {
            return m_PointArray.GetSize();
        }

        /// <summary>
        /// Gives the direction of the step from index-1 to index, with y growing downward (SOUTH).
        /// If the two points are equal, xDiff and yDiff are both 0 and the result is NORTH. Any
        /// index below 1, or a chain with fewer than 2 points, gives BAAAD.
        /// </summary>
        public eEdgeDir CalcDirection(int index)
        {
            if (m_PointArray.GetSize() < 2 || index < 1 || index > m_PointArray.GetUpperBound())
            {
                return eEdgeDir.BAAAD;
            }
            CPoint p2 = m_PointArray[index];
            CPoint p1 = m_PointArray[index - 1];
            int xDiff = p2.x - p1.x;
            int yDiff = p2.y - p1.y;
            if (xDiff == 0)
            {
                if (yDiff > 0)
                {
                    return eEdgeDir.SOUTH;
                }
                else
                {
                    return eEdgeDir.NORTH;
                }
            }
            if (yDiff == 0)
            {
                if (xDiff > 0)
                {
                    return eEdgeDir.EAST;
                }
                else
                {
                    return eEdgeDir.WEST;
                }
            }
            if (xDiff > 0)
            {
                if (yDiff > 0)
                {
                    return eEdgeDir.SOUTH_EAST;
                }
                else
                {
                    return eEdgeDir.NORTH_EAST;
                }
            }
            if (yDiff > 0)
            {
                return eEdgeDir.SOUTH_WEST;
            }
            return eEdgeDir.NORTH_WEST;
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::EncloseChain
        //-------------------------------------------------------------------------
        // Description: Given another chain, check if the first and last CPoints match
        //              the first or last CPoints of this chain, and if so add to the 
        //              end of this chain.

        // Note that since we're only dealing with closed chains, the first and last
        // points are the same CPoint.

        // Returns:     Nothing
        //              
        //-------------------------------------------------------------------------
        public void EncloseChain(CEdgeChain pEdge)
        {
            // A copy is taken so that trimming does not change the caller's chain.
            CEdgeChain pECCopy = new CEdgeChain(pEdge);
            int IndexMyST = 0, IndexNewST = 0;
            bool bFirstMatches = false;

            // Throws on an empty chain, because index 0 is read without a check.
            CPoint FirstMyPoint = m_PointArray[0];
            CPoint LastMyPoint = m_PointArray[m_PointArray.GetUpperBound()];
            int MatchCount = 0;
            // Finds the first two positions in the other chain that equal this chain's first or
            // last point. The first match sets the start, and bFirstMatches records which end it
            // was. The second match sets the end. On a closed chain, where first equals last, one
            // point satisfies both tests and counts twice.
            for (int i = 0; i < pECCopy.GetSize(); i++)
            {
                CPoint NewPoint = pECCopy.GetPoint(i);
                if (NewPoint == FirstMyPoint)
                {
                    if (MatchCount == 0)
                    {
                        IndexNewST = i;
                        bFirstMatches = true;
                    }
                    else
                    {
                        IndexMyST = i;
                    }
                    MatchCount++;
                }
                if (NewPoint == LastMyPoint)
                {
                    if (MatchCount == 0)
                    {
                        IndexNewST = i;
                        bFirstMatches = false;
                    }
                    else
                    {
                        IndexMyST = i;
                    }
                    MatchCount++;
                }
                if (MatchCount == 2)
                {
                    break;
                }
            }
            // Without both ends found, this chain is left unchanged.
            if (MatchCount != 2)
            {
                return;
            }

            // Remove excess points from New array
            pECCopy.RemovePointsFromStart(IndexNewST);
            // After the start trim, the second match has moved down by IndexNewST, so the span
            // that is kept runs from 0 to IndexMyST - IndexNewST. For matches at 3 and 9, points
            // 3..9 are kept as 0..6.
            pECCopy.RemovePointsFromEnd((IndexMyST - IndexNewST));
            AddPointsToEnd(pECCopy, bFirstMatches);
        }

        //*********************************************************************
        // CEdgeChain::TidyChain()
        //*********************************************************************
        // The chain is a list of 'CPoint' structures formed as a result of Canny edge detection. They each represent
        // the 8 nearest neighbours method of joining up edges, which means typically a horizontal edge consists
        // of two CPoints seperated horizontally by +/-1, and (for say) 40 CPoints seperated vertically by 1. There
        // is (presumably) only one pixel between each point - which is excessive. This function generates a new
        // 'tidy' array of CPoints corresponding to the edge with the minimum number of CPoints - in this example
        // one for each end and one for every change of direction (which for a horizontal edge would be 1). Note that
        // the nearest neighbours method ensures no consecutive CPoints are seperated by > 1 pixel, and also that
        // successive changes of direction are orthogonal. This means moves to less than point in this method, so the
        // e.g. single line edge would consist of only the two 'corner' points.

        // This method differs from the simple 'IsNecessary' call which is unconditional on points far apart. It is limited
        // in scope, but saves getting stuck at 'blind alleys', e.g. if two lines join together to form a T eg __| the
        // vertical end of the horizontal line could get 'trapped' by isNecessary in its own direction, since an edge
        // with only 2 pixels will always meet this requirement. By considering the directions of CPoint[i+2] and CPoint[i-2],
        // we get an extra chance to remove the redundant pixels in both directions.
        public void TidyChain()
        {
            // Two passes. The first removes interior points whose incoming step direction equals
            // the next step's direction. The second finds points i and i-2 that touch, removes the
            // middle point, and then re-checks the two points that now meet.
            int LastPoint = m_PointArray.GetUpperBound();
            if (LastPoint < 2)
            {
                return;
            }
            int n;
            // The pass runs from the end toward the start, so a removal never shifts indexes that
            // are still to be visited.
            for (n = LastPoint; n > 1; n--)
            {
                if (!IsNecessary(n - 1))
                {
                    m_PointArray.RemoveAt(n - 1);
                }
            }

            LastPoint = m_PointArray.GetUpperBound();
            if (LastPoint < 2)
            {
                return;
            }
            for (n = LastPoint; n > 1; n--)
            {
                if (AreNeighbours(n, n - 2))
                {
                    int Index1 = n - 1;
                    int Index2 = n - 2;
                    m_PointArray.RemoveAt(Index1);
                    if (!IsNecessary(Index1))
                    {
                        m_PointArray.RemoveAt(Index1);
                        n--;
                    }

                    if (!IsNecessary(Index2))
                    {
                        m_PointArray.RemoveAt(Index2);
                        n--;
                    }
                    // This offsets the loop's decrement so the same n is examined again after the
                    // change; each extra removal above already pulled n back by one.
                    n++;
                }
            }
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::IsNecessary
        //-------------------------------------------------------------------------
        // Description: Check whether or not a point is adding anything to the purpose of
        //              an edge detection method - to produce a minimal sufficient 
        //              'list-of-points' representation of edges.
        //-------------------------------------------------------------------------
        protected bool IsNecessary(int index)
        {
            int LastPoint = m_PointArray.GetUpperBound();
            if (index < 0 || index > LastPoint)
            {
                return true;
            }

            // Two or fewer points are deemed to be essential.
            if (LastPoint < 2)
            {
                return true;
            }

            // Calculate difference between this and previous points, and between this and next points.
            eEdgeDir dir = CalcDirection(index);
            // At the last index, index + 1 is out of range and gives BAAAD, so the final point is
            // always kept.
            eEdgeDir dirP1 = CalcDirection(index + 1);
            // If the next point has the same direction then this one is not required.
            if (dir == dirP1)
            {
                return false;
            }

            // If none of the above conditions are met this point needs to be kept.
            return true;
        }

        protected bool AreNeighbours(int i, int j)
        {
            if (i < 0 || i > m_PointArray.GetUpperBound() || j < 0 || j > m_PointArray.GetUpperBound())
            {
                return false;
            }
            CPoint p1 = m_PointArray[i];
            CPoint p2 = m_PointArray[j];
            int dx = Math.Abs(p1.x - p2.x);
            int dy = Math.Abs(p1.y - p2.y);
            // Touching means within one pixel on both axes, diagonals included. A point is also
            // counted as a neighbour of itself.
            if (dx < 2 && dy < 2)
            {
                return true;
            }
            return false;
        }

        //-------------------------------------------------------------------------
        // CEdgeChain::CopyChain()
        //-------------------------------------------------------------------------
        // Description: Copy one chain over another - used in construction of one chain from another.
        protected void CopyChain(CEdgeChain pEdgeChain)
        {
            m_PointArray.RemoveAll();
            for (int i = 0; i < pEdgeChain.m_PointArray.GetSize(); i++)
            {
                m_PointArray.Add(pEdgeChain.m_PointArray.GetAt(i));
            }
        }

        /// <summary>
        /// The offset is applied after scaling, so it is in screen pixels.
        /// </summary>
        protected CPoint ImageToScreen(CPoint point, CPoint offset, double zoomFactor)
        {
            point.x = (int)(point.x * zoomFactor);
            point.y = (int)(point.y * zoomFactor);
            point -= offset;
            return point;
        }
    }

    /// <summary>
    /// Counts edge pixels per column within horizontal strips of the area of interest. It keeps one
    /// fitted curve per strip, plus a final curve that holds the totals for the full column height.
    /// </summary>
    class CEdgeTransitionTransform : CImageTransform
    {
        public enum ePkClass 
        { 
            PK_UNKNOWN,
            PK_LEFTOFGAP,
            PK_RGHTOFGAP,
            PK_GAPCENTRE
        };

        protected bool[] m_EdgeData;

        public CEdgeTransitionTransform()
        {
            m_EdgeData = null;
        }

        //-------------------------------------------------------------------------
        // CEdgeTransitionTransform::CalcCurves
        //-------------------------------------------------------------------------
        // Description: This uses the base class (CImageTransform) to first generate a set of CurvePt
        //              structures representing the input/output characteristics of the Canny edge data,
        //              and then reassigns this into the CCurves structure to represent this in multiple
        //              horizontal 'strips', as is required for the threading on dust and fingermark removal.

        // Parameters:  HorzStrips is the number of strips required.

        //-------------------------------------------------------------------------
        public bool CalcCurves(int HorzStrips = 1)
        {
            if (m_EdgeData == null)
            {
                return false;	// Can't do much!
            }

            // Any HorzStrips value below 1 is treated as 1.
            m_NoOfCurves = Math.Max(HorzStrips, 1);
            m_pCurves = Alloc.array<CSignalProcessor>(m_NoOfCurves + 1);
            //  Allocate enough memory for m_NoOfCurves + 1, to get any rounding-error data
            CCurvePt[] CurveData = Alloc.array<CCurvePt>((m_NoOfCurves + 1) * m_AreaOfInterest.Width());

            // RowLength defines how much data will be passed to each class of the CSignalProcessor array.
            // It is representative of the AOI height divided by m_NoOfCurves.
            int RowLength = (int)((m_AreaOfInterest.Height() / (float)m_NoOfCurves) + 0.5) * m_AreaOfInterest.Width();
            int RowStart = 0;

            int[] RowNumber = new int[m_NoOfCurves + 1];
            for (int j = 0; j < m_NoOfCurves; j++)
            {
                RowNumber[j] = Math.Min(RowStart, m_AreaOfInterest.Height() * m_AreaOfInterest.Width());
                RowStart += RowLength;
            }
            // 'off the end of the array' test case...
            RowNumber[m_NoOfCurves] = m_AreaOfInterest.Height() * m_AreaOfInterest.Width();

            // Form CCurvePt structures. Note that this is an array representing the horizontal layout of pixels.
            // Vertically (due to Canny edges being discrete) the input will be an array of interleaved 0 and 1's.
            // However (due to N strips) only 1 1 in N will be added to any particular |row of) CCurvePt[] Structures.
            for (int i = 0; i < m_AreaOfInterest.Width(); i++)
            {
                //	Iterate over the column
                int YTotal = 0;
                int SampleNumber = 0;
                // For each row...
                for (int r = 0; r < m_NoOfCurves; r++)
                {
                    int YLoc = 0;
                    // For each strip in the row...
                    for (int j = RowNumber[r]; j < RowNumber[r + 1]; j += m_AreaOfInterest.Width())
                    {
                        if (m_EdgeData[j + i])
                        {
                            YLoc++;
                        }
                    }
                    // Each strip's samples go in a block of Width entries, and the last block, at
                    // index m_NoOfCurves, holds the whole-column total.
                    CurveData[SampleNumber + i].SetInput(i);
                    //	record the value
                    CurveData[SampleNumber + i].SetOutput(YLoc);
                    YTotal += YLoc;

                    SampleNumber += m_AreaOfInterest.Width();
                }
                // record the raw data row output
                CurveData[SampleNumber + i].SetInput(i);
                CurveData[SampleNumber + i].SetOutput(YTotal);
            }

            // Apply the elements of the CurveData array to the CSignalProcessor array/ Note that the last row combines
            // all Canny data and is (in trunk code) often then discarded.
            int start_index = 0;
            // Curve m_NoOfCurves is the combined curve, which is why index checks elsewhere allow
            // CurveIndex to equal m_NoOfCurves.
            for (int r = 0; r <= m_NoOfCurves; r++)
            {
                m_pCurves[r].SetSamplePairs(CurveData, start_index, m_AreaOfInterest.Width());
                start_index += m_AreaOfInterest.Width();
            }

            int XCurvePts = m_AreaOfInterest.Width();
            double[] pInputReady = new double[XCurvePts];
            for (int r = 0; r <= m_NoOfCurves; r++)
            {
                m_pCurves[r].NoiseReduction(3, 10);
                // Normalise the CCurvePt values so they're more suited to graphing and filtering...
                m_pCurves[r].Normalise(m_UpperBound);
                double MeanError;
                m_pCurves[r].FitN(14, out MeanError, pInputReady, XCurvePts);
            }

            return true;
        }

        //-------------------------------------------------------------------------
        // CEdgeTransitionTransform::SetInput
        //-------------------------------------------------------------------------
        // Description: Assign parameters to transform based on an input image, AOI and Canny
        //              output data. The AOI defines the size (which may be smaller than the
        //              image - the transform just requires horizontal data...)
        //-------------------------------------------------------------------------
        public bool SetInputs(CTiff.CroppedTiff pTiff, CRect AOI, bool[] EdgeData)
        {
            bool res = SetInputs(pTiff, AOI);
            if (res)
            {
                // Output values are normalised against the AOI height, the largest count a single
                // column can have.
                m_UpperBound = m_AreaOfInterest.Height();
                if (EdgeData == null)
                {
                    return false;
                }

                int Area = m_AreaOfInterest.Width() * m_AreaOfInterest.Height();
                // The edge data is copied, so it must hold at least Width*Height entries in AOI
                // row-major order. A null EdgeData returns false after the base inputs have
                // already been set.
                m_EdgeData = new bool[Area];
                Alloc.memcpy(m_EdgeData, EdgeData, Area);
            }
            return res;
        }


        public void ClassifyPeak(int CurveIndex, int xPos, ePkClass Class, bool bNeedToAdjust = false)
        {
            if (m_pCurves == null)
            {
                return;
            }
            if (bNeedToAdjust)
            {
                xPos -= m_AreaOfInterest.left;
            }

            if (xPos < 0 || xPos >= m_AreaOfInterest.Width())
            {
                return;
            }
            if (CurveIndex < 0 || CurveIndex > m_NoOfCurves)
            {
                return;
            }
            m_pCurves[CurveIndex].ClassifyPeak(xPos, (int)Class);
        }

        public void ClassifyAllPeaks(int CurveIndex, int TypicalSpacing)
        {
            if (m_pCurves == null)
            {
                return;
            }
            if (CurveIndex < 0 || CurveIndex > m_NoOfCurves)
            {
                return;
            }
            m_pCurves[CurveIndex].ClassifyAllPeaks(TypicalSpacing);
        }

        public ePkClass GetPeakClass(int CurveIndex, int xPos, bool bNeedToAdjust = false)
        {
            if (m_pCurves == null)
            {
                return ePkClass.PK_UNKNOWN;
            }
            if (bNeedToAdjust)
            {
                xPos -= m_AreaOfInterest.left;
            }

            if (xPos < 0 || xPos >= m_AreaOfInterest.Width())
            {
                return ePkClass.PK_UNKNOWN;
            }
            if (CurveIndex < 0 || CurveIndex > m_NoOfCurves)
            {
                return ePkClass.PK_UNKNOWN;
            }
            return (ePkClass)m_pCurves[CurveIndex].GetPeakClass(xPos);
        }
    }

    /// <summary>
    /// Builds closed regions from linked Canny edges. Edges shorter than SHORTEST_EDGE points are
    /// ignored.
    /// </summary>
    class CEnclosedRegions
    {
        const int SHORTEST_EDGE = 6;

        public enum eExtendType { NEITHER, END, START, BOTH };
        private CLinkedEdges m_pEdges;
        private int m_nChannel;
        public CLinkedEdges GetEdges() { return m_pEdges; }
        private CTypedPtrArray<CRegion> m_RegionArray = new CTypedPtrArray<CRegion>();
        private CTypedPtrArray<CEdgeChain> m_DumpArray = new CTypedPtrArray<CEdgeChain>();

        //--------------------------------------------------------------------------
        // Construction
        //--------------------------------------------------------------------------
        public CEnclosedRegions(CLinkedEdges pEdges, int nChannel)
        {
            m_pEdges = pEdges;
            m_nChannel = nChannel;
        }

        public bool FindRegions(bool bExtend = true)
        {
            // Find the smallest closed contour surrounding each edge.

            if (m_pEdges == null)
            {
                return false;
            }

            m_RegionArray.RemoveAll();
            m_DumpArray.RemoveAll();

            // Needed so 'edge clash' is given the index of 0 in LookUp buffer
            CEdgeChain pDummyEdge = new CEdgeChain();
            m_DumpArray.Add(pDummyEdge);
            // This releases memory held by the Canny object. Later calls still read its image
            // details and edge indexes.
            m_pEdges.GetCanny().ReleaseMemory();
            int IWidth = m_pEdges.GetCanny().GetImageDetails().Width;
            ushort[] LookUp = new ushort[m_pEdges.GetCanny().GetImageDetails().Size];

            // Here we store edge start/ends and link them up to other edges, trying add the corners and see if this
            // clashes with anything else where we've stored endpoints. If it does, the two closed chains are combined.
            for (int i = 0; i < m_pEdges.GetNoOfLinkedEdges(); i++)
            {
                int ElementCount = m_pEdges.GetEdge(i).GetSize();
                if (ElementCount < SHORTEST_EDGE)
                {
                    continue;
                }
                CEdgeChain test_edge = new CEdgeChain(m_pEdges.GetEdge(i));
                // If we can't match by going backwards, try forwards...
                if (!EncloseSingleEdge(test_edge))
                {
                    if (!bExtend)
                    {
                        continue;
                    }
                    eExtendType extend = ExtendEnds(test_edge);
                    CPoint EndPt = test_edge.GetPoint(test_edge.GetSize() - 1);
                    CPoint StartPt = test_edge.GetPoint(0);
                    bool bMatched = false;

                    switch (extend)
                    {
                        case (eExtendType.END):
                            // After the end is extended, this searches for an earlier point equal
                            // to the new end. The last SHORTEST_EDGE points are not searched, so a
                            // loop always keeps at least that many points.
                            for (int j = 0; j < (test_edge.GetSize() - SHORTEST_EDGE); j++)
                            {
                                CPoint index = test_edge.GetPoint(j);
                                if (index != EndPt)
                                {
                                    continue;
                                }
                                test_edge.RemovePointsFromStart(j);
                                StoreEnclosedRegion(test_edge);
                                bMatched = true;
                                break;
                            }
                            if (!bMatched)
                            {
                                test_edge = null;
                            }
                            continue;


                        case (eExtendType.START):
                            for (int j = test_edge.GetSize() - 1; j >= (SHORTEST_EDGE - 1); j--)
                            {
                                CPoint index = test_edge.GetPoint(j);
                                if (index != StartPt)
                                {
                                    continue;
                                }
                                test_edge.RemovePointsFromEnd(j);
                                StoreEnclosedRegion(test_edge);
                                bMatched = true;
                                break;
                            }
                            if (!bMatched)
                            {
                                test_edge = null;
                            }
                            continue;

                        case (eExtendType.BOTH):
                            break;

                        default:
                            continue;
                    }

                    // Here we store this as a dummy edge, hoping to join it to others which will enclose it, resulting
                    // in a closed edge...
                    m_DumpArray.Add(test_edge);
                    // LookUp values are ushort, so more than 65535 dumped chains would wrap
                    // around.
                    LookUp[StartPt.x + (StartPt.y * IWidth)] = (ushort)(m_DumpArray.GetUpperBound());
                    LookUp[EndPt.x + (EndPt.y * IWidth)] = (ushort)(m_DumpArray.GetUpperBound());
                }
            }

            // Returns true even if all the closed contours were generated by the 'buxter-eating', rather
            // than the 'look at other edges' methods.
            ProcessDumpArray(LookUp);

            // Every call passes the region count to Port.compareToReference.
            Port.compareToReference("enclosed-region-count", new[] { m_RegionArray.GetSize() }, int.Parse);
            return true;
        }

        public int GetNoOfRegions()
        {
            return m_RegionArray.GetSize();
        }

        public CRegion GetRegion(int Index)
        {
            if (Index < 0 || Index > m_RegionArray.GetUpperBound())
            {
                return null;
            }
            return m_RegionArray.GetAt(Index);
        }

        // Store a closed loop as determined above. TidyChain is a function to remove 'surplus' CPoint structures.
        public void StoreEnclosedRegion(CEdgeChain pEdge)
        {
            pEdge.TidyChain();
            CRegion pNewRegion = new CRegion(pEdge, m_nChannel);
            m_RegionArray.Add(pNewRegion);
        }

       // In this first attempt, we mostly build closed contours by following a single edge around to the closed point.
       // If this falls short, we will try elsewhere later...
        public bool EncloseSingleEdge(CEdgeChain pEdge)
        {
            // Approach is open with ends of e.g. 'E', we search for any point which could connect up.
            int ElementCount = pEdge.GetSize();
            CPoint StartPt = pEdge.GetPoint(0);
            int index = 0;
            double ShortestDist = (SHORTEST_EDGE - 2);
            // Only points at index SHORTEST_EDGE - 1 or beyond are tested, so the first few points
            // next to the start cannot count as a loop.
            for (int i = ElementCount - 1; i >= (SHORTEST_EDGE - 1); i--)
            {
                CPoint CheckPt = pEdge.GetPoint(i);
                CheckPt -= StartPt;
                double CurrDist = CMath.hypot(CheckPt.x, CheckPt.y);
                if (CurrDist < ShortestDist)
                {
                    ShortestDist = CurrDist;
                    index = i;
                }
            }
            if (ShortestDist < (SHORTEST_EDGE - 2))
            {
                pEdge.RemovePointsFromEnd(index);
                StoreEnclosedRegion(pEdge);
                return true;
            }

            // If no matches found, look at the other end...
            CPoint EndPt = pEdge.GetPoint(ElementCount - 1);
            ShortestDist = (SHORTEST_EDGE - 2);
            for (int i = 0; i <= (ElementCount - SHORTEST_EDGE); i++)
            {
                CPoint CheckPt = pEdge.GetPoint(i);
                CheckPt -= EndPt;
                double CurrDist = CMath.hypot(CheckPt.x, CheckPt.y);
                if (CurrDist < ShortestDist)
                {
                    ShortestDist = CurrDist;
                    index = i;
                }
            }
            if (ShortestDist < (SHORTEST_EDGE - 2))
            {
                pEdge.RemovePointsFromStart(index);
                StoreEnclosedRegion(pEdge);
                return true;
            }

            return false;
        }

        // bool ExtendEnds is the buxter-eating part - if the above doesn't work, a gap could
        // exist capable of being 'eaten away'. Do this, and return the ends directions...
        public CEnclosedRegions.eExtendType ExtendEnds(CEdgeChain pEdge)
        {
            eExtendType retvalue = eExtendType.NEITHER;
            int ElementCount = pEdge.GetSize();
            int ImWidth = m_pEdges.GetCanny().GetImageDetails().Width;
            eEdgeDir PntDir = pEdge.CalcDirection(ElementCount - 1);
            CPoint LastPtInEdge = pEdge.GetPoint(ElementCount - 1);
            CPoint FirstPtInEdge;

            // Extend the last element of the edge in the last direction...
            int CanScanWidth = LastPtInEdge.y * ImWidth;
            if (PntDir == eEdgeDir.NORTH_WEST || PntDir == eEdgeDir.WEST || PntDir == eEdgeDir.SOUTH_WEST)
            {
                int losCheckStart = Math.Max(0, LastPtInEdge.x - 10);
                for (int i = LastPtInEdge.x - 1; i >= losCheckStart; i--)
                {
                    int CanIndex = CanScanWidth + i;
                    if (m_pEdges.GetCanny().GetEdgeIndex(CanIndex) == 0)
                    {
                        continue;
                    }
                    else
                    {
                        pEdge.AddPoint(i, LastPtInEdge.y);
                        retvalue = eExtendType.END;
                        break;
                    }
                }
            }

            if (PntDir == eEdgeDir.NORTH_EAST || PntDir == eEdgeDir.EAST || PntDir == eEdgeDir.SOUTH_EAST)
            {
                // The upper limit is the last column of the image, so the scan stays on this row.
                int losCheckEnd = Math.Min(ImWidth - 1, LastPtInEdge.x + 10);
                for (int i = LastPtInEdge.x + 1; i <= losCheckEnd; i++)
                {
                    int CanIndex = CanScanWidth + i;
                    if (m_pEdges.GetCanny().GetEdgeIndex(CanIndex) == 0)
                    {
                        continue;
                    }
                    else
                    {
                        pEdge.AddPoint(i, LastPtInEdge.y);
                        retvalue = eExtendType.END;
                        break;
                    }
                }
            }

            // The start is checked after the end may have grown, and CalcDirection(1) is the step
            // from point 0 to point 1. A start stepping east is extended west, against that step.
            PntDir = pEdge.CalcDirection(1);
            FirstPtInEdge = pEdge.GetPoint(0);

            CanScanWidth = FirstPtInEdge.y * ImWidth;
            if (PntDir == eEdgeDir.NORTH_EAST || PntDir == eEdgeDir.EAST || PntDir == eEdgeDir.SOUTH_EAST)
            {
                int losCheckStart = Math.Max(0, FirstPtInEdge.x - 10);
                for (int i = FirstPtInEdge.x - 1; i >= losCheckStart; i--)
                {
                    int CanIndex = CanScanWidth + i;
                    if (m_pEdges.GetCanny().GetEdgeIndex(CanIndex) == 0)
                    {
                        continue;
                    }
                    else
                    {
                        pEdge.AddPointToStart(i, FirstPtInEdge.y);
                        if (retvalue == eExtendType.END)
                        {
                            retvalue = eExtendType.BOTH;
                            break;
                        }
                        else
                        {
                            retvalue = eExtendType.START;
                            break;
                        }
                    }
                }
            }
            if (PntDir == eEdgeDir.NORTH_WEST || PntDir == eEdgeDir.WEST || PntDir == eEdgeDir.SOUTH_WEST)
            {
                int losCheckEnd = Math.Min(ImWidth - 1, FirstPtInEdge.x + 10);
                for (int i = FirstPtInEdge.x + 1; i <= losCheckEnd; i++)
                {
                    int CanIndex = CanScanWidth + i;
                    if (m_pEdges.GetCanny().GetEdgeIndex(CanIndex) == 0)
                    {
                        continue;
                    }
                    else
                    {
                        pEdge.AddPointToStart(i, FirstPtInEdge.y);
                        if (retvalue == eExtendType.END)
                        {
                            retvalue = eExtendType.BOTH;
                            break;
                        }
                        else
                        {
                            retvalue = eExtendType.START;
                            break;
                        }
                    }
                }
            }
            return retvalue;
        }

        /// <summary>
        /// For each dumped chain, this walks the linked edge that holds its end point, first
        /// forward and then backward. It collects points until it either comes back to the chain's
        /// start, or reaches another dumped chain whose other end sits on the edge holding this
        /// chain's start. That second chain is then joined, and EncloseChain closes the loop.
        /// </summary>
        public void ProcessDumpArray(ushort[] LookUp)
        {
            int ImWidth = m_pEdges.GetCanny().GetImageDetails().Width;
            for (int Dump = 1; Dump < m_DumpArray.GetSize(); Dump++)
            {
                CPoint FirstPtD = m_DumpArray[Dump].GetPoint(0);
                CPoint LastPtD = m_DumpArray[Dump].GetPoint(m_DumpArray[Dump].GetSize() - 1);
                ushort EdgesIndexOfD = m_pEdges.GetIndex(LastPtD);
                ushort EdgesIndexOfC = m_pEdges.GetIndex(FirstPtD);

                // Search the end, which should match the array pointed to by the dump array...
                int i = 0;
                // If LastPtD is not found, i ends at the edge size, the forward walk fails at
                // once, and the backward walk begins at the last point.
                for (; i < m_pEdges.GetEdge(EdgesIndexOfD).GetSize(); i++)
                {
                    if (m_pEdges.GetEdge(EdgesIndexOfD).GetPoint(i) == LastPtD)
                    {
                        break;
                    }
                }

                // Go forwards from above point...
                CEdgeChain BestMatchSoFar = new CEdgeChain(m_DumpArray[Dump]);
                bool bEnclosed;
                for (int j = i + 1; ; j++)
                {
                    if (j >= m_pEdges.GetEdge(EdgesIndexOfD).GetSize())
                    {
                        bEnclosed = false;
                        break;
                    }
                    CPoint TestPt = m_pEdges.GetEdge(EdgesIndexOfD).GetPoint(j);
                    if (TestPt == FirstPtD)
                    {	// Back to start, so exit loop
                        bEnclosed = true;
                        break;
                    }

                    int TestIndex = LookUp[TestPt.x + (TestPt.y * ImWidth)];
                    if (TestIndex != 0)
                    {
                        CPoint FirstPtT = m_DumpArray[TestIndex].GetPoint(0);
                        CPoint LastPtT = m_DumpArray[TestIndex].GetPoint(m_DumpArray[TestIndex].GetSize() - 1);
                        if (TestPt == FirstPtT)
                        {
                            if (m_pEdges.GetIndex(LastPtT) == EdgesIndexOfC)
                            {
                                BestMatchSoFar.AddPointsToEnd(m_DumpArray[TestIndex]);
                                BestMatchSoFar.EncloseChain(m_pEdges.GetEdge(EdgesIndexOfC));
                                bEnclosed = true;
                                break;
                            }
                        }
                        else if (m_pEdges.GetIndex(FirstPtT) == EdgesIndexOfC)
                        {
                            BestMatchSoFar.AddPointsToEnd(m_DumpArray[TestIndex], true);
                            BestMatchSoFar.EncloseChain(m_pEdges.GetEdge(EdgesIndexOfC));
                            bEnclosed = true;
                            break;
                        }
                    }
                    BestMatchSoFar.AddPoint(TestPt.x, TestPt.y);
                }
                if (!bEnclosed)
                {
                    // The backward walk starts again from the dumped chain alone, so nothing
                    // collected in the forward walk is kept.
                    BestMatchSoFar = new CEdgeChain(m_DumpArray[Dump]);
                    for (int j = i - 1; ; j--)
                    {
                        if (j < 0)
                        {
                            bEnclosed = false;
                            break;
                        }
                        CPoint TestPt = m_pEdges.GetEdge(EdgesIndexOfD).GetPoint(j);
                        if (TestPt == FirstPtD)
                        {	// Back to start, so exit loop
                            bEnclosed = true;
                            break;
                        }

                        int TestIndex = LookUp[TestPt.x + (TestPt.y * ImWidth)];
                        if (TestIndex != 0)
                        {
                            CPoint FirstPtT = m_DumpArray[TestIndex].GetPoint(0);
                            CPoint LastPtT = m_DumpArray[TestIndex].GetPoint(m_DumpArray[TestIndex].GetSize() - 1);
                            if (TestPt == FirstPtT)
                            {
                                if (m_pEdges.GetIndex(LastPtT) == EdgesIndexOfC)
                                {
                                    BestMatchSoFar.AddPointsToEnd(m_DumpArray[TestIndex]);
                                    BestMatchSoFar.EncloseChain(m_pEdges.GetEdge(EdgesIndexOfC));
                                    bEnclosed = true;
                                    break;
                                }
                            }
                            else if (m_pEdges.GetIndex(FirstPtT) == EdgesIndexOfC)
                            {
                                BestMatchSoFar.AddPointsToEnd(m_DumpArray[TestIndex], true);
                                BestMatchSoFar.EncloseChain(m_pEdges.GetEdge(EdgesIndexOfC));
                                bEnclosed = true;
                                break;
                            }
                        }
                        BestMatchSoFar.AddPoint(TestPt.x, TestPt.y);
                    }
                }
                // Store enclosed closed chains and delete the rest
                if (bEnclosed)
                {
                    StoreEnclosedRegion(BestMatchSoFar);
                }
                else
                {
                    BestMatchSoFar = null;
                }
            }
        }
    }

    internal class CFilter
    {
        private const int FILTER_WIDTH = 3;
        private const int FILTER_HALF_WIDTH = 1;
        private const int FILTER_TOTAL_SIZE = 9;
        protected string m_Name;
        protected int m_nBias;
        protected int m_nDenominator;
        protected bool m_bReadOnly;
        protected int[,] m_FilterNumbers = new int[FILTER_WIDTH, FILTER_WIDTH];

        /// <summary>
        /// The 3x3 weights are copied, so later changes to filter_numbers do not affect this
        /// filter. filter_numbers must be at least 3x3.
        /// </summary>
        public CFilter(string strName, int[,] filter_numbers, int nBias, int nDenominator, bool bReadOnly)
        {
            m_Name = strName;
            m_nBias = nBias;
            m_nDenominator = nDenominator;
            m_bReadOnly = bReadOnly;
            copyFilterNumbers(filter_numbers, m_FilterNumbers);
        }

        private void copyFilterNumbers(int[,] src, int[,] dst)
        {
            for (int i = 0; i < FILTER_WIDTH; i++)
            {
                for (int j = 0; j < FILTER_WIDTH; j++)
                {
                    dst[i, j] = src[i, j];
                }
            }
        }

        public CFilter(string strName = "")
        {
            m_Name = strName;
            m_nBias = 0;
            m_nDenominator = 1;
            m_bReadOnly = false;
            // A lone centre weight of 1, with bias 0 and denominator 1, makes an identity filter
            // apart from clamping.
            m_FilterNumbers[FILTER_HALF_WIDTH, FILTER_HALF_WIDTH] = 1; // default is centre pixel only...
        }

        public bool SetName(string strName)
        {
            // An empty name is rejected and the previous name is kept. A null strName would throw
            // here.
            if (strName.Length < 1)
            {
                return false;
            }
            m_Name = strName;
            return true;
        }

        public string GetName()
        {
            return m_Name;
        }

        public int GetFilterNum(uint nXIndex, uint nYIndex)
        {
            if (nXIndex >= FILTER_WIDTH || nYIndex >= FILTER_WIDTH)
            {
                // int.MaxValue marks an out-of-range index, because any real weight could be a
                // valid int.
                return int.MaxValue;
            }
            return m_FilterNumbers[nXIndex, nYIndex];
        }

        public bool SetFilter(int[,] arrFilterNums, int nBias, int nDenom)
        {
            // Read-only filters reject changes, and the weights, bias and denominator are all left
            // unchanged.
            if (m_bReadOnly)
            {
                return false;
            }
            m_nBias = nBias;
            m_nDenominator = nDenom;
            copyFilterNumbers(arrFilterNums, m_FilterNumbers);
            return true;
        }

        public bool FilterTiff(CTiff.CroppedTiff pTiff)
        {	// This bit is unique to CFilter
            // The 3x3 matrix is flattened row-major: Weights[i*3 + j] holds m_FilterNumbers[i, j].
            int[] Weights = new int[FILTER_TOTAL_SIZE];
            for (int i = 0; i < FILTER_WIDTH; i++)
            {
                for (int j = 0; j < FILTER_WIDTH; j++)
                {
                    Weights[(i * FILTER_WIDTH) + j] = m_FilterNumbers[i, j];
                }
            }
            return DoConvolution(pTiff, FILTER_WIDTH, FILTER_WIDTH, Weights);
        }

        public bool DoConvolution(CTiff.CroppedTiff pTiff, int XConvSize, int YConvSize, int[] Weights)
        {
            int xImSize = pTiff.GetImageWidth();
            int yImSize = pTiff.GetImageHeight();

            return DoConvolution8bit(pTiff, xImSize, yImSize, XConvSize, YConvSize, Weights);
        }

        private static int BOUND(int x, int min, int max)
        {
            if (x < min)
            {
                return min;
            }
            if (x > max)
            {
                return max;
            }
            return x;
        }

        public bool DoConvolution8bit(CTiff.CroppedTiff pTiff, int xImSize, int yImSize, int XConvSize, int YConvSize, int[] Weights)
        {
            // For an odd mask size the centre splits the mask evenly; for size 3 both Left and
            // Right are 1. For an even size the extra column goes to the right or bottom; for size
            // 4, Left is 1 and Right is 2.
            int XConvLeft = (XConvSize - 1) / 2;
            int XConvRight = XConvSize - XConvLeft - 1;
            int YConvTop = (YConvSize - 1) / 2;
            int YConvBottom = YConvSize - YConvTop - 1;

            int xInnerLeft = XConvLeft;
            int yInnerTop = YConvTop;
            // Pixels from xInnerLeft to xInnerRight, and from yInnerTop to yInnerBottom, have the
            // whole mask inside the image. Every pixel outside that band is handled by
            // FilterOnEdge8bit with a clipped mask.
            int xInnerRight = xImSize - XConvRight - 1;
            int yInnerBottom = yImSize - YConvBottom - 1;
            int ConvSizeTotal = XConvSize * YConvSize;

            // Lets keep pointer arithmetic to a minimum, and thus allow the compiler
            // more scope in how it optimizes our loops

            int[] pSrc = pTiff.GetTiffBits();
            int[] pNew = new int[xImSize * yImSize];
            long[] Offsets = null;
            int x = 0;
            int y = 0;

            // Filter the edge pixels with the mask clipped to the image.

            for (y = 0; y < yImSize; y++)
            {
                for (x = 0; x < xInnerLeft; x++)
                    FilterOnEdge8bit(pSrc, pNew, Weights, x, y, xImSize, yImSize, XConvLeft, YConvTop, XConvSize, YConvSize);
            }

            for (y = 0; y < yImSize; y++)
            {
                for (x = xInnerRight + 1; x < xImSize; x++)
                    FilterOnEdge8bit(pSrc, pNew, Weights, x, y, xImSize, yImSize, XConvLeft, YConvTop, XConvSize, YConvSize);
            }

            for (x = xInnerLeft; x <= xInnerRight; x++)
            {
                for (y = 0; y < yInnerTop; y++)
                    FilterOnEdge8bit(pSrc, pNew, Weights, x, y, xImSize, yImSize, XConvLeft, YConvTop, XConvSize, YConvSize);
            }

            for (x = xInnerLeft; x <= xInnerRight; x++)
            {
                for (y = yInnerBottom + 1; y < yImSize; y++)
                    FilterOnEdge8bit(pSrc, pNew, Weights, x, y, xImSize, yImSize, XConvLeft, YConvTop, XConvSize, YConvSize);
            }

            // Allocate enough space for one (CoordType) for each of the filter weights
            Offsets = new long[ConvSizeTotal];

            int n = 0;
            int m = 0;
            // Builds a sparse kernel: only non-zero weights keep an offset, and Weights is
            // compacted in place so the first n entries line up with Offsets. n never passes m, so
            // no weight is overwritten before it is read. The caller's Weights array is changed by
            // this step.
            for (int j = -YConvTop; j <= YConvBottom; j++)
            {
                for (int i = -XConvLeft; i <= XConvRight; i++)
                {
                    if (Weights[m] != 0)
                    {
                        // The offset is relative to the centre pixel in a row-major buffer. For a
                        // 3x3 mask on a 100-pixel-wide image, the top-left tap is -1 + (-1 * 100)
                        // = -101.
                        Offsets[n] = i + (long)j * xImSize;
                        Weights[n] = Weights[m];
                        n++;
                    }
                    m++;
                }
            }

            // From here on ConvSizeTotal counts only the non-zero taps, so a kernel with mostly
            // zero weights costs fewer multiplies per pixel.
            ConvSizeTotal = n;

            long Grey = 0;
            int SrcPtr1; //src plus offsets
            long ConvVal;
            int ImagePtr = 0;

            // i0 is the flat index of the first inner pixel, (xInnerLeft, yInnerTop); each row
            // pass moves it down one full image row so that ImagePtr is a plain index into both
            // pSrc and pNew.
            int i0 = xInnerLeft + yInnerTop * xImSize;

            // With a denominator of 1 and a bias of 0, the divide and the add would change
            // nothing, so this branch only takes the absolute value and clamps it to maxGrey.
            if (m_nDenominator == 1 && m_nBias == 0)
            {
                for (int y0 = yInnerTop; y0 <= yInnerBottom; y0++)
                {
                    ImagePtr = i0;
                    i0 += xImSize;

                    for (int x0 = xInnerLeft; x0 <= xInnerRight; x0++)
                    {
                        SrcPtr1 = ImagePtr; // reset this once per Image pixel
                        Grey = 0;
                        for (int j = 0; j < ConvSizeTotal; j++)
                        {
                            Grey += (long)pSrc[SrcPtr1 + Offsets[j]] * Weights[j];
                        }
                        // A negative response is folded to its magnitude before clamping. This
                        // branch never needs a lower clamp because Abs already gives a value of 0
                        // or more.
                        Grey = Math.Min(pTiff.maxGrey, Math.Abs(Grey));
                        pNew[ImagePtr++] = (int)Grey;
                    }
                }
            }
            else
            {
                for (int y0 = yInnerTop; y0 <= yInnerBottom; y0++)
                {
                    ImagePtr = i0;
                    i0 += xImSize;

                    for (int x0 = xInnerLeft; x0 <= xInnerRight; x0++)
                    {
                        SrcPtr1 = ImagePtr; // reset this once per Image pixel
                        Grey = 0;
                        for (int j = 0; j < ConvSizeTotal; j++)
                        {
                            Grey += (long)pSrc[SrcPtr1 + Offsets[j]] * Weights[j];
                        }

                        Grey = Math.Abs(Grey);
                        // The absolute value is taken before the divide and the bias. A negative
                        // bias can therefore push the result below zero, which is why there is a
                        // lower clamp at 0 here. A denominator of 0 would throw on this line.
                        ConvVal = Math.Max(0L, Math.Min(pTiff.maxGrey, Grey / m_nDenominator + m_nBias));

                        pNew[ImagePtr++] = (int)ConvVal;
                    }
                }
            }
            // Copy the filtered image back
            for (int y0 = 0; y0 < yImSize; ++y0)
            {
                // The inner pixels and the border pixels are all written to pNew first, so every
                // tap reads only unfiltered source values. Only when the whole image is done is it
                // copied back row by row over pTiff's buffer.
                Alloc.memcpy(pSrc, y0 * xImSize, pNew, y0 * xImSize, xImSize);
            }


            return true;
        }

        /// <summary>
        /// This filters one border pixel using only the mask taps that fall inside the image. The y
        /// index is flipped: both the source read and the destination write use row (yImSize - 1 -
        /// y). This makes its row order the reverse of the inner loop's.
        /// </summary>
        public bool FilterOnEdge8bit(int[] pSrc, int[] pNew, int[] Weights, int xMaskCenter, int yMaskCenter, int xImSize, int yImSize, int XConvLeft, int YConvTop, int XConvSize, int YConvSize)
        {
            // Returning here leaves the border pixel in pNew at its zero initial value.
            if (m_nDenominator == 0)
            {		// Unless bias provides protection?
                return false;
            }

            // Inner Loop - see which pixels can be counted toward Weighted Sum...

            // Clip these values to the pixels the image can call 'valid local neighbours'
            int xMin = Math.Max(0, XConvLeft - xMaskCenter);
            int xMax = Math.Min((XConvSize - 1), (xImSize - 1) + (XConvLeft - xMaskCenter));
            int yMin = Math.Max(0, YConvTop - yMaskCenter);
            int yMax = Math.Min((YConvSize - 1), (yImSize - 1) + (YConvTop - yMaskCenter));

            int ImagePtr = 0;
            int i = 0;
            int j = 0;
            int k = 0;
            int nConv = 0;

            // ImagePtr starts at the image column matching mask column xMin, and advances by one
            // for each mask column.
            ImagePtr = (xMaskCenter - XConvLeft + xMin);
            for (i = xMin; i <= xMax; i++)
            {
                // sneaky way to check that the _centre_ of the filter mask
                // lies _within_ the image

                j = (yImSize - 1) - yMaskCenter - yMin + YConvTop;
                for (k = yMin; k <= yMax; k++)
                {
                    // The weight index uses a fixed stride of 3, so this path only matches a mask
                    // that is 3 wide. Weights is read in its original 9-entry order;
                    // DoConvolution8bit compacts it only after all border pixels are done.
                    nConv += (Weights[i + k * 3] * pSrc[ImagePtr + j * (long)xImSize]);
                    j--;
                }
                ImagePtr += 1;
            }

            nConv = Math.Abs(nConv);
            nConv = (nConv / m_nDenominator) + m_nBias;
            // The clamp here is a fixed 0..255, while the inner pixels clamp to pTiff.maxGrey.
            nConv = BOUND(nConv, 0, 255);
            pNew[xMaskCenter + (yImSize - 1 - yMaskCenter) * (long)xImSize] = nConv;

            return true;
        }
    }

}
