/*
 * Marks band centres (peaks) and band boundaries (edges) on a per-row integer array for one lane,
 * reading the lane height and profile values through the containing channel. DetectPeaks clears
 * the array, smooths the profile, classifies each step as rising, flat or falling, marks the top
 * of each rise-then-fall as a peak, then merges shallow neighbours and drops low peaks.
 * DetectEdges places edges around those peaks by one of four modes, while CalculateNewBandEdges
 * and the Delete methods edit the edges around a single peak. The array is the shared state every
 * method reads and writes: zero means unmarked, and most scans run to the channel's lane height,
 * so an array at least that long must be attached first, through SetPeaksArray or
 * CreatePeaksFromBands.
 */
using System;

namespace CALTADEX.Port.D
{
    internal class CLaneBandDetection
    {
        /// <summary>
        /// Supplies the lane height and the raw and background-subtracted profile; the
        /// parameterless constructor leaves it null, so every method that reads the lane height or
        /// profile needs the constructor that takes a channel.
        /// </summary>
        private CChannelLane m_pChannel;
        /// <summary>
        /// One marker per lane row: 0 for nothing, or the peak or edge value from
        /// CConstants.PeakType; some methods write the literals 2 and 3 directly instead. Public,
        /// so other code can read or replace it.
        /// </summary>
        public int[] m_pPeaks;
        /// <summary>
        /// True as soon as any array is attached, including an all-zero one, so it does not show
        /// that DetectPeaks has run.
        /// </summary>
        public bool PeaksDetectionDone()
        {
            return m_pPeaks != null;
        }
        /// <summary>
        /// Returns the raw marker at a row; an index outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int GetPeaksPoint(int nIndex)
        {
            return m_pPeaks[nIndex];
        }

        /// <summary>
        /// These getters return whatever was last stored, 65535 from the constructors until
        /// DetectPeaks, DetectEdges, CalculateNewBandEdges or a setter changes it.
        /// </summary>
        public int GetBandMinSlope()
        {
            return m_Params.m_nBandMinSlope;
        }

        public int GetBandNoiseFactor()
        {
            return m_Params.m_nBandNoiseFactor;
        }

        public int GetBandPercentMaxPeak()
        {
            return m_Params.m_nBandPercentMaxPeak;
        }


        public int GetEdgeType()
        {
            return m_Params.m_nEdgeType;
        }

        public int GetMaxPeakType()
        {
            return m_Params.m_nMaxpeakType;
        }

        public int GetEdgeParameter()
        {
            return m_Params.m_nEdgeParameter;
        }

        public void SetMaxPeakType(int nMaxPeakType)
        {
            m_Params.m_nMaxpeakType = nMaxPeakType;
        }

        /// <summary>
        /// Passes the six values through in the same order to the parameter object.
        /// </summary>
        public void SetParams(int nBandMinSlope, int nBandNoiseFactor, int nBandPercentMaxPeak, int nEdgeType, int nMaxpeakType, int nEdgeParameter)
        {
            m_Params.SetParams(nBandMinSlope, nBandNoiseFactor, nBandPercentMaxPeak, nEdgeType, nMaxpeakType, nEdgeParameter);
        }

        public void SetEdgeType(int nEdgeType)
        {
            m_Params.m_nEdgeType = nEdgeType;
        }

        public void SetEdgeParameter(int nEdgeParameter)
        {
            m_Params.m_nEdgeParameter = nEdgeParameter;
        }

        /// <summary>
        /// DetectPeaks clears this flag again, so a flag set here lasts only until the next
        /// detection.
        /// </summary>
        public void SetEdited(bool bEdited)
        {
            m_Params.m_bEdited = bEdited;
        }

        /// <summary>
        /// Writes any value, not only a known marker; nothing checks that the row or value fits
        /// what the scans expect.
        /// </summary>
        public void SetPeaksPoint(int nIndex, int nValue)
        {
            m_pPeaks[nIndex] = nValue;
        }

        /// <summary>
        /// Initialised by its field initializer before either constructor body runs, so the
        /// constructors can write into it directly.
        /// </summary>
        public CLaneBandDetectionParams m_Params = new CLaneBandDetectionParams();
        public CLaneBandDetection()
        {
            m_pChannel = null;
            m_pPeaks = null;
            // Every integer parameter starts at UInt16.MaxValue (65535) until a detection run or a
            // setter replaces it.
            m_Params.m_nBandMinSlope = UInt16.MaxValue;
            m_Params.m_nBandNoiseFactor = UInt16.MaxValue;
            m_Params.m_nBandPercentMaxPeak = UInt16.MaxValue;
            m_Params.m_nEdgeType = UInt16.MaxValue;
            m_Params.m_nMaxpeakType = UInt16.MaxValue;
            m_Params.m_nEdgeParameter = UInt16.MaxValue;

            m_Params.m_bEdited = false;
        }

        public CLaneBandDetection(CChannelLane pContainingChannel)
        {
            // Keeps the channel reference; lane height and profile values are read from it on
            // every later scan rather than cached here.
            m_pChannel = pContainingChannel;
            // No array yet, so PeaksDetectionDone is false until one is attached.
            m_pPeaks = null;
            m_Params.m_nBandMinSlope = UInt16.MaxValue;
            m_Params.m_nBandNoiseFactor = UInt16.MaxValue;
            m_Params.m_nBandPercentMaxPeak = UInt16.MaxValue;
            m_Params.m_nEdgeType = UInt16.MaxValue;
            m_Params.m_nMaxpeakType = UInt16.MaxValue;
            m_Params.m_nEdgeParameter = UInt16.MaxValue;

            m_Params.m_bEdited = false;
        }

        /// <summary>
        /// Rebuilds the peak markers from scratch: clears every marker, scales the noise and
        /// sensitivity settings by the profile maximum, runs PeakDetector, drops peaks below the
        /// height limit, records the raw settings and calls SetStandard(false) on the channel. The
        /// array must already be attached, since RemovePeaks writes into it.
        /// </summary>
        public void DetectPeaks(int nOpSize, int nSensitivity, int nPercentMaxPeak, float nMaxProfNoBack, float nMaxProf)
        {
            float nMaxProfLength;
            float nMinSensitivity;
            float nMinHeight;

            // In order to calculate these factors we have to
            // know the what the max pixel value for the profile is.

            RemovePeaks();
            // Float division since nMaxProf is float: nMaxProf 510 and nOpSize 10 give 510 / 255 *
            // 10 = 20, used as the minimum peak rise in PeakDetector.
            nMaxProfLength = (nMaxProf / 255) * nOpSize;
            // With nMaxProf 510 and nSensitivity 5 this gives 10; PeakDetector divides it by 1000,
            // so steps smaller than 0.01 count as flat.
            nMinSensitivity = (nMaxProf / 255) * nSensitivity;
            // Height limit taken from the background-free maximum: nMaxProfNoBack 200 and
            // nPercentMaxPeak 25 give 200 * 25 / 100 = 50.
            nMinHeight = nMaxProfNoBack * nPercentMaxPeak / 100;

            // Copy the values for the band detection and Edge sections for MMD3533.

            PeakDetector(nMinSensitivity, nMaxProfLength);

            // Runs after PeakDetector so the height check sees only the merged peaks; it uses
            // background-subtracted values, while the detector works on the smoothed raw profile.
            RemoveSmallestPeaks(nMinHeight);

            // The unscaled inputs are stored, not the scaled values used above, so passing the
            // getters' values back in repeats the same scaling for the same profile maximum.
            m_Params.m_nBandMinSlope = nSensitivity;  // These are the MMD3528 values
            m_Params.m_nBandNoiseFactor = nOpSize;
            m_Params.m_nBandPercentMaxPeak = nPercentMaxPeak;

            m_Params.m_bEdited = false;

            // If this lane had something changed it has to be recalculated.

            m_pChannel.SetStandard(false);
        }

        public int GetNumberOfPeaks()
        {
            long nHeight;

            int nTotalPeaks = 0;

            // Only the first lane-height rows are scanned; any cells past that in a longer array
            // are ignored.
            nHeight = m_pChannel.GetLaneHeight();
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    nTotalPeaks = nTotalPeaks + 3;
                }
            }
            return nTotalPeaks;
        }

        /// <summary>
        /// Replaces every edge according to nEdgeParam: 0 puts one edge at the lowest raw row after
        /// each peak, 1 detects both sides of each band from slopes, 2 uses a fixed width and 3 a
        /// percentage of peak height. Any other value changes no markers but is still stored as the
        /// edge type. The stored edge parameter is 0 for the automatic modes and the width or
        /// percentage otherwise.
        /// </summary>
        public void DetectEdges(int nEdgeParam, int nFixedWidth, int nPercentage, float nMaxProfile)
        {
            switch (nEdgeParam)
            {
                case 0: /* Automatic Single Edge*/
                    AutomaticSingleEdge();
                    m_Params.m_nEdgeParameter = 0;
                    break;
                case 1: /* Automatic Bands       */
                    AutomaticEdges(nMaxProfile);
                    m_Params.m_nEdgeParameter = 0;
                    break;
                case 2: /* Fixed Width           */
                    FixedWidthBands(nFixedWidth);
                    m_Params.m_nEdgeParameter = nFixedWidth;
                    break;
                case 3: /* Percentage            */
                    PercentageBands(nPercentage);
                    m_Params.m_nEdgeParameter = nPercentage;
                    break;
            }
            // Set the edge type to the param that was used.
            m_Params.m_nEdgeType = nEdgeParam;
        }

        /// <summary>
        /// Moves a peak to the row with the highest background-subtracted value between the
        /// previous edge, or the lane start, and the next edge. The scan tracks the highest
        /// non-edge row since the segment began; when an edge closes a segment that held a peak,
        /// the old peak is cleared and that row marked instead. Example: edges at 10 and 20, a peak
        /// at 14 and the highest value at 16; reaching row 20 moves the peak to 16. A peak with no
        /// edge after it stays where it is.
        /// </summary>
        public void PutPeaksAtMax()
        {
            int currentMax = 0;
            int prevMax = 0;
            double maxValue = 0;
            bool bHadPeak = false;



            long nHeight;

            nHeight = m_pChannel.GetLaneHeight();
            // Go through the profile calculating the peaks and putting them in the peak
            // array for this lane band detection.

            for (int i = 0; i < nHeight; i++)
            {
                // get the profile point
                double profilePoint = m_pChannel.GetProfileAboveBackgroundPoint(i);
                // Greater-or-equal lets the later of two equal rows win; edge rows never become
                // the maximum.
                if ((profilePoint >= maxValue) && (m_pPeaks[i] != (int)CConstants.PeakType.PEAK_EDGE))
                {
                    currentMax = i;
                    maxValue = profilePoint;
                }
                // An edge reached before any peak starts a fresh segment, so rows before it cannot
                // pull the next peak back.
                if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE) && (!bHadPeak))
                {
                    // overwrite any values at the start of the lane
                    currentMax = i;
                    maxValue = 0;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    // Only the last peak seen in a segment is moved; an earlier one in the same
                    // segment stays marked.
                    prevMax = i;
                    bHadPeak = true;
                }
                else if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE) & (bHadPeak))
                {
                    // the +1 ensures that the new peak max will be at
                    // highest peak above
                    m_pPeaks[prevMax] = 0;
                    // Cleared before marking, so when the highest row is the old peak row itself
                    // it ends up still marked as a peak.
                    m_pPeaks[currentMax] = (int)CConstants.PeakType.PEAK_PEAK;
                    bHadPeak = false;
                    // The closing edge becomes the start of the next segment, with its maximum
                    // reset.
                    currentMax = i;
                    maxValue = 0;
                }

            }

        }
        /// <summary>
        /// Same four modes as DetectEdges, but adds edges around the single peak at nPeakPosition
        /// without first clearing all edges; an unknown mode adds nothing but is still recorded as
        /// the edge type.
        /// </summary>
        public void CalculateNewBandEdges(int nPeakPosition, int nEdgeParam, int nFixedWidth, int nPercentage, float nMaxProf)
        {
            switch (nEdgeParam)
            {
                case 0: /* Automatic Single Edge*/
                    AutomaticNewSingleEdge(nPeakPosition);
                    m_Params.m_nEdgeParameter = 0;
                    break;
                case 1: /* Automatic Bands       */
                    AutomaticNewBandEdges(nPeakPosition, nMaxProf);
                    m_Params.m_nEdgeParameter = 0;
                    break;
                case 2: /* Fixed Width           */
                    FixedWidthNewBandEdges(nPeakPosition, nFixedWidth);
                    m_Params.m_nEdgeParameter = nFixedWidth;
                    break;
                case 3: /* Percentage            */
                    PercentageNewBandEdges(nPeakPosition, nPercentage);
                    m_Params.m_nEdgeParameter = nPercentage;
                    break;
            }
            m_Params.m_nEdgeType = nEdgeParam;
        }

        /// <summary>
        /// Clears the peak, then on each side walks outward to the neighbouring peak, clearing
        /// every edge it passes except the one nearest that neighbour. On a side with no
        /// neighbouring peak, every edge out to the lane end is cleared. Example: deleting a peak
        /// at 12 with edges at 8 and 3 and another peak at 1 clears 8 and keeps 3.
        /// </summary>
        public void DeletePeak(int nPeakPosition)
        {
            int i;
            int nTempEdge;
            bool bHadPeak;
            long nHeight;

            nHeight = m_pChannel.GetLaneHeight();
            m_pPeaks[nPeakPosition] = 0;
            bHadPeak = false;
            nTempEdge = nPeakPosition;
            for (i = nPeakPosition - 1; i >= 0; i--)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    // nTempEdge first holds the peak row, already zero, so the first edge found
                    // clears nothing; each further edge clears the one found before it.
                    m_pPeaks[nTempEdge] = 0;
                    nTempEdge = i;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    bHadPeak = true;
                    break;
                }
            }
            // No neighbouring peak on this side, so the farthest edge is cleared too.
            if (!bHadPeak)
            {
                m_pPeaks[nTempEdge] = 0;
            }

            nTempEdge = nPeakPosition;
            bHadPeak = false;

            for (i = nPeakPosition + 1; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    m_pPeaks[nTempEdge] = 0;
                    nTempEdge = i;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    bHadPeak = true;
                    break;
                }
            }
            if (!bHadPeak)
            {
                m_pPeaks[nTempEdge] = 0;
            }

        }

        /// <summary>
        /// Removes the edge only if another edge lies between it and the nearest peak on one side;
        /// each side's scan stops at a peak or the lane end. Returns false and leaves the marker
        /// when neither side has one. The row is cleared without checking that it held an edge.
        /// </summary>
        public bool DeleteEdge(int nEdgePosition)
        {
            int i;
            bool bFoundAnother;
            long nHeight;

            bFoundAnother = false;
            nHeight = m_pChannel.GetLaneHeight();
            for (i = nEdgePosition - 1; i >= 0; i--)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    bFoundAnother = true;
                    break;
                }
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    break;
                }

            }

            for (i = nEdgePosition + 1; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    bFoundAnother = true;
                    break;
                }
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    break;
                }
            }

            if (bFoundAnother)
            {
                m_pPeaks[nEdgePosition] = 0;
            }

            return bFoundAnother;

        }

        /// <summary>
        /// Clears all edges first, so AutoDetectEdges works only from peaks; MakeSureEnoughEdges
        /// then fills any gap between peaks that ended up with no edge.
        /// </summary>
        public void AutomaticEdges(float nMaxProfile)
        {
            long nHeight = m_pChannel.GetLaneHeight();
            ClearEdges(nHeight);

            AutoDetectEdges(nMaxProfile);  // 3533 change
            MakeSureEnoughEdges();
        }

        /// <summary>
        /// Clears edges, then for each peak marks the lowest raw profile row between it and the
        /// next peak or lane end, and finally one more edge at the lowest raw row before the first
        /// peak. The test against 0.9 of Double.MaxValue only asks whether any row was compared: a
        /// peak followed straight by another peak, or sitting on the last row, gets no edge. Ties
        /// keep the row nearest the peak, because the comparison is strict.
        /// </summary>
        public void AutomaticSingleEdge()
        {
            int nLeft;
            double nMinVal = Double.MaxValue;

            long nHeight = m_pChannel.GetLaneHeight();
            ClearEdges(nHeight);

            // Picked up from the 3533 Code
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    nLeft = (int)nHeight - 1;
                    nMinVal = Double.MaxValue;
                    for (int j = i + 1; j < nHeight; j++)
                    {
                        if (ComparePointWithMinimumValue(j, ref nMinVal, ref nLeft, false))
                        {
                            break;
                        }
                    }
                    if (nMinVal < Double.MaxValue * 0.9)
                    {
                        m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
                    }
                }
            }

            // This pass starts at row 1 and stops at the first peak, placing the edge before the
            // first band; with no peaks at all it marks the lowest row of the whole lane from row
            // 1 on.
            nLeft = (int)nHeight - 1;
            nMinVal = Double.MaxValue;
            for (int i = 1; i < nHeight; i++)
            {
                if (ComparePointWithMinimumValue(i, ref nMinVal, ref nLeft, false))
                {
                    break;
                }
            }

            if (nMinVal < Double.MaxValue * 0.9)
            {
                m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
            }
        }

        /// <summary>
        /// For each peak, finds the lowest background-subtracted row out to the next peak on each
        /// side, then walks from the peak toward that row and marks the first position
        /// FindRightEdgePosition or FindLeftEdgePosition accepts, or the lowest row itself if none
        /// does. Two clean-up passes follow: one thins out extra edges between peaks, one settles
        /// edges that sit one or two rows apart. pDiffs holds the central differences used by the
        /// slope tests.
        /// </summary>
        public void AutoDetectEdges(float nMaxProfile)
        {
            long nHeight;
            double nMinVal = Double.MaxValue;
            int nRight, nLeft = 0, nMinPoint, leftEdge, currentEdge;
            bool bPassedMinimum;
            double[] pDiffs;
            nHeight = m_pChannel.GetLaneHeight();
            // C# zero-fills the array, and InitialisePeakDetector leaves its first and last
            // entries at zero.
            pDiffs = new double[nHeight];
            InitialisePeakDetector(pDiffs);

            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    // find right edge of band
                    nMinPoint = ((int)nHeight) - 2;
                    // Default lowest row is nHeight - 2, and the minimum search stops before the
                    // last row, so the slope test can always read pDiffs one row further on.
                    nMinVal = Double.MaxValue;
                    for (int j = i + 1; j < nHeight - 1; j++)
                    {
                        if (ComparePointWithMinimumValue(j, ref nMinVal, ref nMinPoint, true))
                        {
                            break;
                        }
                    }

                    // If no position passes the slope test, the lowest row found above becomes the
                    // edge.
                    nRight = nMinPoint;
                    bPassedMinimum = false;

                    // bPassed stays true once a row falls below the threshold, so later rows up to
                    // the minimum need only pass the slope test.
                    for (int j = i + 1; j <= nMinPoint; j++)
                    {
                        if (FindRightEdgePosition(i, j, nMinVal, nMaxProfile, pDiffs, ref nRight, ref bPassedMinimum))
                        {
                            break;
                        }
                    }

                    // Marked even when FindRightEdgePosition already marked a row; in that case
                    // nRight is that same row.
                    m_pPeaks[nRight] = (int)CConstants.PeakType.PEAK_EDGE;

                    // find left edge of band
                    nMinVal = Double.MaxValue;
                    // The left side mirrors the right with row 2 as default and floor, which keeps
                    // the pDiffs read one row below inside the array.
                    nMinPoint = 2;
                    for (int j = i - 1; j > 1; j--)
                    {
                        if (ComparePointWithMinimumValue(j, ref nMinVal, ref nMinPoint, true))
                        {
                            break;
                        }
                    }

                    nLeft = nMinPoint;
                    bPassedMinimum = false;

                    for (int j = i - 1; j >= nMinPoint; j--)
                    {

                        if (FindLeftEdgePosition(i, j, nMinVal, nMaxProfile, pDiffs, ref nLeft, ref bPassedMinimum))
                        {
                            break;
                        }
                    }

                    m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
                }
            }




            // Counts edges since the last peak. Before the first peak only the latest edge
            // survives; after a peak the first edge is kept and each later one replaces the
            // previous, so at most two remain between peaks. Example: after a peak, edges at 30,
            // 34 and 38 leave 30 and 38.
            leftEdge = 0;
            currentEdge = 0;
            bool bFirstBand = true;
            // make sure we don't have any wide bands
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    leftEdge++;

                    if ((leftEdge >= 3) || ((leftEdge >= 2) && (bFirstBand)))
                    {
                        m_pPeaks[currentEdge] = 0;
                    }
                    currentEdge = i;
                }
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    bFirstBand = false;
                    leftEdge = 0;
                }
            }
            // After the last peak only the first edge is kept: this clears the latest survivor
            // when two or more were seen there.
            if (leftEdge >= 2)
            {
                m_pPeaks[currentEdge] = 0;
            }

            // check for solitary peaks and if there is an edge
            // on the wrong side of the peak
            for (int i = 0; i < (int)nHeight - 2; i++)
            {
                // An edge directly before a peak is left alone here.
                if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE) & (m_pPeaks[i + 1] != (int)CConstants.PeakType.PEAK_PEAK))
                {
                    // Raw profile values are read once, before either adjustment, so both checks
                    // compare the same three numbers.
                    double profilePoint1 = m_pChannel.GetProfilePoint(i);
                    double profilePoint2 = m_pChannel.GetProfilePoint(i + 1);
                    double profilePoint3 = m_pChannel.GetProfilePoint(i + 2);

                    // Adjacent edges: the lower raw row wins; on a tie the first edge is cleared.
                    if (m_pPeaks[i + 1] == (int)CConstants.PeakType.PEAK_EDGE)
                    {
                        if (profilePoint1 < profilePoint2)
                        {
                            m_pPeaks[i + 1] = 0;
                        }
                        else
                        {
                            m_pPeaks[i] = 0;
                        }

                    }
                    // Edges two rows apart collapse to the lowest of the three rows; if the middle
                    // is lowest the single edge moves there. Example: raw values 12, 8 and 15
                    // leave only the middle row marked.
                    if (m_pPeaks[i + 2] == (int)CConstants.PeakType.PEAK_EDGE)
                    {
                        if ((profilePoint1 <= profilePoint2) && (profilePoint1 <= profilePoint3))
                        {
                            m_pPeaks[i + 2] = 0;
                        }
                        else if ((profilePoint3 <= profilePoint1) && (profilePoint3 <= profilePoint2))
                        {
                            m_pPeaks[i] = 0;
                        }
                        else if ((profilePoint2 <= profilePoint1) && (profilePoint2 <= profilePoint3))
                        {
                            m_pPeaks[i] = m_pPeaks[i + 2] = 0;
                            m_pPeaks[i + 1] = (int)CConstants.PeakType.PEAK_EDGE;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Walks the markers and, whenever a peak is reached with no edge since the previous peak,
        /// marks the row with the lowest background-subtracted value between them; for the first
        /// peak the search starts at row 1. If the last peak has no edge after it, the last row
        /// becomes an edge. Example: peaks at 10 and 30 with only an edge at 5 get an edge at the
        /// lowest row among 11 to 29 and one on the lane's last row.
        /// </summary>
        public void MakeSureEnoughEdges()
        {
            bool bHadEdge = false;
            int leftEdge = 0, maxPoint = 0;
            // Despite its name, maxProf holds the running minimum; it is reset after each use.
            double maxProf = Double.MaxValue;

            long nHeight = m_pChannel.GetLaneHeight();
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    bHadEdge = true;

                }
                else if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK) && bHadEdge)
                {
                    bHadEdge = false;
                    leftEdge = i;
                }
                else if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK) && (!bHadEdge))
                {
                    for (int j = leftEdge + 1; j < i; j++)
                    {
                        if (m_pChannel.GetProfileAboveBackgroundPoint(j) < maxProf)
                        {
                            maxProf = m_pChannel.GetProfileAboveBackgroundPoint(j);
                            maxPoint = j;
                        }
                    }

                    m_pPeaks[maxPoint] = (int)CConstants.PeakType.PEAK_EDGE;
                    leftEdge = i;
                    maxProf = Double.MaxValue;
                }

            }

            // leftEdge is nonzero only if a peak was seen away from row 0, so a lane with no peaks
            // gets no trailing edge.
            if ((!bHadEdge) && leftEdge != 0)
            {
                m_pPeaks[nHeight - 1] = (int)CConstants.PeakType.PEAK_EDGE;
            }


        }
        /// <summary>
        /// Places edges half the fixed width from each band centre, treating cells equal to 2 as
        /// the centres and writing 3 as the edge value. Before the first centre the edge goes half
        /// a width back or at row 0; between centres more than a full width apart each gets its own
        /// edge, while closer centres share one edge at the lowest raw row between them. After the
        /// last centre the edge goes half a width on, or on the last row.
        /// </summary>
        public void FixedWidthBands(int nFixedWidth)
        {
            int halfFixedWidth, lastEdge = 0, maxPtHere = 0;
            double maxProfile = Double.MaxValue;

            double profilePoint;

            // Need half the fixed width.
            halfFixedWidth = nFixedWidth / 2;

            // Make sure the width is greater then 0.

            if (halfFixedWidth == 0)
            {
                // Integer division turns widths 0 and 1 into 0, raised to 1 so no edge lands on
                // the centre itself.
                halfFixedWidth = 1;
            }

            long nHeight = m_pChannel.GetLaneHeight();

            ClearEdges(nHeight);

            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == 2)
                {
                    // lastEdge holds the previous centre, not an edge; zero means none yet.
                    if ((lastEdge == 0) & (i > halfFixedWidth))
                    {
                        m_pPeaks[i - halfFixedWidth] = 3;
                    }
                    else if ((lastEdge == 0) & (i < halfFixedWidth))
                    {
                        m_pPeaks[0] = 3;
                    }
                    else if ((i - lastEdge) > nFixedWidth)
                    {
                        // Example with width 10 (half 5): centres at 20 and 40 are 20 apart, so
                        // edges go at 35 and 25; centres at 20 and 27 instead share one edge at
                        // the lowest row from 21 to 26.
                        m_pPeaks[i - halfFixedWidth] = 3;
                        m_pPeaks[lastEdge + halfFixedWidth] = 3;
                    }
                    else
                    {
                        for (int j = lastEdge + 1; j < i; j++)
                        {
                            profilePoint = m_pChannel.GetProfilePoint(j);
                            if (profilePoint < maxProfile)
                            {
                                maxProfile = m_pChannel.GetProfilePoint(j);
                                maxPtHere = j;
                            }
                        }
                        m_pPeaks[maxPtHere] = 3;
                        maxProfile = Double.MaxValue;
                    }
                    // The next gap is measured from this centre.
                    lastEdge = i;
                }
            }
            // Example: height 50 and a last centre at 40 leave 10 rows, more than half of 10, so
            // the edge goes at 45; a last centre at 47 puts it on row 49.
            if (((nHeight - lastEdge) > halfFixedWidth) && (lastEdge != 0))
            {
                m_pPeaks[lastEdge + halfFixedWidth] = 3;
            }
            else if (lastEdge != 0)
            {
                m_pPeaks[nHeight - 1] = 3;
            }
        }

        /// <summary>
        /// Clears edges, then treats cells equal to 2 as centres and writes 3 where the profile
        /// first drops below (100 - nPercentage) percent of the centre's raw value. For each later
        /// centre it places both its own left edge and the previous centre's right edge, searching
        /// only the rows between them; after the last centre it places a right edge toward the lane
        /// end. Example: a centre of raw value 200 with nPercentage 50 gets its edge at the first
        /// row below 100.
        /// </summary>
        public void PercentageBands(int nPercentage)
        {

            long nHeight = m_pChannel.GetLaneHeight();
            ClearEdges(nHeight);

            int lastEdge = 0;
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == 2)
                {
                    // Zero for the first centre makes FindLeftEdge fall back to row 0 when nothing
                    // drops below the threshold.
                    if (lastEdge == 0)
                    {
                        m_pPeaks[FindLeftEdge(i, nPercentage, 0)] = 3;
                    }
                    else
                    {
                        m_pPeaks[FindLeftEdge(i, nPercentage, lastEdge)] = 3;
                        m_pPeaks[FindPrevRightEdge(i, nPercentage, lastEdge)] = 3;
                    }
                    lastEdge = i;
                }
            }
            if (lastEdge != 0)
            {
                m_pPeaks[FindPrevRightEdge((int)nHeight, nPercentage, lastEdge)] = 3;
            }
        }

        /// <summary>
        /// Stores the reference, so this object and the caller share one array and later writes
        /// show up on both sides; most scans read it up to the lane height.
        /// </summary>
        public void SetPeaksArray(int[] pPeaksArray)
        {
            m_pPeaks = pPeaksArray;  //array of ints 
        }

        /// <summary>
        /// Copies the first lane-height markers from another detector into this object's own array;
        /// both arrays must already exist and be at least that long.
        /// </summary>
        public void CopyPeaksArray(CLaneBandDetection pBandDetection)
        {
            long nHeight = m_pChannel.GetLaneHeight();

            for (int i = 0; i < nHeight; i++)
            {
                m_pPeaks[i] = pBandDetection.m_pPeaks[i];
            }
        }


        /// <summary>
        /// Passes the caller's array at offset 0, this array from nStartPoint and the count
        /// straight to Alloc.memcpy; no bounds are checked here.
        /// </summary>
        public void GetCopyOfPeaksArray(int[] pPeaksArray, int nStartPoint, int nNumOfElementsToCopy)
        {
            Alloc.memcpy(pPeaksArray, 0, this.m_pPeaks, nStartPoint,
                     nNumOfElementsToCopy);

        }

        /// <summary>
        /// nSensitivity arrives already scaled by DetectPeaks and is divided by 1000 to give the
        /// flat-step threshold, so 10 becomes 0.01. The smoothed profile is classified twice, with
        /// that threshold and with ten times it; the fine pass drives the plateau search and the
        /// coarse pass only vets each peak in CheckValidPeak. nOpSize is the minimum rise both in
        /// CheckPeakAboveMinHeight, through ScanProfileForPeaks, and in UnifyPeaks.
        /// </summary>
        public void PeakDetector(float nSensitivity, float nOpSize)
        {
            long nHeight = m_pChannel.GetLaneHeight();
            float nMinDifference = (float)nSensitivity / 1000;
            double[] pSmoothProfile = new double[nHeight];
            // C# zero-fills these, so the first and last rows, which the classifier skips, count
            // as flat.
            int[] pDirectionType = new int[nHeight];
            int[] pDirectionType2 = new int[nHeight];

            CalculateSmoothedProfile(nHeight, pSmoothProfile);
            CalculateDirectionOfProfileChange(nHeight, nMinDifference, pSmoothProfile, pDirectionType);
            CalculateDirectionOfProfileChange(nHeight, nMinDifference * 10, pSmoothProfile, pDirectionType2);
            ScanProfileForPeaks(nHeight, pDirectionType, pDirectionType2, pSmoothProfile, nOpSize);
            UnifyPeaks(nHeight, pSmoothProfile, nOpSize);

        }

        /// <summary>
        /// Clears each peak whose background-subtracted value is below nMinimumValue, and of two
        /// peaks on neighbouring rows clears the first. Example: with a limit of 50 a peak at value
        /// 40 goes. The adjacency check reads the marker after the height check, so a peak just
        /// cleared there is no longer counted.
        /// </summary>
        public void RemoveSmallestPeaks(float nMinimumValue)
        {
            long nHeight = m_pChannel.GetLaneHeight();
            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    if (m_pChannel.GetProfileAboveBackgroundPoint(i) < nMinimumValue)
                    {
                        m_pPeaks[i] = 0;
                    }
                }
                if ((i + 1 < nHeight))
                {
                    if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK) && (m_pPeaks[i + 1] == (int)CConstants.PeakType.PEAK_PEAK))
                    {
                        m_pPeaks[i] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Zeros every marker, edges as well as peaks, over the lane height.
        /// </summary>
        public void RemovePeaks()
        {
            long nHeight = m_pChannel.GetLaneHeight();

            for (int i = 0; i < nHeight; i++)
            {
                m_pPeaks[i] = 0;
            }
        }

        /// <summary>
        /// Weighted 1-2-1 average of each row with its neighbours; the first and last rows reuse
        /// themselves in place of the missing neighbour. Example: raw values 10, 20 and 40 around a
        /// row give (10 + 2 * 20 + 40) / 4 = 22.5.
        /// </summary>
        public void CalculateSmoothedProfile(long nHeight, double[] pSmoothProfile)
        {
            for (int i = 0; i < nHeight; i++)
            {
                double value = 2 * m_pChannel.GetProfilePoint(i);
                value += m_pChannel.GetProfilePoint(Math.Max(0, i - 1));
                value += m_pChannel.GetProfilePoint(Math.Min((int)nHeight - 1, i + 1));
                pSmoothProfile[i] = value / 4;
            }
        }

        /************************************************************************/
        /*                                                                      */
        /* Function name : CalculateDirectionOfProfileChange                    */
        /* Description   :      During the ProfileAnalysis and Peak Detection                                */
        /*                                                                      */
        /************************************************************************/
        public void CalculateDirectionOfProfileChange(long nHeight, float nSens, double[] pProfile, int[] pDirectionType)
        {
            // Each row is compared with the row before it: a change smaller than nSens in size is
            // flat (0), otherwise falling (-1) or rising (1). Rows 0 and nHeight - 1 are not
            // written, so they keep whatever the caller put there. Example with nSens 0.01: 22.5
            // after 22.495 is flat, 23 after 22.5 is rising.
            double fDifferenceBetweenPoints;
            for (int i = 1; i < (nHeight - 1); i++)
            {
                fDifferenceBetweenPoints = pProfile[i] - pProfile[i - 1];
                if (Math.Abs(fDifferenceBetweenPoints) < nSens)
                {
                    pDirectionType[i] = 0; /* DIRECTION_STRAIGHT; */
                }
                else if (fDifferenceBetweenPoints < 0)   /* difference is -ve */
                {
                    pDirectionType[i] = -1; /* DIRECTION_DOWN;*/
                }
                else /* difference is +ve */
                {
                    pDirectionType[i] = 1; /* DIRECTION_UP;*/
                }
            }

        }

        /************************************************************************/
        /* Function name : ScanProfileForPeaks                                  */
        /* Description   : During the Profile Analysis and Peak Detection        */
        /*                                                                      */
        /************************************************************************/
        public void ScanProfileForPeaks(long nHeight, int[] pDirectionType, int[] pDirectionType2, double[] pSmoothProfile, float nMinSize)
        {
            // Finds each rise-then-fall in the fine direction codes. From a rising row,
            // GetPeakPlateau finds the last rising row and the end of any flat run after it; if
            // the next row falls or is the last usable row, the highest smoothed row from the last
            // rise to the plateau end is marked. The falling run is then skipped and the peak
            // checked for size and for a coarse-scale slope. A rise followed by a flat and then
            // another rise marks nothing and resumes at the second rise.
            int i;
            int nTempLast;
            int nTempStart;
            int nTempEnd;
            int nMaxProfileIndex;
            bool bHadHighEnd;

            // loop for searching for start of each plateau
            for (i = 1; i < (nHeight - 1); i++)
            {
                bHadHighEnd = false; /* has non-significant downward slope after non-ignoring upward slope */
                nTempLast = 0;
                nTempStart = 0;
                nTempEnd = 0;
                if (pDirectionType[i] == 1)
                {
                    // find end of plateau start
                    GetPeakPlateau(nHeight, pDirectionType, i, ref nTempStart, ref nTempEnd);
                    // Example: rows 5 to 7 rising, 8 and 9 flat, 10 to 12 falling; from i = 5 the
                    // plateau is 7 to 9, nTempLast is 10, the peak is the highest of rows 7 to 9,
                    // and after the falling run nTempLast is 13.
                    nTempLast = nTempEnd + 1;
                    nMaxProfileIndex = nTempStart;
                    // The last usable row counts as a fall, so a rise that runs into the lane end
                    // still yields a peak.
                    if ((nTempLast == (nHeight - 1)) || (pDirectionType[nTempLast] == -1))
                    {
                        GetMaxProfileIndexInRange(pSmoothProfile, nTempStart, nTempEnd, ref nMaxProfileIndex);
                        bHadHighEnd = true;
                    }
                    //loop for searching for end of plateau
                    for (; (nTempLast < (nHeight - 1)) && (pDirectionType[nTempLast] == -1); nTempLast++)
                    { }
                    if (bHadHighEnd)
                    {
                        // Heights are measured from row i, where the rise started, and from the
                        // last falling row.
                        CheckPeakAboveMinHeight(pSmoothProfile, i, nMaxProfileIndex, nTempLast - 1, nMinSize);
                        CheckValidPeak(pDirectionType2, i, nMaxProfileIndex, nTempLast);
                    }
                    // set i to the last value equal to nTempLast-1
                    i = nTempLast - 1;
                }

            }
        }

        // Find where the peak starts and ends.
        public void GetPeakPlateau(long nHeight, int[] pDirectionType, int nCurrentIndex, ref int nStart, ref int nEnd)
        {
            // nStart ends on the last rising row and nEnd on the last flat row after it; with no
            // flat rows nEnd equals nStart. Both scans stop before row nHeight - 1.
            int i;
            //Find End of upward part of peak
            for (i = nCurrentIndex + 1; (i < (nHeight - 1)) && (pDirectionType[i] == 1); i++)
            { }
            nStart = i - 1;

            for (; (i < (nHeight - 1)) && (pDirectionType[i] == 0); i++)
            { }
            nEnd = i - 1;
        }

        /// <summary>
        /// Marks the highest row with the literal 2. The running maximum starts at 0 and the
        /// comparison is strict, so the first of equal rows wins and a range with no positive value
        /// keeps nStart.
        /// </summary>
        public void GetMaxProfileIndexInRange(double[] pProfile, int nStart, int nEnd, ref int nMaxProfileIndex)
        {
            int j;
            double nMaxVal = 0;

            nMaxProfileIndex = nStart;
            for (j = nStart; j <= nEnd; j++)
            {
                if (pProfile[j] > nMaxVal)
                {
                    nMaxVal = pProfile[j];
                    nMaxProfileIndex = j;
                }
            }
            m_pPeaks[nMaxProfileIndex] = 2;
        }

        /// <summary>
        /// Clears the peak only when it rises less than nMinHeight above both the start of its rise
        /// and the end of its fall; enough height on one side keeps it. Example with nMinHeight 20:
        /// a peak of 100 between 85 and 50 stays, because the right side drops 50.
        /// </summary>
        public void CheckPeakAboveMinHeight(double[] pProfile, int nStartIndex, int nMaxProfileIndex, int nEndIndex, float nMinHeight)
        {
            double nLeftHeight = pProfile[nMaxProfileIndex] - pProfile[nStartIndex];
            double nRightHeight = pProfile[nMaxProfileIndex] - pProfile[nEndIndex];

            //added to consider neighbours as part of smudges
            if ((nLeftHeight < nMinHeight) && (nRightHeight < nMinHeight))
            {
                m_pPeaks[nMaxProfileIndex] = 0;
            }

        }
        // Need to remove smudges and other aberations - need to not to continue to scan
        // to find the thickest point but to stop at the first time it is thick enough.

        public void CheckValidPeak(int[] pDirectionType2, int nStartIndex, int nMaxProfileIndex, int nNextIndex)
        {
            // The peak survives if any coarse direction code from the start of the rise up to, but
            // not including, nNextIndex is nonzero, that is, if at least one step there reaches
            // ten times the flat threshold.
            bool bPeakCanBeValid = false;
            for (int i = nStartIndex; i < nNextIndex; i++)
            {
                if (pDirectionType2[i] != 0)
                {
                    bPeakCanBeValid = true;
                }
            }
            if (!bPeakCanBeValid)
            {
                m_pPeaks[nMaxProfileIndex] = 0;
            }

        }

        // Remove overlapping peaks
        public void UnifyPeaks(long nHeight, double[] pProfile, float nMinSize)
        {
            // Peaks are compared in order with the current reference peak; equal heights remove
            // the later one. Rows 0 and nHeight - 1 are not examined. Example with nMinSize 20:
            // peaks 100 and 95 over a valley of 90 both rise less than 20, so 95 goes and 100
            // stays the reference. With no rows between two peaks, secondMin stays at
            // Double.MaxValue, both differences are hugely negative, and the pair is always
            // merged.
            bool bIsFirstPeak = true;
            double secondMin;
            int firstPeakIndex = 1;
            for (int i = 1; i < nHeight - 1; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    if (bIsFirstPeak)
                    {
                        bIsFirstPeak = false;
                        firstPeakIndex = i;
                    }
                    else
                    {
                        secondMin = Double.MaxValue;
                        for (int j = firstPeakIndex + 1; j < i; j++)
                        {
                            if (pProfile[j] < secondMin)
                            {
                                secondMin = pProfile[j];
                            }
                        }

                        // Two peaks that each rise less than nMinSize above the lowest point
                        // between them are treated as one, and the lower of the two is removed.
                        // When the first peak is the one removed, the later peak becomes the new
                        // reference.
                        if (((pProfile[firstPeakIndex] - secondMin) < nMinSize)
                            && ((pProfile[i] - secondMin) < nMinSize))
                        {
                            if (pProfile[firstPeakIndex] < pProfile[i])
                            {
                                m_pPeaks[firstPeakIndex] = 0;
                                firstPeakIndex = i;
                            }
                            else
                            {
                                m_pPeaks[i] = 0;
                            }
                        }
                        else
                        {
                            firstPeakIndex = i;
                        }
                    }
                }
            }



        }


        /// <summary>
        /// Zeros only edge markers; peaks stay.
        /// </summary>
        public void ClearEdges(long nHeight)
        {

            for (int i = 0; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    m_pPeaks[i] = 0;
                }
            }
        }

        /// <summary>
        /// Returns true when nIndex holds a peak, telling the caller to stop, without comparing
        /// that row. Otherwise it lowers nMinVal and moves nMinPoint to this row if its value,
        /// background-subtracted or raw as chosen, is strictly below the running minimum, so the
        /// first of equal lows is kept.
        /// </summary>
        public bool ComparePointWithMinimumValue(int nIndex, ref double nMinVal, ref int nMinPoint, bool bUseBackSubtraction)
        {

            bool bReturn = false;
            if (m_pPeaks[nIndex] == (int)CConstants.PeakType.PEAK_PEAK)
            {
                bReturn = true;
            }
            else if (bUseBackSubtraction)
            {
                if (m_pChannel.GetProfileAboveBackgroundPoint(nIndex) < nMinVal)
                {
                    nMinVal = m_pChannel.GetProfileAboveBackgroundPoint(nIndex);
                    nMinPoint = nIndex;
                }
            }
            else if (m_pChannel.GetProfilePoint(nIndex) < nMinVal)
            {
                nMinVal = m_pChannel.GetProfilePoint(nIndex);
                nMinPoint = nIndex;
            }

            return bReturn;
        }

        /// <summary>
        /// Central difference of background-subtracted values: pDiffs[i] is the row after minus the
        /// row before, so values 10 and 30 around a row give 20. The first and last entries are not
        /// written.
        /// </summary>
        public void InitialisePeakDetector(double[] pDiffs)
        {
            long nHeight = m_pChannel.GetLaneHeight();

            for (int i = 1; i < (nHeight - 1); i++)
            {
                double nHiPx = m_pChannel.GetProfileAboveBackgroundPoint(i + 1);
                double nLoPx = m_pChannel.GetProfileAboveBackgroundPoint(i - 1);
                pDiffs[i] = nHiPx - nLoPx;
            }

        }

        /// <summary>
        /// Walks left from nIndex toward nPrevPeakPos and returns the first row below (100 -
        /// nPercentage) percent of the raw value at nIndex. If none drops that low, it returns the
        /// lowest row seen, the one nearest nIndex on ties, or nPrevPeakPos itself when that is 0,
        /// which makes row 0 the fallback before the first centre. Example: value 200 and
        /// nPercentage 30 give a threshold of 140.
        /// </summary>
        public int FindLeftEdge(int nIndex, int nPercentage, int nPrevPeakPos)
        {
            double nMinDensity = Double.MaxValue;
            double nMaxPxNow = m_pChannel.GetProfilePoint(nIndex) * (100 - nPercentage) / 100;
            int index = nPrevPeakPos;

            for (int i = nIndex - 1; i > nPrevPeakPos; i--)
            {
                double currentProfilePoint = m_pChannel.GetProfilePoint(i);
                if (nMaxPxNow > currentProfilePoint)
                {
                    index = i;
                    break;
                }
                if ((nPrevPeakPos != 0) && (currentProfilePoint < nMinDensity))
                {
                    nMinDensity = currentProfilePoint;
                    index = i;
                }
            }
            return index;

        }

        /// <summary>
        /// Mirror of FindLeftEdge for the right edge of the centre at nPrevPeakPos: the threshold
        /// comes from that centre's raw value and the scan walks right toward nIndex. Without a
        /// drop below it, the lowest row seen is returned, the one nearest nPrevPeakPos on ties;
        /// nIndex is returned only when no row lies between.
        /// </summary>
        public int FindPrevRightEdge(int nIndex, int nPercentage, int nPrevPeakPos)
        {
            double nMinDensity = Double.MaxValue;
            double nMaxPxNow = m_pChannel.GetProfilePoint(nPrevPeakPos) * (100 - nPercentage) / 100;
            int index = nIndex;

            for (int i = nPrevPeakPos + 1; i < nIndex; i++)
            {
                double currentProfilePoint = m_pChannel.GetProfilePoint(i);
                if (nMaxPxNow > currentProfilePoint)
                {
                    index = i;
                    break;
                }
                if (currentProfilePoint < nMinDensity)
                {
                    nMinDensity = currentProfilePoint;
                    index = i;
                }

            }
            return index;
        }

        /// <summary>
        /// Adds an edge on each side of a new peak at the lowest raw row out to the neighbouring
        /// peak or lane end. A side that already has an edge before the neighbouring peak gets
        /// nothing. If no row is compared, the default row is marked: the last row on the right
        /// side, row 0 on the left.
        /// </summary>
        public void AutomaticNewSingleEdge(int nPeakPosition)
        {
            int nLeft;
            double nMinVal = Double.MaxValue;
            bool bFoundAnother = false;
            long nHeight = m_pChannel.GetLaneHeight();


            nLeft = (int)nHeight - 1;
            for (int i = nPeakPosition + 1; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    bFoundAnother = true;
                    break;
                }
                if (ComparePointWithMinimumValue(i, ref nMinVal, ref nLeft, false))
                {
                    break;
                }

            }
            if (!bFoundAnother)
            {
                m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
            }


            nMinVal = Double.MaxValue;
            bFoundAnother = false;
            nLeft = 0;

            for (int i = nPeakPosition - 1; i >= 0; i--)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    bFoundAnother = true;
                    break;
                }
                if (ComparePointWithMinimumValue(i, ref nMinVal, ref nLeft, false))
                {
                    break;
                }

            }

            if (!bFoundAnother)
            {
                m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
            }

        }

        /// <summary>
        /// Adds slope-based edges for a new peak, then runs clean-up passes close to those of
        /// AutoDetectEdges and finishes with MakeSureEnoughEdges. Only the lowest value on each
        /// side is kept from the minimum search, and FindRightEdgePosition or FindLeftEdgePosition
        /// marks the edge; if neither accepts a row, that side gets no edge here and
        /// MakeSureEnoughEdges may supply one.
        /// </summary>
        public void AutomaticNewBandEdges(int nPeakPosition, float nMaxProfile)
        {
            double nCurrentMinVal = 0.0;
            int nRight = 0, nLeft = 0;
            int nMinPoint, leftEdge, currentEdge;
            double[] pDiffs;

            long nHeight = m_pChannel.GetLaneHeight();
            pDiffs = new double[nHeight];
            InitialisePeakDetector(pDiffs);

            //find right side
            nCurrentMinVal = Double.MaxValue;
            for (int i = nPeakPosition + 1; i < nHeight - 1; i++)
            {
                // nMinPoint is reset on every row, so only nCurrentMinVal from this search is used
                // below.
                nMinPoint = 0;
                if (ComparePointWithMinimumValue(i, ref nCurrentMinVal, ref nMinPoint, true))
                {
                    break;
                }

            }

            nRight = 0;
            nMinPoint = 0;
            for (int i = nPeakPosition + 1; i < nHeight - 1; i++)
            {
                // bPassed is reset on every row, so each row must itself fall below the 30%
                // threshold before its slope is tested.
                bool bPassed = false;
                // On each row the position test runs first; the scan then stops at the next peak
                // or existing edge.
                if (FindRightEdgePosition(nPeakPosition, i, nCurrentMinVal, nMaxProfile, pDiffs, ref nRight, ref bPassed) ||
                    (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK) ||
                    (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE))
                {
                    break;
                }
            }


            nCurrentMinVal = Double.MaxValue;
            //find left edge
            for (int i = nPeakPosition - 1; i > 1; i--)
            {
                nMinPoint = 0;
                if (ComparePointWithMinimumValue(i, ref nCurrentMinVal, ref nMinPoint, true))
                {
                    break;
                }
            }

            nLeft = 0;
            for (int i = nPeakPosition - 1; i > 1; i--)
            {
                // Here the marker checks come first, so the left scan never tests a row holding a
                // peak or edge.
                if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK) || (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE))
                {
                    break;
                }
                bool bPassed = false;
                if (FindLeftEdgePosition(nPeakPosition, i, nCurrentMinVal, nMaxProfile, pDiffs, ref nLeft, ref bPassed))
                {
                    break;
                }
            }

            leftEdge = 0;
            currentEdge = 0;

            // attempt to remove spurious edges
            for (int i = 0; i < nHeight; i++)
            {
                // From the third edge after a peak onward, each new edge replaces the previous
                // one, keeping the first and the latest; unlike AutoDetectEdges there is no
                // special rule before the first peak or after the last.
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    leftEdge++;
                    if (leftEdge >= 3)
                    {
                        m_pPeaks[currentEdge] = 0;
                    }
                    currentEdge = i;
                }
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    leftEdge = 0;

                }
            }

            // check for solitary peaks and if there is an edge
            // on the wrong side of the peak
            for (int i = 0; i < (int)nHeight - 2; i++)
            {
                if ((m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE) & (m_pPeaks[i + 1] != (int)CConstants.PeakType.PEAK_PEAK))
                {

                    // Adjacent edges here are settled on background-subtracted values: the lower
                    // one stays, and on a tie the first is cleared.
                    if (m_pPeaks[i + 1] == (int)CConstants.PeakType.PEAK_EDGE)
                    {
                        double profileAboveBackgroundPoint1 = m_pChannel.GetProfileAboveBackgroundPoint(i);
                        double profileAboveBackgroundPoint2 = m_pChannel.GetProfileAboveBackgroundPoint(i + 1);
                        if (profileAboveBackgroundPoint1 < profileAboveBackgroundPoint2)
                        {
                            m_pPeaks[i + 1] = 0;
                        }

                        else
                        {
                            m_pPeaks[i] = 0;
                        }
                    }
                    // Edges two rows apart always collapse onto the middle row, without comparing
                    // values.
                    if (m_pPeaks[i + 2] == (int)CConstants.PeakType.PEAK_EDGE)
                    {
                        m_pPeaks[i] = m_pPeaks[i + 2] = 0;
                        m_pPeaks[i + 1] = (int)CConstants.PeakType.PEAK_EDGE;
                    }
                }
            }
            // Runs last so a gap between peaks left without an edge by the checks above still
            // receives one.
            MakeSureEnoughEdges();
        }

        /// <summary>
        /// Adds an edge half the fixed width from a new peak on each side, stopping early where the
        /// band meets another marker: an existing edge means that side gets nothing, and a
        /// neighbouring peak reached first puts the edge right next to the new peak. Example with
        /// width 10: a peak at 20 gets edges at 15 and 25 when rows 15 to 25 hold no other markers;
        /// a neighbouring peak at 23 instead puts the upper edge at 21.
        /// </summary>
        public void FixedWidthNewBandEdges(int nPeakPosition, int nFixedWidth)
        {
            // Integer halving, raised to 1 for widths 0 and 1.
            int nFixWidth2 = nFixedWidth / 2;
            if (nFixWidth2 == 0)
            {
                nFixWidth2 = 1;
            }

            long nHeight = m_pChannel.GetLaneHeight();

            /* find upper side */
            for (int i = nPeakPosition + 1; i < nHeight; i++)
            {
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    break;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    m_pPeaks[nPeakPosition + 1] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
                else if (i == nPeakPosition + nFixWidth2)
                {
                    m_pPeaks[i] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
            }

            /* find lower side */
            for (int i = nPeakPosition - 1; i > 0; i--)
            {
                // Row 0 is never reached on the lower side, so a peak nearer the start than half a
                // width gets no lower edge here.
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    break;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    m_pPeaks[nPeakPosition - 1] = (int)CConstants.PeakType.PEAK_EDGE;
                    return;
                }
                else if (i == nPeakPosition - nFixWidth2)
                {
                    m_pPeaks[i] = (int)CConstants.PeakType.PEAK_EDGE;
                    return;
                }
            }


        }

        /// <summary>
        /// Adds edges on each side of a new peak where the raw profile first drops below (100 -
        /// nPercentage) percent of the peak's value. A side stops without a new edge at an existing
        /// edge; if it meets a neighbouring peak first, the lowest row seen on that side is marked,
        /// or the row next to the new peak when the neighbour is adjacent. Running off the lane
        /// marks row 0 or the last row.
        /// </summary>
        public void PercentageNewBandEdges(int nPeakPosition, int nPercentage)
        {
            double nMaxPxNow = m_pChannel.GetProfilePoint(nPeakPosition) * (100 - nPercentage) / 100;
            double nMinDens = Double.MaxValue;
            int index = nPeakPosition - 1;

            long nHeight = m_pChannel.GetLaneHeight();
            int i;

            /* find left edge */
            for (i = nPeakPosition - 1; i > 0; i--)
            {
                double profilePoint = m_pChannel.GetProfilePoint(i);
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    break;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    m_pPeaks[index] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
                else if (nMaxPxNow > profilePoint)
                {
                    m_pPeaks[i] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
                else if (nMinDens > profilePoint)
                {
                    nMinDens = profilePoint;
                    index = i;
                }
            }

            // The loop ends with i at 0 only when it ran out without a break.
            if (i == 0)
            {
                m_pPeaks[0] = (int)CConstants.PeakType.PEAK_EDGE;
            }

            nMinDens = Double.MaxValue;
            index = nPeakPosition + 1;

            /* find right edge */
            for (i = nPeakPosition + 1; i < nHeight; i++)
            {
                double profilePoint = m_pChannel.GetProfilePoint(i);
                if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    break;
                }
                else if (m_pPeaks[i] == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    m_pPeaks[index] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
                else if (nMaxPxNow > profilePoint)
                {
                    m_pPeaks[i] = (int)CConstants.PeakType.PEAK_EDGE;
                    break;
                }
                else if (nMinDens > profilePoint)
                {
                    nMinDens = profilePoint;
                    index = i;
                }
            }

            // Likewise i equals nHeight only when the right scan reached the lane end.
            if (i == nHeight)
            {
                m_pPeaks[nHeight - 1] = (int)CConstants.PeakType.PEAK_EDGE;
            }

        }

        /// <summary>
        /// Tests one row, nIndex2, on the way from the peak at nIndex1 toward the lowest row. The
        /// row must first fall below the lowest value plus 30% of the drop from the peak, unless
        /// bPassed shows an earlier row did; then it is accepted at a flattening or at a valley. If
        /// an accepted row already holds an edge and the row before is not a peak, the new edge
        /// goes one row nearer the peak instead. Example: peak 100 and minimum 20 give a threshold
        /// of 44.
        /// </summary>
        public bool FindRightEdgePosition(int nIndex1, int nIndex2, double nMinVal, float nMaxProfile, double[] pDiffs, ref int nRight, ref bool bPassed)
        {

            bool bReturn = false;
            double prof_at_i1;

            prof_at_i1 = m_pChannel.GetProfileAboveBackgroundPoint(nIndex1);

            if ((m_pChannel.GetProfileAboveBackgroundPoint(nIndex2) < (prof_at_i1 - nMinVal) * 0.3 + nMinVal) || (bPassed))
            {
                // Flattening means |pDiffs| below nMaxProfile / 200 (1.275 for 255) while the
                // differences do not decrease across the three rows; a valley means the profile
                // falls before the row and rises after it. Both read pDiffs one row either side,
                // so nIndex2 must lie between 1 and nHeight - 2.
                if ((Math.Abs(pDiffs[nIndex2]) < (nMaxProfile / 200) && pDiffs[nIndex2 - 1] <= pDiffs[nIndex2] && pDiffs[nIndex2] <= pDiffs[nIndex2 + 1])
                    || ((pDiffs[nIndex2 + 1] > 0) && (pDiffs[nIndex2 - 1] < 0)))
                {
                    nRight = nIndex2;
                    if ((m_pPeaks[nIndex2] == (int)CConstants.PeakType.PEAK_EDGE) && (m_pPeaks[nIndex2 - 1] != (int)CConstants.PeakType.PEAK_PEAK))
                    {
                        nRight = nIndex2 - 1;
                    }
                    m_pPeaks[nRight] = (int)CConstants.PeakType.PEAK_EDGE;
                    bReturn = true;
                }
                // Set once the threshold is met even if the slope test fails, so callers that keep
                // it across rows test only the slope from then on.
                bPassed = true;
            }
            return bReturn;


        }

        /// <summary>
        /// Mirror of FindRightEdgePosition for the left side: the same threshold and slope tests,
        /// and an accepted row already holding an edge moves the new edge one row toward the peak,
        /// to nIndex2 + 1.
        /// </summary>
        public bool FindLeftEdgePosition(int nIndex1, int nIndex2, double nMinVal, float nMaxProfile, double[] pDiffs, ref int nLeft, ref bool bPassed)
        {

            bool bReturn = false;
            double prof_at_i1;

            prof_at_i1 = m_pChannel.GetProfileAboveBackgroundPoint(nIndex1);

            if ((m_pChannel.GetProfileAboveBackgroundPoint(nIndex2) < (prof_at_i1 - nMinVal) * 0.3 + nMinVal) || (bPassed))
            {
                if ((Math.Abs(pDiffs[nIndex2]) < (nMaxProfile / 200) && pDiffs[nIndex2 - 1] <= pDiffs[nIndex2] && pDiffs[nIndex2] <= pDiffs[nIndex2 + 1])
                    || ((pDiffs[nIndex2 + 1] > 0) && (pDiffs[nIndex2 - 1] < 0)))
                {
                    nLeft = nIndex2;
                    if ((m_pPeaks[nIndex2] == (int)CConstants.PeakType.PEAK_EDGE) && (m_pPeaks[nIndex2 + 1] != (int)CConstants.PeakType.PEAK_PEAK))
                    {
                        nLeft = nIndex2 + 1;
                    }
                    m_pPeaks[nLeft] = (int)CConstants.PeakType.PEAK_EDGE;
                    bReturn = true;
                }
                bPassed = true;
            }
            return bReturn;

        }

        /// <summary>
        /// Counts edge markers over the lane height.
        /// </summary>
        public int GetNumOfEdges()
        {

            long nHeight = m_pChannel.GetLaneHeight();
            int numEdges = 0;
            for (int i = 0; i < nHeight; i++)
            {
                if (GetPeaksPoint(i) == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    numEdges++;
                }
            }

            return numEdges;
        }

        // Looks through all the edges and finds the first one.
        // On success returns the position of the first Edge and on fail returns -1.
        public int GetFirstEdgePosition()
        {

            long nHeight = m_pChannel.GetLaneHeight();
            bool found = false;
            int index;

            for (index = 0; index < nHeight; index++)
            {
                if (GetPeaksPoint(index) == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                return index;
            }
            else
            {
                return -1;
            }
        }

        // Looks through all the edges after some given Edge and finds the next one.
        // On success returns the position of the next edge and on fail returns nHeight.
        public int GetNextEdgePosition(int nLastEdgePosition)
        {

            long nHeight = m_pChannel.GetLaneHeight();
            // Starting one past the given row means passing -1 begins at row 0; the result equals
            // the lane height when no further edge exists.
            int index = nLastEdgePosition + 1;
            for (; index < (int)nHeight; index++)
            {
                if (GetPeaksPoint(index) == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    break;
                }

            }

            return index;
        }

        /// <summary>
        /// Scans backward from the last row and returns -1 when the lane has no edge.
        /// </summary>
        public int GetLastEdgePosition()
        {

            int nHeight = m_pChannel.GetLaneHeight();
            bool found = false;
            int index;

            for (index = nHeight - 1; index >= 0; index--)
            {
                if (GetPeaksPoint(index) == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                return index;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Only tightens the values passed in: a marker replaces the current result when strictly
        /// closer to nPixelPosition than nDistToEdge or nDistToPeak, so callers must preset those
        /// distances, and ties keep the earlier row. Both ends of the range are searched. Example:
        /// from pixel 50 an edge at 47 beats one at 54.
        /// </summary>
        public void GetNearestEdge(int nStartIndex, int nEndIndex, int nPixelPosition, ref int nDistToEdge, ref int nDistToPeak, ref int nEdgePosition, ref int nPeakPosition)
        {

            for (int i = nStartIndex; i <= nEndIndex; i++)
            {
                int currentPeakValue = GetPeaksPoint(i);
                if (currentPeakValue == (int)CConstants.PeakType.PEAK_EDGE)
                {
                    int distToEdge = Math.Abs(i - nPixelPosition);
                    if (distToEdge < nDistToEdge)
                    {
                        nDistToEdge = distToEdge;
                        nEdgePosition = i;
                    }
                }
                else if (currentPeakValue == (int)CConstants.PeakType.PEAK_PEAK)
                {
                    int distToPeak = Math.Abs(i - nPixelPosition);
                    if (distToPeak < nDistToPeak)
                    {
                        nDistToPeak = distToPeak;
                        nPeakPosition = i;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new array of nNewHeight cells, hands it to Alloc.memcpy with the current array
        /// and nStartPoint, and attaches it through SetPeaksArray, so later scans use the new
        /// array.
        /// </summary>
        public void TrimPeaks(int nStartPoint, int nNewHeight)
        {
            int[] pPeak = new int[nNewHeight];  //array is an object (unlike C) can't return an array

            Alloc.memcpy(pPeak, 0, m_pPeaks, nStartPoint, nNewHeight);
            SetPeaksArray(pPeak);
        }

        /// <summary>
        /// Rebuilds markers from a band list: a fresh array of the given height, then for each band
        /// its left and right edges and its pixel position as a peak. The peak is written last, so
        /// a band whose position equals one of its edges keeps the peak, and a later band
        /// overwrites an earlier one where they share rows. Every position must lie inside the new
        /// array.
        /// </summary>
        public void CreatePeaksFromBands(CLaneBands pBands, long height)
        {

            // create Peak Detection values
            // first clear the object
            m_pPeaks = new int[height];

            for (int j = 0; j < height; j++)
            {
                m_pPeaks[j] = 0;
            }

            int nNumOfBands = pBands.GetNumberOfBands();

            for (int i = 0; i < nNumOfBands; i++)
            {
                Band pBand = pBands.GetBandByIndex(i);


                // then add peaks for bands
                m_pPeaks[pBand.GetLeftEdge()] = (int)CConstants.PeakType.PEAK_EDGE;
                m_pPeaks[pBand.GetRightEdge()] = (int)CConstants.PeakType.PEAK_EDGE;
                m_pPeaks[pBand.GetPixelPosition()] = (int)CConstants.PeakType.PEAK_PEAK;

            }
        }
    }

}
