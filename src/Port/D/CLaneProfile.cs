/*
 * Holds a lane's one-dimensional intensity profile as two parallel per-row lists, plus an optional
 * fitted curve of peak components. CreateFromTiff or InitializeProfile sizes both lists to the
 * owning channel lane's height, and the point setters write both lists together. The max, min and
 * fitting code also read background-subtracted values back from that channel lane.
 * FitCurveToProfile seeds the curve either from an inactive existing curve or from the band
 * detector's peak marks, and ResetPeaksToFitted writes the fitted means back into those marks and
 * the lane's bands. Loops run to the channel lane's height, so the lists must stay at least that
 * long.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Port.D
{
    internal class CLaneProfile
    {
        /// <summary>
        /// Passed as the first argument of every curve fit.
        /// </summary>
        private const int PRECISION = 18;
        /// <summary>
        /// Values in the band detector's per-row peak array; when peaks are reset, PEAK_POINT marks
        /// are replaced by REGULAR_POINT.
        /// </summary>
        private const int REGULAR_POINT = 0;
        private const int PEAK_POINT = 2;

        /// <summary>
        /// Owning channel lane; it supplies lane height and width, background and
        /// background-subtracted points, the band detector and the band array.
        /// </summary>
        private CChannelLane m_pChannelLane;
        private List<double> m_profile; //Background-corrected data (perhaps using original background subtraction)
        private List<double> m_VolumeProfile; //Original lane signal without background correction 
        /// <summary>
        /// Null until FitCurveToProfile runs and again after DeleteFittedCurve; the methods that
        /// use it check for null first.
        /// </summary>
        private CFittedCurve m_pFittedCurve;
        /// <summary>
        /// Set true by a fit and false by DeleteFittedCurve; SetIsGaussian can change it whether or
        /// not a curve exists.
        /// </summary>
        private bool m_bGauss;
        /// <summary>
        /// Records the bAdvanced flag of the last fit, while the fit itself receives its negation.
        /// </summary>
        private bool m_bAdvanced;

        //Constructors

        public CLaneProfile(CChannelLane pChannel)
        {
            m_pChannelLane = pChannel;
            m_profile = new List<double>();
            m_VolumeProfile = new List<double>();
            m_pFittedCurve = null;
            m_bGauss = false;
            m_bAdvanced = false;

        }//CLaneProfile

        /// <summary>
        /// Shares, not copies, the other profile's two lists, so later writes through either
        /// instance are seen by both. The fitted curve and its flags start cleared rather than
        /// being carried over.
        /// </summary>
        public CLaneProfile(CChannelLane pChannel, CLaneProfile otherLaneProfile)
        {
            m_pChannelLane = pChannel;
            m_pFittedCurve = null;
            m_bGauss = false;
            m_bAdvanced = false;
            m_profile = otherLaneProfile.m_profile;
            m_VolumeProfile = otherLaneProfile.m_VolumeProfile;
        }//CLaneProfile

        /* 
         *  Public Methods 
         */

        //Mutators
        public void SetIsGaussian(bool bIsGaussian)
        {
            m_bGauss = bIsGaussian;

        }

        //Accessors
        public bool IsGaussian()
        {
            return m_bGauss;
        }

        public void InitializeProfile(double background)
        {
            // Lazy sequence of lane-height zeros; it is enumerated once for each list, so both get
            // the same length.
            var zeros = System.Linq.Enumerable.Range(0, (int)GetLaneHeight()).Select(_ => 0.0);

            m_profile.Clear();
            m_VolumeProfile.Clear();
            m_profile.AddRange(zeros);
            m_VolumeProfile.AddRange(zeros);

            // Overwrites every zero, so both lists end up holding the background value at every
            // row.
            ResetProfile(background);
        }

        /// <summary>
        /// Compares only the unsubtracted volume profiles, rounded to four decimal places: 1.23454
        /// becomes 12345 and 1.23456 becomes 12346, so those two differ. Iterates over this lane's
        /// height, so the other profile must hold at least that many points.
        /// </summary>
        public bool IsEquivalent(CLaneProfile pProfile)
        {
            long lHeight = GetLaneHeight();
            for (int i = 0; i < lHeight; i++)
            {
                if ((int)(m_VolumeProfile[i] * 10000 + 0.5) != (int)(pProfile.m_VolumeProfile[i] * 10000 + 0.5))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An empty profile returns 0 without touching the index. Otherwise the search starts from
        /// 0, or from GetMaxFitted when bUseFittedCurve is set, and only strictly larger samples
        /// replace it, so the index stays -1 when the fitted maximum or zero is never exceeded.
        /// bRemoveBackground reads the channel lane's background-subtracted points instead of the
        /// stored profile.
        /// </summary>
        public double GetMaxProfile(ref int nIndexOfMaxProfile, bool bRemoveBackground, bool bUseFittedCurve = true)
        {
            if (m_profile.Count == 0)
            {
                return 0;
            }

            double result = 0.0;
            nIndexOfMaxProfile = -1;
            long lHeight = GetLaneHeight();

            if (bUseFittedCurve)
            {
                result = GetMaxFitted(bRemoveBackground);
            }

            if (bRemoveBackground)
            {
                for (int i = 0; i < lHeight; i++)
                {
                    double j = m_pChannelLane.GetProfileAboveBackgroundPoint(i);
                    if (j > result)
                    {
                        result = j;
                        nIndexOfMaxProfile = i;
                    }
                }
            }
            else
            {
                for (int i = 0; i < lHeight; i++)
                {
                    if (m_profile[i] > result)
                    {
                        result = m_profile[i];
                        nIndexOfMaxProfile = i;
                    }
                }
            }

            return result;
        }

        public double GetMinProfile(ref int nIndexOfMinProfile, bool bRemoveBackground)
        {
            // Seeded with float.MaxValue so any ordinary sample replaces it.
            double result = float.MaxValue;
            nIndexOfMinProfile = -1;

            if (m_profile.Count > 0)
            {
                long lHeight = GetLaneHeight();
                if (bRemoveBackground)
                {
                    for (int i = 0; i < lHeight; i++)
                    {
                        double j = m_pChannelLane.GetProfileAboveBackgroundPoint(i);
                        if (j < result)
                        {
                            result = j;
                            nIndexOfMinProfile = i;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < lHeight; i++)
                    {
                        if (m_profile[i] < result)
                        {
                            result = m_profile[i];
                            nIndexOfMinProfile = i;
                        }
                    }
                }
            }
            else
            {
                // An empty profile reports 0 with index -1.
                result = 0;
            }

            return result;
        }//GetMinProfile

        /// <summary>
        /// Out-of-range indexes yield 0 rather than throwing; GetVolumeProfilePoint does the same
        /// for the unsubtracted list.
        /// </summary>
        public double GetProfilePoint(int nIndex)
        {
            if (nIndex >= 0 && nIndex < m_profile.Count)
            {
                return m_profile[nIndex];
            }
            else
            {
                return 0;
            }
        }

        public double GetVolumeProfilePoint(int nIndex)
        {
            if (nIndex >= 0 && nIndex < m_VolumeProfile.Count)
            {
                return m_VolumeProfile[nIndex];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Rise over run between two rows: values 30 at row 10 and 20 at row 5 give (30 - 20) / 5 =
        /// 2. No bounds check is made, and equal indexes give NaN or an infinity in double
        /// arithmetic.
        /// </summary>
        public double GetProfileSlope(int nIndex1, int nIndex2)
        {
            return ((m_profile[nIndex1] - m_profile[nIndex2]) / (nIndex1 - nIndex2));
        }

        public void ResetProfile(double value)
        {
            // Bounded by the corrected list's count, so the volume list must be at least as long.
            int size = m_profile.Count;
            for (int i = 0; i < size; i++)
            {
                m_profile[i] = value;
                m_VolumeProfile[i] = value;
            }
        }

        public void SetProfilePoint(int index, double value)
        {
            // Only the corrected list's count is checked before both lists are written.
            if (index < 0 || index >= m_profile.Count)
            {
                return;
            }
            m_profile[index] = value;
            m_VolumeProfile[index] = value;
        }

        /// <summary>
        /// Cuts both lists down to newLength or pads them with zeros up to it; 100 points trimmed
        /// to 80 removes the 20 from index 80 on. Each list's padding is computed from its own
        /// count.
        /// </summary>
        public void TrimProfile(int nStartPoint, int newLength)
        {
            if (newLength < m_profile.Count)
            {
                m_profile.RemoveRange(newLength, m_profile.Count - newLength);
                m_VolumeProfile.RemoveRange(newLength, m_VolumeProfile.Count - newLength);
            }
            else
            {
                m_profile.AddRange(System.Linq.Enumerable.Range(0, newLength - m_profile.Count).Select(_ => 0.0));
                m_VolumeProfile.AddRange(System.Linq.Enumerable.Range(0, newLength - m_VolumeProfile.Count).Select(_ => 0.0));
            }
        }

        /// <summary>
        /// Raises the profile into a triangle that is at background at the edges and reaches
        /// nAveragePeakHeight at nPeakPosition, never lowering an existing sample. Peak 50, edge
        /// 10, height 100, background 20 ramps from row 40 to row 60; row 45 gets 20 + 80 * 5 / 10
        /// = 60, as does row 55.
        /// </summary>
        public void MakeArtificialPeak(int nPeakPosition, int nAverageEdge, double nAveragePeakHeight, double nAverageBackground)
        {
            int nMaxLength = (int)GetLaneHeight();

            //Left Half
            int nLowerPosition = nPeakPosition - nAverageEdge;
            // The ramp is clamped to the lane but its slope still uses nAverageEdge, so near the
            // start the apex falls short: peak 5 with edge 10 reaches only half the peak height
            // above background.
            if (nLowerPosition < 0)
            {
                nLowerPosition = 0;
            }

            int nUpperPosition = nPeakPosition + nAverageEdge;
            // The right ramp is measured back from the clamped end, so near the lane's end it is
            // at background on the last row and lower beside the peak.
            if (nUpperPosition > nMaxLength - 1)
            {
                nUpperPosition = nMaxLength - 1;
            }

            double nTestHeight;
            for (int ii = nLowerPosition; ii <= nPeakPosition; ii++)
            {
                nTestHeight = (nAveragePeakHeight - nAverageBackground) * (ii - nLowerPosition) / nAverageEdge;
                if ((nTestHeight + nAverageBackground) > m_profile[ii])
                {
                    m_profile[ii] = nTestHeight + nAverageBackground;
                    m_VolumeProfile[ii] = nTestHeight + nAverageBackground;
                }
            }

            //Right Half
            for (int ii = nPeakPosition + 1; ii <= nUpperPosition; ii++)
            {
                nTestHeight = (nAveragePeakHeight - nAverageBackground) * (nUpperPosition - ii) / nAverageEdge;
                if ((nTestHeight + nAverageBackground) > m_profile[ii])
                {
                    m_profile[ii] = nTestHeight + nAverageBackground;
                    m_VolumeProfile[ii] = nTestHeight + nAverageBackground;
                }
            }
        }

        public CFittedCurve GetFittedCurve()
        {
            return m_pFittedCurve;
        }

        /// <summary>
        /// Fits peak components to the background-subtracted profile and returns the negation of
        /// DeactivateInvalidComponents. Starting guesses come from an existing inactive curve's
        /// active components or, in any other state, from a fresh curve seeded by the band
        /// detector's peak marks.
        /// </summary>
        public bool FitCurveToProfile(bool bAdvanced)
        {
            int nHeight = (int)GetLaneHeight();
            double[] dadProfile = new double[nHeight];

            //Initialize the Curve Fitting
            for (int i = 0; i < nHeight; i++)
            {
                dadProfile[i] = m_pChannelLane.GetProfileAboveBackgroundPoint(i);
            }

            int nNumOfParams = 0;
            double[] dadParams = null; //3 * NumPeaks 

            // An existing curve that is not active is refitted in place with its components kept;
            // otherwise the curve is discarded and rebuilt from the band detector.
            if (m_pFittedCurve != null && !m_pFittedCurve.IsActive())
            {
                m_pFittedCurve.SetPoints(nHeight, dadProfile);
                int nActiveComponents = 0;
                POSITION<CComponent> pos = m_pFittedCurve.GetHeadComponentPosition();
                // This pass only counts active components to size the parameter array; the loop
                // ends when GetNextComponent leaves pos null.
                while (pos != null)
                {
                    CComponent pComponent = m_pFittedCurve.GetNextComponent(pos);
                    if (pComponent.IsActive())
                    {
                        nActiveComponents++;
                    }
                }

                // Three parameters per component, in the order height, mean, width, taken from
                // each active component's start values; inactive components only have their
                // optimal parameters reset.
                dadParams = new double[nActiveComponents * 3];
                nNumOfParams = nActiveComponents * 3;

                CComponent pComponent2 = null;
                int nCurrentComponent = 0;
                pos = m_pFittedCurve.GetHeadComponentPosition();
                while (pos != null)
                {
                    pComponent2 = m_pFittedCurve.GetNextComponent(pos);
                    if (pComponent2.IsActive())
                    {
                        dadParams[nCurrentComponent++] = pComponent2.GetStartHeight();
                        dadParams[nCurrentComponent++] = pComponent2.GetStartMean();
                        dadParams[nCurrentComponent++] = pComponent2.GetStartWidth();


                    }
                    else
                    {
                        pComponent2.ResetOptimalParams();
                    }
                }
            }
            else
            {
                DeleteFittedCurve();
                CLaneBandDetection pBandDetect = m_pChannelLane.GetBandDetector();
                CTypedPtrArray<Band> pBands = m_pChannelLane.GetBandArray();

                nNumOfParams = pBandDetect.GetNumberOfPeaks();
                m_pFittedCurve = new CFittedCurve(nHeight, dadProfile);
                dadParams = new double[nNumOfParams];

                int nCurrentParams = 0;
                int nCurrentBand = 0;
                // The nth point marked PEAK_POINT is paired with the nth band in the band array,
                // so their orders must agree.
                for (int i = 0; i < nHeight; i++)
                {
                    if (pBandDetect.GetPeaksPoint(i) == PEAK_POINT)
                    {
                        dadParams[nCurrentParams++] = dadProfile[i];//Height
                        dadParams[nCurrentParams++] = i; //Mean
                        int l = pBands.GetAt(nCurrentBand).GetLeftEdge();
                        int r = pBands.GetAt(nCurrentBand).GetRightEdge();
                        // Width is half the larger distance from the peak to either band edge, by
                        // integer division: peak 50 with edges 44 and 58 gives max(6, 8) / 2 = 4.
                        int width = i - l;
                        if ((r - i) > width)
                        {
                            width = r - i;
                        }

                        dadParams[nCurrentParams++] = width / 2; //Width
                        nCurrentBand++;
                    }
                }
            }

            m_pFittedCurve.Fit(PRECISION, dadParams, nNumOfParams, !bAdvanced);
            m_bGauss = true;
            m_bAdvanced = bAdvanced;

            return !(m_pFittedCurve.DeactivateInvalidComponents());
        }//FitCurveToProfile

        public void DeleteFittedCurve()
        {
            m_pFittedCurve = null;
            m_bGauss = false;
            m_bAdvanced = false;
        }

        public void DeleteFittedCurveComponent(int nIndex)
        {
            if (m_pFittedCurve != null)
            {
                m_pFittedCurve.DeleteComponent(nIndex);
                m_pFittedCurve.UpdatePoints();
            }
        }

        /// <summary>
        /// Components are sorted by mean first, so the nth component in mean order updates the nth
        /// band.
        /// </summary>
        public void ResetPeaksToFitted()
        {
            if (m_pFittedCurve == null)
            {
                return;
            }

            long nHeight = GetLaneHeight();
            m_pFittedCurve.SortComponents((int)CFittedCurve.eSortCriteria.SC_MEAN_VALUE);

            CLaneBandDetection pLaneBandDetect = m_pChannelLane.GetBandDetector();
            CTypedPtrArray<Band> pBands = m_pChannelLane.GetBandArray();

            // Only PEAK_POINT marks are cleared to REGULAR_POINT and other marks stay, so old
            // peaks do not survive beside the fitted ones.
            for (int i = 0; i < nHeight; i++)
            {
                if (pLaneBandDetect.GetPeaksPoint(i) == PEAK_POINT)
                {
                    pLaneBandDetect.SetPeaksPoint(i, REGULAR_POINT);
                }
            }

            //Reset the peaks
            POSITION<CComponent> pos = m_pFittedCurve.GetHeadComponentPosition();
            int nBandNum = 0;
            while (pos != null)
            {
                CComponent pComponent = m_pFittedCurve.GetNextComponent(pos);
                // Truncates the fitted mean, so 37.8 marks row 37.
                int mean = (int)pComponent.GetOptimalMean();
                pLaneBandDetect.SetPeaksPoint(mean, PEAK_POINT);
                // New start parameters for the next fit: height above background at the mean, the
                // mean itself, and a fixed width of 5.
                double[] dadParams = new double[3];
                dadParams[0] = m_pChannelLane.GetProfileAboveBackgroundPoint(mean);
                dadParams[1] = mean;
                dadParams[2] = 5;
                pComponent.SetStartParams(dadParams);
                // A band is rewritten and flagged as manually added only when its position differs
                // from the fitted mean.
                if (pBands.GetAt(nBandNum).GetPixelPosition() != mean)
                {
                    pBands.GetAt(nBandNum).SetPixelPosition(mean);
                    pBands.GetAt(nBandNum).SetPeakHeight(m_pChannelLane.GetProfileAboveBackgroundPoint(mean));
                    pBands.GetAt(nBandNum).SetPeakBackgr(m_pChannelLane.GetBackgroundPoint(mean));
                    pBands.GetAt(nBandNum).SetManuallyAdded();
                }

                nBandNum++;
            }

        }

        /// <summary>
        /// Returns 0 when there is no curve. With the background kept, the lane background at each
        /// row is added to the curve value before scanning from 0.
        /// </summary>
        public float GetMaxFitted(bool bRemoveBackground)
        {
            float nMax = 0;
            if (m_pFittedCurve != null)
            {
                if (bRemoveBackground)
                {
                    nMax = (float)m_pFittedCurve.GetMaxValue();
                }
                else
                {
                    long nHeight = GetLaneHeight();
                    double dMax = 0;
                    for (int i = 0; i < nHeight; i++)
                    {
                        double value = (m_pFittedCurve.GetPoint(i) + m_pChannelLane.GetBackgroundPoint(i));
                        if (value > dMax)
                        {
                            dMax = value;
                        }
                    }

                    nMax = (float)dMax;
                }
            }

            return nMax;
        }

        /// <summary>
        /// True only when a curve exists and its selected component index equals nBandNum.
        /// </summary>
        public bool IsSelectedPeak(int nBandNum)
        {
            bool bIsSelected = false;
            if (m_pFittedCurve != null && m_pFittedCurve.GetSelectedComponentIndex() == nBandNum)
            {
                bIsSelected = true;
            }

            return bIsSelected;
        }

        /// <summary>
        /// This method returns the height of the lane in pixels. Takes laneOffset into account if exists
        /// </summary>
        /// <returns>The height of the lane in pixels</returns>
        public long GetLaneHeight()
        {
            return m_pChannelLane.GetLaneHeight();
        }

        /// <summary>
        /// This method returns the width of the lane in pixels. Takes laneOffset into account if exists
        /// </summary>
        /// <returns>The width of the lane in pixels</returns>
        public long GetLaneWidth()
        {
            return m_pChannelLane.GetLaneWidth();
        }

        /// <summary>
        /// Reads a row-major block of lane-height rows by lane-width columns. The volume profile
        /// gets each row's mean and the corrected profile gets the row's median or that same mean;
        /// row [1, 2, 9] gives mean 4 and median 2. Always returns true.
        /// </summary>
        public bool CreateFromTiff(int[] hTiffBlock, int channelNum, bool useMedianForProfile)
        {
            int lTiffBlockHeight = (int)GetLaneHeight();
            int lTiffBlockWidth = (int)GetLaneWidth();

            double[] dbgr = new double[lTiffBlockHeight];

            //clear everything
            m_VolumeProfile.Clear();
            m_profile.Clear();
            // Both lists are refilled with lane-height zeros before rows are written by index.
            m_VolumeProfile.AddRange(dbgr);
            m_profile.AddRange(dbgr);

            // Row buffer reused for every row; GetMedian sorts a copy, so the buffer is not
            // reordered.
            double[] pDataPtr = new double[lTiffBlockWidth];

            //get pointer to resulting image
            int[] byteData;
            byteData = hTiffBlock;

            //get the profile
            for (int i = 0; i < lTiffBlockHeight; i++)
            {
                double lRowSum = 0;
                for (int j = 0; j < lTiffBlockWidth; j++)
                {
                    // Row i starts at offset i * width in the block.
                    int pValue = byteData[j + i * lTiffBlockWidth];
                    pDataPtr[j] = pValue;
                    lRowSum = lRowSum + pDataPtr[j];
                }
                m_VolumeProfile[i] = lRowSum / lTiffBlockWidth;
                if (useMedianForProfile)
                {
                    m_profile[i] = GetMedian(pDataPtr, lTiffBlockWidth);
                }
                else
                {
                    m_profile[i] = m_VolumeProfile[i];
                }
            }

            return true;
        }

        /// <summary>
        /// Median of the first iSize entries, found by bubble-sorting a copy so the caller's array
        /// is untouched; [4, 1, 3, 2] sorts to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2.5.
        /// </summary>
        public double GetMedian(double[] daArray, int iSize)
        {
            double[] daArrayCopy = new double[iSize];
            double dMedian;

            for (int i = 0; i < iSize; i++)
            {
                daArrayCopy[i] = daArray[i];
            }

            // Bubble sort copy of data
            for (int i = iSize - 1; i > 0; --i)
            {
                for (int j = 0; j < i; ++j)
                {
                    if (daArrayCopy[j] > daArrayCopy[j + 1])
                    {
                        double dTemp = daArrayCopy[j];
                        daArrayCopy[j] = daArrayCopy[j + 1];
                        daArrayCopy[j + 1] = dTemp;
                    }
                }
            }

            // middle or average of two middle values if even number of elements
            dMedian = 0;
            if ((iSize % 2) == 0)
            {
                dMedian = (daArrayCopy[iSize / 2] + daArrayCopy[(iSize / 2) - 1]) / 2;
            }
            else
            {
                dMedian = daArrayCopy[iSize / 2];
            }

            return dMedian;
        }//GetMedian

        /// <summary>
        /// Only an empty volume profile is filled, with a copy of the corrected profile's values; a
        /// non-empty one is left alone.
        /// </summary>
        public void FillEmptyVolumeProfile()
        {
            if (m_VolumeProfile.Count == 0)
            {
                m_VolumeProfile.Clear();

                foreach (double value in m_profile)
                {
                    m_VolumeProfile.Add(value);
                }
            }
        }
    }//CLaneProfile
}
