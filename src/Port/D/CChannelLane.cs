/*
 * Holds one channel's analysis of a lane: a profile, a background, a peaks/edges detector, a band
 * set and molecular-weight/Rf data, each created with a reference back to this object. Lane height
 * and width come from the containing Lane. DetectBandsInLane runs peak and edge detection and then
 * MeasureLane, which sizes the band array from the peaks array, places the bands, computes volumes
 * and sets the state to MEASURED. EdgeToEdge builds a valley-to-valley background by choosing
 * anchor points among positions whose peaks-array entry is 3, guided by profile values and a slope
 * limit. m_nState records progress and is saved and restored as text by StateAsString and
 * StateFromString.
 */
using CALTADEX;

namespace CALTADEX.Port.D
{
    class CChannelLane
    {
        /// <summary>
        /// Values for m_nState. Only NOTHING, MEASURED and MATCHED survive a round trip through
        /// StateAsString and StateFromString.
        /// </summary>
        public const int NOTHING = 0;
        public const int PEAKS = 1;
        public const int EDGES = 2;
        public const int MEASURED = 3;
        public const int MATCHED = 4;
        public Lane m_pLane;
        public CLaneProfile m_pProfile;
        public CLaneBackground m_pBackground;
        public CLaneBandDetection m_pBandDetection;
        public CLaneBands m_pBands;
        public int m_nChannelNum;
        /// <summary>
        /// Sum over all lane rows of the signal times the lane's calculated width at that row; set
        /// by CalcVolumes or CalcVolumesGaussian.
        /// </summary>
        public double m_nTotalRawLaneVol;
        public int m_nState;
        public CLaneMolecularWeightAndRf m_pMolecularWeight;
        /// <summary>
        /// Scale codes for GetProfileScalePointFromPixelPos; SCALE_NONE and any other unlisted
        /// value give 0.
        /// </summary>
        public const int SCALE_NONE = -1;
        public const int SCALE_PIXEL_POSITION = 0;
        public const int SCALE_MM = 1;
        public const int SCALE_INCHES = 2;
        public const int SCALE_RF = 3;
        public const int SCALE_MW = 4;
        public CChannelLane(Lane pContainingLane, int nChannelNum)
        {
            m_pLane = pContainingLane;
            m_nChannelNum = nChannelNum;
            m_pProfile = new CLaneProfile(this);
            m_pBandDetection = new CLaneBandDetection(this);
            m_pBackground = new CLaneBackground(this);
            m_pBands = new CLaneBands(this);
            m_pMolecularWeight = new CLaneMolecularWeightAndRf(this);
            m_nTotalRawLaneVol = 0;
            m_nState = CChannelLane.NOTHING;
        }
        /// <summary>
        /// Leaves m_pLane null, so any call that reads the lane height or width throws until a lane
        /// is assigned to the public field.
        /// </summary>
        public CChannelLane()
        {
            m_pLane = null;
            m_nChannelNum = 0;
            m_pProfile = new CLaneProfile(this);
            m_pBandDetection = new CLaneBandDetection(this);
            m_pBackground = new CLaneBackground(this);
            m_pBands = new CLaneBands(this);
            m_pMolecularWeight = new CLaneMolecularWeightAndRf(this);
            m_nTotalRawLaneVol = 0;
            m_nState = CChannelLane.NOTHING;
        }
        /// <summary>
        /// Copies another channel into a new containing lane and marks the copy MEASURED. m_pLane
        /// is assigned first, so the background and peaks arrays are sized from the new lane's
        /// height before the source arrays are copied into them.
        /// </summary>
        public CChannelLane(Lane pContainingLane, CChannelLane pChannel)
        {
            m_pLane = pContainingLane;
            m_nChannelNum = pChannel.m_nChannelNum;
            m_pProfile = new CLaneProfile(this, pChannel.m_pProfile);
            m_pBackground = new CLaneBackground(this);
            m_pBackground.SetBackgroundArray(new double[GetLaneHeight()]);
            m_pBackground.CopyBackgroundArray(pChannel.m_pBackground);
            m_pBandDetection = new CLaneBandDetection(this);
            m_pBandDetection.SetPeaksArray(new int[GetLaneHeight()]);
            m_pBandDetection.CopyPeaksArray(pChannel.m_pBandDetection);
            m_pBands = new CLaneBands(this, pChannel.m_pBands);
            m_pMolecularWeight = new CLaneMolecularWeightAndRf(this, pChannel.m_pMolecularWeight);
            m_nTotalRawLaneVol = pChannel.m_nTotalRawLaneVol;
            m_nState = CChannelLane.MEASURED;
        }
        public int GetChannelNum()
        {
            return m_nChannelNum;
        }
        public int GetLaneHeight()
        {
            return m_pLane.GetLaneHeight();
        }
        public long GetLaneWidth()
        {
            return m_pLane.GetLaneWidth();
        }
        public CLaneBandDetection GetBandDetector()
        {
            return m_pBandDetection;
        }
        public CTypedPtrArray<Band> GetBandArray()
        {
            return m_pBands.m_BandArray;
        }
        public void SetStandard(bool bStandard)
        {
            m_pMolecularWeight.m_bIsStandard = bStandard;
        }
        public double GetLaneRawVol()
        {
            return m_nTotalRawLaneVol;
        }
        public int GetState()
        {
            return m_nState;
        }
        public void SetState(int nState)
        {
            m_nState = nState;
        }
        public bool IsEquivalent(CChannelLane pChannel)
        {
            return m_pProfile.IsEquivalent(pChannel.m_pProfile);
        }
        /// <summary>
        /// Converts a pixel row to the chosen scale. For SCALE_MM at 10 pixels per mm, pixel 254
        /// gives 25.4, and SCALE_INCHES gives 1.0 for the same input. SCALE_PIXEL_POSITION divides
        /// by the lane's reference phase.
        /// </summary>
        public double GetProfileScalePointFromPixelPos(Gel pGel, int nPixel, int nProfileScale, double nPixelsPerMM)
        {
            double nProfilePoint = 0.0;
            int nHeight = GetLaneHeight();
            switch (nProfileScale)
            {
                case SCALE_PIXEL_POSITION:
                    nProfilePoint = (nPixel / (double)m_pLane.GetRefPhase());
                    break;
                case SCALE_MM:
                    nProfilePoint = (nPixel / nPixelsPerMM);
                    break;
                case SCALE_INCHES:
                    nProfilePoint = nPixel / (nPixelsPerMM * 25.4);
                    break;
                case SCALE_RF:
                    nProfilePoint = m_pMolecularWeight.GetRFProfileValue(nPixel);
                    break;
                case SCALE_MW:
                    // At or past the last row, the MW value is extrapolated by one step of the
                    // last two rows, whatever the distance. With 52 at row 98 and 50 at row 99 of
                    // a 100-row lane, every pixel from 100 on gives 48. This needs a lane height
                    // of at least 2.
                    if (nPixel < nHeight)
                    {
                        nProfilePoint = m_pMolecularWeight.GetMWProfileValue(nPixel);
                    }
                    else
                    {
                        nProfilePoint = m_pMolecularWeight.GetMWProfileValue(nHeight - 1) +
                            m_pMolecularWeight.GetMWProfileValue(nHeight - 1) - m_pMolecularWeight.GetMWProfileValue(nHeight - 2);
                    }
                    // Reference lanes are cast to RLane to read their MW unit, and the value is
                    // converted into the gel's MW unit at index 0. A lane that reports IsRefLane
                    // must therefore be an RLane.
                    if (m_pLane.IsRefLane())
                    {
                        double unitsConversionFactor = Standard.GetUnitsConversionFactor(((RLane)(object)m_pLane).GetMWUnitType(), pGel.GetMWUnitType(0));
                        nProfilePoint *= unitsConversionFactor;
                    }
                    break;
            }
            return (nProfilePoint);
        }
        public void SetMWValuesFromChannel(CChannelLane pChannel)
        {

        }
        /// <summary>
        /// Resets the channel to blank data sized to the lane height: zeroed peaks and background,
        /// a fresh profile and freshly initialised bands. It returns EDGES while leaving m_nState
        /// at NOTHING.
        /// </summary>
        public int CreateLaneFromTiff(CTiff lpDIB)
        {
            int nReturn;
            m_nState = NOTHING;
            long nHeight;
            nHeight = GetLaneHeight();

            int[] pPeaks = new int[nHeight];
            CLaneProfile pProfile = new CLaneProfile(this);
            double[] pBackground = new double[nHeight];

            for (int i = 0; i < nHeight; i++)
            {
                pPeaks[i] = 0;
                pBackground[i] = 0;
            }

            m_pBandDetection.SetPeaksArray(pPeaks);
            m_pBackground.SetBackgroundArray(pBackground);
            m_pBands.InitializeForCreation();

            m_pProfile = pProfile;
            nReturn = EDGES;
            return nReturn;
        }
        /// <summary>
        /// Also marks the containing lane as having its profiles created.
        /// </summary>
        public void InitializeProfile(double background)
        {
            m_pProfile.InitializeProfile(background);
            m_pLane.m_bProfilesCreated = true;
        }
        /// <summary>
        /// Always returns true. The background is cleared only when clearBack is set; otherwise the
        /// old background stays paired with the new profile.
        /// </summary>
        public bool CalculateProfile(int[] hValue, int channelNum, bool clearBack, bool useMedianForProfile)
        {
            m_pProfile.CreateFromTiff(hValue, channelNum, useMedianForProfile);
            if (clearBack)
            {
                m_pBackground.ClearBackground();
            }

            return true;
        }

        public double GetProfilePoint(int nIndex)
        {
            return m_pProfile.GetProfilePoint(nIndex);
        }
        /// <summary>
        /// The position of the maximum is written to a local and discarded.
        /// </summary>
        public double GetMaxProfile(bool bRemoveBackground)
        {
            int i = 0;
            return m_pProfile.GetMaxProfile(ref i, bRemoveBackground, true);
        }
        public double GetMaxFitted(bool bRemoveBackground)
        {
            return m_pProfile.GetMaxFitted(bRemoveBackground);
        }
        public double GetMinProfile(bool bRemoveBackground)
        {
            int i = 0;
            return m_pProfile.GetMinProfile(ref i, bRemoveBackground);
        }
        /// <summary>
        /// Has no range check, unlike GetProfileAboveBackgroundPoint, which returns 0 for indexes
        /// outside the lane or when there is no profile.
        /// </summary>
        public double GetBackgroundPoint(int nIndex)
        {
            return m_pBackground[nIndex];
        }
        public double GetProfileAboveBackgroundPoint(int nIndex)
        {
            double nProfile = 0;
            long nHeight = GetLaneHeight();
            if ((m_pProfile != null) && (nIndex >= 0) && (nIndex < nHeight))
            {
                nProfile = (m_pProfile.GetProfilePoint(nIndex) - m_pBackground[nIndex]);
            }
            return nProfile;
        }
        public double GetVolumeProfileAboveBackgroundPoint(int nIndex)
        {
            double nProfile = 0;
            long nHeight = GetLaneHeight();
            if ((m_pProfile != null) && (nIndex >= 0) && (nIndex < nHeight))
            {
                nProfile = m_pProfile.GetVolumeProfilePoint(nIndex) - m_pBackground[nIndex];
            }
            return nProfile;
        }
        public bool IsGaussian()
        {
            return ((m_pProfile != null) && (m_pProfile.IsGaussian()));
        }
        /// <summary>
        /// Peaks, profile and background are trimmed with the same start and height so that their
        /// rows stay aligned.
        /// </summary>
        public void TrimArray(int nStartPoint, int nNewHeight)
        {
            m_pBandDetection.TrimPeaks(nStartPoint, nNewHeight);
            m_pProfile.TrimProfile(nStartPoint, nNewHeight);
            m_pBackground.TrimBackground(nStartPoint, nNewHeight);
        }
        public void EdgeToEdge(int nMaxPermitSlope)
        {
            long nHeight = GetLaneHeight();
            int lowEdgeIndex, nEdgeIndex, highEdgeIndex;
            bool[] pIsAcceptableBackgroundEdge = new bool[nHeight];
            double fstp;
            // There must be at least two edges to do edge-to-edge
            if (m_pBandDetection.GetNumOfEdges() <= 1)
            {
                return;
            }

            //	MAX STEEPNESS IS DEFINED PER BACKGROUND
            lowEdgeIndex = m_pBandDetection.GetFirstEdgePosition();
            // Walks consecutive edges until GetNextEdgePosition returns a position at or past the
            // lane height, keeping in fstp the steepest absolute slope between neighbouring edges.
            nEdgeIndex = m_pBandDetection.GetNextEdgePosition(lowEdgeIndex);
            fstp = 0;
            while (nEdgeIndex < nHeight)
            {
                fstp = CMath.Max(fstp, CMath.Abs(m_pProfile.GetProfileSlope(nEdgeIndex, lowEdgeIndex)));
                lowEdgeIndex = nEdgeIndex;
                nEdgeIndex = m_pBandDetection.GetNextEdgePosition(lowEdgeIndex);
            }

            fstp *= 1.01;

            // nMaxPermitSlope is a percentage of that steepness. With a steepest slope of 2.0
            // (2.02 after the 1% increase) and nMaxPermitSlope 50, the limit is 1.01.
            double nMaxPermitSlopeFloat = nMaxPermitSlope * fstp / 100.0;
            for (int i = 0; i < nHeight; i++)
            {
                pIsAcceptableBackgroundEdge[i] = false;
            }

            // 	position of the first edge in the peaks array
            lowEdgeIndex = m_pBandDetection.GetFirstEdgePosition();
            double fLowPoint = m_pProfile.GetProfilePoint(lowEdgeIndex);
            // 	position of the last edge in the peaks array
            highEdgeIndex = m_pBandDetection.GetLastEdgePosition();
            double fHighPoint = m_pProfile.GetProfilePoint(highEdgeIndex);
            // The first and last edges are always anchors.
            pIsAcceptableBackgroundEdge[lowEdgeIndex] = true;
            pIsAcceptableBackgroundEdge[highEdgeIndex] = true;
            // 	get the peak values
            int start = (fLowPoint <= fHighPoint ? lowEdgeIndex : highEdgeIndex);
            nEdgeIndex = start;
            nEdgeIndex = GetLowestEdge(lowEdgeIndex, highEdgeIndex, nEdgeIndex);
            // 	Check for just the 2 outer ranges being valid
            if (nEdgeIndex != start)
            {
                // The lowest interior edge becomes an anchor only if it lies below the straight
                // line from the last edge built with GetProfileSlope. The two sides are then
                // handled by TakeLeft and TakeRight; otherwise the whole span goes to
                // AcceptPairOfEdges.
                double slope = m_pProfile.GetProfileSlope(lowEdgeIndex, highEdgeIndex);
                if (m_pProfile.GetProfilePoint(nEdgeIndex) <
                    fHighPoint + slope * (nEdgeIndex - highEdgeIndex))
                {
                    pIsAcceptableBackgroundEdge[nEdgeIndex] = true;
                    TakeLeft(lowEdgeIndex, nEdgeIndex, nMaxPermitSlopeFloat, pIsAcceptableBackgroundEdge);
                    TakeRight(nEdgeIndex, highEdgeIndex, nMaxPermitSlopeFloat, pIsAcceptableBackgroundEdge);
                }
                else
                {
                    AcceptPairOfEdges(lowEdgeIndex, highEdgeIndex, nMaxPermitSlopeFloat, pIsAcceptableBackgroundEdge);
                }
            }
            m_pBackground.CalculateValleyToValleyBackground(pIsAcceptableBackgroundEdge);
        }
        /// <summary>
        /// Visits positions with peaks entry 3 from left to right; any on or below the line running
        /// back from the end point with the current slope becomes the new candidate, and the slope
        /// is then re-taken from it to the end. A found candidate is flagged and the part to its
        /// left is treated the same way, so the anchors step down toward the end. The span from the
        /// candidate to the end goes to AcceptPairOfEdges. When the start is not higher than the
        /// end, no scan happens and the whole span goes to AcceptPairOfEdges.
        /// </summary>
        public void TakeLeft(int nStartIndex, int nEndIndex, double nMaxPermitSlope, bool[] pIsAcceptableBackgroundEdge)
        {
            int nMinPos = nStartIndex;
            double fHighPoint = m_pProfile.GetProfilePoint(nStartIndex);
            double fLowPoint = m_pProfile.GetProfilePoint(nEndIndex);

            if (fHighPoint > fLowPoint)
            {
                double slope = m_pProfile.GetProfileSlope(nStartIndex, nEndIndex);
                for (int nPos = nStartIndex + 1; nPos < nEndIndex; nPos++)
                {
                    if (m_pBandDetection.GetPeaksPoint(nPos) == 3)
                    {
                        if (m_pProfile.GetProfilePoint(nPos) <= fLowPoint + slope * (nPos - nEndIndex))
                        {
                            nMinPos = nPos;
                            slope = m_pProfile.GetProfileSlope(nMinPos, nEndIndex);
                        }
                    }
                }
                if (nMinPos > nStartIndex)
                {
                    pIsAcceptableBackgroundEdge[nMinPos] = true;
                    TakeLeft(nStartIndex, nMinPos, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
                }
            }
            AcceptPairOfEdges(nMinPos, nEndIndex, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
            pIsAcceptableBackgroundEdge[nMinPos] = true;
            pIsAcceptableBackgroundEdge[nEndIndex] = true;
        }
        /// <summary>
        /// Mirror of TakeLeft for a span that rises from a lower start to a higher end. The scan
        /// runs right to left against the line from the start point, recursion continues on the
        /// part right of the candidate, and the span from the start to the candidate goes to
        /// AcceptPairOfEdges.
        /// </summary>
        public void TakeRight(int nStartIndex, int nEndIndex, double nMaxPermitSlope, bool[] pIsAcceptableBackgroundEdge)
        {
            int nMinPos = nEndIndex;
            double fLowPoint = m_pProfile.GetProfilePoint(nStartIndex);
            double fHighPoint = m_pProfile.GetProfilePoint(nEndIndex);

            if (fLowPoint < fHighPoint)
            {
                double slope = m_pProfile.GetProfileSlope(nEndIndex, nStartIndex);
                for (int nPos = nEndIndex - 1; nPos > nStartIndex; nPos--)
                {
                    if (m_pBandDetection.GetPeaksPoint(nPos) == 3)
                    {
                        if (m_pProfile.GetProfilePoint(nPos) <= fLowPoint + slope * (nPos - nStartIndex))
                        {
                            nMinPos = nPos;
                            slope = m_pProfile.GetProfileSlope(nMinPos, nStartIndex);
                        }
                    }
                }
                if (nMinPos < nEndIndex)
                {
                    pIsAcceptableBackgroundEdge[nMinPos] = true;
                    TakeRight(nMinPos, nEndIndex, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
                }
            }
            AcceptPairOfEdges(nStartIndex, nMinPos, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
            pIsAcceptableBackgroundEdge[nStartIndex] = true;
            pIsAcceptableBackgroundEdge[nMinPos] = true;
        }
        /// <summary>
        /// Tries interior positions with peaks entry 3 in rising order of profile value, starting
        /// with the lowest. The first whose slopes to both ends are within the limit is flagged,
        /// and both halves are processed again recursively. If none passes, GetNextHigherEdge
        /// finally returns its own input and the loop ends with nothing flagged. With no interior
        /// candidates, GetLowestEdge returns the lower end and the loop never runs.
        /// </summary>
        public void AcceptPairOfEdges(int nStartIndex, int nEndIndex, double nMaxPermitSlope, bool[] pIsAcceptableBackgroundEdge)
        {
            int nMinPos;
            int nEdgeIndex;
            nMinPos = m_pProfile.GetProfilePoint(nStartIndex) <= m_pProfile.GetProfilePoint(nEndIndex) ? nStartIndex : nEndIndex;
            nEdgeIndex = GetLowestEdge(nStartIndex, nEndIndex, nMinPos);
            bool bPassed = false;
            while (nEdgeIndex != nMinPos && !bPassed)
            {
                bool b1 = IsSlopeAcceptable(nStartIndex, nEdgeIndex, nMaxPermitSlope);
                bool b2 = IsSlopeAcceptable(nEdgeIndex, nEndIndex, nMaxPermitSlope);
                bPassed = b1 && b2;
                if (bPassed)
                {
                    pIsAcceptableBackgroundEdge[nEdgeIndex] = true;
                    AcceptPairOfEdges(nStartIndex, nEdgeIndex, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
                    AcceptPairOfEdges(nEdgeIndex, nEndIndex, nMaxPermitSlope, pIsAcceptableBackgroundEdge);
                }
                else
                {
                    nMinPos = nEdgeIndex;
                    nEdgeIndex = GetNextHigherEdge(nStartIndex, nEndIndex, nMinPos);
                }
            }
        }
        /// <summary>
        /// The limit applies to the absolute slope, so rising and falling segments are judged
        /// alike.
        /// </summary>
        public bool IsSlopeAcceptable(int nStartIndex, int nEndIndex, double nMaxPermitSlope)
        {
            return CMath.Abs(m_pProfile.GetProfileSlope(nStartIndex, nEndIndex)) <= nMaxPermitSlope;
        }
        //	This function returns the index of the edge which is next higher in value
        //	than the value of the edge in the peak array at position nMin.
        public int GetNextHigherEdge(int nStartIndex, int nEndIndex, int nMin)
        {
            int nNextHigherEdgePosition = nMin;

            double fBestMin = double.MaxValue;
            double fPrevMinPoint = m_pProfile.GetProfilePoint(nMin);

            // Positions left of nMin need a strictly higher value, while positions right of it may
            // tie, so equal values are visited once each from left to right. With value 3 at
            // positions 5 and 12, the next after 5 is 12, and from 12 position 5 is excluded.
            // Returns nMin when nothing higher remains.
            for (int nPos = nStartIndex + 1; nPos < nMin; nPos++)
            {
                double fPoint = m_pProfile.GetProfilePoint(nPos);
                if (m_pBandDetection.GetPeaksPoint(nPos) == 3)
                {
                    if (fPoint < fBestMin && fPoint > fPrevMinPoint)
                    {
                        nNextHigherEdgePosition = nPos;
                        fBestMin = fPoint;
                    }
                }
            }
            for (int nPos = nMin + 1; nPos < nEndIndex; nPos++)
            {
                double fPoint = m_pProfile.GetProfilePoint(nPos);
                if (m_pBandDetection.GetPeaksPoint(nPos) == 3)
                {
                    if (fPoint < fBestMin && fPoint >= fPrevMinPoint)
                    {
                        nNextHigherEdgePosition = nPos;
                        fBestMin = fPoint;
                    }
                }
            }
            return nNextHigherEdgePosition;
        }
        /// <summary>
        /// Returns the interior position with peaks entry 3 and the lowest profile value, the
        /// leftmost one on ties because the comparison is strict. Both ends are excluded, and
        /// nMinPosition comes back unchanged when no position qualifies.
        /// </summary>
        public int GetLowestEdge(int nStartIndex, int nEndIndex, int nMinPosition)
        {
            double fMinValue = double.MaxValue;
            for (int nPos = nStartIndex + 1; nPos < nEndIndex; nPos++)
            {

                double fPoint = m_pProfile.GetProfilePoint(nPos);
                if (m_pBandDetection.GetPeaksPoint(nPos) == 3)
                {
                    if (fPoint < fMinValue)
                    {
                        nMinPosition = nPos;
                        fMinValue = fPoint;
                    }
                }
            }
            return nMinPosition;
        }
        /// <summary>
        /// Resets detection and bands, returns the channel to the NOTHING state, sets all six
        /// detection parameters to 65535 and drops any fitted curve.
        /// </summary>
        public void ClearBands()
        {
            m_pBandDetection.RemovePeaks();
            m_pBands.ClearBands();
            m_nState = NOTHING;
            m_pBandDetection.SetParams(65535, 65535, 65535, 65535, 65535, 65535);
            m_pBandDetection.SetEdited(false);
            m_pProfile.DeleteFittedCurve();
        }
        /// <summary>
        /// Each peaks-array entry equal to 2 yields one band, so the band array is sized to that
        /// count before positions are computed. Volumes, coordinates and cleared matches follow in
        /// that order, then the lane's ClearUp runs and the state becomes MEASURED.
        /// </summary>
        public void MeasureLane()
        {
            long nHeight = GetLaneHeight();
            int nNoBands = 0;
            for (int iHei = 0; iHei < nHeight; iHei++)
            {
                if (m_pBandDetection.GetPeaksPoint(iHei) == 2)
                {
                    nNoBands++;
                }
            }

            m_pBands.ClearBands();
            m_pBands.SetNewBandArray(nNoBands);
            m_pBands.CalculateBandPositions(true);
            CalcVolumes(true);
            m_pBands.CalcCoords();
            m_pBands.ClearMatches();
            m_pLane.ClearUp();
            m_nState = CChannelLane.MEASURED;
        }
        /// <summary>
        /// The raw lane volume sums profile minus background, times the lane's calculated width,
        /// over every row. A row with profile 10, background 4 and width 3 adds 18, and rows below
        /// the background subtract. Band volumes and the whole-lane quantity are then recomputed.
        /// </summary>
        public void CalcVolumes(bool bResetGauss)
        {
            long nHeight = GetLaneHeight();
            m_nTotalRawLaneVol = 0;
            for (int i = 0; i < nHeight; i++)
            {
                m_nTotalRawLaneVol += GetProfileAboveBackgroundPoint(i) * m_pLane.GetCalculatedWidth(i);
            }
            m_pBands.CalculateBandVolumes(bResetGauss);
            m_pBands.UpdateWholeLaneQuantity();
        }
        /// <summary>
        /// Returns true in every case; with no fitted curve or no bands it leaves all volumes as
        /// they were.
        /// </summary>
        public bool CalcVolumesGaussian()
        {

            CFittedCurve pFitt = m_pProfile.GetFittedCurve();
            if (pFitt == null)
            {
                return true;
            }
            if (m_pBands.GetNumberOfBands() < 1)
            {
                return true;
            }

            long nHeight = GetLaneHeight();
            m_nTotalRawLaneVol = 0;
            // Here the lane total comes from the fitted curve instead of the measured profile,
            // with no background subtracted.
            for (int i = 0; i < nHeight; i++)
            {
                m_nTotalRawLaneVol += pFitt.GetPoint(i) * m_pLane.GetCalculatedWidth(i);
            }
            int i2 = 0;
            // Components are paired with bands by their order in the component list: the first
            // sets band 0, the next band 1, and so on.
            POSITION<CComponent> pos = pFitt.GetHeadComponentPosition();
            while (pos != null)
            {
                CComponent pComp = pFitt.GetNextComponent(pos);
                double half = pComp.GetOptimalHeight() / 2;
                //	calc full width 1/2 max
                double nFWHM = 0;
                double rawVol = 0;
                for (int iHei2 = 0; iHei2 < nHeight; iHei2++)
                {
                    rawVol += m_pLane.GetCalculatedWidth(iHei2) * pComp.CalcComponentPoint(iHei2);
                    if ((pComp.CalcComponentPoint(iHei2) > half) && (nFWHM == 0))
                    {
                        // Fits a straight line through this row and the one before and solves it
                        // for the row where it equals half. At row 0 this reads the component at
                        // row -1.
                        double slope = pComp.CalcComponentPoint(iHei2) - pComp.CalcComponentPoint(iHei2 - 1);
                        double Intercept = pComp.CalcComponentPoint(iHei2) - slope * (iHei2);
                        nFWHM = (half - Intercept) / slope;
                    }
                }
                // The width is twice the distance from the mean back to the half-height crossing:
                // a mean of 50 and a crossing at 45.5 give 9. If the component never rises above
                // half, the crossing stays 0 and the width is twice the mean.
                m_pBands.SetGaussianVolume(i2, rawVol, (pComp.GetOptimalMean() - nFWHM) * 2);
                i2++;
            }
            m_pBands.UpdateWholeLaneQuantity();
            return true;
        }
        /// <summary>
        /// Copies one entry per lane row from both arrays, so each must hold at least the lane
        /// height. The peaks are written straight into the detector's array.
        /// </summary>
        public void SetUpSyntheticBands(int[] pPeaksProfile, double[] pProfile, int nNumberOfBands, CMatchingBand[] pBands)
        {
            long nHeight = GetLaneHeight();
            for (int i = 0; i < nHeight; i++)
            {
                m_pBandDetection.m_pPeaks[i] = pPeaksProfile[i];
                m_pProfile.SetProfilePoint(i, pProfile[i]);
            }
            m_pBands.SetUpSyntheticBands(nNumberOfBands, pBands);
        }
        /// <summary>
        /// Edges are detected a second time after PutPeaksAtMax, so the final edges are computed
        /// from the moved peaks. MeasureLane then builds the bands, and nPercMaxPeakType is only
        /// stored afterwards.
        /// </summary>
        public void DetectBandsInLane(int operator_size, int sensitivity, int nPercMaxPeakType, int per_max_peak, int edge_param,
            int fixed_width, int percentage, float fMaxPeakRemBack, float max_val)
        {
            m_pBandDetection.DetectPeaks(operator_size, sensitivity, per_max_peak, fMaxPeakRemBack, max_val);
            m_pBandDetection.DetectEdges(edge_param, fixed_width, percentage, max_val);
            m_pBandDetection.PutPeaksAtMax();
            m_pBandDetection.DetectEdges(edge_param, fixed_width, percentage, max_val);
            MeasureLane();
            m_pBandDetection.SetMaxPeakType(nPercMaxPeakType);
            m_pProfile.DeleteFittedCurve();
        }
        /// <summary>
        /// PEAKS, EDGES and unknown state numbers are written as "Nothing", so StateFromString
        /// brings them back as NOTHING, as it does for any unknown string. "Measured" and "Matched"
        /// round-trip exactly.
        /// </summary>
        public string StateAsString()
        {
            switch (m_nState)
            {
                case NOTHING: return "Nothing";
                case PEAKS: return "Nothing";
                case EDGES: return "Nothing";
                case MEASURED: return "Measured";
                case MATCHED: return "Matched";
            }
            return "Nothing";
        }
        public void StateFromString(string stateString)
        {
            m_nState = NOTHING;
            if (stateString == "Nothing")
            {
                m_nState = NOTHING;
            }
            else if (stateString == "Measured")
            {
                m_nState = MEASURED;
            }
            else if (stateString == "Matched")
            {
                m_nState = MATCHED;
            }
        }
        public double GetBiggestBandsRawVol()
        {
            return m_pBands.GetBiggestBandsRawVol();
        }
    }
}
