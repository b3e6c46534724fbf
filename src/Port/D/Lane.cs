namespace CALTADEX.Port.D
{
    /// <summary>
    /// One lane of a gel, linked to the next in the gel's list. Its centre line runs down the image
    /// through handles (image column, row), one point per row from its top, and it is GetLaneWidth()
    /// pixels wide across that line. Each channel of the image has a CChannelLane that holds the
    /// lane's profile, background, bands and molecular weights.
    /// </summary>
    internal class Lane
    {
        public bool m_bProfilesCreated;
        private Lane m_pNext;
        private Lane m_pTempLane;
        private int m_nNumber;
        private string m_Name = "";
        private CStretchBox m_pStretchBox;
        private CList<CDrawingHandle> m_Handles = new CList<CDrawingHandle>();
        private CLaneCtr m_pCentre;
        private int m_nWidth;
        private float m_fConfidence;
        private bool m_bUseMedian;
        // A lane's rows are its own pixel scale; profile positions are divided by this phase.
        private readonly double m_RefPhase = 1.0;
        private readonly List<CChannelLane> m_Channels = new List<CChannelLane>();

        public Lane() : this(0, 0) { }

        /// <summary>
        /// Makes nCh channels at once. The channel list also grows to the number of images a lane is
        /// measured from (CreateLaneFromTiff and the like), so a lane made with fewer channels, as
        /// Gel.CreateAutoLanes makes them with 1, has every channel of a multi-channel gel once
        /// measured, before any caller asks for them with GetChannel.
        /// </summary>
        public Lane(int nCh, int number)
        {
            m_nNumber = number;
            GrowChannels(nCh);
        }

        private void GrowChannels(int nCh)
        {
            while (m_Channels.Count < nCh)
                m_Channels.Add(new CChannelLane(this, m_Channels.Count));
        }

        public Lane GetNext() { return m_pNext; }
        public void SetNext(Lane next) { m_pNext = next; }
        public int GetNumber() { return m_nNumber; }
        public void SetNumber(int number) { m_nNumber = number; }
        public void SetName(string name) { m_Name = name ?? ""; }
        public CStretchBox GetStretchBox() { return m_pStretchBox; }
        public void SetStretchBox(CStretchBox box) { m_pStretchBox = box; }
        public Lane GetTempLane() { return m_pTempLane; }
        public float GetConfidence() { return m_fConfidence; }
        public void SetConfidence(float confidence) { m_fConfidence = confidence; }
        public CChannelLane GetChannel(int nChannel) { return m_Channels[nChannel]; }
        public bool IsRefLane() { return this is RLane; }
        public double GetRefPhase() { return m_RefPhase; }

        /// <summary>
        /// Renumbering after a lane is deleted: the lane takes the new number and drops its name,
        /// so it is called by its number again.
        /// </summary>
        public void ResetNumber(int number)
        {
            m_nNumber = number;
            m_Name = "";
        }

        public int GetLaneHeight() { return m_pCentre == null ? 0 : m_pCentre.GetLength(); }
        public int GetLaneWidth() { return m_nWidth; }
        public double GetCalculatedWidth(int row) { return m_nWidth; }
        public CPoint GetPixelCoord(int h) { return m_pCentre.GetPosition(h); }
        public CPoint GetFirstPixelCoord() { return GetPixelCoord(0); }
        public CPoint GetLastPixelCoord() { return GetPixelCoord(GetLaneHeight() - 1); }
        public int GetHalfHeightPoint() { return GetPixelCoord(GetLaneHeight() / 2).x; }
        public int GetLeftMostPoint() { return m_pCentre.GetLeftMostPosition().x; }
        public int GetRightMostPoint() { return m_pCentre.GetRghtMostPosition().x; }

        // The four corners lie half the width either side of the ends of the centre line.
        public CPoint GetTopLeftHandlePos() { return GetFirstPixelCoord() - CPoint.pt(m_nWidth / 2, 0); }
        public CPoint GetTopRightHandlePos() { return GetFirstPixelCoord() + CPoint.pt(m_nWidth / 2, 0); }
        public CPoint GetBottomLeftHandlePos() { return GetLastPixelCoord() - CPoint.pt(m_nWidth / 2, 0); }
        public CPoint GetBottomRightHandlePos() { return GetLastPixelCoord() + CPoint.pt(m_nWidth / 2, 0); }

        /// <summary>
        /// A lane belongs to the tier whose rectangle holds its top pixel.
        /// </summary>
        public bool IsLaneInTierRect(CRect tier) { return GetLaneHeight() > 0 && tier.PtInRect(GetFirstPixelCoord()); }

        private void SetHandles(IEnumerable<CPoint> points)
        {
            m_Handles = new CList<CDrawingHandle>();
            foreach (CPoint p in points)
                m_Handles.AddTail(new CDrawingHandle(p.x, p.y, false, false));
            m_Handles.GetHead().SetCorner(true);
            m_Handles.GetTail().SetCorner(true);
            m_pCentre = new CLaneCtr(m_Handles, m_nWidth);
        }

        private IEnumerable<CPoint> HandlePoints()
        {
            return m_Handles.Select(h => h.GetCoord());
        }

        /// <summary>
        /// Places an automatically detected lane: its centre passes through the lane's column of the
        /// centre matrix at the top, at the middle of each of nStripes stripes (rows ypos) and at the
        /// bottom; a straight lane keeps only the two ends.
        /// </summary>
        public void SetAutoPos(int height, IntegerMatrix centres, int lane, int nStripes, int top, int widthPx, int[] ypos, bool bStraight)
        {
            m_nWidth = widthPx;
            var points = new List<CPoint> { CPoint.pt(centres[lane, 0], top) };
            for (int j = 0; !bStraight && j < nStripes; j++)
                if (ypos[j] > points[points.Count - 1].y && ypos[j] < top + height - 1)
                    points.Add(CPoint.pt(centres[lane, j + 1], ypos[j]));
            points.Add(CPoint.pt(centres[lane, nStripes + 1], top + Math.Max(height, 2) - 1));
            SetHandles(points);
        }

        /// <summary>
        /// Makes this lane a copy of pLane moved dx columns, with every handle kept within columns 0
        /// to maxX; a non-zero bCopyWidth also takes pLane's width.
        /// </summary>
        public void CreateOffsetCopy(Lane pLane, int dx, int maxX, int bCopyWidth)
        {
            if (bCopyWidth != 0)
                m_nWidth = pLane.m_nWidth;
            SetHandles(pLane.HandlePoints().Select(p => CPoint.pt(Math.Clamp(p.x + dx, 0, maxX), p.y)));
        }

        public void ApplyWidth(int width)
        {
            m_nWidth = width;
            SetHandles(HandlePoints());
        }

        /// <summary>
        /// A lane drawn by a stretch box follows the handles of its box lane.
        /// </summary>
        public void CreateNewLane(CStretchBox box, CBoxLane boxLane, int width)
        {
            m_pStretchBox = box;
            m_nWidth = width;
            var handles = new CList<CDrawingHandle>();
            boxLane.SetHandles(handles, new CList<CDrawingHandle>(), width);
            SetHandles(handles.Select(h => h.GetCoord()));
        }

        /// <summary>
        /// The centre column at any row, beyond the ends too, where the centre line is extended as
        /// its spline goes on.
        /// </summary>
        private CPoint CentreAtRow(int row)
        {
            int top = GetFirstPixelCoord().y;
            if (row >= top && row < top + GetLaneHeight())
                return GetPixelCoord(row - top);
            var pts = HandlePoints().ToArray();
            CSpline.CalculateExtraSpline(pts.Select(p => p.y).ToArray(), pts.Select(p => p.x).ToArray(), pts.Length, row, out CPoint p);
            return p;
        }

        /// <summary>
        /// Moves the top (or bottom) of the lane to a new row: handles beyond it are dropped and the
        /// end handle goes where the centre line meets that row.
        /// </summary>
        private void MoveEnd(int row, bool top)
        {
            CPoint end = CentreAtRow(row);
            var inner = HandlePoints().Skip(top ? 1 : 0).Take(m_Handles.GetCount() - 1).Where(p => top ? p.y > row : p.y < row);
            SetHandles(top ? inner.Prepend(end) : inner.Append(end));
        }

        /// <summary>
        /// A new lane length in rows, keeping the top; the channels are measured again at it.
        /// </summary>
        public void SetLaneHeight(Gel gel, int height)
        {
            MoveEnd(GetFirstPixelCoord().y + Math.Max(height, 2) - 1, false);
            Remeasure(gel);
        }

        /// <summary>
        /// A new lane length in rows, keeping the bottom.
        /// </summary>
        public void SetLaneHeightTop(Gel gel, int height)
        {
            MoveEnd(GetLastPixelCoord().y - Math.Max(height, 2) + 1, true);
            Remeasure(gel);
        }

        private void Remeasure(Gel gel)
        {
            var tiffs = Enumerable.Range(0, gel.GetNumberOfChannels()).Select(gel.GetSingleChannelTiff).ToArray();
            CreateLaneFromTiff(tiffs[0], tiffs, m_bUseMedian);
        }

        /// <summary>
        /// The lane's pixels as a block of GetLaneHeight() rows of GetLaneWidth() values, each row
        /// centred on the centre line; pixels past the image edge repeat the edge.
        /// </summary>
        private int[] GetLaneBlock(CTiff tiff)
        {
            int h = GetLaneHeight(), w = m_nWidth;
            int[] block = new int[h * w];
            for (int r = 0; r < h; r++)
            {
                CPoint c = GetPixelCoord(r);
                int y = Math.Clamp(c.y, 0, tiff.GetImageHeight() - 1);
                for (int j = 0; j < w; j++)
                    block[r * w + j] = (int)tiff.GetSinglePixelValue(Math.Clamp(c.x - w / 2 + j, 0, tiff.GetImageWidth() - 1), y);
            }
            return block;
        }

        /// <summary>
        /// Reads each channel's profile from its image. bNew starts the channel afresh (no peaks,
        /// no background); otherwise its peaks and background stay, and bRemeasure measures its
        /// bands again when it had been measured.
        /// </summary>
        private int ReadChannels(CTiff[] tiffs, bool useMedian, bool bNew, bool bRemeasure)
        {
            if (GetLaneHeight() < 1 || m_nWidth < 1)
                return 0;
            m_bUseMedian = useMedian;
            GrowChannels(tiffs.Length);
            int result = 0;
            for (int c = 0; c < tiffs.Length; c++)
            {
                CChannelLane cl = m_Channels[c];
                result = bNew ? cl.CreateLaneFromTiff(tiffs[c]) : result + 1;
                cl.CalculateProfile(GetLaneBlock(tiffs[c]), c, bNew, useMedian);
                if (bRemeasure && cl.GetState() == CChannelLane.MEASURED)
                    cl.MeasureLane();
            }
            m_bProfilesCreated = true;
            return result;
        }

        /// <summary>
        /// Builds every channel anew from the images. Returns 0 when the lane has no pixels, else
        /// the channels' state code: EDGES (2) for a new lane, whose tier then needs Rf lines.
        /// </summary>
        public int CreateLaneFromTiff(CTiff tiff, CTiff[] tiffs, bool useMedian) { return ReadChannels(tiffs, useMedian, true, false); }

        /// <summary>
        /// Reads the profiles again and measures the measured bands again; returns the number of
        /// channels read, 0 when the lane has no pixels.
        /// </summary>
        public int RemeasureLaneFromTiff(CTiff[] tiffs, bool useMedian) { return ReadChannels(tiffs, useMedian, false, true); }

        /// <summary>
        /// Reads the profiles again and leaves the bands as they are.
        /// </summary>
        public int CreateUnmeasuredLanesFromTiff(CTiff tiff, CTiff[] tiffs, bool useMedian) { return ReadChannels(tiffs, useMedian, false, false); }

        public void CalcVolumes(bool bBackNetVol)
        {
            foreach (CChannelLane cl in m_Channels)
                cl.CalcVolumes(bBackNetVol);
        }

        public void CalcBackNone()
        {
            foreach (CChannelLane cl in m_Channels)
            {
                cl.m_pBackground.ClearBackground();
                cl.m_pBackground.SetBackgroundType(CLaneBackground.NONE);
            }
            CalcVolumes(true);
        }

        public void CalcBackRubber()
        {
            foreach (CChannelLane cl in m_Channels)
            {
                int nMin = 0;
                cl.m_pProfile.GetMinProfile(ref nMin, false);
                cl.m_pBackground.CalculateRubberbandBackground(nMin);
                cl.m_pBackground.SetBackgroundType(CLaneBackground.RUBBERBAND);
            }
            CalcVolumes(true);
        }

        public void DeleteBackground()
        {
            foreach (CChannelLane cl in m_Channels)
                cl.m_pBackground.DeleteBackground();
        }

        /// <summary>
        /// How clearly the lane holds signal: its highest profile above background, as a share of
        /// the highest of all lanes (pMaxProfiles, per channel), in the channel where it is best.
        /// </summary>
        public float CalcConfidence(CTiff[] tiffs, float[] pMaxProfiles)
        {
            float confidence = 0;
            for (int c = 0; c < Math.Min(tiffs.Length, m_Channels.Count); c++)
                if (pMaxProfiles[c] > 0)
                    confidence = Math.Max(confidence, (float)m_Channels[c].GetMaxProfile(true) / pMaxProfiles[c]);
            return Math.Min(confidence, 1f);
        }

        public void ClearBands(int nChannel) { GetChannel(nChannel).ClearBands(); }
        public void ClearMatches(int nChannel) { GetChannel(nChannel).m_pBands.ClearMatches(); }
        public void ClearMW(int nChannel) { GetChannel(nChannel).m_pMolecularWeight.ClearMW(); }
        public bool GetStandard(int nChannel) { return GetChannel(nChannel).m_pMolecularWeight.m_bIsStandard; }
        public CLaneMolecularWeightAndRf GetMWProfile(int nChannel) { return GetChannel(nChannel).m_pMolecularWeight; }

        /// <summary>
        /// Once the lane is measured, the copy kept from before a box move is no longer needed.
        /// </summary>
        public void ClearUp() { m_pTempLane = null; }

        /// <summary>
        /// True when the centre line passes through point (within a pixel); row is then the
        /// point's row counted from the lane top.
        /// </summary>
        public bool GetCrossOverPoint(CPoint point, out int row)
        {
            row = point.y - GetFirstPixelCoord().y;
            return row >= 0 && row < GetLaneHeight() && Math.Abs(GetPixelCoord(row).x - point.x) <= 1;
        }

        /// <summary>
        /// Where the centre line, extended past the lane's ends, passes through point (within a
        /// pixel); (-1, -1) when it does not.
        /// </summary>
        public CPoint CalculateSplinePointsOutsideLane(CPoint point)
        {
            CPoint c = CentreAtRow(point.y);
            return Math.Abs(c.x - point.x) <= 1 ? c : CPoint.pt(-1, -1);
        }

        /// <summary>
        /// The top (or bottom) edge of the lane's box moved: the lane end follows it to the point
        /// where the edge crosses the centre line (none when the point is 0,0). The lane as it was
        /// is kept as the temp lane until it is measured again.
        /// </summary>
        public void UpdateAfterBoxMove(CPoint crossing, bool top)
        {
            if (crossing == CPoint.pt(0, 0))
                return;
            if (m_pTempLane == null)
            {
                m_pTempLane = new Lane(0, m_nNumber);
                m_pTempLane.m_pStretchBox = m_pStretchBox;
                m_pTempLane.CreateOffsetCopy(this, 0, int.MaxValue, 1);
            }
            MoveEnd(crossing.y, top);
        }
    }
}
